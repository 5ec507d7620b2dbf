/*
 * Drives a logger dashboard page from status snapshots that its owner passes in through Update.
 * While the page is hidden, Update only records poll history and marks the chart stale. While it
 * is shown, Update fills the run, rate, loss, write-error, rotation, poll-chart, buffer and file
 * tiles. ShowConfig sets per-configuration values that later updates and the disk-usage tile
 * depend on: the column count, the daily size estimate and the usage folder. Poll history is kept
 * two ways: raw points covering about ten minutes, and ten-second buckets covering the whole run.
 * The range buttons choose which of the two is charted. The recent-events list mirrors a shared
 * event collection; rebuilds are put off while the page is hidden and merged into one background
 * rebuild per burst of changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CalviNex.Core.Diagnostics;
using CalviNex.Core.Logging;
using CalviNex.Logger.Controls;
using CalviNex.Logger.Engine;
using CalviNex.Logger.Plotting;
using CalviNex.Logger.Services;
using DevExpress.Xpf.Charts;
using Range = DevExpress.Xpf.Charts.Range;
using UI.ViewKit;

namespace CalviNex.Logger.Views
{
    public partial class DashboardPage : UserControl
    {
        /// <summary>
        /// Divisions of the poll Y axis in the normal regime; the fine regime in FitPollAxisY uses
        /// 6 steps of set/5 instead.
        /// </summary>
        const int PollAxisDivisions = 5;
        /// <summary>
        /// Raises the largest plotted value before NiceStep rounds it, so the top tick sits a
        /// little above the data; a 48 ms peak becomes 48 × 1.05 / 5 ≈ 10.08 ms per step before
        /// rounding.
        /// </summary>
        const double PollAxisHeadroom = 1.05;
        /// <summary>
        /// Fraction of a step within which a regular tick is dropped near the set-interval label;
        /// with a 20 ms step, any tick closer than 8 ms to the set value is skipped.
        /// </summary>
        const double SetLabelClearance = 0.4;
        /// <summary>
        /// UpdateRate returns early until at least this many seconds have passed since the last
        /// rate mark, so each rate sample spans a window of five seconds or more.
        /// </summary>
        const double RateWindowSeconds = 5;
        /// <summary>
        /// Gives the count passed to rateLine.Add: 10 × 60 / 5 = 120 rate samples.
        /// </summary>
        const double RateHistoryMinutes = 10;
        static readonly TimeSpan UsageInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// At or above 90 % of the size limit, the ETA text takes the busy brush.
        /// </summary>
        const double UsageWarnRatio = 0.9;
        const double BytesPerGb = 1024.0 * 1024 * 1024;
        /// <summary>
        /// Upper bound on the rows copied into _shown, counted after the filter is applied.
        /// </summary>
        const int RecentMax = 50;
        const double EventListMinHeight = 60;
        /// <summary>
        /// Space subtracted from the scroll viewport height to get the largest height the event
        /// list may be dragged to.
        /// </summary>
        const double EventListPageReserve = 120;

        /// <summary>
        /// Mouse Y and list height captured when a splitter drag starts; each drag step is measured
        /// against these, not against the previous step.
        /// </summary>
        double _splitStartY;
        double _splitStartHeight;
        readonly VisibilityPollingTimer _usageTimer;
        /// <summary>
        /// One monotonic clock feeds both the rate window and the read-size window; its seconds are
        /// compared only with each other, never with wall-clock poll times.
        /// </summary>
        readonly Stopwatch _rateClock = Stopwatch.StartNew();
        /// <summary>
        /// Time and cumulative row count at the last rate sample; the next rate is computed
        /// relative to these.
        /// </summary>
        double _rateMark;
        long _rateRows;
        double _rate;
        /// <summary>
        /// False after any reset until a full window has passed, so the rate note shows "-" instead
        /// of a stale or partial rate.
        /// </summary>
        bool _rateValid;
        /// <summary>
        /// Cumulative read counters sampled on each active update, trimmed to about
        /// BufferWindowSeconds so the average bytes per read reflects recent reads only.
        /// </summary>
        private readonly Queue<ReadMark> _readMarks = new Queue<ReadMark>();
        /// <summary>
        /// Updated only while the logger is active, so after a stop the tile keeps showing the
        /// final run length.
        /// </summary>
        TimeSpan? _lastRunTime;
        /// <summary>
        /// Start time of the run whose poll history is held; when a status arrives with a different
        /// start, Update clears that history.
        /// </summary>
        DateTime? _runStarted;
        string? _usageFolder;
        /// <summary>
        /// Size limit in GB from the configuration; 0 means no size-based retention, and ShowUsage
        /// then shows no limit.
        /// </summary>
        double _maxGb;
        /// <summary>
        /// Null until the first folder measurement completes, which ShowUsage shows as "-".
        /// </summary>
        double? _usageGb;
        /// <summary>
        /// Estimated GB written per day, derived in ShowConfig from column count and sample rate.
        /// </summary>
        double _dayGb;
        /// <summary>
        /// Channel count plus one, set in ShowConfig; the rate note and the read-chunk size both
        /// use it.
        /// </summary>
        int _columns;

        public DashboardPage()
        {
            InitializeComponent();
            // The list binds to the filtered copy, never to the shared collection itself.
            recentList.ItemsSource = _shown;
            // The hub keeps pushing events while the page is off-screen; new rows
            // are cheap, the row rendering is not. Rebuild on reselect instead of
            // incrementally maintaining state nobody reads.
            IsVisibleChanged += (_, _) =>
            {
                // Catches up on event changes that arrived while hidden; OnEventsChanged skips the
                // rebuild in that case and only sets the stale flag.
                if (IsVisible && _eventsStale && _events != null) RebuildEvents();
            };
            // The usage timer runs PollUsageAsync every 30 seconds; on failure it shows the
            // exception message in the usage percent text.
            _usageTimer = new VisibilityPollingTimer(this, UsageInterval, PollUsageAsync)
            {
                Failed = ex => usagePct.Text = ex.Message
            };
        }

        /// <summary>
        /// AddPollPoint drops raw points more than this many seconds older than the newest point.
        /// </summary>
        const double RawHistorySeconds = 600;
        /// <summary>
        /// A bucket closes as soon as a point arrives at least this many seconds after the bucket's
        /// first point.
        /// </summary>
        const double BucketSeconds = 10;
        // Set interval plus read time, compared to the same buffer percent.
        const double BufferWindowSeconds = 10;
        /// <summary>
        /// Raw points, oldest first, at most ten minutes deep; _buckets holds closed ten-second
        /// aggregates for the whole run and is emptied only by ClearPollHistory.
        /// </summary>
        readonly List<PollPoint> _raw = new List<PollPoint>();
        readonly List<PollPoint> _buckets = new List<PollPoint>();
        /// <summary>
        /// Bucket currently collecting points; while _bucketOpen is false, the next point starts a
        /// new bucket.
        /// </summary>
        PollPoint _bucket;
        bool _bucketOpen;
        /// <summary>
        /// Chart span in seconds taken from the range button Tag; 0 selects the whole-run bucket
        /// view.
        /// </summary>
        int _rangeSeconds = 60;
        /// <summary>
        /// Set when history grew or was cleared without the chart being touched; the next shown
        /// ShowPolls redraws the series in full.
        /// </summary>
        bool _pollStale;

        ObservableCollection<MainWindow.EventRow>? _events;
        /// <summary>
        /// Newest-first, filtered subset of _events shown in recentList, capped at RecentMax rows.
        /// </summary>
        readonly ObservableCollection<MainWindow.EventRow> _shown =
            new ObservableCollection<MainWindow.EventRow>();
        /// <summary>
        /// _eventsStale means the collection changed since the last rebuild; _eventsQueued means a
        /// background rebuild is already posted, so a burst of changes costs a single rebuild.
        /// </summary>
        bool _eventsStale;
        bool _eventsQueued;
        /// <summary>
        /// Either "All" or a level name compared against LogLevel.ToString() in RebuildEvents.
        /// </summary>
        string _filter = "All";

        public event EventHandler? ViewEventsRequested;
        public event EventHandler? ViewChannelsRequested;

        void OnViewEvents(object sender, RoutedEventArgs e) =>
            ViewEventsRequested?.Invoke(this, EventArgs.Empty);

        void OnViewChannels(object sender, RoutedEventArgs e) =>
            ViewChannelsRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Keeps a reference to the shared collection, listens for its changes and builds the list
        /// at once so the chips and rows are filled before the first change.
        /// </summary>
        internal void SetEvents(ObservableCollection<MainWindow.EventRow> events)
        {
            _events = events;
            _events.CollectionChanged += OnEventsChanged;
            RebuildEvents();
        }

        /// <summary>
        /// Computed on every Update, shown or not, so its owner can read a current value while the
        /// page is hidden.
        /// </summary>
        public string? RunTimeText { get; private set; } = "";
        /// <summary>
        /// Set value and top tick used for the last Y-axis labels; FitPollAxisY compares against
        /// them to skip rewriting labels that have not changed.
        /// </summary>
        double _axisYSet = double.NaN;
        double _setIntervalMs;
        /// <summary>
        /// Created on the first X-axis fit and reused after that.
        /// </summary>
        SlidingTimeAxis? _pollTimeAxis;
        double _axisYTop;

        public string Subtitle { get; private set; } = "";

        /// <summary>
        /// Run detection and the run-time text come first because the hidden path needs them too.
        /// When hidden, the method returns after recording polls. Otherwise it fills each tile in
        /// turn.
        /// </summary>
        internal void Update(
            LoggerStatus s,
            bool active,
            string stateText,
            Brush stateBrush,
            IReadOnlyList<Engine.PollRecord> polls,
            bool shown)
        {
            bool everRan = s.StartedLocal.HasValue;
            // A start time that differs from the held one marks a new run, so the old run's poll
            // history is cleared before any new polls are added to it.
            if (everRan && s.StartedLocal != _runStarted)
            {
                _runStarted = s.StartedLocal;
                ClearPollHistory(shown);
            }

            if (active && everRan)
                _lastRunTime = DateTime.Now - s.StartedLocal!.Value;

            RunTimeText = _lastRunTime is TimeSpan t ? FormatRunTime(t) : "";
            Subtitle = BuildSubtitle(s);
            // Hidden: controls are left untouched, and if any poll was recorded the chart is
            // flagged for a full redraw when the page is next shown.
            if (!shown)
            {
                if (CollectPolls(polls, toChart: false))
                    _pollStale = true;
                return;
            }

            runTimeValue.Text = _lastRunTime is TimeSpan ? RunTimeText! : "-";
            ShowRotation(s, active);

            // Before the first run, counters show "-" instead of 0.
            rowsValue.Text = everRan ? s.RowsWritten.ToString("N0") : "-";
            UpdateRate(s.RowsWritten, active, s.PeriodMs);
            rateNote.Text =
                !active ? Loc.Str("Dash_NotRunning") :
                _rateValid ? Loc.Format("Dash_Fmt_RateChannels", _rate, _columns) :
                "-";

            lostValue.Text = everRan ? s.LostSamples.ToString("N0") : "-";
            // Loss as a share of all samples: with 990 read and 10 lost this is 10 × 100 / 1000 =
            // 1 %; with no samples at all it stays 0 instead of dividing by zero.
            double lossPct = s.SamplesRead + s.LostSamples > 0
                ? s.LostSamples * 100.0 / (s.SamplesRead + s.LostSamples) : 0;
            lostNote.Text = everRan
                ? Loc.Format("Dash_Fmt_LossNote", lossPct, s.PaddedRows, s.GuardedSamples)
                : "-";
            SetBadge(lostBadge, lostBadgeText, everRan, s.LostSamples > 0, "Dash_Badge_Lost");

            // Dropped samples also count as a write failure, so the badge can show an error while
            // the write-error count reads 0.
            bool writeFailed = s.WriteErrors > 0 || s.DroppedSamples > 0;
            writeErrValue.Text = everRan ? s.WriteErrors.ToString("N0") : "-";
            writeNote.Text = Loc.Format("Dash_Fmt_LastError", s.LastError ?? Loc.Str("Dash_None"));
            writeNote.ToolTip = s.LastError;
            // With no error, the local foreground is cleared so the text falls back to its styled
            // colour.
            if (s.LastError != null)
                writeNote.Foreground = StatusPalette.ErrorBrush;
            else
                writeNote.ClearValue(TextBlock.ForegroundProperty);
            SetBadge(writeBadge, writeBadgeText, everRan, writeFailed, "Dash_Badge_Error");

            // ShowPolls runs before ShowBuffer because ShowBuffer's RecentReads scans _raw, which
            // CollectPolls fills here.
            ShowPolls(s, polls);
            ShowBuffer(s, everRan, active);
            ShowFile(s, active);
        }

        /// <summary>
        /// Joins the controller name and the start time with " · ", leaving out whichever is
        /// missing; with neither it returns an empty string.
        /// </summary>
        static string BuildSubtitle(LoggerStatus s)
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(s.Controller))
                parts.Add(s.Controller!);
            if (s.StartedLocal is DateTime since)
                parts.Add(Loc.Format("Dash_Fmt_Started", since));
            return string.Join(" · ", parts);
        }

        static void SetBadge(Border badge, TextBlock text, bool everRan, bool bad, string badKey)
        {
            // Hidden rather than Collapsed, so the badge keeps its layout space before the first
            // run.
            badge.Visibility = everRan ? Visibility.Visible : Visibility.Hidden;
            var brush = bad ? StatusPalette.ErrorBrush : StatusPalette.OkBrush;
            badge.Background = StatusPalette.Tint(brush, StatusPalette.TintAlpha);
            text.Foreground = brush;
            text.Text = bad ? "! " + Loc.Str(badKey) : "✓ " + Loc.Str("Net_Level_Ok");
        }

        /// <summary>
        /// Yields the current rotation window, or false when rotation is off. A future boundary
        /// reported by the file info wins. Otherwise windows are aligned to multiples of the
        /// interval since midnight: at 10:37 with 15 minutes, floor(637 / 15) × 15 = 630 gives
        /// 10:30 to 10:45.
        /// </summary>
        static bool RotationWindow(LoggerStatus s, out DateTime from, out DateTime to)
        {
            from = to = DateTime.MinValue;
            int minutes = s.FileRotateMinutes;
            if (minutes <= 0) return false;
            var now = DateTime.Now;
            var info = s.CurrentFileInfo;
            if (info is { NextBoundaryLocal: var next } && next > now)
            {
                to = next;
                from = to.AddMinutes(-minutes);
                return true;
            }
            double elapsed = Math.Floor(now.TimeOfDay.TotalMinutes / minutes) * minutes;
            from = now.Date.AddMinutes(elapsed);
            to = from.AddMinutes(minutes);
            return true;
        }

        void ShowRotation(LoggerStatus s, bool active)
        {
            if (!active || !RotationWindow(s, out var from, out var to))
            {
                rotateInText.Text = Loc.Str("Dash_NotRunning");
                rotateNextText.Text = "";
                SetBar(rotateDone, rotateLeft, 0);
                return;
            }
            // Clamped at zero for the time after a boundary passes and before the status reports
            // the next file.
            var left = to - DateTime.Now;
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            // Hours appear only for an hour or more: 1 h 5 m 3 s shows as "1:05:03", and 42 m 7 s
            // shows as "42:07".
            string countdown = left.TotalHours >= 1
                ? string.Format("{0}:{1:00}:{2:00}", (int)left.TotalHours, left.Minutes, left.Seconds)
                : string.Format("{0:00}:{1:00}", left.Minutes, left.Seconds);
            rotateInText.Text = Loc.Format("Dash_Fmt_RotateIn", countdown);
            rotateNextText.Text = Loc.Format("Dash_Fmt_Next", to);
            SetBar(rotateDone, rotateLeft, (DateTime.Now - from).TotalSeconds / (to - from).TotalSeconds);
        }

        /// <summary>
        /// Derives rows per second from the cumulative row count over windows of at least five
        /// seconds and adds each new value to the rate line.
        /// </summary>
        void UpdateRate(long rows, bool active, double periodMs)
        {
            if (!active)
            {
                // The mark is reset while stopped, so the first window after a restart begins at
                // the restart and not at the stop.
                _rateValid = false;
                _rateMark = _rateClock.Elapsed.TotalSeconds;
                _rateRows = rows;
                return;
            }

            double now = _rateClock.Elapsed.TotalSeconds;
            // A falling count means a new run and clears the rate line; a zero count only restarts
            // the window. Both leave the rate invalid until a full window has passed.
            if (rows < _rateRows || rows == 0)
            {
                if (rows < _rateRows)
                {
                    rateLine.Clear();
                    rateLine.Visibility = Visibility.Hidden;
                }

                _rateMark = now;
                _rateRows = rows;
                _rateValid = false;
                return;
            }

            if (now - _rateMark < RateWindowSeconds) return;
            // 5,000 new rows over 5.0 seconds gives 1,000 rows per second.
            _rate = (rows - _rateRows) / (now - _rateMark);
            _rateValid = true;
            _rateMark = now;
            _rateRows = rows;

            // Expected rows per second from the sample period: 10 ms gives 100; with no period the
            // target is NaN.
            rateLine.Target = periodMs > 0 ? 1000.0 / periodMs : double.NaN;
            rateLine.Add(_rate, (int)(RateHistoryMinutes * 60 / RateWindowSeconds));
            // The line appears only once it holds two samples, enough to draw a segment.
            rateLine.Visibility = rateLine.Count > 1 ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Average bytes per read call between the oldest and newest kept read marks. Marks are
        /// cleared when the call count is zero or falls below the oldest mark, as it does on a new
        /// run. Example: 1,000,000 bytes over 100 calls, then 1,800,000 over 140 calls, gives
        /// 800,000 / 40 = 20,000 bytes per read.
        /// </summary>
        bool RecentReadSize(LoggerStatus s, bool active, out double bytesPerRead)
        {
            bytesPerRead = 0;
            if (s.ReadCalls == 0 || (_readMarks.Count > 0 && s.ReadCalls < _readMarks.Peek().Calls))
                _readMarks.Clear();

            if (active && s.ReadCalls > 0)
            {
                double now = _rateClock.Elapsed.TotalSeconds;
                _readMarks.Enqueue(new ReadMark { Wall = now, Bytes = s.ReadBytes, Calls = s.ReadCalls });
                // Trimming stops at two marks, so a slow update rate still leaves a pair to
                // compare even when both are older than the window.
                while (_readMarks.Count > 2 && now - _readMarks.Peek().Wall > BufferWindowSeconds)
                    _readMarks.Dequeue();
            }

            if (_readMarks.Count < 2)
                return false;

            var oldest = _readMarks.Peek();
            ReadMark newest = default;
            // Walks the queue to reach its last mark, which is the newest.
            foreach (var mark in _readMarks) newest = mark;
            long calls = newest.Calls - oldest.Calls;
            if (calls <= 0)
                return false;

            bytesPerRead = (double)(newest.Bytes - oldest.Bytes) / calls;
            return true;
        }

        /// <summary>
        /// Scans _raw backwards over the ten seconds before the newest poll, measured against poll
        /// time and not the current time. It skips NaN values and returns the average and maximum
        /// interval and the maximum read time. It returns false unless at least one interval and
        /// one read were found.
        /// </summary>
        bool RecentReads(out double avgIntervalMs, out double maxIntervalMs, out double maxReadMs)
        {
            avgIntervalMs = maxIntervalMs = maxReadMs = 0;
            if (_raw.Count == 0) return false;
            var cutoff = _raw[_raw.Count - 1].Time.AddSeconds(-BufferWindowSeconds);
            int intervals = 0, reads = 0;
            for (int i = _raw.Count - 1; i >= 0 && _raw[i].Time >= cutoff; i--)
            {
                var p = _raw[i];
                if (!double.IsNaN(p.Interval))
                {
                    avgIntervalMs += p.Interval;
                    if (p.Interval > maxIntervalMs) maxIntervalMs = p.Interval;
                    intervals++;
                }
                if (!double.IsNaN(p.Read))
                {
                    if (p.Read > maxReadMs) maxReadMs = p.Read;
                    reads++;
                }
            }
            if (intervals == 0 || reads == 0) return false;
            avgIntervalMs /= intervals;
            return true;
        }

        void ShowBuffer(LoggerStatus s, bool everRan, bool active)
        {
            // An honest guide: buffer time = ring length × one tick, where the
            // tick follows the actual (padded) sample rate. Padding fills short
            // poll intervals with extra reads, so one buffer's worth of time can
            // hold more reads — it is the elapsed time that stays meaningful, not
            // dividing elapsed by the read count.
            double bufferMs = s.RingColumns * s.PeriodMs;

            // Values come from the last ten seconds of polls, so the gauges follow recent
            // behaviour and not the whole run.
            bool hasReads = RecentReads(out double avgIntervalMs, out double maxIntervalMs, out double maxReadMs);
            bool showGap = everRan && hasReads && bufferMs > 0;
            bool showLoad = everRan && hasReads && s.PollIntervalMs > 0;
            double bytesPerRead;
            // Bytes in one read chunk: the column count, times the columns DcReadChunk.Columns
            // gives for this ring, times 8.
            double bytesPerChunk = _columns > 0 && s.RingColumns > 0
                ? (double)_columns * DcReadChunk.Columns(_columns, s.RingColumns) * 8 : 0;
            // RecentReadSize is evaluated first, so the read marks are sampled on every call even
            // when the read-size row ends up showing "-".
            bool showReadSize = RecentReadSize(s, active, out bytesPerRead) && everRan && bytesPerChunk > 0;

            // Both sizes are divided by 1000 before formatting.
            readSizeText.Text = showReadSize
                ? Loc.Format("Dash_Fmt_ReadSize",
                    bytesPerRead / 1000, bytesPerChunk / 1000)
                : "-";
            SetBar(readSizeDone, readSizeLeft, showReadSize ? bytesPerRead / bytesPerChunk : 0);

            maxGapText.Text = showGap
                ? Loc.Format("Dash_Fmt_MaxGapVsRing", maxIntervalMs, bufferMs)
                : "-";
            SetBar(maxGapDone, maxGapLeft, showGap ? maxIntervalMs / bufferMs : 0);

            maxReadText.Text = showLoad
                ? Loc.Format("Dash_Fmt_MaxReadVsInterval",
                    maxReadMs, s.PollIntervalMs)
                : "-";
            SetBar(maxReadDone, maxReadLeft, showLoad ? maxReadMs / s.PollIntervalMs : 0);

            if (!everRan || !hasReads || bufferMs <= 0 || avgIntervalMs <= 0)
            {
                ringGauge.Value = double.NaN;
                ringPct.Text = "-";
                ringValue.Text = "-";
                ringValue.ClearValue(TextBlock.ForegroundProperty);
                ringNote.Text = ringLength.Text = "";
                return;
            }
            // share is the part of the ring one average poll interval uses, and margin is its
            // inverse: a 50 ms average against a 1000 ms ring gives 5 % and 20×, and the margin
            // picks the level and colour.
            double share = avgIntervalMs / bufferMs;
            double margin = bufferMs / avgIntervalMs;
            var level = ThroughputModel.Classify(margin);
            var brush = NetworkPage.LevelBrush(level);

            ringGauge.Value = share;
            ringGauge.ValueBrush = brush;
            // Shares below 1 % read "<1%"; margins of 10× or more are shown without decimals,
            // smaller ones with one.
            ringPct.Text = share < 0.01 ? "<1%" : string.Format("{0:F0}%", share * 100);
            ringValue.Text = (margin >= 10 ? margin.ToString("N0") : margin.ToString("F1")) + "×";
            ringValue.Foreground = brush;
            ringNote.Text = Loc.Format("Dash_Fmt_Margin", NetworkPage.LevelText(level));
            ringLength.Text = Loc.Format("Dash_Fmt_RingLength", bufferMs / 1000);
        }

        /// <summary>
        /// Shows the current file, its folder and sequence, and how far the rotation window has
        /// run; any missing piece resets the tile to "no file".
        /// </summary>
        void ShowFile(LoggerStatus s, bool active)
        {
            var info = s.CurrentFileInfo;
            fileRotateText.Text = s.FileRotateMinutes > 0
                ? SettingsPage.RotateText(s.FileRotateMinutes) : "";

            if (!active || info == null || !RotationWindow(s, out var from, out var to))
            {
                fileValue.Text = Loc.Str("Dash_NoFile");
                fileValue.ToolTip = null;
                fileSubText.Text = fileFromText.Text = filePctText.Text = fileToText.Text = "";
                fileFirstText.Text = fileNextText.Text = "-";
                SetBar(fileDone, fileLeft, 0);
                return;
            }

            // Clamp keeps the ratio within 0..1 even when the clock has passed the window end.
            double ratio = Clamp((DateTime.Now - from).TotalSeconds / (to - from).TotalSeconds);
            fileValue.Text = Path.GetFileName(info.Path);
            fileValue.ToolTip = info.Path;
            fileSubText.Text = Loc.Format("Dash_Fmt_FileSub",
                Path.GetDirectoryName(info.Path), info.Sequence);
            fileSubText.ToolTip = fileSubText.Text;
            SetBar(fileDone, fileLeft, ratio);
            fileFromText.Text = from.ToString("HH:mm");
            fileToText.Text = to.ToString("HH:mm");
            filePctText.Text = string.Format("{0:F0} %", ratio * 100);
            fileFirstText.Text = info.FirstRowLocal.ToString("HH:mm:ss.fff");
            fileNextText.Text = to.ToString("HH:mm:ss");
        }

        /// <summary>
        /// Under a day this prints hh:mm:ss; from one day on, the day count is formatted alongside
        /// the clock, as in 1 day with "02:03:04".
        /// </summary>
        static string FormatRunTime(TimeSpan t)
        {
            string clock = string.Format("{0:00}:{1:00}:{2:00}", t.Hours, t.Minutes, t.Seconds);
            return t.Days > 0 ? Loc.Format("Dash_Fmt_Elapsed", t.Days, clock) : clock;
        }

        /// <summary>
        /// NaN maps to 0, which covers 0 / 0 ratios from empty windows or limits.
        /// </summary>
        static double Clamp(double v) => double.IsNaN(v) ? 0 : Math.Max(0, Math.Min(1, v));

        /// <summary>
        /// The two star widths add up to 1, so a ratio of 0.3 gives 0.3* done and 0.7* left.
        /// </summary>
        static void SetBar(ColumnDefinition done, ColumnDefinition left, double ratio)
        {
            ratio = Clamp(ratio);
            done.Width = new GridLength(ratio, GridUnitType.Star);
            left.Width = new GridLength(1 - ratio, GridUnitType.Star);
        }

        /// <summary>
        /// A raw poll or a bucket aggregate. Read and Interval hold maximums, IntervalMin the
        /// minimum, and ReadSum / ReadCount the mean read time. A raw point has a ReadCount of 1,
        /// and NaN marks a missing interval.
        /// </summary>
        struct PollPoint
        {
            public DateTime Time;
            public double Read;
            public double Interval;
            public double IntervalMin;
            public double ReadSum;
            public int ReadCount;
        }

        /// <summary>
        /// Cumulative read counters stamped with _rateClock seconds in Wall.
        /// </summary>
        struct ReadMark
        {
            public double Wall;
            public long Bytes;
            public long Calls;
        }

        /// <summary>
        /// Updates the set-interval line, then either redraws the whole chart if it is stale or
        /// adds the new polls, trims to the range and refits the axes.
        /// </summary>
        private void ShowPolls(LoggerStatus s, IReadOnlyList<Engine.PollRecord> polls)
        {
            // These are poll-history facts, so they outlive the running state.
            setLine.Value = s.PollIntervalMs;
            setLine.Visible = s.PollIntervalMs > 0;
            _setIntervalMs = s.PollIntervalMs;

            // The catch-up path records the polls and redraws everything from history, then
            // returns so the incremental path does not chart them a second time.
            if (_pollStale)
            {
                CollectPolls(polls, toChart: false);
                RebuildPollSeries();
                return;
            }

            if (!_runStarted.HasValue || polls.Count == 0)
            {
                FitPollAxes();
                return;
            }

            CollectPolls(polls, toChart: true);

            // Trimming is measured from the newest raw point, so the chart keeps exactly the
            // chosen span of poll time.
            if (_rangeSeconds > 0 && _raw.Count > 0)
            {
                DateTime cutoff = _raw[_raw.Count - 1].Time.AddSeconds(-_rangeSeconds);
                Trim(pollSeries, cutoff);
                Trim(intervalSeries, cutoff);
            }

            ShowIntervalRange();
            FitPollAxes();
        }

        /// <summary>
        /// Polls stamped before the current run start are skipped; the return value tells the
        /// hidden path whether anything was recorded.
        /// </summary>
        bool CollectPolls(IReadOnlyList<Engine.PollRecord> polls, bool toChart)
        {
            if (!_runStarted.HasValue) return false;
            bool any = false;
            foreach (var p in polls)
            {
                if (p.Time < _runStarted.Value) continue;
                AddPollPoint(new PollPoint
                {
                    Time = p.Time, Read = p.ReadMs, Interval = p.IntervalMs,
                    IntervalMin = p.IntervalMs, ReadSum = p.ReadMs, ReadCount = 1
                }, toChart);
                any = true;
            }
            return any;
        }

        /// <summary>
        /// When hidden, the chart series are left as they are and the stale flag makes the next
        /// shown update redraw from the now-empty history.
        /// </summary>
        void ClearPollHistory(bool shown)
        {
            _raw.Clear();
            _buckets.Clear();
            _bucketOpen = false;
            if (shown)
            {
                pollSeries.Points.Clear();
                intervalSeries.Points.Clear();
                rangePill.Visibility = Visibility.Hidden;
            }
            else
                _pollStale = true;
        }

        /// <summary>
        /// Adds to the raw list, trims it to ten minutes behind this point, merges the point into
        /// the open bucket, and charts a point only when toChart is set.
        /// </summary>
        void AddPollPoint(PollPoint p, bool toChart)
        {
            _raw.Add(p);
            int drop = 0;
            while (drop < _raw.Count && (p.Time - _raw[drop].Time).TotalSeconds > RawHistorySeconds) drop++;
            if (drop > 0) _raw.RemoveRange(0, drop);

            // The first point seeds the bucket and its Time stays the bucket's time; later points
            // only merge their values into it.
            if (!_bucketOpen) { _bucket = p; _bucketOpen = true; }
            else
            {
                _bucket.Read = Math.Max(_bucket.Read, p.Read);
                _bucket.Interval = MaxOf(_bucket.Interval, p.Interval);
                _bucket.IntervalMin = MinOf(_bucket.IntervalMin, p.IntervalMin);
                _bucket.ReadSum += p.ReadSum;
                _bucket.ReadCount += p.ReadCount;
            }
            // The check runs after merging, so the point that reaches ten seconds belongs to the
            // bucket it closes: points every 3 s from 0 give buckets of 0, 3, 6, 9 and 12 s.
            if ((p.Time - _bucket.Time).TotalSeconds >= BucketSeconds)
            {
                _buckets.Add(_bucket);
                _bucketOpen = false;
                // The whole-run view charts each closed bucket; a range view charts each raw
                // point.
                if (toChart && _rangeSeconds == 0) Append(_bucket);
            }
            if (toChart && _rangeSeconds > 0) Append(p);
        }

        /// <summary>
        /// NaN counts as missing: the other operand wins, and NaN comes back only when both are
        /// NaN.
        /// </summary>
        static double MaxOf(double a, double b) =>
            double.IsNaN(a) ? b : double.IsNaN(b) ? a : Math.Max(a, b);
        static double MinOf(double a, double b) =>
            double.IsNaN(a) ? b : double.IsNaN(b) ? a : Math.Min(a, b);

        /// <summary>
        /// The read value is always added, but the interval only when present, so the two series
        /// can hold different numbers of points.
        /// </summary>
        void Append(PollPoint p)
        {
            pollSeries.Points.Add(new SeriesPoint(p.Time, p.Read));
            if (!double.IsNaN(p.Interval))
                intervalSeries.Points.Add(new SeriesPoint(p.Time, p.Interval));
        }

        /// <summary>
        /// Counts leading points older than the cutoff, which assumes time order, then removes them
        /// from the back so earlier indexes stay valid.
        /// </summary>
        static void Trim(Series series, DateTime oldest)
        {
            int drop = 0;
            while (drop < series.Points.Count && series.Points[drop].DateTimeArgument < oldest) drop++;
            for (int i = drop - 1; i >= 0; i--) series.Points.RemoveAt(i);
        }

        /// <summary>
        /// Redraws both series from history: all buckets for the whole-run view, or raw points
        /// inside the range window otherwise. It then refreshes the interval summary and the axes.
        /// </summary>
        void RebuildPollSeries()
        {
            _pollStale = false;
            // One chart update for the lot.
            pollChart.BeginInit();
            try
            {
                pollSeries.Points.Clear();
                intervalSeries.Points.Clear();
                if (_rangeSeconds == 0)
                {
                    foreach (var b in _buckets) Append(b);
                }
                else if (_raw.Count > 0)
                {
                    DateTime cutoff = _raw[_raw.Count - 1].Time.AddSeconds(-_rangeSeconds);
                    foreach (var p in _raw)
                        if (p.Time >= cutoff) Append(p);
                }
            }
            finally
            {
                pollChart.EndInit();
            }

            ShowIntervalRange();
            FitPollAxes();
        }

        void FitPollAxes()
        {
            FitPollAxisX();
            FitPollAxisY();
        }

        /// <summary>
        /// The right edge is the newest point. The left edge is the range span back from it, or the
        /// first charted point in the whole-run view.
        /// </summary>
        void FitPollAxisX()
        {
            if (pollSeries.Points.Count == 0) return;

            DateTime newest = pollSeries.Points[pollSeries.Points.Count - 1].DateTimeArgument;
            DateTime oldest = _rangeSeconds > 0
                ? newest.AddSeconds(-_rangeSeconds)
                : pollSeries.Points[0].DateTimeArgument;
            _pollTimeAxis ??= new SlidingTimeAxis(pollAxisX);
            _pollTimeAxis.Fit(oldest, newest, _rangeSeconds);
        }

        /// <summary>
        /// Scales the Y axis to the largest read, interval or set value, with a 1 ms floor. When
        /// the data stays within 1.2 × the set interval, steps are set / 5 over 6 divisions.
        /// Example: set 100 ms and peak 110 ms give ticks 0..120 in 20 ms steps; the regular tick
        /// at 100 is skipped and the set label replaces it without a grid line.
        /// </summary>
        void FitPollAxisY()
        {
            double maxMs = 1.0;
            foreach (SeriesPoint pt in pollSeries.Points)
                if (!double.IsNaN(pt.Value)) maxMs = Math.Max(maxMs, pt.Value);
            foreach (SeriesPoint pt in intervalSeries.Points)
                if (!double.IsNaN(pt.Value)) maxMs = Math.Max(maxMs, pt.Value);

            double set = _setIntervalMs > 0 ? _setIntervalMs : double.NaN;
            if (!double.IsNaN(set)) maxMs = Math.Max(maxMs, set);

            double step;
            int divisions;
            if (!double.IsNaN(set) && maxMs <= set * 6.0 / PollAxisDivisions)
            {
                // Fine regime: round multiples of the set value, so ticks never
                // land on odd fractions.
                step = set / PollAxisDivisions;
                divisions = 6;
            }
            else
            {
                // Otherwise NiceStep rounds the raised step, and five divisions make the top.
                step = NetworkPage.NiceStep(maxMs * PollAxisHeadroom / PollAxisDivisions);
                divisions = PollAxisDivisions;
            }

            double top = step * divisions;
            // NaN never equals NaN, so an unset value has to be matched explicitly or every call
            // would rewrite the labels.
            if (top == _axisYTop && (set == _axisYSet ||
                (double.IsNaN(set) && double.IsNaN(_axisYSet))))
                return;
            _axisYTop = top;
            _axisYSet = set;

            // The ticks are written once per top change, not once per poll.
            pollAxisY.WholeRange = new Range { MinValue = 0.0, MaxValue = top, SideMarginsValue = 0 };
            pollAxisY.CustomLabels.Clear();
            for (int i = 0; i <= divisions; i++)
            {
                double v = i * step;
                // A regular tick too close to the set tick is skipped so the
                // labels don't fuse.
                if (i > 0 && !double.IsNaN(set) && Math.Abs(v - set) < SetLabelClearance * step)
                    continue;
                pollAxisY.CustomLabels.Add(new CustomAxisLabel { Value = v, Content = AxisMs(v) });
            }
            if (!double.IsNaN(set))
                pollAxisY.CustomLabels.Add(new CustomAxisLabel
                    { Value = set, Content = AxisMs(set), GridLineVisible = false });
        }

        /// <summary>
        /// At most three decimals: 12.5 prints "12.5 ms" and 20 prints "20 ms".
        /// </summary>
        static string AxisMs(double v) => v.ToString("0.###") + " ms";

        /// <summary>
        /// Summarises the shown span as the smallest and largest interval and the mean read time,
        /// taken from buckets or from raw points inside the range. It hides the pill when no
        /// interval or no read is present.
        /// </summary>
        void ShowIntervalRange()
        {
            double min = double.NaN, max = double.NaN, readSum = 0;
            int reads = 0;
            if (_rangeSeconds == 0)
            {
                foreach (var b in _buckets)
                {
                    min = MinOf(min, b.IntervalMin);
                    max = MaxOf(max, b.Interval);
                    readSum += b.ReadSum;
                    reads += b.ReadCount;
                }
            }
            else if (_raw.Count > 0)
            {
                DateTime cutoff = _raw[_raw.Count - 1].Time.AddSeconds(-_rangeSeconds);
                for (int i = _raw.Count - 1; i >= 0 && _raw[i].Time >= cutoff; i--)
                {
                    min = MinOf(min, _raw[i].IntervalMin);
                    max = MaxOf(max, _raw[i].Interval);
                    readSum += _raw[i].ReadSum;
                    reads += _raw[i].ReadCount;
                }
            }

            if (double.IsNaN(max) || reads == 0)
            {
                rangePill.Visibility = Visibility.Hidden;
                return;
            }

            rangeText.Text = Loc.Format("Dash_Fmt_IntervalRange", min, max, readSum / reads);
            rangePill.Visibility = Visibility.Visible;
        }

        void OnRangeChanged(object sender, RoutedEventArgs e)
        {
            // A Tag that is not a number leaves the range unchanged.
            if (!int.TryParse(((FrameworkElement)sender).Tag as string, out int seconds)) return;
            _rangeSeconds = seconds;
            // pollSeries can still be null if the handler fires while InitializeComponent is
            // building the tree.
            if (pollSeries != null) RebuildPollSeries();
        }

        /// <summary>
        /// A null configuration shows the error and blanks the configuration rows. Otherwise the
        /// rows are filled, the column count and daily estimate are derived, and a folder usage
        /// poll is started.
        /// </summary>
        internal void ShowConfig(LoggerConfig? cfg, string error)
        {
            if (cfg == null)
            {
                sourceNote.Text = Loc.Format("Dash_ConfigError", error);
                sourceNote.Foreground = StatusPalette.ErrorBrush;
                sourceNote.Visibility = Visibility.Visible;
                cfgSampling.Text = cfgEstimate.Text = cfgRotate.Text = cfgChannelCount.Text =
                    cfgAsync.Text = autoDeleteText.Text = "-";
                storageFolder.Text = "";
                return;
            }
            sourceNote.Visibility = Visibility.Collapsed;

            int channels = cfg.Channels?.Count ?? 0;
            _columns = channels + 1;
            double rateHz = 1000.0 / cfg.EffectivePeriodMs;
            // 16 channels give 17 columns; at a 10 ms period (100 Hz) that is 17 × 8 × 100 × 3600
            // = 48,960,000 bytes per hour, or about 1.09 GB per day.
            double bytesPerHour = _columns * 8.0 * rateHz * 3600;
            _dayGb = bytesPerHour * 24 / BytesPerGb;

            cfgSampling.Text = Loc.Format(
                "Dash_Fmt_SamplingShort", cfg.EffectivePeriodMs, rateHz);
            cfgChannelCount.Text = Loc.Format(
                "Dash_Fmt_ChannelsShort", _columns, LoggerConfig.MaxTotalChannels);
            cfgEstimate.Text = Loc.Format("Dash_Fmt_PerHour", bytesPerHour / BytesPerGb);
            cfgRotate.Text = Loc.Format("Dash_Fmt_Minutes", cfg.FileRotateMinutes);
            int asyncCh = cfg.HasAsync
                ? AsyncLayout.ColumnCount(cfg.AsyncChannels) : 0;
            cfgAsync.Text = cfg.HasAsync
                ? Loc.Format("Dash_Fmt_Async", cfg.AsyncChannels.Count, cfg.AsyncIntervalMs, asyncCh)
                : Loc.Str("Dash_AsyncOff");
            cfgAsync.ToolTip = cfg.HasAsync
                ? Loc.Format("Dash_Fmt_AsyncTip", cfg.AsyncChannels.Count, cfg.AsyncIntervalMs, asyncCh)
                : null;
            autoDeleteText.Text = Loc.Format(
                "Dash_Fmt_AutoDelete",
                cfg.RetentionByAgeEnabled
                    ? Loc.Format("Dash_Fmt_Days", cfg.RetentionMaxAgeDays)
                    : Loc.Str("Dash_Off"),
                cfg.RetentionBySizeEnabled
                    ? Loc.Format("Dash_Fmt_Gb", cfg.RetentionMaxFolderGb)
                    : Loc.Str("Dash_Off"));
            storageFolder.Text = cfg.DataFolder;
            storageFolder.ToolTip = cfg.DataFolder;

            _usageFolder = cfg.DataFolder;
            _maxGb = cfg.RetentionBySizeEnabled ? cfg.RetentionMaxFolderGb : 0;
            ShowUsage();
            // Polled at once so the usage figure does not wait a full timer interval after a
            // configuration change.
            _usageTimer.PollAsync();
        }

        private async Task PollUsageAsync()
        {
            string? folder = _usageFolder;
            if (folder == null) return;
            // The folder size is measured on a worker thread; the UI fields are set only after the
            // await.
            long bytes = await Task.Run(() => DataFolderUsage.Bytes(folder));
            // If the folder changed during the measurement, the result is discarded because it
            // belongs to the old folder.
            if (folder != _usageFolder) return; // settings changed meanwhile
            _usageGb = bytes / BytesPerGb;
            ShowUsage();
        }

        /// <summary>
        /// Shows used space, one more day's estimated growth and the time left until the limit.
        /// With a 100 GB limit, 95 GB used and 2 GB a day, 2.5 days shows as 2 days; at 99.5 GB,
        /// 0.25 days shows as 6 hours, and the hour figure never drops below 1.
        /// </summary>
        void ShowUsage()
        {
            usageValue.Text = _usageGb is double g ? g.ToString("F1") : "-";
            dayLegend.Text = Loc.Format("Dash_Fmt_Lg_Day", _dayGb);

            if (_maxGb <= 0)
            {
                usageLimit.Text = "GB";
                usagePct.Text = Loc.Str("Dash_NoLimit");
                etaText.Text = "-";
                SetBars(0, 0);
                return;
            }

            double used = _usageGb ?? 0;
            double ratio = Clamp(used / _maxGb);
            usageLimit.Text = Loc.Format("Dash_Fmt_OfLimit", _maxGb);
            usagePct.Text = _usageGb is double ? string.Format("{0:F0} %", ratio * 100) : "";
            // The day segment is capped to the space left, so the used and day segments together
            // never pass the full bar.
            SetBars(ratio, Math.Min(1.0 - ratio, _dayGb / _maxGb));
            double remaining = _maxGb - used;
            if (_usageGb is not double || _dayGb <= 0)
                etaText.Text = "-";
            else if (remaining <= 0)
                etaText.Text = Loc.Str("Dash_Reached");
            else
            {
                double days = remaining / _dayGb;
                etaText.Text = days >= 1
                    ? Loc.Format("Dash_Fmt_DaysLater", Math.Floor(days))
                    : Loc.Format("Dash_Fmt_HoursLater", Math.Max(1, Math.Floor(days * 24)));
            }

            if (ratio >= UsageWarnRatio)
                etaText.Foreground = StatusPalette.BusyBrush;
            else
                etaText.ClearValue(TextBlock.ForegroundProperty);
        }

        /// <summary>
        /// Three star columns for used, next day and rest; rest is kept at zero or above after
        /// clamping.
        /// </summary>
        void SetBars(double used, double day)
        {
            used = Clamp(used);
            day = Clamp(day);
            usageUsed.Width = new GridLength(used, GridUnitType.Star);
            usageDay.Width = new GridLength(day, GridUnitType.Star);
            usageRest.Width = new GridLength(Math.Max(0, 1 - used - day), GridUnitType.Star);
        }

        /// <summary>
        /// Sets the stale flag on every change, but posts at most one background rebuild, and none
        /// while hidden.
        /// </summary>
        void OnEventsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            _eventsStale = true;
            if (_eventsQueued || !IsVisible) return;
            _eventsQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _eventsQueued = false;
                // Visibility is checked again because the page may have been hidden before the
                // posted rebuild ran.
                if (_eventsStale && IsVisible) RebuildEvents();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        void OnFilterChanged(object sender, RoutedEventArgs e)
        {
            // A missing Tag falls back to showing all levels.
            _filter = ((FrameworkElement)sender).Tag as string ?? "All";
            if (_events != null) RebuildEvents();
        }

        /// <summary>
        /// Chip counts cover the whole collection whatever the filter. The list is then filled by
        /// walking from the end of the collection backwards until RecentMax matching rows are
        /// found.
        /// </summary>
        void RebuildEvents()
        {
            _eventsStale = false;
            int info = 0, warn = 0, error = 0;
            foreach (var row in _events!)
            {
                // Any level other than Error or Warn is counted as info.
                if (row.Entry.Level == LogLevel.Error) error++;
                else if (row.Entry.Level == LogLevel.Warn) warn++;
                else info++;
            }
            chipAll.Content = Loc.Format("Dash_Chip_All", info + warn + error);
            chipInfo.Content = Loc.Format("Dash_Chip_Info", info);
            chipWarn.Content = Loc.Format("Dash_Chip_Warn", warn);
            chipError.Content = Loc.Format("Dash_Chip_Error", error);

            _shown.Clear();
            for (int i = _events.Count - 1; i >= 0 && _shown.Count < RecentMax; i--)
            {
                var row = _events[i];
                if (_filter != "All" && row.Entry.Level.ToString() != _filter) continue;
                _shown.Add(row);
            }
        }

        /// <summary>
        /// Rebuilds the localized chip and usage texts so they take the current language.
        /// </summary>
        internal void ApplyLanguage()
        {
            if (_events != null)
                RebuildEvents();
            ShowUsage();
        }

        void OnFoldEvents(object sender, RoutedEventArgs e)
        {
            // The state is read from the body's visibility, so each click toggles it; the splitter
            // becomes Hidden so it keeps its space.
            bool fold = eventsBody.Visibility == Visibility.Visible;
            eventsBody.Visibility = fold ? Visibility.Collapsed : Visibility.Visible;
            eventSplitter.Visibility = fold ? Visibility.Hidden : Visibility.Visible;
            foldGlyph.Text = fold ? "\uE70D" : "\uE70E";
            foldButton.ToolTip = Loc.Str(fold ? "Dash_Expand" : "Dash_Collapse");
        }

        void OnEventSplitterStart(object sender, DragStartedEventArgs e)
        {
            _splitStartY = Mouse.GetPosition(page).Y;
            _splitStartHeight = eventsScroll.ActualHeight;
        }

        void OnEventSplitterDrag(object sender, DragDeltaEventArgs e)
        {
            double delta = Mouse.GetPosition(page).Y - _splitStartY;
            // The upper limit never drops below the minimum height, even in a very short viewport.
            double maxHeight = Math.Max(EventListMinHeight, page.ViewportHeight - EventListPageReserve);
            // Dragging up gives a negative delta and grows the list: a 300-pixel list dragged up
            // 50 becomes 350, within the min and max limits.
            eventsScroll.Height = Math.Max(EventListMinHeight,
                Math.Min(maxHeight, _splitStartHeight - delta));
        }
    }
}
