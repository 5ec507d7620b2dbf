using System;

namespace CalviNex.Core.Logging
{
    /// <summary>One time-bucketed chunk of the per-array summary for range reads (DESIGN.md
    /// §10.4: adaptive displays can reduce reads over a range to min/max/mean buckets).</summary>
    public struct SummaryPoint
    {
        /// <summary>
        /// Time of the bucket in UTC. The three values below summarise that bucket's samples.
        /// </summary>
        public DateTime Utc;
        public double Min;
        public double Max;
        public double Mean;
    }
}
