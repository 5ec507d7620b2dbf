using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using CalviNex.Core.Logging;

namespace CalviNex.Core.Reading
{
    /// <summary>
    /// Exports one inspection range to CSV. LocalTime is local time
    /// (`yyyy-MM-dd HH:mm:ss.ffff`); TIME is the raw controller-time column, written
    /// round-trip. An async channel's cell is filled only on rows that carry an async
    /// sample; a missing or NaN value leaves its cell empty. Cells are written with
    /// <see cref="CultureInfo.InvariantCulture"/>.
    /// </summary>
    public static class CsvExporter
    {
        public const string LocalTimeFormat = "yyyy-MM-dd HH:mm:ss.ffff";
        private const int ChunkRows = 4096;

        /// <summary>
        /// About 40 bytes per row for the two time columns plus 19 per channel. Example: 1000 rows
        /// with 3 channels gives 1000 × 97 = 97,000 bytes.
        /// </summary>
        public static long EstimateBytes(long rows, int channels) => rows * (40L + 19L * channels);

        /// <returns>Rows exported.</returns>
        public static long Export(LogRange range, double startSeconds, double endSeconds,
            int[] channels, string path, Action<double> progress = null,
            CancellationToken cancel = default(CancellationToken))
        {
            var inv = CultureInfo.InvariantCulture;
            long totalRows = range.RowCount(startSeconds, endSeconds);
            string tmp = path + ".tmp";
            long exported = 0;
            try
            {
                // Written with a UTF-8 byte-order mark and a 1 MiB buffer into ".tmp". The target
                // path is only touched once the whole file is complete.
                using (var writer = new StreamWriter(tmp, false, new System.Text.UTF8Encoding(true), 1024 * 1024))
                {
                    writer.NewLine = "\r\n";
                    var header = new System.Text.StringBuilder("LocalTime,TIME");
                    foreach (int c in channels)
                    {
                        RangeChannel rc = range.Channels[c];
                        header.Append(',').Append(Quote(string.IsNullOrWhiteSpace(rc.Unit)
                            ? rc.DisplayName : rc.DisplayName + " (" + rc.Unit + ")"));
                    }
                    writer.WriteLine(header.ToString());

                    // One row buffer; AVREC rows are read 4096 at a time, and the async
                    // cursor only ever moves forward, so the whole export is O(rows).
                    var line = new System.Text.StringBuilder(1024);
                    // Sized for 4096 rows of up to 65 values each: the time column plus 64
                    // channels.
                    var buffer = new double[ChunkRows * 65];
                    foreach (LogRange.Segment seg in range.Segments)
                    {
                        long first, last;
                        if (!LogRange.RowsIn(seg, startSeconds, endSeconds, out first, out last)) continue;
                        AvrecHeader file = seg.Data.Header;
                        int columns = file.Columns;

                        int[] columnOf = channels.Select(c => seg.ColumnOf[c]).ToArray();
                        bool[] isAsync = channels.Select(c => range.Channels[c].IsAsync).ToArray();
                        int ai = 0;
                        while (ai < seg.AsyncRows.Length && seg.AsyncRows[ai] < first) ai++;

                        long row = first;
                        while (row < last)
                        {
                            cancel.ThrowIfCancellationRequested();
                            int rows = (int)Math.Min(ChunkRows, last - row);
                            seg.Data.ReadRows(row, rows, buffer);
                            for (int i = 0; i < rows; i++)
                            {
                                int baseIdx = i * columns;
                                // Column 0 of each row is controller time in milliseconds.
                                // Example: a t that is 1500 ms past FirstRowControllerTime gives
                                // FirstRowUtc + 1.5 s, shown in local time.
                                double t = buffer[baseIdx];
                                DateTime local = file.FirstRowUtc
                                    .AddTicks((long)Math.Round((t - file.FirstRowControllerTime) * TimeSpan.TicksPerMillisecond))
                                    .ToLocalTime();
                                line.Clear();
                                line.Append(local.ToString(LocalTimeFormat, inv)).Append(',');
                                line.Append(t.ToString("R", inv));

                                int asyncSample = -1;
                                while (ai < seg.AsyncRows.Length && seg.AsyncRows[ai] < row + i) ai++;
                                // Only a row that exactly matches gets the sample. When several
                                // samples map to the same row, the first one is used and the rest
                                // are skipped on the next row.
                                if (ai < seg.AsyncRows.Length && seg.AsyncRows[ai] == row + i)
                                    asyncSample = seg.AsyncSamples[ai];

                                for (int k = 0; k < channels.Length; k++)
                                {
                                    line.Append(',');
                                    if (isAsync[k])
                                    {
                                        if (asyncSample >= 0)
                                        {
                                            double v = range.AsyncValue(channels[k], asyncSample);
                                            if (!double.IsNaN(v)) line.Append(v.ToString("R", inv));
                                        }
                                    }
                                    else if (columnOf[k] >= 0)
                                    {
                                        // The +1 skips the time column. A channel this file lacks
                                        // (columnOf < 0) leaves its cell empty.
                                        double v = buffer[baseIdx + columnOf[k] + 1];
                                        if (!double.IsNaN(v)) line.Append(v.ToString("R", inv));
                                    }
                                }
                                writer.WriteLine(line.ToString());
                            }
                            row += rows;
                            exported += rows;
                            // Progress is a fraction from 0 to 1 of the rows counted up front. No
                            // progress is reported when the range holds no rows.
                            if (progress != null && totalRows > 0) progress(exported / (double)totalRows);
                        }
                    }
                }
                // There is a moment between Delete and Move when no file exists at the target
                // path.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                return exported;
            }
            catch
            {
                // Only IOException from the cleanup is swallowed, so the original exception is the
                // one rethrown.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) { }
                throw;
            }
        }

        private static string Quote(string text)
        {
            // A field containing a comma, a quote or a line break is wrapped in quotes, with inner
            // quotes doubled.
            return text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
                ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        }
    }
}
