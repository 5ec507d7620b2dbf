/*
 * Measures the link to a controller by running a real cyclic data collection on it and timing
 * reads, then formats the outcome as a text report. Run connects through AcsClient and refuses
 * unsuitable settings. It then declares a matrix, starts collection, waits for the ring to fill,
 * and times scalar queries, block reads at the sizes from ReadSizes, the poll reads planned by
 * PlanPolls and, outside the simulator, pings. All results accumulate in one BenchmarkResult;
 * Cleanup stops collection in a finally block, and the models are fitted only after the connection
 * is closed. Plan turns the planned step durations into progress reports, while Save and
 * BuildReport turn the result into a file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using CalviNex.Controller;
using CalviNex.Core.Diagnostics;
using CalviNex.Core.Logging;
using CalviNex.Logger.Services;

namespace CalviNex.Logger.Diagnostics
{
    /// <summary>
    /// Measures the actual transport rather than asserting it. DC is declared on a
    /// spare matrix, the array ring is filled, and then scalar queries, matrix blocks
    /// at a range of sizes, the logger's poll reads and pings are timed. A controller
    /// with DC already running is refused. The report only states what was measured.
    /// </summary>
    static class LinkBenchmark
    {
        /// <summary>
        /// Every declare, collection start and column read in this class uses this matrix name.
        /// </summary>
        public const string ArrayName = "AVNETDIAG";

        /// <summary>Read sizes swept for the throughput gradient: 2 columns up to the logger's read chunk.</summary>
        static List<int> ReadSizes(int rows, int ring)
        {
            // Example: with a chunk of 40 columns and a ring of 1000, the sizes are 2, 5, 10, 20
            // and 40. Sizes below 2 or not smaller than the ring are dropped, and Distinct removes
            // repeats such as full / 8 == 2.
            int full = DcReadChunk.Columns(rows, ring);
            return new[] { 2, full / 8, full / 4, full / 2, full }.Where(c => c >= 2 && c < ring).Distinct().OrderBy(c => c).ToList();
        }

        /// <summary>
        /// Each timed item runs for at least this long and at least MinSamples times, whichever
        /// takes longer.
        /// </summary>
        const int ItemMs = 3000;
        const int MinSamples = 20;
        const int PingCount = 20;
        const int PingTimeoutMs = 1000;
        /// <summary>
        /// PingPlanMs is only the per-ping allowance used for progress planning; the actual wait
        /// per ping is PingTimeoutMs.
        /// </summary>
        const int PingPlanMs = 20;

        /// <summary>The logger's own poll intervals, measured beside the current setting to show the margin.</summary>
        static readonly int[] PollIntervalsMs = { 100, 500, 1000 };

        /// <summary>
        /// Every refusal is thrown before anything is declared or started on the controller.
        /// Cancellation surfaces as OperationCanceledException from the wait and timing loops.
        /// </summary>
        public static BenchmarkResult Run(BenchmarkSettings s, NicInfo nic, IProgress<BenchProgress> progress, CancellationToken ct)
        {
            var r = new BenchmarkResult { StartedLocal = DateTime.Now, Settings = s, Nic = nic };
            var total = new Stopwatch();                 // wall clock, independent of the plan
            total.Start();
            // -1 when no NIC was found; it is passed unchanged to NicInspector.Sample.
            int index = nic != null && nic.Found ? nic.InterfaceIndex : -1;
            // Controller side: the link this benchmark is about
            var plan = new Plan(progress);
            // TotalMs is still 0 here because the plan total is only known after the controller
            // has been queried.
            plan.Step(Loc.Str("Net_Bench_Connecting"), 0);
            using (var acs = new AcsClient())
            {
                acs.Connect(s.Type, s.Ip, s.Port);
                r.Firmware = acs.FirmwareVersion();
                r.Ctime = acs.ReadCtime();
                r.Xarrsize = acs.ReadXarrsize();
                r.Rows = s.DcVariables.Count;
                if (acs.IsDcRunning())
                {
                    throw new BenchmarkRefusedException(Loc.Str("Net_Bench_DcRunning"));
                }

                // The period must be a whole number of controller ticks: with CTIME 0.5 ms, a
                // period of 2 ms gives k = 4 and passes, while 1.25 ms gives 2.5 and is refused. A
                // period below CTIME is refused by the first test.
                double k = s.PeriodMs / r.Ctime;                                  // exactly k ticks per sample
                if ((s.PeriodMs < r.Ctime - 1e-9) || Math.Abs(k - Math.Round(k)) > 1e-6)
                {
                    throw new BenchmarkRefusedException(Loc.Format("Log_Refuse_Period", s.PeriodMs, r.Ctime));
                }

                if (r.Rows < 2)
                {
                    throw new BenchmarkRefusedException(Loc.Str("Net_Bench_NoChannels"));
                }

                if (r.Rows > AcsClient.MaxDcRows)
                {
                    throw new BenchmarkRefusedException(Loc.Format("Log_Refuse_Rows", r.Rows, AcsClient.MaxDcRows));
                }

                // The first variable is not checked; every other variable is.
                var bad = acs.FindInvalidVariables(s.DcVariables.Skip(1));
                if (bad.Count > 0)
                {
                    throw new BenchmarkRefusedException(Loc.Format("Log_Refuse_Variables", string.Join(", ", bad)));
                }

                // Integer division: XARRSIZE 100000 with 8 rows gives a ring of 12500 columns.
                r.Ring = r.Xarrsize / r.Rows;
                var sizes = ReadSizes(r.Rows, r.Ring);
                // The throughput gradient needs at least two distinct read sizes.
                if (sizes.Count < 2)
                {
                    throw new BenchmarkRefusedException(Loc.Format("Log_Refuse_Xarr", r.Xarrsize, r.Ring));
                }

                // Fill the ring past the largest read before timing reads: a read straddling the
                // still-empty tail of the ring is cheaper than a real one and would bias the gradient.
                int fill = (int)Math.Ceiling(sizes.Max() * s.PeriodMs) + 300;
                var polls = PlanPolls(s, r);
                // The total is an estimate: the fill wait, two scalar items of ItemMs each, one
                // ItemMs per read size, every measurable poll series, and the ping allowance. Time
                // can overrun its item when MinSamples is not yet reached.
                plan.TotalMs = fill + 6000 + sizes.Count * ItemMs
                               + polls.Where(p => !p.BufferShort).Sum(p => (double)PollCount(p.IntervalMs) * p.IntervalMs)
                               + (s.Simulator ? 0 : PingCount * PingPlanMs);
                // Set only after StartCyclicDc returns, so Cleanup runs only once collection has
                // been started.
                bool dcStarted = false;
                try
                {
                    acs.ClearVariables();
                    acs.DeclareMatrix(ArrayName, r.Rows, r.Ring);
                    acs.StartCyclicDc(ArrayName, r.Ring, s.PeriodMs, s.DcVariables);
                    dcStarted = true;
                    // The fill covers the largest read plus a margin: 40 columns at 2 ms gives
                    // ceil(80) + 300 = 380 ms.
                    plan.Step(Loc.Str("Net_Bench_Filling"), fill);
                    // WaitOne returns true only when the token is cancelled; otherwise the full
                    // fill time has simply elapsed.
                    if (ct.WaitHandle.WaitOne(fill))
                    {
                        ct.ThrowIfCancellationRequested();
                    }

                    // NIC counters are cumulative since boot: sample before and after the
                    // measurements and report the delta.
                    r.Before = NicInspector.Sample(index, null);
                    // Three untimed two-column reads (columns 0 and 1) before any stopwatch runs.
                    for (int i = 0; i < 3; i++)
                    {
                        acs.ReadColumns(ArrayName, r.Rows, 0, 1);      // warm-up reads
                    }

                    plan.Step(Loc.Str("Net_Bench_Scalar"), 6000);
                    // The 6000 ms step above covers these two items of ItemMs each.
                    r.Transaction = Time(ct, () => acs.Query("?S_ST.#DC"));
                    r.TimeRead = Time(ct, () => acs.ReadTime());

                    foreach (int cols in sizes)
                    {
                        // Each value is 8 bytes: 8 rows by 40 columns is 2.56 kB.
                        plan.Step(Loc.Format("Net_Bench_Size", cols, r.Rows * cols * 8.0 / 1000), ItemMs);
                        // The end column is inclusive, so 0 to cols - 1 reads exactly cols
                        // columns.
                        r.Sizes.Add(new ReadSizeResult { Rows = r.Rows, Columns = cols, Ms = Time(ct, () => acs.ReadColumns(ArrayName, r.Rows, 0, cols - 1)) });
                    }

                    MeasurePolls(acs, r, polls, plan, ct);

                    // In the simulator no ping runs, r.Ping stays null, and the report leaves out
                    // the ping line.
                    if (!s.Simulator)
                    {
                        plan.Step(Loc.Str("Net_Bench_Ping"), PingCount * PingPlanMs);
                        PingController(s.Ip, r, ct);
                    }

                    r.After = NicInspector.Sample(index, null);
                }
                finally
                {
                    if (dcStarted)
                    {
                        // Runs on both success and exception; Cleanup swallows its own failures,
                        // so the exception already leaving the try is not replaced.
                        Cleanup(acs);
                    }
                }
            }

            // Two fits of the same block timings: a conservative one against the p95 TIME read and
            // a typical one against the p50.
            r.Model = LinkModel.Fit(r.Sizes, r.TimeRead.P95, conservative: true);
            r.Typical = LinkModel.Fit(r.Sizes, r.TimeRead.P50, conservative: false);
            var measured = r.Polls.FirstOrDefault(poll => poll.IsCurrentInterval);
            // NaN when the configured interval was too large for the ring and so has no timing.
            double current = measured == null || measured.BufferShort ? double.NaN : measured.Ms.P95;
            r.Current = ThroughputModel.Measured(s.PeriodMs, s.Channels, r.Xarrsize, s.PollIntervalMs, current);
            r.Seconds = total.Elapsed.TotalSeconds;
            return r;
        }

        static void Cleanup(AcsClient acs)
        {
            // Stop DC and wait for it to actually stop before clearing.
            try
            {
                // Polls every 5 ms for up to 3 s until collection reports stopped, then clears the
                // variables.
                acs.StopCollect();
                var wait = Stopwatch.StartNew();
                while (acs.IsDcRunning() && wait.ElapsedMilliseconds < 3000)
                {
                    Thread.Sleep(5);
                }

                acs.ClearVariables();
            }
            catch
            {
                // Best effort only - the result is already in hand.
            }
        }

        /// <summary>The poll reads the logger actually performs, at the standard intervals and at
        /// the configured one. Columns per poll and chunking are derived from DcReadChunk, so what
        /// is timed is what ships.</summary>
        static List<PollReadResult> PlanPolls(BenchmarkSettings s, BenchmarkResult r)
        {
            var polls = new List<PollReadResult>();
            // The configured interval is merged into the standard ones: 250 gives 100, 250, 500,
            // 1000. A configured 500 adds nothing, because Distinct keeps one copy.
            var intervals = PollIntervalsMs.Concat(new[] { s.PollIntervalMs }).Distinct().OrderBy(x => x).ToList();
            int chunkMax = DcReadChunk.Columns(r.Rows, r.Ring);
            foreach (int interval in intervals)
            {
                // Columns collected during one interval: 500 ms at a 2 ms period is 250 columns,
                // split into chunks of at most chunkMax. With chunkMax 40 that gives 7 chunks, six
                // of 40 and one of 10. An interval needing more than 90 % of the ring is marked
                // BufferShort.
                int cols = Math.Max(1, (int)Math.Round(interval / s.PeriodMs));   // a poll reads at least one column
                int chunk = Math.Min(chunkMax, cols);
                polls.Add(new PollReadResult
                {
                    IntervalMs = interval,
                    Columns = cols,
                    ChunkColumns = chunk,
                    Chunks = (cols + chunk - 1) / chunk,
                    Bytes = (double)r.Rows * cols * 8,
                    IsCurrentInterval = interval == s.PollIntervalMs,
                    BufferShort = cols > r.Ring * 0.9        // the ring makes available less than this every poll; not measurable
                });
            }

            return polls;
        }

        /// <summary>Times periodic reads exactly as the logger performs them: TIME first, then the
        /// columns in chunks, reading TIME after each chunk.</summary>
        static void MeasurePolls(AcsClient acs, BenchmarkResult r, List<PollReadResult> polls, Plan plan, CancellationToken ct)
        {
            // The column cursor carries over from one interval's series to the next, so reads keep
            // walking around the ring instead of restarting at column 0.
            int col = 0;
            foreach (var p in polls)
            {
                r.Polls.Add(p);
                // BufferShort entries are still added to r.Polls, but without timings; the report
                // prints them as buffer too small.
                if (p.BufferShort)
                {
                    continue;   // needs almost a whole ring per poll; not measurable
                }

                plan.Step(Loc.Format("Net_Bench_Poll", p.IntervalMs, p.ChunkColumns, p.Chunks), PollCount(p.IntervalMs) * (double)p.IntervalMs);
                p.Ms = TimePolls(acs, r, p.IntervalMs, p.Columns, p.ChunkColumns, PollCount(p.IntervalMs), ref col, ct);
            }
        }

        /// <summary>More polls where they are cheap, so the slowest interval keeps a usable p95 sample count.</summary>
        static int PollCount(int intervalMs)
        {
            // 1000 ms gives 5 polls, 250 ms gives 8, and 100 ms or less gives 20.
            if (intervalMs > 500)
            {
                return 5;
            }

            return intervalMs > 100 ? 8 : 20;
        }

        static TimingStat TimePolls(AcsClient acs, BenchmarkResult r, int intervalMs, int columns, int chunk, int polls, ref int col, CancellationToken ct)
        {
            var samples = new List<double>(polls);
            var sw = new Stopwatch();
            var samplePeriod = new Stopwatch();
            samplePeriod.Start();

            // A poll occupies its interval. The wait is excluded from the sample: what is
            // measured is the transfer, not the clock. The cadence is held to the poll's start
            // times - a read that overruns pushes the NEXT poll later instead of queueing it
            // behind the previous one.
            double next = intervalMs;
            for (int i = 0; i < polls; i++)
            {
                // The cadence works like this at 100 ms: the first poll waits until 100 and
                // schedules the next for 200. If that read ends at 250, the second poll starts at
                // once and the one after it is set for 350.
                double wait = next - samplePeriod.Elapsed.TotalMilliseconds;
                if (wait > 0 && ct.WaitHandle.WaitOne((int)Math.Ceiling(wait)))
                {
                    ct.ThrowIfCancellationRequested();
                }

                next = Math.Max(next, samplePeriod.Elapsed.TotalMilliseconds) + intervalMs;
                sw.Restart();
                acs.ReadTime();                    // the logger reads TIME before the DC columns of each poll
                int remaining = columns;
                while (remaining > 0)
                {
                    // A chunk never crosses the ring's end. At column 990 of a 1000-column ring
                    // with a chunk of 40, it reads 990 to 999, and the cursor wraps to 0 for the
                    // rest.
                    int n = Math.Min(Math.Min(chunk, r.Ring - col), remaining);
                    acs.ReadColumns(ArrayName, r.Rows, col, col + n - 1);
                    acs.ReadTime();                // ... and once per chunk
                    col = (col + n) % r.Ring;
                    remaining -= n;
                }

                // The stopwatch was restarted after the wait, so the sample is only the TIME reads
                // and the column reads.
                samples.Add(sw.Elapsed.TotalMilliseconds);
            }

            return TimingStat.From(samples);
        }

        static TimingStat Time(CancellationToken ct, Action action)
        {
            // Whole budget plus a per-sample floor: a slow read must still yield repeat
            // samples instead of a single p95=min=max.
            var samples = new List<double>(4096);
            var budget = new Stopwatch();
            budget.Start();
            var sw = new Stopwatch();
            // The loop ends only when both the time budget and the sample floor are met.
            while (budget.ElapsedMilliseconds < ItemMs || samples.Count < MinSamples)
            {
                ct.ThrowIfCancellationRequested();
                sw.Restart();
                action();
                samples.Add(sw.Elapsed.TotalMilliseconds);
            }

            return TimingStat.From(samples);
        }

        static void PingController(string ip, BenchmarkResult r, CancellationToken ct)
        {
            var samples = new List<double>();
            using (var ping = new Ping())
            {
                for (int i = 0; i < PingCount; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    // Counted before sending, so every attempt appears in the sent total, whether
                    // it succeeds, times out or throws.
                    r.PingSent++;
                    try
                    {
                        var sw = Stopwatch.StartNew();
                        var reply = ping.Send(ip, PingTimeoutMs);
                        double ms = sw.Elapsed.TotalMilliseconds;
                        // Only successful round trips are timed; a non-success status and a
                        // PingException both count as lost.
                        if (reply != null && reply.Status == IPStatus.Success)
                        {
                            samples.Add(ms);
                        }
                        else
                        {
                            r.PingLost++;
                        }
                    }
                    catch (PingException)
                    {
                        r.PingLost++;
                    }
                }
            }

            // When every ping is lost the sample list is empty, and Stat prints "-" for a zero
            // count.
            r.Ping = TimingStat.From(samples);
        }

        /// <summary>Writes the report to {data folder}\Diagnostics and returns the path.</summary>
        public static string Save(BenchmarkResult r)
        {
            string dir = Path.Combine(r.Settings.DataFolder, "Diagnostics");
            Directory.CreateDirectory(dir);
            // The file name comes from the start time, to the second, in invariant culture.
            string path = Path.Combine(dir, "netdiag_" + r.StartedLocal.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".txt");
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            File.WriteAllText(path, BuildReport(r), new UTF8Encoding(true));
            r.ReportPath = path;
            return path;
        }

        public static string BuildReport(BenchmarkResult r)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            // Every number is formatted with the invariant culture, so the decimal separator does
            // not depend on the PC's locale.
            Action<string, object[]> L = (f, a) => sb.AppendLine(string.Format(inv, f, a));
            var s = r.Settings;

            L("ZALTEVEX Logger network diagnostics  {0:yyyy-MM-dd HH:mm:ss}  ({1:F1} s)", new object[] { r.StartedLocal, r.Seconds });
            L("PC                {0}", new object[] { Environment.MachineName });
            L("Controller        {0}  FW {1}  CTIME {2} ms  XARRSIZE {3}", new object[] { s.Controller, r.Firmware, r.Ctime, r.Xarrsize });
            L("DC                period {0} ms, {1} channels incl. TIME = {2} rows, ring {3} columns = {4:F2} s",
                new object[] { s.PeriodMs, s.Channels + 1, r.Rows, r.Ring, r.Ring * s.PeriodMs / 1000.0 });
            sb.AppendLine();

            var n = r.Nic;
            // The simulator branch is checked first, so a simulator run never prints NIC details.
            if (n == null || s.Simulator)
            {
                sb.AppendLine("NIC               n/a (simulator)");
            }
            else if (!n.Found)
            {
                sb.AppendLine("NIC               not found for " + s.Ip);
            }
            else
            {
                L("NIC               {0} ({1}), {2}, MAC {3}", new object[] { n.Name, n.Description, n.LocalIp, n.Mac });
                L("Driver            {0} / {1} / {2} / {3}", new object[] { n.DriverDescription, n.DriverProvider, n.DriverVersion, n.DriverDate });
                L("Link              {0}, duplex {1}, NIC max {2}", new object[] { NicInspector.SpeedText(n.SpeedBps), n.FullDuplex.HasValue ? (n.FullDuplex.Value ? "full" : "HALF") : "unknown", n.MaxSpeedBps.HasValue ? NicInspector.SpeedText(n.MaxSpeedBps.Value) : "-" });
                foreach (var st in NicInspector.KeySettings(n))
                {
                    L("  {0,-34} {1} [{2}={3}]", new object[] { st.DisplayName, st.DisplayValue, st.Keyword, st.RegistryValue });
                }

                foreach (var f in n.Findings)
                {
                    L("  {0,-7} {1}", new object[] { f.Level.ToString().ToUpperInvariant(), f.Text });
                }
            }

            sb.AppendLine();
            L("Transaction ?S_ST.#DC   {0}", new object[] { Stat(r.Transaction) });
            L("Precise TIME read       {0}", new object[] { Stat(r.TimeRead) });
            if (r.Ping != null)
            {
                L("Ping                    {0}  lost {1}/{2}", new object[] { Stat(r.Ping), r.PingLost, r.PingSent });
            }

            sb.AppendLine();
            sb.AppendLine("Matrix read     columns       kB    p50 ms    p95 ms    max ms    MB/s(p50)");
            foreach (var size in r.Sizes)
            {
                // Bytes per millisecond divided by 1000 is MB/s: 2560 bytes in 1.28 ms is 2.0
                // MB/s. A zero p50 prints 0 instead of dividing by zero.
                L("                {0,7} {1,8:F1} {2,9:F2} {3,9:F2} {4,9:F2} {5,12:F2}",
                    new object[] { size.Columns, size.Bytes / 1000.0, size.Ms.P50, size.Ms.P95, size.Ms.Max,
                    size.Ms.P50 > 0 ? size.Bytes / size.Ms.P50 / 1000.0 : 0 });
            }

            sb.AppendLine();
            L("Fit (p95)       {0:F3} ms + {1:F4} ms/kB, TIME read {2:F2} ms -> {3:F2} MB/s at {4} rows",
                new object[] { r.Model.FixedMs, r.Model.MsPerKb, r.Model.TimeReadMs, r.Model.MaxBytesPerSecond(r.Rows) / 1e6, r.Rows });
            L("Fit (p50)       {0:F3} ms + {1:F4} ms/kB, TIME read {2:F2} ms -> {3:F2} MB/s at {4} rows",
                new object[] { r.Typical.FixedMs, r.Typical.MsPerKb, r.Typical.TimeReadMs, r.Typical.MaxBytesPerSecond(r.Rows) / 1e6, r.Rows });

            sb.AppendLine();
            // One verdict, and it is the poll the logger actually performs; the headroom
            // column shows the margin.
            sb.AppendLine("Capacity (p95)  period  channels  need kB/s  can MB/s  headroom  ring s  stall s  verdict");
            var cap = r.Current;
            // A single capacity row, taken from r.Current, which Run computes from the configured
            // settings and the measured p95 of the configured poll.
            L("              {0,7:0.##} {1,9} {2,10:F0} {3,9:F2} {4,8:F1}x {5,7:F2} {6,8:F2}  {7}",
                new object[] { cap.PeriodMs, cap.Rows, cap.RequiredBytesPerSecond / 1000, cap.AchievableBytesPerSecond / 1e6,
                cap.Headroom, cap.RingSeconds, cap.StallBudgetSeconds, cap.Level.ToString().ToUpperInvariant() });
            sb.AppendLine("              Measured settings only: the measured poll at " + s.PollIntervalMs + " ms with the logger's " + DcReadChunk.Columns(r.Rows, r.Ring) + "-column reads.");

            sb.AppendLine();
            sb.AppendLine("Poll reads      interval  columns       kB  chunk x n     p50 ms    p95 ms    max ms   load(p95)");
            foreach (var poll in r.Polls)
            {
                string chunks = poll.ChunkColumns.ToString(CultureInfo.InvariantCulture) + " x " + poll.Chunks;
                string used = poll.IsCurrentInterval ? "*" : " ";
                // BufferShort polls have no timing, so only their size and chunk layout are
                // printed.
                if (poll.BufferShort)
                {
                    L("            {0} {1,8} {2,8} {3,8:F1}  {4,-9}  buffer too small", new object[] { used, poll.IntervalMs, poll.Columns, poll.Bytes / 1000, chunks });
                } else
                {
                    L("            {0} {1,8} {2,8} {3,8:F1}  {4,-9} {5,9:F2} {6,9:F2} {7,9:F2} {8,9:F1} %", new object[] { used, poll.IntervalMs, poll.Columns, poll.Bytes / 1000, chunks, poll.Ms.P50, poll.Ms.P95, poll.Ms.Max, poll.LoadPercent });
                }
            }

            sb.AppendLine("            * = configured read interval. Read as the logger does: chunks of the largest read below 85 KB.");

            // Both NIC samples are needed to print the counter deltas.
            if (r.Before != null && r.After != null)
            {
                sb.AppendLine();
                L("During test     NIC rx errors +{0}, rx discards +{1}, tx errors +{2}, tx discards +{3}, TCP resent +{4} of {5} sent (system-wide)",
                    new object[] { r.After.RxErrors - r.Before.RxErrors, r.After.RxDiscards - r.Before.RxDiscards,
                    r.After.TxErrors - r.Before.TxErrors, r.After.TxDiscards - r.Before.TxDiscards,
                    r.After.TcpResent - r.Before.TcpResent, r.After.TcpSent - r.Before.TcpSent });
            }

            return sb.ToString();
        }

        /// <summary>
        /// "-" for a missing or empty statistic; otherwise p50, p95, max and the sample count.
        /// </summary>
        static string Stat(TimingStat t) => t == null || t.Count == 0 ? "-" : string.Format(CultureInfo.InvariantCulture, "p50 {0:F2} ms, p95 {1:F2} ms, max {2:F2} ms (n={3})", t.P50, t.P95, t.Max, t.Count);

        /// <summary>
        /// Turns planned step durations into progress reports. Progress is driven by the plan, not
        /// by the clock, which is why Run keeps its own stopwatch for the elapsed seconds.
        /// </summary>
        sealed class Plan
        {
            readonly IProgress<BenchProgress> _progress;
            double _done;
            public double TotalMs;

            public Plan(IProgress<BenchProgress> progress) => _progress = progress;

            /// <summary>
            /// Reports the time planned before this step, the step's own length and the current
            /// total, then adds the step's length to the running sum.
            /// </summary>
            public void Step(string text, double ms)
            {
                if (_progress != null)
                {
                    _progress.Report(new BenchProgress { Text = text, DoneMs = _done, StepMs = ms, TotalMs = TotalMs });
                }

                _done += ms;
            }
        }
    }
}
