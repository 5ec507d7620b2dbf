using System;

namespace CalviNex.Core.Logging
{
    /// <summary>Severity of a driver diagnostic line rendered into the log catalog.</summary>
    public enum LogLevel { Info, Warn, Error }

    /// <summary>Asynchronous-scan kind in the catalog: one channel, or the whole channel set.</summary>
    public enum AsyncKind { Scalar, Vector }

    /// <summary>One time-bucketed chunk of the per-array summary for range reads (DESIGN.md
    /// §10.4: adaptive displays can reduce reads over a range to min/max/mean buckets).</summary>
    public struct SummaryPoint
    {
        public DateTime Utc;
        public double Min;
        public double Max;
        public double Mean;
    }
}
