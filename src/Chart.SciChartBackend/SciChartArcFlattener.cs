using System;
using System.Collections.Generic;
using System.Windows;

namespace Chart.SciChartBackend
{
    /// <summary>
    /// Turns arcs into chords for a line series.
    ///
    /// - Adaptive tessellation: an arc is cut only as finely as its chords deviate from it, with at
    ///   least 8 chords per turn and at most MaxSegments.
    /// - Visible-window subdivision: an arc too fine to tessellate at once is split at the angles
    ///   where it crosses the fine region; pieces inside use the fine tolerance, pieces outside the
    ///   coarse one.
    /// </summary>
    internal static class SciChartArcFlattener
    {
        /// <summary>
        /// Cap on segments per arc; an arc with a fine region whose fine segmentation needs more is
        /// split instead.
        /// </summary>
        public const int MaxSegments = 4096;

        private const int MinSegmentsPerTurn = 8;

        /// <summary>
        /// Appends an arc to buffer, unterminated (the caller breaks the polyline with Break()).
        ///
        /// A negative sweep traces the same points from the other end. fineRegion, when set, is the
        /// region where the arc is drawn at the fine tolerance once it gets too fine to draw whole.
        /// </summary>
        public static void Append(PointBuffer buffer, double cx, double cy, double radius, double startDeg, double sweepDeg, double fineTolerance, double coarseTolerance, Rect? fineRegion)
        {
            // A zero, negative or NaN radius adds only the center, so the polyline still gets one
            // vertex.
            if (!(radius > 0))
            {
                buffer.Add(cx, cy);
                return;
            }

            // For example, start 90 with sweep -30 becomes start 60 with sweep 30.
            double start = sweepDeg < 0 ? startDeg + sweepDeg : startDeg;
            // More than one turn would only retrace the circle.
            double sweep = Math.Min(Math.Abs(sweepDeg), 360);

            // Normally the whole arc is at the finer of the two tolerances.
            if (!fineRegion.HasValue || Segments(radius, sweep, fineTolerance) <= MaxSegments)
            {
                AppendRange(buffer, cx, cy, radius, start, sweep, Segments(radius, sweep, fineTolerance), false);
                return;
            }

            // Too fine to tessellate once at the fine tolerance, so split it and decide each piece
            // on its own.
            var windows = new List<double>(4);
            // The arc never reaches the fine region, so all of it is drawn coarse.
            if (!AngularWindow(cx, cy, radius, start, sweep, fineRegion.Value, windows))
            {
                AppendRange(buffer, cx, cy, radius, start, sweep, Segments(radius, sweep, coarseTolerance), false);
                return;
            }

            // The cuts are 0, sweep and each window edge. Sorted, neighbouring cuts bound the
            // pieces.
            var cuts = new List<double> { 0, sweep };
            cuts.AddRange(windows);
            cuts.Sort();

            bool first = true;
            for (int i = 0; i + 1 < cuts.Count; i++)
            {
                double a = cuts[i];
                double b = cuts[i + 1];
                // Skips the empty piece left when a window edge coincides with 0, sweep or another
                // edge.
                if (b - a <= 1e-12)
                    continue;

                // The midpoint decides the piece's tolerance, since a piece lies wholly inside or
                // outside the windows.
                double tolerance = InWindows((a + b) / 2, windows) ? fineTolerance : coarseTolerance;
                // A later piece starts where the previous one ended, so its first point is skipped
                // rather than repeated.
                AppendRange(buffer, cx, cy, radius, start + a, b - a, Segments(radius, b - a, tolerance), !first);
                first = false;
            }
        }

        /// <summary>
        /// Number of chords to cut an arc into: as few as keeps the worst chord inside tolerance of
        /// the true arc, and at least 8 per turn. More than MaxSegments comes back as MaxSegments + 1.
        /// </summary>
        public static int Segments(double radius, double sweepDeg, double tolerance)
        {
            double sweep = sweepDeg * Math.PI / 180.0;
            // At least 8 chords per turn: 90° needs 2, and 1° needs 1.
            int minimum = Math.Max(1, (int)Math.Ceiling(sweepDeg / 360.0 * MinSegmentsPerTurn));

            // A non-positive or NaN tolerance or radius asks for the finest cut.
            if (!(tolerance > 0) || !(radius > 0))
                return MaxSegments;

            // A chord's maximum distance from its arc is r(1 - cos(step / 2)); for a tiny ratio the
            // square-root approximation avoids a cosine too close to 1 to resolve.
            double ratio = tolerance / radius;
            // For example, tolerance 0.5 on radius 100 gives ratio 0.005 and a step of
            // 2·acos(0.995) ≈ 0.2 rad. A full turn then needs 32 chords. From r(1 - cos(s/2)) ≈
            // r·s²/8 comes √(8·ratio).
            double step = ratio >= 1 ? Math.PI / 2
                : ratio < 1e-4 ? Math.Sqrt(8 * ratio)
                : 2 * Math.Acos(1 - ratio);
            // 2·acos(1 - ratio) nears π as ratio nears 1, so the chord is capped at a quarter
            // turn.
            if (step > Math.PI / 2)
                step = Math.PI / 2;

            if (!(step > 0))
                return MaxSegments;

            double count = Math.Ceiling(sweep / step);
            // One more than the cap tells Append the fine cut is too many. AppendRange clamps it
            // back to MaxSegments.
            if (count > MaxSegments)
                return MaxSegments + 1;

            return Math.Max(minimum, (int)count);
        }

        private static void AppendRange(PointBuffer buffer, double cx, double cy, double radius, double startDeg, double sweepDeg, int segments, bool skipFirst)
        {
            if (segments > MaxSegments)
                segments = MaxSegments;
            if (segments < 1)
                segments = 1;

            double start = startDeg * Math.PI / 180.0;
            double sweep = sweepDeg * Math.PI / 180.0;

            // segments + 1 points, both ends included.
            for (int i = skipFirst ? 1 : 0; i <= segments; i++)
            {
                double a = start + sweep * i / segments;
                buffer.Add(cx + radius * Math.Cos(a), cy + radius * Math.Sin(a));
            }
        }

        /// <summary>
        /// The angular windows, in the arc's angle measure [0, sweep], in which the circle can touch
        /// the region: the span of the region's corners as seen from the center.
        ///
        /// False when the circle does not reach the region's distance band. When the center lies
        /// inside the region the whole sweep is one window.
        /// </summary>
        private static bool AngularWindow(double cx, double cy, double radius, double start, double sweep, Rect region, List<double> windows)
        {
            // The point of the region nearest the center: the center itself when inside, so
            // nearest is then 0.
            double nx = Math.Max(region.Left, Math.Min(cx, region.Right));
            double ny = Math.Max(region.Top, Math.Min(cy, region.Bottom));
            double nearest = Hypot(nx - cx, ny - cy);

            double farthest = 0;
            farthest = Math.Max(farthest, Hypot(region.Left - cx, region.Top - cy));
            farthest = Math.Max(farthest, Hypot(region.Right - cx, region.Top - cy));
            farthest = Math.Max(farthest, Hypot(region.Left - cx, region.Bottom - cy));
            farthest = Math.Max(farthest, Hypot(region.Right - cx, region.Bottom - cy));

            // The circle lies wholly inside or wholly outside the band from the nearest to the
            // farthest point of the region.
            if (radius < nearest || radius > farthest)
                return false;

            if (nearest <= 0)
            {
                windows.Add(0);
                windows.Add(sweep);
                return true;
            }

            // Corner angles are taken relative to the direction to the region's middle, so their
            // spread does not wrap at ±180°. Width is that spread.
            double mid = Math.Atan2(region.Y + region.Height / 2 - cy, region.X + region.Width / 2 - cx) * 180.0 / Math.PI;
            double minCorner = 0, maxCorner = 0;
            Corner(region.Left, region.Top, cx, cy, mid, ref minCorner, ref maxCorner);
            Corner(region.Right, region.Top, cx, cy, mid, ref minCorner, ref maxCorner);
            Corner(region.Left, region.Bottom, cx, cy, mid, ref minCorner, ref maxCorner);
            Corner(region.Right, region.Bottom, cx, cy, mid, ref minCorner, ref maxCorner);

            double width = maxCorner - minCorner;
            // lo is in [0, 360) from the arc's start. Say the arc starts at 350° and the region
            // spans 340°–10°: lo is 350, and [350, 380] is clipped to the sweep. The second
            // window, [-10, 20], also covers the arc's first 20°.
            double lo = Normalize360(mid + minCorner - start);

            Clip(lo, lo + width, sweep, windows);
            Clip(lo - 360, lo - 360 + width, sweep, windows);
            // False when both windows fall outside [0, sweep].
            return windows.Count > 0;
        }

        /// <summary>
        /// Angle of a rect corner seen from the circle's center, relative to the direction mid,
        /// widening [lo, hi] to include it.
        /// </summary>
        private static void Corner(double x, double y, double cx, double cy, double mid, ref double lo, ref double hi)
        {
            double d = Math.Atan2(y - cy, x - cx) * 180.0 / Math.PI - mid;
            while (d > 180) d -= 360;
            while (d <= -180) d += 360;
            if (d < lo) lo = d;
            if (d > hi) hi = d;
        }

        private static void Clip(double a, double b, double sweep, List<double> windows)
        {
            a = Math.Max(a, 0);
            b = Math.Min(b, sweep);
            if (b <= a)
                return;

            windows.Add(a);
            windows.Add(b);
        }

        private static bool InWindows(double t, List<double> windows)
        {
            // Windows come in [lo, hi] pairs.
            for (int i = 0; i + 1 < windows.Count; i += 2)
            {
                if (t >= windows[i] && t <= windows[i + 1])
                    return true;
            }
            return false;
        }

        private static double Normalize360(double deg)
        {
            deg %= 360;
            return deg < 0 ? deg + 360 : deg;
        }
        private static double Hypot(double dx, double dy)
        {
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}

namespace Chart.SciChartBackend
{
    /// <summary>
    /// Growable point list for one series. Breaks are stored as NaN points; repeated breaks
    /// collapse into one and a trailing break is dropped on copy.
    /// </summary>
    internal sealed class PointBuffer
    {
        /// <summary>
        /// Starts at 1024 points; both arrays double together when full.
        /// </summary>
        private double[] _xs = new double[1024];

        private double[] _ys = new double[1024];

        public int Count { get; private set; }

        public void Clear()
        {
            // The arrays are kept for reuse.
            Count = 0;
        }

        public void Add(double x, double y)
        {
            if (Count == _xs.Length)
            {
                Array.Resize(ref _xs, _xs.Length * 2);
                Array.Resize(ref _ys, _ys.Length * 2);
            }

            _xs[Count] = x;
            _ys[Count] = y;
            Count++;
        }

        public void Break()
        {
            // No break at the start and no two in a row.
            if (Count == 0 || double.IsNaN(_xs[Count - 1]))
                return;

            Add(double.NaN, double.NaN);
        }

        public void CopyOut(out double[] xs, out double[] ys)
        {
            int length = Count;
            // At most one trailing break can exist, because Break() never repeats.
            if (length > 0 && double.IsNaN(_xs[length - 1]))
                length--;

            xs = new double[length];
            ys = new double[length];
            Array.Copy(_xs, xs, length);
            Array.Copy(_ys, ys, length);
        }
    }
}
