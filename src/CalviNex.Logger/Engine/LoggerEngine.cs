/*
 * Runs a background poller that starts cyclic data collection on a controller into a ring matrix,
 * reads the newly written columns each cycle and hands them to a RecordingPipeline that writes the
 * files. Start validates the configuration, builds the pipeline and launches Run. Run connects,
 * starts or resumes a session, paces cycles with a Stopwatch, optionally reads the async
 * variables, and calls PollOnce. PollOnce checks each column's time stamp against T0 plus index
 * times period before it accepts the row. Counters, poll records and async snapshots are shared
 * with UI threads through _gate or Interlocked, and are read by GetStatus, CopyPollRecords and
 * CopyAsyncLatest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CalviNex.Controller;
using CalviNex.Core.Logging;

namespace CalviNex.Logger.Engine
{
    public sealed class LoggerEngine
    {
        /// <summary>
        /// Name of the matrix declared on the controller for each session; it is also stored in the
        /// session record and used by every column read.
        /// </summary>
        public const string ArrayName = "AVDC";
        /// <summary>
        /// How often the loop confirms that collection is still running on the controller. It is
        /// also the first reconnect delay and the divisor that turns that delay into seconds for
        /// the log.
        /// </summary>
        private const int DcCheckMs = 1000;
        /// <summary>
        /// How long PollOnce waits after the session starts for the first two time stamps to become
        /// non-zero before it throws and forces a reconnect.
        /// </summary>
        private const int FirstSampleTimeoutMs = 5000;
        /// <summary>
        /// Passed to the pipeline options in Start, so the pipeline fills it.
        /// </summary>
        public SummaryFeed Summary { get; } = new SummaryFeed();

        /// <summary>
        /// Received in the constructor; Start points it at the data folder before anything else is
        /// logged.
        /// </summary>
        private readonly LoggerEventLog _log;
        /// <summary>
        /// Guards the status fields, the poll record ring and the async snapshot arrays against
        /// concurrent readers on other threads.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Set by Stop so the pacing wait and the reconnect back-off return early; it is reset in
        /// Start before the thread begins.
        /// </summary>
        private readonly ManualResetEventSlim _wake = new ManualResetEventSlim();
        private readonly AcsClient _acs = new AcsClient();

        /// <summary>
        /// These four are assigned in Start before the poller thread starts, and after that only
        /// the poller uses them.
        /// </summary>
        private LoggerConfig _cfg;
        private LoggerOptions _opt;
        private RecordingPipeline _pipe;
        private Thread _thread;
        /// <summary>
        /// Volatile because Stop writes it from another thread while Run and the PollOnce read loop
        /// test it.
        /// </summary>
        private volatile bool _stopRequested;
        /// <summary>
        /// Null while no collection is running. Only the poller thread creates or clears it, and a
        /// session survives a reconnect so the collection can be resumed.
        /// </summary>
        private Session _session;
        /// <summary>
        /// While this file exists, the collection running on the controller counts as one this
        /// logger started. StartSession then stops that collection without asking for confirmation.
        /// </summary>
        private string _sessionRecordPath;

        // async diagnostica battendo il passo: le stesse variabili lette fuori ciclo
        private AsyncItem[] _asyncVars = Array.Empty<AsyncItem>();
        /// <summary>
        /// Target for async reads when the pipeline has no free async row, so the statistics still
        /// update.
        /// </summary>
        private double[] _asyncScratch = Array.Empty<double>();
        /// <summary>
        /// Replaced in every Start. CopyAsyncLatest compares it by reference to detect a
        /// configuration change.
        /// </summary>
        private ChannelConfig[] _asyncChannels = Array.Empty<ChannelConfig>();
        /// <summary>
        /// One slot per async column. These arrays hold the latest value plus a running min, max,
        /// sum and non-NaN count since Start.
        /// </summary>
        private double[] _asyncLatest = Array.Empty<double>();
        private double[] _asyncMin = Array.Empty<double>();
        private double[] _asyncMax = Array.Empty<double>();
        private double[] _asyncSum = Array.Empty<double>();
        private long[] _asyncCount = Array.Empty<long>();

        /// <summary>
        /// Volatile so State can read it without taking the lock.
        /// </summary>
        private volatile LoggerState _state;
        private string _lastError;

        /// <summary>
        /// Updated with Interlocked and read with Interlocked.Read. Start resets them under the
        /// lock.
        /// </summary>
        private long _samples, _lost, _guarded, _dropped, _gaps;
        private long _readBytes, _readTicks, _readCalls;
        /// <summary>
        /// Poll durations and the largest lateness of a cycle behind its due time, all in
        /// milliseconds.
        /// </summary>
        private double _lastPollMs, _maxPollMs, _maxLateMs;
        private DateTime? _startedLocal;
        private int _sessions;
        private int _asyncColumns;
        /// <summary>
        /// Time, read duration and sequence number of the latest async pass. The sequence tells
        /// CopyAsyncLatest whether anything changed.
        /// </summary>
        private DateTime _asyncLatestUtc;
        private double _asyncLatestMs;
        private long _asyncLatestSeq;
        private long _asyncRows, _asyncReadErrors;
        /// <summary>
        /// The skew is the controller time difference between the reads taken before and after one
        /// async pass.
        /// </summary>
        private double _lastAsyncMs, _maxAsyncMs, _lastAsyncSkew, _maxAsyncSkew;
        /// <summary>
        /// Indices of async items that have already logged a read warning, so each item warns only
        /// once per Start.
        /// </summary>
        private HashSet<int> _asyncFailed = new HashSet<int>();
        /// <summary>
        /// Requested period at session start, then replaced by the period measured from the first
        /// two samples.
        /// </summary>
        private double _periodMs;
        private int _ring;
        // fotografia delle letture del ciclo recente per la finestra diagnostica
        private const int PollRecordCount = 1024;
        /// <summary>
        /// Circular buffer indexed by sequence modulo 1024. Sequence 1025 overwrites the slot that
        /// held sequence 1.
        /// </summary>
        private readonly PollRecord[] _polls = new PollRecord[PollRecordCount];
        /// <summary>
        /// Starts at zero and is not reset by Start, so sequence numbers keep increasing across
        /// runs; the first record has sequence 1.
        /// </summary>
        private long _pollSeq;

        // Richieste verso l'interfaccia, sempre da lanciare fuori dal lock.
        // L'utente e' davanti allo schermo: niente silenzi che ingannano.
        public event Action<LoggerState> StateChanged;
        /// <summary>
        /// Raised from the poller thread only when the refusal was not the user's own answer to the
        /// takeover question.
        /// </summary>
        public event Action<string> StartRefused;
        /// <summary>Conferma dell'utente per rilevare una sessione altrui (testo gia' formattato).</summary>
        public Func<string, bool> ConfirmTakeover;

        public LoggerEngine(LoggerEventLog log) => _log = log;

        public LoggerState State => _state;
        /// <summary>
        /// Stays true after a Stop that timed out, because Stop keeps _thread in that case, and
        /// this blocks a new Start.
        /// </summary>
        public bool IsActive
        {
            get { Thread t = _thread; return t != null && t.IsAlive; }
        }

        /// <summary>
        /// Builds a status snapshot by combining the engine counters, taken under the lock, with
        /// the live pipeline counters. Every pipeline field reads zero or null before the first
        /// Start.
        /// </summary>
        public LoggerStatus GetStatus()
        {
            // Read once so every pipeline figure in this snapshot comes from the same pipeline
            // instance.
            RecordingPipeline pipe = _pipe;
            lock (_gate)
            {
                return new LoggerStatus
                {
                    State = _state,
                    Controller = _cfg == null ? "" : _cfg.ControllerAddress,
                    PeriodMs = _periodMs,
                    RingColumns = _ring,
                    SamplesRead = Interlocked.Read(ref _samples),
                    LostSamples = Interlocked.Read(ref _lost),
                    GuardedSamples = Interlocked.Read(ref _guarded),
                    DroppedSamples = Interlocked.Read(ref _dropped) + (pipe == null ? 0 : pipe.DroppedByWriter),
                    Gaps = Interlocked.Read(ref _gaps),
                    PaddedRows = pipe == null ? 0 : pipe.PaddedRows,
                    RowsWritten = pipe == null ? 0 : pipe.RowsWritten,
                    FilesOpened = pipe == null ? 0 : pipe.FilesOpened,
                    WriteErrors = pipe == null ? 0 : pipe.WriteErrors,
                    QueueCount = pipe == null ? 0 : pipe.QueueCount,
                    PoolFree = pipe == null ? 0 : pipe.PoolFree,
                    PoolSize = pipe == null ? 0 : pipe.PoolSize,
                    LastPollMs = _lastPollMs,
                    MaxPollMs = _maxPollMs,
                    MaxLatenessMs = _maxLateMs,
                    CurrentFileInfo = pipe == null ? null : pipe.CurrentFileInfo,
                    PollIntervalMs = _cfg == null ? 0 : _cfg.PollIntervalMs,
                    FileRotateMinutes = _cfg == null ? 0 : _cfg.FileRotateMinutes,
                    ReadBytes = Interlocked.Read(ref _readBytes),
                    ReadTicks = Interlocked.Read(ref _readTicks),
                    ReadCalls = Interlocked.Read(ref _readCalls),
                    AsyncChannels = _asyncVars.Length,
                    AsyncIntervalMs = _cfg == null || _asyncVars.Length == 0 ? 0 : _cfg.AsyncIntervalMs,
                    AsyncRows = Interlocked.Read(ref _asyncRows),
                    AsyncRowsWritten = pipe == null ? 0 : pipe.AsyncRowsWritten,
                    AsyncRowsDropped = pipe == null ? 0 : pipe.AsyncRowsDropped,
                    AsyncReadErrors = Interlocked.Read(ref _asyncReadErrors),
                    LastAsyncMs = _lastAsyncMs,
                    MaxAsyncMs = _maxAsyncMs,
                    LastAsyncSkewMs = _lastAsyncSkew,
                    MaxAsyncSkewMs = _maxAsyncSkew,
                    LastError = _lastError,
                    StartedLocal = _startedLocal,
                    Sessions = _sessions,
                };
            }
        }

        /// <summary>Letture di ciclo con numero maggiore del confine; l'ultimo numero per il prossimo confine.</summary>
        public long CopyPollRecords(long afterSeq, List<PollRecord> into)
        {
            lock (_gate)
            {
                // Returns only records that are newer than afterSeq and still in the ring. With
                // _pollSeq 3000 and afterSeq 100, first is max(101, 1977, 1) = 1977, so 1024
                // records are copied; with afterSeq 2990 only 2991..3000 are copied. The lower
                // bound of 1 skips the empty slot for sequence 0.
                long first = Math.Max(Math.Max(afterSeq + 1, _pollSeq - PollRecordCount + 1), 1);
                for (long s = first; s <= _pollSeq; s++) into.Add(_polls[s % PollRecordCount]);
                // The caller passes this value back as afterSeq so the next call returns only new
                // records.
                return _pollSeq;
            }
        }

        /// <summary>Null se non e' cambiato nulla: stessi canali, stesso numero di letture.</summary>
        public AsyncLatest CopyAsyncLatest(long afterSeq, ChannelConfig[] channels)
        {
            lock (_gate)
            {
                // Channels is compared by reference: a caller that hands back the array from the
                // previous result gets null until a new pass runs or Start installs a new channel
                // array.
                if (_asyncLatestSeq == afterSeq && channels == _asyncChannels) return null;
                int n = _asyncLatest.Length;
                var r = new AsyncLatest
                {
                    Seq = _asyncLatestSeq, Channels = _asyncChannels,
                    IntervalMs = _cfg == null ? 0 : _cfg.AsyncIntervalMs, Values = (double[])_asyncLatest.Clone(),
                    Min = new double[n], Max = new double[n], Mean = new double[n],
                    Utc = _asyncLatestUtc, ReadMs = _asyncLatestMs,
                };
                for (int i = 0; i < n; i++)
                {
                    // Columns that never had a non-NaN reading report NaN for min, max and mean
                    // instead of dividing by a zero count.
                    bool any = _asyncCount[i] > 0;
                    r.Min[i] = any ? _asyncMin[i] : double.NaN;
                    r.Max[i] = any ? _asyncMax[i] : double.NaN;
                    r.Mean[i] = any ? _asyncSum[i] / _asyncCount[i] : double.NaN;
                }
                return r;
            }
        }

        /// <summary>Validazione e preparazione sincrona: se qualcosa non torna si lancia subito l'eccezione.</summary>
        public void Start(LoggerConfig cfg, LoggerOptions opt)
        {
            // Refuses to start while the previous poller thread is still alive, including after a
            // timed-out Stop.
            if (IsActive) throw new InvalidOperationException(Loc.Str("Log_AlreadyRunning"));
            List<string> issues = cfg.Validate();
            // All validation messages are joined one per line and thrown before any folder,
            // pipeline or thread is created.
            if (issues.Count > 0) throw new InvalidDataException(string.Join(Environment.NewLine, issues));
            Directory.CreateDirectory(cfg.DataFolder);

            _cfg = cfg;
            _opt = opt ?? new LoggerOptions();
            _log.SetFolder(cfg.DataFolder);
            _sessionRecordPath = SessionRecord.PathFor(_opt.ConfigPath ?? SettingsStore.DefaultConfigPath);
            _pipe = new RecordingPipeline(new PipelineOptions
            {
                DataFolder = cfg.DataFolder,
                ShortGapMaxSeconds = cfg.ShortGapMaxSeconds,
                RotatePeriod = _opt.RotateSeconds > 0
                    ? TimeSpan.FromSeconds(_opt.RotateSeconds)
                    : TimeSpan.FromMinutes(cfg.FileRotateMinutes),
                RetentionByAge = cfg.RetentionByAgeEnabled,
                RetentionDays = cfg.RetentionMaxAgeDays,
                RetentionBySize = cfg.RetentionBySizeEnabled,
                RetentionGb = cfg.RetentionMaxFolderGb,
                Summary = Summary,
            }, _log);
            // Lays out the async columns once. The scratch buffer and the pipeline's async rows
            // are sized from the same column total.
            _asyncVars = PrepareAsync(cfg, out _asyncColumns);
            _asyncScratch = new double[_asyncColumns];
            // A new set so read warnings appear again in a new run.
            _asyncFailed = new HashSet<int>();
            _pipe.PrepareAsync(_asyncColumns);
            _pipe.Start();

            lock (_gate)
            {
                // Reset under the lock so GetStatus never sees half of the old run's values mixed
                // with the new run's.
                _samples = _lost = _guarded = _dropped = _gaps = 0;
                _readBytes = _readTicks = _readCalls = 0;
                _lastPollMs = _maxPollMs = _maxLateMs = 0;
                _asyncRows = _asyncReadErrors = 0; _lastAsyncMs = _maxAsyncMs = _lastAsyncSkew = _maxAsyncSkew = 0;
                _asyncChannels = (cfg.AsyncChannels ?? new List<ChannelConfig>()).ToArray();
                _asyncLatest = new double[_asyncColumns]; _asyncMin = new double[_asyncColumns];
                _asyncMax = new double[_asyncColumns]; _asyncSum = new double[_asyncColumns];
                _asyncCount = new long[_asyncColumns]; _asyncLatestSeq = 0;
                _lastError = null;
                _sessions = 0;
                _periodMs = 0;
                _ring = 0;
                _startedLocal = DateTime.Now;
            }
            // Both must be cleared before the thread starts; a _wake still set from the last Stop
            // would make every wait return at once.
            _stopRequested = false;
            _wake.Reset();
            // The channel count plus one accounts for expression row 0, which is the collection
            // time.
            _log.Info(Loc.Format("Log_StartRequest", ControllerText(cfg), cfg.EffectivePeriodMs, cfg.Channels.Count + 1, cfg.DataFolder));
            if (_asyncVars.Length != 0) _log.Info(Loc.Format("Log_AsyncConfig", _asyncVars.Length, cfg.AsyncIntervalMs, _asyncColumns));
            SetState(LoggerState.Connecting);

            // A background thread does not keep the process alive. Above-normal priority helps the
            // pacing hit its due times.
            _thread = new Thread(Run) { Name = "ZALTEVEX poller", IsBackground = true, Priority = ThreadPriority.AboveNormal };
            _thread.Start();
        }

        public void Stop(int timeoutMs = 20000)
        {
            Thread t = _thread;
            if (t == null) return;
            // The flag is set before the wake signal so that a woken wait sees the stop request at
            // once.
            _stopRequested = true;
            _wake.Set();
            // On timeout _thread is kept, so IsActive stays true and Start keeps refusing until
            // Run finishes.
            if (!t.Join(timeoutMs)) { _log.Error(Loc.Str("Log_PollerTimeout")); return; }   // resta attivo: un nuovo Start aspetta che finisca
            _thread = null;
        }

        private static string ControllerText(LoggerConfig cfg)
        {
            return cfg.IsSimulator ? Loc.Str("Log_Simulator") : cfg.ControllerAddress;
        }

        /// <summary>
        /// No lock is taken. The handler runs on the calling thread, and its exceptions are
        /// swallowed so a faulty subscriber cannot stop the poller.
        /// </summary>
        private void SetState(LoggerState s)
        {
            if (_state == s) return;
            _state = s;
            var handler = StateChanged;
            if (handler != null) { try { handler(s); } catch { } }
        }

        private void SetError(string message)
        {
            // Prefixes the message with the local time of day so the UI can show when the error
            // happened.
            lock (_gate) _lastError = DateTime.Now.ToString("HH:mm:ss") + " " + message;
        }

        /// <summary>
        /// Poller loop. Each pass connects if needed, starts a session if none exists, schedules
        /// the next due time, optionally runs an async pass, checks once a second that collection
        /// is still running, and reads new samples. Communication errors lead to a reconnect with
        /// back-off; a refused start ends the loop. The shutdown sequence always runs afterwards.
        /// </summary>
        private void Run()
        {
            // Doubles after each failure up to 10 s: 1000, 2000, 4000, 8000, 10000 ms, which the
            // log shows as 1, 2, 4, 8 and 10.
            int reconnectMs = DcCheckMs;
            bool refused = false;

            // Misuro con Stopwatch, con l'orologio termina e il pacing si addormenta.
            var clock = Stopwatch.StartNew();
            // Built on the same event that Stop sets.
            PrecisionWait wait = new PrecisionWait(_wake);
            if (!wait.HighResolution) _log.Warn(Loc.Str("Log_HighResTimerOff"));
            // nextDue is NaN until the first cycle. nextAsync starts at 0, so the first cycle that
            // is eligible runs an async pass at once.
            double nextDue = double.NaN, nextAsync = 0;
            double? prevPoll = null;
            long nextCheckMs = 0;
            // Configured stall injection. long.MaxValue turns it off.
            long nextStallMs = _opt.StallEverySeconds > 0 ? _opt.StallEverySeconds * 1000L : long.MaxValue;

            while (!_stopRequested)
            {
                try
                {
                    // 1) Connessione al controller
                    if (!_acs.IsConnected)
                    {
                        // Reconnecting when a session survived the lost connection, Connecting on
                        // the first attempt.
                        SetState(_session != null ? LoggerState.Reconnecting : LoggerState.Connecting);
                        _acs.Connect(_cfg.IsSimulator ? AcsConnectionType.Simulator : AcsConnectionType.Ethernet,
                            _cfg.ControllerIp, _cfg.ControllerPort);
                        _log.Info(Loc.Format("Log_Connected", ControllerText(_cfg)));
                        reconnectMs = DcCheckMs;
                        // A surviving session is checked against the controller before any polling
                        // continues, and it may be ended there.
                        if (_session != null) ResumeAfterReconnect();
                    }

                    // 2) Avvio della raccolta, se non e' partita
                    if (_session == null)
                    {
                        SetState(LoggerState.Starting);
                        // May throw StartRefusedException, which ends the loop. The first running
                        // check is scheduled a second later, and prevPoll is cleared so the next
                        // record's interval is NaN.
                        StartSession();
                        nextCheckMs = clock.ElapsedMilliseconds + DcCheckMs;
                        prevPoll = null;
                    }

                    // 3) Scadenze: allineate a partire dalla precedente, nessun accumulo di deriva.
                    // L'asincrona compare ora e poi nella giornata: la base aggancia la prima all'istante del primo
                    // ciclo con le sue attivi, cosi' non e' obbligato a cadere nello stesso punto di ogni pagina.
                    long now = clock.ElapsedMilliseconds;
                    // Pauses for StallMs every StallEverySeconds. This delays the cycle, so the
                    // lateness and overrun handling run on real timing.
                    if (now >= nextStallMs)
                    {
                        _log.Warn(Loc.Format("Log_StallInjected", _opt.StallMs));
                        Thread.Sleep(_opt.StallMs);
                        nextStallMs = clock.ElapsedMilliseconds + _opt.StallEverySeconds * 1000L;
                        now = clock.ElapsedMilliseconds;
                    }
                    double due = clock.Elapsed.TotalMilliseconds;
                    // Normally the next due time is the previous one plus the interval, so no
                    // drift builds up. After falling a whole interval behind, the schedule
                    // restarts from now instead of bursting to catch up. With an interval of 50:
                    // nextDue 1000 and due 1012 give base 1000 and next 1050; due 1060 gives base
                    // 1060 and next 1110.
                    double schedBase = double.IsNaN(nextDue) || due - nextDue >= _cfg.PollIntervalMs ? due : nextDue;
                    if (!double.IsNaN(nextDue))
                    {
                        double late = due - nextDue;
                        // Lateness is measured against the previous due time and can be negative
                        // when the wait returned early.
                        lock (_gate) { if (late > _maxLateMs) _maxLateMs = late; }
                    }
                    nextDue = schedBase + _cfg.PollIntervalMs;

                    DateTime wallStart = DateTime.Now;     // per legarla all'istante del ciclo in batteria del fondo scala
                    double asyncMs = 0;
                    // Async passes run only after the first sample has locked the timeline. The
                    // 0.5 ms tolerance absorbs rounding: with AsyncIntervalMs 200 and base 1000,
                    // nextAsync is 1200, and a cycle at base 1199.7 already qualifies.
                    if (_asyncVars.Length != 0 && _session != null && _session.Started && schedBase >= nextAsync - 0.5)
                    {
                        nextAsync = schedBase + _cfg.AsyncIntervalMs;
                        Stopwatch asyncSw = Stopwatch.StartNew();
                        AsyncPass();
                        asyncMs = asyncSw.Elapsed.TotalMilliseconds;
                    }

                    // If collection was stopped by something else, the safe part of the ring is
                    // saved and the session ends. continue skips the poll and the wait, so the
                    // next pass starts a new session at once.
                    if (now >= nextCheckMs)
                    {
                        nextCheckMs = now + DcCheckMs;
                        if (!_acs.IsDcRunning())
                        {
                            _log.Warn(Loc.Str("Log_ExternalStop"));
                            DrainStopped();
                            EndSession(Loc.Str("Log_Reason_ExternalStop"));
                            prevPoll = null;
                            continue;
                        }
                    }

                    // 4) Un ciclo di letture
                    Stopwatch pollSw = Stopwatch.StartNew();
                    PollOnce();
                    // The recorded read time includes the async pass, so it shows the full cost of
                    // the cycle.
                    double readMs = asyncMs + pollSw.Elapsed.TotalMilliseconds;
                    lock (_gate)
                    {
                        _lastPollMs = readMs;
                        if (readMs > _maxPollMs) _maxPollMs = readMs;
                        // The interval is the gap between this cycle's due time and the previous
                        // one; a null prevPoll makes the subtraction null, which gives NaN.
                        _pollSeq++;
                        _polls[_pollSeq % PollRecordCount] = new PollRecord
                        {
                            Seq = _pollSeq, Time = wallStart,
                            IntervalMs = due - prevPoll ?? double.NaN, ReadMs = readMs,
                        };
                    }
                    prevPoll = due;
                    // Running is reported only once the first sample has been seen; before that
                    // the state stays Starting.
                    if (_session != null && _session.Started) SetState(LoggerState.Running);

                    // Sleeps for the time left until the next due time, which is measured after
                    // the reads so that their cost is subtracted.
                    wait.Wait(nextDue - clock.Elapsed.TotalMilliseconds);
                }
                catch (StartRefusedException ex)
                {
                    // Non e' un problema da riprovare: va raccontata e fermiamo qui.
                    _log.Error(Loc.Format("Log_StartRefused", ex.Message));
                    // The refusal is recorded for the status and then ends the loop. No retry
                    // follows, because the same configuration would be refused again.
                    SetError(ex.Message);
                    refused = true;
                    var r = StartRefused;
                    // No StartRefused event when the user declined the takeover, since the user
                    // already knows why.
                    if (r != null && !ex.UserChoice) { try { r(ex.Message); } catch { } }
                    break;
                }
                catch (Exception ex)
                {
                    // Via cavo il Message e' sempre lo stesso; il tipo dice la causa.
                    string detail = ex.GetType().Name + ": " + ex.Message;
                    _log.Error(Loc.Format("Log_CommError", reconnectMs / DcCheckMs, detail));
                    SetError(detail);
                    // The connection is closed but _session is kept, so the next successful
                    // connect goes through ResumeAfterReconnect.
                    _acs.Close();
                    SetState(LoggerState.Reconnecting);
                    prevPoll = null;
                    // Waits on _wake so that Stop ends the back-off early.
                    _wake.Wait(reconnectMs);
                    reconnectMs = Math.Min(reconnectMs * 2, 10000);
                }
            }

            // Shutdown: stop and drain the collection, close the pipeline session, give the writer
            // up to 15 s to flush, log the totals and report Faulted only for a refused start.
            wait.Dispose();
            SetState(LoggerState.Stopping);
            FinishStop();
            _pipe.EndSession();
            if (!_pipe.Complete(15000)) _log.Error(Loc.Str("Log_WriterTimeout"));
            LoggerStatus st = GetStatus();
            _log.Info(Loc.Format("Log_Stopped", st.Sessions, st.SamplesRead, st.RowsWritten, st.LostSamples, st.GuardedSamples, st.DroppedSamples, st.PaddedRows, st.FilesOpened));
            SetState(refused ? LoggerState.Faulted : LoggerState.Stopped);
        }

        private void FinishStop()
        {
            try
            {
                // When the controller is still connected, collection is stopped first so the ring
                // no longer changes, then the rest is drained and the record file deleted. When it
                // is disconnected, the session is only dropped. The record file then stays, so the
                // next Start that finds collection running takes it over without asking.
                if (_session != null && _acs.IsConnected)
                {
                    StopDc();
                    DrainStopped();
                    EndSession(Loc.Str("Log_Reason_UserStop"));
                }
                else if (_session != null)
                {
                    _log.Warn(Loc.Str("Log_StopDisconnected"));
                    _pipe.EndSession();
                    _session = null;
                }
            }
            catch (Exception ex)
            {
                // On failure the session is forgotten anyway; EndSession did not run, so the
                // record file is left in place.
                _log.Error(Loc.Format("Log_StopError", ex.Message));
                SetError(ex.Message);
                _session = null;
            }
            finally
            {
                // Runs on every path, including after a failed stop.
                _acs.Close();
            }
        }

        private void StartSession()
        {
            LoggerConfig cfg = _cfg;
            double ctime = _acs.ReadCtime();
            // The period must be a whole multiple of the controller cycle time and at least one
            // cycle. With a cycle of 1 ms, 3 is accepted while 2.5 and 0.5 are refused; the
            // tolerances absorb floating-point error.
            double periodFactor = cfg.EffectivePeriodMs / ctime;
            if (cfg.EffectivePeriodMs < ctime - 1e-9 ||
                Math.Abs(periodFactor - Math.Round(periodFactor)) > 1e-6)
                throw new StartRefusedException(Loc.Format("Log_Refuse_Period", cfg.EffectivePeriodMs, ctime));

            // Riga 0 = tempo della raccolta DC: esclusa dal controllo delle variabili.
            IList<string> expressions = cfg.DcVariables();
            // Only the user expressions are checked against the controller, so every unknown name
            // is reported in one refusal.
            List<string> invalid = _acs.FindInvalidVariables(expressions.Skip(1));
            if (invalid.Count > 0)
                throw new StartRefusedException(Loc.Format("Log_Refuse_Variables", string.Join(", ", invalid)));

            int rows = expressions.Count;
            if (rows > AcsClient.MaxDcRows) throw new StartRefusedException(Loc.Format("Log_Refuse_Rows", rows, AcsClient.MaxDcRows));

            if (cfg.HasAsync)
            {
                var invalidAsync = _acs.FindInvalidVariables(cfg.AsyncCheckExpressions());
                if (invalidAsync.Count > 0)
                    throw new StartRefusedException(Loc.Format("Log_Refuse_AsyncVariables", string.Join(", ", invalidAsync)));
            }

            int xarrsize = _acs.ReadXarrsize();
            // The ring length is the number of whole columns that fit in the controller's buffer
            // size; for example 1,000,000 / 21 rows gives 47,619 columns.
            int ring = xarrsize / rows;
            if (ring < DcReadChunk.MinRingColumns)
                throw new StartRefusedException(Loc.Format("Log_Refuse_Xarr", xarrsize, ring));

            // Collection that is already running is stopped without a prompt when our own record
            // file exists. Otherwise the user is asked; a missing callback refuses with the event
            // raised, and a "no" refuses silently.
            if (_acs.IsDcRunning())
            {
                if (File.Exists(_sessionRecordPath))
                {
                    _log.Warn(Loc.Str("Log_PreviousSession"));
                    StopDc();
                }
                else
                {
                    Func<string, bool> confirm = ConfirmTakeover;
                    string question = Loc.Str("Log_TakeoverQuestion");
                    if (confirm == null || !confirm(question))
                        throw new StartRefusedException(Loc.Str("Log_Refuse_Takeover"), confirm != null);
                    _log.Warn(Loc.Str("Log_TakeoverAllowed"));
                    StopDc();
                }
            }

            // The matrix is declared rows by ring columns before cyclic collection starts writing
            // into it.
            _acs.ClearVariables();
            _acs.DeclareMatrix(ArrayName, rows, ring);
            _acs.StartCyclicDc(ArrayName, ring, cfg.EffectivePeriodMs, expressions);

            Guid id = Guid.NewGuid();
            // A failed save only warns. Without the file, the next Start that finds collection
            // running will ask the user before taking over.
            try
            {
                SettingsStore.Save(_sessionRecordPath, new SessionRecord
                {
                    SessionId = id.ToString(),
                    ArrayName = ArrayName,
                    Controller = cfg.ControllerAddress,
                    StartedUtc = DateTime.UtcNow.ToString("o"),
                });
            }
            catch (Exception ex)
            {
                _log.Warn(Loc.Format("Log_SessionRecordWriteFailed", ex.Message));
            }

            // T0 stays NaN until PollOnce sees the first sample. The margin is a tenth of the ring
            // but at least 100 columns: 4,761 for a ring of 47,619, and 100 for a ring of 500.
            _session = new Session
            {
                Info = new SessionInfo
                {
                    Id = id,
                    Channels = cfg.Channels.Select(c => new ChannelConfig(c.Variable.Trim(), c.Unit) { Description = c.Description }).ToList(),
                    RequestedPeriodMs = cfg.EffectivePeriodMs,
                    PeriodMs = cfg.EffectivePeriodMs,
                    T0 = double.NaN,
                    AsyncChannels = cfg.HasAsync ? cfg.AsyncChannels.Select(c => c.Clone()).ToList()
                        : new List<ChannelConfig>(),
                    AsyncIntervalMs = cfg.AsyncIntervalMs,
                },
                Rows = rows,
                Ring = ring,
                Chunk = DcReadChunk.Columns(rows, ring),
                Margin = Math.Max(ring / 10, 100),
            };
            lock (_gate)
            {
                _ring = ring;
                _periodMs = cfg.EffectivePeriodMs;
                _sessions++;
            }
            // The log shows how many seconds of history the ring holds, ring times period divided
            // by 1000.
            _log.Info(Loc.Format("Log_DcStarted", ZaltevexFileNames.ShortSessionId(id), rows, ring, xarrsize, ctime, ring * cfg.EffectivePeriodMs / 1000.0, _session.Chunk));
        }

        private void EndSession(string reason)
        {
            // Does nothing when no session exists, so the calls from several stop paths are
            // harmless.
            if (_session == null) return;
            _pipe.EndSession();                       // i buffer reali sono nelle pool: niente rilascio, solo il segnale di cambio sessione
            _log.Info(Loc.Format("Log_SessionEnded", reason, ZaltevexFileNames.ShortSessionId(_session.Info.Id), _session.NextIndex));
            // Cleared before the record file is deleted, so a failed delete only warns and the
            // session still ends.
            _session = null;
            try { if (File.Exists(_sessionRecordPath)) File.Delete(_sessionRecordPath); }
            catch (Exception ex) { _log.Warn(Loc.Format("Log_SessionRecordDeleteFailed", ex.Message)); }
        }

        private void StopDc()
        {
            // Waits for the controller to confirm the stop, polling every 5 ms, and throws after 3
            // s so the caller's error path takes over.
            _acs.StopCollect();
            Stopwatch sw = Stopwatch.StartNew();
            while (_acs.IsDcRunning())
            {
                if (sw.ElapsedMilliseconds > 3000) throw new InvalidOperationException(Loc.Str("Log_StopTimeout"));
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Ricollegamento con DC che sta ancora girando. Se aveva gia' iniziato, la mappa dell'array deve corrispondere
        /// al tempo per non rimescolare i canali; se aveva appena avviato non abbiamo ancora punti di riferimento.
        /// </summary>
        private void ResumeAfterReconnect()
        {
            Session s = _session;
            // If collection stopped during the outage, what is still safe in the ring is saved and
            // the session ends normally.
            if (!_acs.IsDcRunning())
            {
                _log.Warn(Loc.Str("Log_ReconnectDcStopped"));
                DrainStopped();
                EndSession(Loc.Str("Log_Reason_DcStoppedWhileDisconnected"));
                return;
            }
            // A session that never locked its first sample cannot be checked, so it is stopped and
            // ended like one whose mapping does not match.
            if (!s.Started || !MappingConsistent(s))
            {
                _log.Warn(Loc.Str("Log_ReconnectMismatch"));
                StopDc();
                EndSession(Loc.Str("Log_Reason_ReconnectMismatch"));
                return;
            }
            _log.Info(Loc.Format("Log_Resumed", s.NextIndex));
        }

        private bool MappingConsistent(Session s)
        {
            // Reads the time row of columns 0 and 1. A zero time means the column has not been
            // written yet and is skipped.
            double[,] probe = _acs.ReadColumns(ArrayName, 2, 0, 1);
            for (int col = 0; col < 2; col++)
            {
                double t = probe[0, col];
                if (t == 0d) continue;
                // Each time must land within half a period of a whole index, and that index modulo
                // the ring must be the column that holds it. With T0 100, period 2 and ring 1000,
                // column 0 holding 2100 gives index 1000, and 1000 % 1000 = 0 matches.
                double idx = Math.Round((t - s.Info.T0) / s.Info.PeriodMs);
                if (idx < 0 || Math.Abs(t - s.Info.TimeOf((long)idx)) > s.Info.PeriodMs / 2 || (long)idx % s.Ring != col)
                    return false;
            }
            // Also true when both columns are still zero.
            return true;
        }

        /// <summary>Preparazione una volta sola: nel ciclo si legge e basta. Ogni errore arriva prima della raccolta.</summary>
        private static AsyncItem[] PrepareAsync(LoggerConfig cfg, out int columns)
        {
            var items = new List<AsyncItem>();
            columns = 0;
            // Columns are assigned one after another: a scalar, a 3-element vector and another
            // scalar occupy columns 0, 1..3 and 4, for a total of 5.
            foreach (var c in cfg.AsyncChannels ?? new List<ChannelConfig>())
            {
                var item = new AsyncItem { Column = columns, Label = AsyncLayout.Label(c) };
                if (c.Type == AsyncKind.Vector) { item.Vector = c.Variable.Trim(); item.From = c.Index1; item.Size = c.Size; }
                else { item.Scalar = new AcsClient.Scalar(AsyncLayout.ScalarExpression(c)); item.Size = 1; }
                columns += item.Size;
                items.Add(item);
            }
            return items.ToArray();
        }

        /// <summary>Legge tutte le asincrone battendo il passo, incollate al tempo del profilo davanti e dietro.</summary>
        private void AsyncPass()
        {
            // When the pipeline has no free row, the values go to scratch so the snapshot and
            // statistics still update.
            AsyncRow row = _pipe.TryRentAsync();
            double[] dest = row != null ? row.Values : _asyncScratch;
            Stopwatch sw = Stopwatch.StartNew();
            double t1, t2;
            try
            {
                // Controller time is read before and after the reads to bracket when the values
                // were taken.
                t1 = _acs.ReadTime();
                for (int i = 0; i < _asyncVars.Length; i++)
                {
                    AsyncItem it = _asyncVars[i];
                    try
                    {
                        if (it.Scalar != null) dest[it.Column] = _acs.Read(it.Scalar);
                        else _acs.ReadVector(it.Vector, it.From, it.Size, dest, it.Column);
                    }
                    catch (Exception ex)
                    {
                        // Il collegamento va perso: interrompere la raccolta lo stesso, il loop lo gestisce.
                        if (AcsClient.IsCommunicationError(ex)) throw;
                        // Si vede subito l'errore di sintassi di una variabile PLC. Gli altri errori continuano, ma si contano.
                        for (int k = 0; k < it.Size; k++) dest[it.Column + k] = double.NaN;
                        Interlocked.Increment(ref _asyncReadErrors);
                        if (_asyncFailed.Add(i)) _log.Warn(Loc.Format("Log_AsyncReadFailed", it.Label, ex.Message));
                    }
                }
                t2 = _acs.ReadTime();
            }
            catch
            {
                // The rented row is handed back before rethrowing so the pool does not lose it.
                _pipe.DropAsync(row);
                throw;
            }
            double readMs = sw.Elapsed.TotalMilliseconds;
            DateTime utc = PreciseClock.UtcNow;
            Interlocked.Increment(ref _asyncRows);
            lock (_gate)
            {
                _lastAsyncMs = readMs; if (readMs > _maxAsyncMs) _maxAsyncMs = readMs;
                _lastAsyncSkew = t2 - t1; if (_lastAsyncSkew > _maxAsyncSkew) _maxAsyncSkew = _lastAsyncSkew;
                // The latest values keep NaN, while the statistics skip NaN. The first real value
                // in a column seeds both min and max.
                Array.Copy(dest, _asyncLatest, _asyncLatest.Length);
                for (int c = 0; c < _asyncLatest.Length; c++)
                {
                    double v = dest[c];
                    if (double.IsNaN(v)) continue;
                    if (_asyncCount[c] == 0 || v < _asyncMin[c]) _asyncMin[c] = v;
                    if (_asyncCount[c] == 0 || v > _asyncMax[c]) _asyncMax[c] = v;
                    _asyncSum[c] += v; _asyncCount[c]++;
                }
                _asyncLatestUtc = utc; _asyncLatestMs = readMs; _asyncLatestSeq++;
            }
            Session s = _session;
            // The warning is logged at most once per session, when a pass takes more than half the
            // poll interval.
            if (s != null && !s.AsyncSlowLogged && readMs > _cfg.PollIntervalMs / 2.0)
            {
                s.AsyncSlowLogged = true;
                _log.Warn(Loc.Format("Log_AsyncSlow", readMs, _asyncVars.Length, _cfg.PollIntervalMs));
            }
            // Without a rented row, the pipeline is told of the missed row and nothing is posted.
            if (row == null) { _pipe.DropAsync(null); return; }
            row.TimeStart = t1; row.TimeEnd = t2; row.UtcTicks = utc.Ticks; row.ReadMs = readMs;
            _pipe.PostAsync(row);
        }

        /// <summary>Un ciclo: due letture del tempo (prima e dopo il passo) per tenere o scartare punti sospetti.</summary>
        private void PollOnce()
        {
            // Reads every sample that has become ready since the last cycle, in chunks, and
            // accepts a column only when its time stamp matches the expected time for its index.
            Session s = _session;
            if (s == null) return;
            SessionInfo info = s.Info;

            // Aggancio alla pagina della matrice: il primo punto ha time != 0 e segnala che DC sta scrivendo.
            if (!s.Started)
            {
                double[,] first = _acs.ReadColumns(ArrayName, s.Rows, 0, 1);
                // Both of the first two columns must carry a time before the period can be
                // measured from their difference.
                if (first[0, 0] == 0d || first[0, 1] == 0d)
                {
                    // The timeout counts from session creation; until it expires the cycle simply
                    // returns and tries again next time.
                    if (s.SinceStart.ElapsedMilliseconds > FirstSampleTimeoutMs)
                        throw new InvalidOperationException(Loc.Format("Log_NoFirstSample", FirstSampleTimeoutMs / 1000));
                    return;
                }
                double measured = first[0, 1] - first[0, 0];
                if (!(measured > 0)) throw new InvalidOperationException(Loc.Str("Log_BadFirstTime"));
                // Warns when the measured period is more than 1% off the request: a request of 1.0
                // with 1.02 measured is 0.02 off and warns.
                if (Math.Abs(measured - info.RequestedPeriodMs) > info.RequestedPeriodMs * 0.01)
                    _log.Warn(Loc.Format("Log_PeriodDiffers", measured, info.RequestedPeriodMs));

                // From here on the measured period and the first time set the timeline; index i is
                // expected at T0 + i × period.
                info.PeriodMs = measured;
                info.T0 = first[0, 0];
                s.NextIndex = 0;
                s.Started = true;
                lock (_gate) _periodMs = measured;
                _pipe.BeginSession(info);
                _log.Info(Loc.Format("Log_FirstSample", info.T0, measured));
            }

            double p = info.PeriodMs;
            double tNow = _acs.ReadTime();
            // The time of the last accepted sample. Controller time more than a period earlier
            // than that means the clock went back.
            double deadline = info.TimeOf(s.NextIndex - 1);

            // Il tempo non deve mai tornare indietro: se succede, non rimettiamo insieme nulla, fermiamo la raccolta e chiudiamo la sessione.
            if (tNow < deadline - p)
            {
                _log.Warn(Loc.Format("Log_TimeBackward", tNow, deadline));
                StopDc();
                EndSession(Loc.Str("Log_Reason_TimeBackward"));
                return;
            }

            // Index of the newest sample whose time has passed, with 1e-6 tolerance for rounding.
            // T0 100, period 2 and tNow 151 give 25.5, floored to 25, which is due at 150.
            long lastReady = (long)Math.Floor((tNow - info.T0) / p + 1e-6);
            if (lastReady < s.NextIndex) return;

            // Getto esplicito: tra la lettura del tempo e quella dell'array DC puo' aver scritto nella nuova pagina.
            long reliableFrom = lastReady - (s.Ring - s.Margin) + 1;
            if (s.NextIndex < reliableFrom)
            {
                long lost = reliableFrom - s.NextIndex;
                Interlocked.Add(ref _lost, lost);
                Interlocked.Increment(ref _gaps);
                _log.Warn(Loc.Format("Log_Overrun", s.NextIndex, lost, lost * p / 1000.0, s.Ring * p / 1000.0));
                s.NextIndex = reliableFrom;
            }

            long pending = lastReady - s.NextIndex + 1;
            // A sample whose expected time is this far behind the controller time at read may
            // already be overwritten.
            double safeMs = (s.Ring - s.Margin) * p;
            while (pending > 0 && !_stopRequested)
            {
                int from = (int)(s.NextIndex % s.Ring);
                // Each read stops at the end of the ring, so a wrap is split over two reads. With
                // ring 1000 and NextIndex 1990, from is 990 and at most 10 columns are read.
                int n = (int)Math.Min(Math.Min(s.Chunk, s.Ring - from), pending);

                long tRead = Stopwatch.GetTimestamp();
                double[,] data = _acs.ReadColumns(ArrayName, s.Rows, from, from + n - 1);
                double tAfter = _acs.ReadTime();                  // istante di una sola entrata via cavo per il lotto
                DateTime stampUtc = PreciseClock.UtcNow;
                Interlocked.Add(ref _readTicks, Stopwatch.GetTimestamp() - tRead);
                // Each value is a double of 8 bytes, so a read moves Rows × n × 8 bytes.
                Interlocked.Add(ref _readBytes, (long)s.Rows * n * 8);
                Interlocked.Increment(ref _readCalls);

                SampleBlock block = _pipe.TryRent();         // puo' aspettare un buffer libero: e' contropressione voluta
                long firstIndex = s.NextIndex;
                int accepted = 0;

                for (int k = 0; k < n; k++)
                {
                    long idx = s.NextIndex;
                    double exp = info.TimeOf(idx);
                    double dcT = data[0, k];
                    // Matching time: the row is kept, but if it is already late it is stored as
                    // NaN and counted as guarded. A newer time means the writer has lapped this
                    // column: when late that is expected, stored as NaN and counted as lost;
                    // otherwise it is logged once per session and reading stops. An older time
                    // also stops reading. Any stop leaves NextIndex in place for the next cycle.
                    bool late = tAfter - exp >= safeMs;

                    bool nanRow;
                    if (Math.Abs(dcT - exp) <= p / 2) { nanRow = late; if (late) Interlocked.Increment(ref _guarded); }
                    else if (dcT > exp)
                    {
                        if (!late) { if (!s.AnomalyLogged) { s.AnomalyLogged = true; _log.Warn(Loc.Format("Log_UnexpectedTime", from + k, dcT, exp)); } break; }
                        nanRow = true;
                        Interlocked.Increment(ref _lost);
                    }
                    else break;                               // tempo piu' vecchio dell'atteso: e' gia' stato scritto

                    // Row 0 of the stored row is the expected time, not the controller's value.
                    CopyRow(block, accepted, s.Rows, exp, data, k, nanRow);
                    accepted++;
                    s.NextIndex++;
                }

                PostRows(block, firstIndex, accepted, tAfter, stampUtc);
                pending -= n;
                // pending has already been reduced by the full chunk, but the loop ends here, and
                // the next cycle recomputes it from NextIndex.
                if (accepted < n) break;                      // anomalia: si proverà al prossimo giro
            }
        }

        /// <summary>Salva subito tutto cio' che e' al sicuro nella pagina appena abbandonata, poi la lascia andare.</summary>
        private void DrainStopped()
        {
            // After collection stops, the ring is searched in 2000-column blocks for the column
            // whose time equals the next expected time. Rows are then copied forward from it to
            // the last ring column, stopping at the first mismatch.
            Session s = _session;
            if (s == null || !s.Started) return;
            SessionInfo info = s.Info;
            double p = info.PeriodMs;

            try
            {
                double expNext = info.TimeOf(s.NextIndex);
                int limit = -1;
                for (int from = 0; from < s.Ring && limit < 0; from += 2000)
                {
                    int to = Math.Min(from + 1999, s.Ring - 1);
                    double[,] probe = _acs.ReadColumns(ArrayName, 2, from, to);
                    for (int k = 0; k <= to - from; k++)
                    {
                        if (Math.Abs(probe[0, k] - expNext) <= p / 2) { limit = from + k; break; }
                    }
                }
                // No column carries the expected time, so nothing pending is saved.
                if (limit < 0) { _log.Info(Loc.Format("Log_DrainNone", expNext)); return; }

                long before = s.NextIndex;
                int pos = limit;
                while (pos < s.Ring)
                {
                    int n = Math.Min(pos + s.Chunk - 1, s.Ring - 1);
                    double[,] data = _acs.ReadColumns(ArrayName, s.Rows, pos, n);
                    double stamp = _acs.ReadTime();
                    DateTime stampUtc = PreciseClock.UtcNow;
                    SampleBlock block = _pipe.TryRent();
                    long firstIndex = s.NextIndex;
                    int accepted = 0;
                    for (int k = 0; k <= n - pos; k++)
                    {
                        double exp = info.TimeOf(s.NextIndex);
                        if (Math.Abs(data[0, k] - exp) > p / 2) break;
                        CopyRow(block, accepted, s.Rows, exp, data, k, false);
                        accepted++;
                        s.NextIndex++;
                    }
                    PostRows(block, firstIndex, accepted, stamp, stampUtc);
                    // Ends at the last ring column or as soon as a chunk contains a mismatching
                    // column.
                    if (n >= s.Ring - 1 || accepted < n - pos + 1) break;
                    pos = n + 1;
                }
                _log.Info(Loc.Format("Log_DrainSaved", s.NextIndex - before));
            }
            catch (Exception ex)
            {
                // Failures only warn, so the stop and end-session steps that follow still run.
                _log.Warn(Loc.Format("Log_DrainFailed", ex.Message));
            }
        }

        /// <summary>Copia una colonna di matrice DC nel buffer della pompa (o di scarto) trasponendo in righe.</summary>
        private static void CopyRow(SampleBlock block, int slot, int cols, double e, double[,] m, int k, bool nanRow)
        {
            // A null block means no buffer was free. The row is skipped here and counted as
            // dropped in PostRows.
            if (block == null) return;
            // Block rows are laid out one after another with cols values each: cols 5 and slot 3
            // give offset 15, holding the time, and 16..19 hold matrix rows 1..4 of column k.
            int off = slot * cols;
            block.Data[off] = e;
            if (nanRow) { for (int i = 1; i < cols; i++) block.Data[off + i] = double.NaN; return; }
            for (int i = 1; i < cols; i++) block.Data[off + i] = m[i, k];
        }

        private void PostRows(SampleBlock block, long firstIndex, int accepted, double stampTime, DateTime stampUtc)
        {
            // An empty chunk gives the rented block back. Accepted rows count as samples even when
            // there was no block, and are then counted as dropped.
            if (accepted == 0) { if (block != null) _pipe.Return(block); return; }
            Interlocked.Add(ref _samples, accepted);
            if (block == null) { Interlocked.Add(ref _dropped, accepted); return; }
            block.Rows = accepted;
            block.FirstIndex = firstIndex;
            block.StampTime = stampTime;
            block.StampUtc = stampUtc;
            _pipe.Post(block);
        }

        /// <summary>Errore di avvio ripetibile identico: non si riprova, si segnala e si ferma.</summary>
        private sealed class StartRefusedException : Exception
        {
            /// <summary>
            /// True when the refusal came from the user's answer, which suppresses the StartRefused
            /// event.
            /// </summary>
            public readonly bool UserChoice;                // scelta gia' fatta dall'utente: non la rifacciamo
            public StartRefusedException(string message, bool userChoice = false) : base(message) { UserChoice = userChoice; }
        }

        /// <summary>Asincrona manipolata a passo di ciclo: niente messaggi in attesa, letta allo stesso identico momento.</summary>
        private sealed class AsyncItem
        {
            /// <summary>
            /// A scalar item has Scalar set. A vector item has Vector, From and Size set instead.
            /// Column is the first slot in the async row.
            /// </summary>
            public AcsClient.Scalar Scalar;
            public string Vector;
            public int From, Size;
            public int Column;
            public string Label;
        }

        private sealed class Session
        {
            public SessionInfo Info;
            /// <summary>
            /// Rows is the expression count including time, Ring the number of columns, Chunk the
            /// most columns per read, and Margin the columns left untrusted next to the writer.
            /// </summary>
            public int Rows, Ring, Chunk, Margin;
            public bool Started;
            /// <summary>
            /// Absolute index since T0 of the next sample to read; the ring column is this index
            /// modulo Ring.
            /// </summary>
            public long NextIndex;
            public bool AnomalyLogged;
            public bool AsyncSlowLogged;
            /// <summary>
            /// Starts when the session object is created and is used only for the first-sample
            /// timeout.
            /// </summary>
            public readonly Stopwatch SinceStart = Stopwatch.StartNew();
        }
    }
}
