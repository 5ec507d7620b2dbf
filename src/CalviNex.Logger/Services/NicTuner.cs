using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using CalviNex.Core.Logging;

namespace CalviNex.Logger.Services
{
    /// <summary>
    /// Sets network adapter properties with a UAC prompt. No administrator rights are needed to change an Zaltevex logger setting, only for what Windows reserves for administrators.
    ///
    /// Never applies a value outside the options Windows itself reports, those settings are not all numbers.
    /// </summary>
    internal static class NicTuner
    {
        /// <summary>Holds the original values in config, beside the running exe.</summary>
        public const string BackupFileName = "nic-original.xml";

        /// <summary>
        /// Compared and applied as a string, exactly as it stands in the registry value lists.
        /// </summary>
        const string RecommendedValue = "0";

        /// <summary>One minute is ample and keeps a wedged adapter from hanging the dialog.</summary>
        const int CommandTimeoutMs = 60000;

        /// <summary>
        /// The native error code Process.Start reports when the user declines the UAC prompt.
        /// </summary>
        const int ErrorCancelled = 1223;

        /// <summary>Only settings that have a recommendation, are not at it yet, and accept it.</summary>
        public static List<NicChange> PlanRecommended(NicInfo info)
        {
            var plan = new List<NicChange>();
            if (info == null || !info.Found)
            {
                return plan;
            }
            foreach (var s in info.Settings)
            {
                if (NicInspector.RecommendKey(s) == null)
                {
                    continue;
                }
                // A null value counts as empty, so it is planned.
                if ((s.RegistryValue ?? "").Trim() == RecommendedValue)
                {
                    continue;
                }
                // An absent or empty list of valid values does not block the change; only a list
                // that leaves out the value does.
                if (s.ValidRegistryValues != null && s.ValidRegistryValues.Length > 0 &&
                    !s.ValidRegistryValues.Contains(RecommendedValue))
                {
                    continue;
                }
                plan.Add(new NicChange
                {
                    Keyword = s.Keyword,
                    DisplayName = s.DisplayName,
                    FromValue = s.RegistryValue,
                    FromDisplay = s.DisplayValue,
                    ToValue = RecommendedValue,
                    ToDisplay = DisplayOf(s, RecommendedValue) ?? Loc.Str(NicInspector.RecommendKey(s))
                });
            }
            return plan;
        }

        /// <summary>Anything saved that does not already read as it did.</summary>
        public static List<NicChange> PlanRestore(NicInfo info, string backupPath)
        {
            var plan = new List<NicChange>();
            if (info == null || !info.Found)
            {
                return plan;
            }
            // Only originals whose adapter name and description both match this adapter.
            foreach (var o in Load(backupPath).Settings.Where(o => Same(o, info)))
            {
                var cur = info.Settings.FirstOrDefault(x => string.Equals(x.Keyword, o.Keyword, StringComparison.OrdinalIgnoreCase));
                // Settings no longer on the adapter, or already back at the saved value, are
                // skipped; null compares equal to empty.
                if (cur == null || (cur.RegistryValue ?? "") == (o.RegistryValue ?? ""))
                {
                    continue;
                }
                plan.Add(new NicChange
                {
                    Keyword = o.Keyword,
                    DisplayName = o.DisplayName,
                    FromValue = cur.RegistryValue,
                    FromDisplay = cur.DisplayValue,
                    ToValue = o.RegistryValue,
                    ToDisplay = o.DisplayValue
                });
            }
            return plan;
        }

        public static bool HasOriginals(NicInfo info, string backupPath)
        {
            return info != null && info.Found && Load(backupPath).Settings.Any(o => Same(o, info));
        }

        /// <summary>Saves the original values for the adapter, changes them, then waits for the link and the route to come back.</summary>
        public static void ApplyRecommended(NicInfo info, IList<NicChange> changes, string backupPath, IProgress<string> stage)
        {
            // Written before the change, so a tuning that dropped the link mid way can still be undone.
            var file = Load(backupPath);
            foreach (var c in changes)
            {
                // An original already saved for this keyword is kept, so tuning twice never
                // replaces the first value with one that was already tuned.
                if (!file.Settings.Any(o => Same(o, info) && string.Equals(o.Keyword, c.Keyword, StringComparison.OrdinalIgnoreCase)))
                {
                    file.Settings.Add(new NicOriginal
                    {
                        Adapter = info.Name,
                        Description = info.Description,
                        Keyword = c.Keyword,
                        DisplayName = c.DisplayName,
                        RegistryValue = c.FromValue,
                        DisplayValue = c.FromDisplay,
                        SavedUtc = DateTime.UtcNow.ToString("o")
                    });
                }
            }
            // If Run then throws, the backup stays; PlanRestore skips any entry whose setting
            // still reads as saved.
            SettingsStore.Save(backupPath, file);
            Run(info.Name, changes, stage);
            WaitReady(info, stage);
        }

        /// <summary>Puts back whatever is still changed, then forgets the originals for that adapter.</summary>
        public static void Restore(NicInfo info, IList<NicChange> changes, string backupPath, IProgress<string> stage)
        {
            // With nothing left to change there is no UAC prompt, but the saved originals are
            // still dropped.
            if (changes.Count > 0)
            {
                Run(info.Name, changes, stage);
                WaitReady(info, stage);
            }
            var file = Load(backupPath);
            // Reached only when Run did not throw, so a cancelled or failed restore keeps the
            // originals for another try.
            file.Settings.RemoveAll(o => Same(o, info));
            SettingsStore.Save(backupPath, file);
        }

        static void Run(string adapter, IList<NicChange> changes, IProgress<string> stage)
        {
            // A fresh name per run, so a stale message from an earlier failure is never read as
            // this one's.
            string err = Path.Combine(Path.GetTempPath(), "zaltevex-nictune-" + Guid.NewGuid().ToString("N") + ".txt");

            // Stop turns non-terminating cmdlet errors into exceptions, so any failure reaches the
            // catch and exits with 1.
            var sb = new StringBuilder("$ErrorActionPreference = 'Stop'\ntry {\n");
            // -NoRestart, so applying several keywords does not come down once per keyword.
            foreach (var c in changes)
            {
                sb.AppendFormat("Set-NetAdapterAdvancedProperty -Name {0} -RegistryKeyword {1} -RegistryValue {2} -NoRestart\n",
                    Q(adapter), Q(c.Keyword), Q(c.ToValue));
            }
            // A single restart after every keyword is set, so the link drops once.
            sb.AppendFormat("Restart-NetAdapter -Name {0} -Confirm:$false\n", Q(adapter));
            // Braces are doubled because AppendFormat would otherwise read them as placeholders.
            sb.AppendFormat("}} catch {{ [IO.File]::WriteAllText({0}, $_.Exception.Message); exit 1 }}\n", Q(err));

            // EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode gives,
            // so the script needs no quoting on the command line.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(sb.ToString()));
            string powershell = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
            // Verb runas only works with UseShellExecute, which rules out redirecting output, so
            // errors come back through the temp file instead.
            var psi = new ProcessStartInfo(powershell, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + encoded)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };

            try
            {
                stage.Report(Loc.Str("Net_Tune_Stage_Uac"));
                Process p;
                try
                {
                    p = Process.Start(psi);
                }
                catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
                {
                    throw new InvalidOperationException(Loc.Str("Net_Tune_Cancelled"));
                }

                stage.Report(Loc.Str("Net_Tune_Stage_Apply"));
                using (p)
                {
                    if (!p.WaitForExit(CommandTimeoutMs))
                    {
                        // A failure to kill is swallowed so the timeout is what gets reported.
                        try { p.Kill(); } catch { }
                        throw new TimeoutException(Loc.Str("Net_Tune_Timeout"));
                    }
                    if (p.ExitCode != 0)
                    {
                        // A missing or empty error file falls back to the exit code, e.g. "exit
                        // code 1".
                        string msg = File.Exists(err) ? File.ReadAllText(err).Trim() : "";
                        throw new InvalidOperationException(msg.Length > 0 ? FirstLine(msg) : "exit code " + p.ExitCode);
                    }
                }
            }
            finally
            {
                // Removed on success, failure, cancel and timeout alike; a failed delete is
                // ignored.
                try { File.Delete(err); } catch { }
            }
        }

        /// <summary>
        /// Restarting the adapter tears it down and brings it back up. For a few seconds the link is down and the unit is unreachable, so the next poll would read that as the controller going away.
        /// </summary>
        static void WaitReady(NicInfo info, IProgress<string> stage)
        {
            stage.Report(Loc.Str("Net_Tune_Stage_Link"));
            // Give Windows a moment to notice the link actually went down.
            Thread.Sleep(1500);

            // Waits up to 20 s for the interface with the same IPv4 index to report Up; running
            // out of time is not an error.
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 20000)
            {
                var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x =>
                {
                    try
                    {
                        // Interfaces without IPv4 can throw here; they are treated as no match.
                        var v4 = x.GetIPProperties().GetIPv4Properties();
                        return v4 != null && v4.Index == info.InterfaceIndex;
                    }
                    catch (NetworkInformationException) { return false; }
                });
                if (nic != null && nic.OperationalStatus == OperationalStatus.Up)
                {
                    break;
                }
                Thread.Sleep(500);
            }

            if (!info.IsRoute || info.Simulator)
            {
                return;
            }

            // The route is held by the stack rather than by the adapter, so it can outlast a link restart on another interface. Waiting here keeps the next read from saying the address is not on this system.
            stage.Report(Loc.Str("Net_Tune_Stage_Route"));
            sw.Restart();
            while (sw.ElapsedMilliseconds < 20000)
            {
                int idx;
                // Done once the controller address resolves to this adapter's interface index;
                // after 20 s it returns without error.
                var f = NicInspector.Find(info.ControllerIp, out idx);
                if (f != null && idx == info.InterfaceIndex)
                {
                    return;
                }
                Thread.Sleep(500);
            }
        }

        static NicOriginalFile Load(string path)
        {
            if (!File.Exists(path))
            {
                return new NicOriginalFile();
            }
            // A null result from the store is treated as a file with no originals.
            return SettingsStore.Load<NicOriginalFile>(path) ?? new NicOriginalFile();
        }

        static bool Same(NicOriginal o, NicInfo info)
        {
            // Both name and description must match, ignoring case, so a renamed adapter or another
            // card given the same name is not matched.
            return string.Equals(o.Adapter, info.Name, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(o.Description, info.Description, StringComparison.OrdinalIgnoreCase);
        }

        static string DisplayOf(NicSetting s, string registryValue)
        {
            if (s.ValidRegistryValues == null || s.ValidDisplayValues == null)
            {
                return null;
            }
            // The two lists are parallel: the display text sits at the same index as its registry
            // value.
            int i = Array.IndexOf(s.ValidRegistryValues, registryValue);
            return i >= 0 && i < s.ValidDisplayValues.Length ? s.ValidDisplayValues[i] : null;
        }

        static string Q(string s)
        {
            // PowerShell also ends a single-quoted string at the typographic single quotes, so those are doubled too.
            var sb = new StringBuilder("'");
            // Null becomes ''. For example O'Brien becomes 'O''Brien'.
            foreach (char ch in s ?? "")
            {
                sb.Append(ch);
                if (ch == '\'' || ch == '\u2018' || ch == '\u2019' || ch == '\u201A' || ch == '\u201B')
                {
                    sb.Append(ch);
                }
            }
            return sb.Append('\'').ToString();
        }

        static string FirstLine(string s)
        {
            int i = s.IndexOfAny(new[] { '\r', '\n' });
            // i > 0, so a message that starts with a line break is returned whole; "Access
            // denied\r\nmore" gives "Access denied".
            return i > 0 ? s.Substring(0, i) : s;
        }
    }
}
