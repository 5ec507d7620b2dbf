/*
 * Draws a circular gauge: a faint fixed track sweeping 240 degrees, with a value arc on top whose
 * length is the Value fraction of that track. OnRender builds both arcs from the control's actual
 * size on every render pass, using Arc to make a frozen path and OnCircle to place its endpoints.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace CalviNex.Logger.Controls
{
    /// <summary>
    /// Arc gauge: neutral track plus a value arc in ValueBrush. Value is the fraction
    /// swept (0..1), so the same control serves bandwidth ratios and percentages.
    /// </summary>
    public sealed class ArcGauge : FrameworkElement
    {
        /// <summary>
        /// All three properties are registered with AffectsRender, so setting any of them makes WPF
        /// call OnRender again.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(double), typeof(ArcGauge), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ValueBrushProperty = DependencyProperty.Register(
            "ValueBrush", typeof(Brush), typeof(ArcGauge), new FrameworkPropertyMetadata(Brushes.SteelBlue, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ThicknessProperty = DependencyProperty.Register(
            "Thickness", typeof(double), typeof(ArcGauge), new FrameworkPropertyMetadata(5.0, FrameworkPropertyMetadataOptions.AffectsRender));

        const double StartDeg = 150;   // lower-left
        const double SweepDeg = 240;   // around the top to lower-right

        /// <summary>
        /// Static and frozen so that one brush is shared by every gauge; an unfrozen brush would be
        /// tied to the thread that created it.
        /// </summary>
        static readonly Brush TrackBrush = Freeze(new SolidColorBrush(Color.FromArgb(64, 128, 128, 128)));

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public Brush ValueBrush
        {
            get => (Brush)GetValue(ValueBrushProperty);
            set => SetValue(ValueBrushProperty, value);
        }

        public double Thickness
        {
            get => (double)GetValue(ThicknessProperty);
            set => SetValue(ThicknessProperty, value);
        }

        protected override void OnRender(DrawingContext dc)
        {
            double t = Thickness;
            // The stroke is centred on the circle, so half the thickness comes off each side to
            // keep it inside the element: 100 by 80 with thickness 5 gives r = 37.5, with the
            // outer edge at 40.
            double r = (Math.Min(ActualWidth, ActualHeight) - t) / 2;
            if (r <= 0)
            {
                return;                // arrange pass not yet done
            }

            var center = new Point(ActualWidth / 2, ActualHeight / 2);

            dc.DrawGeometry(null, Pen(TrackBrush, t), Arc(center, r, StartDeg, SweepDeg));
            double v = Value;
            if (double.IsNaN(v) || v <= 0)
            {
                return;
            }

            // Values above 1 draw the full track. A value of 0.5 sweeps 120 degrees, from 150 to
            // 270, which is straight up because screen y grows downward.
            dc.DrawGeometry(null, Pen(ValueBrush, t), Arc(center, r, StartDeg, SweepDeg * Math.Min(1, v)));
        }

        static Pen Pen(Brush brush, double thickness)
        {
            var p = new Pen(brush, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            p.Freeze();
            return p;
        }

        static Geometry Arc(Point c, double r, double startDeg, double sweepDeg)
        {
            // A small positive value still gets half a degree, which the round caps show as a dot.
            sweepDeg = Math.Max(0.5, sweepDeg);

            var g = new StreamGeometry();
            using (StreamGeometryContext ctx = g.Open())
            {
                ctx.BeginFigure(OnCircle(c, r, startDeg), false, false);
                // Clockwise with y pointing down means the angle increases. Two endpoints fit both
                // the short and the long way round, so the large-arc flag is needed; without it a
                // 240-degree track would draw as its 120-degree complement.
                ctx.ArcTo(OnCircle(c, r, startDeg + sweepDeg), new Size(r, r), 0, sweepDeg > 180, SweepDirection.Clockwise, true, false);
            }

            g.Freeze();
            return g;
        }

        static Point OnCircle(Point c, double r, double deg)
        {
            double rd = deg * Math.PI / 180;
            return new Point(c.X + r * Math.Cos(rd), c.Y + r * Math.Sin(rd));
        }

        static Brush Freeze(Brush b) { b.Freeze(); return b; }
    }
}
