/*
 * Moves sampled data from the acquisition side to disk on one dedicated writer thread. Producers
 * rent SampleBlocks and AsyncRows from pools filled in advance, then post them with Begin, Data,
 * Async and End items onto one FIFO queue, which the writer thread consumes in posting order. Rows
 * are placed in files by absolute index: duplicates are trimmed, short gaps are padded with NaN
 * rows, and long gaps start a new file. Files rotate on a local-time grid, converted to controller
 * time through the stamp of the latest block. Async rows wait until the DC file covers their time,
 * and a write failure pauses writing for a retry window.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using CalviNex.Core.Logging;

namespace CalviNex.Logger.Engine
{
    /// <summary>Samples arrive this way: the acquisition thread rents a block from the pool, fills it, and posts.
    /// The pool bounds memory, the queue is unbounded.</summary>
    internal sealed class SampleBlock
    {
        /// <summary>Controller timestamps travel with the block: the writer does not own the acquisition clock and must not guess it.</summary>
        public readonly double[] Data = new double[DcReadChunk.MaxDoubles];
        /// <summary>
        /// Count of filled rows in Data. Row r starts at r times the session's column count, and
        /// its first column holds the controller time that WriteSplit compares against the
        /// boundary.
        /// </summary>
        public int Rows;
        /// <summary>
        /// Absolute session index of row 0, compared with the writer's expected index to trim
        /// duplicates and detect gaps.
        /// </summary>
        public long FirstIndex;
        /// <summary>
        /// Together with StampTime this becomes the writer's anchor for converting between UTC and
        /// controller time.
        /// </summary>
        public DateTime StampUtc;
        /// <summary>Controller time of the row the stamp refers to. Sampling clock jumps are measured against this.</summary>
        public double StampTime;
    }

    /// <summary>A never-converted controller variable as it is read: one value per channel and the times of the read.</summary>
    internal sealed class AsyncRow
    {
        public double[] Values;
        public double TimeStart;
        public double TimeEnd;
        /// <summary>UTC ticks of TimeStart.</summary>
        public long UtcTicks;
        public double ReadMs;
    }

    /// <summary>One recording session's view: the channels and the clock. Files are opened from it.</summary>
    internal sealed class SessionInfo
    {
        public Guid Id;
        public List<ChannelConfig> Channels;
        public double RequestedPeriodMs;
        /// <summary>Effective period. This is what the file records.</summary>
        public double PeriodMs;
        /// <summary>Controller time of sample index 0. Sample i stands at T0 + i*period.</summary>
        public double T0;
        /// <summary>The nominal readout interval of the async channels.</summary>
        public int AsyncIntervalMs;
        public List<ChannelConfig> AsyncChannels = new List<ChannelConfig>();
        /// <summary>
        /// One leading time column plus one per channel, the row layout that WriteSplit indexes.
        /// </summary>
        public int Columns { get { return Channels.Count + 1; } }
        public bool HasAsync { get { return AsyncChannels.Count > 0; } }

        /// <summary>
        /// For example, T0 = 100 and PeriodMs = 0.5 put index 4 at 102.
        /// </summary>
        public double TimeOf(long index) { return T0 + index * PeriodMs; }
    }

    /// <summary>What the recorder window shows as the current file, as known to the writer thread.</summary>
    public sealed class CurrentFileInfo
    {
        public string Path;
        public int Sequence;
        public DateTime FirstRowLocal;
        public DateTime NextBoundaryLocal;
    }

    internal sealed class PipelineOptions
    {
        public string DataFolder;
        public TimeSpan RotatePeriod = TimeSpan.FromHours(1);
        public int ShortGapMaxSeconds = 60;
        public bool RetentionByAge;
        public int RetentionDays;
        public bool RetentionBySize;
        public double RetentionGb;
        /// <summary>null when the summary is off.</summary>
        public SummaryFeed Summary;
    }

    /// <summary>Writes the session's rows into files split at time boundaries, with every row's t a function of its index.</summary>
    internal sealed class RecordingPipeline
    {
        /// <summary>
        /// Fixed number of sample blocks. Once all are rented, TryRent returns null until the
        /// writer returns one.
        /// </summary>
        private const int PoolBlocks = 300;
        /// <summary>
        /// Rows created by PrepareAsync. QueueAsync holds at most 600 of them pending at once.
        /// </summary>
        private const int AsyncPoolRows = 1200;
        /// <summary>
        /// Open writers are flushed once this long has passed since the flush clock was last
        /// restarted; opening a file also restarts it.
        /// </summary>
        private const int FlushSeconds = 5;
        private const int WriteRetrySeconds = 5;

        /// <summary>
        /// One queue entry. Only the field that matches Kind is set.
        /// </summary>
        private struct Item
        {
            public Kind Kind;
            public SampleBlock Block;
            public AsyncRow Row;
            public SessionInfo Session;
        }

        private enum Kind { Begin, Data, Async, End }

        private readonly PipelineOptions _opt;
        private readonly LoggerEventLog _log;
        private readonly ConcurrentBag<SampleBlock> _pool = new ConcurrentBag<SampleBlock>();
        /// <summary>
        /// Backed by a ConcurrentQueue, so Begin, Data, Async and End items are handled in the
        /// order they were posted.
        /// </summary>
        private readonly BlockingCollection<Item> _queue = new BlockingCollection<Item>(new ConcurrentQueue<Item>());
        private Thread _thread;
        private readonly ClockStepDetector _clockSteps = new ClockStepDetector();

        /// <summary>
        /// _session and the writer fields below are touched only on the writer thread.
        /// </summary>
        private SessionInfo _session;
        private AvrecWriter _writer;
        private AvrecHeader _lastHeader;
        private int _fileSeq;
        /// <summary>Next expected absolute index in the current session. Used for duplicate and gap detection.</summary>
        private long _expectedIndex;
        private DateTime _nextBoundaryUtc;
        /// <summary>
        /// Stamp of the most recent block. UtcOf and TimeAt convert through this pair.
        /// </summary>
        private DateTime _anchorUtc;
        private double _anchorTime;
        /// <summary>
        /// While no writer is open and UTC is before this instant, incoming rows are counted as
        /// dropped instead of written.
        /// </summary>
        private DateTime _retryAfterUtc = DateTime.MinValue;
        /// <summary>
        /// 0 or 1, switched with Interlocked so only one retention pass runs at a time.
        /// </summary>
        private int _retentionRunning;

        private long _rowsWritten;
        private long _paddedRows;
        private long _droppedByWriter;
        private long _filesOpened;
        private long _writeErrors;
        /// <summary>
        /// Volatile, because other threads read it through CurrentFileInfo while the writer thread
        /// replaces or clears it.
        /// </summary>
        private volatile CurrentFileInfo _currentInfo;

        private readonly ConcurrentBag<AsyncRow> _asyncPool = new ConcurrentBag<AsyncRow>();
        /// <summary>
        /// Plain Queue, because only the writer thread uses it.
        /// </summary>
        private readonly Queue<AsyncRow> _pendingAsync = new Queue<AsyncRow>();
        private AsyncWriter _asyncWriter;
        private readonly Stopwatch _flushClock = new Stopwatch();
        private long _asyncWritten;
        private long _asyncDropped;
        /// <summary>
        /// Layout is three time slots (first, last, midpoint), then the writer's per-channel
        /// statistics. Counts hold the row count first, then the per-channel counts.
        /// </summary>
        private double[] _summaryValues;
        private long[] _summaryCounts;

        public RecordingPipeline(PipelineOptions options, LoggerEventLog log)
        {
            _opt = options;
            _log = log;
            // Every block is allocated up front, so renting never allocates.
            for (int i = 0; i < PoolBlocks; i++) _pool.Add(new SampleBlock());
        }

        public int PoolSize { get { return PoolBlocks; } }
        public int PoolFree { get { return _pool.Count; } }
        public int QueueCount { get { return _queue.Count; } }
        public long RowsWritten { get { return Interlocked.Read(ref _rowsWritten); } }
        public long PaddedRows { get { return Interlocked.Read(ref _paddedRows); } }
        public long DroppedByWriter { get { return Interlocked.Read(ref _droppedByWriter); } }
        public long FilesOpened { get { return Interlocked.Read(ref _filesOpened); } }
        public long WriteErrors { get { return Interlocked.Read(ref _writeErrors); } }
        public CurrentFileInfo CurrentFileInfo { get { return _currentInfo; } }
        public long AsyncRowsWritten { get { return Interlocked.Read(ref _asyncWritten); } }
        public long AsyncRowsDropped { get { return Interlocked.Read(ref _asyncDropped); } }

        /// <summary>Rented before reads start, so the DC task never allocates. Row values are as wide as the channel list.</summary>
        public void PrepareAsync(int channels)
        {
            // With no channels no rows are created, so TryRentAsync always returns null.
            if (channels <= 0) return;
            for (int i = 0; i < AsyncPoolRows; i++) _asyncPool.Add(new AsyncRow { Values = new double[channels] });
        }

        public AsyncRow TryRentAsync()
        {
            AsyncRow row;
            // Returns null when the pool is empty. DropAsync accepts null, so a failed rent can
            // still be counted.
            return _asyncPool.TryTake(out row) ? row : null;
        }

        /// <summary>
        /// The queue is unbounded, so posting never blocks. After Complete, BlockingCollection.Add
        /// throws.
        /// </summary>
        public void PostAsync(AsyncRow row) { _queue.Add(new Item { Kind = Kind.Async, Row = row }); }

        public void DropAsync(AsyncRow row)
        {
            Interlocked.Increment(ref _asyncDropped);
            if (row != null) _asyncPool.Add(row);
        }

        public void Start()
        {
            // A background thread does not keep the process alive. Complete must be called to
            // close the open files cleanly.
            _thread = new Thread(Run) { Name = "ZALTEVEX writer", IsBackground = true };
            _thread.Start();
        }

        public SampleBlock TryRent()
        {
            SampleBlock b;
            return _pool.TryTake(out b) ? b : null;
        }

        public void Return(SampleBlock block) { _pool.Add(block); }

        public void BeginSession(SessionInfo info) { _queue.Add(new Item { Kind = Kind.Begin, Session = info }); }

        public void Post(SampleBlock block) { _queue.Add(new Item { Kind = Kind.Data, Block = block }); }

        public void EndSession() { _queue.Add(new Item { Kind = Kind.End }); }

        /// <summary>Stops accepting work and waits for the writer thread to close whatever is open.</summary>
        public bool Complete(int timeoutMs)
        {
            // Run drains every item already queued before it exits.
            _queue.CompleteAdding();
            // Returns true when the thread was never started. Otherwise it returns false if the
            // thread did not finish within the timeout.
            return _thread == null || _thread.Join(timeoutMs);
        }

        private void Run()
        {
            _flushClock.Start();
            try
            {
                // IsCompleted becomes true only after adding has ended and the queue is empty.
                while (!_queue.IsCompleted)
                {
                    Item item;
                    bool got;
                    // The 500 ms wait lets the flush check below run even while no items arrive.
                    try { got = _queue.TryTake(out item, 500); }
                    catch (InvalidOperationException) { break; }
                    if (got)
                    {
                        switch (item.Kind)
                        {
                            // EndSummary checks _session, so it must run before _session is
                            // replaced. Otherwise the old summary session would never be ended.
                            case Kind.Begin:
                                CloseFile(Loc.Str("Log_Reason_NewSession"));
                                DropPendingAsync();
                                EndSummary();
                                // Resetting the expected index keeps the new session's first
                                // block, at index 0, from being treated as duplicate rows.
                                _session = item.Session; _fileSeq = 0; _expectedIndex = 0;
                                _clockSteps.Reset();
                                BeginSummary();
                                RunRetention();
                                break;
                            case Kind.End:
                                CloseFile(Loc.Str("Log_Reason_SessionEnd"));
                                DropPendingAsync();
                                EndSummary();
                                _session = null;
                                break;
                            case Kind.Data:
                                HandleData(item.Block);
                                // Returned once HandleData has finished with its Data array.
                                _pool.Add(item.Block);
                                // Newly written DC rows may now cover async rows that were
                                // waiting.
                                WritePendingAsync();
                                break;
                            case Kind.Async:
                                QueueAsync(item.Row);
                                WritePendingAsync();
                                break;
                        }
                    }
                    if (_writer != null && _flushClock.Elapsed.TotalSeconds >= FlushSeconds)
                    {
                        _flushClock.Restart();
                        try { _writer.Flush(true); if (_asyncWriter != null) _asyncWriter.Flush(true); }
                        catch (Exception ex) { WriteFailed(ex); }
                    }
                }
            }
            catch (Exception ex) { _log.Error(Loc.Format("Log_WriterError", ex)); }
            finally { CloseFile(Loc.Str("Log_Reason_Exit")); DropPendingAsync(); EndSummary(); }
        }

        private void BeginSummary()
        {
            if (_opt.Summary == null) return;
            // The TIME column comes first. With two channels, plot has 3 entries, giving 9 values
            // and 3 counts.
            var plot = new List<ChannelConfig> { new ChannelConfig("TIME", "tick") };
            plot.AddRange(_session.Channels);
            _summaryValues = new double[plot.Count * 3];
            _summaryCounts = new long[plot.Count];
            _opt.Summary.BeginSession(plot, DateTime.UtcNow);
        }

        private void EndSummary()
        {
            // Runs only while a session is active, so a second call after End does nothing.
            if (_opt.Summary != null && _session != null) _opt.Summary.EndSession();
        }

        private void OnBucketWritten(long firstSampleIndex, int rows, double[] minMaxMean, long[] counts)
        {
            var session = _session;
            if (_opt.Summary == null || session == null || rows <= 0) return;
            // Controller times of the bucket's first and last rows. For example, T0 = 0, period 1,
            // first index 10 and 5 rows give a = 10, b = 14 and a midpoint of 12.
            double a = session.TimeOf(firstSampleIndex), b = session.TimeOf(firstSampleIndex + rows - 1);
            _summaryValues[0] = a; _summaryValues[1] = b; _summaryValues[2] = (a + b) / 2;
            _summaryCounts[0] = rows;
            Array.Copy(minMaxMean, 0, _summaryValues, 3, _summaryValues.Length - 3);
            Array.Copy(counts, 0, _summaryCounts, 1, _summaryCounts.Length - 1);
            // Stamped in UTC through the current anchor at the bucket's start time.
            _opt.Summary.Add(UtcOf(a), _summaryValues, _summaryCounts);
        }

        private void QueueAsync(AsyncRow row)
        {
            // Without a session that has async channels, the row goes straight back to the pool
            // and is counted as dropped.
            if (_session == null || !_session.HasAsync) { DropAsync(row); return; }
            // At most 600 rows stay pending. The oldest are dropped first when more arrive.
            _pendingAsync.Enqueue(row);
            while (_pendingAsync.Count > 600) DropAsync(_pendingAsync.Dequeue());
        }

        private void WritePendingAsync()
        {
            if (_asyncWriter == null || _writer == null) return;
            // end is the controller time of the file's next boundary. Rows at or past it wait for
            // the next file.
            double period = _session.PeriodMs, end = TimeAt(_nextBoundaryUtc);
            // last is NaN until the DC writer has written a row, so until then every row waits.
            double start = _writer.Header.FirstRowControllerTime, last = _writer.LastTime;
            while (_pendingAsync.Count > 0)
            {
                AsyncRow row = _pendingAsync.Peek();
                double at = row.TimeStart;
                // A row too early for this file is dropped; a row past the boundary or past the last written row waits.
                if (at < start - _session.AsyncIntervalMs - period) { DropAsync(_pendingAsync.Dequeue()); continue; }
                // The loop breaks instead of skipping ahead, so one waiting row holds back every
                // later row and their order is kept. For example, with last = 950 and period 1, a
                // row starting at 952 waits.
                if (at >= end || double.IsNaN(last) || at > last + period) break;
                try
                {
                    // The row's values start at offset 0 of its own array.
                    _asyncWriter.WriteRow(row.TimeStart, row.TimeEnd, row.UtcTicks, row.ReadMs, row.Values, 0);
                    Interlocked.Increment(ref _asyncWritten);
                }
                catch (Exception ex) { DropAsync(_pendingAsync.Dequeue()); WriteFailed(ex); break; }
                // A written row goes back to the pool for reuse.
                _asyncPool.Add(_pendingAsync.Dequeue());
            }
        }

        private void DropPendingAsync()
        {
            while (_pendingAsync.Count > 0) DropAsync(_pendingAsync.Dequeue());
        }

        private void HandleData(SampleBlock b)
        {
            // The caller returns the block to the pool, so an ignored block is not lost.
            if (_session == null || b.Rows <= 0) return;
            var session = _session;

            int skipFront = 0;
            // For example, with expected index 100 and a block starting at 95 holding 10 rows, the
            // first 5 are skipped and indexes 100 to 104 are written.
            if (b.FirstIndex < _expectedIndex)
            {
                skipFront = (int)Math.Min(b.Rows, _expectedIndex - b.FirstIndex);
                _log.Warn(Loc.Format("Log_DuplicateRows", skipFront));
                if (skipFront >= b.Rows) return;
            }
            long first = b.FirstIndex + skipFront;
            int rows = b.Rows - skipFront;

            // Checked on every block, including blocks later dropped during the retry window.
            CheckClockStep(b);
            // The anchor is updated before any boundary or UTC conversion in this block, so they
            // use the freshest stamp.
            _anchorUtc = b.StampUtc;
            _anchorTime = b.StampTime;

            // The expected index still advances so the retry does not see these rows as a gap.
            // Async rows timed before the next expected row are discarded, because their DC rows
            // were never written.
            if (_writer == null && DateTime.UtcNow < _retryAfterUtc)
            {
                Interlocked.Add(ref _droppedByWriter, rows);
                _expectedIndex = first + rows;
                double after = session.TimeOf(_expectedIndex);
                while (_pendingAsync.Count > 0 && _pendingAsync.Peek().TimeStart < after) DropAsync(_pendingAsync.Dequeue());
                return;
            }

            // A gap matters only while a file is open. Without one, the next file simply starts at
            // first.
            long gap = first - _expectedIndex;
            try
            {
                if (gap > 0 && _writer != null)
                {
                    // A gap up to the short-gap limit is padded with empty rows; a longer one closes the file and a new one starts.
                    string dur = (gap * session.PeriodMs / 1000.0).ToString("F3");
                    // For example, with a 1 ms period and a 60 s limit, a gap of 60000 rows is
                    // padded and 60001 rows closes the file. The check is strict, so exactly the
                    // limit is padded.
                    if (gap * session.PeriodMs > _opt.ShortGapMaxSeconds * 1000.0)
                    {
                        _log.Warn(Loc.Format("Log_LongGap", gap, dur, _opt.ShortGapMaxSeconds));
                        CloseFile(Loc.Str("Log_Reason_LongGap"));
                    }
                    else
                    {
                        PadRows(_expectedIndex, gap);
                        _log.Warn(Loc.Format("Log_GapFilled", gap, dur, _expectedIndex));
                    }
                }

                // skipFront is the starting row, so trimmed duplicates are never written.
                WriteSplit(b.Data, skipFront, rows, first);
            }
            catch (Exception ex)
            {
                // On failure, every row of this block is counted as dropped.
                Interlocked.Add(ref _droppedByWriter, rows);
                WriteFailed(ex);
            }
            // Advances even after a failure, so failed rows are never retried.
            _expectedIndex = first + rows;
        }

        /// <summary>Writes <paramref name="rows"/> rows, closing a file wherever a row's controller time reaches the next boundary. No rows are lost at the seam.</summary>
        private void WriteSplit(double[] data, int startRow, int rows, long firstIndex)
        {
            int columns = _session.Columns;
            int row = 0;
            while (row < rows)
            {
                bool justOpened = false;
                // The file opens at this row's own controller time, taken from column 0.
                if (_writer == null) { OpenFile(firstIndex + row, data[(startRow + row) * columns]); justOpened = true; }

                double end = TimeAt(_nextBoundaryUtc);
                int j = row;
                while (j < rows && data[(startRow + j) * columns] < end) j++;
                // Without this step, a row at or past the boundary of a file just opened would
                // close and reopen files forever.
                if (justOpened && j == row) j = row + 1; // never spin

                int count = j - row;
                if (count > 0)
                {
                    _writer.WriteRows(data, (startRow + row) * columns, count);
                    Interlocked.Add(ref _rowsWritten, count);
                }

                // A file is closed only when rows remain, so the last file stays open for the next
                // block.
                if (j < rows) CloseFile(Loc.Str("Log_Reason_Rotate"));
                row = j;
            }
        }

        /// <summary>Fills a gap with NaN rows, rotating files at the boundaries it crosses.</summary>
        private void PadRows(long startIndex, long count)
        {
            var session = _session;
            long done = 0;
            while (done < count)
            {
                long index = startIndex + done;
                double indexTime = session.TimeOf(index);
                bool justOpened = false;
                // The file opens at the padded row's computed time.
                if (_writer == null) { OpenFile(index, indexTime); justOpened = true; }

                double end = TimeAt(_nextBoundaryUtc);
                // Counts rows timed before the boundary. For example, time 995, boundary 1000 and
                // period 2 give ceil(2.5) = 3 rows (995, 997, 999). The epsilon keeps an exact
                // quotient such as 3.0000000001 from rounding up to 4.
                long k = indexTime >= end ? 0 : (long)Math.Ceiling((end - indexTime) / session.PeriodMs - 1e-9);
                if (justOpened && k == 0) k = 1;
                // Never pads beyond the gap's remaining rows.
                k = Math.Min(k, count - done);
                if (k > 0)
                {
                    _writer.WriteNanRows(indexTime, session.PeriodMs, k);
                    Interlocked.Add(ref _paddedRows, k);
                }

                done += k;
                if (done < count) CloseFile(Loc.Str("Log_Reason_Rotate"));
            }
        }

        private void CheckClockStep(SampleBlock b)
        {
            ClockStep step = _clockSteps.Feed(b.StampUtc, b.StampTime);
            // Feed returns null when no step is found.
            if (step == null) return;
            _log.Warn(Loc.Format(step.DeltaMs > 0 ? "Log_ClockStepForward" : "Log_ClockStepBack",
                (step.DeltaMs / 1000.0).ToString("+0.000;-0.000"), step.BeforeUtc.ToLocalTime().ToString("HH:mm:ss.fff"),
                step.AfterUtc.ToLocalTime().ToString("HH:mm:ss.fff"), (Math.Abs(step.DeltaMs) / 1000.0).ToString("F3")));
        }

        /// <summary>UTC of a controller time, through the block's own stamp.</summary>
        private DateTime UtcOf(double controllerTime)
        {
            // There are 10000 ticks per ms. For example, with an anchor time of 5000, controller
            // time 5250 lands 250 ms (2,500,000 ticks) after the anchor's UTC.
            return _anchorUtc.AddTicks((long)Math.Round((controllerTime - _anchorTime) * 10000.0));
        }

        /// <summary>Controller time of a UTC instant — the boundaries live in UTC, rows live in controller time.</summary>
        private double TimeAt(DateTime utc)
        {
            // The inverse of UtcOf, through the same anchor.
            return _anchorTime + (utc - _anchorUtc).Ticks / 10000.0;
        }

        /// <summary>Next split boundary in UTC: the rotate-period grid in local time, converted to UTC.</summary>
        private DateTime NextBoundaryUtc(DateTime firstUtc)
        {
            DateTime local = firstUtc.ToLocalTime();
            DateTime midnight = local.Date;
            long period = _opt.RotatePeriod.Ticks;
            // The grid is counted from local midnight of the first row's day. With a 1 h period, a
            // first row at 14:23 gives n = 15 and a boundary at 15:00. A row at exactly 14:00 also
            // gets 15:00, so a file never ends at its own start.
            long n = (local - midnight).Ticks / period + 1;
            return DateTime.SpecifyKind(midnight.AddTicks(n * period), DateTimeKind.Local).ToUniversalTime();
        }

        private void OpenFile(long firstIndex, double firstTime)
        {
            var session = _session;
            // A continuing file keeps the session's timeline: the previous file's start plus the controller time between them.
            DateTime firstUtc = _fileSeq == 0 ? UtcOf(firstTime)
                : _lastHeader.FirstRowUtc.AddTicks((long)Math.Round((firstTime - _lastHeader.FirstRowControllerTime) * 10000.0));
            var header = new AvrecHeader
            {
                RequestedPeriodMs = session.RequestedPeriodMs, ActualPeriodMs = session.PeriodMs, SessionId = session.Id,
                FileSequence = _fileSeq, FirstSampleIndex = firstIndex, FirstRowUtc = firstUtc, FirstRowControllerTime = firstTime,
            };
            header.Channels.AddRange(session.Channels);
            DateTime firstLocal = firstUtc.ToLocalTime();
            string path = ZaltevexFileNames.RecordPath(_opt.DataFolder, firstLocal, _opt.RotatePeriod);
            // Each bucket the writer completes feeds the summary through OnBucketWritten.
            _writer = new AvrecWriter(path, header) { BucketWritten = OnBucketWritten };
            if (session.HasAsync)
            {
                var aheader = new AsyncHeader
                {
                    AsyncIntervalMs = session.AsyncIntervalMs, DcPeriodMs = session.PeriodMs, DcT0 = session.T0,
                    SessionId = session.Id, FileSequence = header.FileSequence,
                };
                aheader.Channels.AddRange(session.AsyncChannels);
                try { _asyncWriter = new AsyncWriter(ZaltevexFileNames.AsyncPathFor(path), aheader); }
                catch { _writer.Dispose(); _writer = null; throw; }
            }
            // Sequence and boundary state change only after both writers opened.
            _fileSeq++;
            _lastHeader = header;
            _nextBoundaryUtc = NextBoundaryUtc(firstUtc);
            _currentInfo = new CurrentFileInfo { Path = path, Sequence = header.FileSequence, FirstRowLocal = firstLocal, NextBoundaryLocal = _nextBoundaryUtc.ToLocalTime() };
            // The first flush comes FlushSeconds after the file opens.
            _flushClock.Restart();
            Interlocked.Increment(ref _filesOpened);
            _log.Info(Loc.Format("Log_FileStarted", path, ZaltevexFileNames.ShortSessionId(session.Id), header.FileSequence, firstIndex,
                firstLocal.ToString("HH:mm:ss.fff"), _nextBoundaryUtc.ToLocalTime().ToString("HH:mm:ss")));
            // Runs after _writer is set, so the new file's paths are listed as active and kept.
            RunRetention();
        }

        private void CloseFile(string reason)
        {
            var w = _writer;
            if (w == null) return;
            // Pending async rows covered by this file are written before its async writer closes.
            WritePendingAsync();
            CloseAsyncWriter();
            // The fields are cleared before Dispose, so a failing Dispose leaves no writer in use.
            _writer = null;
            _currentInfo = null;
            try
            {
                w.Dispose();
                if (reason != null) _log.Info(Loc.Format("Log_FileClosed", reason, w.RecordPath, w.RowCount));
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _writeErrors);
                _log.Error(Loc.Format("Log_FileCloseFailed", w.RecordPath, ex.Message));
            }
        }

        /// <summary>A failed open or write shuts the pipe; it is retried after a few seconds.</summary>
        private void WriteFailed(Exception ex)
        {
            // The retry window starts here. HandleData checks it only while no writer is open.
            Interlocked.Increment(ref _writeErrors);
            _log.Error(Loc.Format("Log_WriteFailed", WriteRetrySeconds, ex.Message));
            var w = _writer;
            _writer = null;
            _currentInfo = null;
            if (w != null) { try { w.Dispose(); } catch { } }
            _retryAfterUtc = DateTime.UtcNow.AddSeconds(WriteRetrySeconds);
            // The async writer's own dispose error is not reported again after this failure was
            // logged.
            CloseAsyncWriter(false);
        }

        private void CloseAsyncWriter(bool report = true)
        {
            var w = _asyncWriter;
            if (w == null) return;
            _asyncWriter = null;
            try { w.Dispose(); }
            catch (Exception ex)
            {
                if (!report) return;
                Interlocked.Increment(ref _writeErrors);
                _log.Error(Loc.Format("Log_FileCloseFailed", w.Path, ex.Message));
            }
        }

        /// <summary>Deletes old files off this thread, never the files being written.</summary>
        private void RunRetention()
        {
            if (!_opt.RetentionByAge && !_opt.RetentionBySize) return;
            // A call while a pass is running is skipped, not queued.
            if (Interlocked.CompareExchange(ref _retentionRunning, 1, 0) != 0) return;
            // Active paths are gathered on the writer thread, so the task never reads _writer.
            var w = _writer;
            var active = new List<string>();
            if (w != null)
            {
                active.Add(w.RecordPath);
                active.Add(w.SummaryPath);
                active.Add(ZaltevexFileNames.AsyncPathFor(w.RecordPath));
            }
            // Errors are logged, and the running flag is cleared even if the pass fails.
            Task.Run(() =>
            {
                try { RetentionPolicy.Run(_opt.DataFolder, _opt.RetentionByAge, _opt.RetentionDays, _opt.RetentionBySize,
                    _opt.RetentionGb, active, DateTime.UtcNow, m => _log.Info(m)); }
                catch (Exception ex) { _log.Error(Loc.Format("Log_RetentionError", ex.Message)); }
                finally { Interlocked.Exchange(ref _retentionRunning, 0); }
            });
        }
    }
}
