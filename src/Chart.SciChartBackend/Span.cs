using System;
using System.Windows;
using System.Windows.Media;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;

namespace Chart.SciChartBackend
{
    /// <summary>
    /// A time interval overlay that can be dragged about inside the plot.
    ///
    /// Drawn as a SciChart box annotation that takes no mouse input itself: the owner asks Pick()
    /// which part of the span a pixel touches and drives the drag through BeginDrag/Drag/EndDrag.
    /// </summary>
    public sealed class SciChartSpan
    {
        /// <summary>
        /// This is the pixel tolerance on each side of an edge for grabbing it.
        /// </summary>
        internal const double EdgePx = 8d;
        internal const int None = 0;
        internal const int StartEdge = 1;
        internal const int EndEdge = 2;
        internal const int Body = 3;

        private readonly SciChartTimeChart _chart;
        private readonly BoxAnnotation _box;

        private double _start;
        private double _end;
        // Until bounds are set the span accepts anything; afterwards Set() and Drag() both
        // keep the span inside them.
        private double _min;
        private double _max;

        // Grabbing the span away from its edge must not snap its middle under the cursor.
        private double _grabOffset;
        private bool _visible;

        // The annotation places a span by X-axis data values; its Y range is relative, so it
        // spans the whole plot height.
        internal SciChartSpan(SciChartTimeChart chart, Color color)
        {
            _chart = chart;

            // Alpha 48 out of 255 makes the fill faint, so the plotted lines stay visible under
            // it.
            var fill = new SolidColorBrush(Color.FromArgb(48, color.R, color.G, color.B));
            var outline = new SolidColorBrush(color);
            fill.Freeze();
            outline.Freeze();

            _box = new BoxAnnotation
            {
                // X in data values, Y in plot-area fractions: x follows the zoom, height does not.
                CoordinateMode = AnnotationCoordinateMode.RelativeY,
                Y1 = 0d,
                Y2 = 1d,
                Background = fill,
                BorderBrush = outline,
                BorderThickness = new Thickness(1.5, 0, 1.5, 0),
                AnnotationCanvas = AnnotationCanvas.AboveChart,
                IsEditable = false,
                IsHitTestVisible = false,
                IsHidden = true,
            };

            // The annotation is added right away but stays hidden until IsVisible is set.
            chart.Surface.Annotations.Add(_box);
        }

        public double Start
        {
            get { return _start; }
        }

        public double End
        {
            get { return _end; }
        }

        public bool IsVisible
        {
            get { return _visible; }
            set
            {
                _visible = value;
                _box.IsHidden = !value;
            }
        }

        public double MinWidth { get; set; }

        public double MaxWidth { get; set; }

        public event EventHandler Changed;
        public event EventHandler Committed;

        public void Set(double start, double end)
        {
            // Reversed arguments are accepted and swapped.
            if (end < start)
            {
                double swap = start; start = end; end = swap;
            }

            // The width is clamped first, and the bounds then shift the span rather than shrink
            // it. For example, with bounds 0 to 10 and no width limits, Set(8, 14) keeps width 6
            // and moves the span to 4 to 10.
            double width = ClampWidth(end - start);

            // With both bounds at their initial 0, this is false and no bound applies.
            if (_max > _min)
            {
                // The bounds win over MinWidth when the bounds are narrower.
                if (width > _max - _min)
                    width = _max - _min;

                if (start < _min)
                    start = _min;
                if (start + width > _max)
                    start = _max - width;
            }

            // Set raises no event. Only Drag and EndDrag do.
            Apply(start, start + width);
        }

        /// <summary>
        /// Where the span may go. Bounds take effect once max exceeds min.
        /// </summary>
        public void SetBounds(double min, double max)
        {
            _min = min;
            _max = max;
        }

        /// <summary>
        /// Which part of the span a pixel touches: an edge within EdgePx, the body between the
        /// edges, or none.
        /// </summary>
        internal int Pick(double pixelX)
        {
            if (!_visible)
                return None;

            var calculator = _chart.XAxis.GetCurrentCoordinateCalculator();
            if (calculator == null)
                return None;

            double left = calculator.GetCoordinate(_start);
            double right = calculator.GetCoordinate(_end);

            // The start edge is tested first. On a span narrower than two EdgePx, a pixel within
            // reach of both edges picks the start edge.
            if (Math.Abs(pixelX - left) <= EdgePx)
                return StartEdge;
            if (Math.Abs(pixelX - right) <= EdgePx)
                return EndEdge;
            if (pixelX > left && pixelX < right)
                return Body;
            return None;
        }

        internal void BeginDrag(double pixelX)
        {
            var calculator = _chart.XAxis.GetCurrentCoordinateCalculator();
            // The offset is in data units. With no calculator it is 0, so the body start jumps to
            // the cursor.
            _grabOffset = calculator == null ? 0 : calculator.GetDataValue(pixelX) - _start;
        }

        internal void Drag(int which, double pixelX)
        {
            var calculator = _chart.XAxis.GetCurrentCoordinateCalculator();
            if (calculator == null)
                return;

            double time = calculator.GetDataValue(pixelX);
            bool bounded = _max > _min;

            if (which == Body)
            {
                double width = _end - _start;
                // The width stays fixed and the grab offset is kept, so the span moves with the
                // cursor.
                double start = time - _grabOffset;
                if (bounded)
                {
                    if (start < _min) start = _min;
                    if (start + width > _max) start = _max - width;
                }
                Apply(start, start + width);
            }
            else if (which == StartEdge)
            {
                double min = time;
                if (bounded && min < _min) min = _min;
                // A MaxWidth of 0 or less means no upper limit on width.
                double lower = MaxWidth > 0 ? _end - MaxWidth : double.NegativeInfinity;
                if (min < lower) min = lower;
                // MinWidth is applied last, so it takes priority over the bound and MaxWidth.
                if (min > _end - MinWidth) min = _end - MinWidth;
                Apply(min, _end);
            }
            else if (which == EndEdge)
            {
                double max = time;
                if (bounded && max > _max) max = _max;
                double upper = MaxWidth > 0 ? _start + MaxWidth : double.PositiveInfinity;
                if (max > upper) max = upper;
                // MinWidth is applied last, so it takes priority over the bound and MaxWidth.
                if (max < _start + MinWidth) max = _start + MinWidth;
                Apply(_start, max);
            }

            // Changed fires on every drag step. Committed fires only when the drag ends.
            Raise(Changed);
        }

        internal void EndDrag()
        {
            Raise(Committed);
        }

        private double ClampWidth(double width)
        {
            if (MaxWidth > 0 && width > MaxWidth)
                width = MaxWidth;
            if (width < MinWidth)
                width = MinWidth;
            return width;
        }

        private void Apply(double start, double end)
        {
            _start = start;
            _end = end;
            _box.X1 = start;
            _box.X2 = end;
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
