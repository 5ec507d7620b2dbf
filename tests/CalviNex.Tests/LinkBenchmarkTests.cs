/*
 * Runs the network benchmark end to end against the simulated controller, using a two-channel
 * config as the logger would. One test checks the measured sizes, the fitted models, the current
 * config's headroom and the poll timings, then checks that the saved report matches BuildReport.
 * The other tests check that a collection already running elsewhere refuses the run, and that a
 * plannable long-period run continues until its token is cancelled.
 */
using System.IO;
using System.Linq;
using System.Threading;
using CalviNex.Core.Logging;
using CalviNex.Logger;
using CalviNex.Logger.Diagnostics;
using CalviNex.Logger.Services;
using Xunit;

namespace CalviNex.Tests
{
    /// <summary>
    /// Sharing the "Controller" collection with the engine tests makes xUnit run them one after
    /// another, since they all use the one simulator.
    /// </summary>
    [Collection("Controller")]
    public sealed class LinkBenchmarkTests : System.IDisposable
    {
        readonly string _dir = Directory.CreateTempSubdirectory("netdiag").FullName;

        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        // As the Network page's Run and --netdiag drive it.
        BenchmarkResult Run(System.Action<LoggerConfig> change = null, CancellationToken ct = default)
        {
            var cfg = new LoggerConfig { ConnectionType = "Simulator", DataFolder = _dir };
            cfg.Channels.Add(new ChannelConfig("FPOS(0)", "mm"));
            cfg.Channels.Add(new ChannelConfig("FVEL(0)", "mm/s"));
            change?.Invoke(cfg);
            // The config must validate, so a failure here points at the setup rather than at the
            // benchmark.
            Assert.Empty(cfg.Validate());
            return LinkBenchmark.Run(BenchmarkSettings.From(cfg), NicInspector.InspectRoute(cfg.ControllerIp, true), null, ct);
        }

        [Fact]
        public void MeasuresTheLinkAndSavesTheReport()
        {
            var r = Run();

            Assert.Equal(3, r.Rows);
            Assert.True(r.Sizes.Count >= 2);
            Assert.All(r.Sizes, s => Assert.True(s.Ms.Count >= 20 && s.Ms.P50 > 0));
            // The model used for planning is the conservative one, the typical model is not, and
            // the planning model must allow some throughput for the 3 rows measured.
            Assert.True(r.Model.Conservative && !r.Typical.Conservative && r.Model.MaxBytesPerSecond(r.Rows) > 0);
            Assert.Equal(2, r.Current.Channels);
            Assert.True(r.Current.Headroom > 1);
            Assert.Contains(r.Polls, p => p.IsCurrentInterval && p.Ms.Count > 0);

            string path = LinkBenchmark.Save(r);
            // The report lands in a Diagnostics folder under the config's data folder.
            Assert.StartsWith(Path.Combine(_dir, "Diagnostics"), path);
            Assert.Equal(LinkBenchmark.BuildReport(r), File.ReadAllText(path));
        }

        [Fact]
        public void RunningCollectionIsRefused()
        {
            using var other = LoggerEngineTests.Collect();
            try { Assert.Equal(Loc.Str("Net_Bench_DcRunning"), Assert.Throws<BenchmarkRefusedException>(() => Run()).Message); }
            finally { other.StopCollect(); }
        }

        // At 200 ms a sample the 100 ms poll still reads a column: the run is planned and fills the ring until cancelled.
        [Fact]
        public void LongSamplePeriodRunsUntilCancelled()
        {
            // The token cancels itself after 1000 ms, which is the only way this run ends.
            using var cancel = new CancellationTokenSource(1000);
            Assert.ThrowsAny<System.OperationCanceledException>(() => Run(c => { c.ConnectionType = "Ethernet"; c.ControllerIp = "127.0.0.1"; c.PeriodMs = 200; }, cancel.Token));
        }
    }
}
