using System.Windows.Media;

namespace UI.ViewKit
{
    /// <summary>
    /// The status colours and their derived brushes, shared by every
    /// module indicator so the palette lives in one place.
    ///
    /// Brushes are frozen: they are built once and shared by every indicator.
    /// </summary>
    public static class StatusPalette
    {
        public static readonly Color Idle = Color.FromRgb(158, 158, 158);

        public static readonly Color Ok = Color.FromRgb(46, 160, 67);

        /// <summary>
        /// Has no matching brush here.
        /// </summary>
        public static readonly Color OkGlyph = Color.FromRgb(50, 205, 50);

        public static readonly Color Busy = Color.FromRgb(232, 138, 0);

        public static readonly Color Error = Color.FromRgb(217, 51, 51);

        public static readonly Brush IdleBrush = Frozen(Idle);

        public static readonly Brush OkBrush = Frozen(Ok);

        public static readonly Brush BusyBrush = Frozen(Busy);

        public static readonly Brush ErrorBrush = Frozen(Error);

        /// <summary>
        /// Frozen brushes are immutable and usable across threads, so one instance can serve every
        /// indicator.
        /// </summary>
        private static Brush Frozen(Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// The brush's own hue at a low alpha, frozen; transparent for a
        /// brush that is not a solid colour.
        /// </summary>
        public static Brush Tint(Brush brush, byte alpha = TintAlpha)
        {
            SolidColorBrush solid = brush as SolidColorBrush;

            if (solid == null)
            {
                return Brushes.Transparent;
            }

            // The source colour's own alpha is replaced, not combined. Each call allocates a new
            // brush.
            SolidColorBrush tinted = new SolidColorBrush(
                Color.FromArgb(alpha, solid.Color.R, solid.Color.G, solid.Color.B));

            tinted.Freeze();
            return tinted;
        }

        public const double InactiveOpacity = 0.7;

        public const byte TintAlpha = 36;
    }
}
