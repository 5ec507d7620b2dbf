/*
 * Sorts the timing samples once, dropping NaN, and derives the count, nearest-rank percentiles,
 * max and mean. The result pairs these with a read's row and column count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalviNex.Core.Logging;

namespace CalviNex.Core.Diagnostics
{
    public sealed class TimingStat
    {
        public int Count;
        public double P50, P95, Max, Mean;

        public static TimingStat From(IEnumerable<double> values)
        {
            var a = values.Where(x => !double.IsNaN(x)).OrderBy(x => x).ToList();
            if (a.Count == 0) return new TimingStat();
            return new TimingStat
            {
                Count = a.Count,
                P50 = Percentile(a, 0.50), P95 = Percentile(a, 0.95),
                Max = a[a.Count - 1], Mean = a.Average(),
            };
        }

        private static double Percentile(IList<double> sorted, double p)
        {
            // This is nearest rank. With 10 samples and p 0.95, ceil(9.5) is 10, which selects
            // index 9, the max. The clamp keeps a tiny p or a single sample in range.
            var i = (int)Math.Ceiling(p * sorted.Count);
            return sorted[Math.Max(0, Math.Min(sorted.Count - 1, i - 1))];
        }
    }

    public sealed class ReadSizeResult
    {
        public int Rows, Columns;
        public TimingStat Ms;
        public double Bytes { get { return (double)Rows * Columns * 8; } }
    }
}
