/*
 * Lays out up to four time charts in a WPF grid and keeps, per chart, a time window, a title
 * editor and a reused set of signal channels, while one cursor pair and the hover state are
 * mirrored on every created chart. SetLayout creates chart slots on demand and rebuilds the grid.
 * SetRange applies each dataset's duration, period and clock origin. The host then fills each
 * chart with one BeginSeries, AddSeries, EndSeries pass. User input on the charts comes back
 * through the private handlers, which update slot state, copy windows (when linked) or cursors to
 * the other charts, and raise the events the host listens to.
 */
using System.Collections.Generic;
using System.Linq;
using Chart.SciChartBackend;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Editors;
using SWC = System.Windows.Controls;
using SW = System.Windows;
using SWI = System.Windows.Input;
using SWM = System.Windows.Media;

namespace CalviNex.Viewer.Views
{
    /// <summary>
    /// The analysis view's up to four diagram charts. Each chart owns its own time window,
    /// which can be linked across charts; the cursor pair is shared by all charts.
    /// </summary>
    internal sealed class AnalysisCharts : System.IDisposable
    {
        /// <summary>
        /// Sets the size of the slot array and the upper clamp in SetLayout; chart numbers run
        /// 1..MaxCharts.
        /// </summary>
        public const int MaxCharts = 4;

        // Smallest size of a chart cell.
        private const double MinChartHeight = 100;
        private const double MinChartWidth = 200;

        // rows, cols per count, row-major.
        private static readonly int[][] Layouts =
        {
            new[] { 1, 1 }, new[] { 1, 2 }, new[] { 2, 2 }, new[] { 2, 2 },
        };

        /// <summary>
        /// Per-chart state. Number is the 1-based chart number, Start and End mirror the last
        /// window set or observed, and Used counts the channels filled in the current series pass.
        /// </summary>
        private sealed class Slot
        {
            public int Number;
            public SciChartTimeChart Chart;
            public SciChartHover Hover;
            public SciChartCursorPair Cursors;
            public SWC.DockPanel Host;
            public TextEdit Title;
            /// <summary>
            /// Last committed title. Escape restores it, and focus loss compares the editor text
            /// against it to detect a rename.
            /// </summary>
            public string TitleText = "";
            public readonly List<SciChartSignalChannel> Channels = new List<SciChartSignalChannel>();
            public int Used;
            public string YTitle = "";
            /// <summary>
            /// Only End is initialised to 1; Start stays 0, and EnsureSlot replaces End with the
            /// current duration.
            /// </summary>
            public double Start, End = 1;
        }

        private readonly SWC.Grid _host;
        /// <summary>
        /// Indexed by chart number minus one. Entries stay null until EnsureSlot and are kept when
        /// the layout shrinks, so loops over _slots also reach hidden charts while loops to _count
        /// do not.
        /// </summary>
        private readonly Slot[] _slots = new Slot[MaxCharts];

        private int _count;
        /// <summary>
        /// 1-based number of the chart last clicked, wheeled or fitted; it falls back to 1 when the
        /// layout drops below it.
        /// </summary>
        private int _active = 1;
        private bool _linked;
        private bool _cursorsOn, _hoverOn;
        private bool _dark;

        /// <summary>
        /// Defaults keep windows and Decimals valid before the first SetRange; a period of 1e-3
        /// gives 3 decimals.
        /// </summary>
        private double _duration = 1, _periodSeconds = 1e-3;
        /// <summary>
        /// When set, the X axis shows clock time and SetRange can map old positions onto a new
        /// dataset by the difference of origins.
        /// </summary>
        private System.DateTime? _origin;
        private bool _hasData;
        /// <summary>
        /// Largest pointer travel, in WPF position units, between right press and release that
        /// still counts as a click.
        /// </summary>
        private const double ClickDistance = 4;
        private SW.Point _rightPressedAt;
        private Slot _rightPressedSlot;

        /// <summary>
        /// The grid is cleared and refilled by BuildGrid and emptied in Dispose, so it should hold
        /// nothing else.
        /// </summary>
        internal AnalysisCharts(SWC.Grid host)
        {
            _host = host;
        }

        /// <summary>Centers the cursor pair in one chart's current view, keeping their spacing
        /// when it fits, and applies the positions to every chart.</summary>
        internal void CenterCursorsOn(int chart)
        {
            // Throws through SlotOf when that chart has never been created.
            Slot s = SlotOf(chart);
            double v = s.End - s.Start;
            double c = (s.Start + s.End) / 2;
            double oldA = CursorA, oldB = CursorB;
            // Half the current spacing. Example: view 10..20 with cursors at 2 and 5 gives d = 1.5
            // and cursors 13.5 and 16.5. With cursors at 0 and 12, the full spacing 12 exceeds the
            // view width 10, so d becomes 10/6 and the cursors land at about 13.33 and 16.67. The
            // negated test also catches zero spacing.
            double d = System.Math.Abs(oldB - oldA) / 2;
            if (!(d > 0) || d * 2 >= v)
                d = v / 6;
            double a = c - d, b = c + d;
            bool keepOrder = oldA <= oldB; // keep a as the cursor the user saw on the left
            foreach (Slot o in _slots)
                o?.Cursors.Set(keepOrder ? a : b, keepOrder ? b : a);
        }

        /// <summary>Writes a chart title without raising the rename path.</summary>
        internal void SetTitle(int chart, string text)
        {
            Slot s = SlotOf(chart);
            // TitleText changes together with the editor, so a later focus loss finds no
            // difference and raises no TitleEdited.
            s.TitleText = text ?? "";
            s.Title.EditValue = s.TitleText;
        }

        /// <summary>Fired when the user moves the cursor pair.</summary>
        internal event System.EventHandler CursorsChanged;
        /// <summary>
        /// Carries the chart number and trimmed new text. The handler does not update TitleText, so
        /// the committed text changes only through SetTitle.
        /// </summary>
        internal event System.Action<int, string> TitleEdited;
        /// <summary>Fired when a chart's menu asks to center the cursors in that chart.</summary>
        internal event System.Action<int> CursorCenterRequested;

        /// <summary>The current window of one chart.</summary>
        internal double WindowStart(int chart) => SlotOf(chart).Start;
        internal double WindowEnd(int chart) => SlotOf(chart).End;
        /// <summary>Fired when panning or zooming changes visible windows: the charts that changed.</summary>
        internal event System.EventHandler<int[]> WindowChanged;
        /// <summary>Fired when a chart asks to be fitted: the chart's number.</summary>
        internal event System.EventHandler<int> FitRequested;

        internal int Count => _count;
        internal int ActiveChart => _active;
        internal bool IsLinked => _linked;
        /// <summary>
        /// Slot 0 is the reference because every pair is kept at the same positions; before any
        /// chart exists both read 0.
        /// </summary>
        internal double CursorA => _slots[0] == null ? 0 : _slots[0].Cursors.A;
        internal double CursorB => _slots[0] == null ? 0 : _slots[0].Cursors.B;

        /// <summary>Rendered plot width in device pixels.</summary>
        internal int PixelWidth(int chart)
        {
            ChartAxisView v = SlotOf(chart).Chart.AxisView;
            // A width below 1 or NaN, as before layout, falls back to 1000.
            return !(v.PixelWidth >= 1) ? 1000 : (int)System.Math.Ceiling(v.PixelWidth);
        }

        /// <summary>
        /// Chart numbers of the shown charts; a count of 3 gives 1, 2, 3.
        /// </summary>
        internal int[] Shown => Enumerable.Range(1, _count).ToArray();

        /// <summary>Switch the displayed count. Data is re-added from the provider right after,
        /// so newly shown charts need no data here.</summary>
        internal void SetLayout(int count)
        {
            // Clamped into 1..MaxCharts, so 0 becomes 1 and 7 becomes 4.
            count = System.Math.Max(1, System.Math.Min(MaxCharts, count));
            int old = _count;
            double linkStart = 0, linkEnd = _duration;
            // Read before _count changes. When linked, newly shown charts take the active chart's
            // window; otherwise they take the full run.
            if (_linked && old > 0)
            {
                linkStart = _slots[_active - 1].Start;
                linkEnd = _slots[_active - 1].End;
            }
            _count = count;
            for (int i = 0; i < count; i++)
                EnsureSlot(i);
            // Only charts newly shown get a window here, including slots created earlier and then
            // hidden, whose old windows are overwritten; charts already shown keep theirs.
            for (int i = old; i < count; i++)
                SetSlotWindow(_slots[i], linkStart, linkEnd);
            if (_active > count)
                _active = 1;
            BuildGrid(count);
        }

        private void BuildGrid(int count)
        {
            // Count 3 uses the 2 by 2 layout, so lastCols = 3 - 1 * 2 = 1 chart in the bottom row.
            int rows = Layouts[count - 1][0], cols = Layouts[count - 1][1];
            // Cells in the last row.
            int lastCols = count - (rows - 1) * cols;

            _host.Children.Clear();
            _host.RowDefinitions.Clear();
            _host.ColumnDefinitions.Clear();

            // Chart rows sit at even grid indexes with Auto rows for splitters between them, so
            // two chart rows need three row definitions; columns below follow the same scheme.
            for (int r = 0; r < rows; r++)
            {
                if (r > 0)
                    _host.RowDefinitions.Add(new SWC.RowDefinition { Height = SW.GridLength.Auto });
                _host.RowDefinitions.Add(new SWC.RowDefinition
                {
                    Height = new SW.GridLength(1, SW.GridUnitType.Star), MinHeight = MinChartHeight,
                });
            }
            for (int c = 0; c < cols; c++)
            {
                if (c > 0)
                    _host.ColumnDefinitions.Add(new SWC.ColumnDefinition { Width = SW.GridLength.Auto });
                _host.ColumnDefinitions.Add(new SWC.ColumnDefinition
                {
                    Width = new SW.GridLength(1, SW.GridUnitType.Star), MinWidth = MinChartWidth,
                });
            }

            for (int i = 0; i < count; i++)
            {
                Slot s = _slots[i];
                // Example: i = 2 with 2 columns gives ri = 1, ci = 0, which is grid row 2, column
                // 0.
                int ri = i / cols, ci = i % cols;
                SWC.Grid.SetRow(s.Host, ri * 2);
                SWC.Grid.SetColumn(s.Host, ci * 2);
                // The last chart spans the rest of its row, splitter columns included. With count
                // 3, chart 3 at ci = 0 spans (2 - 1 - 0) * 2 + 1 = 3 columns. With count 2, chart
                // 2 at ci = 1 spans 1.
                SWC.Grid.SetColumnSpan(s.Host, i == count - 1 ? (cols - 1 - ci) * 2 + 1 : 1);
                _host.Children.Add(s.Host);
            }

            // Splitters between rows, then between columns where both sides hold a chart.
            for (int r = 1; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    var gs = new SWC.GridSplitter
                    {
                        Style = (SW.Style)SW.Application.Current.FindResource("ChartSplitNS"),
                    };
                    SWC.Grid.SetRow(gs, r * 2 - 1);
                    SWC.Grid.SetColumn(gs, c * 2);
                    _host.Children.Add(gs);
                }
            for (int c = 1; c < cols; c++)
                for (int r = 0; r < rows; r++)
                    if (!(r == rows - 1 && c > lastCols - 1))
                    {
                        var gs = new SWC.GridSplitter
                        {
                            Style = (SW.Style)SW.Application.Current.FindResource("ChartSplitWE"),
                        };
                        SWC.Grid.SetRow(gs, r * 2);
                        SWC.Grid.SetColumn(gs, c * 2 - 1);
                        _host.Children.Add(gs);
                    }
        }

        /// <summary>New dataset: the full run becomes every shown chart's window, unless
        /// <paramref name="keepView"/> carries the current windows and cursors over by clock time.</summary>
        internal void SetRange(double durationSeconds, double periodSeconds, bool hasData, System.DateTime? originLocal, bool keepView)
        {
            // Seconds to add to old positions to express them on the new dataset's time axis.
            // Example: old origin 5 s later than the new one gives shift 5, so a window 2..4
            // becomes 7..9. NaN means no carry-over; it propagates into every sum below and makes
            // the range tests fail.
            double shift = !keepView || !_hasData || _origin == null || originLocal == null
                ? double.NaN
                : (_origin.Value - originLocal.Value).TotalSeconds;
            // Taken before the new origin and windows are applied, while the cursors still hold
            // the old dataset's positions.
            double cursorA = CursorA + shift, cursorB = CursorB + shift;
            _duration = durationSeconds > 0 ? durationSeconds : 1;
            _periodSeconds = periodSeconds > 0 ? periodSeconds : 1e-3;
            _hasData = hasData;
            _origin = originLocal;
            // Computed after _periodSeconds is replaced, so labels follow the new sample period.
            int decimals = Decimals;
            foreach (Slot s in _slots)
            {
                if (s == null) continue;
                ApplyClock(s, decimals);
                s.Cursors.LabelDecimals = decimals;
                s.Hover.TimeDecimals = decimals;
                double start = s.Start + shift, end = s.End + shift;
                // A shifted window is kept if it overlaps 0.._duration at all, even partly and
                // unclipped; a window wholly outside, or no shift, falls back to the full run.
                if (double.IsNaN(shift) || !(end > 0) || !(start < _duration))
                    SetSlotWindow(s, 0, _duration);
                else
                    SetSlotWindow(s, start, end);
                s.Cursors.SetBounds(0, _duration);
            }
            // Cursors carry over only when both land inside the new run; otherwise they are placed
            // at the thirds of the active window.
            if (!double.IsNaN(shift) && cursorA >= 0 && cursorA <= _duration && cursorB >= 0 && cursorB <= _duration)
            {
                foreach (Slot s in _slots)
                    s?.Cursors.Set(cursorA, cursorB);
                return;
            }
            CenterCursors();
        }

        /// <summary>Sets one chart's window; ignored unless the end lies past the start.</summary>
        internal void SetWindow(int chart, double start, double end)
        {
            // The negated comparison also rejects NaN bounds.
            if (!(end > start))
                return;
            SetSlotWindow(SlotOf(chart), start, end);
        }

        /// <summary>
        /// Applies to shown charts only; hidden slots keep their windows.
        /// </summary>
        internal void SetAllWindows(double start, double end)
        {
            if (!(end > start))
                return;
            for (int i = 0; i < _count; i++)
                SetSlotWindow(_slots[i], start, end);
        }

        internal void SetLinked(bool on)
        {
            if (_linked == on)
                return;
            _linked = on;
            // Linking snaps every shown chart to the active chart's window, and only when data is
            // loaded; unlinking changes no window. Exact comparison suffices because linked
            // windows are copied values.
            if (on && _hasData)
            {
                Slot s = _slots[_active - 1];
                var moved = new List<int>();
                for (int i = 0; i < _count; i++)
                {
                    Slot o = _slots[i];
                    if (o.Start != s.Start || o.End != s.End)
                    {
                        SetSlotWindow(o, s.Start, s.End);
                        moved.Add(i + 1);
                    }
                }
                if (moved.Count > 0) RaiseWindowChanged(moved.ToArray());
            }
        }

        /// <summary>
        /// Starts a pass that AddSeries fills in order and EndSeries closes. Unlike AddSeries, this
        /// throws through SlotOf for a chart that was never created.
        /// </summary>
        internal void BeginSeries(int chart) => SlotOf(chart).Used = 0;

        /// <summary>Adds one line into the chart's next channel, reusing channels from the last
        /// pass. <paramref name="step"/> is the sample pitch of this series.</summary>
        internal void AddSeries(int chart, string label, SWM.Color color, int lineSize, bool right, double[] values, int count, double step, double start)
        {
            if (chart < 1 || chart > _count) return;
            Slot s = _slots[chart - 1];
            var style = new ChartLineStyle(color, lineSize, false);
            // A channel is created only when the pass needs more than exist. Channels are never
            // removed, so the list holds the largest count any pass has used.
            if (s.Used == s.Channels.Count)
                s.Channels.Add(s.Chart.AddSignal(style));
            SciChartSignalChannel c = s.Channels[s.Used++];
            c.SetStyle(style);
            c.Label = label;
            c.UseRightAxis = right;
            c.IsVisible = true;
            // A step of zero or less falls back to 1.
            c.SetSamples(values, count, step > 0 ? step : 1, start);
        }

        internal void EndSeries(int chart)
        {
            Slot s = SlotOf(chart);
            // Leftover channels are emptied rather than removed so the next pass can reuse them.
            for (int i = s.Used; i < s.Channels.Count; i++)
                s.Channels[i].SetSamples(null, 0, 1, 0);
            s.Chart.ClearUnusedRightAxis();
            s.Chart.Redraw();
        }

        internal void SetYAxisTitle(int chart, string title)
        {
            if (chart < 1 || chart > _count) return;
            Slot s = _slots[chart - 1];
            // Stored so ApplyClock can reapply it whenever the X title changes with the clock
            // origin.
            s.YTitle = title ?? "";
            s.Chart.SetAxisTitles(XTitle, s.YTitle);
        }

        internal void FitY(int chart, double leftMin, double leftMax, double rightMin, double rightMax,
                         bool left = true, bool right = true)
        {
            if (chart < 1 || chart > _count) return;
            Slot s = _slots[chart - 1];
            // Setting the left limits also resends the chart's stored window as X limits. A NaN
            // left range becomes -1..1 through Pad, while a NaN right range leaves that axis
            // alone.
            if (left)
            {
                Pad(leftMin, leftMax, out double low, out double high);
                s.Chart.SetLimits(s.Start, s.End, low, high);
            }
            // An axis no series uses stays on its previous limits.
            if (right && !double.IsNaN(rightMin) && !double.IsNaN(rightMax))
            {
                Pad(rightMin, rightMax, out double low, out double high);
                s.Chart.SetRightAxisLimits(low, high);
            }
        }

        internal void SetCursorsVisible(bool on)
        {
            // Stored so charts created later by EnsureSlot start with the same visibility;
            // SetHover does the same for hover.
            _cursorsOn = on;
            foreach (Slot s in _slots)
                if (s != null) s.Cursors.IsVisible = on;
        }

        internal void SetHover(bool on)
        {
            _hoverOn = on;
            foreach (Slot s in _slots)
                if (s != null) s.Hover.IsEnabled = on;
        }

        internal void CenterCursors()
        {
            // Falls back to the full run when the active chart is not shown. Example: window 0..9
            // puts the cursors at 3 and 6.
            Slot active = _active <= _count ? _slots[_active - 1] : null;
            double start = active?.Start ?? 0, end = active?.End ?? _duration;
            double span = end - start;
            double a = start + span / 3, b = start + span * 2 / 3;
            foreach (Slot s in _slots)
                s?.Cursors.Set(a, b);
        }

        internal void ApplyTheme(bool dark)
        {
            // Kept so charts created later get the same theme.
            _dark = dark;
            ChartTheme theme = ThemeOf(dark);
            foreach (Slot s in _slots)
            {
                if (s == null) continue;
                s.Chart.ApplyTheme(theme);
                s.Chart.Redraw();
            }
        }

        public void Dispose()
        {
            // Events are dropped first so teardown reaches no host handler, and with _hasData
            // false OnChartViewChanged returns at once. The slot array itself is not cleared.
            WindowChanged = null;
            FitRequested = null;
            CursorsChanged = null;
            TitleEdited = null;
            CursorCenterRequested = null;
            _hasData = false;
            _host.Children.Clear();
            foreach (Slot s in _slots)
            {
                if (s == null) continue;
                s.Chart.ViewChanged -= OnChartViewChanged;
                s.Chart.FitRequested -= OnChartFitRequested;
                s.Cursors.Changed -= OnCursorChanged;
                s.Host.PreviewMouseDown -= OnChartPressed;
                s.Host.PreviewMouseWheel -= OnChartPressed;
                s.Host.PreviewMouseRightButtonDown -= OnChartRightDown;
                s.Host.PreviewMouseRightButtonUp -= OnChartRightUp;
                s.Title.PreviewKeyDown -= OnTitleKeyDown;
                s.Title.IsKeyboardFocusWithinChanged -= OnTitleFocusWithinChanged;
                s.Host.Children.Clear();
                s.Chart.Dispose();
            }
        }

        private string XTitle => _origin == null
            ? "Time (s)"
            : "Time";

        /// <summary>
        /// ceil(-log10(period)) clamped to 1..6. Examples: 1e-3 gives 3, 0.004 gives ceil(2.4) = 3,
        /// 1 s gives 0 and is raised to 1, and 1e-8 gives 8 and is cut to 6.
        /// </summary>
        private int Decimals => System.Math.Max(1, System.Math.Min(6, (int)System.Math.Ceiling(-System.Math.Log10(_periodSeconds))));

        private Slot SlotOf(int chart)
        {
            // Accepts any created chart, including one hidden by a smaller layout.
            if (chart < 1 || chart > MaxCharts || _slots[chart - 1] == null)
                throw new System.ArgumentOutOfRangeException(nameof(chart));
            return _slots[chart - 1];
        }

        private void ApplyClock(Slot slot, int decimals)
        {
            slot.Chart.SetClockOrigin(_origin, decimals);
            slot.Chart.SetAxisTitles(XTitle, slot.YTitle);
        }

        /// <summary>
        /// Cursor bounds and positions, and the initial window, are set before the Changed and
        /// ViewChanged handlers are attached, so setup steps do not go through them.
        /// </summary>
        private void EnsureSlot(int index)
        {
            if (_slots[index] != null)
                return;
            SciChartTimeChart chart = SciChartCharts.CreateTimeChart();
            chart.SetAxisTitles(XTitle, "");
            chart.ShowLegend(false);
            chart.FitOnDoubleClick = true;
            chart.FitRequested += OnChartFitRequested;
            var title = new TextEdit
            {
                ShowBorder = false, Background = SWM.Brushes.Transparent,
                FontSize = 14, FontWeight = SW.FontWeights.SemiBold,
                MaxLength = 40, Margin = new SW.Thickness(4, 0, 4, 0),
            };
            title.PreviewKeyDown += OnTitleKeyDown;
            title.IsKeyboardFocusWithinChanged += OnTitleFocusWithinChanged;
            SWC.DockPanel.SetDock(title, SWC.Dock.Top);
            var host = new SWC.DockPanel { Margin = new SW.Thickness(1) };
            host.Children.Add(title);
            host.Children.Add(chart.Element);
            host.PreviewMouseDown += OnChartPressed;
            host.PreviewMouseWheel += OnChartPressed;
            host.PreviewMouseRightButtonDown += OnChartRightDown;
            host.PreviewMouseRightButtonUp += OnChartRightUp;
            var slot = new Slot
            {
                Number = index + 1, Chart = chart, Hover = chart.AddHover(),
                Cursors = chart.AddCursorPair(), Host = host, Title = title,
                End = _duration,
            };
            int decimals = Decimals;
            ApplyClock(slot, decimals);
            slot.Hover.TimeDecimals = decimals;
            slot.Hover.ValueDecimals = 4;
            slot.Hover.IsEnabled = _hoverOn;
            slot.Cursors.LabelDecimals = decimals;
            slot.Cursors.SetBounds(0, _duration);
            // New charts inherit the shared positions of the ones already shown.
            if (_slots[0] != null)
                slot.Cursors.Set(_slots[0].Cursors.A, _slots[0].Cursors.B);
            else
                slot.Cursors.Set(_duration / 3, _duration * 2 / 3);
            slot.Cursors.IsVisible = _cursorsOn;
            slot.Cursors.Changed += OnCursorChanged;
            // Stored before the theme and window are applied so lookups by chart can find it.
            _slots[index] = slot;
            chart.ApplyTheme(ThemeOf(_dark));
            SetSlotWindow(slot, 0, _duration);
            chart.ViewChanged += OnChartViewChanged;
        }

        private static void SetSlotWindow(Slot slot, double start, double end)
        {
            // Callers pass end > start, except SetRange, which can pass a window only partly
            // inside the run. The chart receives start and length.
            slot.Start = start;
            slot.End = end;
            slot.Chart.SetTimeWindow(start, end - start);
        }

        private Slot SlotOfChart(object chart)
        {
            // Searches shown charts only, so events from hidden charts find no slot and are
            // ignored.
            for (int i = 0; i < _count; i++)
                if (ReferenceEquals(_slots[i].Chart, chart)) return _slots[i];
            return null;
        }

        private Slot SlotOfHost(object host)
        {
            for (int i = 0; i < _count; i++)
                if (ReferenceEquals(_slots[i].Host, host)) return _slots[i];
            return null;
        }

        /// <summary>
        /// Attached to preview mouse-down and wheel, so the chart becomes active before the chart's
        /// own handling of the gesture.
        /// </summary>
        private void OnChartPressed(object sender, SWI.InputEventArgs e)
        {
            Slot s = SlotOfHost(sender);
            if (s != null)
                _active = s.Number;
        }

        private Slot SlotOfTitle(object title)
        {
            // Searches every created slot, shown or hidden.
            foreach (Slot s in _slots)
                if (s != null && ReferenceEquals(s.Title, title))
                    return s;
            return null;
        }

        // Enter/Escape end an edit by handing the chart back to the keyboard, so the
        // wheel zooms again and a commit never comes later than the click away.
        private void OnTitleKeyDown(object sender, SWI.KeyEventArgs e)
        {
            Slot s = SlotOfTitle(sender);
            if (s == null)
                return;
            // Escape restores the committed text before focus is cleared, so the focus-loss
            // handler sees no change. Return leaves the edited text for it to commit.
            if (e.Key == SWI.Key.Escape)
                s.Title.EditValue = s.TitleText;
            if (e.Key != SWI.Key.Return && e.Key != SWI.Key.Escape)
                return;
            e.Handled = true;
            SWI.Keyboard.ClearFocus();
        }

        private void OnTitleFocusWithinChanged(object sender, SW.DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue) return; // engaged, not ended
            Slot s = SlotOfTitle(sender);
            if (s == null)
                return;
            // A null editor value becomes empty, so an empty title can be reported.
            string now = (System.Convert.ToString(s.Title.EditValue) ?? "").Trim();
            if (now == s.TitleText) return;
            TitleEdited?.Invoke(s.Number, now);
        }

        private void OnChartRightDown(object sender, SWI.MouseButtonEventArgs e)
        {
            Slot s = SlotOfHost(sender);
            // Only a gesture opened on the plot counts, and only for the matching up event.
            _rightPressedSlot = s != null && s.Chart.Element.IsMouseOver ? s : null;
            if (_rightPressedSlot != null)
                _rightPressedAt = e.GetPosition(s.Host);
        }

        /// <summary>Right-release without movement opens the chart menu at the pointer.</summary>
        private void OnChartRightUp(object sender, SWI.MouseButtonEventArgs e)
        {
            Slot pressed = _rightPressedSlot;
            // Cleared at once so each press is used by at most one release.
            _rightPressedSlot = null;
            if (pressed == null || !ReferenceEquals(pressed, SlotOfHost(sender)))
                return;

            SW.Point p = e.GetPosition(pressed.Host);
            // Example: press at (10,10) and release at (13,13) is about 4.24 apart, more than 4,
            // so no menu opens.
            double dx = p.X - _rightPressedAt.X, dy = p.Y - _rightPressedAt.Y;
            if (System.Math.Sqrt(dx * dx + dy * dy) > ClickDistance)
                return; // a pan gesture, not a click
            _active = pressed.Number;

            var fit = new BarButtonItem { Content = Loc.Str("View_Fit") };
            // Goes through the same path as a chart's own fit request.
            fit.ItemClick += (s, a) => OnChartFitRequested(pressed.Chart, System.EventArgs.Empty);
            var center = new BarButtonItem { Content = Loc.Str("View_CursorCenter"), IsEnabled = _hasData };
            center.ItemClick += (s, a) => CursorCenterRequested?.Invoke(pressed.Number);
            // Both entries are disabled while no data is loaded.
            fit.IsEnabled = _hasData;

            // Open the pop-up at the pointer's place on the plot.
            SW.Point xy = e.GetPosition(pressed.Chart.Element);
            var menu = new PopupMenu
            {
                Placement = SWC.Primitives.PlacementMode.Relative,
                HorizontalOffset = xy.X, VerticalOffset = xy.Y,
                Items = { fit, center },
            };
            // Show once the current input pass is done.
            pressed.Host.Dispatcher.BeginInvoke((System.Action)(() => menu.ShowPopup(pressed.Chart.Element)));
        }

        // A fit asked for by a chart or its menu: make that chart active and let the host fit it.
        private void OnChartFitRequested(object sender, System.EventArgs e)
        {
            // Requests from hidden charts find no slot and are dropped.
            Slot s = SlotOfChart(sender);
            if (s == null) return;
            _active = s.Number;
            FitRequested?.Invoke(this, s.Number);
        }

        // A pan or zoom on one chart: record its window and, when linked, carry it to
        // the other charts; only actual changes are reported.
        private void OnChartViewChanged(object sender, System.EventArgs e)
        {
            // Window changes before any data are ignored.
            if (!_hasData) return;
            Slot slot = SlotOfChart(sender);
            if (slot == null) return;
            ChartAxisView view = slot.Chart.AxisView;
            if (!view.IsUsable) return;
            // Tolerance relative to the stored width; a window of 0..10 gives 1e-8. A view that
            // matches the stored window within it, such as one this class set itself, is not
            // reported.
            double eps = (slot.End - slot.Start) * 1e-9;
            if (System.Math.Abs(view.XMin - slot.Start) <= eps && System.Math.Abs(view.XMax - slot.End) <= eps)
                return;
            slot.Start = view.XMin;
            slot.End = view.XMax;
            if (!_linked)
            {
                RaiseWindowChanged(new[] { slot.Number });
                return;
            }
            // Every other shown chart copies the window, and all shown charts are reported,
            // including the one that moved.
            for (int i = 0; i < _count; i++)
                if (!ReferenceEquals(_slots[i], slot))
                    SetSlotWindow(_slots[i], slot.Start, slot.End);
            RaiseWindowChanged(Shown);
        }

        private void RaiseWindowChanged(int[] charts) => WindowChanged?.Invoke(this, charts);

        // A cursor drag or keyboard move propagates to the other diagrams.
        private void OnCursorChanged(object sender, System.EventArgs e)
        {
            SciChartCursorPair moved = (SciChartCursorPair)sender;
            // Copies the positions to every other created chart, hidden ones included, so a chart
            // shown later matches.
            foreach (Slot s in _slots)
                if (s != null && !ReferenceEquals(s.Cursors, moved))
                    s.Cursors.Set(moved.A, moved.B);
            CursorsChanged?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>Pads a range by 5 % on each side; a missing range becomes -1..1.</summary>
        private static void Pad(double min, double max, out double low, out double high)
        {
            if (double.IsNaN(min) || double.IsNaN(max))
            {
                low = -1; high = 1;
                return;
            }
            double span = max - min;
            // Example: 0..10 pads to -0.5..10.5. A flat range of 5..5 gets span max(5, 1) * 0.1 =
            // 0.5, giving 4.975..5.025; 0..0 gives -0.005..0.005.
            if (span <= 0)
                span = System.Math.Max(System.Math.Abs(max), 1.0) * 0.1;
            low = min - span * 0.05;
            high = max + span * 0.05;
        }

        // Dark and light chart colors with a red accent.
        internal static ChartTheme ThemeOf(bool dark) => dark
            ? new ChartTheme
            {
                Figure = SWM.Color.FromRgb(0x1e, 0x1e, 0x1e),
                DataArea = SWM.Color.FromRgb(0x1e, 0x1e, 0x1e),
                Axis = SWM.Color.FromRgb(0xaa, 0xaa, 0xaa),
                Grid = SWM.Color.FromRgb(0x33, 0x33, 0x38),
                MinorGrid = SWM.Color.FromRgb(0x2a, 0x2a, 0x2e),
                Line = SWM.Color.FromRgb(0xdc, 0xdc, 0xdc),
                Accent = SWM.Color.FromRgb(0xff, 0x44, 0x44),
                Guide = SWM.Color.FromRgb(0x4a, 0x4a, 0x50),
                Highlight = SWM.Color.FromRgb(0xff, 0x44, 0x44),
            }
            : new ChartTheme
            {
                Figure = SWM.Color.FromRgb(0xff, 0xff, 0xff),
                DataArea = SWM.Color.FromRgb(0xff, 0xff, 0xff),
                Axis = SWM.Color.FromRgb(0x44, 0x44, 0x44),
                Grid = SWM.Color.FromRgb(0xdd, 0xdd, 0xdd),
                MinorGrid = SWM.Color.FromRgb(0xee, 0xee, 0xee),
                Line = SWM.Color.FromRgb(0x20, 0x20, 0x20),
                Accent = SWM.Color.FromRgb(0xff, 0x44, 0x44),
                Guide = SWM.Color.FromRgb(0xbb, 0xbb, 0xbb),
                Highlight = SWM.Color.FromRgb(0xff, 0x44, 0x44),
            };
    }
}
