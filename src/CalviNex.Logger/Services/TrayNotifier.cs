/*
 * Turns logger state changes into tray balloons. It keeps a little state across calls: whether a
 * run has reached Running, whether a connection-lost balloon is showing, and the session count
 * seen at the last Running. OnState is expected for each state change in order. A Running after a
 * shown loss reports a reconnect and says whether the session count rose; a rise with no shown
 * loss is reported as a restart. Stopped and Faulted report only for a run that reached Running,
 * then clear it.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using CalviNex.Core.Logging;
using CalviNex.Logger.Engine;

namespace CalviNex.Logger.Services
{
    /// <summary>
    /// Balloons for the moments somebody is not watching the window, a hard panel, a logger that quietly went back the way it came on Connecting.
    /// </summary>
    internal sealed class TrayNotifier
    {
        const int TimeoutMs = 5000;

        public bool Enabled { get; set; } = true;

        readonly NotifyIcon _tray;
        /// <summary>
        /// Set only on the first Running and cleared by Stopped or Faulted, so a second Running
        /// within one run is treated as a reconnect or a restart rather than a new start.
        /// </summary>
        bool _running;
        bool _lostShown;
        /// <summary>
        /// Session count at the last Running: if a later Running reads 4 where this holds 3, the
        /// controller opened a new session in between.
        /// </summary>
        int _sessionsAtRunning;

        public TrayNotifier(NotifyIcon tray)
        {
            _tray = tray;
        }

        public void OnState(LoggerState state, LoggerStatus status, LoggerConfig config)
        {
            switch (state)
            {
                case LoggerState.Connecting:
                    if (!_running)
                    {
                        // A fresh start, so a persistent option carrying an old count in from the last run does not swallow what happens here.
                        _lostShown = false;
                        _sessionsAtRunning = 0;
                    }
                    break;

                case LoggerState.Running:
                    if (!_running)
                    {
                        _running = true;
                        Show(ToolTipIcon.Info, Loc.Str("Ntf_Started"), Started(config));
                    }
                    else if (_lostShown)
                    {
                        _lostShown = false;
                        Show(ToolTipIcon.Info, Loc.Str("Ntf_Reconnected"),
                            Loc.Str(status.Sessions > _sessionsAtRunning ? "Ntf_NewSession" : "Ntf_SameSession"));
                    }
                    else if (status.Sessions > _sessionsAtRunning)
                    {
                        Show(ToolTipIcon.Warning, Loc.Str("Ntf_Restarted"), Loc.Str("Ntf_NewSession"));
                    }
                    // Taken on every Running, so each comparison is against the latest count
                    // rather than the one from the start of the run.
                    _sessionsAtRunning = status.Sessions;
                    break;

                case LoggerState.Reconnecting:
                    if (_running && !_lostShown)
                    {
                        _lostShown = true;
                        Show(ToolTipIcon.Warning, Loc.Str("Ntf_Lost"), Loc.Str("Ntf_Reconnecting"));
                    }
                    break;

                case LoggerState.Stopped:
                    if (_running)
                    {
                        Show(ToolTipIcon.Info, Loc.Str("Ntf_Stopped"), Stopped(status));
                    }
                    _running = false;
                    break;

                case LoggerState.Faulted:
                    if (_running)
                    {
                        Show(ToolTipIcon.Error, Loc.Str("Ntf_Faulted"), status.LastError ?? "");
                    }
                    _running = false;
                    break;
            }
        }

        void Show(ToolTipIcon icon, string title, string text)
        {
            if (!Enabled || _tray == null)
            {
                return;
            }
            // ShowBalloonTip throws on empty text, so a missing message becomes a single space.
            _tray.ShowBalloonTip(TimeoutMs, title, string.IsNullOrEmpty(text) ? " " : text, icon);
        }

        static string Started(LoggerConfig cfg)
        {
            if (cfg == null)
            {
                return "";
            }
            string target = cfg.IsSimulator ? Loc.Str("Log_Simulator") : cfg.ControllerIp;
            return Loc.Format("Ntf_Fmt_Started", target,
                cfg.EffectivePeriodMs.ToString("0.###", CultureInfo.InvariantCulture),
                cfg.Channels.Count + 1);
        }

        static string Stopped(LoggerStatus s)
        {
            // With no start time the uptime is zero and reads "0:00:00".
            var up = s.StartedLocal.HasValue ? DateTime.Now - s.StartedLocal.Value : System.TimeSpan.Zero;
            // Hours are total hours, not wrapped at a day: 26 hours, 5 minutes and 3 seconds give
            // "26:05:03".
            string ups = ((int)up.TotalHours).ToString(CultureInfo.InvariantCulture) + up.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture);
            return Loc.Format("Ntf_Fmt_Stopped", ups, s.LostSamples);
        }
    }
}
