/*
 * Holds the logger settings, which XmlSerializer reads and writes in a fixed element order, with
 * the constructor supplying the defaults. Derived read-only properties choose between simulator
 * and Ethernet values. Validate gathers localized messages instead of throwing. Only when every
 * field check passes does it try to measure the record and async headers, turning their
 * InvalidOperationException into more messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace CalviNex.Core.Logging
{
    [XmlRoot("LoggerConfig")]
    public sealed class LoggerConfig
    {
        public const int MaxChannels = 23;
        /// <summary>
        /// The extra one is the TIME column that DcVariables puts before the configured channels,
        /// so user channels are numbered from 2 in messages.
        /// </summary>
        public const int MaxTotalChannels = MaxChannels + 1;
        public const string EthernetConnection = "Ethernet";
        public const int MinAsyncIntervalMs = 50;

        public const string SimulatorConnection = "Simulator";
        /// <summary>
        /// Replaces PeriodMs in EffectivePeriodMs whenever the connection is the simulator.
        /// </summary>
        public const double SimulatorPeriodMs = 1.0;

        /// <summary>
        /// Once any member carries an XmlElement or XmlArray Order, XmlSerializer expects every
        /// serialized member to have one, so new properties need their own Order.
        /// </summary>
        [XmlElement(Order = 0)] public string ConnectionType { get; set; }
        [XmlElement(Order = 1)] public string ControllerIp { get; set; }
        [XmlElement(Order = 2)] public int ControllerPort { get; set; }
        [XmlElement(Order = 3)] public double PeriodMs { get; set; }
        [XmlArray(Order = 4), XmlArrayItem("Channel")]
        public List<ChannelConfig> Channels { get; set; }
        [XmlElement(Order = 5)] public string DataFolder { get; set; }
        [XmlElement(Order = 6)] public int FileRotateMinutes { get; set; }
        [XmlElement(Order = 7)] public bool RetentionByAgeEnabled { get; set; }
        [XmlElement(Order = 8)] public int RetentionMaxAgeDays { get; set; }
        [XmlElement(Order = 9)] public bool RetentionBySizeEnabled { get; set; }
        [XmlElement(Order = 10)] public double RetentionMaxFolderGb { get; set; }
        [XmlElement(Order = 11)] public int PollIntervalMs { get; set; }
        [XmlElement(Order = 12)] public int ShortGapMaxSeconds { get; set; }
        [XmlElement(Order = 13)] public int AsyncIntervalMs { get; set; }
        [XmlArray(Order = 14), XmlArrayItem("Channel")]
        public List<ChannelConfig> AsyncChannels { get; set; }

        /// <summary>
        /// Multipliers of the poll interval offered as async intervals.
        /// </summary>
        private static readonly int[] AsyncIntervalFactors = new[] { 1, 2, 5, 10, 20, 50 };

        /// <summary>비동기 채널 그룹을 1개 이상 가지고 있는지 여부.</summary>
        [XmlIgnore]
        public bool HasAsync { get { return AsyncChannels != null && AsyncChannels.Count > 0; } }

        /// <summary>
        /// <paramref name="pollIntervalMs"/>와 호환되는 <see cref="AsyncIntervalMs"/>의 허용값.
        /// 허용값은 <paramref name="pollIntervalMs"/>의 배수 중 <see cref="MinAsyncIntervalMs"/> 이상인 것이다.
        /// </summary>
        public static List<int> AsyncIntervalChoices(int pollIntervalMs)
        {
            var choices = new List<int>();
            // A zero or negative poll interval gives no choices, so Validate then rejects every
            // async interval. With poll 20 the candidates are 20, 40, 100, 200, 400 and 1000, and
            // the 50 ms floor keeps 100 to 1000.
            if (pollIntervalMs <= 0) return choices;
            foreach (var factor in AsyncIntervalFactors)
            {
                var candidate = pollIntervalMs * factor;
                if (candidate >= MinAsyncIntervalMs) choices.Add(candidate);
            }
            return choices;
        }

        /// <summary>
        /// XmlSerializer calls this constructor, so an element missing from a saved file keeps the
        /// value set here. Channels starts empty.
        /// </summary>
        public LoggerConfig()
        {
            ConnectionType = EthernetConnection;
            ControllerIp = "10.0.0.100";
            ControllerPort = 701;
            PeriodMs = 1.0;
            Channels = new List<ChannelConfig>();
            DataFolder = @"C:\ZALTEVEX Logs";
            FileRotateMinutes = 60;
            RetentionByAgeEnabled = true;
            RetentionMaxAgeDays = 30;
            RetentionBySizeEnabled = true;
            RetentionMaxFolderGb = 100.0;
            PollIntervalMs = 100;
            ShortGapMaxSeconds = 60;
            AsyncIntervalMs = 100;
            AsyncChannels = new List<ChannelConfig>();
        }

        public static LoggerConfig CreateDefault()
        {
            // The nested collection initializer calls Add on the list the constructor already
            // created, rather than assigning a new list.
            return new LoggerConfig
            {
                Channels =
                {
                    new ChannelConfig("FPOS(0)", "mm"),
                    new ChannelConfig("FVEL(0)", "mm/s"),
                }
            };
        }

        [XmlIgnore]
        public bool IsSimulator
        {
            // A case-insensitive match, so "simulator" also counts. A null ConnectionType is not
            // the simulator.
            get { return string.Equals(ConnectionType, SimulatorConnection, StringComparison.OrdinalIgnoreCase); }
        }

        [XmlIgnore]
        public string ControllerAddress
        {
            // For Ethernet this is ControllerIp, a colon and the port, and for the simulator it is
            // just the constant name.
            get { return IsSimulator ? SimulatorConnection : ControllerIp + ":" + ControllerPort; }
        }

        [XmlIgnore]
        public double EffectivePeriodMs
        {
            get { return IsSimulator ? SimulatorPeriodMs : PeriodMs; }
        }

        /// <summary>
        /// An empty returned list means the configuration is valid. Nothing is thrown for bad
        /// values.
        /// </summary>
        public List<string> Validate()
        {
            var errors = new List<string>();
            // ConnectionType must be Ethernet or Simulator, ignoring case, and null fails. IP
            // checks are skipped for the simulator.
            if (!IsSimulator && !string.Equals(ConnectionType, EthernetConnection, StringComparison.OrdinalIgnoreCase))
                errors.Add(CoreText.Get("Cfg_Err_ConnectionType"));
            if (!IsSimulator && string.IsNullOrWhiteSpace(ControllerIp))
                errors.Add(CoreText.Get("Cfg_Err_IpEmpty"));
            // Written as !(x > 0) so that NaN, which fails every comparison, is rejected too.
            if (!(PeriodMs > 0) || double.IsInfinity(PeriodMs))
                errors.Add(CoreText.Get("Cfg_Err_Period"));

            if (Channels == null || Channels.Count == 0)
                errors.Add(CoreText.Get("Cfg_Err_NoChannels"));
            else
            {
                // With 24 channels the message reports a limit of 24 (MaxTotalChannels) and a
                // count of 25, since both include the TIME column.
                if (Channels.Count > MaxChannels)
                    errors.Add(CoreText.Format("Cfg_Err_TooManyChannels", MaxTotalChannels, Channels.Count + 1));
                for (int i = 0; i < Channels.Count; i++)
                {
                    var ch = Channels[i];
                    // Index i is shown as i + 2 because position 1 is TIME. A null entry is
                    // reported as an empty variable.
                    if (ch == null || string.IsNullOrWhiteSpace(ch.Variable))
                        errors.Add(CoreText.Format("Cfg_Err_VariableEmpty", i + 2));
                    else if (ch.Variable.IndexOfAny(new[] { '\r', '\n', ',' }) >= 0)
                        errors.Add(CoreText.Format("Cfg_Err_VariableChars", i + 2));
                }
            }

            if (string.IsNullOrWhiteSpace(DataFolder))
                errors.Add(CoreText.Get("Cfg_Err_DataFolder"));
            // The rotation must divide a day evenly. 60 or 90 pass, while 7 fails because 1440 % 7
            // is 5. The < 1 test runs first, so the modulo never divides by zero.
            if (FileRotateMinutes < 1 || FileRotateMinutes > 1440 || (1440 % FileRotateMinutes) != 0)
                errors.Add(CoreText.Format("Cfg_Err_Rotate", FileRotateMinutes));
            if (RetentionByAgeEnabled && RetentionMaxAgeDays < 1)
                errors.Add(CoreText.Get("Cfg_Err_AgeDays"));
            // The negated comparison also rejects a NaN size limit.
            if (RetentionBySizeEnabled && !(RetentionMaxFolderGb > 0))
                errors.Add(CoreText.Get("Cfg_Err_SizeGb"));

            if (PollIntervalMs < 10 || PollIntervalMs > 1000)
                errors.Add(CoreText.Get("Cfg_Err_PollInterval"));
            if (ShortGapMaxSeconds < 0)
                errors.Add(CoreText.Get("Cfg_Err_ShortGap"));

            if (HasAsync)
            {
                // The async interval must be one of the poll-interval multiples at or above the 50
                // ms floor. With poll 100, an async interval of 150 fails.
                if (!AsyncIntervalChoices(PollIntervalMs).Contains(AsyncIntervalMs))
                    errors.Add(CoreText.Format("Cfg_Err_AsyncInterval", AsyncIntervalMs, PollIntervalMs, MinAsyncIntervalMs));
                for (int i = 0; i < AsyncChannels.Count; i++)
                {
                    var ch = AsyncChannels[i];
                    // Async entries are numbered from 1 because this list has no TIME column.
                    var n = i + 1;
                    if (ch == null || string.IsNullOrWhiteSpace(ch.Variable))
                    {
                        errors.Add(CoreText.Format("Cfg_Err_AsyncVariableEmpty", n));
                        // Skips the remaining checks, since they all depend on a usable Variable.
                        continue;
                    }
                    if (ch.Variable.IndexOfAny(new[] { '\r', '\n', ',' }) >= 0)
                    {
                        errors.Add(CoreText.Format("Cfg_Err_AsyncVariableChars", n));
                        continue;
                    }
                    // A vector or indexed entry must have a plain identifier as its name, checked
                    // by AsyncLayout.
                    if (ch.Type == AsyncKind.Vector || ch.Index1 >= 0 || ch.Index2 >= 0)
                    {
                        if (!AsyncLayout.IsIdentifier(ch.Variable)) errors.Add(CoreText.Format("Cfg_Err_AsyncName", n));
                    }
                    // A vector needs a start index of at least 0 and a size from 2 up to
                    // AsyncLayout.MaxVectorSize.
                    if (ch.Type == AsyncKind.Vector)
                    {
                        if (ch.Index1 < 0) errors.Add(CoreText.Format("Cfg_Err_AsyncStart", n));
                        if (ch.Size < 2 || ch.Size > AsyncLayout.MaxVectorSize) errors.Add(CoreText.Format("Cfg_Err_AsyncSize", n, AsyncLayout.MaxVectorSize));
                    }
                    else if (ch.Index2 >= 0 && ch.Index1 < 0)
                    {
                        errors.Add(CoreText.Format("Cfg_Err_AsyncIndex2", n));
                    }
                }
                // Null entries were already reported above and are left out of the column total.
                var columns = AsyncLayout.ColumnCount(AsyncChannels.Where(c => c != null));
                if (columns > AsyncLayout.MaxColumns)
                    errors.Add(CoreText.Format("Cfg_Err_AsyncColumns", columns, AsyncLayout.MaxColumns));
            }

            // Header sizing runs only on an otherwise valid configuration. Exceptions other than
            // InvalidOperationException propagate to the caller.
            if (errors.Count == 0)
            {
                try { AvrecHeader.MeasureSize(Channels); }
                catch (InvalidOperationException e) { errors.Add(e.Message); }
                if (HasAsync)
                {
                    try { AsyncHeader.MeasureSize(AsyncChannels); }
                    catch (InvalidOperationException e) { errors.Add(e.Message); }
                }
            }
            return errors;
        }

        public IList<string> DcVariables()
        {
            // TIME always comes first, followed by the trimmed variables. This assumes Validate
            // has passed, because a null list or entry would throw here.
            var vars = new List<string> { "TIME" };
            vars.AddRange(Channels.Select(c => c.Variable.Trim()));
            return vars;
        }

        public IList<string> AsyncCheckExpressions()
        {
            // A null AsyncChannels list yields no expressions. Each entry may contribute several
            // expressions, and they are flattened in list order.
            return (AsyncChannels ?? new List<ChannelConfig>()).SelectMany(AsyncLayout.CheckExpressions).ToList();
        }

        /// <summary>
        /// Maps each serialized property name to the text key of its description. The keys match
        /// the property names exactly.
        /// </summary>
        internal static readonly Dictionary<string, string> Descriptions = new Dictionary<string, string>
        {
            { "ConnectionType", "Cfg_Desc_ConnectionType" },
            { "ControllerIp", "Cfg_Desc_ControllerIp" },
            { "ControllerPort", "Cfg_Desc_ControllerPort" },
            { "PeriodMs", "Cfg_Desc_PeriodMs" },
            { "Channels", "Cfg_Desc_Channels" },
            { "DataFolder", "Cfg_Desc_DataFolder" },
            { "FileRotateMinutes", "Cfg_Desc_FileRotateMinutes" },
            { "RetentionByAgeEnabled", "Cfg_Desc_RetentionByAgeEnabled" },
            { "RetentionMaxAgeDays", "Cfg_Desc_RetentionMaxAgeDays" },
            { "RetentionBySizeEnabled", "Cfg_Desc_RetentionBySizeEnabled" },
            { "RetentionMaxFolderGb", "Cfg_Desc_RetentionMaxFolderGb" },
            { "PollIntervalMs", "Cfg_Desc_PollIntervalMs" },
            { "ShortGapMaxSeconds", "Cfg_Desc_ShortGapMaxSeconds" },
            { "AsyncIntervalMs", "Cfg_Desc_AsyncIntervalMs" },
            { "AsyncChannels", "Cfg_Desc_AsyncChannels" },
        };
    }
}
