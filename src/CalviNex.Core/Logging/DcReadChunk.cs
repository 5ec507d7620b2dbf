using System;

namespace CalviNex.Core.Logging
{
    /// <summary>Read/write block width in columns, shared by both copy loops: as many as
    /// <see cref="MaxDoubles"/> allows for the given rows, but no more than half the ring.</summary>
    public static class DcReadChunk
    {
        public const int MaxDoubles = 10_560;
        public const int MinRingColumns = 880;

        public static int Columns(int rows)
        {
            // Rows of zero or less count as one.
            return MaxDoubles / Math.Max(1, rows);
        }

        /// <summary>Both constraints applied, and never less than one column.</summary>
        public static int Columns(int rows, int ringColumns)
        {
            // Rows 8 and ring 880 give min(1320, 440) = 440. A ring under two columns gives 0,
            // which is raised to 1.
            return Math.Max(1, Math.Min(Columns(rows), ringColumns / 2));
        }
    }
}
