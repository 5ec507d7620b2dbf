using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using SciChart.Charting.Visuals.Annotations;

namespace Chart.SciChartBackend
{
    /// <summary>
    /// The two time cursors A and B of a time chart, drawn as vertical lines with their time on the axis.
    ///
    /// Set() places them from code; the cursor modifier asks Pick() which one a pixel touches and
    /// moves it through Drag(). Only those moves raise Changed.
    /// </summary>
    public sealed class SciChartCursorPair
    {
        internal const int None = 0;
        internal const int CursorA = 1;
        internal const int CursorB = 2;

        private readonly SciChartTimeChart _chart;
        private readonly VerticalLineAnnotation _a;
        private readonly VerticalLineAnnotation _b;

        // Until bounds are set the cursors go anywhere; afterwards Set() and Drag() keep them inside.
        private double _min;
        private double _max;
        private int _labelDecimals;
        private bool _visible;

        internal SciChartCursorPair(SciChartTimeChart chart)
        {
            _chart = chart;
            _a = NewLine();
            _b = NewLine();
            chart.Surface.Annotations.Add(_a);
            chart.Surface.Annotations.Add(_b);
        }

        /// <summary>
        /// A and B start at 0 until Set() or a drag moves them.
        /// </summary>
        public double A { get; private set; }

        public double B { get; private set; }

        /// <summary>Decimals of the seconds on the cursors' axis labels (a clock axis uses its own).</summary>
        public int LabelDecimals
        {
            get { return _labelDecimals; }
            set
            {
                _labelDecimals = value;
                // Null on a clock axis. Otherwise fixed-point: 2 gives "F2", shown as 1.50.
                string format = _chart.XIsClock ? null : "F" + value.ToString(CultureInfo.InvariantCulture);
                _a.LabelTextFormatting = format;
                _b.LabelTextFormatting = format;
            }
        }

        public bool IsVisible
        {
            get { return _visible; }
            set
            {
                _visible = value;
                _a.IsHidden = !value;
                _b.IsHidden = !value;
            }
        }

        /// <summary>Raised when the user moves a cursor; not for Set().</summary>
        public event EventHandler Changed;

        public void Set(double a, double b)
        {
            // Clamped like a drag, but Changed is not raised.
            Apply(Clamp(a), Clamp(b));
        }

        /// <summary>Where the cursors may go. Bounds take effect once max exceeds min.</summary>
        public void SetBounds(double min, double max)
        {
            // Not checked: min at or above max leaves the cursors unbounded.
            _min = min;
            _max = max;
        }

        /// <summary>The cursor within <see cref="SciChartSpan.EdgePx"/> of a pixel, the nearer one of two, or none.</summary>
        internal int Pick(double pixelX)
        {
            if (!_visible)
                return None;

            var calculator = _chart.XAxis.GetCurrentCoordinateCalculator();
            if (calculator == null)
                return None;

            double toA = Math.Abs(pixelX - calculator.GetCoordinate(A));
            double toB = Math.Abs(pixelX - calculator.GetCoordinate(B));
            // On a tie A wins. B is picked only when A is farther or out of reach.
            if (toA <= SciChartSpan.EdgePx && toA <= toB)
                return CursorA;
            if (toB <= SciChartSpan.EdgePx)
                return CursorB;
            return None;
        }

        internal void Drag(int which, double pixelX)
        {
            var calculator = _chart.XAxis.GetCurrentCoordinateCalculator();
            if (calculator == null)
                return;

            // A pixel past the plot's edge maps to a time outside the bounds, and Clamp pulls it
            // back. Math.Max/Min pass NaN through, so the check below still catches it.
            double time = Clamp(calculator.GetDataValue(pixelX));
            if (double.IsNaN(time) || double.IsInfinity(time))
                return;

            // The other cursor keeps its value.
            if (which == CursorA)
                Apply(time, B);
            else if (which == CursorB)
                Apply(A, time);
            else
                return;

            // Copied to a local so an unsubscribe between the null test and the call cannot null
            // it.
            EventHandler handler = Changed;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        internal void ApplyTheme(ChartTheme theme)
        {
            var stroke = new SolidColorBrush(theme.Accent);
            // One frozen brush, shared by both lines.
            stroke.Freeze();
            _a.Stroke = stroke;
            _b.Stroke = stroke;
        }

        private static VerticalLineAnnotation NewLine()
        {
            return new VerticalLineAnnotation
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                ShowLabel = true,
                LabelPlacement = LabelPlacement.Axis,
                StrokeThickness = 1,
                IsEditable = false,
                IsHitTestVisible = false,
                IsHidden = true,
            };
        }

        private double Clamp(double time)
        {
            // Also true while both bounds are still 0, or either is NaN; the time then passes
            // through unchanged.
            if (!(_max > _min))
                return time;
            return Math.Max(_min, Math.Min(_max, time));
        }

        private void Apply(double a, double b)
        {
            A = a;
            B = b;
            _a.X1 = a;
            _b.X1 = b;
        }
    }
}
