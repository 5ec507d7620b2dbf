/*
 * Reads NIC state to diagnose the link to a controller address, without changing anything.
 * ListNics and InspectRoute call Find, which asks IP Helper for the best IPv4 interface toward the
 * address, to mark or pick the route NIC. Inspect fills a NicInfo from NetworkInterface and WMI,
 * and Judge turns that into findings ordered by severity. Assess, RecommendKey and KeySettings
 * grade key advanced settings for display, and Sample with CpuCounters captures one timed snapshot
 * of adapter, TCP and CPU counters. Interfaces are matched across the APIs by their IPv4 interface
 * index.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using CalviNex.Core.Diagnostics;

namespace CalviNex.Logger.Services
{
    /// <summary>
    /// 진단에 쓰는 NIC 읽기 전용 조회.
    ///
    /// 드라이버·속도 정보는 WMI(MSFT_NetAdapter)가 System.Net.NetworkInterface보다 훨씬 상세
    /// 하기 때문에 WMI를 쓴다. Windows 기본 제공 namespace(root\StandardCimv2)라 추가 패키지가 없다.
    ///
    /// 쓰기는 일체 하지 않는다.
    /// </summary>
    internal static class NicInspector
    {
        /// <summary>
        /// Returns the interface index IP Helper would use to reach an IPv4 destination; a nonzero
        /// return value means the lookup failed.
        /// </summary>
        [DllImport("iphlpapi.dll")]
        private static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

        /// <summary>
        /// 진단 대상으로 선택할 수 있는 NIC 목록.
        ///
        /// 제어기 경로(IP Helper)를 못 읽었을 때도 목록을 돌려주어, 사용자가 NIC 목록에서 직접 고를 수 있게
        /// 한다. 경로로 잡힌 NIC는 IsRoute로 표시된다.
        /// </summary>
        public static List<NicChoice> ListNics(string controllerIp, bool simulator, out int routeIndex)
        {
            // routeIndex stays -1 in simulator mode or when the lookup fails; no listed NIC can
            // carry -1 because NICs without an index are skipped below.
            routeIndex = -1;
            if (!simulator) Find(controllerIp, out routeIndex);

            var list = new List<NicChoice>();
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Loopback and tunnel interfaces are left out, and so is any NIC without an IPv4
                // index, since every later lookup matches on that index.
                if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || n.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                int ifIndex = IndexOf(n);
                if (ifIndex < 0) continue;
                // Speed is kept only for Up links; any other state stores 0, which SpeedText
                // renders as a dash.
                list.Add(new NicChoice
                {
                    InterfaceIndex = ifIndex,
                    Name = n.Name,
                    Description = n.Description,
                    Status = n.OperationalStatus,
                    SpeedBps = n.OperationalStatus == OperationalStatus.Up ? n.Speed : 0L,
                    IsRoute = ifIndex == routeIndex,
                });
            }
            // 경로부터, 그다음 활성 상태, 마지막으로 이름 순
            return list.OrderByDescending(c => c.IsRoute)
                       .ThenByDescending(c => c.Status == OperationalStatus.Up)
                       .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
                       .ToList();
        }

        /// <summary>
        /// In simulator mode this returns a NicInfo with Found false and no findings, without
        /// calling Judge. When no route NIC is found, the result holds a single Risk finding.
        /// </summary>
        public static NicInfo InspectRoute(string controllerIp, bool simulator)
        {
            if (simulator) return new NicInfo { ControllerIp = controllerIp, Simulator = true };
            int index;
            if (Find(controllerIp, out index) == null)
            {
                var none = new NicInfo { ControllerIp = controllerIp };
                none.Findings.Add(new NicFinding(DiagLevel.Risk,
                    Loc.Format("Net_Find_NoNic", controllerIp)));
                return none;
            }
            // Passing the same index as both target and route index sets IsRoute, so Judge adds no
            // not-route note.
            return Inspect(index, controllerIp, false, index);
        }

        /// <summary>
        /// routeIndex only decides IsRoute. A failure reading the IPv4 address is ignored and a WMI
        /// failure is kept in WmiError, so a partial result is still judged.
        /// </summary>
        public static NicInfo Inspect(int interfaceIndex, string controllerIp, bool simulator, int routeIndex)
        {
            var info = new NicInfo
            {
                ControllerIp = controllerIp,
                Simulator = simulator,
                InterfaceIndex = interfaceIndex,
                IsRoute = interfaceIndex == routeIndex,
            };

            // Adapters are enumerated again and matched on index, so an interface that vanished
            // since listing gives the no-NIC finding and Found stays false.
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => IndexOf(n) == interfaceIndex);
            if (nic == null)
            {
                info.Findings.Add(new NicFinding(DiagLevel.Risk, Loc.Format("Net_Find_NoNic", controllerIp)));
                return info;
            }

            info.Found = true;
            info.Name = nic.Name;
            info.Description = nic.Description;
            info.Status = nic.OperationalStatus;
            info.SpeedBps = nic.Speed;
            info.Mac = FormatMac(nic.GetPhysicalAddress());

            try
            {
                // Only the first IPv4 unicast address is kept; with none, LocalIp stays null.
                var a = nic.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(x => x.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                info.LocalIp = a == null ? null : a.Address.ToString();
            }
            catch { }

            // ReadWmi must run before Judge, because duplex, MaxSpeedBps and Settings are filled
            // only here.
            try { ReadWmi(info); }
            catch (Exception ex) { info.WmiError = ex.Message; }

            Judge(info);
            return info;
        }

        public static NetworkInterface Find(string ip, out int index)
        {
            index = -1;
            IPAddress a;
            if (!IPAddress.TryParse(ip ?? "", out a) || a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                return null;
            uint best;
            if (GetBestInterface(BitConverter.ToUInt32(a.GetAddressBytes(), 0), out best) != 0) return null;
            index = (int)best;
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => IndexOf(n) == (int)best);
        }

        private static int IndexOf(NetworkInterface n)
        {
            try
            {
                IPv4InterfaceProperties p = n.GetIPProperties().GetIPv4Properties();
                return p == null ? -1 : p.Index;
            }
            catch (NetworkInformationException) { return -1; }
        }

        /// <summary>
        /// Runs two WQL queries against root\StandardCimv2. The first reads identity, driver fields
        /// and duplex by interface index; the second reads advanced properties by adapter name, so
        /// it relies on the Name set by the first. Any query exception propagates to Inspect, which
        /// stores its message.
        /// </summary>
        private static void ReadWmi(NicInfo info)
        {
            var scope = new ManagementScope(@"root\StandardCimv2");

            using (var s = new ManagementObjectSearcher(scope,
                new ObjectQuery("SELECT Name, DriverDescription, DriverProvider, DriverVersionString, DriverDate, FullDuplex, MediaDuplexState FROM MSFT_NetAdapter WHERE InterfaceIndex = " + info.InterfaceIndex)))
            {
                using (ManagementObjectCollection found = s.Get())
                foreach (ManagementObject o in found)
                using (o)
                {
                    // The WMI name replaces the NetworkInterface name when present, and that name
                    // keys the second query.
                    info.Name = Str(o["Name"]) ?? info.Name;
                    info.DriverDescription = Str(o["DriverDescription"]);
                    info.DriverProvider = Str(o["DriverProvider"]);
                    info.DriverVersion = Str(o["DriverVersionString"]);
                    info.DriverDate = Str(o["DriverDate"]);
                    // MediaDuplexState(0=알수없음 1=반이중 2=전이중)가 드라이버의 실제 신고이므로 우선한다.
                    // FullDuplex는 알 수 없을 때 FALSE가 되어 "모름"을 "반이중"으로 뒤집으므로 보조로만 쓴다.
                    uint mediaDuplex = o["MediaDuplexState"] == null
                        ? 0 : Convert.ToUInt32(o["MediaDuplexState"], CultureInfo.InvariantCulture);
                    // Example: MediaDuplexState 0 with FullDuplex absent leaves FullDuplex null,
                    // which Judge reports as a duplex-unknown Note instead of half duplex.
                    if (mediaDuplex == 1) info.FullDuplex = false;
                    else if (mediaDuplex == 2) info.FullDuplex = true;
                    else if (o["FullDuplex"] != null) info.FullDuplex = (bool)o["FullDuplex"];
                }
            }
            // Doubles backslashes and escapes single quotes so the name fits inside the quoted WQL
            // literal; a null name becomes an empty string.
            string adapter = (info.Name ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
            using (var s = new ManagementObjectSearcher(scope,
                new ObjectQuery("SELECT DisplayName, DisplayValue, RegistryKeyword, RegistryValue, ValidDisplayValues, ValidRegistryValues FROM MSFT_NetAdapterAdvancedPropertySettingData WHERE Name = '" + adapter + "'")))
            {
                using (ManagementObjectCollection found = s.Get())
                foreach (ManagementObject o in found)
                using (o)
                {
                    // RegistryValue arrives as an array, and only its first element is treated as
                    // the current value.
                    var set = new NicSetting
                    {
                        DisplayName = Str(o["DisplayName"]),
                        Keyword = Str(o["RegistryKeyword"]),
                        DisplayValue = Str(o["DisplayValue"]),
                        RegistryValue = First(o["RegistryValue"] as string[]),
                        ValidRegistryValues = o["ValidRegistryValues"] as string[],
                        ValidDisplayValues = o["ValidDisplayValues"] as string[],
                    };
                    info.Settings.Add(set);
                    // Only *SpeedDuplex sets MaxSpeedBps; without it the value stays null, which
                    // disables Judge's below-maximum speed check.
                    if (string.Equals(set.Keyword, "*SpeedDuplex", StringComparison.OrdinalIgnoreCase))
                        info.MaxSpeedBps = MaxSpeed(o["ValidRegistryValues"] as string[],
                                                    o["ValidDisplayValues"] as string[]);
                }
            }
            // Orders settings by display name using current-culture, case-insensitive comparison.
            info.Settings.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// 드라이버가 지원하는 값 집합에서 최대 속도. *SpeedDuplex 전용이다.
        ///
        /// 현재 Speed와 비교해 지원하는 최고 속도보다 낮게 연결되어 있는지 판정하는 데 쓴다.
        /// </summary>
        private static long? MaxSpeed(string[] regValues, string[] displayValues)
        {
            // Keeps the largest speed found in either source; a result of 0 means nothing was
            // recognized and becomes null.
            long max = 0;
            if (regValues != null)
                foreach (string r in regValues)
                {
                    long bps;
                    // Trimmed registry codes are looked up in SpeedDuplexBps; codes missing from
                    // the table add nothing.
                    if (r != null && SpeedDuplexBps.TryGetValue(r.Trim(), out bps))
                        max = Math.Max(max, bps);
                }
            // 값을 못 외운 드라이버를 위해 표시 문구("100 Mbps Full Duplex" 등)에서도 뽑는다.
            if (displayValues != null)
                foreach (string d in displayValues)
                {
                    // Example: "2.5 Gbps Full Duplex" captures 2.5 and G, giving 2.5 × 1e9 =
                    // 2,500,000,000 bps; text without a number followed by Mbps or Gbps is
                    // skipped.
                    var m = Regex.Match(d ?? "", @"(\d+(?:\.\d+)?)\s*(G|M)bps", RegexOptions.IgnoreCase);
                    if (!m.Success) continue;
                    long bps = (long)(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)
                        * (m.Groups[2].Value.ToUpperInvariant() == "G" ? 1e9 : 1e6));
                    max = Math.Max(max, bps);
                }
            return max > 0 ? max : (long?)null;
        }

        /// <summary>
        /// Maps *SpeedDuplex registry codes to bits per second for MaxSpeed; only these listed
        /// codes count.
        /// </summary>
        private static readonly Dictionary<string, long> SpeedDuplexBps = new Dictionary<string, long>
        {
            { "1", 10000000L }, { "2", 10000000L },        // 10 Mbps Half / Full
            { "3", 100000000L }, { "4", 100000000L },       // 100 Mbps Half / Full
            { "5", 1000000000L }, { "6", 1000000000L },     // 1 Gbps Half / Full
            { "7", 10000000000L }, { "8", 20000000000L }, { "9", 40000000000L }, { "10", 100000000000L },
        };
        /// <summary>
        /// Codes that Judge and Assess treat as forced half duplex, which raises a forced-speed
        /// finding to Risk.
        /// </summary>
        private static readonly HashSet<string> HalfDuplexValues = new HashSet<string> { "1", "3", "5" };

        /// <summary>
        /// Returns the first setting, in Settings order rather than keyword order, whose keyword
        /// equals any of the given keywords ignoring case; null when none match.
        /// </summary>
        private static NicSetting Setting(NicInfo info, params string[] keywords)
        {
            return info.Settings.FirstOrDefault(s => keywords.Any(k =>
                string.Equals(s.Keyword, k, StringComparison.OrdinalIgnoreCase)));
        }

        private static bool IsOn(NicSetting s)
        {
            // A setting is on when it exists and its trimmed registry value is anything but "0"; a
            // missing setting or value counts as off. For *SpeedDuplex, any value other than "0"
            // is therefore reported as forced.
            return s != null && s.RegistryValue != null && s.RegistryValue.Trim() != "0";
        }

        /// <summary>
        /// Keyword variants checked as one Energy Efficient Ethernet setting; Judge uses only the
        /// first setting that matches.
        /// </summary>
        private static readonly string[] EeeKeywords =
        {
            "*EEE", "EEELinkAdvertisement", "EnableGreenEthernet", "EEE", "*GreenEthernet", "GreenEthernet"
        };
        /// <summary>
        /// Unlike the EEE list, Judge reports every setting here that is on, not just the first.
        /// </summary>
        private static readonly string[] PowerSaveKeywords =
        {
            "AutoPowerSaveModeEnabled", "*SelectiveSuspend", "EnablePowerSaving", "PowerSavingMode",
            "AutoDisableGigabit",
        };

        /// <summary>
        /// Appends findings in check order, then adds an Ok finding when nothing reaches Caution
        /// and sorts by severity. A speed at or below 10 Mbps is Risk and takes precedence over the
        /// below-maximum check. For example, 100 Mbps with MaxSpeedBps at 1 Gbps gives a Caution.
        /// </summary>
        private static void Judge(NicInfo info)
        {
            List<NicFinding> f = info.Findings;

            // The simulator note and the not-route note are exclusive; a simulated result never
            // gets the route note.
            if (info.Simulator) f.Add(new NicFinding(DiagLevel.Note, Loc.Str("Net_Find_Simulator")));
            else if (!info.IsRoute)
                f.Add(new NicFinding(DiagLevel.Note, Loc.Format("Net_Find_NotRoute", info.ControllerIp)));

            // 링크가 Up이 아니면 더 판정하지 않는다. 제어기 경로면 오류, 아니면 정보.
            if (info.Status != OperationalStatus.Up)
            {
                // A link that is not Up skips every later check, so no Ok finding is added and the
                // list is not sorted.
                f.Add(new NicFinding(info.IsRoute ? DiagLevel.Risk : DiagLevel.Note,
                    Loc.Format("Net_Find_LinkDown", info.Status)));
                return;
            }
            // True adds nothing; false comes from MediaDuplexState 1 or a FullDuplex of false and
            // is Risk; null is only a Note.
            if (info.FullDuplex == false)
                f.Add(new NicFinding(DiagLevel.Risk, Loc.Str("Net_Find_HalfDuplex")));
            else if (info.FullDuplex == null)
                f.Add(new NicFinding(DiagLevel.Note, Loc.Str("Net_Find_DuplexUnknown")));

            // Speed는 Up일 때만 나온다.
            if (info.SpeedBps > 0 && info.SpeedBps <= 10000000)
                f.Add(new NicFinding(DiagLevel.Risk, Loc.Format("Net_Find_Speed10", SpeedText(info.SpeedBps))));
            else if (info.MaxSpeedBps != null && info.SpeedBps > 0 && info.SpeedBps < info.MaxSpeedBps)
                f.Add(new NicFinding(DiagLevel.Caution, Loc.Format("Net_Find_SpeedBelowMax",
                    SpeedText(info.SpeedBps), SpeedText(info.MaxSpeedBps.Value))));

            // SpeedDuplex가 Auto가 아니면 강제 속도로 통신하는 중(반이중 강제는 오류)
            NicSetting sp = Setting(info, "*SpeedDuplex");
            // Example: a RegistryValue of " 3 " trims to "3", which is in HalfDuplexValues, so the
            // forced-speed finding is Risk; "6" would give a Note.
            if (sp != null && IsOn(sp))
                f.Add(new NicFinding(HalfDuplexValues.Contains(sp.RegistryValue.Trim()) ? DiagLevel.Risk : DiagLevel.Note,
                    Loc.Format("Net_Find_SpeedForced", sp.DisplayValue)));

            // NIC 권장 설정
            if (IsOn(Setting(info, "*InterruptModeration")))
                f.Add(new NicFinding(DiagLevel.Caution, Loc.Str("Net_Find_InterruptModeration")));

            // When no known keyword matches, this falls back to a display-name search for Energy
            // Efficient or Green Ethernet. eee can still be null, which IsOn treats as off.
            NicSetting eee = Setting(info, EeeKeywords);
            if (eee == null)
                eee = info.Settings.FirstOrDefault(s => (s.DisplayName ?? "").IndexOf("Energy Efficient", StringComparison.OrdinalIgnoreCase) >= 0
                                                     || (s.DisplayName ?? "").IndexOf("Green Ethernet", StringComparison.OrdinalIgnoreCase) >= 0);
            if (IsOn(eee)) f.Add(new NicFinding(DiagLevel.Caution, Loc.Format("Net_Find_Eee", eee.DisplayName)));

            foreach (NicSetting s in info.Settings.Where(s => PowerSaveKeywords.Any(k => string.Equals(s.Keyword, k, StringComparison.OrdinalIgnoreCase))))
            {
                if (IsOn(s)) f.Add(new NicFinding(DiagLevel.Note, Loc.Format("Net_Find_PowerSaving", s.DisplayName, s.DisplayValue)));
            }

            // A WMI failure is only a Note, so it does not block the Ok finding even though the
            // settings and duplex could not be read.
            if (info.WmiError != null)
                f.Add(new NicFinding(DiagLevel.Note, Loc.Format("Net_Find_WmiFailed", info.WmiError)));

            // 경고 이상이 없으면 정상 finding을 넣고, 심각한 것부터 정렬한다.
            if (!f.Any(x => x.Level >= DiagLevel.Caution))
                f.Insert(0, new NicFinding(DiagLevel.Ok, Loc.Format("Net_Find_LinkOk", SpeedText(info.SpeedBps))));

            // Sorts by descending level; List.Sort is not stable, so findings of the same level
            // may not keep their insertion order.
            f.Sort((a, b) => b.Level.CompareTo(a.Level));
        }

        // ---------------------------------------------------------------------
        // 주요 설정 평가
        // ---------------------------------------------------------------------

        /// <summary>이 화면이 다루는 주요 설정인가(키워드로 판단).</summary>
        public static bool IsKeySetting(NicSetting s)
        {
            // Compares the keyword against KeyKeywords ignoring case; a null setting is never a
            // key setting.
            return s != null && KeyKeywords.Any(k => string.Equals(s.Keyword, k, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 주요 설정 하나의 평가 수준. 주요 설정이 아니면 null.
        /// </summary>
        /// <remarks>
        /// *SpeedDuplex는 Auto면 정상, 반이중 강제(1/3/5)면 오류, 그 밖의 강제 속도는 정보로 본다.
        /// </remarks>
        public static DiagLevel? Assess(NicSetting s)
        {
            // Null is returned exactly when the setting is not a key setting.
            if (!IsKeySetting(s)) return null;

            Func<string[], bool> has = keys => keys.Any(k =>
                string.Equals(s.Keyword, k, StringComparison.OrdinalIgnoreCase));

            // Follows the same rules as Judge: off is Ok, a half-duplex code is Risk, and any
            // other forced value is a Note.
            if (has(new[] { "*SpeedDuplex" }))
                return !IsOn(s) ? DiagLevel.Ok
                     : HalfDuplexValues.Contains(s.RegistryValue.Trim()) ? DiagLevel.Risk
                     : DiagLevel.Note;
            if (has(new[] { "*InterruptModeration" }) || has(EeeKeywords))
                return IsOn(s) ? DiagLevel.Caution : DiagLevel.Ok;
            if (has(PowerSaveKeywords))
                return IsOn(s) ? DiagLevel.Note : DiagLevel.Ok;
            // Only ITR and *FlowControl reach this line, since every other key keyword is handled
            // above.
            return DiagLevel.Note;               // 그 밖의 주요 설정은 판단하지 않는다
        }

        /// <summary>권장값 문구의 키. 권장값이 없으면 null.</summary>
        public static string RecommendKey(NicSetting s)
        {
            if (!IsKeySetting(s)) return null;
            Func<string[], bool> has = keys => keys.Any(k =>
                string.Equals(s.Keyword, k, StringComparison.OrdinalIgnoreCase));
            // ITR and *FlowControl fall through to null, so only speed, interrupt moderation, EEE
            // and power-saving keywords get a recommendation key.
            if (has(new[] { "*SpeedDuplex" })) return "Net_Rec_Auto";
            if (has(new[] { "*InterruptModeration" }) || has(EeeKeywords) || has(PowerSaveKeywords))
                return "Net_Rec_Off";
            return null;
        }

        /// <summary>
        /// 이 화면이 다루는 설정 전체. 판단은 Assess()가 따로 한다.
        /// </summary>
        private static readonly string[] KeyKeywords =
            new[] { "*SpeedDuplex", "*InterruptModeration", "ITR", "*FlowControl" }
            .Concat(EeeKeywords).Concat(PowerSaveKeywords).ToArray();

        /// <summary>
        /// Lists key settings in KeyKeywords order, skipping keywords with no matching setting; the
        /// Contains check keeps any setting from being added twice.
        /// </summary>
        public static IEnumerable<NicSetting> KeySettings(NicInfo info)
        {
            var result = new List<NicSetting>();
            foreach (string k in KeyKeywords)
            {
                NicSetting s = Setting(info, k);
                if (s != null && !result.Contains(s)) result.Add(s);
            }
            return result;
        }

        // ---------------------------------------------------------------------
        // NIC 그래프용 표본: TCP resent는 전체 IP 통계, 나머지는 adapter.
        // ---------------------------------------------------------------------

        /// <summary>카운터를 한 시각에 모아 읽은 표본.</summary>
        public static NicSample Sample(int interfaceIndex, CpuCounters cpu)
        {
            // Ticks is a Stopwatch timestamp, so differences between samples convert to seconds
            // through Stopwatch.Frequency.
            var s = new NicSample { Ticks = System.Diagnostics.Stopwatch.GetTimestamp() };

            // A negative index or a NIC that is no longer present leaves the adapter counters
            // unset, while TCP and CPU values are still read.
            if (interfaceIndex >= 0)
            {
                NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => IndexOf(n) == interfaceIndex);
                if (nic != null)
                {
                    IPv4InterfaceStatistics v4 = nic.GetIPv4Statistics();
                    s.RxBytes = v4.BytesReceived;
                    s.TxBytes = v4.BytesSent;
                    s.RxErrors = v4.IncomingPacketsWithErrors;
                    s.RxDiscards = v4.IncomingPacketsDiscarded;
                    s.TxErrors = v4.OutgoingPacketsWithErrors;
                    s.TxDiscards = v4.OutgoingPacketsDiscarded;
                }
            }
            // TCP resent는 NIC별 항목이 없어 IP 전체 통계로 본다.
            try
            {
                // These TCP counters are cumulative across all IPv4 traffic, so only differences
                // between samples give a rate; a NetworkInformationException leaves them unset.
                TcpStatistics tcp = IPGlobalProperties.GetIPGlobalProperties().GetTcpIPv4Statistics();
                s.TcpResent = tcp.SegmentsResent;
                s.TcpSent = tcp.SegmentsSent;
            }
            catch (NetworkInformationException) { }

            // A null cpu skips the CPU percentages.
            if (cpu != null) cpu.Read(s);
            return s;
        }

        /// <summary>
        /// Example: 2,500,000,000 becomes "2.5 Gbps", 1,000,000,000 becomes "1 Gbps", and
        /// 100,000,000 becomes "100 Mbps"; zero or a negative value becomes "-".
        /// </summary>
        public static string SpeedText(long bps)
        {
            if (bps <= 0) return "-";
            if (bps >= 1000000000) { double g = bps / 1000000000.0; return g.ToString(bps % 1000000000 == 0 ? "0" : "0.#", CultureInfo.InvariantCulture) + " Gbps"; }
            return (bps / 1000000.0).ToString("0", CultureInfo.InvariantCulture) + " Mbps";
        }

        private static string FormatMac(PhysicalAddress a)
        {
            byte[] b = a == null ? null : a.GetAddressBytes();
            // Joins the bytes as uppercase hex pairs with dashes, such as 0A-1B-2C; a null or
            // empty address gives null.
            return b == null || b.Length == 0 ? null : string.Join("-", b.Select(x => x.ToString("X2")));
        }

        private static string Str(object o)
        {
            // Uses invariant culture so WMI numbers and dates format the same regardless of the
            // current locale.
            return o == null ? null : Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        private static string First(string[] a)
        {
            // Returns null for a null or empty array.
            return a != null && a.Length > 0 ? a[0] : null;
        }
    }

    /// <summary>CPU 카운터는 생성 후 첫 NextValue가 0이므로 생성 때 한 번 읽어 둔다.</summary>
    internal sealed class CpuCounters : IDisposable
    {
        private readonly PerformanceCounter _interrupt;
        private readonly PerformanceCounter _dpc;
        private readonly PerformanceCounter _cpu;

        public CpuCounters()
        {
            // Each counter is opened read-only on the _Total instance, which covers all processors
            // together.
            _interrupt = new PerformanceCounter("Processor", "% Interrupt Time", "_Total", true);
            _dpc = new PerformanceCounter("Processor", "% DPC Time", "_Total", true);
            _cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
            _interrupt.NextValue();
            _dpc.NextValue();
            _cpu.NextValue();
        }

        public void Read(NicSample s)
        {
            try
            {
                // Each NextValue reports the interval since the previous read of that counter. An
                // InvalidOperationException leaves the remaining percentages unset while values
                // already read stay.
                s.InterruptPct = _interrupt.NextValue();
                s.DpcPct = _dpc.NextValue();
                s.CpuPct = _cpu.NextValue();
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Releases all three performance counters.
        /// </summary>
        public void Dispose()
        {
            _interrupt.Dispose();
            _dpc.Dispose();
            _cpu.Dispose();
        }
    }
}
