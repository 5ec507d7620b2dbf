using System.Diagnostics.CodeAnalysis;

namespace CalviNex.Core.Reading
{
    /// <summary>
    /// Per-channel summary of a column range, as stored in the driver's <c>MinMaxArray</c>
    /// (second read mode: constant-time reads for usable Y autoscaling).
    /// </summary>
    public struct ChannelStats
    {
        public double Min;
        public double Max;
        /// <summary>
        /// While a read accumulates, Mean holds the running sum; it is divided by Count at the end.
        /// Count 0 means no valid sample, and Min, Max and Mean are then NaN.
        /// </summary>
        public double Mean;
        public long Count;
    }

    /// <summary>Read modes of <c>GetPutArrayMultiChannelRange</c>.</summary>
    public enum RangeReadMode
    {
        /// <summary>Final mode: skip the per-row work the selected channels do not need.</summary>
        Raw,

        /// <summary>First intermediate mode: correct selected min/max when a row mixes good
        /// and VAL_FILL1 samples; costs bandwidth like a raw read.</summary>
        MinMaxFromData,

        /// <summary>Second intermediate mode: <c>GetDCMinMax</c> summary — constant time,
        /// but mixed-good/invalid rows keep their good statistics.</summary>
        MinMaxFromSummary,
    }
}
