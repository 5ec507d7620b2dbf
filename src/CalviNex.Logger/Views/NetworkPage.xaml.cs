/*
 * Runs the network diagnostics page: it lists and inspects the machine's network adapters, samples
 * live traffic, error, TCP and CPU counters each second, and tracks the logger's own read load
 * from status pushed through Update. A link benchmark runs on a worker task, and the recommended
 * adapter settings can be applied or restored on another. The cached config (_cfg), selected
 * adapter (_nic), last benchmark result (_lastResult) and passive headroom all feed UpdateVerdict,
 * which rebuilds the summary row and the load markers. The host calls Initialize, then SetCanRun
 * to unlock the run and tune buttons. Trend charts keep 600 seconds of history, show only the
 * selected range, and are marked stale while hidden.
 */
using CalviNex.Controller;
using CalviNex.Core.Diagnostics;
using CalviNex.Core.Logging;
using CalviNex.Logger.Diagnostics;
using CalviNex.Logger.Engine;
using CalviNex.Logger.Services;
using DevExpress.Xpf.Charts;
using Range = DevExpress.Xpf.Charts.Range;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Dialogs;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Grid;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using UI.ViewKit;

namespace CalviNex.Logger.Views
{
    /// <summary>
    /// 네트워크 — 어댑터를 읽고(NetworkPage.Load*), 링크를 측정한다(NetworkPage.Run*).
    /// </summary>
    public partial class NetworkPage : UserControl
    {
        /// <summary>
        /// Read marks older than this are dropped, but the two newest are always kept, so the
        /// passive load averages over roughly the last five seconds of logger reads.
        /// </summary>
        const double PassiveWindowSeconds = 5;
        /// <summary>
        /// Each trend keeps this many seconds of raw points, whatever range is shown, so widening
        /// the range can redraw from history.
        /// </summary>
        const int HistorySeconds = 600;
        /// <summary>
        /// Top of the load scale in percent; Load caps at it and markers are clamped to it.
        /// </summary>
        const double BarMax = 100;
        /// <summary>
        /// FitAxis divides each Y axis into this many grid steps.
        /// </summary>
        const int AxisDivisions = 5;

        static readonly TimeSpan LiveInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Thresholds are turned into load percent once, for the legend text; for example a
        /// headroom of 2 becomes a load of 50.
        /// </summary>
        static readonly double OkLoad = Load(ThroughputModel.OkHeadroom);
        static readonly double RiskLoad = Load(ThroughputModel.RiskHeadroom);
        /// <summary>
        /// Candidate multipliers within one power of ten, tried in order by NiceStep.
        /// </summary>
        static readonly double[] NiceSteps = { 1, 2, 2.5, 4, 5, 6, 8, 10 };

        /// <summary>
        /// Built with this page and PollLiveAsync; any failure message it reports is written into
        /// the traffic note.
        /// </summary>
        readonly VisibilityPollingTimer _liveTimer;
        readonly Trend _rx;
        readonly Trend _tx;
        readonly Trend _irq;
        readonly Trend _dpc;
        readonly Trend _headroom;

        /// <summary>
        /// Supplied by Initialize; LoadNicsAsync and OnRun invoke it for a fresh config and cache
        /// the result in _cfg, which UpdateVerdict and CurrentCapacity read.
        /// </summary>
        Func<LoggerConfig> _currentConfig;
        LoggerConfig _cfg;
        LoggerEventLog _log;
        /// <summary>
        /// Either "SIM" or the controller IP from the last successful listing; a non-forced load
        /// with the same key and a known adapter skips listing again.
        /// </summary>
        string _controllerKey;
        NicInfo _nic;
        /// <summary>
        /// _inspecting stops overlapping LoadNicsAsync runs; _fillingCombo makes OnNicChanged
        /// ignore selections that the code sets itself.
        /// </summary>
        bool _inspecting;
        bool _fillingCombo;
        /// <summary>
        /// Created once and read only after it completes; if the counters fail to construct, the
        /// task yields null and CPU figures show as unavailable.
        /// </summary>
        Task<CpuCounters> _cpuTask;
        /// <summary>
        /// _first is the baseline for the cumulative error and TCP counts, and _prev is the last
        /// sample used for per-second rates; both reset when the adapter or the language changes.
        /// </summary>
        NicSample _first;
        NicSample _prev;
        /// <summary>
        /// Last active flag from Update; it picks the state word in the verdict line.
        /// </summary>
        bool _logging;
        /// <summary>
        /// Total receive and transmit errors since the baseline; null until a live sample of a
        /// found adapter arrives.
        /// </summary>
        long? _nicErrors;
        /// <summary>
        /// _benchTask and _tuneTask are the only source of IsMeasuring and IsTuning; each stays set
        /// after it finishes and counts as busy only while incomplete.
        /// </summary>
        CancellationTokenSource _benchCts;
        Task _benchTask;
        Task _tuneTask;
        /// <summary>
        /// With no backup path, RefreshTunePlans leaves both plans empty, so tuning and restoring
        /// stay disabled.
        /// </summary>
        string _backupPath;
        bool _hasOriginals;
        BenchmarkResult _lastResult;
        bool _canRun;
        DispatcherTimer _benchTicker;

        readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Snapshots of the logger's read counters inside the passive window, oldest first.
        /// </summary>
        readonly Queue<ReadMark> _readMarks = new Queue<ReadMark>();
        /// <summary>
        /// Seconds of history each chart series shows; OnRangeChanged replaces it from the toggle's
        /// Tag.
        /// </summary>
        int _rangeSeconds = 120;
        /// <summary>
        /// Interface index of the adapter on the route to the controller as reported by ListNics,
        /// or -1; InspectAsync passes it on.
        /// </summary>
        int _routeIndex = -1;
        /// <summary>
        /// NaN means there is no logger measurement, which hides the live marker and removes its
        /// level from the verdict.
        /// </summary>
        double _passiveHeadroom = double.NaN;
        List<NicChange> _tunePlan = new List<NicChange>();
        List<NicChange> _restorePlan = new List<NicChange>();
        /// <summary>
        /// Marker positions in load percent; NaN makes AddMarker skip that marker.
        /// </summary>
        double _markMeasured = double.NaN;
        double _markLive = double.NaN;
        /// <summary>
        /// Last applied top per axis, so FitAxis replaces the range and grid only when the rounded
        /// top changes.
        /// </summary>
        readonly Dictionary<AxisY2D, double> _axisTops = new Dictionary<AxisY2D, double>();
        /// <summary>
        /// _benchClock times the whole run, _benchStepClock the time since the last progress
        /// report, and _benchStep holds that report's estimates.
        /// </summary>
        readonly Stopwatch _benchClock = new Stopwatch();
        readonly Stopwatch _benchStepClock = new Stopwatch();
        BenchProgress _benchStep = new BenchProgress();

        /// <summary>
        /// Raised at the end of every SetMeasuring call, so it also fires when tuning starts or
        /// ends.
        /// </summary>
        public event EventHandler MeasuringChanged;

        public bool IsBusy => IsMeasuring || IsTuning;

        public bool IsMeasuring => _benchTask != null && !_benchTask.IsCompleted;
        bool IsTuning => _tuneTask != null && !_tuneTask.IsCompleted;

        /// <summary>
        /// InitializeComponent must come first, because each Trend wraps a named series and chart
        /// that it creates.
        /// </summary>
        public NetworkPage()
        {
            InitializeComponent();

            _rx       = new Trend(rxSeries,       trafficChart);
            _tx       = new Trend(txSeries,       trafficChart);
            _irq      = new Trend(interruptSeries, cpuChart);
            _dpc      = new Trend(dpcSeries,      cpuChart);
            _headroom = new Trend(headroomSeries, loggerChart);

            // 숨은 차트는 그동안 그리지 않는다 — 다시 보일 때 못 그린 몫까지 그린다.
            foreach (var c in new[] { trafficChart, cpuChart, loggerChart })
                c.IsVisibleChanged += OnTrendChartVisibleChanged;

            // No points exist yet, so each axis gets its minimum top: 75 for the logger chart,
            // which rounds to 100, and 1 for the others.
            FitAxes();

            _liveTimer = new VisibilityPollingTimer(this, LiveInterval, PollLiveAsync)
            {
                Failed = ex => trafficNote.Text = ex.Message,
            };
            // IsVisibleChanged는 한 번이 아니라, 보일 때마다 고른다.
            IsVisibleChanged += (_, _) => { if (IsVisible) _ = LoadNicsAsync(force: false); };

            // SetMeasuring runs last because it calls UpdateVerdict and sets the buttons; _canRun
            // is still false here, so running stays disabled until SetCanRun(true).
            ClearLive();
            ClearLogger();
            ClearResult();
            SetMeasuring();
        }

        internal void Initialize(Func<LoggerConfig> currentConfig, LoggerEventLog log, string backupPath)
        {
            // Until this runs, LoadNicsAsync finds no config and shows dashes only.
            _currentConfig = currentConfig;
            _log = log;
            _backupPath = backupPath;
        }

        /// <summary>
        /// 실행할 수 없는 동안은 측정·조정 버튼을 끈다.
        /// </summary>
        internal void SetCanRun(bool canRun)
        {
            _canRun = canRun;
            // Being able to run is not enough; a benchmark or tune still in progress keeps the
            // button off.
            runButton.IsEnabled = canRun && !IsBusy;
            UpdateTuneButtons();
        }
        #region 단계눈
        /// <summary>
        /// Turns a headroom ratio into a load percent, 100 / headroom capped at 100: headroom 4
        /// gives 25, headroom 0.5 gives 200 capped to 100, and NaN, zero or a negative value gives
        /// NaN.
        /// </summary>
        static double Load(double headroom)
        {
            if (double.IsNaN(headroom) || headroom <= 0) return double.NaN;
            return Math.Min(BarMax, BarMax / headroom);
        }

        /// <summary>
        /// Recomputes the summary row: the worst level among the matching benchmark row, the live
        /// passive headroom and a risky route link, plus the setting, rate and fact lamps and the
        /// two markers.
        /// </summary>
        void UpdateVerdict()
        {
            var cfg = _cfg;

            // Null unless the last benchmark was taken with the settings now in effect, so an
            // outdated measurement neither sets the level nor places the measured marker.
            var usable = CurrentCapacity();
            _markMeasured = usable == null ? double.NaN : Load(usable.Headroom);
            _markLive     = Load(_passiveHeadroom);

            var levels = new List<DiagLevel>();
            if (usable != null) levels.Add(usable.Level);
            if (!double.IsNaN(_passiveHeadroom)) levels.Add(ThroughputModel.Classify(_passiveHeadroom));
            var link = LinkLevel(_nic);
            bool routeRisk = _nic is { IsRoute: true } && link == DiagLevel.Risk;   // 기본경로의 링크가 위험이면 판정도 위험이다.

            // Takes the greatest DiagLevel value collected; with nothing collected, max is null
            // and the verdict is unknown.
            var max = levels.Count > 0 ? levels.Max() : (DiagLevel?)null;
            if (routeRisk) max = DiagLevel.Risk;

            // A Note-only result counts as not yet judged, but because max has a value the text is
            // still painted with the idle brush rather than the style color.
            bool known = max.HasValue && max.Value != DiagLevel.Note;
            var verdict = known ? LevelText(max!.Value) : Loc.Str("Net_Bench_NotYet");
            var brush = known ? LevelBrush(max!.Value) : StatusPalette.IdleBrush;
            var glyph = !known ? "\uE9CE" : max == DiagLevel.Ok ? "\uE73E" : max == DiagLevel.Caution ? "\uE7BA" : "\uE711";

            // Logging takes priority over measuring, which takes priority over idle.
            var state = _logging ? "Net_State_Logging" : IsMeasuring ? "Net_State_Measuring" : "Net_State_Idle";
            verdictText.Text = Loc.Format("Net_Fmt_StateVerdict", Loc.Str(state), verdict);
            // 판정이 아예 없을 때는 스타일의 색으로 둔다.
            if (max.HasValue) verdictText.Foreground = brush;
            else verdictText.ClearValue(TextBlock.ForegroundProperty);
            verdictGlyph.Text = glyph;
            verdictGlyph.Foreground = brush;
            verdictCircle.Fill = StatusPalette.Tint(brush, 46);
            if (cfg == null)
            {
                verdictSetting.Text = verdictRate.Text = "-";
            }
            else
            {
                var vars = cfg.DcVariables().Count - 1;   // DC 인덱스는 하나의 열로 번다.

                // The column count shown adds the index column back to the variable count used for
                // the rate.
                verdictSetting.Text = Loc.Format("Net_Fmt_CurrentNote", cfg.EffectivePeriodMs, vars + 1);

                // 지금 설정이 요구하는 rate.
                var need = cfg.EffectivePeriodMs > 0
                    ? ThroughputModel.RequiredBytesPerSecond(vars, cfg.EffectivePeriodMs) / 1000.0
                    : 0.0;
                // 지금 설정으로 잰 수치가 있으면 받을 수 있는 폭을 같이 보이고, 아니면 요구만 보인다.
                verdictRate.Text = usable != null
                    ? Loc.Format("Net_Fmt_NeedCan", need, usable.AchievableBytesPerSecond / 1e6)
                    : Loc.Format("Net_Fmt_NeedNote", need);
            }

            var nic = _nic;
            // Without a found adapter, all three adapter facts fall back to dashes and idle lamps.
            if (nic is not { Found: true })
            {
                linkFact.Text = driverFact.Text = errorFact.Text = "-";
                linkFactLamp.Fill = driverFactLamp.Fill = errorFactLamp.Fill = StatusPalette.IdleBrush;
            }
            else
            {
                linkFact.Text = LinkText(nic);
                linkFactLamp.Fill = LevelBrush(link);

                // The driver fact shows how many recommended changes are pending, or "fit" when
                // there are none.
                bool recommend = _tunePlan.Count > 0;
                driverFact.Text = recommend ? Loc.Format("Net_Fmt_Recommend", _tunePlan.Count) : Loc.Str("Net_Badge_Fit");
                driverFact.Foreground = recommend
                    ? StatusPalette.BusyBrush
                    : null;
                if (!recommend) driverFact.ClearValue(TextBlock.ForegroundProperty);
                driverFactLamp.Fill = recommend ? StatusPalette.BusyBrush : StatusPalette.OkBrush;

                // Errors come from live sampling and stay a dash until the first sample of this
                // adapter.
                errorFact.Text = _nicErrors is { } e ? e.ToString("N0") : "-";
                errorFactLamp.Fill = _nicErrors is null ? StatusPalette.IdleBrush
                    : _nicErrors > 0 ? StatusPalette.ErrorBrush : StatusPalette.OkBrush;
            }

            var r = _lastResult;
            // Latency uses the P95 transaction time of the last result even when that result was
            // taken with other settings.
            bool measured = r?.Transaction is { Count: > 0 };
            latencyFact.Text = measured ? Loc.Format("Net_Fmt_Ms", r!.Transaction!.P95) : "-";
            latencyFactLamp.Fill = measured ? StatusPalette.OkBrush : StatusPalette.IdleBrush;

            DrawMarkers();
        }

        /// <summary>지금 설정으로 잰 측정의 열이다 — 측정이 다른 설정의 것이면 null이다.</summary>
        CapacityRow CurrentCapacity()
        {
            // All four must match: controller address, period within 1e-9, the number of DC
            // variables and the poll interval; any difference returns null.
            var r = _lastResult;
            var cfg = _cfg;
            if (r?.Current == null || cfg == null) return null;

            var s = r.Settings;
            if (cfg.ControllerAddress != s.Controller
                || Math.Abs(cfg.EffectivePeriodMs - s.PeriodMs) >= 1e-9
                || cfg.DcVariables().Count != s.DcVariables.Count
                || cfg.PollIntervalMs != s.PollIntervalMs) return null;
            return r.Current;
        }

        void OnBarSizeChanged(object sender, SizeChangedEventArgs e) => DrawMarkers();

        /// <summary>
        /// Rebuilds the marker canvas from scratch; before layout the width is 0 and nothing is
        /// drawn, and OnBarSizeChanged redraws on resize.
        /// </summary>
        void DrawMarkers()
        {
            markerCanvas.Children.Clear();

            double width = markerCanvas.ActualWidth;
            if (width <= 0) return;

            // 재어둔 수치는 진한 색, 지금 것은 강조색으로 그린다.
            AddMarker(_markMeasured, "Net_Fmt_MarkMeasured", new SolidColorBrush(Color.FromRgb(0x30, 0x30, 0x30)), width);
            AddMarker(_markLive, "Net_Fmt_MarkLive", (Brush)FindResource("AccentBrush"), width);
        }

        /// <summary>
        /// x = clamp(value, 0, 100) / 100 × width, so 25 % on a 400 px bar gives x = 100; the label
        /// is centred on x but kept inside the canvas, and a 3 px tick is drawn 16 px below it.
        /// </summary>
        void AddMarker(double value, string key, Brush brush, double width)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return;
            double x = Math.Max(0, Math.Min(value, BarMax)) / BarMax * width;

            // 윗줄에 라벨 꼬리표, 그 아래 눈금선을 이어 한 몸으로 그린다.
            var pill = new Border
            {
                Background = brush,
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 0, 5, 1),
                Child = new TextBlock
                {
                    Text = Loc.Format(key, value),
                    FontSize = 10.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                },
            };
            // Measuring with unbounded size gives the label's natural width before layout, which
            // the centring below needs.
            pill.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double w = pill.DesiredSize.Width;
            Canvas.SetLeft(pill, Math.Max(0, Math.Min(width - w, x - w / 2)));
            Canvas.SetTop(pill, 0);
            markerCanvas.Children.Add(pill);

            var tick = new Rectangle { Width = 3, Height = 14, Fill = brush, RadiusX = 1, RadiusY = 1 };
            Canvas.SetLeft(tick, Math.Max(0, Math.Min(width - 3, x - 1.5)));
            Canvas.SetTop(tick, 16);
            markerCanvas.Children.Add(tick);
        }
        #endregion

        #region 검사

        /// <summary>
        /// A forced load lists the adapters again even when the controller hasn't changed, and
        /// tries to keep the selected adapter.
        /// </summary>
        async void OnRefresh(object sender, RoutedEventArgs e) => await LoadNicsAsync(force: true);

        async Task LoadNicsAsync(bool force)
        {
            // Config and verdict are refreshed on every call, even when the listing below is
            // skipped.
            var cfg = _currentConfig?.Invoke();
            _cfg = cfg;
            UpdateVerdict();
            if (cfg == null) { controllerValue.Text = controllerNote.Text = "-"; return; }

            // A null DataFolder yields a relative "Diagnostics" path in the tooltip.
            reportButton.ToolTip = Loc.Format("Net_Bench_Hint", System.IO.Path.Combine(cfg.DataFolder ?? "", "Diagnostics"));
            string key = cfg.IsSimulator ? "SIM" : cfg.ControllerIp;
            if (_inspecting || (!force && key == _controllerKey && _nic != null)) return;
            _inspecting = true;
            refreshButton.IsEnabled = false;
            controllerValue.Text = cfg.IsSimulator ? Loc.Str("Set_Simulator") : cfg.ControllerAddress;
            try
            {
                // Starts creating the CPU counters only once per page; any exception becomes null,
                // so CPU shows as unavailable instead of failing the load.
                _cpuTask ??= Task.Run(() => { try { return new CpuCounters(); } catch { return null; } });

                // Config values are copied into locals before going to the worker thread; ListNics
                // writes route there, and it is read after the await.
                var ip = cfg.ControllerIp;
                bool sim = cfg.IsSimulator;
                int route = -1;
                var choices = await Task.Run(() => NicInspector.ListNics(ip, sim, out route));
                _routeIndex = route;
                _controllerKey = key;

                // 새로 잡은 목록에도 쥐어둔 것과 같은 어댑터가 남아 있으면 그 항목을 잡는다 — 떠났으면
                // 기본경로의 것으로 가라앉힌다.
                var items = choices.Select(n => new NicItem { InterfaceIndex = n.InterfaceIndex, IsRoute = n.IsRoute, Text = NicText(n) }).ToList();
                // Only a forced reload keeps the current adapter. For example, if index 12 was
                // selected and is still listed, it stays selected; if not, the route adapter is
                // chosen, and failing that the first one.
                int keep = force && _nic != null ? _nic.InterfaceIndex : -1;
                var item = items.FirstOrDefault(i => i.InterfaceIndex == keep) ?? items.FirstOrDefault(i => i.IsRoute) ?? items.FirstOrDefault();

                // The note explains a simulator, or a missing route to the controller IP (route <
                // 0); otherwise it is empty.
                controllerNote.Text = sim ? Loc.Str("Net_Find_Simulator") : route < 0 ? Loc.Format("Net_Find_NoNic", ip) : "";
                controllerNote.ToolTip = controllerNote.Text;
                // The selection set here would trigger OnNicChanged; the flag suppresses that, and
                // the inspection is started explicitly below instead.
                _fillingCombo = true;
                try
                {
                    nicCombo.ItemsSource = items;
                    nicCombo.SelectedItem = item;
                }
                finally { _fillingCombo = false; }

                // An empty list clears the adapter fields but still refreshes the verdict.
                if (item != null) await InspectAsync(item.InterfaceIndex);
                else ShowNoNic();
            }
            catch (Exception ex) { controllerNote.Text = ex.Message; }
            finally { _inspecting = false; refreshButton.IsEnabled = true; }
        }

        async void OnNicChanged(object sender, EditValueChangedEventArgs e)
        {
            if (_fillingCombo) return;
            if (nicCombo.SelectedItem is not NicItem item) return;
            // Re-selecting the adapter already inspected does nothing, so its history and baseline
            // are kept.
            if (_nic != null && _nic.InterfaceIndex == item.InterfaceIndex) return;
            await InspectAsync(item.InterfaceIndex);
        }

        async Task InspectAsync(int index)
        {
            // Uses the config and route index cached by the last listing, not a fresh config.
            var cfg = _cfg;
            var ip = cfg?.ControllerIp;
            bool sim = cfg?.IsSimulator == true;
            int route = _routeIndex;

            nicValue.Text = Loc.Str("Set_Checking");
            // Inspection runs on the thread pool; its result replaces _nic only after it
            // completes.
            var nic = await Task.Run(() => NicInspector.Inspect(index, ip, sim, route));
            _nic = nic;
            // 어댑터가 바뀌면 옛 표본과의 차이를 새 어댑터의 수치로 치지 않는다.
            _first = _prev = null;
            // Errors and samples reset together, so the next poll starts a new baseline for this
            // adapter.
            _nicErrors = null;
            ClearLive();
            ClearHistory();   // 어댑터가 바뀌면 다른 어댑터의 선을 이어 붙이지 않는다.
            ShowNic();
        }
        #endregion
        #region 검사 표시

        static string NicText(NicChoice n)
        {
            // Speed is shown only for an adapter that is up; otherwise the status name is shown.
            var speed = n.Status == OperationalStatus.Up ? NicInspector.SpeedText(n.SpeedBps) : n.Status.ToString();
            var s = $"{n.Name}  ·  {n.Description}  ·  {speed}";
            return n.IsRoute ? s + "  —  " + Loc.Str("Net_Nic_Route") : s;
        }

        /// <summary>
        /// Risk if the link is not up, half duplex, or connected at 10 Mbit/s or less (a speed of 0
        /// does not count). Caution if it runs below its known maximum, such as 100 Mbit on a 1
        /// Gbit port. Ok only when full duplex is confirmed.
        /// </summary>
        static DiagLevel LinkLevel(NicInfo n)
        {
            if (n == null || !n.Found) return DiagLevel.Note;
            if (n.Status != OperationalStatus.Up || n.FullDuplex == false || (n.SpeedBps > 0 && n.SpeedBps <= 10_000_000))
                return DiagLevel.Risk;
            if (n.MaxSpeedBps.HasValue && n.SpeedBps < n.MaxSpeedBps.Value) return DiagLevel.Caution;
            // 이중 방식을 아직 모르는 것을 위험과 줄잡지는 않는다 — 위험까지는 아니나 "확인됨"도 아닌 세 번째다.
            return n.FullDuplex == true ? DiagLevel.Ok : DiagLevel.Note;
        }

        static string LinkText(NicInfo n)
        {
            if (n.Status != OperationalStatus.Up) return n.Status.ToString();
            return NicInspector.SpeedText(n.SpeedBps) + " " + DuplexText(n);
        }

        static string DuplexText(NicInfo n) => n.FullDuplex switch
        {
            true  => Loc.Str("Net_Duplex_Full"),
            false => Loc.Str("Net_Duplex_Half"),
            _     => Loc.Str("Net_Duplex_Unknown"),
        };

        void ShowNoNic()
        {
            // Each adapter field drops to a dash and the lists are cleared.
            nicValue.Text = driverValue.Text = linkValue.Text = ipValue.Text = macValue.Text = "-";
            linkLamp.Fill = StatusPalette.IdleBrush;
            findingList.ItemsSource = null;
            settingGrid.ItemsSource = null;
            // 판정은 설정 값과 받을 폭을 비교하는 것이라 어댑터 없이도 그 줄은 읽힌다.
            UpdateVerdict();
        }

        void ShowNic()
        {
            var n = _nic;
            // A missing adapter still lists its findings; RefreshTunePlans then builds no plans
            // because Found is false.
            if (!n.Found) { ShowNoNic(); findingList.ItemsSource = n.Findings.Select(f => Finding(f.Level, f.Text)).ToList(); RefreshTunePlans(); return; }

            nicValue.Text = n.Description;
            nicValue.ToolTip = n.Name + " · " + n.Description;
            // Driver provider, version and date are joined, skipping the empty ones.
            driverValue.Text = string.Join(" · ", new[] { n.DriverProvider, n.DriverVersion, n.DriverDate }.Where(x => !string.IsNullOrEmpty(x)));
            driverValue.ToolTip = n.DriverDescription;

            var duplex = DuplexText(n);
            // The maximum speed is included only when the adapter reports one.
            linkValue.Text = n.Status != OperationalStatus.Up ? n.Status.ToString()
                : n.MaxSpeedBps.HasValue
                    ? Loc.Format("Net_Fmt_LinkMax", NicInspector.SpeedText(n.SpeedBps), duplex, NicInspector.SpeedText(n.MaxSpeedBps.Value))
                    : Loc.Format("Net_Fmt_Link", NicInspector.SpeedText(n.SpeedBps), duplex);
            linkLamp.Fill = LevelBrush(LinkLevel(n));

            ipValue.Text = n.LocalIp ?? "-";
            macValue.Text = n.Mac ?? "-";

            findingList.ItemsSource = n.Findings.Select(f => Finding(f.Level, f.Text)).ToList();
            RefreshTunePlans();
        }

        void OnLatencyOnlyChanged(object sender, EditValueChangedEventArgs e) => FillSettings();

        /// <summary>
        /// Planned changes come first, then higher assessed levels, with unassessed settings
        /// (ranked -1) last, then the name; the latency-only switch hides the unassessed ones.
        /// </summary>
        void FillSettings()
        {
            var nic = _nic;
            if (nic is not { Found: true }) { settingGrid.ItemsSource = null; return; }

            bool latencyOnlyOn = latencyOnly.IsChecked == true;
            // Keywords are compared case-insensitively against the tune plan.
            var change = new HashSet<string>(_tunePlan.Select(c => c.Keyword), StringComparer.OrdinalIgnoreCase);
            settingGrid.ItemsSource = nic.Settings
                .Select(s => new { S = s, Level = NicInspector.Assess(s), Rec = NicInspector.RecommendKey(s) })
                .Where(x => !latencyOnlyOn || x.Level != null)
                .OrderByDescending(x => change.Contains(x.S.Keyword))
                .ThenByDescending(x => x.Level == null ? -1 : (int)x.Level!.Value)
                .ThenBy(x => x.S.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .Select(x =>
                {
                    bool toChange = change.Contains(x.S.Keyword);
                    // Badge priority: a planned change, then no assessment (blank), then Ok shown
                    // as "fit", then the level's own text and color.
                    var (text, brush) = toChange ? (Loc.Str("Net_Badge_Change"), StatusPalette.BusyBrush)
                        : x.Level is null ? ("", (Brush)Brushes.Transparent)
                        : x.Level == DiagLevel.Ok ? (Loc.Str("Net_Badge_Fit"), StatusPalette.OkBrush)
                        : (LevelText(x.Level.Value), LevelBrush(x.Level.Value));
                    return new SettingItem
                    {
                        DisplayName  = x.S.DisplayName,
                        DisplayValue = x.S.DisplayValue,
                        Recommended  = x.Rec == null ? "—" : Loc.Str(x.Rec),
                        Verdict      = text,
                        Brush        = brush,
                        BadgeBack    = x.Level != null || toChange ? StatusPalette.Tint(brush, StatusPalette.TintAlpha) : Brushes.Transparent,
                        ToChange     = toChange,
                    };
                })
                .ToList();
        }

        void RefreshTunePlans()
        {
            // Plans are emptied first, so if planning throws, tuning and restoring stay disabled
            // and the message goes to the tune status.
            _tunePlan = [];
            _restorePlan = [];
            _hasOriginals = false;
            if (_nic is { Found: true } && _backupPath != null)
            {
                try
                {
                    _tunePlan = NicTuner.PlanRecommended(_nic);
                    _restorePlan = NicTuner.PlanRestore(_nic, _backupPath);
                    _hasOriginals = NicTuner.HasOriginals(_nic, _backupPath);
                }
                catch (Exception ex) { SetTuneStatus(ex.Message, error: true); }
            }
            // FillSettings reads _tunePlan, and the verdict shows its count, so both must run
            // after the plans are rebuilt.
            FillSettings();
            UpdateTuneButtons();
            UpdateVerdict();
        }

        void UpdateTuneButtons()
        {
            // Restore depends on saved originals, not on the restore plan being non-empty;
            // OnRestore handles an empty plan.
            bool canTune = _canRun && !IsBusy && _nic is { Found: true };
            tuneButton.Content = _tunePlan.Count > 0
                ? Loc.Format("Net_Fmt_Tune", _tunePlan.Count)
                : Loc.Str("Net_Tune");
            tuneButton.IsEnabled = canTune && _tunePlan.Count > 0;
            restoreButton.IsEnabled = canTune && _hasOriginals;
        }

        void SetTuneStatus(string text, bool error)
        {
            // 줄은 줄임표로 접히고 전체 문장은 툴팁에 남는다.
            tuneStatus.Text = text;
            tuneStatus.ToolTip = string.IsNullOrEmpty(text) ? null : text;
            if (error)
                tuneStatus.Foreground = StatusPalette.ErrorBrush;
            else
                tuneStatus.ClearValue(TextBlock.ForegroundProperty);
        }

        async void OnTune(object sender, RoutedEventArgs e)
        {
            // The adapter and plan are taken as snapshots, so the reload during tuning cannot
            // change what gets applied.
            var nic = _nic;
            var plan = _tunePlan;
            if (nic == null || plan.Count == 0 || IsBusy || !_canRun) return;

            // The confirmation lists each planned change on its own line; Cancel stops here.
            if (!Confirm(Loc.Format("Net_Tune_Confirm", nic.Name, string.Join("\n", plan.Select(c => c.Line)))))
                return;

            var backupPath = _backupPath;
            await RunTuneAsync(stage => NicTuner.ApplyRecommended(nic, plan, backupPath, stage), nic, plan,
                logKey: "Log_NicTuned", doneKey: "Net_Tune_Done");
        }

        async void OnRestore(object sender, RoutedEventArgs e)
        {
            var nic = _nic;
            var plan = _restorePlan;
            if (nic == null || !_hasOriginals || IsBusy || !_canRun) return;

            var backupPath = _backupPath;

            // 되돌릴 항목이 없으면 묻지 않고 그대로 보낸다 — 끝나면 되돌릴 것이 없었다고 알린다.
            if (plan.Count > 0 && !Confirm(Loc.Format("Net_Restore_Confirm", nic.Name,
                    string.Join("\n", plan.Select(c => c.Line)))))
                return;

            await RunTuneAsync(stage => NicTuner.Restore(nic, plan, backupPath, stage), nic, plan,
                logKey: "Log_NicRestored", doneKey: plan.Count > 0 ? "Net_Restore_Done" : "Net_Tune_NothingToRestore");
        }

        /// <summary>
        /// Cancel is the default button, so just pressing Enter does not confirm.
        /// </summary>
        bool Confirm(string text) =>
            DXMessageBox.Show(Window.GetWindow(this), text, Loc.Str("App_Title"),
                MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) == MessageBoxResult.OK;

        /// <summary>
        /// Runs work on the thread pool while a one-second timer and the progress reports update
        /// "stage, elapsed seconds"; the adapter is always reloaded afterwards, then the done or
        /// failed message is shown.
        /// </summary>
        async Task RunTuneAsync(Action<IProgress<string>> work, NicInfo nic, List<NicChange> plan, string logKey, string doneKey)
        {
            // Summary text for the log, in the form "name from→to" for each change.
            string summary = plan.Count == 0
                ? "-" : string.Join(", ", plan.Select(c => $"{c.DisplayName} {c.FromDisplay}→{c.ToDisplay}"));

            // 단계 이름과 지난 초를 매초 새로 보인다.
            var stageText = Loc.Str("Net_Tune_Running");
            var clock = Stopwatch.StartNew();
            bool running = true;
            // Show does nothing once running is false, so a late tick or stage report cannot
            // overwrite the final status.
            void Show() { if (running) SetTuneStatus(Loc.Format("Net_Fmt_TuneStage", stageText, (int)clock.Elapsed.TotalSeconds), error: false); }
            // Progress runs its handler on the context it was created on, here the UI thread, so
            // stageText and the status change only there.
            var progress = new Progress<string>(t => { stageText = t; Show(); });

            var ticker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            ticker.Tick += (_, _) => Show();
            Show();
            ticker.Start();
            tuneBusy.Visibility = Visibility.Visible;

            // _tuneTask is set before SetMeasuring so that IsBusy is already true when the buttons
            // are disabled.
            var task = Task.Run(() => work(progress));
            _tuneTask = task;
            SetMeasuring();
            try
            {
                try
                {
                    await task;
                    // A change is logged only when the plan has entries and the work did not
                    // throw.
                    if (_log != null && plan.Count > 0)
                        _log.Info(Loc.Format(logKey, nic.Name, summary));
                }
                finally
                {
                    // 어떻게 끝나든 어댑터를 다시 읽는다.
                    stageText = Loc.Str("Net_Tune_Stage_Reload");
                    Show();
                    // LoadNicsAsync catches its own errors, so a work failure still reaches the
                    // outer catch after the reload.
                    await LoadNicsAsync(force: true);
                    running = false;
                }
                SetTuneStatus(Loc.Str(doneKey), error: false);
            }
            catch (Exception ex)
            {
                // A failure message replaces the stage text and is also written to the event log
                // as a warning.
                SetTuneStatus(Loc.Format("Net_Tune_Failed", ex.Message), error: true);
                if (_log != null) _log.Warn(Loc.Format("Log_NicTuneFailed", nic.Name, ex.Message));
            }
            finally
            {
                // The task has finished, so SetMeasuring sees IsBusy as false and turns the
                // buttons back on.
                running = false;
                ticker.Stop();
                tuneBusy.Visibility = Visibility.Collapsed;
                SetMeasuring();
            }
        }
        #endregion

        #region 기기 텔레메트리

        /// <summary>
        /// A missing adapter is sampled with index -1; the TCP and CPU parts below still use that
        /// sample.
        /// </summary>
        async Task PollLiveAsync()
        {
            var nic = _nic;
            if (nic == null) return;
            int index = nic.Found ? nic.InterfaceIndex : -1;

            // CPU counters are used only once their creation task has finished; before that the
            // sample gets null.
            var cpu = _cpuTask is { IsCompleted: true } ? _cpuTask.Result : null;
            var s = await Task.Run(() => NicInspector.Sample(index, cpu));

            // 새 장치를 골랐으면 옛 표본끼리의 차이를 지금 수치로 그리지 않는다.
            if (nic != _nic) return;
            // The first sample becomes the baseline, and the first poll only stores _prev, so
            // rates start on the second tick.
            _first ??= s;
            var prev = _prev;
            _prev = s;
            if (prev == null) return;

            var now = DateTime.Now;

            // dt is in Stopwatch ticks. For example, 1,250,000 bytes received over one second give
            // 1,250,000 × 8 / 1 / 1e6 = 10 Mbit/s.
            if (nic is { Found: true } && s.Ticks - prev.Ticks is var dt and > 0 && s.Ticks != prev.Ticks)
            {
                var seconds = dt / (double)Stopwatch.Frequency;
                double rx = (s.RxBytes - prev.RxBytes) * 8.0 / seconds / 1e6;
                double tx = (s.TxBytes - prev.TxBytes) * 8.0 / seconds / 1e6;
                var speed = nic.SpeedBps > 0 ? nic.SpeedBps / 1e6 : 0.0;

                trafficValue.Text = Loc.Format("Net_Fmt_Traffic", rx, tx);
                // Share of the link: 10 Mbit/s in plus 2 out on a 1000 Mbit/s link gives 12 / 1000
                // × 100 = 1.2 %.
                trafficNote.Text = speed > 0 ? Loc.Format("Net_Fmt_OfLink", (rx + tx) / speed * BarMax) : "-";

                AddPoint(_rx, now, rx);
                AddPoint(_tx, now, tx);
            }

            if (nic is { Found: true })
            {
                // Counts are cumulative since the baseline sample, not per tick; errors light the
                // error lamp, and discards alone light the busy lamp.
                long rxErrors = s.RxErrors - _first.RxErrors, rxDiscards = s.RxDiscards - _first.RxDiscards;
                long txErrors = s.TxErrors - _first.TxErrors, txDiscards = s.TxDiscards - _first.TxDiscards;
                _nicErrors = rxErrors + txErrors;
                errorValue.Text = (rxErrors + txErrors).ToString("N0");
                errorNote.Text = Loc.Format("Net_Fmt_ErrorNote", rxErrors, txErrors, rxDiscards + txDiscards);
                errorLamp.Fill = rxErrors + txErrors > 0 ? StatusPalette.ErrorBrush
                    : rxDiscards + txDiscards > 0 ? StatusPalette.BusyBrush : StatusPalette.OkBrush;
            }

            // Resend percent = resent × 100 / sent, so 5 of 1000 segments gives 0.5 %; no segments
            // sent gives 0.
            long resent = s.TcpResent - _first.TcpResent, sent = s.TcpSent - _first.TcpSent;
            resentValue.Text = resent.ToString("N0");
            resentNote.Text = Loc.Format("Net_Fmt_ResentNote", sent, sent > 0 ? resent * BarMax / sent : 0.0);
            resentLamp.Fill = resent > 0 ? StatusPalette.BusyBrush : StatusPalette.OkBrush;

            // A null interrupt figure means the counters are unavailable; a missing DPC figure
            // counts as 0.
            if (s.InterruptPct is { } irq)
            {
                double dpc = s.DpcPct ?? 0;
                cpuValue.Text = Loc.Format("Net_Fmt_Pct", irq + dpc);
                cpuNote.Text = Loc.Format("Net_Fmt_CpuNote", irq, dpc, s.CpuPct ?? 0);
                AddPoint(_irq, now, irq);
                AddPoint(_dpc, now, dpc);
            }
            else
            {
                cpuValue.Text = "-";
                cpuNote.Text = Loc.Str("Net_Unavailable");
            }

            // The logger trend gets a point on each poll while a passive headroom is known, so it
            // advances at the poll rate rather than at the rate of Update calls.
            if (!double.IsNaN(_passiveHeadroom)) AddPoint(_headroom, now, Load(_passiveHeadroom));

            FitAxes();
            ShowLoggerChart();
            UpdateVerdict();
        }

        /// <summary>
        /// Appends to the raw history and trims it to 600 s; FindIndex always finds a point because
        /// the one just added is inside the window.
        /// </summary>
        void AddPoint(Trend t, DateTime time, double value)
        {
            t.Points.Add(new(time, value));

            // 담아 둘 것은 600초다.
            var keep = time.AddSeconds(-HistorySeconds);
            int drop = t.Points.FindIndex(p => p.Key >= keep);
            if (drop > 0) t.Points.RemoveRange(0, drop);

            // A hidden chart only marks itself stale; a stale chart that is visible again is
            // rebuilt from history, new point included.
            if (!t.Chart.IsVisible) { t.Stale = true; return; }
            if (t.Stale) { Rebuild(t); return; }

            t.Series.Points.Add(new(time, value));
            // The series is trimmed from the front to the chosen range, which relies on points
            // arriving in time order.
            var cutoff = time.AddSeconds(-_rangeSeconds);
            while (t.Series.Points.Count > 0 && t.Series.Points[0].DateTimeArgument < cutoff)
                t.Series.Points.RemoveAt(0);
        }

        void OnTrendChartVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only becoming visible matters; each stale trend on that chart is redrawn before the
            // axes are refit.
            if (!(bool)e.NewValue) return;
            foreach (var t in new[] { _rx, _tx, _irq, _dpc, _headroom })
                if (t.Chart == sender && t.Stale) Rebuild(t);
            FitAxes();
        }

        void Rebuild(Trend t)
        {
            // 보이지 않을 때는 그리지 않고, 다시 보일 때 그린다.
            if (!t.Chart.IsVisible) { t.Stale = true; return; }
            // Keeps only history inside the range, so switching from 600 to 120 seconds drops the
            // older points from the series but not from Points.
            t.Stale = false;
            var cutoff = DateTime.Now.AddSeconds(-_rangeSeconds);
            // BeginInit/EndInit batch the clear and the re-adds into a single chart update.
            t.Series.Points.BeginInit();
            try
            {
                t.Series.Points.Clear();
                foreach (var p in t.Points)
                    if (p.Key >= cutoff) t.Series.Points.Add(new(p.Key, p.Value));
            }
            finally { t.Series.Points.EndInit(); }
        }

        void OnRangeChanged(object sender, RoutedEventArgs e)
        {
            // A Tag that is not an integer is ignored and the range stays as it was.
            if (!int.TryParse(((FrameworkElement)sender).Tag as string, out int range)) return;
            _rangeSeconds = range;
            // The handler can fire while InitializeComponent is still running, before the trends
            // exist.
            if (_headroom == null) return;   // Loaded 전의 첫 Checked
            foreach (var t in new[] { _rx, _tx, _irq, _dpc, _headroom }) Rebuild(t);
            FitAxes();
        }

        void FitAxes()
        {
            FitAxis(loggerAxisY, minTop: 75, _headroom);
            FitAxis(trafficAxisY, minTop: 1, _rx, _tx);
            FitAxis(cpuAxisY, minTop: 1, _irq, _dpc);
        }

        /// <summary>
        /// top = max(minTop, highest plotted value), step = NiceStep(top / 5). For example, 37
        /// gives 7.4, then step 8 and top 40; the logger minimum of 75 gives 15, then step 20 and
        /// top 100.
        /// </summary>
        void FitAxis(AxisY2D axis, double minTop, params Trend[] trends)
        {
            double top = minTop;
            foreach (var t in trends)
                foreach (SeriesPoint p in t.Series.Points)
                    if (!double.IsNaN(p.Value)) top = Math.Max(top, p.Value);

            double step = NiceStep(top / AxisDivisions);
            double nice = step * AxisDivisions;
            // An unchanged top leaves the axis alone, so polling does not reset the range every
            // second.
            if (_axisTops.TryGetValue(axis, out double current) && current == nice) return;
            _axisTops[axis] = nice;

            axis.WholeRange = new Range { MinValue = 0.0, MaxValue = nice, SideMarginsValue = 0 };
            axis.NumericScaleOptions = new ContinuousNumericScaleOptions { AutoGrid = false, GridSpacing = step };
        }

        /// <summary>1·2·2.5·4·5·6·8·10 배수 중 <paramref name="raw"/>를 덮는 가장 작은 것.</summary>
        internal static double NiceStep(double raw)
        {
            // magnitude is the power of ten at or below raw; the 0.999999999 factor lets a raw
            // value just above a step through rounding, such as 2.0000000001, still pick 2 ×
            // magnitude.
            var magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            foreach (var k in NiceSteps)
            {
                double step = k * magnitude;
                if (step >= raw * 0.999999999) return step;
            }
            // k = 10 already gives this value, so this is reached only when every comparison in
            // the loop fails.
            return 10 * magnitude;
        }

        static void Clear(Trend t)
        {
            // History is always emptied; a hidden chart's series is left for Rebuild to clear once
            // the chart is shown again.
            t.Points.Clear();
            if (t.Chart.IsVisible) t.Series.Points.Clear();
            else t.Stale = true;
        }

        void ClearHistory()
        {
            // The logger headroom trend is left alone, because it does not depend on which adapter
            // is selected.
            foreach (var t in new[] { _rx, _tx, _irq, _dpc }) Clear(t);
            FitAxes();
        }

        void ClearLive()
        {
            trafficValue.Text = cpuValue.Text = errorValue.Text = resentValue.Text = "-";
            trafficNote.Text = cpuNote.Text = errorNote.Text = resentNote.Text = "";
            errorLamp.Fill = resentLamp.Fill = StatusPalette.IdleBrush;
        }

        void ShowLoggerChart()
        {
            // Hidden rather than Collapsed keeps the chart's space in the layout while the note is
            // shown instead.
            bool has = _headroom.Points.Count > 0;
            loggerChart.Visibility = has ? Visibility.Visible : Visibility.Hidden;
            loggerChartNote.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>로거의 실제 읽기 구간이다. 로거가 멈추면 예전 수치를 지운다.</summary>
        internal void Update(LoggerStatus s, bool active)
        {
            // The state is stored even while the page is hidden, but no read marks are collected
            // then.
            bool stateChanged = active != _logging;
            _logging = active;
            if (!IsVisible) return;
            if (stateChanged) UpdateVerdict();

            // A stopped logger or one with no reads yet drops the window and the passive figures;
            // the headroom trend is cleared only if marks existed, and the verdict is refreshed
            // only if a headroom was showing.
            if (!active || s.ReadCalls == 0)
            {
                if (_readMarks.Count > 0) Clear(_headroom);
                _readMarks.Clear();
                bool had = !double.IsNaN(_passiveHeadroom);
                ClearLogger();
                if (!active) headroomNote.Text = readRateNote.Text = loggerChartNote.Text = Loc.Str("Net_NotLogging");
                ShowLoggerChart();
                if (had) UpdateVerdict();
                return;
            }

            // Wall time comes from the page's own stopwatch, matching the Wall field of earlier
            // marks.
            var now = _clock.Elapsed.TotalSeconds;

            // 로거가 멈췄다 다시 돌면 카운터가 0으로 돌아간다 — 그 구간을 가로질러 하나의 범위로 삼지 않는다.
            if (_readMarks.Count > 0 && s.ReadTicks < _readMarks.Last().Ticks)
                _readMarks.Clear();

            _readMarks.Enqueue(new()
            {
                Wall  = now,
                Ticks = s.ReadTicks,
                Bytes = s.ReadBytes,
                Calls = s.ReadCalls,
            });
            // At least two marks stay. For example, with marks at 0 to 7 s and now = 7, marks up
            // to 1 s are dropped, leaving the oldest at 2 s and a span of 5.
            while (_readMarks.Count > 2 && now - _readMarks.Peek().Wall > PassiveWindowSeconds)
                _readMarks.Dequeue();

            // 창에 1초가 모일 때까지는 "모으는 중" 그대로 둔다.
            var oldest = _readMarks.Peek();
            double span = now - oldest.Wall;
            // Under one second of span the previous figures stay on screen.
            if (span < 1) return;

            // Read time is the tick difference converted to seconds; it is time spent inside
            // reads, while span is wall time.
            double readSeconds = (s.ReadTicks - oldest.Ticks) / (double)Stopwatch.Frequency;
            long bytes = s.ReadBytes - oldest.Bytes;
            long calls = s.ReadCalls - oldest.Calls;
            if (readSeconds <= 0) return;

            // The time spent reading and the wall span are passed to the model, which turns them
            // into a headroom ratio.
            _passiveHeadroom = ThroughputModel.PassiveHeadroom(readSeconds, span);
            var level = ThroughputModel.Classify(_passiveHeadroom);

            var load = Load(_passiveHeadroom);
            headroomValue.Text = Loc.Format("Net_Fmt_Load", load);

            // 지난 기록의 최고 부하와 지금 부하 중 큰 쪽을 보인다.
            double peak = _headroom.Points.Count > 0 ? Math.Max(_headroom.Points.Max(p => p.Value), load) : load;
            headroomNote.Text = Loc.Format("Net_Fmt_PeakLoad", peak);
            headroomLamp.Fill = LevelBrush(level);

            // The rate divides by read time, not by wall time, so it is the rate while reading.
            // The average read is 0.5 s over 250 calls = 2 ms.
            readRateValue.Text = Loc.Format("Net_Fmt_MegaBytes", bytes / readSeconds / 1e6);
            readRateNote.Text = calls > 0 ? Loc.Format("Net_Fmt_AvgRead", readSeconds * 1000.0 / calls) : "";
        }

        void ClearLogger()
        {
            // NaN hides the live marker and removes the passive level from the verdict.
            _passiveHeadroom = double.NaN;
            headroomValue.Text = readRateValue.Text = "-";
            headroomNote.Text = readRateNote.Text = "";
            headroomLamp.Fill = StatusPalette.IdleBrush;
            loggerChartNote.Text = Loc.Str("Net_NotLogging");
        }
        #endregion

        #region 측정기 실행

        async void OnRun(object sender, RoutedEventArgs e)
        {
            if (IsBusy || !_canRun) return;
            // A fresh config is fetched and cached so the verdict and CurrentCapacity compare
            // against the settings actually measured.
            var cfg = _currentConfig?.Invoke();
            _cfg = cfg;
            if (cfg == null) return;

            // 잘못된 설정으로 기기를 괴롭히지 않는다.
            var problems = cfg.Validate();
            // Validation problems are shown one per line and no benchmark starts.
            if (problems.Count > 0) { ShowBenchError(string.Join("\n", problems)); return; }

            // Settings are taken as a snapshot before the run, so later config edits don't change
            // this run.
            var settings = BenchmarkSettings.From(cfg);
            var cts = new CancellationTokenSource();
            _benchCts = cts;
            // Reports that arrive after the task completes are dropped, so they cannot overwrite
            // the result text.
            var progress = new Progress<BenchProgress>(p => { if (IsMeasuring) OnBenchProgress(p); });

            benchStatus.ClearValue(TextBlock.ForegroundProperty);
            benchStatus.Text = Loc.Str("Net_Bench_Connecting");
            // Both clocks restart and the step estimate is emptied, so the bar starts at 0.
            _benchClock.Restart();
            _benchStep = new();
            _benchStepClock.Restart();
            ShowBenchProgress();
            // Inspecting the route adapter also runs on the worker, not on the UI thread.
            var task = Task.Run(() => LinkBenchmark.Run(settings, NicInspector.InspectRoute(settings.Ip, settings.Simulator), progress, cts.Token));
            // _benchTask is set before SetMeasuring so the page counts as busy and the progress
            // ticker starts.
            _benchTask = task;
            SetMeasuring();
            try
            {
                var r = await task;
                // 결과를 파일로 남긴다 — 저장에 실패해도 화면의 결과는 보인다.
                try { LinkBenchmark.Save(r); }
                catch (Exception ex) { _log?.Warn(Loc.Format("Net_Bench_SaveFailed", ex.Message)); }
                // The result is kept and shown even if saving it failed.
                _lastResult = r;
                ShowResult(r);
                _log?.Info(Loc.Format("Log_NetDiagDone", App.NetDiagSummary(r), r.ReportPath ?? "-"));
            }
            catch (OperationCanceledException) { benchStatus.Text = Loc.Str("Net_Bench_Cancelled"); }
            catch (BenchmarkRefusedException ex) { ShowBenchError(ex.Message); }
            catch (Exception ex)
            {
                ShowBenchError(Loc.Format("Set_ConnFailed", ex.Message));
                _log?.Warn(Loc.Format("Net_Bench_Failed", ex.Message));
            }
            finally { cts.Dispose(); _benchCts = null; SetMeasuring(); }
        }

        void OnCancel(object sender, RoutedEventArgs e)
        {
            try { _benchCts?.Cancel(); }
            catch (ObjectDisposedException) { }
            benchStatus.Text = Loc.Str("Net_Bench_Cancelling");
        }

        /// <summary>
        /// 돌고 있는 조정 작업과 측정을 정해진 시간만큼 기다린다 — 측정은 먼저 취소한다.
        /// </summary>
        internal void CancelAndWait(int timeoutMs)
        {
            // The tune task has no token and is only waited on, then the benchmark is cancelled
            // and waited on; each wait can take up to timeoutMs, blocking the caller, and any
            // exceptions are ignored.
            var tune = _tuneTask;
            if (tune is { IsCompleted: false }) try { tune.Wait(timeoutMs); } catch { }

            var task = _benchTask;
            if (task == null || task.IsCompleted) return;
            try { _benchCts?.Cancel(); }
            catch (ObjectDisposedException) { }
            try { task.Wait(timeoutMs); } catch { }
        }

        void OnOpenReport(object sender, RoutedEventArgs e)
        {
            var r = _lastResult;
            if (r?.ReportPath == null) return;
            // The report opens with its default handler through the shell; any failure shows as a
            // benchmark error.
            try { Process.Start(new ProcessStartInfo(r.ReportPath) { UseShellExecute = true }); }
            catch (Exception ex) { ShowBenchError(ex.Message); }
        }

        void OnBenchProgress(BenchProgress p)
        {
            benchStatus.Text = p.Text;
            _benchStep = p;
            // Restarting the step clock makes the bar start the new step from its reported DoneMs.
            _benchStepClock.Restart();
            ShowBenchProgress();
        }

        void ShowBenchProgress()
        {
            // 지금 하는 단계는 예상한 만큼까지 경과 시간으로 채운다.
            var p = _benchStep;
            // Progress = (DoneMs + min(StepMs, time in step)) / TotalMs, capped at 1. For example,
            // 20000 ms done, a 10000 ms step and 4000 ms elapsed out of 60000 ms gives 0.4.
            double step = Math.Min(p.StepMs, _benchStepClock.Elapsed.TotalMilliseconds);
            double ratio = p.TotalMs > 0 ? Math.Min(1.0, (p.DoneMs + step) / p.TotalMs) : 0;
            ((ScaleTransform)benchFill.RenderTransform).ScaleX = ratio;

            double elapsed = _benchClock.Elapsed.TotalSeconds;
            // The expected total never falls below elapsed time, so an overrunning run shows
            // elapsed over elapsed instead of a smaller total.
            double expected = Math.Max(p.TotalMs, _benchClock.Elapsed.TotalMilliseconds) / 1000.0;
            benchProgressText.Text = p.TotalMs > 0
                ? Loc.Format("Net_Fmt_BenchProgress", elapsed, expected)
                : $"{elapsed:0} s";
        }

        void SetMeasuring()
        {
            bool measuring = IsMeasuring;
            benchProgress.Visibility = measuring ? Visibility.Visible : Visibility.Collapsed;
            // The 200 ms ticker is created on the first measurement and then reused, started and
            // stopped with each run.
            if (measuring && _benchTicker == null)
            {
                _benchTicker = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
                _benchTicker.Tick += (_, _) => ShowBenchProgress();
            }
            if (_benchTicker != null)
                if (measuring) _benchTicker.Start(); else _benchTicker.Stop();

            UpdateVerdict();

            runButton.IsEnabled = !IsBusy && _canRun;
            // The button reads "rerun" once any result exists.
            runButton.Content = Loc.Str(_lastResult != null ? "Net_Bench_Rerun" : "Net_Bench_Run");
            cancelButton.IsEnabled = measuring;
            // A report can be opened only when not measuring and the last result names a report
            // path.
            reportButton.IsEnabled = !measuring && _lastResult?.ReportPath != null;
            UpdateTuneButtons();
            MeasuringChanged?.Invoke(this, EventArgs.Empty);
        }

        void ShowBenchError(string text)
        {
            benchStatus.Text = text;
            benchStatus.ToolTip = text;
            benchStatus.Foreground = StatusPalette.ErrorBrush;
        }

        static string LegendText()
        {
            var ci = CultureInfo.CurrentCulture;
            // Legend bands are built from the precomputed thresholds, formatted for the current
            // culture.
            return Loc.Format("Net_Fmt_LegendOk", OkLoad.ToString("0.#", ci))
                 + " · " + Loc.Format("Net_Fmt_LegendCaution", OkLoad.ToString("0.#", ci), RiskLoad.ToString("0.#", ci))
                 + " · " + Loc.Format("Net_Fmt_LegendRisk", RiskLoad.ToString("0.#", ci));
        }

        void ClearResult()
        {
            transactionValue.Text = timeReadValue.Text = pingValue.Text = "-";
            transactionNote.Text = timeReadNote.Text = pingNote.Text = "";
            fitValue.Text = benchTime.Text = "";
            benchStatus.ClearValue(TextBlock.ForegroundProperty);
            // With no result, both the status and the polling table show the not-yet text.
            benchStatus.Text = Loc.Str("Net_Bench_NotYet");
            loadPill.Visibility = Visibility.Collapsed;
            sizeGrid.ItemsSource = null;
            pollGrid.ItemsSource = null;
            pollEmpty.Text = Loc.Str("Net_Bench_NotYet");
            pollEmpty.Visibility = Visibility.Visible;
        }

        void ShowResult(BenchmarkResult r)
        {
            benchTime.Text = Loc.Format("Net_Fmt_BenchTime", r.StartedLocal, r.Seconds);
            benchTime.ToolTip = r.Settings.Controller + " · " + r.Firmware;

            benchStatus.ClearValue(TextBlock.ForegroundProperty);
            // A simulator run gets a note; otherwise the status is cleared, along with any error
            // color or tooltip.
            benchStatus.Text = r.Settings.Simulator ? Loc.Str("Net_Bench_SimulatorNote") : "";
            benchStatus.ToolTip = null;

            SetStat(transactionValue, transactionNote, r.Transaction);
            SetStat(timeReadValue, timeReadNote, r.TimeRead);

            // A null ping means ping was not applicable; an empty one means no replies arrived.
            if (r.Ping == null) { pingValue.Text = Loc.Str("Net_NotApplicable"); pingNote.Text = ""; }
            else if (r.Ping.Count == 0) { pingValue.Text = "-"; pingNote.Text = Loc.Str("Net_PingNoReply"); }
            else
            {
                SetStat(pingValue, pingNote, r.Ping);

                // 잃은 응답이 있으면 보낸 수와 함께 덧붙인다.
                if (r.PingLost > 0) pingNote.Text += " · " + Loc.Format("Net_Fmt_PingLost", r.PingLost, r.PingSent);
            }

            p50Series.Points.Clear();
            p95Series.Points.Clear();
            fitSeries.Points.Clear();

            // kB 축(÷1000)이다.
            foreach (var z in r.Sizes)
            {
                // Each size gets a median point and a 95th-percentile point at its size in kB.
                p50Series.Points.Add(new(z.Bytes / 1000.0, z.Ms.P50));
                p95Series.Points.Add(new(z.Bytes / 1000.0, z.Ms.P95));
            }

            // 모델 직선은 0부터 가장 큰 크기까지 두 점으로 긋는다.
            double maxKb = r.Sizes.Max(z => z.Bytes / 1000.0);
            // The fitted model is fixed ms + ms per kB × size, so it starts at FixedMs when the
            // size is zero.
            fitSeries.Points.Add(new(0, r.Model.FixedMs));
            fitSeries.Points.Add(new(maxKb, r.Model.FixedMs + r.Model.MsPerKb * maxKb));

            fitValue.Text = Loc.Format("Net_Fmt_Fit",
                r.Model.FixedMs, r.Model.MsPerKb, r.Model.TimeReadMs, r.Model.MaxBytesPerSecond(r.Rows) / 1e6, r.Rows);

            var ci = CultureInfo.CurrentCulture;
            // Rows are sorted by size, and the model column evaluates the same fitted line at each
            // size.
            sizeGrid.ItemsSource = r.Sizes.OrderBy(z => z.Bytes).Select(z => new SizeRow
            {
                Size  = string.Format(ci, "{0:N1} kB", z.Bytes / 1000.0),
                P50   = string.Format(ci, "{0:F2}", z.Ms.P50),
                P95   = string.Format(ci, "{0:F2}", z.Ms.P95),
                Max   = string.Format(ci, "{0:F2}", z.Ms.Max),
                Model = string.Format(ci, "{0:F2}", r.Model.FixedMs + r.Model.MsPerKb * z.Bytes / 1000.0),
            }).ToList();

            // The measured load pill and the poll table come from this result; UpdateVerdict then
            // decides whether it matches the current settings.
            ShowMeasuredLoad(r.Current);
            ShowPolls(r);
            UpdateVerdict();
        }

        void ShowPolls(BenchmarkResult r)
        {
            var ci = CultureInfo.CurrentCulture;
            pollGrid.ItemsSource = r.Polls.Select(p =>
            {
                // A row is judged only when the buffer was large enough and timings exist;
                // otherwise it shows buffer-short in the risk color.
                bool ok = !p.BufferShort && p.Ms is { Count: > 0 };
                double load = p.LoadPercent;
                // BarMax / load turns the load back into headroom for classification, so a load of
                // 25 becomes a headroom of 4.
                var brush = LevelBrush(ok ? ThroughputModel.Classify(BarMax / load) : DiagLevel.Risk);
                return new PollRow
                {
                    Interval   = p.IsCurrentInterval ? Loc.Format("Net_Fmt_PollCurrent", p.IntervalMs) : $"{p.IntervalMs} ms",
                    Amount     = Loc.Format("Net_Fmt_PollAmount", p.Columns, p.Bytes / 1000.0),
                    Chunks     = Loc.Format("Net_Fmt_PollChunks", p.ChunkColumns, p.Chunks),
                    P50        = ok ? string.Format(ci, "{0:F2}", p.Ms.P50) : "-",
                    P95        = ok ? string.Format(ci, "{0:F2}", p.Ms.P95) : "-",
                    Max        = ok ? string.Format(ci, "{0:F2}", p.Ms.Max) : "-",
                    Verdict    = ok ? string.Format(ci, "{0:0.0} %", load) : Loc.Str("Net_Poll_BufferShort"),
                    Brush      = brush,
                    BadgeBack  = StatusPalette.Tint(brush, StatusPalette.TintAlpha),
                };
            }).ToList();
            pollEmpty.Visibility = r.Polls.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// 측정 때의 설정으로 낸 부하를 보인다.
        /// </summary>
        void ShowMeasuredLoad(CapacityRow t)
        {
            // A null row hides the pill entirely.
            if (t == null) { loadPill.Visibility = Visibility.Collapsed; return; }

            var ci = CultureInfo.CurrentCulture;
            var brush = LevelBrush(t.Level);
            // 받을 폭이 0이면 넘침이라 NaN이다 — 그때는 "0 %" 대신 버퍼 부족을 보인다.
            double load = Load(t.Headroom);
            loadLabel.Text = Loc.Format("Net_Fmt_MeasuredSetting", t.PeriodMs, t.Rows);
            // A NaN load from zero or negative headroom shows buffer-short instead of a
            // percentage.
            loadValue.Text = double.IsNaN(load) ? Loc.Str("Net_Poll_BufferShort")
                                               : string.Format(ci, "{0:0.0} %", load);
            loadValue.Foreground = brush;
            loadNeed.Text = string.Format(ci, "{0:N0} kB/s", t.RequiredBytesPerSecond / 1000.0);
            loadPill.Background = StatusPalette.Tint(brush, StatusPalette.TintAlpha);
            loadValue.ToolTip = LevelText(t.Level) + " · " + LegendText();

            // The need tooltip shows the achievable rate in millions together with the two time
            // figures of the row.
            loadNeed.ToolTip = Loc.Format("Net_Fmt_CellTip",
                t.AchievableBytesPerSecond / 1e6, t.RingSeconds, t.StallBudgetSeconds);
            loadPill.Visibility = Visibility.Visible;
        }

        static void SetStat(TextBlock value, TextBlock note, TimingStat t)
        {
            // A missing or empty stat shows a dash with no note.
            if (t == null || t.Count == 0) { value.Text = "-"; note.Text = ""; return; }
            value.Text = Loc.Format("Net_Fmt_Ms", t.P50);
            note.Text = Loc.Format("Net_Fmt_StatNote", t.P95, t.Max);
        }
        #endregion

        #region 표현

        static FindingItem Finding(DiagLevel level, string text) =>
            new() { Text = text, LevelText = LevelText(level), Brush = LevelBrush(level) };

        /// <summary>
        /// Every level not listed, including Note, falls back to the Note text and the idle brush.
        /// </summary>
        internal static string LevelText(DiagLevel level) => level switch
        {
            DiagLevel.Ok      => Loc.Str("Net_Level_Ok"),
            DiagLevel.Caution => Loc.Str("Net_Level_Caution"),
            DiagLevel.Risk    => Loc.Str("Net_Level_Risk"),
            _                 => Loc.Str("Net_Level_Note"),
        };

        internal static Brush LevelBrush(DiagLevel level) => level switch
        {
            DiagLevel.Ok      => StatusPalette.OkBrush,
            DiagLevel.Caution => StatusPalette.BusyBrush,
            DiagLevel.Risk    => StatusPalette.ErrorBrush,
            _                 => StatusPalette.IdleBrush,
        };

        /// <summary>
        /// 언어가 바뀌면 화면의 문장을 모두 다시 쓴다.
        /// </summary>
        internal void ApplyLanguage()
        {
            // Adapters are reloaded only when one was loaded before; the task is not awaited, so
            // the rest of the refresh runs first.
            if (_nic != null) _ = LoadNicsAsync(force: true);
            // The last result is re-rendered in the new language, or the empty placeholders are
            // shown again.
            if (_lastResult != null) ShowResult(_lastResult); else ClearResult();
            ClearLive();
            ClearLogger();
            _first = _prev = null;   // 새 표본끼리의 차이부터 다시 그린다.
            SetMeasuring();
            UpdateVerdict();
        }
        #endregion

        /// <summary>
        /// Row types bound by the finding list, adapter combo and size grid; each is filled once
        /// and not changed afterwards.
        /// </summary>
        public sealed class FindingItem { public string Text { get; set; } public string LevelText { get; set; } public Brush Brush { get; set; } }
        public sealed class NicItem     { public int InterfaceIndex { get; set; } public bool IsRoute { get; set; } public string Text { get; set; } }
        public sealed class SizeRow     { public string Size { get; set; } public string P50 { get; set; } public string P95 { get; set; } public string Max { get; set; } public string Model { get; set; } }

        /// <summary>
        /// Rows for the polling grid and the driver setting grid, with brushes chosen when the row
        /// is built.
        /// </summary>
        public sealed class PollRow { public string Interval { get; set; } public string Amount { get; set; } public string Chunks { get; set; } public string P50 { get; set; } public string P95 { get; set; } public string Max { get; set; } public string Verdict { get; set; } public Brush Brush { get; set; } public Brush BadgeBack { get; set; } }
        public sealed class SettingItem { public string DisplayName { get; set; } public string DisplayValue { get; set; } public string Recommended { get; set; } public string Verdict { get; set; } public Brush Brush { get; set; } public Brush BadgeBack { get; set; } public bool ToChange { get; set; } }

        /// <summary>
        /// 차트 시리즈 하나와 그 기록이다.
        /// </summary>
        sealed class Trend
        {
            public readonly Series Series;
            public readonly ChartControl Chart;

            /// <summary>
            /// 보이지 않는 동안 받은 점이 있어 다시 보일 때 다시 그려야 한다.
            /// </summary>
            public bool Stale;
            /// <summary>
            /// Full 600-second history, kept separately from what the series currently shows, so
            /// Rebuild can redraw any range.
            /// </summary>
            public readonly List<KeyValuePair<DateTime, double>> Points = new();

            public Trend(Series series, ChartControl chart) { Series = series; Chart = chart; }
        }

        /// <summary>
        /// One snapshot of the logger's cumulative read counters, with Wall in page-stopwatch
        /// seconds and Ticks in Stopwatch ticks.
        /// </summary>
        struct ReadMark
        {
            public double Wall;
            public long Ticks;
            public long Bytes;
            public long Calls;
        }
    }
}
