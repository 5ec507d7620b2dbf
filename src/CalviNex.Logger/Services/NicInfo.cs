/*
 * Plain data holders for network-adapter diagnostics, with no behaviour of their own. NicInfo
 * gathers, for one ControllerIp, the matched adapter's identity, addresses, link state, driver
 * details, advanced settings (NicSetting) and diagnostic findings (NicFinding, each a DiagLevel
 * with a message). NicChoice describes one selectable adapter, and NicSample holds one snapshot of
 * traffic, error, TCP and CPU counters.
 */
using System.Collections.Generic;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CalviNex.Core.Diagnostics;

namespace CalviNex.Logger.Services
{
    internal sealed class NicSetting
    {
        public string DisplayName;
        public string Keyword;
        public string DisplayValue;
        public string RegistryValue;
        /// <summary>
        /// The two Valid arrays list accepted values for the setting in registry form and in
        /// display form.
        /// </summary>
        public string[] ValidRegistryValues;
        public string[] ValidDisplayValues;
    }

    internal sealed class NicFinding
    {
        public NicFinding(DiagLevel level, string text)
        { Level = level; Text = text; }

        public DiagLevel Level { get; }
        public string Text { get; }
    }

    // One selectable controller-reaching NIC.
    internal sealed class NicChoice
    {
        public int InterfaceIndex;
        public string Name;
        public string Description;
        public OperationalStatus Status;
        public long SpeedBps;
        public bool IsRoute;
    }

    internal sealed class NicInfo
    {
        public string ControllerIp;
        public bool Simulator;
        public bool Found;
        public bool IsRoute;
        public int InterfaceIndex;

        public string Name;
        public string Description;
        public string LocalIp;
        public string Mac;
        public OperationalStatus Status;
        public long SpeedBps;

        /// <summary>
        /// These are nullable so an absent value can be told apart from zero or false.
        /// </summary>
        public long? MaxSpeedBps;
        public bool? FullDuplex;

        public string DriverDescription;
        public string DriverProvider;
        public string DriverVersion;
        public string DriverDate;

        /// <summary>
        /// Both lists start empty rather than null, so entries can be added without a null check.
        /// </summary>
        public List<NicSetting> Settings = new List<NicSetting>();
        public List<NicFinding> Findings = new List<NicFinding>();
        public string WmiError;
    }

    // One counter snapshot.
    internal sealed class NicSample
    {
        public long Ticks;

        public long RxBytes;
        public long TxBytes;
        public long RxErrors;
        public long RxDiscards;
        public long TxErrors;
        public long TxDiscards;

        public long TcpResent;
        public long TcpSent;

        /// <summary>
        /// The nullable percentages let a snapshot carry byte and error counters even when these
        /// readings have no value.
        /// </summary>
        public float? InterruptPct;
        public float? DpcPct;

        public float? CpuPct;
    }
}
