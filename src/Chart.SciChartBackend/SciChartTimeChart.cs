/*
 * Builds a time-domain chart on the base surface. The constructor adds a hidden right Y axis;
 * after that the chart hands out signal channels and span markers, plus single, lazily created
 * instances of the cursor pair, marker line and hover readout. Channels are kept in one list,
 * which the hover readout also receives and which OnViewChanged walks to refresh or hide each
 * channel's density markers. OnRedrawing calls OnViewChanged, so ViewChanged subscribers and the
 * density-marker update also run on every redraw. Level lines are annotations owned here, and each
 * SetLevels call replaces all of them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SciChart.Charting;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Numerics.CoordinateCalculators;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Events;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Model;
using Point = System.Windows.Point;

namespace Chart.SciChartBackend
{
    /// <summary>
    /// View-side wrapper around the time-domain surface: signal channels (with optional second axis),
    /// cursor pair, density markers and level lines.
    /// </summary>
    public sealed class SciChartTimeChart : SciChartSurfaceBase
    {
        /// <summary>
        /// Identifier of the secondary Y axis; TryYPixel compares against it to choose which axis
        /// converts a value.
        /// </summary>
        internal const string RightAxisId = "RightAxis";
        /// <summary>
        /// Pixel values passed unchanged to every channel's UpdateDensityMarkers in OnViewChanged.
        /// </summary>
        private const double MarkerMinPixels = 8;
        private const double MarkerSize = 4;

        /// <summary>
        /// Secondary Y axis, created hidden; only SetRightAxisLimits shows it and only
        /// ClearUnusedRightAxis hides it again.
        /// </summary>
        private readonly NumericAxis _rightAxis;
        /// <summary>
        /// This same list instance is given to the hover readout, so channels added after AddHover
        /// are still seen by it.
        /// </summary>
        private readonly List<SciChartSignalChannel> _channels = new List<SciChartSignalChannel>();
        /// <summary>
        /// Annotations added by the last SetLevels call, kept so the next call removes exactly
        /// these from the surface.
        /// </summary>
        private readonly List<HorizontalLineAnnotation> _levels = new List<HorizontalLineAnnotation>();
        private readonly List<SciChartSpan> _spans = new List<SciChartSpan>();
        /// <summary>
        /// Null until AddCursorPair is called; Cursors returns null before then and OnThemeApplied
        /// checks for it.
        /// </summary>
        private SciChartCursorPair _cursors;
        /// <summary>
        /// Assigned only when CreateLeadingModifiers is enumerated; IsPressCaptured tolerates null
        /// for both modifiers.
        /// </summary>
        private SciChartCursorModifier _cursorModifier;
        private SciChartAxisScaleModifier _axisModifier;
        private SciChartMarkerLine _marker;
        private SciChartHover _hover;

        /// <summary>When false, density markers are hidden and not updated.</summary>
        public bool DensityMarkers { get; set; } = true;

        /// <summary>
        /// Raised at the start of OnViewChanged, before density markers are touched, so it also
        /// fires on every redraw.
        /// </summary>
        public event EventHandler ViewChanged;

        internal SciChartTimeChart()
        {
            _rightAxis = NewAxis();
            _rightAxis.Id = RightAxisId;
            _rightAxis.AxisAlignment = AxisAlignment.Right;
            _rightAxis.Visibility = Visibility.Hidden;
            // Grid lines and bands are turned off so the right axis adds no grid of its own to the
            // plot.
            HideGrid(_rightAxis);
            Surface.YAxes.Add(_rightAxis);
            ApplyModifiers();
        }

        /// <summary>Adds a line series channel.</summary>
        public SciChartSignalChannel AddSignal(ChartLineStyle style)
        {
            // The series joins the surface first and is then wrapped by a channel that holds a
            // back-reference to this chart.
            var series = new FastLineRenderableSeries();
            Surface.RenderableSeries.Add(series);
            var channel = new SciChartSignalChannel(this, series, style);
            _channels.Add(channel);
            return channel;
        }

        /// <summary>Returns (creating on first call) the T1/T2 cursor pair.</summary>
        public SciChartCursorPair AddCursorPair()
        {
            // Lazy single instance: every later call returns the same pair, so callers share one
            // T1/T2 pair.
            if (_cursors == null)
            {
                _cursors = new SciChartCursorPair(this);
            }
            return _cursors;
        }

        /// <summary>Returns (creating on first call) the single marker line.</summary>
        public SciChartMarkerLine AddMarkerLine(Color color)
        {
            if (_marker == null)
            {
                _marker = new SciChartMarkerLine(this, color);
            }
            return _marker;
        }

        /// <summary>Returns (creating on first call) the hover readout.</summary>
        public SciChartHover AddHover()
        {
            if (_hover == null)
            {
                // Receives the live channel list rather than a snapshot.
                _hover = new SciChartHover(this, _channels);
            }
            return _hover;
        }

        /// <summary>Adds a span marker.</summary>
        public SciChartSpan AddSpan(Color color)
        {
            // Unlike the cursors and marker, each call creates a separate span; all of them stay
            // reachable through Spans.
            var span = new SciChartSpan(this, color);
            _spans.Add(span);
            return span;
        }

        /// <summary>Visible range of the right axis; also shows the axis.</summary>
        public void SetRightAxisLimits(double min, double max)
        {
            // Written as !(max > min) so NaN bounds are rejected along with equal or inverted
            // ones, e.g. (5, 5) is ignored and neither range nor visibility changes.
            if (!(max > min))
            {
                return;
            }
            _rightAxis.VisibleRange = new DoubleRange(min, max);
            _rightAxis.Visibility = Visibility.Visible;
        }

        /// <summary>Hide the right axis once no channel uses it anymore.</summary>
        public void ClearUnusedRightAxis()
        {
            // Null entries are skipped; any one channel still on the right axis keeps it visible.
            // Hiding leaves its VisibleRange as it was.
            for (int i = 0; i < _channels.Count; i++)
            {
                if (_channels[i] != null && _channels[i].IsUsingRightAxis)
                {
                    return;
                }
            }
            _rightAxis.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Replaces all level lines: the old annotations are removed first, so repeated calls never
        /// stack lines.
        /// </summary>
        public void SetLevels(IReadOnlyList<ChartLevel> levels)
        {
            for (int i = 0; i < _levels.Count; i++)
            {
                Surface.Annotations.Remove(_levels[i]);
            }
            _levels.Clear();

            // A null list just clears every level.
            if (levels == null)
            {
                return;
            }
            for (int i = 0; i < levels.Count; i++)
            {
                ChartLevel level = levels[i];
                // Invalid entries are skipped silently: null level, missing style, or a NaN or
                // infinite value.
                if (level == null || level.Style == null || double.IsNaN(level.Value) || double.IsInfinity(level.Value))
                {
                    continue;
                }
                // Each line is bound to the left axis and cannot be edited or hit-tested; dashed
                // styles use a 4-on, 4-off pattern.
                var annotation = new HorizontalLineAnnotation
                {
                    Y1 = level.Value,
                    YAxisId = LeftAxisId,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    IsEditable = false,
                    IsHitTestVisible = false,
                    Stroke = Frozen(level.Style.Color),
                    StrokeThickness = level.Style.Width,
                    StrokeDashArray = level.Style.Dashed ? new DoubleCollection { 4, 4 } : null
                };
                _levels.Add(annotation);
                Surface.Annotations.Add(annotation);
            }
        }

        /// <summary>Keeps the time axis at a constant <paramref name="lengthSeconds"/> span.</summary>
        public void SetTimeWindow(double startSeconds, double lengthSeconds)
        {
            // Zero or negative lengths are ignored; the start is not checked, e.g. (10, 5) gives a
            // visible range of 10 to 15.
            if (lengthSeconds <= 0)
            {
                return;
            }
            XAxis.VisibleRange = new DoubleRange(startSeconds, startSeconds + lengthSeconds);
        }

        internal SciChartCursorPair Cursors
        {
            get { return _cursors; }
        }

        internal IList<SciChartSpan> Spans
        {
            get { return _spans; }
        }

        internal SciChartMarkerLine Marker
        {
            get { return _marker; }
        }

        internal string LeftAxisId
        {
            get { return YAxis.Id; }
        }

        /// <summary>
        /// Any id other than RightAxisId, including null, maps to the left axis. Returns false with
        /// pixel 0 when the axis has no coordinate calculator yet, and false when the conversion
        /// gives NaN.
        /// </summary>
        internal bool TryYPixel(string axisId, double value, out double pixel)
        {
            pixel = 0;
            ICoordinateCalculator<double> calculator = (axisId == RightAxisId ? _rightAxis : YAxis).GetCurrentCoordinateCalculator();
            if (calculator == null)
            {
                return false;
            }
            pixel = calculator.GetCoordinate(value);
            return !double.IsNaN(pixel);
        }

        /// <summary>
        /// An iterator, so both modifier fields stay null until the base class enumerates this
        /// sequence.
        /// </summary>
        protected override IEnumerable<ChartModifierBase> CreateLeadingModifiers()
        {
            _cursorModifier = new SciChartCursorModifier(this);
            yield return _cursorModifier;
            _axisModifier = new SciChartAxisScaleModifier();
            yield return _axisModifier;
        }

        /// <summary>
        /// True while a cursor drag or an axis pan is in progress.
        /// </summary>
        internal override bool IsPressCaptured
        {
            get { return (_cursorModifier != null && _cursorModifier.IsDragging) || (_axisModifier != null && _axisModifier.IsAxisPanning); }
        }

        protected override void OnThemeApplied(ChartTheme theme)
        {
            ApplyAxisTheme(_rightAxis, theme);
            // Runs after ApplyAxisTheme so the right axis ends up with no grid lines or bands,
            // whatever the theme set.
            HideGrid(_rightAxis);
            if (_cursors != null)
            {
                _cursors.ApplyTheme(theme);
            }
        }

        private static void HideGrid(AxisBase axis)
        {
            axis.DrawMajorGridLines = false;
            axis.DrawMinorGridLines = false;
            axis.DrawMajorBands = false;
        }

        protected override void OnViewChanged()
        {
            EventHandler handler = ViewChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }

            // With density markers off, every channel's markers are hidden on each view change and
            // no update runs.
            if (!DensityMarkers)
            {
                for (int i = 0; i < _channels.Count; i++)
                {
                    _channels[i].HideDensityMarkers();
                }
                return;
            }
            // The channels get the X axis' visible min, max and pixel size; nothing is updated
            // while the calculator is missing or its size is zero or NaN.
            ICoordinateCalculator<double> calculator = XAxis.GetCurrentCoordinateCalculator();
            if (calculator == null || !(calculator.Size > 0))
            {
                return;
            }
            for (int i = 0; i < _channels.Count; i++)
            {
                _channels[i].UpdateDensityMarkers(calculator.VisibleMin, calculator.VisibleMax, calculator.Size, MarkerMinPixels, MarkerSize);
            }
        }

        /// <summary>
        /// Routes each redraw through the view-change path so markers follow the current X range.
        /// </summary>
        protected override void OnRedrawing()
        {
            OnViewChanged();
        }

        protected override void OnDisposing()
        {
            // Only the hover readout needs an explicit detach here.
            if (_hover != null)
            {
                _hover.Detach();
            }
        }
    }
}
