/*
 * Plain data records for a benchmark run. BenchmarkSettings.From takes a snapshot of the logger
 * configuration. BenchmarkResult gathers those settings along with the measured link, read and
 * ping statistics. PollReadResult holds one poll interval's figures, BenchProgress carries
 * progress text with millisecond counts, and BenchmarkRefusedException signals a run that was
 * turned down.
 */
using System.Collections.Generic;
using System.Linq;
using CalviNex.Controller;
using CalviNex.Core.Diagnostics;
using CalviNex.Core.Logging;
using CalviNex.Logger.Services;

namespace CalviNex.Logger.Diagnostics
{
    /// <summary>The connection and recording settings a benchmark measures with, taken from the logger configuration.</summary>
    internal sealed class BenchmarkSettings
    {
        public AcsConnectionType Type;
        public string Ip;
        public int Port;
        public double PeriodMs;
        public List<string> DcVariables;
        public int PollIntervalMs;
        public string DataFolder;

        /// <summary>
        /// Derived from the DC variable list, counting every entry but one.
        /// </summary>
        public int Channels { get { return DcVariables.Count - 1; } }
        public bool Simulator { get { return Type == AcsConnectionType.Simulator; } }
        /// <summary>
        /// Shows "Simulator" for a simulated link, otherwise the address and port joined by a
        /// colon.
        /// </summary>
        public string Controller { get { return Simulator ? "Simulator" : Ip + ":" + Port; } }

        public static BenchmarkSettings From(LoggerConfig cfg)
        {
            // Any configuration that is not a simulator maps to Ethernet. ToList builds a new
            // list, so later changes to the sequence the config returns do not reach these
            // settings.
            return new BenchmarkSettings
            {
                Type = cfg.IsSimulator ? AcsConnectionType.Simulator : AcsConnectionType.Ethernet,
                Ip = cfg.ControllerIp, Port = cfg.ControllerPort, PeriodMs = cfg.EffectivePeriodMs,
                DcVariables = cfg.DcVariables().ToList(), PollIntervalMs = cfg.PollIntervalMs, DataFolder = cfg.DataFolder,
            };
        }
    }

    internal sealed class BenchmarkResult
    {
        public System.DateTime StartedLocal;
        public double Seconds;
        public BenchmarkSettings Settings;
        public NicInfo Nic;
        public string Firmware;
        public double Ctime;
        public int Xarrsize;
        public int Rows, Ring;
        /// <summary>
        /// Sizes and Polls start as empty lists, so measurement code can add to them without a null
        /// check.
        /// </summary>
        public List<ReadSizeResult> Sizes = new List<ReadSizeResult>();
        public TimingStat Transaction, TimeRead;
        public List<PollReadResult> Polls = new List<PollReadResult>();
        public TimingStat Ping;
        public int PingSent, PingLost;
        public LinkModel Model, Typical;
        public CapacityRow Current;
        public NicSample Before, After;
        public string ReportPath;
    }

    internal sealed class PollReadResult
    {
        public int IntervalMs;
        public int Columns, ChunkColumns, Chunks;
        public double Bytes;
        /// <summary>The operating point.</summary>
        public bool IsCurrentInterval;
        public bool BufferShort;
        /// <summary>
        /// LoadPercent is computed from the p95 of these timings. For example, a p95 of 2 ms at a
        /// 10 ms interval gives 20 percent. A null or empty stat gives NaN.
        /// </summary>
        public TimingStat Ms;

        /// <summary>What share of the interval the read itself takes at p95.</summary>
        public double LoadPercent { get { return Ms == null || Ms.Count == 0 ? double.NaN : Ms.P95 * 100.0 / IntervalMs; } }
    }

    internal sealed class BenchProgress
    {
        public string Text;
        public double DoneMs;
        public double StepMs;
        public double TotalMs;
    }

    internal sealed class BenchmarkRefusedException : System.Exception
    {
        /// <summary>
        /// Carries only a message text.
        /// </summary>
        public BenchmarkRefusedException(string message) : base(message) { }
    }
}
