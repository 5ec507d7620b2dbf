/*
 * Checks recorded sessions using only the files on disk. VerifyFile reads one record file in
 * chunks and counts its rows, NaN rows, irregular time steps and torn rows. It then checks the
 * summary companion's header and size and, through VerifyAsync, the async companion's order and
 * time range. VerifyFolder runs VerifyFile on every matching record file under a root, groups the
 * results by session id and orders each group by file sequence. It then compares neighbouring
 * files for sequence skips, sample-index overlaps or gaps, and time jumps, and the Report holds
 * per-file results, text lines, totals and a problem count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CalviNex.Core.Logging
{
    // Consistency scan of recorded sessions from the files alone: file sequence, sample index
    // continuity, time steps, NaN and torn rows, and the summary and async companions.
    public static class AvrecVerifier
    {
        /// <summary>
        /// Per-file result of VerifyFile. The problem and note strings stay null when their check
        /// passed, and AsyncRows stays -1 when there is no async companion.
        /// </summary>
        public sealed class FileReport
        {
            public string Path;
            public AvrecHeader Header;
            public long Rows;
            public long TrailingBytes;
            public long NanRows;       // rows where every measured channel is NaN
            public long BadSteps;      // time steps different from the declared period
            public long TornRows;      // rows whose tail channel (TIME) disagrees with row[0]
            public bool HasTimeCheckChannel;
            public string SummaryProblem;
            public string SummaryNote;
            public string AsyncProblem;
            /// <summary>
            /// FirstTime and LastTime are the column-0 times of the first and last rows, and stay
            /// NaN for a file with no rows.
            /// </summary>
            public double FirstTime = double.NaN;
            public double LastTime = double.NaN;
            public long AsyncRows = -1;
        }

        /// <summary>
        /// Problems counts failed checks. Bad steps, torn rows, trailing bytes and summary or async
        /// problems on one file add only one between them, while summary notes and inter-file gaps
        /// add none.
        /// </summary>
        public sealed class Report
        {
            public readonly List<FileReport> Files = new List<FileReport>();
            public readonly List<string> Lines = new List<string>();
            public int Problems;
            public long TotalRows;
            public long TotalNanRows;
            public long TotalTorn;
            public long TotalBadSteps;
            public long InterFileGapSamples;
        }

        /// <summary>
        /// A file whose VerifyFile call throws gets an ERROR line and one problem, but it is left
        /// out of the session grouping and the totals.
        /// </summary>
        public static Report VerifyFolder(string root)
        {
            Report rep = new Report();
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Subfolders are searched too, so files of one session are grouped by session id
            // wherever they lie under the root.
            foreach (string rec in Directory.GetFiles(root, "ZaltevexLogData_*.record", SearchOption.AllDirectories))
            {
                try { rep.Files.Add(VerifyFile(rec)); }
                catch (Exception ex) { rep.Problems++; rep.Lines.Add("ERROR " + rec + ": " + ex.Message); }
            }

            foreach (IGrouping<Guid, FileReport> session in rep.Files.GroupBy(f => f.Header.SessionId))
            {
                // The period and channel count printed for the session come from its
                // lowest-sequence file only.
                List<FileReport> files = session.OrderBy(f => f.Header.FileSequence).ToList();
                AvrecHeader first = files[0].Header;
                rep.Lines.Add(string.Format(inv, "SESSION {0} period={1} channels={2} files={3}",
                             ZaltevexFileNames.ShortSessionId(session.Key), first.ActualPeriodMs, first.ChannelCount, files.Count));

                // prev is reset for each session, so neighbour checks never compare files from
                // different sessions.
                FileReport prev = null;
                foreach (FileReport f in files)
                {
                    AvrecHeader h = f.Header;
                    rep.TotalRows += f.Rows;
                    rep.TotalNanRows += f.NanRows;
                    rep.TotalTorn += f.TornRows;
                    rep.TotalBadSteps += f.BadSteps;

                    string note = "";
                    if (prev != null)
                    {
                        if (h.FileSequence != prev.Header.FileSequence + 1) { rep.Problems++; note += " SEQ-SKIP"; }
                        // The next file should start at the previous file's first sample index
                        // plus its row count. For example, previous first=1000 and rows=500 expect
                        // 1500, so a first index of 1490 reports OVERLAP=10 and 1520 reports
                        // gapBefore=20.
                        long expected = prev.Header.FirstSampleIndex + prev.Rows;
                        long overlap = h.FirstSampleIndex - expected;
                        if (overlap < 0) { rep.Problems++; note += " OVERLAP=" + (-overlap); }
                        else if (overlap > 0) { rep.InterFileGapSamples += overlap; note += " gapBefore=" + overlap; }
                        // With overlap missing samples between the files, the time from the
                        // previous last row to this first row should be (overlap + 1) periods,
                        // within half a period. For example, period 10 ms and a 20-sample gap
                        // expect 210 ms, so anything outside 205..215 ms is reported. A NaN time
                        // on either side makes the test false, so no mismatch is reported.
                        double dt = f.FirstTime - prev.LastTime;
                        if (Math.Abs(dt - (overlap + 1) * h.ActualPeriodMs) > h.ActualPeriodMs / 2)
                        {
                            rep.Problems++;
                            note += " TIME-MISMATCH(dt=" + dt.ToString(inv) + ")";
                        }
                    }
                    // The count-based and companion failures of one file add a single problem
                    // between them.
                    if (f.BadSteps > 0 || f.TornRows > 0 || f.TrailingBytes > 0
                     || f.SummaryProblem != null || f.AsyncProblem != null)
                        rep.Problems++;
                    // The first row's own controller time and the file header must agree.
                    if (Math.Abs(f.FirstTime - h.FirstRowControllerTime) > 1e-9 && f.Rows > 0)
                    { rep.Problems++; note += " HEADER-TIME-MISMATCH"; }

                    // Placeholder {7} appends (n/a) to the torn count when the file has no TIME
                    // tail channel, because torn rows are then not counted. A summary problem is
                    // shown in place of a summary note, and an async problem in place of the async
                    // row count; neither appears when the async file is absent.
                    rep.Lines.Add(string.Format(inv, "  #{0} {1} first={2} rows={3} nanRows={4} badSteps={5} torn={6}{7} " +
                                  "trailingBytes={8} firstRowLocal={9:yyyy-MM-dd HH:mm:ss.fff}{10}{11}",
                                  h.FileSequence, Path.GetFileName(f.Path), h.FirstSampleIndex, f.Rows, f.NanRows,
                                  f.BadSteps, f.TornRows, f.HasTimeCheckChannel ? "" : "(n/a)", f.TrailingBytes,
                                  h.FirstRowUtc.ToLocalTime(), note,
                                  f.SummaryProblem != null ? " SUMMARY: " + f.SummaryProblem
                                  : f.SummaryNote != null ? " summary-note: " + f.SummaryNote : "")
                                  + (f.AsyncProblem != null ? " ASYNC: " + f.AsyncProblem
                                     : f.AsyncRows >= 0 ? " asyncRows=" + f.AsyncRows : ""));
                    prev = f;
                }
            }
            rep.Lines.Add(string.Format(inv, "TOTAL files={0} rows={1} nanRows={2} torn={3} badSteps={4} interFileGaps={5} problems={6}",
                          rep.Files.Count, rep.TotalRows, rep.TotalNanRows, rep.TotalTorn, rep.TotalBadSteps,
                          rep.InterFileGapSamples, rep.Problems));
            return rep;
        }

        /// <summary>
        /// Opens the record with read, write and delete sharing so it can be scanned while another
        /// handle holds it. It reads the header, derives the row count from the stream length, then
        /// walks the rows in chunks of 4096.
        /// </summary>
        public static FileReport VerifyFile(string path)
        {
            FileReport f = new FileReport { Path = path };
            using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20))
            {
                AvrecHeader h = AvrecHeader.Read(s);
                f.Header = h;
                long length = s.Length;
                f.Rows = h.RowCount(length);
                // Bytes past the last whole row are counted here rather than read.
                f.TrailingBytes = length - AvrecHeader.Size - f.Rows * h.RowBytes;

                int cols = h.Columns;
                ChannelConfig tail = h.Channels[h.ChannelCount - 1];
                // Torn-row detection works only when the last declared channel is named TIME,
                // trimmed and in any case, since that column is compared with the row's column-0
                // time.
                f.HasTimeCheckChannel = string.Equals((tail.Variable ?? "").Trim(), "TIME", StringComparison.OrdinalIgnoreCase);

                double period = h.ActualPeriodMs;
                const int Chunk = 4096;
                // The byte buffer is block-copied into doubles, and row i is then read starting at
                // index i * cols.
                byte[] bytes = new byte[Chunk * h.RowBytes];
                double[] row = new double[Chunk * cols];
                long done = 0;
                double prevT = double.NaN;
                while (done < f.Rows)
                {
                    int n = (int)Math.Min(Chunk, f.Rows - done);
                    int need = n * h.RowBytes;
                    int got = 0;
                    // Reads repeat until the whole chunk is in, because one Read may return fewer
                    // bytes. A zero read before then throws EndOfStreamException, which
                    // VerifyFolder turns into an ERROR line.
                    while (got < need)
                    {
                        int r = s.Read(bytes, got, need - got);
                        if (r <= 0) throw new EndOfStreamException();
                        got += r;
                    }
                    Buffer.BlockCopy(bytes, 0, row, 0, need);
                    for (int i = 0; i < n; i++)
                    {
                        int b = i * cols;
                        double t0 = row[b];
                        if (double.IsNaN(f.FirstTime)) f.FirstTime = t0;
                        // prevT carries across chunks, so steps are checked over the whole file. A
                        // step is bad when it differs from the period by more than half a period;
                        // for example, a 10 ms period accepts steps of 5..15 ms. NaN rows still
                        // take part, because this check runs before the all-NaN test.
                        if (!double.IsNaN(prevT) && Math.Abs(t0 - prevT - period) > period / 2) f.BadSteps++;
                        prevT = t0;

                        // A row counts as NaN when every column after column 0 is NaN. Such rows
                        // skip the torn check.
                        bool allNaN = true;
                        for (int c = 1; c < cols; c++)
                        {
                            if (!double.IsNaN(row[b + c])) { allNaN = false; break; }
                        }
                        if (allNaN) { f.NanRows++; continue; }
                        // A torn row has a TIME tail that differs from its column-0 time, for
                        // example 990 against 1000.
                        if (f.HasTimeCheckChannel && row[b + cols - 1] != t0) f.TornRows++;
                    }
                    done += n;
                }
                f.LastTime = prevT;
            }

            string summaryPath = ZaltevexFileNames.SummaryPathFor(path);
            if (!File.Exists(summaryPath)) f.SummaryProblem = "missing";
            else
            {
                try
                {
                    AvsumHeader sh = AvsumHeader.ReadFile(summaryPath);
                    // The records needed are the row count divided by RowsPerRecord, rounded up.
                    // For example, 2500 rows at 1000 per record need 3 records, the last one
                    // partial.
                    long needRecords = (f.Rows + sh.RowsPerRecord - 1) / sh.RowsPerRecord;
                    long expected = AvsumHeader.Size + needRecords * sh.RecordBytes;
                    long actual = new FileInfo(summaryPath).Length;
                    // A session or sequence mismatch is a problem. A size short by a whole number
                    // of records, with at least the header present, is only a note, and any other
                    // size difference is a problem. Any exception while reading becomes the
                    // problem text.
                    if (sh.SessionId != f.Header.SessionId || sh.FileSequence != f.Header.FileSequence)
                        f.SummaryProblem = "header mismatch";
                    else if (actual < expected && (expected - actual) % sh.RecordBytes == 0 && actual >= AvsumHeader.Size)
                        f.SummaryNote = "short by " + ((expected - actual) / sh.RecordBytes) + " records (crash or open file)";
                    else if (actual != expected)
                        f.SummaryProblem = "size " + actual + " != expected " + expected;
                }
                catch (Exception ex) { f.SummaryProblem = ex.Message; }
            }

            VerifyAsync(f);
            return f;
        }

        /// <summary>
        /// Leaves AsyncRows at -1 and sets no problem when the companion is absent. Otherwise it
        /// records the row count even if the header then fails to match.
        /// </summary>
        static void VerifyAsync(FileReport r)
        {
            string apath = ZaltevexFileNames.AsyncPathFor(r.Path);
            if (!File.Exists(apath)) return;

            try
            {
                AsyncData data = AsyncReader.ReadFile(apath);
                AsyncHeader ah = data.Header;
                r.AsyncRows = data.Rows;
                if (ah.SessionId != r.Header.SessionId || ah.FileSequence != r.Header.FileSequence)
                {
                    r.AsyncProblem = "header mismatch";
                    return;
                }

                // With a 10 ms period, a 100 ms async interval and rows spanning 1000..1990 ms,
                // accepted starts run from 890 to 2000 ms.
                double period = r.Header.ActualPeriodMs;
                int outOfOrder = 0, outside = 0;
                for (int i = 0; i < data.Rows; i++)
                {
                    double start = data.TimeStart[i];
                    // An entry is out of order when it ends before it starts, or when it does not
                    // start strictly after the previous entry's start.
                    if (data.TimeEnd[i] < start || (i > 0 && start <= data.TimeStart[i - 1]))
                        outOfOrder++;

                    if (r.Rows > 0) // a file without record rows has nothing to compare against
                    {
                        // A start must lie within the file's samples, allowing one async interval
                        // plus one sample before the first row and one sample after the last.
                        if (start < r.FirstTime - ah.AsyncIntervalMs - period || start > r.LastTime + period)
                            outside++;
                    }
                }
                if (outOfOrder > 0 || outside > 0)
                    r.AsyncProblem = "order=" + outOfOrder + " outside=" + outside;
            }
            catch (Exception ex) { r.AsyncProblem = ex.Message; }
        }
    }
}
