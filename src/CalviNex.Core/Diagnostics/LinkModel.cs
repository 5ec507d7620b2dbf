using System;
using System.Collections.Generic;
using System.Linq;
using CalviNex.Core.Logging;

namespace CalviNex.Core.Diagnostics
{
    /// <summary>Severity of a capacity verdict.</summary>
    public enum DiagLevel
    {
        Ok,
        Note,
        Caution,
        Risk,
    }

    /// <summary>
    /// Narrow-read link model: milliseconds for one poll chunk as a
    /// function of row count and column count, fit from the read-size sweep. Fixed overhead
    /// plus a per-byte slope.
    /// </summary>
    public sealed class LinkModel
    {
        public double FixedMs;
        public double MsPerKb;
        public double TimeReadMs;
        public bool Conservative;

        public static LinkModel Fit(IList<ReadSizeResult> sizes, double timeReadMs, bool conservative)
        {
            // Only sizes with timing samples count, and at least two distinct entries are
            // required.
            if (sizes == null || sizes.Count(s => s.Ms != null && s.Ms.Count > 0) < 2)
            {
                throw new ArgumentException("At least two read sizes are needed.");
            }

            var points = sizes.Where(s => s.Ms != null && s.Ms.Count > 0)
                .Select(s => new { X = s.Bytes / 1000.0, Y = conservative ? s.Ms.P95 : s.Ms.P50 })
                .ToList();

            double mx = points.Average(p => p.X), my = points.Average(p => p.Y);
            double sxx = points.Sum(p => (p.X - mx) * (p.X - mx));
            double sxy = points.Sum(p => (p.X - mx) * (p.Y - my));
            // If all points share one size, sxx is 0, the slope is 0 and the intercept becomes the
            // mean time.
            double slope = sxx > 0 ? sxy / sxx : 0.0;
            if (slope < 0)
            {
                slope = 0;
            }
            double intercept = my - slope * mx;
            // A negative intercept refits as a line through the origin. Example: points (1, 1) and
            // (2, 3) give slope 2 and intercept -1, which refits to slope 7/5 = 1.4 with zero
            // fixed cost.
            if (intercept < 0)
            {
                intercept = 0;
                double sumXx = points.Sum(p => p.X * p.X);
                slope = sumXx > 0 ? points.Sum(p => p.X * p.Y) / sumXx : 0.0;
            }
            return new LinkModel { FixedMs = intercept, MsPerKb = slope, TimeReadMs = Math.Max(0, timeReadMs), Conservative = conservative };
        }

        /// <summary>
        /// Example: FixedMs 2, MsPerKb 0.5, 5 rows by 100 columns (4 kB), TimeReadMs 1 gives 5 ms.
        /// </summary>
        public double ChunkMs(int rows, int columns) =>
            FixedMs + MsPerKb * rows * columns * 8.0 / 1000.0 + TimeReadMs;

        /// <summary>Highest sustainable column rate: the chunk holds <c>columns * 1000 /
        /// ChunkMs</c> columns per second, bounded by the link fixed cost.</summary>
        public double MaxColumnsPerSecond(int rows)
        {
            int columns = DcReadChunk.Columns(rows);
            double ms = ChunkMs(rows, columns);
            // A zero-cost model reports an unbounded rate.
            return ms > 0 ? columns * 1000.0 / ms : double.PositiveInfinity;
        }

        /// <summary>
        /// RowBytes(rows - 1) is rows * 8 bytes per column.
        /// </summary>
        public double MaxBytesPerSecond(int rows) => MaxColumnsPerSecond(rows) * ThroughputModel.RowBytes(rows - 1);
    }

    /// <summary>A computed row of the mobile <c>Capacity</c> table — one per requested period.
    /// The same shape feeds the detail pane ("Why") and the statistics report.</summary>
    public sealed class CapacityRow
    {
        public double PeriodMs;
        public int Channels;
        public int Rows;
        public double RequiredBytesPerSecond;
        public double AchievableBytesPerSecond;
        public double Headroom;
        public int RingColumns;
        public double RingSeconds;
        public double PollReadMs;
        public double StallBudgetSeconds;
        public DiagLevel Level;
    }

    /// <summary>Throughput arithmetic shared by the standalone rebuild of the mobile sweep
    /// tool and the pre-acquisition estimate: measured numbers vs. this model,
    /// so the restyled tool and the acquisition estimate agree by construction.</summary>
    public static class ThroughputModel
    {
        /// <summary>One <c>FillArray</c> chunk must fit the array with the read completing
        /// before the next chunk (the mobile "to 90%").</summary>
        public const double UsableRingFraction = 0.9;

        /// <summary>Headroom bands for the capacity verdict: comfortable / watch / insufficient.</summary>
        public const double OkHeadroom = 2.0;
        /// <summary>
        /// About 1.43. Headroom above 2 is Ok, above 1.43 is Caution, and otherwise Risk. Exactly 2
        /// is only Caution.
        /// </summary>
        public const double RiskHeadroom = 1.0 / 0.7;

        /// <summary>One full appended column: <c>(channels + 1)</c> eight-byte samples.</summary>
        public static double RowBytes(int channels) => (channels + 1) * 8.0;

        /// <summary>Bytes the controller must sustain for a configuration
        /// (<c>DCChannels * (XARRCount - 1) * 8 / AsyncTime</c>).</summary>
        public static double RequiredBytesPerSecond(int channels, double periodMs) =>
            RowBytes(channels) * 1000.0 / periodMs;

        public static DiagLevel Classify(double headroom)
        {
            if (double.IsNaN(headroom))
            {
                return DiagLevel.Note;
            }
            if (headroom > OkHeadroom)
            {
                return DiagLevel.Ok;
            }
            return headroom > RiskHeadroom ? DiagLevel.Caution : DiagLevel.Risk;
        }

        /// <summary>Wall-clock reading budget over the time spent in the read: above 1 the
        /// passive acquisition keeps up.</summary>
        public static double PassiveHeadroom(double readSeconds, double wallSeconds) =>
            readSeconds > 0 && wallSeconds > 0 ? wallSeconds / readSeconds : double.NaN;

        /// <summary>One row of the mobile <c>Capacity</c> formula, from a measured chunk read
        /// time: required and achievable bandwidth, headroom, ring residency, and the longest
        /// stall before the ring wraps (<c>XARRCount * Period − AsyncTime − ReadTime</c>,
        /// mobile Record Fast delay default).</summary>
        public static CapacityRow Measured(double periodMs, int channels, int xarrsize, int pollIntervalMs, double pollReadMs)
        {
            if (periodMs <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(periodMs));
            }
            int rows = channels + 1;
            // Sample columns produced per poll interval. For example, a 100 ms poll with a 0.5 ms
            // period gives 200.
            double polls = pollIntervalMs / periodMs;
            // A read time of zero or less means unmeasured, and the bandwidth and headroom fields
            // become NaN.
            bool measured = pollReadMs > 0;
            var row = new CapacityRow
            {
                PeriodMs = periodMs,
                Channels = channels,
                Rows = rows,
                RequiredBytesPerSecond = RequiredBytesPerSecond(channels, periodMs),
                AchievableBytesPerSecond = measured ? RowBytes(channels) * polls * 1000.0 / pollReadMs : double.NaN,
                Headroom = measured ? pollIntervalMs / pollReadMs : double.NaN,
                PollReadMs = measured ? pollReadMs : double.NaN,
                RingColumns = xarrsize > 0 ? xarrsize / rows : 0,
            };
            row.RingSeconds = row.RingColumns * periodMs / 1000.0;
            // Example: xarrsize 1,000,000 and 4 channels give 200,000 columns. At 0.5 ms that is
            // 100 s, and 90 s - 0.1 s - read time remains.
            row.StallBudgetSeconds = row.RingSeconds * UsableRingFraction - pollIntervalMs / 1000.0
                                     - (measured ? pollReadMs / 1000.0 : 0);
            row.Level = Classify(row.Headroom);

            // Mobile overflow test: the polls per ring pass exceed what a chunk covers.
            bool overflow = row.RingColumns > 0 && polls > row.RingColumns * UsableRingFraction;
            // Less than half a second of stall budget forces Risk, whatever the headroom, and even
            // when the headroom is NaN.
            bool starved = row.RingColumns > 0 && row.StallBudgetSeconds < 0.5;
            if (overflow || starved)
            {
                row.Level = DiagLevel.Risk;
            }
            return row;
        }

    }
}
