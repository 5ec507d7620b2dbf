using System;
using System.Collections.Generic;
using CalviNex.Core.Analysis;

namespace CalviNex.Viewer
{
    /// <summary>One signal line of a chart: channel key + options.</summary>
    public sealed class SignalSetting
    {
        /// <summary>Chart (panel) 1..N the line is assigned to. 1 = first chart.</summary>
        public int Chart { get; set; } = 1;
        /// <summary>
        /// An empty key means no channel is assigned yet.
        /// </summary>
        public string ChannelKey { get; set; } = "";
        public bool RightAxis { get; set; }
        public bool Visible { get; set; } = true;
        /// Line colour as a hex string.
        public string ColorHex { get; set; } = "#1E88E5";
        public int LineSize { get; set; } = 1;
        public Preprocess? Preprocess { get; set; }
    }

    /// <summary>One X-Y pair of a chart: X key, Y key + line options.</summary>
    public sealed class XyPairSetting
    {
        public string XKey { get; set; } = "";
        public string YKey { get; set; } = "";
        public bool RightAxis { get; set; }
        public bool Visible { get; set; } = true;
        public string ColorHex { get; set; } = "#1E88E5";
        public int LineSize { get; set; } = 1;
    }

    /// <summary>One FFT analysis span of a chart.</summary>
    public sealed class FftSpanSetting
    {
        /// <summary>
        /// Start and End have no default and are DateTime.MinValue until set.
        /// </summary>
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }

    /// <summary>
    /// One analysis channel: a user-defined group of channels from the source
    /// .dat file(s), of a single analysis type. The navigator lists these;
    /// opening one shows its setup and result.
    /// </summary>
    public sealed class AnalysisChannel
    {
        /// <summary>
        /// null! only satisfies the nullable checker; Id and Name must be assigned before the
        /// channel is used.
        /// </summary>
        public string Id { get; set; } = null!;
        public string Name { get; set; } = null!;
        public AnalysisType Type { get; set; }
        /// <summary>
        /// The type appears by its enum name in parentheses after the name.
        /// </summary>
        internal string Title => $"{Name} ({Type})";

        // FILE tab: source data.
        public List<string> Files { get; set; } = new List<string>();
        public bool ShowFileSize { get; set; }

        // CHART tab (TRACE / XY / FFT).
        /// Number of charts, 1..N.
        public int ChartCount { get; set; } = 1;
        public List<string> ChartNames { get; set; } = new List<string>();
        public bool XAxisLinked { get; set; }
        public List<SignalSetting> Signals { get; set; } = new List<SignalSetting>();
        public List<XyPairSetting> XyPairs { get; set; } = new List<XyPairSetting>();

        // FFT options.
        public int FftSpanCount { get; set; } = 1;
        public List<FftSpanSetting> FftSpans { get; set; } = new List<FftSpanSetting>();
        public FftWindow FftWindow { get; set; } = FftWindow.Hann;
        public bool FftRemoveDc { get; set; } = true;
        /// <summary>
        /// The axis limits are kept as text; both are empty by default.
        /// </summary>
        public string FftXMin { get; set; } = "";
        public string FftXMax { get; set; } = "";
        public bool FftDecibel { get; set; }

        // Persisted zoom window of an X-Y chart. Null: the default full-range window.
        public DateTime? XyWindowStart { get; set; }
        public DateTime? XyWindowEnd { get; set; }
    }
}
