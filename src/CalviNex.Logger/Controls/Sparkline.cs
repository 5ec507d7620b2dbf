/*
 * Draws a small line chart of a series of doubles straight from OnRender, with no chart engine.
 * Samples live in the private list _values, which is filled either by assigning Values (its items
 * are copied in) or by Add and Clear for incremental updates, and each change calls
 * InvalidateVisual so WPF redraws. With AutoRange off, the plot is anchored at zero and can show a
 * filled area and a dashed Target line. With AutoRange on, RenderRange stretches min..max over the
 * height and breaks the line at NaN samples. Pens and brushes are frozen before drawing.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace CalviNex.Logger.Controls
{
    /// <summary>
    /// Lightweight zero-axis sparkline used by the system / network monitor
    /// tiles. One polyline, optional filled area, no chart engine.
    /// </summary>
    public sealed class Sparkline : FrameworkElement
    {
        /// <summary>
        /// Headroom factor: with a peak of 10 the scale top becomes 11.5, so the peak sits about
        /// 87% of the way up instead of touching the edge.
        /// </summary>
        private const double TopRoom = 1.15;   // keep peak off the top edge
        /// <summary>
        /// Static brushes are frozen so one instance can be shared by every Sparkline without
        /// change tracking.
        /// </summary>
        private static readonly Brush TargetBrush = Freeze(
            new SolidColorBrush(Color.FromArgb(0x99, 0x2E, 0xA0, 0x43)));
        private static readonly Brush BaseBrush = Freeze(
            new SolidColorBrush(Color.FromArgb(0x40, 0x80, 0x80, 0x80)));

        public static readonly DependencyProperty LineBrushProperty =
            DependencyProperty.Register(nameof(LineBrush), typeof(Brush), typeof(Sparkline),
                new FrameworkPropertyMetadata(Brushes.SteelBlue, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty FillBrushProperty =
            DependencyProperty.Register(nameof(FillBrush), typeof(Brush), typeof(Sparkline),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// When true, OnRender hands off to RenderRange instead of drawing the zero-anchored plot.
        /// </summary>
        public static readonly DependencyProperty AutoRangeProperty =
            DependencyProperty.Register(nameof(AutoRange), typeof(bool), typeof(Sparkline),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
        public bool AutoRange { get => (bool)GetValue(AutoRangeProperty); set => SetValue(AutoRangeProperty, value); }

        public static readonly DependencyProperty ValuesProperty =
            DependencyProperty.Register(nameof(Values), typeof(IList<double>), typeof(Sparkline),
                new FrameworkPropertyMetadata(null, OnValuesChanged));

        public IList<double> Values
        {
            get => (IList<double>)GetValue(ValuesProperty);
            set => SetValue(ValuesProperty, value);
        }

        /// <summary>
        /// Copies the new list's items into _values rather than keeping the reference, and a null
        /// value leaves the plot empty. Values is registered without AffectsRender, so the explicit
        /// InvalidateVisual here is what triggers the redraw.
        /// </summary>
        private static void OnValuesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var self = (Sparkline)d;
            self._values.Clear();
            if (e.NewValue is IList<double> list) self._values.AddRange(list);
            self.InvalidateVisual();
        }

        public Brush FillBrush
        {
            get => (Brush)GetValue(FillBrushProperty);
            set => SetValue(FillBrushProperty, value);
        }

        public Brush LineBrush
        {
            get => (Brush)GetValue(LineBrushProperty);
            set => SetValue(LineBrushProperty, value);
        }

        // ---------- incremental push path ----------

        public int Count => _values.Count;

        /// <summary>Appends one sample, dropping the oldest beyond
        /// <paramref name="maxPoints"/>, then re-renders once.</summary>
        public void Add(double value, int maxPoints)
        {
            // Trims from the front, so with maxPoints 60 a 61st sample removes the oldest one and
            // the trace scrolls left.
            _values.Add(value);
            if (_values.Count > maxPoints)
                _values.RemoveRange(0, _values.Count - maxPoints);
            InvalidateVisual();
        }

        public void Clear()
        {
            _values.Clear();
            InvalidateVisual();
        }

        /// <summary>Reference value drawn as a dashed target line at that
        /// value's height; NaN or non-positive hides it.</summary>
        public double Target
        {
            get => _target;
            set { _target = value; InvalidateVisual(); }
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            // Nothing is drawn below 3 pixels, because the 2-pixel margins used by Y would leave
            // no plot height.
            if (w <= 2 || h <= 2) return;

            if (AutoRange) { RenderRange(dc, w, h); return; }

            // Faint baseline so an empty tile still reads as a trace slot.
            dc.DrawLine(Pen(BaseBrush, 1), new Point(0, h - 0.5), new Point(w, h - 0.5));
            // At least two samples are needed because step divides the width by Count - 1.
            if (_values.Count < 2) return;

            // The scale includes Target so the dashed line stays on screen even above every
            // sample. A max that is zero or less falls back to 1, which avoids dividing by zero.
            double max = double.IsNaN(_target) ? 0 : _target;
            foreach (double v in _values) if (v > max) max = v;
            if (max <= 0) max = 1;
            max *= TopRoom;
            double plotTop = h - 1;
            // Maps a value onto the range from h - 1 (zero) upward. With h = 50 and a peak of 10,
            // max is 11.5, so Y(0) = 49 and Y(10) = 49 - 10 / 11.5 * 48 ≈ 7.3. Negative values
            // clamp to the bottom.
            double Y(double v) => plotTop - System.Math.Max(0, v) / max * (h - 2);

            // Rounding and then adding 0.5 puts the 1-pixel line on a pixel centre, so it renders
            // sharp instead of blurred across two rows.
            if (!double.IsNaN(_target) && _target > 0)
                dc.DrawLine(
                    Pen(TargetBrush, 1, new DashStyle(new[] { 2.0, 2.0 }, 0)),
                    new Point(0, System.Math.Round(Y(_target)) + 0.5),
                    new Point(w, System.Math.Round(Y(_target)) + 0.5));

            // Samples are spread evenly over the full width: 5 samples in 100 pixels land at x =
            // 0, 25, 50, 75 and 100.
            double step = w / (_values.Count - 1);

            var fill = FillBrush;
            if (fill != null)
            {
                var area = new StreamGeometry();
                using (StreamGeometryContext sg = area.Open())
                {
                    // The area starts at the bottom-left corner, runs unstroked through every
                    // sample, drops at the bottom-right and is closed, so the region under the
                    // trace is filled. The outline is drawn separately below.
                    sg.BeginFigure(new Point(0, h), isFilled: true, isClosed: true);
                    for (int i = 0; i < _values.Count; i++)
                        sg.LineTo(new Point(i * step, Y(_values[i])), isStroked: false, isSmoothJoin: false);
                    sg.LineTo(new Point(w, h), isStroked: false, isSmoothJoin: false);
                }
                // Freezing the finished geometry lets WPF skip change tracking on it.
                area.Freeze();
                dc.DrawGeometry(fill, null, area);
            }

            var line = new StreamGeometry();
            using (StreamGeometryContext sg = line.Open())
            {
                sg.BeginFigure(new Point(0, Y(_values[0])), isFilled: false, isClosed: false);
                for (int i = 1; i < _values.Count; i++)
                    sg.LineTo(new Point(i * step, Y(_values[i])), isStroked: true, isSmoothJoin: true);
            }
            line.Freeze();
            dc.DrawGeometry(null, Pen(LineBrush, 1.5), line);
        }

        // "Range" auto-scale line: no zero anchor — min..max mapped to the plot.
        // NaN breaks the line.
        private void RenderRange(DrawingContext dc, double w, double h)
        {
            if (_values.Count < 2) return;

            // NaN samples are skipped when finding lo and hi. If every sample is NaN, lo stays
            // infinite and nothing is drawn.
            double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
            foreach (double v in _values)
            {
                if (double.IsNaN(v)) continue;
                if (v < lo) lo = v;
                if (v > hi) hi = v;
            }
            if (double.IsInfinity(lo)) return;   // all-NaN
            double span = hi - lo, plotTop = h - 1;
            // A flat series (span 0) draws at mid-height. Otherwise lo maps to h - 1 and hi to 1:
            // with h = 50 and values 20..30, Y(20) = 49, Y(25) = 25 and Y(30) = 1.
            double Y(double v) => span > 0 ? plotTop - (v - lo) / span * (h - 2) : h / 2;
            double step = w / (_values.Count - 1);

            var line = new StreamGeometry();
            using (StreamGeometryContext sg = line.Open())
            {
                // inFigure tracks whether a figure is open. Each run of finite samples becomes its
                // own figure, so gaps show where NaN samples sit, and a lone finite point between
                // NaNs gives a figure with no segment.
                bool inFigure = false;
                for (int i = 0; i < _values.Count; i++)
                {
                    double v = _values[i];
                    if (double.IsNaN(v))
                    {
                        inFigure = false;                  // next finite point begins a new figure
                        continue;
                    }
                    var p = new Point(i * step, Y(v));
                    if (!inFigure) { sg.BeginFigure(p, isFilled: false, isClosed: false); inFigure = true; }
                    else sg.LineTo(p, isStroked: true, isSmoothJoin: true);
                }
            }
            line.Freeze();
            dc.DrawGeometry(null, Pen(LineBrush, 1.2), line);
        }

        /// <summary>
        /// Builds a frozen pen with rounded joins. A new pen is created on each call, and so on
        /// every render.
        /// </summary>
        private static Pen Pen(Brush brush, double thickness, DashStyle dash = null)
        {
            var p = new Pen(brush, thickness) { LineJoin = PenLineJoin.Round };
            if (dash != null) p.DashStyle = dash;
            p.Freeze();
            return p;
        }

        private static Brush Freeze(Brush b)
        {
            b.Freeze();
            return b;
        }

        private readonly List<double> _values = new List<double>();
        private double _target = double.NaN;
    }
}
