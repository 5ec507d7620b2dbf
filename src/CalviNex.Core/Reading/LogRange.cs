/*
 * Merges a set of recorded log files into one timeline measured in seconds from the earliest first
 * row, and answers windowed reads, statistics and point lookups over it. Open sorts the files by
 * start time and opens a reader for each file that has rows. It builds a shared channel list and a
 * per-file column map, then loads any companion async samples into sorted per-channel tracks. Read
 * picks raw rows or per-pixel min/max depending on how many rows fall in view, and can take whole
 * blocks from a summary file when columns are wide. Every query runs under one lock because all
 * reads share the same scratch buffers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalviNex.Core.Logging;

namespace CalviNex.Core.Reading
{
    /// <summary>
    /// Built only through Open and owns the file readers of its segments until Dispose. Row n of a
    /// segment sits at StartSeconds + n·Period on the shared timeline.
    /// </summary>
    public sealed class LogRange : IDisposable
    {
        /// <summary>
        /// Pixel columns at least this many seconds wide may take min/max/mean from a segment's
        /// summary file instead of scanning rows.
        /// </summary>
        const double SummaryColumnSeconds = 1;
        /// <summary>
        /// Read returns raw rows while the rows in view are at most this many per pixel. Beyond
        /// that it returns min/max pairs per pixel.
        /// </summary>
        const int RawSamplesPerPixel = 4;
        /// <summary>
        /// Rows fetched per ReadRows call when scanning, which sizes the _rows buffer.
        /// </summary>
        const int ChunkRows = 4096;
        /// <summary>
        /// Summary records fetched per ReadRecords call, which sizes the _records buffer.
        /// </summary>
        const int ChunkRecords = 1024;

        /// <summary>
        /// Earliest first-row time over the opened files. It stays default when no file had rows.
        /// </summary>
        public DateTime StartUtc { get; private set; }
        /// <summary>
        /// Latest last-row time over the opened files, so DurationSeconds covers the whole last row
        /// of the latest file.
        /// </summary>
        public DateTime EndUtc { get; private set; }
        public double DurationSeconds { get; private set; }
        /// <summary>
        /// Smallest sampling period among the opened files. It sets the raw grid step and the
        /// raw-versus-min/max threshold.
        /// </summary>
        public double BasePeriodSeconds { get; private set; }
        /// <summary>
        /// Recorded channels come first, in first-seen order across files, followed by any async
        /// channels. A channel's Index equals its position here.
        /// </summary>
        public IList<RangeChannel> Channels { get; private set; }
        /// <summary>
        /// Counts only the files that opened and had rows, not every file passed to Open.
        /// </summary>
        public int FileCount { get { return _segments.Count; } }
        /// <summary>
        /// One message per file that was skipped: a recording that could not be opened, an async
        /// file that failed to read, or an async file belonging to another recording.
        /// </summary>
        public IList<string> Problems { get; private set; }
        internal IList<Segment> Segments { get { return _segments; } }

        /// <summary>
        /// Times of every kept async sample on the timeline, in ascending order. AsyncAtOrBefore
        /// runs its binary search over this array.
        /// </summary>
        double[] _asyncSeconds = new double[0];
        /// <summary>
        /// One array per async channel, indexed the same way as _asyncSeconds. NaN marks a sample
        /// whose file lacked that channel.
        /// </summary>
        double[][] _asyncValues = new double[0][];
        // How long an async sample is held; beyond it the reader has "no data".
        double _asyncHoldSeconds;

        /// <summary>
        /// Serialises every query and Dispose, because _rows and _records are reused scratch space
        /// that concurrent reads would overwrite.
        /// </summary>
        readonly object _gate = new object();
        readonly List<Segment> _segments = new List<Segment>();
        /// <summary>
        /// Scratch for raw rows. Each record has its controller time in the first slot and channel
        /// values after it, which is why column lookups add one.
        /// </summary>
        readonly double[] _rows = new double[ChunkRows * 65];
        /// <summary>
        /// Scratch for summary records, with three doubles per channel in each record: minimum,
        /// maximum and mean.
        /// </summary>
        readonly double[] _records = new double[ChunkRecords * 64 * 3];
        bool _disposed;

        /// <summary>
        /// Private, so the only way to get an instance is Open, which fills Problems and Channels
        /// before anything else uses them.
        /// </summary>
        LogRange()
        {
        }

        /// <summary>
        /// Cancellation or any unexpected failure disposes the readers opened so far and rethrows.
        /// Open failures of a single file only add to Problems.
        /// </summary>
        public static LogRange Open(IEnumerable<RecordedFile> files, System.Threading.CancellationToken cancel = new System.Threading.CancellationToken())
        {
            var result = new LogRange { Problems = new List<string>(), Channels = new List<RangeChannel>() };
            try
            {
                var keys = new Dictionary<string, RangeChannel>(StringComparer.OrdinalIgnoreCase);
                var start = DateTime.MaxValue;
                var end = DateTime.MinValue;
                var period = double.PositiveInfinity;
                // Files are taken in start order, so channels first seen in earlier files get
                // lower indices.
                foreach (var file in files.OrderBy(f => f.StartUtc))
                {
                    cancel.ThrowIfCancellationRequested();
                    AvrecReader data;
                    try
                    {
                        data = new AvrecReader(file.Path);
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
                    {
                        // A file that cannot be opened is reported and skipped; keep the rest.
                        result.Problems.Add(file.Path + ": " + e.Message);
                        continue;
                    }
                    var header = data.Header;
                    var seconds = header.ActualPeriodMs / 1000d;
                    long first = 0;
                    // An empty recording is closed at once and never becomes a segment. It does
                    // not count in FileCount.
                    long rows = data.Rows;
                    if (rows <= first)
                    {
                        data.Dispose();
                        continue;
                    }
                    var segment = new Segment
                    {
                        Data = data,
                        File = file,
                        Period = seconds,
                        FirstRow = first,
                        EndRow = rows,
                        Summary = AvsumReader.TryOpen(file.Path, header),
                        ColumnOf = new int[0]
                    };
                    result._segments.Add(segment);
                    var up = header.FirstRowUtc.AddSeconds(first * seconds);
                    // Time of the last row, rounded to whole ticks. Example: 1000 rows at 10 ms
                    // put it 9.99 s after the first row.
                    var down = header.FirstRowUtc.AddTicks((long)Math.Round((rows - 1) * header.ActualPeriodMs * TimeSpan.TicksPerMillisecond));
                    if (up < start) start = up;
                    if (down > end) end = down;
                    if (seconds < period) period = seconds;
                    foreach (var channel in header.Channels)
                    {
                        var key = channel.Variable;
                        // Keys compare case-insensitively, so a variable spelled differently in
                        // case across files maps to one channel.
                        if (!keys.ContainsKey(key))
                        {
                            var entry = new RangeChannel { Index = result.Channels.Count, Variable = channel.Variable, Unit = channel.Unit };
                            keys[key] = entry;
                            result.Channels.Add(entry);
                        }
                    }
                }
                // With no usable segment, StartUtc, EndUtc and DurationSeconds keep their
                // defaults, BasePeriodSeconds stays 0, and no async data is loaded.
                if (result._segments.Count == 0)
                    return result;
                result.StartUtc = start;
                result.EndUtc = end;
                result.DurationSeconds = (end - start).TotalSeconds;
                result.BasePeriodSeconds = period;
                foreach (var s in result._segments)
                    s.StartSeconds = (s.Data.Header.FirstRowUtc - start).TotalSeconds;
                // Runs before the column maps are built because it appends async channels to
                // Channels, and ColumnOf must be sized for the full list.
                result.LoadAsync(keys, cancel);
                foreach (var s in result._segments)
                {
                    s.ColumnOf = new int[result.Channels.Count];
                    for (var c = 0; c < s.ColumnOf.Length; c++)
                    {
                        var want = result.Channels[c];
                        // FindIndex yields -1 where the file lacks the channel. Readers skip such
                        // columns and leave the value NaN.
                        s.ColumnOf[c] = s.Data.Header.Channels.FindIndex(ch => string.Equals(ch.Variable, want.Key, StringComparison.OrdinalIgnoreCase));
                    }
                }
                return result;
            }
            catch
            {
                result.Dispose();
                throw;
            }
        }

        /// <summary>The async track. Each async file keeps its own sample times, and a track only spans
        /// the Start it belongs to (SessionId + FileSequence). Times land as the timeline's doubles,
        /// reconstructed from the stored timestamps exactly once here.</summary>
        void LoadAsync(Dictionary<string, RangeChannel> keys, System.Threading.CancellationToken cancel)
        {
            // times and rows grow in file order. They are sorted together only once every file has
            // been read.
            var times = new List<double>();
            var rows = new List<double[]>();
            var added = new List<RangeChannel>();
            // For each segment, pairs of a nearest recording row and an insertion index into
            // times. The insertion indices are translated to sorted positions at the end.
            var attached = new List<KeyValuePair<Segment, List<KeyValuePair<long, int>>>>();
            var hold = 0.0;
            foreach (var s in _segments)
            {
                cancel.ThrowIfCancellationRequested();
                // A missing async file is not a problem: the segment simply contributes no async
                // samples.
                var path = ZaltevexFileNames.AsyncPathFor(s.File.Path);
                if (!File.Exists(path))
                    continue;
                AsyncData async;
                try
                {
                    async = AsyncReader.ReadFile(path);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException)
                {
                    Problems.Add(path + ": " + e.Message);
                    continue;
                }
                var header = s.Data.Header;
                // An async file must carry the same session and sequence as its recording.
                // Otherwise its clock offsets would land on the wrong file.
                if (async.Header.SessionId != header.SessionId || async.Header.FileSequence != header.FileSequence)
                {
                    Problems.Add(path + ": " + CoreText.Get("Fmt_AsyncOtherFile"));
                    continue;
                }
                // The hold window is two and a half async intervals, taking the largest over all
                // files. Example: a 200 ms interval holds a sample for 0.5 s.
                hold = Math.Max(hold, 2.5 * async.Header.AsyncIntervalMs / 1000);
                var columns = async.Header.Columns;
                var remap = new int[columns.Count];
                for (var c = 0; c < remap.Length; c++)
                {
                    var meaning = columns[c];
                    // The "async:" prefix keeps async channels apart from recorded channels with
                    // the same variable name in the shared key table.
                    var key = "async:" + meaning.Variable;
                    RangeChannel entry;
                    if (!keys.TryGetValue(key, out entry))
                    {
                        entry = new RangeChannel
                        {
                            Index = Channels.Count,
                            Variable = meaning.Variable,
                            Unit = meaning.Unit,
                            IsAsync = true,
                            AsyncIndex = added.Count
                        };
                        keys[key] = entry;
                        Channels.Add(entry);
                        added.Add(entry);
                    }
                    // Maps each column of this file onto the shared async track index, so files
                    // with different column sets line up.
                    remap[c] = entry.AsyncIndex;
                }
                var sparse = new List<KeyValuePair<long, int>>();
                double recordMs = header.ActualPeriodMs;
                for (var i = 0; i < async.Rows; i++)
                {
                    // Milliseconds between the sample's controller time and the recording's first
                    // row, both on the controller clock.
                    double offset = async.TimeStart[i] - header.FirstRowControllerTime;
                    var seconds = s.StartSeconds + offset / 1000d;
                    // Samples more than the hold window outside the timeline can never be shown,
                    // so they are dropped.
                    if (seconds < -hold || seconds > DurationSeconds + hold)
                        continue;
                    var values = new double[remap.Length];
                    for (var c = 0; c < remap.Length; c++)
                        values[c] = async.Values[c][i];
                    // Pairs the nearest recording row with the sample's insertion index. Example:
                    // an offset of 25 ms at a 10 ms period rounds to row 3, since 2.5 rounds to
                    // even and then up here only by Math.Round's banker's rule (2.5 gives 2).
                    sparse.Add(new KeyValuePair<long, int>((long)Math.Round(offset / recordMs), times.Count));
                    times.Add(seconds);
                    rows.Add(Remap(values, remap));
                }
                attached.Add(new KeyValuePair<Segment, List<KeyValuePair<long, int>>>(s, sparse));
            }
            if (times.Count == 0)
                return;
            var count = times.Count;
            var total = added.Count;
            var order = Enumerable.Range(0, count).ToArray();
            var sortedSeconds = times.ToArray();
            // Sorts the times and, in step with them, the insertion indices. Afterwards order[i]
            // is the insertion index of the i-th earliest sample.
            Array.Sort(sortedSeconds, order);
            var position = new int[count];
            // Inverse permutation: position[insertion index] gives the sorted index. It is used to
            // translate the per-segment pairs.
            for (var i = 0; i < count; i++)
                position[order[i]] = i;
            _asyncSeconds = sortedSeconds;
            _asyncValues = new double[total][];
            for (var c = 0; c < total; c++)
            {
                var track = new double[count];
                for (var i = 0; i < count; i++)
                {
                    var row = rows[order[i]];
                    // Rows from files that lacked the higher async channels are narrower than
                    // total. The missing tracks read NaN.
                    track[i] = c < row.Length ? row[c] : double.NaN;
                }
                _asyncValues[c] = track;
            }
            _asyncHoldSeconds = hold;
            foreach (var attachment in attached)
            {
                // Parallel arrays per segment: the recording row of each async sample and that
                // sample's index in the sorted tracks.
                attachment.Key.AsyncRows = attachment.Value.Select(r => r.Key).ToArray();
                attachment.Key.AsyncSamples = attachment.Value.Select(r => position[r.Value]).ToArray();
            }
        }

        /// <summary>A file's track widens to the union; a file without that async reads as NaN. No
        /// interpolation, ever: the hold window belongs to the lookup, not to the stored data.</summary>
        static double[] Remap(double[] fileValues, int[] map)
        {
            var width = 0;
            // The width comes from this file's own map only. Later files may widen the track,
            // which LoadAsync covers with NaN.
            foreach (var target in map) width = Math.Max(width, target + 1);
            var result = new double[width];
            // Any slot this file does not map to remains NaN.
            for (var i = 0; i < width; i++) result[i] = double.NaN;
            for (var c = 0; c < map.Length; c++)
                result[map[c]] = fileValues[c];
            return result;
        }

        /// <summary>
        /// Binary search over the sorted async times for the last sample at or before the given
        /// time. It returns -1 when every sample is later or there are none.
        /// </summary>
        int AsyncAtOrBefore(double seconds)
        {
            var lo = 0;
            var hi = _asyncSeconds.Length - 1;
            var result = -1;
            while (lo <= hi)
            {
                var mid = (lo + hi) / 2;
                if (_asyncSeconds[mid] <= seconds) { result = mid; lo = mid + 1; }
                else hi = mid - 1;
            }
            return result;
        }

        /// <summary>An async sample is held on the timeline until the next one arrives; past the hold
        /// window (or past either end) the reader must show nothing, not a value from a dead controller.</summary>
        double AsyncHeld(int asyncIndex, double seconds)
        {
            var i = AsyncAtOrBefore(seconds);
            // A sample older than the hold window no longer counts. Example: with a 0.5 s hold, a
            // sample at 10.0 s answers up to 10.5 s and gives NaN at 10.6 s.
            if (i < 0 || seconds - _asyncSeconds[i] > _asyncHoldSeconds)
                return double.NaN;
            return _asyncValues[asyncIndex][i];
        }

        /// <summary>An async channel has no rows to draw. At the overview each column takes the min and max of
        /// the samples held in its span, or none when the span holds no sample: the reader's no-data gap.</summary>
        void FillAsync(RangeWindow window, double start, double end, int[] channels)
        {
            for (var c = 0; c < channels.Length; c++)
            {
                var channel = Channels[channels[c]];
                if (!channel.IsAsync)
                    continue;
                var asyncIndex = channel.AsyncIndex;
                var values = new double[window.Count];
                // In raw mode each grid point takes the value held at that instant.
                if (window.Mode == RangeReadMode.Raw)
                {
                    for (var k = 0; k < window.Count; k++)
                        values[k] = AsyncHeld(asyncIndex, window.GridStart + k * window.GridStep);
                }
                else
                {
                    // Min/max windows store two values per column, so the column count and width
                    // are recovered from Count and GridStep.
                    var columns = window.Count / 2;
                    var step = window.GridStep * 2;
                    // Starts scanning after the sample already covered by the held value at the
                    // first column's start. The index only moves forward across columns.
                    var s = AsyncAtOrBefore(window.GridStart) + 1;
                    for (var col = 0; col < columns; col++)
                    {
                        var columnStart = window.GridStart + col * step;
                        var columnEnd = columnStart + step;
                        var lo = double.PositiveInfinity;
                        var hi = double.NegativeInfinity;
                        // Seeds the column with the value still held at its left edge, so a steady
                        // signal without new samples still draws.
                        var held = AsyncHeld(asyncIndex, columnStart);
                        if (!double.IsNaN(held)) { lo = hi = held; }
                        // Consumes samples before the column's right edge. The same index carries
                        // into the next column.
                        while (s < _asyncSeconds.Length && _asyncSeconds[s] < columnEnd)
                        {
                            var value = _asyncValues[asyncIndex][s];
                            if (!double.IsNaN(value))
                            {
                                if (value < lo) lo = value;
                                if (value > hi) hi = value;
                            }
                            s++;
                        }
                        // Holds only when some value was added, because lo starts at +∞ and hi at
                        // -∞.
                        var any = hi >= lo;
                        values[col * 2] = any ? lo : double.NaN;
                        values[col * 2 + 1] = any ? hi : double.NaN;
                    }
                }
                // Replaces whatever the row readers put in this slot, on the same grid as the
                // recorded channels.
                window.Values[c] = values;
                // Statistics use every async sample in [start, end], independent of the display
                // grid and of the hold window.
                AddAsyncStats(ref window.Stats[c], asyncIndex, start, end);
            }
        }

        void AddAsyncStats(ref ChannelStats stats, int asyncIndex, double start, double end)
        {
            // The small epsilon makes a sample exactly at start count. The first index is the one
            // after the last sample lying strictly before start.
            var lo = AsyncAtOrBefore(start - 1e-9) + 1;
            for (var s = lo; s < _asyncSeconds.Length && _asyncSeconds[s] <= end; s++)
            {
                var value = _asyncValues[asyncIndex][s];
                if (!double.IsNaN(value))
                    Add(ref stats, value, value, value, 1);
            }
        }

        /// <summary>A timeline position as UTC.</summary>
        public DateTime TimeAt(double seconds)
        {
            // Rounded to whole ticks, the resolution of DateTime.
            return StartUtc.AddTicks((long)Math.Round(seconds * TimeSpan.TicksPerSecond));
        }

        // Sample n of a file is always at FirstRowUtc + n·period, whichever rate it was written at.
        public RangeWindow Read(double startSeconds, double endSeconds, int pixelWidth, int[] channels, System.Threading.CancellationToken cancel = new System.Threading.CancellationToken())
        {
            lock (_gate)
            {
                if (_disposed) throw new ObjectDisposedException("LogRange");
                // Clamps the request into the timeline and guards against a zero or negative pixel
                // width.
                if (pixelWidth < 1) pixelWidth = 1;
                if (startSeconds < 0) startSeconds = 0;
                if (endSeconds > DurationSeconds) endSeconds = DurationSeconds;
                var span = endSeconds - startSeconds;
                var result = new RangeWindow { Stats = NewStats(channels.Length), Values = new double[channels.Length][] };
                // Returns an empty window with a nonzero step when there is nothing to read,
                // including a start past the end after clamping.
                if (_segments.Count == 0 || !(BasePeriodSeconds > 0) || channels.Length == 0 || span < 0)
                {
                    result.GridStep = 1;
                    for (var c = 0; c < channels.Length; c++)
                        result.Values[c] = new double[0];
                    return result;
                }
                // Rows in view at the finest period. Example: 10 s at 10 ms gives 1001 rows. At
                // 300 px the limit is 1200, so raw is used; at 200 px it is 800, so min/max is
                // used.
                var rowsInView = span / BasePeriodSeconds + 1;
                if (rowsInView <= pixelWidth * (double)RawSamplesPerPixel)
                    ReadRaw(result, startSeconds, endSeconds, channels, cancel);
                else
                    ReadMinMax(result, startSeconds, span, pixelWidth, channels, cancel);
                FillAsync(result, startSeconds, endSeconds, channels);
                // Turns accumulated sums into means and marks empty channels NaN. It must run
                // after both the row and async passes.
                FinishStats(result.Stats);
                return result;
            }
        }

        /// <summary>This path skips the drawing min/max packing and samples one row in <paramref name="stride"/>:
        /// base grid points (period x stride) tiling the whole span as NaN placeholders, filled from recording
        /// rows wherever one falls within half a period. Statistics count only the provided rows.</summary>
        public RangeWindow ReadSamples(double startSeconds, double endSeconds, int[] channels, int stride, System.Threading.CancellationToken cancel = new System.Threading.CancellationToken())
        {
            // Statistics here count only rows that land on a grid point. Skipped rows of the
            // stride never count.
            lock (_gate)
            {
                if (_disposed) throw new ObjectDisposedException("LogRange");
                if (stride < 1) stride = 1;
                if (startSeconds < 0) startSeconds = 0;
                if (endSeconds > DurationSeconds) endSeconds = DurationSeconds;
                var result = new RangeWindow { Mode = RangeReadMode.Raw, Stats = NewStats(channels.Length), Values = new double[channels.Length][] };
                var step = BasePeriodSeconds;
                // First grid point at or after start. The epsilon stops a start sitting on a grid
                // point from being pushed one step later.
                var gridStart = step > 0 ? Math.Ceiling(startSeconds / step - 1e-9) * step : 0;
                var spacing = step * stride;
                // Grid points from gridStart up to end. Example: period 0.01, stride 10, start
                // 0.005, end 1.0 gives gridStart 0.01, spacing 0.1 and 10 points (0.01 … 0.91).
                var count = _segments.Count == 0 || !(step > 0) || endSeconds < gridStart ? 0 : (int)Math.Floor((endSeconds - gridStart) / spacing + 1e-9) + 1;
                result.GridStart = gridStart;
                result.GridStep = spacing > 0 ? spacing : 1;
                result.Count = count;
                for (var c = 0; c < channels.Length; c++)
                {
                    result.Values[c] = new double[count];
                    for (var k = 0; k < count; k++) result.Values[c][k] = double.NaN;
                }
                if (count == 0 || channels.Length == 0) return result;
                // The last grid point, so RowsIn only returns rows that can map to one.
                var gridEnd = gridStart + (count - 1) * spacing;
                foreach (var s in _segments)
                {
                    long first, fence;
                    if (!RowsIn(s, gridStart, gridEnd, out first, out fence)) continue;
                    var recordWidth = s.Data.Header.Columns;
                    var columnOf = Columns(s, channels);
                    if (stride == 1)
                    {
                        // Native rate: every sample is kept, so scanning whole chunks beats one random read
                        // per grid point.
                        for (var row = first; row < fence; )
                        {
                            cancel.ThrowIfCancellationRequested();
                            var read = (int)Math.Min(ChunkRows, fence - row);
                            s.Data.ReadRows(row, read, _rows);
                            for (var i = 0; i < read; i++)
                            {
                                // Each row goes to the nearest grid point. With rows of several
                                // files landing on one point, the later row written wins.
                                var bucket = (int)Math.Round((s.StartSeconds + (row + i) * s.Period - gridStart) / spacing);
                                if (bucket >= 0 && bucket < count)
                                    Place(result, bucket, i * recordWidth, columnOf);
                            }
                            row += read;
                        }
                        continue;
                    }
                    // Limits the buckets to grid points within this segment's rows, with the same
                    // epsilon tolerance as RowsIn.
                    var firstBucket = Math.Max(0L, (long)Math.Ceiling((s.StartSeconds + first * s.Period - gridStart) / spacing - 1e-9));
                    var lastBucket = Math.Min(count - 1, (long)Math.Floor((s.StartSeconds + (fence - 1) * s.Period - gridStart) / spacing + 1e-9));
                    for (var bucket = firstBucket; bucket <= lastBucket; bucket++)
                    {
                        // ChunkRows is a power of two, so this checks for cancellation once every
                        // ChunkRows buckets.
                        if ((bucket & (ChunkRows - 1)) == 0) cancel.ThrowIfCancellationRequested();
                        // The row nearest the grid point. Rounding may move it past the segment's
                        // row range, which the next line rejects.
                        var row = (long)Math.Round((gridStart + bucket * spacing - s.StartSeconds) / s.Period);
                        if (row < first || row >= fence) continue;
                        s.Data.ReadRows(row, 1, _rows);
                        Place(result, (int)bucket, 0, columnOf);
                    }
                }
                FinishStats(result.Stats);
                return result;
            }
        }

        /// <summary>
        /// Copies one record from _rows into every requested channel at index. A column of -1
        /// leaves the slot NaN, and NaN values do not count in the statistics.
        /// </summary>
        void Place(RangeWindow window, int index, int offset, int[] columnOf)
        {
            for (var c = 0; c < columnOf.Length; c++)
            {
                var column = columnOf[c];
                if (column < 0) continue;
                var value = _rows[offset + column + 1];
                window.Values[c][index] = value;
                if (!double.IsNaN(value))
                    Add(ref window.Stats[c], value, value, value, 1);
            }
        }

        /// <summary>
        /// Uses summary blocks wherever a segment has them, then adds async samples, and returns
        /// per-channel min, max, mean and count. No display grid is built.
        /// </summary>
        public ChannelStats[] Statistics(double startSeconds, double endSeconds, int[] channels, System.Threading.CancellationToken cancel = new System.Threading.CancellationToken())
        {
            lock (_gate)
            {
                if (_disposed) throw new ObjectDisposedException("LogRange");
                var result = NewStats(channels.Length);
                foreach (var s in _segments)
                {
                    long first, fence;
                    if (!RowsIn(s, startSeconds, endSeconds, out first, out fence)) continue;
                    // Passing null min/max arrays skips all per-column work and keeps only the
                    // totals.
                    Accumulate(s, first, fence, channels, result, null, null, 0, 0, 0, true, cancel);
                }
                for (var c = 0; c < channels.Length; c++)
                    if (Channels[channels[c]].IsAsync)
                        AddAsyncStats(ref result[c], Channels[channels[c]].AsyncIndex, startSeconds, endSeconds);
                FinishStats(result);
                return result;
            }
        }

        /// <summary>The recorded row nearest to a timeline position, or null when none lies within one
        /// period of it. Async channels give the value held at that row.</summary>
        public RangeSample SampleAt(double seconds, int[] channels)
        {
            lock (_gate)
            {
                if (_disposed) throw new ObjectDisposedException("LogRange");
                Segment best = null;
                long bestRow = 0;
                var distance = double.PositiveInfinity;
                foreach (var s in _segments)
                {
                    // Nearest row of this segment, clamped into its rows, so a time before or
                    // after a file compares against that file's edge row.
                    var row = (long)Math.Round((seconds - s.StartSeconds) / s.Period);
                    if (row < s.FirstRow) row = s.FirstRow;
                    if (row >= s.EndRow) row = s.EndRow - 1;
                    var gap = Math.Abs(s.StartSeconds + row * s.Period - seconds);
                    if (gap < distance) { best = s; bestRow = row; distance = gap; }
                }
                // A match further than one period from the request counts as no data. With no
                // segments, best stays null.
                if (best == null || distance > best.Period)
                    return null;
                best.Data.ReadRows(bestRow, 1, _rows);
                var header = best.Data.Header;
                var result = new RangeSample
                {
                    Seconds = best.StartSeconds + bestRow * best.Period,
                    TimeUtc = header.FirstRowUtc.AddTicks((long)Math.Round((_rows[0] - header.FirstRowControllerTime) * TimeSpan.TicksPerMillisecond)),
                    Values = new double[channels.Length]
                };
                for (var c = 0; c < channels.Length; c++)
                {
                    var channel = Channels[channels[c]];
                    if (channel.IsAsync)
                    {
                        // Looked up at the row's own timeline position, not at the requested time.
                        result.Values[c] = AsyncHeld(channel.AsyncIndex, result.Seconds);
                    }
                    else
                    {
                        var column = best.ColumnOf[channels[c]];
                        result.Values[c] = column < 0 ? double.NaN : _rows[column + 1];
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Sums the rows each segment has in the window. Where files overlap in time, their rows
        /// are counted once per file.
        /// </summary>
        public long RowCount(double startSeconds, double endSeconds)
        {
            long total = 0;
            foreach (var s in _segments)
            {
                long first, fence;
                if (RowsIn(s, startSeconds, endSeconds, out first, out fence))
                    total += fence - first;
            }
            return total;
        }

        /// <summary>The rows of a segment overlapping [start, end]. Row n is at StartSeconds + n·Period, so
        /// the index is computed instead of searched; the window is grown by a hair so edge rows of one file
        /// that coincide with the next file's first rows are not lost or taken twice.</summary>
        internal static bool RowsIn(Segment s, double startSeconds, double endSeconds, out long firstRow, out long endRow)
        {
            // Example: StartSeconds 10, Period 0.5, window 11.2–12.0 gives firstRow ceil(2.4)=3
            // and endRow floor(4)+1=5, so rows 3 and 4 (11.5 s and 12.0 s). endRow is exclusive.
            firstRow = Math.Max(s.FirstRow, (long)Math.Ceiling((startSeconds - s.StartSeconds) / s.Period - 1e-9));
            endRow = Math.Min(s.EndRow, (long)Math.Floor((endSeconds - s.StartSeconds) / s.Period + 1e-9) + 1);
            return endRow > firstRow;
        }

        static ChannelStats[] NewStats(int count)
        {
            var result = new ChannelStats[count];
            // Min and Max start at opposite infinities so the first value added replaces both.
            for (var i = 0; i < count; i++) { result[i].Min = double.PositiveInfinity; result[i].Max = double.NegativeInfinity; }
            return result;
        }

        static void FinishStats(ChannelStats[] stats)
        {
            for (var i = 0; i < stats.Length; i++)
            {
                // Mean holds a running sum until here. A channel with no values gets NaN for min,
                // max and mean.
                if (stats[i].Count == 0) { stats[i].Min = stats[i].Max = stats[i].Mean = double.NaN; }
                else stats[i].Mean /= stats[i].Count;
            }
        }

        void ReadRaw(RangeWindow window, double start, double end, int[] channels, System.Threading.CancellationToken cancel)
        {
            var step = BasePeriodSeconds;
            // Aligns the grid to multiples of the base period at or before start. Example: step
            // 0.5, start 1.2, end 3 gives gridStart 1.0 and count ceil(4)+1=5, i.e. 1.0 through
            // 3.0.
            var gridStart = Math.Floor(start / step) * step;
            var count = (int)Math.Ceiling((end - gridStart) / step) + 1;
            window.Mode = RangeReadMode.Raw;
            window.GridStart = gridStart;
            window.GridStep = step;
            window.Count = count;
            for (var c = 0; c < channels.Length; c++)
            {
                window.Values[c] = new double[count];
                // Grid points that no row reaches stay NaN, which shows as gaps between or around
                // files.
                for (var k = 0; k < count; k++) window.Values[c][k] = double.NaN;
            }
            foreach (var s in _segments)
            {
                long first, fence;
                if (!RowsIn(s, start, end, out first, out fence)) continue;
                var recordWidth = s.Data.Header.Columns;
                var columnOf = Columns(s, channels);
                for (var row = first; row < fence; )
                {
                    cancel.ThrowIfCancellationRequested();
                    var read = (int)Math.Min(ChunkRows, fence - row);
                    s.Data.ReadRows(row, read, _rows);
                    for (var i = 0; i < read; i++)
                    {
                        // Rows of a slower file fall on every few buckets. Rows of several files
                        // on one bucket leave the last written, while all of them still count in
                        // the statistics.
                        var bucket = (int)Math.Round((s.StartSeconds + (row + i) * s.Period - gridStart) / step);
                        if (bucket < 0 || bucket >= count) continue;
                        var offset = i * recordWidth;
                        for (var c = 0; c < channels.Length; c++)
                        {
                            var column = columnOf[c];
                            if (column < 0) continue;
                            var value = _rows[offset + column + 1];
                            window.Values[c][bucket] = value;
                            if (!double.IsNaN(value))
                                Add(ref window.Stats[c], value, value, value, 1);
                        }
                    }
                    row += read;
                }
            }
        }

        void ReadMinMax(RangeWindow window, double start, double span, int pixelWidth, int[] channels, System.Threading.CancellationToken cancel)
        {
            var columns = pixelWidth;
            // Example: 3600 s over 1200 px gives 3 s columns, so summaries may be used; 60 s over
            // 1200 px gives 0.05 s columns, so rows are scanned.
            var columnSeconds = span / columns;
            var fromSummary = columnSeconds >= SummaryColumnSeconds;
            window.Mode = RangeReadMode.MinMaxFromData;
            window.GridStart = start;
            // Each pixel column holds a min and a max, so the grid has two entries per column,
            // half a column apart.
            window.GridStep = columnSeconds / 2;
            window.Count = columns * 2;
            var min = new double[channels.Length][];
            var max = new double[channels.Length][];
            for (var c = 0; c < channels.Length; c++)
            {
                min[c] = new double[columns];
                max[c] = new double[columns];
                for (var k = 0; k < columns; k++) { min[c][k] = double.PositiveInfinity; max[c][k] = double.NegativeInfinity; }
            }
            var fence = start + span;
            foreach (var s in _segments)
            {
                long first, end;
                if (!RowsIn(s, start, fence, out first, out end)) continue;
                if (fromSummary && s.Summary != null)
                    window.Mode = RangeReadMode.MinMaxFromSummary;
                Accumulate(s, first, end, channels, window.Stats, min, max, start, columnSeconds, columns, fromSummary, cancel);
            }
            for (var c = 0; c < channels.Length; c++)
            {
                // Laid out as min at 2k and max at 2k+1 for column k, matching the half-column
                // GridStep.
                var packed = new double[columns * 2];
                for (var k = 0; k < columns; k++)
                {
                    // A column with no recorded sample pair has no line to draw; NaN leaves the gap visible.
                    var empty = max[c][k] < min[c][k];
                    packed[k * 2] = empty ? double.NaN : min[c][k];
                    packed[k * 2 + 1] = empty ? double.NaN : max[c][k];
                }
                window.Values[c] = packed;
            }
        }

        /// <summary>The summary file stores the minimum, maximum and mean of every block of rows, so whole
        /// blocks are taken from it. The partial blocks at either end stay exact because they fall through
        /// to raw rows.</summary>
        void Accumulate(Segment s, long firstRow, long endRow, int[] channels, ChannelStats[] stats, double[][] min, double[][] max, double gridStart, double columnSeconds, int columns, bool useSummary, System.Threading.CancellationToken cancel)
        {
            var columnOf = Columns(s, channels);
            var summary = useSummary ? s.Summary : null;
            if (summary == null)
            {
                AccumulateRows(s, firstRow, endRow, columnOf, stats, min, max, gridStart, columnSeconds, columns, cancel);
                return;
            }
            var perRecord = summary.RowsPerRecord;
            // Whole summary records inside [firstRow, endRow): the first starting at or after
            // firstRow, the last ending at or before endRow, capped by the records present.
            // Example: 100 rows per record, rows 250–1029 give records 3–9, with raw rows 250–299
            // and 1000–1029.
            var firstRecord = (firstRow + perRecord - 1) / perRecord;
            var fenceRecord = Math.Min(endRow / perRecord, summary.Records);
            // A range too short to contain a whole record is read entirely from rows.
            if (fenceRecord <= firstRecord)
            {
                AccumulateRows(s, firstRow, endRow, columnOf, stats, min, max, gridStart, columnSeconds, columns, cancel);
                return;
            }
            AccumulateRows(s, firstRow, firstRecord * perRecord, columnOf, stats, min, max, gridStart, columnSeconds, columns, cancel);
            // Each summary record holds three doubles per channel in the summary, so channel j
            // starts at offset j·3.
            var stride = summary.ChannelCount * 3;
            for (var record = firstRecord; record < fenceRecord; )
            {
                cancel.ThrowIfCancellationRequested();
                var read = (int)Math.Min(ChunkRecords, fenceRecord - record);
                summary.ReadRecords(record, read, _records);
                for (var r = 0; r < read; r++)
                {
                    var column = 0;
                    if (min != null)
                        column = ColumnAt(s.StartSeconds + (record + r) * perRecord * s.Period, gridStart, columnSeconds, columns);
                    var offset = r * stride;
                    for (var c = 0; c < columnOf.Length; c++)
                    {
                        if (columnOf[c] < 0) continue;
                        var bucket = offset + columnOf[c] * 3;
                        var low = _records[bucket];
                        // A NaN minimum means the block has no value for this channel, so it adds
                        // nothing.
                        if (double.IsNaN(low)) continue;
                        var high = _records[bucket + 1];
                        // The stored mean times the block's row count restores the sum, so later
                        // means weight each row equally with rows read directly.
                        Add(ref stats[c], low, high, _records[bucket + 2] * perRecord, perRecord);
                        if (min != null)
                        {
                            if (low < min[c][column]) min[c][column] = low;
                            if (high > max[c][column]) max[c][column] = high;
                        }
                    }
                }
                record += read;
            }
            AccumulateRows(s, fenceRecord * perRecord, endRow, columnOf, stats, min, max, gridStart, columnSeconds, columns, cancel);
        }

        /// <summary>
        /// Reads rows in chunks into _rows and folds each non-NaN value into the totals and, when
        /// min is given, into the value's pixel column.
        /// </summary>
        void AccumulateRows(Segment s, long firstRow, long endRow, int[] columnOf, ChannelStats[] stats, double[][] min, double[][] max, double gridStart, double columnSeconds, int columns, System.Threading.CancellationToken cancel)
        {
            var recordWidth = s.Data.Header.Columns;
            for (var row = firstRow; row < endRow; )
            {
                cancel.ThrowIfCancellationRequested();
                var read = (int)Math.Min(ChunkRows, endRow - row);
                s.Data.ReadRows(row, read, _rows);
                for (var r = 0; r < read; r++)
                {
                    var column = 0;
                    if (min != null)
                        column = ColumnAt(s.StartSeconds + (row + r) * s.Period, gridStart, columnSeconds, columns);
                    var offset = r * recordWidth;
                    for (var c = 0; c < columnOf.Length; c++)
                    {
                        if (columnOf[c] < 0) continue;
                        var value = _rows[offset + columnOf[c] + 1];
                        if (double.IsNaN(value)) continue;
                        Add(ref stats[c], value, value, value, 1);
                        if (min != null)
                        {
                            if (value < min[c][column]) min[c][column] = value;
                            if (value > max[c][column]) max[c][column] = value;
                        }
                    }
                }
                row += read;
            }
        }

        static int ColumnAt(double seconds, double gridStart, double columnSeconds, int columns)
        {
            // Integer truncation picks the column. Times outside the window are clamped to the
            // first or last column.
            var column = (int)((seconds - gridStart) / columnSeconds);
            if (column < 0) return 0;
            return column < columns ? column : columns - 1;
        }

        /// <summary>
        /// Mean receives a sum, not a mean. FinishStats divides it by Count once all data is in.
        /// </summary>
        static void Add(ref ChannelStats stats, double low, double high, double sum, long count)
        {
            if (low < stats.Min) stats.Min = low;
            if (high > stats.Max) stats.Max = high;
            stats.Mean += sum;
            stats.Count += count;
        }

        /// <summary>
        /// The sample argument is an index into the sorted async tracks, for example one taken from
        /// a segment's AsyncSamples. A recorded channel gives NaN.
        /// </summary>
        internal double AsyncValue(int channel, int sample)
        {
            var item = Channels[channel];
            return item.IsAsync ? _asyncValues[item.AsyncIndex][sample] : double.NaN;
        }

        /// <summary>
        /// Maps the requested channel list onto this segment's record columns. A value of -1 means
        /// the file lacks that channel.
        /// </summary>
        static int[] Columns(Segment s, int[] channels)
        {
            var result = new int[channels.Length];
            for (var i = 0; i < channels.Length; i++) result[i] = s.ColumnOf[channels[i]];
            return result;
        }

        /// <summary>
        /// One opened recording file, placed on the shared timeline.
        /// </summary>
        internal sealed class Segment
        {
            public AvrecReader Data;
            public AvsumReader Summary;
            public RecordedFile File;
            public double StartSeconds;
            public double Period;
            public long FirstRow;
            public long EndRow;
            /// <summary>
            /// Record column for each entry of Channels, or -1 where absent. It stays empty until
            /// Open finishes.
            /// </summary>
            public int[] ColumnOf;
            /// <summary>
            /// Filled by LoadAsync when the segment has an async file. Otherwise it stays empty.
            /// </summary>
            public long[] AsyncRows = new long[0];
            public int[] AsyncSamples = new int[0];
        }

        /// <summary>
        /// Closes every reader once. Afterwards the lock-guarded queries throw
        /// ObjectDisposedException, and a second call returns at once.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
                foreach (var s in _segments)
                {
                    s.Data.Dispose();
                    if (s.Summary != null) s.Summary.Dispose();
                }
            }
        }
    }
}
