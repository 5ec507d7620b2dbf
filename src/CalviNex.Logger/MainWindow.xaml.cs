/*
 * Keeps the status strip, dashboard and selected page in step with the logging engine by calling
 * RefreshNow on a 500 ms background-priority dispatcher timer, and also when commands, visibility,
 * window state or language change. The rail's selected index picks one of five pages in _pages,
 * and one extra rail entry opens the Options dialog instead of a page. Event log entries are
 * posted to the dispatcher and kept in one bounded collection that feeds both the event grid and
 * the dashboard. Poll records are pulled in steps using a sequence cursor kept between refreshes.
 * Closing the window hides it unless the app is exiting.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DevExpress.Xpf.Core;
using CalviNex.Core;
using CalviNex.Core.Logging;
using CalviNex.Logger.Engine;
using CalviNex.Logger.Views;
using UI.ViewKit;

// Main window: status strip + rail navigation + pages (Dashboard, Signals,
// Settings, Events, Network).
namespace CalviNex.Logger
{
    public partial class MainWindow : ThemedWindow
    {
        /// <summary>
        /// Upper bound on console rows; AppendRow removes the oldest rows once the count goes past
        /// it.
        /// </summary>
        private const int MaxEvents = 500;

        /// <summary>
        /// Page constants are both rail indexes and indexes into _pages, so their order must match
        /// the array built in the constructor.
        /// </summary>
        private const int PageDashboard = 0;
        private const int PageSignals = 1;
        private const int PageSettings = 2;
        private const int PageEvents = 3;
        private const int PageNetwork = 4;
        /// <summary>
        /// One past the last page: it has no entry in _pages and is handled as a dialog in
        /// OnRailSelectionChanged.
        /// </summary>
        private const int RailOptions = 5;

        private readonly App _app;
        private readonly System.Windows.Threading.DispatcherTimer _timer;
        private readonly System.Windows.FrameworkElement[] _pages;
        /// <summary>
        /// The same collection is bound to the event grid and handed to the dashboard.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<EventRow> _events = new System.Collections.ObjectModel.ObservableCollection<EventRow>();
        /// <summary>
        /// Reusable buffer, cleared on each refresh, that receives only the poll records newer than
        /// _pollSeq.
        /// </summary>
        private readonly System.Collections.Generic.List<PollRecord> _newPolls = new System.Collections.Generic.List<PollRecord>();
        /// <summary>
        /// Starts at -1 so the constructor's first selection of the dashboard is not skipped by the
        /// "already shown" check.
        /// </summary>
        private int _shownPage = -1;
        /// <summary>
        /// Text set through SetBusy; while it is non-null it replaces the "saving" text in the busy
        /// label.
        /// </summary>
        private string _busyOverride;
        /// <summary>
        /// Last seen engine active flag; the summary is refreshed only when it changes.
        /// </summary>
        private bool _wasActive;

        /// <summary>
        /// Cursor returned by CopyPollRecords; passing it back asks only for records after it.
        /// </summary>
        private long _pollSeq;

        internal MainWindow(App app)
        {
            InitializeComponent();
            _app = app;
            _pages = new FrameworkElement[] { dashboardPage, signalsPage, settingsPage,
                                              eventsPage, networkPage };

            // Recent entries are appended before the grid is bound and before the Written handler
            // is attached.
            foreach (LogEntry entry in app.EventLog.Recent()) AppendRow(entry);
            eventGrid.ItemsSource = _events;
            dashboardPage.SetEvents(_events);

            // Each new entry is posted with BeginInvoke rather than added directly, so the
            // collection is only changed on the window's dispatcher thread.
            app.EventLog.Written += entry => Dispatcher.BeginInvoke(
                new Action(() => AddEvent(entry)));
            app.CommandsChanged += delegate { RefreshNow(); };
            LocalizationService.LanguageChanged += delegate { OnLanguageChanged(); };

            settingsPage.Initialize(app.ConfigPath);
            settingsPage.Saved += delegate
            {
                app.OnConfigSaved();
                RefreshSummary();
            };
            settingsPage.CheckingChanged += delegate
            {
                app.SetSettingsCheckInProgress(settingsPage.IsChecking);
            };
            dashboardPage.ViewEventsRequested += delegate { rail.SelectedIndex = PageEvents; };
            dashboardPage.ViewChannelsRequested += delegate
            {
                ShowSettingsPage();
                // The channel list is opened only if the switch to the Settings page actually took
                // effect.
                if (rail.SelectedIndex == PageSettings) settingsPage.ShowChannels();
            };
            // The Signals page only redraws while it is the active page.
            signalsPage.RedrawRequested += delegate
            {
                if (rail.SelectedIndex == PageSignals)
                    signalsPage.Update(app.Engine, app.Engine.IsActive);
            };

            // The Network page gets a callback rather than a config, so it reads the summary
            // config when it needs it; any load error is dropped. The file path sits in the config
            // file's folder.
            networkPage.Initialize(
                () =>
                {
                    string error;
                    return app.SummaryConfig(out error);
                },
                app.EventLog,
                System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(app.ConfigPath), "nic-original.xml"));
            networkPage.MeasuringChanged += delegate
            {
                app.SetNetworkCheckInProgress(networkPage.IsBusy);
            };

            rail.SelectionChanged += OnRailSelectionChanged;
            // Setting the index after the handler is attached runs OnRailSelectionChanged, which
            // shows the dashboard because _shownPage is still -1.
            rail.SelectedIndex = PageDashboard;

            _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(500),
                DispatcherPriority.Background, delegate { RefreshNow(); }, Dispatcher);
            _timer.Start();
            Loaded += delegate { ScrollToEnd(); };
            // A hidden or minimized window skips most UI updates, so it refreshes as soon as it is
            // on screen again.
            IsVisibleChanged += delegate { if (IsOnScreen) RefreshNow(); };
            StateChanged += delegate { if (IsOnScreen) RefreshNow(); };

            RefreshSummary();
            RefreshNow();
        }

        // ---- state text --------------------------------------------------

        internal static string StateText(LoggerState state, bool active, bool stopping)
        {
            // The app-level stopping flag takes priority over whatever state the engine reports.
            if (stopping) return Loc.Str("Ui_State_Stopping");
            switch (state)
            {
                case LoggerState.Connecting: return Loc.Str("Ui_State_Connecting");
                case LoggerState.Starting: return Loc.Str("Ui_State_Starting");
                case LoggerState.Running: return Loc.Str("Ui_State_Running");
                case LoggerState.Reconnecting: return Loc.Str("Ui_State_Reconnecting");
                case LoggerState.Stopping: return Loc.Str("Ui_State_Stopping");
                case LoggerState.Faulted: return Loc.Str("Ui_State_Faulted");
                // Any other state reads "Preparing" while the engine is active, and "Stopped"
                // otherwise.
                default: return active ? Loc.Str("Ui_State_Preparing")
                                       : Loc.Str("Ui_State_Stopped");
            }
        }

        internal void SetBusy(string text)
        {
            _busyOverride = text;
            RefreshNow();
        }

        internal void ShowSettingsPage()
        {
            rail.SelectedIndex = PageSettings;
        }

        internal void CancelNetworkMeasurement(int timeoutMs)
        {
            networkPage.CancelAndWait(timeoutMs);
        }

        // If Settings has unsaved edits, show the Save/Discard prompt.
        // Returns false when the edits were not resolved.
        internal bool ResolveUnsavedSettings()
        {
            if (!settingsPage.HasUnsavedChanges(true)) return true;
            _app.ShowStatusWindow();
            bool resolved = settingsPage.ResolveUnsaved();
            // If the prompt is cancelled, the Settings page is brought forward so the user can see
            // the pending edits.
            if (!resolved) ShowSettingsPage();
            RefreshSummary();
            return resolved;
        }

        // ---- refresh cycle -----------------------------------------------

        private bool IsOnScreen
        {
            get { return IsVisible && WindowState != WindowState.Minimized; }
        }

        internal void RefreshNow()
        {
            LoggerStatus status = _app.Engine.GetStatus();
            bool active = _app.Engine.IsActive;
            bool stopping = _app.StopInProgress;

            // Clearing first means only the records returned by this call reach the dashboard.
            _newPolls.Clear();
            _pollSeq = _app.Engine.CopyPollRecords(_pollSeq, _newPolls);

            // The cursor has already moved on, so records copied while hidden are passed on here
            // and will not be returned again.
            if (!IsOnScreen)
            {
                // The dashboard is still fed the new poll records while hidden.
                dashboardPage.Update(status, active, null, null, _newPolls, false);
                return;
            }

            string stateText = StateText(status.State, active, stopping);
            bool showingSimulator = active && _app.ActiveConfig != null
                                    && _app.ActiveConfig.IsSimulator;
            if (showingSimulator)
                stateText = Loc.Format("Ui_Fmt_StateSimulator", stateText);
            SetNetworkAvailable(!showingSimulator);
            // Lamp colour: Running is OK; Reconnecting or Faulted is an error; any other state is
            // busy if the engine is active or stopping, else idle. For example, Starting while
            // active gives the busy brush.
            Brush lampBrush = status.State == LoggerState.Running ? StatusPalette.OkBrush
                              : status.State == LoggerState.Reconnecting || status.State == LoggerState.Faulted
                                    ? StatusPalette.ErrorBrush
                              : active || stopping ? StatusPalette.BusyBrush : StatusPalette.IdleBrush;

            this.stateText.Text = stateText;
            stateLamp.Fill = lampBrush;
            startButton.IsEnabled = _app.CanStart;
            stopButton.IsEnabled = _app.CanStop;
            busyText.Text = _busyOverride ?? (stopping ? Loc.Str("Ui_Busy_Saving") : "");
            Title = Loc.Str("App_Title") + " " + AppVersion.Text + " - " + stateText;

            settingsPage.SetLocked(!_app.CanEditSettings);
            networkPage.SetCanRun(_app.CanStart);
            if (rail.SelectedIndex == PageSettings)
                settingsPage.UpdateDirtyIndicator();
            // Reacts only when active changes, so the summary and settings reload run once per
            // start or stop.
            if (active != _wasActive)
            {
                _wasActive = active;
                RefreshSummary();
                // After logging stops, Settings is reloaded with no active config, if the page has
                // no edits.
                if (!active) settingsPage.ReloadIfClean(null);
            }

            dashboardPage.Update(status, active, stateText, lampBrush, _newPolls,
                                  rail.SelectedIndex == PageDashboard);
            statePill.Background = StatusPalette.Tint(lampBrush, StatusPalette.TintAlpha);
            runTimeText.Text = dashboardPage.RunTimeText;
            // The run-time label is collapsed while the dashboard has no run-time text.
            runTimeText.Visibility = dashboardPage.RunTimeText.Length > 0
                                     ? Visibility.Visible : Visibility.Collapsed;

            if (rail.SelectedIndex == PageSignals)
                signalsPage.Update(_app.Engine, active);

            pageSubtitle.Text = rail.SelectedIndex == PageDashboard ? dashboardPage.Subtitle
                                : rail.SelectedIndex == PageSignals ? signalsPage.Subtitle
                                : "";
            networkPage.Update(status, active);
        }

        // The Network page is disabled while the simulator is running.
        private void SetNetworkAvailable(bool available)
        {
            // The tooltip is set on every call so that a language change is picked up even when
            // availability has not changed.
            railNetwork.ToolTip = Loc.Str(available ? "Nav_Network"
                                                    : "Nav_Network_Simulator");
            // Returning early avoids reassigning IsEnabled and changing the page on every refresh.
            if (railNetwork.IsEnabled == available) return;
            railNetwork.IsEnabled = available;
            // If the Network page is showing when it becomes unavailable, the view falls back to
            // the dashboard.
            if (!available && rail.SelectedIndex == PageNetwork)
                rail.SelectedIndex = PageDashboard;
        }

        private void RefreshSummary()
        {
            string error;
            LoggerConfig config = _app.SummaryConfig(out error);
            dashboardPage.ShowConfig(config, error);
        }

        // ---- navigation ---------------------------------------------------

        private void OnRailSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int sel = rail.SelectedIndex;
            if (sel < 0) return;
            // The selection is restored to the shown page first; that nested change arrives with
            // sel equal to _shownPage and returns. The dialog is posted with BeginInvoke so it
            // opens after this handler has returned.
            if (sel == RailOptions)
            {
                // Options is a one-shot dialog, not a page; revert first.
                rail.SelectedIndex = _shownPage;
                Dispatcher.BeginInvoke(new Action(ShowOptions));
                return;
            }
            // Reselecting the current page does nothing, which also ends the nested call from the
            // Options revert.
            if (sel == _shownPage) return;
            _shownPage = sel;
            for (int i = 0; i < _pages.Length; i++)
            {
                _pages[i].Visibility = i == sel ? Visibility.Visible : Visibility.Collapsed;
            }
            // Each page gets only the update it needs when it is shown; Settings receives the
            // active config while the engine is active, else null.
            if (sel == PageDashboard) { RefreshSummary(); RefreshNow(); }
            else if (sel == PageSignals) RefreshNow();
            else if (sel == PageSettings)
                settingsPage.ReloadIfClean(_app.Engine.IsActive ? _app.ActiveConfig : null);
            else if (sel == PageEvents) ScrollToEnd();
            UpdatePageTitle();
        }

        private void UpdatePageTitle()
        {
            switch (rail.SelectedIndex)
            {
                case PageSignals: pageTitle.Text = Loc.Str("Nav_Signals"); break;
                case PageSettings: pageTitle.Text = Loc.Str("Ui_Settings"); break;
                case PageEvents: pageTitle.Text = Loc.Str("Ui_Group_Events"); break;
                case PageNetwork: pageTitle.Text = Loc.Str("Nav_Network"); break;
                default: pageTitle.Text = Loc.Str("Nav_Dashboard"); break;
            }
        }

        private void ShowOptions()
        {
            SharedUiOptions edited;
            bool trayEdited;
            // Nothing is applied when the dialog returns false.
            if (!OptionsWindow.Edit(this, _app.UiOptions.TrayNotifications,
                                    out edited, out trayEdited)) return;
            _app.ApplyOptions(edited);
            _app.ApplyTrayNotifications(trayEdited);
        }

        private void OnLanguageChanged()
        {
            settingsPage.ApplyLanguage();
            networkPage.ApplyLanguage();
            dashboardPage.ApplyLanguage();
            signalsPage.ApplyLanguage();
            UpdatePageTitle();
            RefreshSummary();
            RefreshNow();
        }

        // ---- event console --------------------------------------------------

        private void AppendRow(LogEntry entry)
        {
            EventRow row = new EventRow(entry);
            _events.Add(row);
            while (_events.Count > MaxEvents) _events.RemoveAt(0);
        }

        private void AddEvent(LogEntry entry)
        {
            // Checked before appending, because the new row changes which row is last.
            bool atEnd = IsAtEnd();
            AppendRow(entry);
            if (atEnd) ScrollToEnd();
        }

        private bool IsAtEnd()
        {
            if (_events.Count == 0) return true;
            // Counts as "at end" if the focused row is the last row, or if the grid does not have
            // keyboard focus. Auto-scroll therefore pauses only while the user is working in the
            // grid away from the last row.
            if (eventView.FocusedRowHandle == eventGrid.GetRowHandleByListIndex(_events.Count - 1))
                return true;
            return !eventGrid.IsKeyboardFocusWithin;
        }

        private void ScrollToEnd()
        {
            // Does nothing while the grid is hidden; selecting the Events page calls this again.
            if (_events.Count == 0 || !eventGrid.IsVisible) return;
            int handle = eventGrid.GetRowHandleByListIndex(_events.Count - 1);
            eventView.FocusedRowHandle = handle;
            eventView.ScrollIntoView(handle);
        }

        // ---- start/stop & exit --------------------------------------------

        private void OnStart(object sender, RoutedEventArgs e)
        {
            _app.StartLogging();
        }

        private async void OnStop(object sender, RoutedEventArgs e)
        {
            // The default button is No, and any answer other than Yes leaves logging running.
            if (DXMessageBox.Show(this, Loc.Str("Ui_Confirm_Stop"), Loc.Str("App_Title"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            await _app.StopLoggingAsync();
        }

        private void OnOpenFolder(object sender, RoutedEventArgs e)
        {
            _app.OpenDataFolder();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Closing the window only hides it; the app keeps running in the tray.
            if (!_app.IsExiting)
            {
                // Cancelling the close and hiding the window keeps it available to be shown again;
                // only an app-level exit lets the close go through.
                e.Cancel = true;
                Hide();
            }
            base.OnClosing(e);
        }

        // One row of the event console.
        public sealed class EventRow
        {
            public EventRow(LogEntry entry)
            {
                Entry = entry;
            }

            public LogEntry Entry { get; private set; }
            public DateTime Time { get { return Entry.Time; } }

            /// <summary>
            /// Only the time of day is shown; the full value stays available through Time.
            /// </summary>
            public string TimeText { get { return Entry.Time.ToString("HH:mm:ss"); } }
            public string LevelText { get { return Entry.Level.ToString().ToUpperInvariant(); } }
            public string Message { get { return Entry.Message; } }
            public Brush LevelBrush
            {
                get
                {
                    // Errors use the error brush and warnings the busy brush; all other levels use
                    // the idle brush.
                    if (Entry.Level == LogLevel.Error) return StatusPalette.ErrorBrush;
                    if (Entry.Level == LogLevel.Warn) return StatusPalette.BusyBrush;
                    return StatusPalette.IdleBrush;
                }
            }
        }
    }
}
