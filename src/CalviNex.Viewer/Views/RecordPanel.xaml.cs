/*
 * Scans a data folder on a background thread, loads the result into a grouped grid of recorded
 * files, and hands the checked files to the open callback given to Start. Each checkbox change
 * restarts a 300 ms timer, so a burst of clicks leads to a single load. LoadAsync runs one open at
 * a time and runs again if another request came in while it was awaiting. Group expansion is saved
 * before a rescan and restored afterwards, unless the scan is fresh.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CalviNex.Core.Reading;
using DevExpress.Xpf.Editors;

namespace CalviNex.Viewer.Views
{
    public partial class RecordPanel : UserControl
    {
        private static readonly TimeSpan CheckDelay = TimeSpan.FromMilliseconds(300);

        internal event EventHandler Changed;
        internal event Action<String> StateMessage;
        internal event EventHandler CsvClicked;

        private readonly DispatcherTimer _checkTimer;
        private readonly RecordList _records = new RecordList();
        private AnalysisChannel _channel;
        private String _folder;
        /// <summary>
        /// Receives the checked files and the fresh flag. It stays null until Start runs, and
        /// OnRescan uses that to tell whether the panel has started.
        /// </summary>
        private Func<IList<RecordedFile>, Boolean, Task> _open;
        private Boolean _loading;
        private Boolean _loadPending;
        /// <summary>
        /// Holds a scan's fresh flag until the next load pass, because that load may be deferred
        /// while another one is running.
        /// </summary>
        private Boolean _freshPending;
        private Boolean _stopped;

        public RecordPanel()
        {
            this.InitializeComponent();
            _checkTimer = new DispatcherTimer { Interval = CheckDelay };
            // The timer is stopped first so that each burst of checks fires it only once; the load
            // is started without awaiting it.
            _checkTimer.Tick += delegate
            {
                _checkTimer.Stop();
                this.LoadAsync();
            };
            ((RecordDayConverter)this.Resources["dayLookup"]).Lookup = _records.FindDay;
            this.recordGrid.ItemsSource = _records.Rows;
            _records.CheckedChanged += this.OnRecordsChecked;
        }

        internal Boolean CsvVisible
        {
            set => this.csvButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void Start(AnalysisChannel channel, String dataFolder,
            Func<IList<RecordedFile>, Boolean, Task> open)
        {
            _channel = channel;
            _folder = dataFolder;
            _open = open;
            this.sizeCheck.IsChecked = channel.ShowFileSize;
            this.colSize.Visible = channel.ShowFileSize;
            this.sizeCheck.EditValueChanged += this.OnSizeCheckChanged;
            this.ScanAndLoadAsync(true);
        }

        internal void SetDataFolder(String folder)
        {
            // The comparison ignores case, so "C:\Data" and "c:\data" count as the same folder and
            // the group expansion is kept.
            var changed = !String.Equals(folder, _folder, StringComparison.OrdinalIgnoreCase);
            _folder = folder;
            this.ScanAndLoadAsync(changed);
        }

        internal void RefreshTexts()
        {
            this.recordSummary.Text = _records.Summary;
        }

        internal void Stop()
        {
            _stopped = true;
            _checkTimer.Stop();
            _records.CheckedChanged -= this.OnRecordsChecked;
            this.sizeCheck.EditValueChanged -= this.OnSizeCheckChanged;
            this.recordGrid.ItemsSource = null;
            // Clearing the event fields drops all subscribers, so Say and RaiseChanged do nothing
            // from then on.
            Changed = null;
            StateMessage = null;
            CsvClicked = null;
        }

        private async Task ScanAndLoadAsync(Boolean fresh)
        {
            var folder = _folder;
            this.Say(Loc.Str("State_Scanning"));
            LogCatalog catalog;
            try { catalog = await Task.Run(() => LogCatalog.Scan(folder)); }
            catch (Exception e) { this.Say(e.Message); return; }
            // If SetDataFolder ran during the scan, _folder now refers to a different string
            // instance, so this stale catalog is discarded.
            if (_stopped || !Object.ReferenceEquals(folder, _folder)) return;

            if (fresh) _freshPending = true;
            _checkTimer.Stop();
            // Expansion is captured before Load because reloading the rows rebuilds the groups.
            var before = this.GroupDays();
            // The finally block ensures the grid leaves update mode even if Load throws.
            this.recordGrid.BeginDataUpdate();
            try { _records.Load(catalog, folder, _channel.Files); }
            finally { this.recordGrid.EndDataUpdate(); }
            this.OpenGroups(fresh ? null : before);
            await this.LoadAsync();
            if (catalog.Files.Count == 0)
                this.Say(Loc.Format("State_NoData", folder));
        }

        private Dictionary<String, Boolean> GroupDays()
        {
            var days = new Dictionary<String, Boolean>();
            // Group rows have negative handles starting at -1, so the loop walks downward until a
            // handle is no longer valid.
            for (int handle = -1; this.recordGrid.IsValidRowHandle(handle); handle--)
                days[Convert.ToString(this.recordGrid.GetGroupRowValue(handle),
                    System.Globalization.CultureInfo.InvariantCulture)] = this.recordGrid.IsGroupRowExpanded(handle);
            return days;
        }

        private void OpenGroups(Dictionary<String, Boolean> before)
        {
            this.recordGrid.CollapseAllGroups();
            for (int handle = -1; this.recordGrid.IsValidRowHandle(handle); handle--)
            {
                var day = Convert.ToString(this.recordGrid.GetGroupRowValue(handle),
                    System.Globalization.CultureInfo.InvariantCulture);
                Boolean known;
                // On a fresh scan only the first group (-1) is expanded. Otherwise a day that was
                // seen before keeps its old state, and a new day is opened only if it is the first
                // group.
                var open = before == null ? (handle == -1) :
                    (before.TryGetValue(day, out known) ? known : handle == -1);
                if (open)
                    this.recordGrid.ExpandGroupRow(handle);
            }
        }

        private void OnSizeCheckChanged(Object sender, EditValueChangedEventArgs e)
        {
            _channel.ShowFileSize = this.sizeCheck.IsChecked.GetValueOrDefault();
            this.colSize.Visible = _channel.ShowFileSize;
            this.RaiseChanged();
        }

        private void OnDayBoxClick(Object sender, MouseButtonEventArgs e)
        {
            // Marks the click as handled so it stops routing up to the grid.
            e.Handled = true;
            var day = ((FrameworkElement)sender).DataContext as RecordDay;
            day?.Toggle();
        }

        private void OnRecordsChecked(Object sender, EventArgs e)
        {
            this.recordSummary.Text = _records.Summary;
            // Restarting the timer pushes the load back: with checks at 0 ms and 200 ms, the load
            // runs at about 500 ms.
            _checkTimer.Stop();
            _checkTimer.Start();
        }

        private void OnRescan(Object sender, RoutedEventArgs e)
        {
            if (_open == null || _stopped) return;
            this.ScanAndLoadAsync(false);
        }

        private void OnCsv(Object sender, RoutedEventArgs e)
        {
            this.CsvClicked?.Invoke(this, EventArgs.Empty);
        }

        private async Task LoadAsync()
        {
            // Re-entrancy guard: a call made while an open is running only sets the pending flag,
            // and the running loop picks it up.
            if (_loading)
            {
                _loadPending = true;
                return;
            }
            _loading = true;
            try
            {
                do
                {
                    // The flag is cleared before the checked files are read, so any check made
                    // during the await triggers another pass with the newest selection.
                    _loadPending = false;
                    var files = _records.CheckedFiles;
                    this.recordSummary.Text = _records.Summary;
                    // Files are assigned before Changed is raised, so listeners see the new
                    // selection.
                    _channel.Files = _records.CheckedPaths;
                    this.RaiseChanged();
                    // Only the first pass after a scan receives true; later passes get false.
                    var fresh = _freshPending;
                    _freshPending = false;
                    await _open(files, fresh);
                }
                while (_loadPending && !_stopped);
            }
            finally { _loading = false; }
        }

        private void Say(String text) { this.StateMessage?.Invoke(text); }

        private void RaiseChanged() { this.Changed?.Invoke(this, EventArgs.Empty); }
    }
}
