/*
 * Backs a two-tab monitoring page driven by an outer timer through Update. On the DC tab it pulls
 * summary buckets from the feed into a capped list, rebuilds per-channel table rows and draws a
 * min/max band with a mean line for the selected channel. On the async tab it keeps only the
 * newest poll record and colours each line by freshness and read failure. Redraws are skipped
 * unless the sequence, range, selected channel or ended flag changed. RedrawNow forces one by
 * resetting _drawnSeq and raising RedrawRequested so the caller fetches data at once. A change of
 * feed generation starts a new session and clears all DC state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Globalization;
using CalviNex.Core.Logging;
using CalviNex.Logger.Engine;
using CalviNex.Logger.Plotting;
using CalviNex.Logger.Controls;
using UI.ViewKit;
using DevExpress.Xpf.Charts;
using DevExpress.Xpf.Grid;

namespace CalviNex.Logger.Views {
    /// <summary>Logger 信号监看页：上半为 live 表格，下半为包络图。</summary>
    public partial class SignalsPage : UserControl {
        /// <summary>
        /// Trend points requested per channel when the whole session is shown instead of a time
        /// window.
        /// </summary>
        private const int SessionTrendPoints = 120;
        /// <summary>
        /// Most buckets kept in _buckets; after each copy the oldest are dropped from the front.
        /// </summary>
        private const int RingSize = 600;
        private const double ChartMinHeight = 150;
        /// <summary>
        /// Height left for the table when the chart is dragged larger; OnSplitDrag subtracts a
        /// further 8 for the handle.
        /// </summary>
        private const double TableReserve = 140;
        /// <summary>
        /// Async data counts as late once the newest poll is older than this many intervals, e.g. 3
        /// × 100 ms = 300 ms.
        /// </summary>
        private const double LateIntervals = 3;

        /// <summary>
        /// Layout from the last async copy; compared by reference to decide when the async lines
        /// must be rebuilt.
        /// </summary>
        private ChannelConfig[] _asyncChannels;
        private AsyncLatest _asyncLatest;
        /// <summary>
        /// Set by ApplyLanguage so the next async update clears every line first, letting
        /// AsyncLine.Set see a change and push the re-localized texts.
        /// </summary>
        private bool _asyncTextsStale;
        private readonly SlidingTimeAxis _timeAxis;
        private SummaryFeedInfo _info;
        /// <summary>
        /// Cursor handed to CopyRecent; reset to 0 when a new session starts.
        /// </summary>
        private long _seq;
        private bool _drawnEnded;
        private double _splitStartY;
        private double _splitStartHeight;
        private readonly ObservableCollection<AsyncLine> _asyncLines = new ObservableCollection<AsyncLine>();
        private readonly ObservableCollection<SignalRow> _rows = new ObservableCollection<SignalRow>();
        private readonly List<SummaryBucket> _buckets = new List<SummaryBucket>();
        private readonly List<SummaryPoint> _trend = new List<SummaryPoint>();
        /// <summary>
        /// Starts at -1 so the first UpdateDc, with a generation of 0 or more, calls StartSession.
        /// </summary>
        private long _generation = -1;
        /// <summary>
        /// The _drawn fields hold what the chart last showed; _drawnChannel starts at -2 so it
        /// differs even from the no-selection value -1.
        /// </summary>
        private long _drawnSeq = -1;
        /// <summary>
        /// Window length in seconds; 0 or less switches the table and chart to whole-session
        /// totals.
        /// </summary>
        private int _rangeSeconds = 60;
        private int _drawnRange = -1;
        private int _drawnChannel = -2;

        public SignalsPage() {
            InitializeComponent();
            grid.ItemsSource = _rows;
            asyncTree.ItemsSource = _asyncLines;
            _timeAxis = new SlidingTimeAxis(axisX);
            // A tab switch forces the next update to redraw instead of being skipped.
            tabs.SelectionChanged += delegate { RedrawNow(); };
            ShowEmpty();
        }

        /// <summary>标签页标题上的统计范围。没有统计时返回空。</summary>
        internal string Subtitle => _info == null || _info.Generation == 0 ? ""
            : Loc.Format("Sig_Fmt_Subtitle", _info.Channels.Count, _info.StartedUtc.ToLocalTime());

        /// <summary>由外层定时调用：按当前标签页刷新 DC 表格或异步采集。</summary>
        internal void Update(LoggerEngine engine, bool active) {
            // Index 1 is the async tab. _info is still refreshed there so Subtitle stays current,
            // but buckets and rows wait until the DC tab is shown again.
            if (tabs.SelectedIndex == 1) {
                _info = engine.Summary.GetInfo();            // 总 DC 的信息永远跟着，方便切回来
                UpdateAsync(engine, active);
            }
            else UpdateDc(engine.Summary);
        }

        private void UpdateDc(SummaryFeed feed) {
            _info = feed.GetInfo();
            // Generation 0 means no statistics: StartSession leaves no rows and shows the empty
            // state, and the early return below skips copying.
            if (_info.Generation != _generation) StartSession();   // 新统计：清掉旧数据
            if (_info.Generation == 0) return;

            // The feed fills _buckets from the given cursor and returns the cursor to use next
            // time.
            _seq = feed.CopyRecent(_seq, _buckets);
            // E.g. 650 buckets keeps the newest 600 by removing the first 50.
            if (_buckets.Count > RingSize) _buckets.RemoveRange(0, _buckets.Count - RingSize);

            var channel = SelectedChannel;                       // 只读 CurrentItem
            // Nothing that affects the picture changed, so neither table nor chart is touched.
            if (_seq == _drawnSeq && _rangeSeconds == _drawnRange && channel == _drawnChannel && _info.Ended == _drawnEnded) return;   // 统计没动：跳过重绘
            _drawnSeq = _seq;
            _drawnRange = _rangeSeconds;
            _drawnChannel = channel;
            _drawnEnded = _info.Ended;
            endedPill.Visibility = _info.Ended ? Visibility.Visible : Visibility.Collapsed;

            tableNote.Text = _buckets.Count == 0 ? Loc.Str("Sig_NoData") : "";
            if (_buckets.Count == 0) { ClearChart(); return; }
            // A positive range recomputes rows from the window's buckets; otherwise rows use the
            // feed's cumulative totals.
            if (_rangeSeconds > 0) ShowRange(); else ShowSession(feed);
            DrawChart(feed, channel);
        }

        internal void ApplyLanguage() {
            // Makes the next UpdateDc fail its skip check and redraw with new texts.
            _drawnSeq = -1;                                  // 语言变了：强制重绘
            _asyncTextsStale = true;
            if (_info == null || _info.Generation == 0) ShowEmpty();
        }

        private void StartSession() {
            _generation = _info.Generation;
            _seq = 0;
            _drawnSeq = -1;
            _buckets.Clear();
            _rows.Clear();
            for (var i = 0; i < _info.Channels.Count; i++)
                _rows.Add(new SignalRow { Index = i + 1, IsFixed = i == 0, Variable = _info.Channels[i].Variable, Unit = _info.Channels[i].Unit });
            // Selects the second row when there is one, else the first; row 0 is formatted as
            // elapsed time rather than as a signal.
            if (_rows.Count > 0) grid.CurrentItem = _rows[Math.Min(1, _rows.Count - 1)];
            if (_info.Generation == 0) ShowEmpty();
        }

        private void ShowEmpty() {
            tableNote.Text = Loc.Str("Sig_NoData");
            endedPill.Visibility = Visibility.Collapsed;
            ClearChart();
        }

        /// <summary>按最近 N 秒的桶重算每通道的整窗统计。</summary>
        private void ShowRange() {
            // For each channel, merges the window's buckets: smallest Min, largest Max, and a mean
            // weighted by each bucket's count, e.g. means 2 (count 3) and 6 (count 1) give (6 + 6)
            // / 4 = 3. Empty buckets add NaN to the trend so sparklines show a gap. Last comes
            // from the newest bucket alone.
            var chans = _rows.Count;
            var begin = FirstInRange();
            var newest = _buckets[_buckets.Count - 1];
            for (var c = 0; c < chans; c++) {
                var min = double.PositiveInfinity;
                var max = double.NegativeInfinity;
                double sum = 0;
                long n = 0;
                var trend = new double[_buckets.Count - begin];
                for (var i = begin; i < _buckets.Count; i++) {
                    var b = _buckets[i];
                    var k = b.Count[c];
                    trend[i - begin] = k > 0 ? b.Mean[c] : double.NaN;
                    if (k <= 0) continue;
                    if (b.Min[c] < min) min = b.Min[c];
                    if (b.Max[c] > max) max = b.Max[c];
                    sum += b.Mean[c] * k;
                    n += k;
                }
                // If every bucket in the window is empty, Min, Max and Mean become NaN and display
                // as a dash.
                var ok = n > 0;
                _rows[c].Set(
                    newest.Count[c] > 0 ? newest.Mean[c] : double.NaN,
                    ok ? min : double.NaN,
                    ok ? max : double.NaN,
                    ok ? sum / n : double.NaN,
                    trend);
            }
        }

        /// <summary>整段统计：直接读 feed 的累计统计。</summary>
        private void ShowSession(SummaryFeed feed) {
            // The loop stops at whichever is shorter, the rows or the totals arrays, so a length
            // mismatch does not index past either.
            var t = feed.CopyTotals();
            var trends = feed.TrendMeans(SessionTrendPoints);
            var newest = _buckets[_buckets.Count - 1];
            for (var c = 0; c < _rows.Count && c < t.Mean.Length; c++)
                _rows[c].Set(
                    newest.Count[c] > 0 ? newest.Mean[c] : double.NaN,
                    t.Min[c], t.Max[c], t.Mean[c], trends[c]);
        }

        /// <summary>最近 rangeSeconds 秒对应的桶从哪一格开始。</summary>
        private int FirstInRange() {
            // Walks back while buckets are newer than the cutoff and returns the first such index.
            // E.g. newest at 100 s with a 60 s range gives a cutoff of 40 s; a bucket at exactly
            // 40 s is excluded.
            var cutoff = _buckets[_buckets.Count - 1].Utc.AddSeconds(-_rangeSeconds);
            var i = _buckets.Count;
            while (i > 0 && _buckets[i - 1].Utc > cutoff) i--;
            return i;
        }

        /// <summary>
        /// NaN and infinities show as a dash; otherwise up to five decimals in invariant culture,
        /// e.g. 1.234567 → "1.23457".
        /// </summary>
        internal static string Number(double v) =>
            double.IsNaN(v) || double.IsInfinity(v) ? "—" : v.ToString("0.#####", CultureInfo.InvariantCulture);

        /// <summary>
        /// Formats as days.hh:mm:ss after flooring to whole seconds, e.g. 90061000 ms → 90061 s →
        /// "1.01:01:01". NaN, infinite or negative input gives a dash.
        /// </summary>
        internal static string Elapsed(double ms) {
            if (double.IsNaN(ms) || double.IsInfinity(ms) || ms < 0) return "—";
            const long Day = 86400, Hour = 3600, Minute = 60;
            var s = (long)Math.Floor(ms / 1000);
            return (s / Day).ToString(CultureInfo.InvariantCulture) + "."
                + (s / Hour % 24).ToString("00", CultureInfo.InvariantCulture) + ":" + (s / Minute % 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (s % Minute).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// -1 when no row is current; DrawChart treats that as "select a channel".
        /// </summary>
        private int SelectedChannel => grid.CurrentItem is SignalRow row ? _rows.IndexOf(row) : -1;

        /// <summary>包络图：范围为最近 N 秒时画这段的桶；显示全部时画总趋势点。</summary>
        private void DrawChart(SummaryFeed feed, int c) {
            if (c < 0) { ClearChart(); chartNote.Text = Loc.Str("Sig_SelectChannel"); return; }
            chartTitle.Text = _rows[c].Variable;
            chartUnit.Text = string.IsNullOrEmpty(_rows[c].Unit) ? "" : "[" + _rows[c].Unit + "]";
            chartNote.Text = "";

            // BeginInit/EndInit batch the point changes into one chart update; finally keeps
            // EndInit paired even if adding points throws.
            chart.BeginInit();
            try {
                bandSeries.Points.Clear();
                meanSeries.Points.Clear();
                if (_rangeSeconds > 0) {
                    for (var i = FirstInRange(); i < _buckets.Count; i++) {
                        var b = _buckets[i];
                        if (b.Count[c] > 0) AddPoint(b.Utc, b.Min[c], b.Max[c], b.Mean[c]);
                    }
                } else {
                    // Session mode plots the feed's trend points for the channel, skipping those
                    // whose mean is NaN.
                    _trend.Clear();
                    feed.CopyTrend(c, _trend);
                    foreach (var p in _trend)
                        if (!double.IsNaN(p.Mean)) AddPoint(p.Utc, p.Min, p.Max, p.Mean);
                }
            } finally { chart.EndInit(); }

            // The axis ends at the newest bucket. In session mode it starts at the first trend
            // point, or collapses to that same instant when there is none.
            var last = _buckets[_buckets.Count - 1].Utc.ToLocalTime();
            var begin = _rangeSeconds > 0 ? last.AddSeconds(-_rangeSeconds)
                      : _trend.Count > 0 ? _trend[0].Utc.ToLocalTime() : last;
            _timeAxis.Fit(begin, last, _rangeSeconds);
        }

        private void AddPoint(DateTime utc, double min, double max, double mean) {
            var x = utc.ToLocalTime();
            var band = new SeriesPoint(x, min);
            // The range-area point carries Min as its value and Max as Value2, forming the band.
            RangeAreaSeries2D.SetValue2(band, max);             // 上界挂在点上
            bandSeries.Points.Add(band);
            meanSeries.Points.Add(new SeriesPoint(x, mean));
        }

        private void ClearChart() {
            bandSeries.Points.Clear();
            meanSeries.Points.Clear();
            chartTitle.Text = "";
            chartUnit.Text = "";
            chartNote.Text = "";
        }

        // -------- 异步采集页：只取最新一次 poll 记录 --------

        private void UpdateAsync(LoggerEngine engine, bool active) {
            // Passes the last seen sequence and layout; a null result keeps the previous record on
            // screen.
            var info = engine.CopyAsyncLatest(_asyncLatest == null ? -1 : _asyncLatest.Seq, _asyncChannels);
            if (info != null) {
                // A new layout array rebuilds the tree before the record that uses its columns is
                // stored.
                if (info.Channels != _asyncChannels) BuildAsyncLines(info.Channels);
                _asyncLatest = info;
            }
            var latest = _asyncLatest;
            var hasLast = latest != null && latest.Channels.Length > 0;
            // && binds tighter than ||, so this is true when a DC session exists or logging is
            // active, choosing "async off" over "no data".
            var hasSession = _info != null && _info.Generation > 0 || active;
            asyncNote.Text = hasLast ? "" : Loc.Str(hasSession ? "Sig_AsyncOff" : "Sig_NoData");
            if (!hasLast) {
                asyncHead.Text = "";
                asyncPill.Visibility = Visibility.Collapsed;
                return;
            }

            // 轮询停了：整个显示降到闲置灰，而不是还挂着"正常"
            var hasPass = latest.Seq > 0;
            // Lateness is only judged while active, e.g. a 200 ms interval turns late after 600 ms
            // without a new record.
            var late = active && hasPass
                && (DateTime.UtcNow - latest.Utc).TotalMilliseconds > LateIntervals * latest.IntervalMs;
            asyncHead.Text = Loc.Format("Sig_Fmt_AsyncHead", latest.IntervalMs, latest.Values.Length, hasPass ? latest.ReadMs : 0.0);

            // Priority is stopped, then late, then OK.
            var brush = !active ? StatusPalette.IdleBrush : late ? StatusPalette.BusyBrush : StatusPalette.OkBrush;
            asyncState.Text = Loc.Str(!active ? "Sig_St_Stopped" : late ? "Sig_St_Late" : "Sig_St_Ok");
            asyncLamp.Fill = brush;
            asyncPill.Background = StatusPalette.Tint(brush, StatusPalette.TintAlpha);
            asyncPill.Visibility = hasPass ? Visibility.Visible : Visibility.Collapsed;

            // Clearing first makes each Set below see changed values and raise notifications with
            // new texts.
            if (_asyncTextsStale) { _asyncTextsStale = false; foreach (var line in _asyncLines) ClearLine(line); }
            foreach (var line in _asyncLines) {
                // Scalars are set directly; a vector parent sets its children and then summarizes
                // how many of them read a non-NaN value.
                if (!line.IsVector) { SetLine(line, latest, hasPass, late); continue; }
                var good = 0;
                foreach (var child in line.Children) { SetLine(child, latest, hasPass, late); if (hasPass && !double.IsNaN(latest.Values[child.Column])) good++; }
                if (!hasPass) { line.Set("", "", "", "", "", null, null); continue; }
                // All elements good gives the OK colour, any failure the error colour. The text
                // says failed only when none are good, otherwise reports good out of Size.
                var vectorBrush = late ? StatusPalette.BusyBrush : good == line.Size ? StatusPalette.OkBrush : StatusPalette.ErrorBrush;
                var vectorStatus = late ? Loc.Str("Sig_St_Late") : good == 0 ? Loc.Str("Sig_St_Failed") : Loc.Format("Sig_Fmt_VectorOk", good, line.Size);
                line.Set("", "", "", "", vectorStatus, late ? Loc.Str("Sig_St_Late_Tip") : null, vectorBrush);
            }
        }

        /// <summary>
        /// Each line reads its value and statistics from its own Column in the latest arrays; a NaN
        /// value marks that read as failed.
        /// </summary>
        private static void SetLine(AsyncLine line, AsyncLatest latest, bool hasPass, bool late) {
            var dash = Number(double.NaN);
            if (!hasPass) { line.Set(dash, dash, dash, dash, "", null, null); return; }

            var col = line.Column;
            var v = latest.Values[col];
            var failed = double.IsNaN(v);
            var brush = late ? StatusPalette.BusyBrush : failed ? StatusPalette.ErrorBrush : StatusPalette.OkBrush;
            line.Set(Number(v), Number(latest.Min[col]), Number(latest.Max[col]), Number(latest.Mean[col]),
                     Loc.Str(late ? "Sig_St_Late" : failed ? "Sig_St_Failed" : "Sig_St_Ok"),
                     late ? Loc.Str("Sig_St_Late_Tip") : null, brush);
        }

        /// <summary>
        /// Blanks all texts recursively but keeps the brush, so StatusBack is not recomputed.
        /// </summary>
        private static void ClearLine(AsyncLine line) {
            line.Set(null, null, null, null, null, null, line.StatusBrush);
            foreach (var child in line.Children) ClearLine(child);
        }

        /// <summary>
        /// Columns are assigned consecutively across channels, e.g. a scalar then a 3-element
        /// vector map to column 0 and columns 1–3. Vector children use element labels offset from
        /// Index1.
        /// </summary>
        private void BuildAsyncLines(ChannelConfig[] channels) {
            _asyncChannels = channels;
            _asyncLines.Clear();
            var col = 0;
            for (var i = 0; i < channels.Length; i++) {
                var ch = channels[i];
                var size = AsyncLayout.ColumnCount(ch);
                var line = new AsyncLine { Index = (i + 1).ToString(CultureInfo.InvariantCulture), Variable = AsyncLayout.Label(ch), Unit = ch.Unit, Column = col, Size = size, IsVector = ch.Type == AsyncKind.Vector };
                if (line.IsVector) for (var k = 0; k < size; k++)
                    line.Children.Add(new AsyncLine { Variable = AsyncLayout.Element(ch.Variable, ch.Index1 + k), Unit = ch.Unit, Column = col + k, Size = 1 });
                _asyncLines.Add(line);
                col += size;
            }
        }

        private void OnRangeChanged(object sender, RoutedEventArgs e) {
            // The button's Tag is parsed as seconds; an unparsable Tag leaves the range unchanged
            // but still redraws.
            if (int.TryParse(Convert.ToString(((FrameworkElement)sender).Tag, CultureInfo.InvariantCulture), out var s)) _rangeSeconds = s;
            RedrawNow();
        }

        private void OnCurrentItemChanged(object sender, CurrentItemChangedEventArgs e) => RedrawNow();

        private void RedrawNow() {
            // Invalidating the drawn sequence ensures the requested update is not skipped.
            _drawnSeq = -1;
            RedrawRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>用户改了范围或选中行：请外层立刻取一次数据来画。</summary>
        internal event EventHandler RedrawRequested;

        /// <summary>上下两块区域之间的拖动条：拖上去是曲线大、表格小，拖下去反之。</summary>
        private void OnSplitStart(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e) {
            // Stores the mouse position relative to host and the chart height so each drag step
            // measures from the start, not from the previous step.
            _splitStartY = Mouse.GetPosition(host).Y;
            _splitStartHeight = chartRow.ActualHeight;
        }

        private void OnSplitDrag(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e) {
            var delta = Mouse.GetPosition(host).Y - _splitStartY;
            // The chart can grow until only TableReserve plus 8 remains for the table, but never
            // below ChartMinHeight, e.g. host 600 → max 452.
            var max = Math.Max(ChartMinHeight, host.ActualHeight - TableReserve - 8);
            // Dragging up gives a negative delta and so a taller chart; the result is clamped
            // between ChartMinHeight and max.
            chartRow.Height = new GridLength(Math.Max(ChartMinHeight, Math.Min(max, _splitStartHeight - delta)));
        }

        /// <summary>DC 表格的一行。</summary>
        public sealed class SignalRow : INotifyPropertyChanged {
            public int Index { get; set; }
            public bool IsFixed { get; set; }                // 值显示成 天.时:分:秒，不是数字
            public string Variable { get; set; }
            public string Unit { get; set; }
            public string Last { get; private set; }
            public string Min { get; private set; }
            public string Max { get; private set; }
            public string Mean { get; private set; }
            public string PeakToPeak { get; private set; }
            public IList<double> Trend { get; private set; }

            private static readonly string[] Names = { "Last", "Min", "Max", "Mean", "PeakToPeak", "Trend" };
            public event PropertyChangedEventHandler PropertyChanged;

            internal void Set(double last, double min, double max, double mean, IList<double> trend) {
                // A fixed row formats every value with Elapsed, including the peak-to-peak
                // difference.
                Func<double, string> format = IsFixed ? Elapsed : Number;
                Last = format(last);
                Min = format(min);
                Max = format(max);
                Mean = format(mean);
                // Peak-to-peak is NaN whenever either bound is missing, so it displays as a dash.
                PeakToPeak = format(double.IsNaN(min) || double.IsNaN(max) ? double.NaN : max - min);
                Trend = trend;
                var h = PropertyChanged;
                // Notifies every listed property on each call, with no change check, so bindings
                // always refresh.
                if (h != null) foreach (var n in Names) h(this, new PropertyChangedEventArgs(n));
            }
        }

        /// <summary>异步采集页一行。子向量元素挂在父数组的 Children 里，视图里是可收起的小节点。</summary>
        public sealed class AsyncLine : INotifyPropertyChanged {
            public ObservableCollection<AsyncLine> Children { get; } = new ObservableCollection<AsyncLine>();
            public string Index { get; set; }
            public string Variable { get; set; }
            public string Unit { get; set; }
            public string Value { get; private set; }
            public string Min { get; private set; }
            public string Max { get; private set; }
            public string Mean { get; private set; }
            /// <summary>正常 / 读取失败 / 数据超时。</summary>
            public string Status { get; private set; }
            public string StatusTip { get; private set; }
            public Brush StatusBrush { get; private set; }
            public Brush StatusBack { get; private set; }        // 同色的浅底

            internal int Column, Size;                           // 别绑数据：一行对应 latest.Values 里的一片
            internal bool IsVector;

            private static readonly string[] Names = { "Value", "Min", "Max", "Mean", "Status", "StatusTip", "StatusBrush", "StatusBack" };
            public event PropertyChangedEventHandler PropertyChanged;

            internal void Set(string value, string min, string max, string mean, string status, string tip, Brush brush) {
                // Skips notification when nothing changed; brushes are compared by reference.
                if (value == Value && min == Min && max == Max && mean == Mean && status == Status && tip == StatusTip && brush == StatusBrush) return;
                Value = value; Min = min; Max = max; Mean = mean;
                Status = status; StatusTip = tip;
                // StatusBack is recomputed only when the brush itself changes; a null brush clears
                // the tint.
                if (brush != StatusBrush) { StatusBrush = brush; StatusBack = brush == null ? null : StatusPalette.Tint(brush, StatusPalette.TintAlpha); }
                var h = PropertyChanged;
                if (h != null) foreach (var n in Names) h(this, new PropertyChangedEventArgs(n));
            }
        }
    }
}
