/*
 * Writes one record file and its summary companion. Raw rows go straight to the record file, and
 * each group of rowsPerRecord rows is reduced to a per-channel min, max and mean record in the
 * summary, which is also passed to BucketWritten. The constructor creates both files new and
 * writes their headers. WriteRows and WriteNanRows append rows and feed the bucket accumulator,
 * and Dispose writes any partial last bucket before closing both streams. NextSampleIndex and
 * LastTime give the sample index and the time where the written data ends.
 */
using System;
using System.IO;

namespace CalviNex.Core.Logging
{
    // Owns one .record file and its summary companion.
    public sealed class AvrecWriter : IDisposable
    {
        public string RecordPath { get; private set; }
        public string SummaryPath { get; private set; }
        public AvrecHeader Header { get { return _header; } }
        public long RowCount { get; private set; }
        public double LastTime { get; private set; } = double.NaN;

        // sample index of the bucket's first row, its row count, and min/max/mean per channel
        public delegate void BucketHandler(long firstSampleIndex, int rows, double[] minMaxMean, long[] counts);
        /// <summary>
        /// The arrays passed are the writer's own buffers, which are reset or overwritten after the
        /// call returns, so a handler must copy anything it keeps.
        /// </summary>
        public BucketHandler BucketWritten { get; set; }

        /// <summary>
        /// For example, a first index of 5000 after 120 rows gives 5120.
        /// </summary>
        public long NextSampleIndex { get { return _header.FirstSampleIndex + RowCount; } }

        private const int BufferBytes = 1 << 20;
        private readonly FileStream _rec, _sum;
        private readonly AvrecHeader _header;
        private readonly int _cols;
        private readonly int _rowsPerRecord;
        private readonly double[] _min, _max, _sumv;
        private readonly long[] _cnt;
        private int _bucketRows;
        private long _buckets;
        private readonly byte[] _recordBytes;
        private readonly double[] _record;
        /// <summary>
        /// A reused staging buffer for the row bytes, replaced by a larger one when a call needs
        /// more.
        /// </summary>
        private byte[] _scratch = new byte[64 * 1024];

        public AvrecWriter(string recordPath, AvrecHeader header)
        {
            _header = header;
            _cols = header.Columns;
            // One summary record covers about one second of samples: a 10 ms period gives 100 rows
            // and a 4 ms period 250. Periods long enough to round to 0 still give 1.
            _rowsPerRecord = Math.Max(1, (int)Math.Round(1000.0 / header.ActualPeriodMs));
            RecordPath = recordPath;
            SummaryPath = ZaltevexFileNames.SummaryPathFor(recordPath);

            byte[] hdr = header.ToBytes();
            Directory.CreateDirectory(Path.GetDirectoryName(recordPath));
            // CreateNew makes an existing file an error instead of overwriting it.
            _rec = new FileStream(recordPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, BufferBytes);
            try
            {
                _sum = new FileStream(SummaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 64 * 1024);
            }
            catch
            {
                // If the summary cannot be created, the record file just made is closed and
                // removed, so no record is left without its summary.
                _rec.Dispose();
                TryDelete(recordPath);
                throw;
            }

            _rec.Write(hdr, 0, hdr.Length);
            byte[] sum = new AvsumHeader
            {
                ChannelCount = header.ChannelCount,
                RowsPerRecord = _rowsPerRecord,
                SessionId = header.SessionId,
                FileSequence = header.FileSequence,
                FirstSampleIndex = header.FirstSampleIndex,
            }.ToBytes();
            _sum.Write(sum, 0, sum.Length);

            int n = header.ChannelCount;
            _min = new double[n]; _max = new double[n]; _sumv = new double[n]; _cnt = new long[n];
            // Holds the min, max and mean of each channel, interleaved as three doubles per
            // channel, together with its byte form for writing.
            _record = new double[n * 3];
            _recordBytes = new byte[n * 3 * 8];
            ResetBucket();
        }

        // data is a flat row-major block of whole rows; column 0 is the TIME stamp and the
        // following columns are the declared channels (NaN for anything not captured).
        public void WriteRows(double[] data, int offset, int rows)
        {
            if (rows <= 0) return;
            int bytes = rows * _cols * sizeof(double);
            if (_scratch.Length < bytes) _scratch = new byte[bytes];
            // offset counts doubles, so it is scaled to bytes for the copy. The raw bytes are
            // written before the rows are accumulated.
            Buffer.BlockCopy(data, offset * sizeof(double), _scratch, 0, bytes);
            _rec.Write(_scratch, 0, bytes);
            for (int r = 0; r < rows; r++) Accumulate(data, offset + r * _cols);
            RowCount += rows;
            // LastTime is column 0 of the last row written.
            LastTime = data[offset + (rows - 1) * _cols];
        }

        // A gap: rows whose time is known but whose measured channels are all NaN, so the time
        // axis has no silent hole.
        public void WriteNanRows(double firstTime, double period, long rows)
        {
            // One NaN-filled batch of at most 1024 rows is reused, and each pass rewrites only
            // column 0. Times are firstTime + k*period across all batches; for example, firstTime
            // 100 and period 10 give 100, 110, 120 and so on.
            double[] row = new double[Math.Min(rows, 1024) * _cols];
            for (int i = 0; i < row.Length; i++) row[i] = double.NaN;
            long done = 0;
            while (done < rows)
            {
                int n = (int)Math.Min(1024, rows - done);
                for (int i = 0; i < n; i++) row[i * _cols] = firstTime + (done + i) * period;
                WriteRows(row, 0, n);
                done += n;
            }
        }

        private void Accumulate(double[] data, int rowStart)
        {
            // Column 0 is skipped. NaN values are left out of min, max, sum and count, so a mean
            // uses only captured values.
            for (int c = 0; c < _min.Length; c++)
            {
                double v = data[rowStart + 1 + c];
                if (double.IsNaN(v)) continue;
                if (v < _min[c]) _min[c] = v;
                if (v > _max[c]) _max[c] = v;
                _sumv[c] += v;
                _cnt[c]++;
            }
            // A full bucket is written at once, so bucket boundaries follow sample counts, not the
            // boundaries of write calls.
            if (++_bucketRows >= _rowsPerRecord) FlushBucket();
        }

        private void FlushBucket()
        {
            // An empty bucket writes nothing, so the partial last bucket flushed by Dispose keeps
            // the summary at rows divided by rowsPerRecord, rounded up.
            if (_bucketRows == 0) return;
            for (int c = 0; c < _min.Length; c++)
            {
                bool any = _cnt[c] > 0;
                // A channel with no non-NaN value in the bucket stores NaN for all three
                // statistics.
                _record[c * 3] = any ? _min[c] : double.NaN;
                _record[c * 3 + 1] = any ? _max[c] : double.NaN;
                _record[c * 3 + 2] = any ? _sumv[c] / _cnt[c] : double.NaN;
            }
            Buffer.BlockCopy(_record, 0, _recordBytes, 0, _recordBytes.Length);
            _sum.Write(_recordBytes, 0, _recordBytes.Length);
            var h = BucketWritten;
            // The bucket's first sample index comes from the bucket count. For example, first
            // index 5000, 100 rows per record and _buckets = 2 give 5200.
            if (h != null) h(_header.FirstSampleIndex + _buckets * _rowsPerRecord, _bucketRows, _record, _cnt);
            _buckets++;
            ResetBucket();
        }

        private void ResetBucket()
        {
            for (int c = 0; c < _min.Length; c++)
            {
                _min[c] = double.PositiveInfinity;
                _max[c] = double.NegativeInfinity;
                _sumv[c] = 0;
                _cnt[c] = 0;
            }
            _bucketRows = 0;
        }

        public void Flush(bool toDisk)
        {
            _rec.Flush(toDisk);
            _sum.Flush(toDisk);
        }

        public void Dispose()
        {
            // The last bucket and a flush to disk are tried first, and finally still closes both
            // streams if either throws.
            try { FlushBucket(); Flush(true); }
            finally { _rec.Dispose(); _sum.Dispose(); }
        }

        private static void TryDelete(string path)
        {
            try { File.Delete(path); } catch { }
        }
    }
}
