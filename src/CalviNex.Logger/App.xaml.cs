/*
 * Runs the logger either as a single-instance tray application or as a headless console run, and
 * routes every user command to the LoggerEngine. OnStartup parses the command line and takes a
 * machine-wide mutex, so a second copy exits with code 3. It then resolves the config path and
 * data folder and creates the event log and engine before branching. Headless runs block in
 * RunHeadless or RunNetDiag and shut down with that method's exit code. GUI runs build the tray
 * and the main window instead. The Can* properties combine engine activity with the stop, exit,
 * settings-check and network-check flags, and NotifyCommandsChanged pushes their current values to
 * the tray menu and to CommandsChanged subscribers.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using UI.ViewKit;
using CalviNex.Core.Logging;
using CalviNex.Logger.Diagnostics;
using CalviNex.Logger.Engine;
using CalviNex.Logger.Services;

namespace CalviNex.Logger
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// The Global\ prefix places the mutex in the machine-wide namespace, so a second instance
        /// is refused even when it starts in another user session.
        /// </summary>
        private const string MutexName = @"Global\CalviNex.Logger";

        /// <summary>
        /// Null when another instance already owned the mutex at startup; OnExit releases and
        /// disposes it only when it is non-null.
        /// </summary>
        private Mutex _mutex;
        private NotifyIcon _tray;
        private TrayIcons _trayIcons;
        private TrayNotifier _notifier;
        private ToolStripMenuItem _menuShow;
        private ToolStripMenuItem _menuStart;
        private ToolStripMenuItem _menuStop;
        private ToolStripMenuItem _menuSettings;
        private ToolStripMenuItem _menuConfig;
        private ToolStripMenuItem _menuFolder;
        private ToolStripMenuItem _menuExit;
        private MainWindow _window;
        /// <summary>
        /// Set by ExitApp and OnSessionEnding and never cleared, so once shutdown begins CanStop
        /// and CanEditSettings stay false until the process ends.
        /// </summary>
        private bool _exiting;
        /// <summary>
        /// The window sets these through SetSettingsCheckInProgress and SetNetworkCheckInProgress;
        /// the settings check blocks only starting, while the network check blocks starting and
        /// editing settings.
        /// </summary>
        private bool _settingsCheckInProgress;
        private bool _networkCheckInProgress;

        internal LoggerEngine Engine { get; private set; }
        internal LoggerEventLog EventLog { get; private set; }
        internal string ConfigPath { get; private set; }
        internal string DataFolder { get; private set; }
        internal LoggerOptions Options { get; private set; }
        internal LoggerUiOptions UiOptions { get; private set; }
        internal LoggerConfig ActiveConfig { get; private set; }
        /// <summary>
        /// True only while StopLoggingAsync waits for Engine.Stop on a worker thread; it disables
        /// start, stop and settings editing for that time.
        /// </summary>
        internal bool StopInProgress { get; private set; }

        internal bool IsExiting
        {
            get { return _exiting; }
        }

        /// <summary>
        /// Raised after the tray menu has been refreshed, each time NotifyCommandsChanged runs.
        /// </summary>
        internal event EventHandler CommandsChanged;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Hooked before anything else, so later unhandled dispatcher exceptions reach
            // OnDispatcherUnhandledException, which marks them handled instead of letting the app
            // terminate.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            base.OnStartup(e);

            // Setting the invariant culture as the default for new threads keeps number and date
            // formatting independent of the machine's regional settings. The UI language is set
            // separately, as CurrentUICulture, by LocalizationService.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture
                = System.Globalization.CultureInfo.InvariantCulture;
            // SustainedLowLatency asks the runtime to avoid blocking full collections where it
            // can, which reduces pauses while the application runs.
            System.Runtime.GCSettings.LatencyMode
                = System.Runtime.GCLatencyMode.SustainedLowLatency;

            // The shared options and language are applied before the arguments are parsed. This
            // way the parse-error and already-running messages are already localized.
            SharedUiOptions.Load();
            LocalizationService.Apply(SharedUiOptions.Current.Language);

            CommandLine cmd;
            try
            {
                cmd = CommandLine.Parse(e.Args);
            }
            catch (Exception ex)
            {
                // -1 attaches to the parent process's console, so the parse error appears in the
                // terminal that launched the app. Exit code 2 signals a bad command line.
                AttachConsole(-1);
                Console.WriteLine(ex.Message);
                Shutdown(2);
                return;
            }

            bool created;
            // With initiallyOwned true, created is false when another process had already created
            // the mutex; in that case this process does not own it.
            _mutex = new Mutex(true, MutexName, out created);
            if (!created)
            {
                // Cleared so that OnExit does not try to release a mutex this process never owned.
                _mutex = null;
                if (cmd.Headless)
                {
                    AttachConsole(-1);
                    Console.WriteLine(Loc.Str("Ui_AlreadyRunning"));
                }
                else
                {
                    ThemeService.Apply(SharedUiOptions.Current.ThemeFamily, SharedUiOptions.Current.DarkTheme);
                    DevExpress.Xpf.Core.DXMessageBox.Show(
                        Loc.Str("Ui_AlreadyRunning"), Loc.Str("App_Title"),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                Shutdown(3);
                return;
            }

            // A relative --config path is made absolute against the current directory, so later
            // reloads do not depend on the working directory.
            ConfigPath = cmd.ConfigPath != null
                ? System.IO.Path.GetFullPath(cmd.ConfigPath)
                : SettingsStore.DefaultConfigPath;
            Options = new LoggerOptions
            {
                ConfigPath = ConfigPath,
                RotateSeconds = cmd.RotateSeconds,
                StallEverySeconds = cmd.StallEverySeconds,
                StallMs = cmd.StallMs
            };
            // Start from a default LoggerConfig's folder, so the event log has somewhere to write
            // even if loading the config throws. The error text is kept and logged only on the GUI
            // path, after the window is shown.
            DataFolder = new LoggerConfig().DataFolder;
            string configLoadError = null;
            try
            {
                DataFolder = SettingsStore.LoadOrCreateConfig(ConfigPath).DataFolder;
            }
            catch (Exception ex)
            {
                configLoadError = ex.Message;
            }

            EventLog = new LoggerEventLog(DataFolder);
            Engine = new LoggerEngine(EventLog);

            if (cmd.Headless)
            {
                // A headless run has no one to ask, so every takeover prompt is answered with the
                // --takeover flag.
                Engine.ConfirmTakeover = msg => cmd.Takeover;
                // --netdiag also sets Headless (see CommandLine.Parse), so it arrives here and
                // runs the link benchmark instead of logging.
                int code = cmd.NetDiag ? RunNetDiag() : RunHeadless(cmd);
                Shutdown(code);
                return;
            }

            ThemeService.Apply(SharedUiOptions.Current.ThemeFamily, SharedUiOptions.Current.DarkTheme);
            // The startup indicator appears before the window is built. It closes itself once the
            // window renders, or it is closed in the catch below if construction throws.
            StartupIndicator startup = StartupIndicator.Show(
                "ZALTEVEX Logger", SharedUiOptions.Current.DarkTheme);
            try
            {
                // Dispatcher.Invoke runs the dialog on the UI thread and blocks the caller until
                // the user answers. No is the default button, and any answer other than Yes
                // declines the takeover.
                Engine.ConfirmTakeover = msg =>
                    Dispatcher.Invoke(new Func<bool>(() =>
                        DevExpress.Xpf.Core.DXMessageBox.Show(
                            _window, msg, Loc.Str("App_Title"),
                            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                        == MessageBoxResult.Yes));
                string uiProblem;
                // A problem reading the UI options file comes back through the out parameter and
                // is logged as a warning rather than thrown.
                UiOptions = LoggerUiOptions.Load(LoggerUiOptions.PathFor(ConfigPath), out uiProblem);
                if (uiProblem != null)
                {
                    EventLog.Warn(uiProblem);
                }
                // BeginInvoke queues the handlers onto the UI thread without blocking the thread
                // that raised the engine event. The tray, the CommandsChanged listeners and the
                // notifier are therefore only touched from the dispatcher.
                Engine.StateChanged += s => Dispatcher.BeginInvoke(new Action(() =>
                {
                    NotifyCommandsChanged();
                    if (_notifier != null) _notifier.OnState(s, Engine.GetStatus(), ActiveConfig);
                }));
                Engine.StartRefused += msg => Dispatcher.BeginInvoke(new Action(() =>
                    ShowError(Loc.Str("Ui_Err_StartFailed") + "\n\n" + msg)));

                // The tray menu captions are plain strings, so they have to be rewritten each time
                // the language changes.
                LocalizationService.LanguageChanged += delegate { UpdateTrayText(); };

                // CreateTray reads UiOptions.TrayNotifications, so it must run after the UI
                // options are loaded above.
                CreateTray();
                _window = new MainWindow(this);
                startup.CloseWhenRendered(_window);
                MainWindow = _window;
                _window.Show();
            }
            catch
            {
                // Close the indicator so it does not stay on screen, then rethrow so the
                // dispatcher handler logs and shows the failure.
                startup.Close();
                throw;
            }

            EventLog.Info(Loc.Format("Log_AppStarted", ConfigPath));
            if (configLoadError != null)
            {
                EventLog.Error(configLoadError);
            }
            if (SharedUiOptions.LastError != null)
            {
                EventLog.Warn(SharedUiOptions.LastError);
            }
        }

        /// <summary>
        /// Starting needs everything editing settings needs, and also no settings check in
        /// progress.
        /// </summary>
        internal bool CanStart
        {
            get { return CanEditSettings && !_settingsCheckInProgress; }
        }

        internal bool CanStop
        {
            get { return Engine != null && Engine.IsActive && !StopInProgress && !_exiting; }
        }

        internal bool CanEditSettings
        {
            get
            {
                // Settings may change only while the engine is idle, no stop or exit is under way,
                // and no network measurement is running.
                return Engine != null && !Engine.IsActive && !StopInProgress && !_exiting &&
                       !_networkCheckInProgress;
            }
        }

        /// <summary>
        /// Both setters refresh the tray and notify CommandsChanged immediately, so the start and
        /// settings commands follow the flag without waiting for an engine event.
        /// </summary>
        internal void SetNetworkCheckInProgress(bool inProgress)
        {
            _networkCheckInProgress = inProgress;
            NotifyCommandsChanged();
        }

        internal void SetSettingsCheckInProgress(bool inProgress)
        {
            _settingsCheckInProgress = inProgress;
            NotifyCommandsChanged();
        }

        /// <summary>
        /// Returns silently when starting is not allowed or the user cancels resolving unsaved
        /// settings. The config is reread from disk on every start, so saved edits take effect.
        /// ActiveConfig is stored before Engine.Start so summaries and notifications describe the
        /// configuration being run. A failure is logged and shown, and commands are refreshed in
        /// every case.
        /// </summary>
        internal void StartLogging()
        {
            if (!CanStart)
            {
                return;
            }
            if (!_window.ResolveUnsavedSettings())
            {
                return;
            }
            try
            {
                LoggerConfig config = SettingsStore.LoadOrCreateConfig(ConfigPath);
                DataFolder = config.DataFolder;
                ActiveConfig = config;
                Engine.Start(config, Options);
            }
            catch (Exception ex)
            {
                EventLog.Error(Loc.Format("Log_StartFailed", ex.Message));
                ShowError(Loc.Str("Ui_Err_StartFailed") + "\n\n" + ex.Message);
            }
            NotifyCommandsChanged();
        }

        /// <summary>
        /// Engine.Stop runs on a thread-pool thread so the UI stays responsive. StopInProgress
        /// disables the commands meanwhile, and the finally block clears it and refreshes them even
        /// if Stop throws.
        /// </summary>
        internal async System.Threading.Tasks.Task StopLoggingAsync()
        {
            if (!CanStop)
            {
                return;
            }
            StopInProgress = true;
            NotifyCommandsChanged();
            try
            {
                await System.Threading.Tasks.Task.Run(delegate { Engine.Stop(20000); });
            }
            finally
            {
                StopInProgress = false;
                NotifyCommandsChanged();
            }
        }

        /// <summary>
        /// Show makes a hidden window visible again, for example when it is opened from the tray. A
        /// minimized window is restored before Activate brings it to the front.
        /// </summary>
        internal void ShowStatusWindow()
        {
            if (_window == null)
            {
                return;
            }
            _window.Show();
            if (_window.WindowState == WindowState.Minimized)
            {
                _window.WindowState = WindowState.Normal;
            }
            _window.Activate();
        }

        internal void OpenSettings()
        {
            ShowStatusWindow();
            _window.ShowSettingsPage();
        }

        /// <summary>
        /// Refreshes DataFolder so that OpenDataFolder follows the newly saved config. Load errors
        /// are swallowed, which leaves the previous folder in place.
        /// </summary>
        internal void OnConfigSaved()
        {
            try
            {
                DataFolder = SettingsStore.LoadOrCreateConfig(ConfigPath).DataFolder;
            }
            catch
            {
            }
        }

        /// <summary>
        /// While the engine runs, returns the configuration it was started with rather than the
        /// file, which may have been edited since. Otherwise reads the file; on failure it returns
        /// null and sets error to the exception message.
        /// </summary>
        internal LoggerConfig SummaryConfig(out string error)
        {
            error = null;
            if (Engine.IsActive && ActiveConfig != null)
            {
                return ActiveConfig;
            }
            try
            {
                return SettingsStore.LoadOrCreateConfig(ConfigPath);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        internal void OpenConfigFile()
        {
            try
            {
                // A missing config file is created with defaults first, so the editor opens an
                // existing file.
                if (!System.IO.File.Exists(ConfigPath))
                {
                    SettingsStore.LoadOrCreateConfig(ConfigPath);
                }
                // The path is quoted so that paths containing spaces reach the editor as one
                // argument.
                Process.Start(new ProcessStartInfo("notepad.exe", "\"" + ConfigPath + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        internal void OpenDataFolder()
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists; calling it first
                // means explorer opens the folder rather than failing on a missing path.
                System.IO.Directory.CreateDirectory(DataFolder);
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + DataFolder + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        private void ShowError(string message)
        {
            DevExpress.Xpf.Core.DXMessageBox.Show(
                _window, message, Loc.Str("App_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// The change takes effect on the notifier at once and is then persisted. A failure to save
        /// is only logged as a warning, and the in-memory setting is kept.
        /// </summary>
        internal void ApplyTrayNotifications(bool on)
        {
            UiOptions.TrayNotifications = on;
            if (_notifier != null)
            {
                _notifier.Enabled = on;
            }
            try
            {
                UiOptions.Save(LoggerUiOptions.PathFor(ConfigPath));
            }
            catch (Exception ex)
            {
                EventLog.Warn(ex.Message);
            }
        }

        /// <summary>
        /// Saves first, then applies language and theme. SharedUiOptions.LastError is checked
        /// afterwards so that any problem it reports is logged as a warning.
        /// </summary>
        internal void ApplyOptions(SharedUiOptions shared)
        {
            SharedUiOptions.Save(shared);
            LocalizationService.Apply(shared.Language);
            ThemeService.Apply(shared.ThemeFamily, shared.DarkTheme);
            if (SharedUiOptions.LastError != null)
            {
                EventLog.Warn(SharedUiOptions.LastError);
            }
        }

        /// <summary>
        /// async void because it is called from fire-and-forget menu and window handlers. It
        /// returns early if exit already began, if the user cancels resolving unsaved settings, or
        /// if the user declines to stop an active logging session. Only after those checks does it
        /// set _exiting and show the busy overlay.
        /// </summary>
        internal async void ExitApp()
        {
            if (_exiting)
            {
                return;
            }
            if (_window != null && !_window.ResolveUnsavedSettings())
            {
                return;
            }
            if (Engine.IsActive)
            {
                MessageBoxResult res = DevExpress.Xpf.Core.DXMessageBox.Show(
                    _window, Loc.Str("Ui_Confirm_Exit"), Loc.Str("App_Title"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                if (res != MessageBoxResult.Yes)
                {
                    return;
                }
            }
            _exiting = true;
            NotifyCommandsChanged();
            if (_window != null) _window.SetBusy(Loc.Str("Ui_Busy_Exiting"));

            // Any in-flight/hung diagnostics are best-effort: we are going to stop
            // the engine regardless, so don't hold shutdown for a clean cancel
            // (a device that stopped answering cannot be cancelled cleanly and
            // would otherwise keep the app alive). A run that truly cannot be
            // cancelled is abandoned after a bounded wait and killed with the process.
            if (_window != null) _window.CancelNetworkMeasurement(0);
            // Polls every 50 ms for up to 5000 ms for the network-check flag to clear. The awaits
            // keep the dispatcher pumping, so the window can still clear the flag.
            Stopwatch waited = Stopwatch.StartNew();
            while (_networkCheckInProgress && waited.ElapsedMilliseconds < 5000)
            {
                await System.Threading.Tasks.Task.Delay(50);
            }
            // The engine stops off the UI thread; Shutdown(0) then leads to OnExit, which removes
            // the tray icon and releases the mutex.
            await System.Threading.Tasks.Task.Run(delegate { Engine.Stop(20000); });
            Shutdown(0);
        }

        /// <summary>
        /// Runs when Windows ends the session. The log entry, the cancellation and Engine.Stop all
        /// run synchronously here. Any exception is swallowed so that base.OnSessionEnding is still
        /// reached.
        /// </summary>
        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            _exiting = true;
            try
            {
                if (EventLog != null) EventLog.Warn(Loc.Str("Log_WindowsShutdown"));
                if (_window != null) _window.CancelNetworkMeasurement(5000);
                if (Engine != null) Engine.Stop(15000);
            }
            catch
            {
            }
            base.OnSessionEnding(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Hiding the NotifyIcon before disposing it removes it from the notification area
            // immediately.
            if (_tray != null)
            {
                _tray.Visible = false;
                _tray.Dispose();
                _tray = null;
            }
            if (_trayIcons != null)
            {
                _trayIcons.Dispose();
                _trayIcons = null;
            }
            if (_mutex != null)
            {
                // ReleaseMutex throws if the calling thread does not own the mutex; that is
                // ignored, and the handle is disposed either way.
                try { _mutex.ReleaseMutex(); } catch { }
                _mutex.Dispose();
            }
            base.OnExit(e);
        }

        /// <summary>
        /// Logs the full exception, including its stack trace, when the event log exists, and shows
        /// the message. Failures while reporting are ignored, and Handled = true keeps the
        /// application running.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                if (EventLog != null) EventLog.Error(e.Exception.ToString());
                DevExpress.Xpf.Core.DXMessageBox.Show(
                    e.Exception.Message, Loc.Str("UnexpectedErrorTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch
            {
            }
            e.Handled = true;
        }

        private void NotifyCommandsChanged()
        {
            UpdateTray();
            // Copying the delegate to a local avoids a race with a handler unsubscribing between
            // the null check and the call.
            EventHandler h = CommandsChanged;
            if (h != null) h(this, EventArgs.Empty);
        }

        /// <summary>
        /// Menu items are created with empty captions; UpdateTrayText fills them, so the
        /// language-change path and startup share one place. The Stop item's handler awaits
        /// StopLoggingAsync. Double-clicking the icon or clicking a balloon tip opens the status
        /// window.
        /// </summary>
        private void CreateTray()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            _menuShow = new ToolStripMenuItem("", null, (s, a) => ShowStatusWindow());
            _menuStart = new ToolStripMenuItem("", null, (s, a) => StartLogging());
            _menuStop = new ToolStripMenuItem("", null, async (s, a) => await StopLoggingAsync());
            _menuSettings = new ToolStripMenuItem("", null, (s, a) => OpenSettings());
            _menuConfig = new ToolStripMenuItem("", null, (s, a) => OpenConfigFile());
            _menuFolder = new ToolStripMenuItem("", null, (s, a) => OpenDataFolder());
            _menuExit = new ToolStripMenuItem("", null, (s, a) => ExitApp());
            menu.Items.Add(_menuShow);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(_menuStart);
            menu.Items.Add(_menuStop);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(_menuSettings);
            menu.Items.Add(_menuConfig);
            menu.Items.Add(_menuFolder);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(_menuExit);

            _trayIcons = new TrayIcons();
            _tray = new NotifyIcon
            {
                Icon = _trayIcons.For(Engine.State, Engine.IsActive),
                ContextMenuStrip = menu,
                Visible = true
            };
            _tray.DoubleClick += (s, a) => ShowStatusWindow();
            _tray.BalloonTipClicked += (s, a) => ShowStatusWindow();

            // The notifier starts with the saved preference; ApplyTrayNotifications changes it
            // later.
            _notifier = new TrayNotifier(_tray) { Enabled = UiOptions.TrayNotifications };
            UpdateTrayText();
        }

        private void UpdateTrayText()
        {
            if (_tray == null)
            {
                return;
            }
            _menuShow.Text = Loc.Str("Tray_ShowStatus");
            _menuStart.Text = Loc.Str("Tray_Start");
            _menuStop.Text = Loc.Str("Tray_Stop");
            _menuSettings.Text = Loc.Str("Tray_Settings");
            _menuConfig.Text = Loc.Str("Tray_OpenConfig");
            _menuFolder.Text = Loc.Str("Tray_OpenFolder");
            _menuExit.Text = Loc.Str("Tray_Exit");
            UpdateTray();
        }

        private void UpdateTray()
        {
            if (_tray == null)
            {
                return;
            }
            _menuStart.Enabled = CanStart;
            _menuStop.Enabled = CanStop;
            string text = Loc.Str("App_Title") + " - " +
                          global::CalviNex.Logger.MainWindow.StateText(Engine.State, Engine.IsActive, StopInProgress);
            // NotifyIcon.Text accepts at most 63 characters, and a longer value throws, so the
            // tooltip is cut to 63.
            _tray.Text = text.Length > 63 ? text.Substring(0, 63) : text;
            _tray.Icon = _trayIcons.For(Engine.State, Engine.IsActive);
        }

        /// <summary>콘솔이 없는 GUI 앱의 출력을 부모 콘솔로 보낸다.</summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int processId);

        /// <summary>
        /// Mirrors every event-log entry to the attached console, starts the engine, then polls
        /// every 200 ms. The loop ends when the --seconds limit passes or the engine stops on its
        /// own; a value of 0 or less means no time limit. A status line is printed each time
        /// another 10 seconds have elapsed, so with --seconds 30 lines appear at about 10 and 20
        /// seconds before FINAL. The exit code is 1 for a start failure or a final Faulted state,
        /// otherwise 0.
        /// </summary>
        private int RunHeadless(CommandLine cmd)
        {
            AttachConsole(-1);
            try
            {
                // Setting the output encoding can fail, for example without a usable console; that
                // failure is ignored and the run continues.
                Console.OutputEncoding = System.Text.Encoding.UTF8;
            }
            catch
            {
            }
            // Console write errors are swallowed so that the event log never fails because of
            // console output.
            EventLog.Written += entry =>
            {
                try { Console.WriteLine(entry.Line); }
                catch { }
            };
            try
            {
                LoggerConfig config = SettingsStore.LoadOrCreateConfig(ConfigPath);
                Engine.Start(config, Options);
            }
            catch (Exception ex)
            {
                Console.WriteLine("START FAILED: " + ex.Message);
                return 1;
            }

            Stopwatch watch = Stopwatch.StartNew();
            int reportAt = 10;
            while ((cmd.Seconds <= 0 || watch.Elapsed.TotalSeconds < cmd.Seconds) && Engine.IsActive)
            {
                Thread.Sleep(200);
                if (watch.Elapsed.TotalSeconds >= reportAt)
                {
                    reportAt += 10;
                    Console.WriteLine(StatusLine(Engine.GetStatus()));
                }
            }
            Engine.Stop(20000);
            LoggerStatus final = Engine.GetStatus();
            Console.WriteLine("FINAL " + StatusLine(final));
            // The working set is divided by 1024 * 1024 with integer division, so it is printed in
            // whole MiB, rounded down.
            Console.WriteLine(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "GC gen0={0} gen1={1} gen2={2} ws={3}MB",
                GC.CollectionCount(0),
                GC.CollectionCount(1),
                GC.CollectionCount(2),
                Process.GetCurrentProcess().WorkingSet64 / (1024 * 1024)));
            return final.State == LoggerState.Faulted ? 1 : 0;
        }

        /// <summary>
        /// Reads and validates the config, joining all validation errors into one exception that
        /// the catch prints. It then inspects the network route to the controller and runs the link
        /// benchmark without progress reporting or cancellation. The report is saved, printed and
        /// summarized in the event log. Returns 0 on success and 1 on any exception.
        /// </summary>
        private int RunNetDiag()
        {
            AttachConsole(-1);
            try
            {
                Console.OutputEncoding = System.Text.Encoding.UTF8;
            }
            catch
            {
            }
            try
            {
                LoggerConfig config = SettingsStore.LoadOrCreateConfig(ConfigPath);
                System.Collections.Generic.List<string> errors = config.Validate();
                if (errors.Count > 0)
                {
                    throw new System.IO.InvalidDataException(string.Join(Environment.NewLine, errors));
                }
                BenchmarkSettings set = BenchmarkSettings.From(config);
                NicInfo nic = NicInspector.InspectRoute(config.ControllerIp, config.IsSimulator);
                BenchmarkResult result = LinkBenchmark.Run(set, nic, null,
                    System.Threading.CancellationToken.None);
                string path = LinkBenchmark.Save(result);
                Console.WriteLine(LinkBenchmark.BuildReport(result));
                Console.WriteLine("Report: " + path);
                EventLog.Info(Loc.Format("Log_NetDiagDone", NetDiagSummary(result), path));
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("NETDIAG FAILED: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Returns "-" when there is no current capacity row. Throughput is divided by 1e6, so
        /// 12,500,000 bytes per second prints as "12.50 MB/s".
        /// </summary>
        internal static string NetDiagSummary(BenchmarkResult r)
        {
            Core.Diagnostics.CapacityRow row = r.Current;
            return row == null ? "-"
                : string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}, {1:F1}x, {2:F2} MB/s, chunk {3:F1} ms",
                    row.Level,
                    row.Headroom,
                    row.AchievableBytesPerSecond / 1e6,
                    r.Model.ChunkMs(r.Rows, DcReadChunk.Columns(r.Rows, r.Ring)));
        }

        /// <summary>
        /// ReadTicks are Stopwatch ticks, so dividing by Frequency gives seconds spent reading.
        /// readRate is bytes per second of read time: 50,000,000 bytes over 4 s prints 12.50 MB/s.
        /// readDuty is read time as a share of wall time since StartedLocal: 2 s of reading in 10 s
        /// prints 20.0%. Both are 0 while their divisor is 0. The format places err ({19}) last.
        /// The async suffix is appended only when AsyncChannels is nonzero.
        /// </summary>
        internal static string StatusLine(LoggerStatus s)
        {
            double elapsed = (double)s.ReadTicks / Stopwatch.Frequency;
            double realtime = s.StartedLocal.HasValue
                ? (DateTime.Now - s.StartedLocal.Value).TotalSeconds
                : 0d;
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "state={0} sessions={1} period={2} ring={3} read={4} written={5} lost={6} guarded={7} dropped={8} padded={9} gaps={10} files={11} queue={12} pool={13}/{14} poll={15:F1}/{16:F1}ms late={17:F0}ms writeErr={18} readRate={20:F2}MB/s readDuty={21:F1}% err={19}",
                s.State, s.Sessions, s.PeriodMs, s.RingColumns,
                s.SamplesRead, s.RowsWritten, s.LostSamples, s.GuardedSamples, s.DroppedSamples,
                s.PaddedRows, s.Gaps, s.FilesOpened, s.QueueCount, s.PoolFree, s.PoolSize,
                s.LastPollMs, s.MaxPollMs, s.MaxLatenessMs, s.WriteErrors, s.LastError ?? "-",
                elapsed > 0 ? s.ReadBytes / elapsed / 1e6 : 0,
                realtime > 0 ? elapsed / realtime * 100.0 : 0) +
                (s.AsyncChannels == 0 ? "" : string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                " async={0}ch/{1}ms rows={2} written={3} dropped={4} readErr={5} pass={6:F1}/{7:F1}ms skew={8:F1}/{9:F1}ms",
                s.AsyncChannels, s.AsyncIntervalMs, s.AsyncRows, s.AsyncRowsWritten,
                s.AsyncRowsDropped, s.AsyncReadErrors, s.LastAsyncMs, s.MaxAsyncMs,
                s.LastAsyncSkewMs, s.MaxAsyncSkewMs));
        }
    }
}
