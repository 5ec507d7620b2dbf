/*
 * Drives the logging engine against the shared simulated controller along the headless path: a
 * config is saved, read back and started, and every state change is recorded. The tests then check
 * the written recordings with the verifier and readers, and compare them with the engine's status
 * counters and event log. Further tests cover the engine's response to an unknown variable, to a
 * collection that a second client runs or stops, and to a stop that times out. Collect starts such
 * a second-client collection, and Dispose stops any engine left running so later tests find the
 * controller free.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CalviNex.Controller;
using CalviNex.Core.Logging;
using CalviNex.Core.Reading;
using CalviNex.Logger;
using CalviNex.Logger.Engine;
using Xunit;

namespace CalviNex.Tests
{
    [Collection("Controller")]
    public sealed class LoggerEngineTests : IDisposable
    {
        readonly string _dir = Directory.CreateTempSubdirectory("engine").FullName;
        /// <summary>
        /// States are collected from StateChanged under a lock, because the handler may run off the
        /// test thread.
        /// </summary>
        readonly List<LoggerState> _states = new List<LoggerState>();
        /// <summary>
        /// Holds the last engine started, so Dispose can stop it.
        /// </summary>
        LoggerEngine _engine;
        string Data => Path.Combine(_dir, "data");

        // A failed test still stops its engine, so the shared simulator is left without a collection.
        public void Dispose() { _engine?.Stop(); try { Directory.Delete(_dir, true); } catch { } }

        // The headless mode's path: the config file is read back and the engine started with it.
        LoggerEngine Start(string[] dc, ChannelConfig[] async = null, int rotateSeconds = 0, Func<string, bool> confirm = null, Action<string> refused = null)
        {
            // Retention is off, so no file the test checks can be deleted during the run.
            var cfg = new LoggerConfig { ConnectionType = "Simulator", DataFolder = Data, RetentionByAgeEnabled = false, RetentionBySizeEnabled = false };
            cfg.Channels.AddRange(dc.Select(v => new ChannelConfig(v, "")));
            if (async != null) cfg.AsyncChannels.AddRange(async);
            string path = Path.Combine(_dir, "logger-config.xml");
            SettingsStore.SaveConfig(path, cfg);
            var engine = _engine = new LoggerEngine(new LoggerEventLog(Data)) { ConfirmTakeover = confirm };
            engine.StateChanged += s => { lock (_states) _states.Add(s); };
            if (refused != null) engine.StartRefused += refused;
            engine.Start(SettingsStore.LoadOrCreateConfig(path), new LoggerOptions { ConfigPath = path, RotateSeconds = rotateSeconds });
            return engine;
        }

        static void Until(Func<bool> done, int ms = 10000)
        {
            // Polls every 20 ms until the condition holds or time runs out, then asserts it, so a
            // timeout fails the test instead of hanging it.
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!done() && DateTime.UtcNow < end) Thread.Sleep(20);
            Assert.True(done());
        }

        string[] EventLines() => Directory.GetFiles(Path.Combine(Data, "Events")).SelectMany(File.ReadAllLines).ToArray();

        // A collection started through another client, as another program would.
        internal static AcsClient Collect()
        {
            var other = new AcsClient();
            other.Connect(AcsConnectionType.Simulator, null, 0);
            other.ClearVariables();
            // Declares a 2-by-1000 matrix and starts a cyclic collection of TIME and FPOS(0) into
            // it, which occupies the controller's collection.
            other.DeclareMatrix("OTHER", 2, 1000);
            other.StartCyclicDc("OTHER", 1000, 1, new[] { "TIME", "FPOS(0)" });
            return other;
        }

        [Fact]
        public void RecordsOneSessionIntoContinuingFiles()
        {
            // Two collected channels plus two async entries: FVEL(0), and a vector covering
            // FPOS(0) and FPOS(1). Rotation every second makes the 3-second run span at least two
            // files.
            var engine = Start(new[] { "FPOS(0)", "FVEL(0)" }, new[]
            {
                new ChannelConfig("FVEL(0)", ""),
                new ChannelConfig("FPOS", "") { Type = AsyncKind.Vector, Index1 = 0, Size = 2 },
            }, rotateSeconds: 1);
            Until(() => engine.State == LoggerState.Running);
            Thread.Sleep(3000);
            engine.Stop();
            var st = engine.GetStatus();

            // This exact sequence shows that no fault or restart happened along the way.
            Assert.Equal(new[] { LoggerState.Connecting, LoggerState.Starting, LoggerState.Running, LoggerState.Stopping, LoggerState.Stopped }, _states);
            var rep = AvrecVerifier.VerifyFolder(Data);
            Assert.True(rep.Problems == 0, string.Join("\n", rep.Lines));
            Assert.True(rep.Files.Count >= 2);
            Assert.Single(rep.Files.Select(f => f.Header.SessionId).Distinct());
            var files = rep.Files.OrderBy(f => f.Header.FileSequence).ToList();
            for (int i = 1; i < files.Count; i++)   // a continuing file lies on the session's time grid
                Assert.Equal(files[i - 1].Header.FirstRowUtc.AddTicks(files[i - 1].Rows * TimeSpan.TicksPerMillisecond), files[i].Header.FirstRowUtc);
            foreach (var f in rep.Files)
            {
                // Each file records exactly 1 ms per row, which is what makes the time-grid check
                // above hold.
                Assert.Equal(1.0, f.Header.ActualPeriodMs);
                Assert.True(File.Exists(ZaltevexFileNames.SummaryPathFor(f.Path)));
                Assert.True(f.AsyncRows >= 0);   // the .async file is there (a short first file may hold no row)
            }
            Assert.Equal(0, rep.TotalBadSteps + rep.TotalNanRows + rep.InterFileGapSamples);
            // Over 3 s at 1 ms, more than 2000 samples are expected, and every one read must be on
            // disk with nothing lost, padded or dropped.
            Assert.True(st.SamplesRead > 2000);
            Assert.Equal(st.SamplesRead, rep.TotalRows);
            Assert.Equal(st.RowsWritten, rep.TotalRows);
            Assert.Equal(0, st.LostSamples + st.DroppedSamples + st.PaddedRows + st.AsyncRowsDropped + st.WriteErrors);
            Assert.True(st.AsyncRowsWritten > 20);
            using (var acs = new AcsClient())   // the last sample the collection took before the stop is on disk
            {
                acs.Connect(AcsConnectionType.Simulator, null, 0);
                // Reads every column of the engine's ring after the stop; the largest TIME left
                // there must equal the last time in the files.
                var ring = acs.ReadColumns(LoggerEngine.ArrayName, 1, 0, st.RingColumns - 1);
                Assert.Equal(Enumerable.Range(0, st.RingColumns).Max(k => ring[0, k]), rep.Files.Max(f => f.LastTime));
            }
            Assert.Equal(st.AsyncRowsWritten, rep.Files.Sum(f => f.AsyncRows));

            // The simulated axis 0 runs on 10 sin(pi s) mm, s = TIME/1000 - 0.002: position and velocity lie on one ellipse.
            using (var range = LogRange.Open(LogCatalog.Scan(Data).Files))
            {
                var w = range.ReadSamples(0, range.DurationSeconds, new[] { 0, 1 }, 1);
                // NaN rows are skipped; every other sample must satisfy (x/10)² + (v/10π)² = 1 to
                // 9 places.
                for (int k = 0; k < w.Count; k++)
                    if (!double.IsNaN(w.Values[0][k])) Assert.Equal(1, Math.Pow(w.Values[0][k] / 10, 2) + Math.Pow(w.Values[1][k] / 10 / Math.PI, 2), 9);
                // sin(πs) has a 2 s period, so a 3 s run reaches both -10 and +10 mm.
                Assert.Equal(-10, w.Stats[0].Min, 2);
                Assert.Equal(10, w.Stats[0].Max, 2);
            }
            foreach (var f in rep.Files)
            {
                var a = AsyncReader.ReadFile(ZaltevexFileNames.AsyncPathFor(f.Path));
                for (int i = 0; i < a.Rows; i++)
                {
                    // Each async value was read somewhere between TimeStart and TimeEnd, so the
                    // tolerance is 20% of that span, plus a hair for a zero span. s carries the
                    // same 2 ms shift as the collected data.
                    double s = a.TimeStart[i] / 1000 - 0.002, tol = 0.2 * (a.TimeEnd[i] - a.TimeStart[i]) + 1e-9;
                    // The columns, in order, are FVEL(0) = 10π cos(πs), then the vector's FPOS(0)
                    // = 10 sin(πs) and FPOS(1) = 20 sin(2πs).
                    Assert.InRange(a.Values[0][i] - 10 * Math.PI * Math.Cos(Math.PI * s), -tol, tol);
                    Assert.InRange(a.Values[1][i] - 10 * Math.Sin(Math.PI * s), -tol, tol);
                    Assert.InRange(a.Values[2][i] - 20 * Math.Sin(2 * Math.PI * s), -tol, tol);
                }
            }

            var lines = EventLines();
            // The start line names the simulator, the 1 ms period, 3 columns (TIME plus two
            // channels) and the data folder.
            Assert.Contains(lines, l => l.EndsWith(Loc.Format("Log_StartRequest", Loc.Str("Log_Simulator"), 1.0, 3, Data)));
            // The stop line must echo every final status counter.
            Assert.Contains(lines, l => l.EndsWith(Loc.Format("Log_Stopped", st.Sessions, st.SamplesRead, st.RowsWritten, st.LostSamples, st.GuardedSamples, st.DroppedSamples, st.PaddedRows, st.FilesOpened)));
        }

        [Fact]
        public void UnknownVariableFaultsTheStartAndRecordsNothing()
        {
            string refused = null;
            // A variable the controller does not know faults the start. The refusal handler
            // receives a message naming the variable, and no .record file is created.
            var engine = Start(new[] { "FPOS(0)", "NOSUCHVAR" }, refused: m => refused = m);
            Until(() => !engine.IsActive);
            Assert.Equal(LoggerState.Faulted, engine.State);
            Assert.Contains("NOSUCHVAR", refused);
            Assert.Empty(Directory.GetFiles(Data, "*.record", SearchOption.AllDirectories));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RunningCollectionIsTakenOverOnlyWhenConfirmed(bool yes)
        {
            using var other = Collect();
            try
            {
                string asked = null;
                // Another client's collection makes the engine call ConfirmTakeover. Answering yes
                // stops that collection and records; answering no faults the start and leaves the
                // other collection running.
                var engine = Start(new[] { "FPOS(0)" }, confirm: q => { asked = q; return yes; });
                // Waits for either outcome: inactive after a refusal, or running after a takeover.
                Until(() => !engine.IsActive || engine.State == LoggerState.Running);
                engine.Stop();
                Assert.NotNull(asked);
                Assert.Equal(yes ? LoggerState.Stopped : LoggerState.Faulted, engine.State);
                Assert.Equal(yes, Directory.GetFiles(Data, "*.record", SearchOption.AllDirectories).Length > 0);
                Assert.Equal(!yes, other.IsDcRunning());
            }
            finally { other.StopCollect(); }
        }

        [Fact]
        public void StopThatTimesOutLeavesTheEngineActive()
        {
            var engine = Start(new[] { "FPOS(0)" });
            Until(() => engine.State == LoggerState.Running);
            engine.Stop(0);                  // the poller is still finishing its session
            // Stop with a zero timeout returns at once and leaves the engine active; the later
            // Stop waits for it to finish.
            Assert.True(engine.IsActive);
            engine.Stop();
            Assert.False(engine.IsActive);
            Assert.Equal(LoggerState.Stopped, engine.State);
        }

        [Fact]
        public void CollectionStoppedBehindItsBackStartsANewSession()
        {
            var engine = Start(new[] { "FPOS(0)" });
            Until(() => engine.State == LoggerState.Running);
            Thread.Sleep(500);
            using (var other = new AcsClient())
            {
                other.Connect(AcsConnectionType.Simulator, null, 0);
                // Stopping the collection from a second client is what the engine must notice as
                // an external stop.
                other.StopCollect();
            }
            Until(() => engine.GetStatus().Sessions == 2 && engine.State == LoggerState.Running);
            Thread.Sleep(500);
            engine.Stop();

            Assert.Contains(EventLines(), l => l.EndsWith(Loc.Str("Log_ExternalStop")));
            var rep = AvrecVerifier.VerifyFolder(Data);
            Assert.True(rep.Problems == 0, string.Join("\n", rep.Lines));
            // There are two distinct session ids on disk, one per collection, and every row in the
            // status counter is accounted for in the files.
            Assert.Equal(2, rep.Files.Select(f => f.Header.SessionId).Distinct().Count());
            Assert.Equal(engine.GetStatus().RowsWritten, rep.TotalRows);
        }
    }
}
