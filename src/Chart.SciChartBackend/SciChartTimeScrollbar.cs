/*
 * Hidden surface whose only shown part is a scrollbar, set as the bottom element and bound to a
 * collapsed span axis. A transparent two-point series on that axis has its X data spanning [_min,
 * _max]. SetBounds sets that extent and Set places the thumb; both clamp into the bounds. Set
 * records the values it wrote, and OnSelectedRangeChanged compares against them to swallow the
 * resulting echo, so only other range changes raise Changed. Start and End read the span axis
 * range back.
 */
using System;
using SciChart.Charting;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Events;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Model;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SciChart.Charting.ChartModifiers;

namespace Chart.SciChartBackend
{
    /// <summary>
    /// Collapsed SciChartSurface carrying a SciChartScrollbar bound to a span axis, driven from code
    /// over an absolute range. Changed fires only on user drags.
    /// </summary>
    public sealed class SciChartTimeScrollbar : SciChartSurfaceBase
    {
        /// <summary>
        /// Id shared by the span axis and the extent series so both sit on the same X axis.
        /// </summary>
        private const string SpanAxisId = "Span";
        private const double MinThumbPixels = 8;

        private readonly NumericAxis _spanAxis;
        private readonly XyDataSeries<double, double> _extent;
        private readonly SciChartScrollbar _scrollbar;
        /// <summary>
        /// Bounds default to [0, 1], matching the initial extent points and span range.
        /// </summary>
        private double _min;
        private double _max = 1;
        /// <summary>
        /// NaN means no pending echo; Same always returns false against NaN.
        /// </summary>
        private double _setStart = double.NaN;
        private double _setEnd = double.NaN;

        internal SciChartTimeScrollbar()
        {
            // The surface itself stays collapsed; the scrollbar appears through SetBottomElement.
            Surface.Visibility = Visibility.Collapsed;
            // keep the outer axes inert: the scrollbar drives its own span axis
            XAxis.VisibleRange = new DoubleRange(0, 1);
            YAxis.VisibleRange = new DoubleRange(0, 1);

            _spanAxis = NewAxis();
            _spanAxis.Id = SpanAxisId;
            _spanAxis.Visibility = Visibility.Collapsed;
            _spanAxis.VisibleRange = new DoubleRange(0, 1);
            Surface.XAxes.Add(_spanAxis);

            // Two points at y = 0 whose X values span the bounds; SetBounds rewrites them.
            _extent = new XyDataSeries<double, double>();
            _extent.Append(0, 0);
            _extent.Append(1, 0);
            Surface.RenderableSeries.Add(new FastLineRenderableSeries
            {
                DataSeries = _extent,
                XAxisId = SpanAxisId,
                Stroke = Colors.Transparent
            });

            _scrollbar = new SciChartScrollbar
            {
                Axis = _spanAxis,
                Height = 16,
                ZoomLimit = 8,
                IsAnimated = false
            };
            _scrollbar.SelectedRangeChanged += OnSelectedRangeChanged;
            SetBottomElement(_scrollbar);
        }

        /// <summary>The thumb covers [Start, End].</summary>
        public double Start
        {
            get
            {
                // Min and Max keep the pair ordered even if the range is reversed; a range that is
                // not a DoubleRange reads as 0.
                var r = _spanAxis.VisibleRange as DoubleRange;
                return r == null ? 0 : Math.Min(r.Min, r.Max);
            }
        }

        public double End
        {
            get
            {
                var r = _spanAxis.VisibleRange as DoubleRange;
                return r == null ? 0 : Math.Max(r.Min, r.Max);
            }
        }

        /// <summary>Fires for user drags only; echoes of Set are suppressed.</summary>
        public event EventHandler Changed;

        /// <summary>
        /// Swaps, then clamps into the bounds; with bounds [0, 100], Set(120, 90) swaps to (90,
        /// 120) and clamps the end to 100, giving [90, 100].
        /// </summary>
        public void Set(double start, double end)
        {
            if (end < start)
            {
                double t = start;
                start = end;
                end = t;
            }
            if (start < _min)
            {
                start = _min;
            }
            if (start > _max)
            {
                start = _max;
            }
            if (end > _max)
            {
                end = _max;
            }
            // An empty result is widened past the clamp; e.g. Set(150, 200) on [0, 100] gives
            // start 100, end 100, then end 100 + max(100e-6, 1e-9) = 100.0001.
            if (!(end > start))
            {
                // empty range: widen to a tiny span
                end = start + Math.Max((_max - _min) * 1e-6, 1e-9);
            }
            // Recorded before the range is assigned, so the handler can compare against them when
            // the scrollbar reports the change.
            _setStart = start;
            _setEnd = end;
            _spanAxis.VisibleRange = new DoubleRange(start, end);
        }

        /// <summary>
        /// Equal, inverted or NaN-compared bounds become [min, min + 1], e.g. SetBounds(5, 5) gives
        /// [5, 6].
        /// </summary>
        public void SetBounds(double min, double max)
        {
            if (!(max > min))
            {
                max = min + 1;
            }
            _min = min;
            _max = max;
            // SuspendUpdates batches the clear and both appends into one update.
            using (_extent.SuspendUpdates())
            {
                _extent.Clear();
                _extent.Append(min, 0);
                _extent.Append(max, 0);
            }
            double start = Start;
            double end = End;
            // The thumb moves only if it sticks out or is empty; e.g. thumb [80, 100] with new
            // bounds [0, 50] calls Set(80, 50), which swaps and clamps to a tiny span starting at
            // 50.
            if (start < min || end > max || !(end > start))
            {
                Set(Math.Max(start, min), Math.Min(end, max));
            }
        }

        /// <summary>Dimmed and non-interactive while disabled.</summary>
        public bool IsEnabled
        {
            get { return _scrollbar.IsEnabled; }
            set
            {
                _scrollbar.IsEnabled = value;
                // Disabled scrollbars are drawn at 40% opacity.
                _scrollbar.Opacity = value ? 1 : 0.4;
            }
        }

        protected override void OnThemeApplied(ChartTheme theme)
        {
            Color f = theme.Figure;
            // Weighted luma of the figure colour decides whether the theme counts as dark; below
            // 128 picks the lighter accent, and the thumb fill is that accent at alpha 85.
            bool dark = (0.299 * f.R + 0.587 * f.G + 0.114 * f.B) < 128;
            Color accent = dark ? Color.FromRgb(91, 167, 240) : Color.FromRgb(30, 144, 255);
            Color fill = Color.FromArgb(85, accent.R, accent.G, accent.B);
            _scrollbar.Background = Frozen(theme.Grid);
            var style = new Style(typeof(ScrollbarViewport));
            style.Setters.Add(new Setter(ScrollbarViewport.BackgroundProperty, Frozen(fill)));
            style.Setters.Add(new Setter(ScrollbarViewport.BorderBrushProperty, Frozen(accent)));
            style.Setters.Add(new Setter(ScrollbarViewport.BorderThicknessProperty, new Thickness(1)));
            // The style is sealed before use so it cannot be changed after assignment.
            style.Seal();
            _scrollbar.ViewportStyle = style;
        }

        protected override void OnDisposing()
        {
            // Unhooks the handler added in the constructor.
            _scrollbar.SelectedRangeChanged -= OnSelectedRangeChanged;
        }

        private void OnSelectedRangeChanged(object sender, EventArgs e)
        {
            // squelch echoes of our own Set calls
            double start = Start;
            double end = End;
            // Matching both ends clears the stored values, so only one echo is swallowed per Set
            // and a later user drag to the same range still fires.
            if (Same(start, _setStart) && Same(end, _setEnd))
            {
                _setStart = double.NaN;
                _setEnd = double.NaN;
                return;
            }
            EventHandler handler = Changed;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private bool Same(double a, double b)
        {
            if (double.IsNaN(b))
            {
                return false;
            }
            // Tolerance scales with the bounds width, e.g. [0, 100] gives 1e-7.
            double tolerance = (_max - _min) * 1e-9;
            return Math.Abs(a - b) <= tolerance;
        }
    }
}
