/*
 * Shows one analysis channel as a stack of charts, a record list and an editable signal grid, with
 * background reads kept off the UI thread. Records checked in the list arrive through
 * OpenFilesAsync and become the current LogRange. Window changes and signal edits mark charts
 * dirty, and a short timer batches them into ReloadAsync. ReloadAsync reads charts that share a
 * time window in one background pass, then draws series, sets per-row statistics and fits Y axes.
 * Cursor moves go through a second timer to a background sample read. Signals on charts beyond the
 * layout wait in _hidden and are saved with the visible rows.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CalviNex.Core.Reading;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Grid;
using System.Threading;
using System.Windows.Threading;

namespace CalviNex.Viewer.Views
{
    public partial class AnalysisView : UserControl, IAnalysisTab, IDisposable
    {
        /// <summary>
        /// Debounce for chart reads. Each ScheduleReload restarts the timer, so a burst of window
        /// changes closer together than 120 ms produces a single read of every chart marked dirty.
        /// </summary>
        private static readonly TimeSpan ReloadDelay = TimeSpan.FromMilliseconds(120);
        /// <summary>
        /// Debounce for cursor reads. ScheduleCursorRead restarts it, so only the last cursor
        /// position within 100 ms is read.
        /// </summary>
        private static readonly TimeSpan CursorDelay = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// Colors handed to new signals by AddSignal, indexed by the current row count modulo the
        /// array length. With twelve colors, the thirteenth row gets the first color again.
        /// </summary>
        internal static readonly Color[] Palette =
        {
            Color.FromRgb(30, 136, 229),
            Color.FromRgb(251, 140, 0),
            Color.FromRgb(67, 160, 71),
            Color.FromRgb(142, 36, 170),
            Color.FromRgb(229, 57, 53),
            Color.FromRgb(0, 137, 123),
            Color.FromRgb(109, 76, 65),
            Color.FromRgb(216, 27, 96),
            Color.FromRgb(57, 73, 171),
            Color.FromRgb(124, 179, 66),
            Color.FromRgb(0, 172, 193),
            Color.FromRgb(117, 117, 117)
        };

        private readonly AnalysisCharts _charts;
        private readonly DispatcherTimer _reloadTimer;
        private readonly DispatcherTimer _cursorTimer;
        /// <summary>
        /// Signal rows for charts inside the current layout. Drawing, reading, cursor values and
        /// saving all work from this collection.
        /// </summary>
        private readonly ObservableCollection<SignalRow> _rows = new ObservableCollection<SignalRow>();
        /// <summary>
        /// Settings of signals whose chart number is above the current layout. They are kept so
        /// they return when the layout grows again, and SaveSignals writes them after the visible
        /// rows.
        /// </summary>
        private readonly List<SignalSetting> _hidden = new List<SignalSetting>();
        /// <summary>
        /// What the grid shows: every row of _rows plus one placeholder for each shown chart that
        /// has no signal. SyncGridRows keeps it in step.
        /// </summary>
        private readonly ObservableCollection<SignalRow> _gridRows = new ObservableCollection<SignalRow>();
        /// <summary>
        /// Placeholder rows cached per chart number, so the same object goes back into the grid on
        /// each sync instead of a new one.
        /// </summary>
        private readonly Dictionary<int, SignalRow> _placeholders = new Dictionary<int, SignalRow>();
        /// <summary>
        /// Running read per chart. Charts read together map to the same ReadJob, so a new request
        /// for any one of them cancels the whole shared pass.
        /// </summary>
        private readonly Dictionary<int, ReadJob> _jobs = new Dictionary<int, ReadJob>();
        /// <summary>
        /// Charts waiting for the reload timer; the timer tick takes and clears them.
        /// </summary>
        private readonly HashSet<int> _dirty = new HashSet<int>();
        /// <summary>
        /// Charts whose Y axes are fitted on their next completed read, whatever earlier fits
        /// happened.
        /// </summary>
        private readonly HashSet<int> _fitPending = new HashSet<int>();
        /// <summary>
        /// Per chart number and side (0 left, 1 right): whether that axis has been fitted from real
        /// data. Indexed directly by chart number.
        /// </summary>
        private readonly bool[,] _axisFitted = new bool[5, 2];
        /// <summary>
        /// The currently open set of records; null while nothing is open.
        /// </summary>
        private LogRange _range;
        private CancellationTokenSource _cursorCancel;
        private bool _disposed;
        /// <summary>
        /// True until a range has been shown after a fresh open. The next range then resets chart
        /// windows and fits every axis instead of keeping the current views.
        /// </summary>
        private bool _freshView = true;
        private bool _canAdd;
        /// <summary>
        /// Last status text without the channel-name prefix; RefreshTexts passes it to SetState
        /// again.
        /// </summary>
        private string _readState = "";
        private Point _splitStart;
        private double _splitStartHeight;
        private CsvExportWindow _csvWindow;

        /// <summary>
        /// The charts, their events and both timers are set up before records.Start. That call
        /// receives OpenFilesAsync as its callback, so everything the callback touches already
        /// exists.
        /// </summary>
        internal AnalysisView(AnalysisChannel channel, string dataFolder)
        {
            InitializeComponent();
            Channel = channel;
            _charts = new AnalysisCharts(chartsHost);
            _charts.ApplyTheme(UI.ViewKit.ThemeService.IsDark);
            // A changed chart window only marks charts for reloading; the read itself waits for
            // the reload timer.
            _charts.WindowChanged += (s, charts) =>
            {
                ScheduleReload(charts);
            };
            _charts.FitRequested += (s, chart) =>
            {
                FitChart(chart);
            };
            // After a cursor move, the time readout updates at once, row values update after the
            // cursor debounce, and the export window gets new range choices.
            _charts.CursorsChanged += (s, e) =>
            {
                ShowCursorReadout();
                ScheduleCursorRead();
                RefreshCsv();
            };
            _charts.TitleEdited += OnChartTitleEdited;
            _charts.CursorCenterRequested += OnCursorCenter;
            ((ChartGroupConverter)Resources["chartGroupText"]).Lookup = ChartName;
            _reloadTimer = new DispatcherTimer { Interval = ReloadDelay };
            _reloadTimer.Tick += (s, e) =>
            {
                // The dirty set is copied and cleared before the read starts. A chart marked
                // during the read then queues a new read instead of being lost.
                _reloadTimer.Stop();
                var charts = _dirty.ToArray();
                _dirty.Clear();
                ReloadAsync(charts);
            };
            _cursorTimer = new DispatcherTimer { Interval = CursorDelay };
            _cursorTimer.Tick += (s, e) =>
            {
                _cursorTimer.Stop();
                ReadCursorsAsync();
            };
            records.CsvVisible = true;
            records.CsvClicked += (s, e) => OpenCsv();
            records.Changed += (s, e) => RaiseChanged();
            records.StateMessage += SetState;
            // Line sizes offered in the signal grid: 1 to 5.
            lineSettings.ItemsSource = Enumerable.Range(1, 5).ToList();
            axisSettings.ItemsSource = new[] { SignalRow.AxisLeft, SignalRow.AxisRight };
            layoutCombo.ItemsSource = Enumerable.Range(1, AnalysisCharts.MaxCharts).ToList();
            signalGrid.ItemsSource = _gridRows;
            _rows.CollectionChanged += (s, e) => SyncGridRows();
            // Clamps the stored chart count to 1..MaxCharts. For example, a stored 0 becomes 1,
            // and any value above MaxCharts becomes MaxCharts.
            int count = Math.Max(1, Math.Min(AnalysisCharts.MaxCharts, channel.ChartCount));
            // Signals whose chart number lies outside 1..MaxCharts become neither rows nor hidden
            // settings. They are dropped from Channel.Signals the next time SaveSignals runs.
            foreach (var signal in channel.Signals
                .Where(s => s.Chart >= 1 && s.Chart <= AnalysisCharts.MaxCharts))
            {
                if (signal.Chart <= count)
                {
                    _rows.Add(SignalRow.From(signal));
                }
                else
                {
                    _hidden.Add(signal);
                }
            }
            // Numbers must be dense and ordered by chart before the grid shows the rows and before
            // anything is saved.
            Renumber();
            // Writes the clamped count back so the stored channel matches the layout.
            Channel.ChartCount = count;
            layoutCombo.EditValue = count;
            _charts.SetLayout(count);
            ApplyChartTitles();
            _charts.SetLinked(channel.XAxisLinked);
            linkButton.IsChecked = channel.XAxisLinked;
            ApplyChartNumbers(count);
            ShowCursorState();
            records.Start(channel, dataFolder, OpenFilesAsync);
        }

        public AnalysisChannel Channel { get; }
        public string StatusText { get; private set; } = "";
        public event EventHandler Changed;
        public event EventHandler StateChanged;

        public void SetDataFolder(string folder)
        {
            records.SetDataFolder(folder);
        }

        /// <summary>
        /// Called back by the record list with the checked files. A true fresh flag makes the next
        /// shown range reset views. Any read in progress is cancelled before the range is replaced.
        /// </summary>
        private async Task OpenFilesAsync(IList<RecordedFile> files, bool fresh)
        {
            if (fresh)
            {
                _freshView = true;
            }
            CancelRead();
            // No checked record: drop the range and empty every chart.
            if (files.Count == 0)
            {
                ReplaceRange(null);
                ClearView(Loc.Str("State_NoRecordChecked"));
                return;
            }
            SetState(Loc.Str("State_Loading"));
            try
            {
                // Opening runs on a pool thread, and the view may be disposed while it runs. In
                // that case nothing else owns the new range, so it is disposed here.
                var range = await Task.Run(() => LogRange.Open(files));
                if (_disposed)
                {
                    range.Dispose();
                    return;
                }
                ReplaceRange(range);
                signalSettings.ItemsSource = range.Channels;
                // A range without readable files shows its first problem as the status, or an
                // empty status when there is none.
                if (range.FileCount == 0)
                {
                    ClearView(range.Problems.Count > 0 ? range.Problems[0] : "");
                    return;
                }
                SetCanAdd(range.Channels.Count > 0);
                // keepViews is false for the first range after a fresh request, so chart windows
                // are reset and, through FitAllNext, every Y axis is fitted. Later opens keep the
                // current zoom.
                bool keepViews = !_freshView;
                _freshView = false;
                _charts.SetRange(range.DurationSeconds, range.BasePeriodSeconds, true, range.StartUtc.ToLocalTime(), keepViews);
                ShowCursorReadout();
                var wanted = _charts.Shown;
                if (!keepViews)
                {
                    FitAllNext();
                }
                // The first read runs at once instead of waiting for the reload timer.
                await ReloadAsync(wanted);
            }
            catch (Exception ex)
            {
                // Any failure while opening or during the first read ends up as the status text.
                SetState(ex.Message);
            }
        }

        private void ReplaceRange(LogRange range)
        {
            // The new range is published and handed to the export window before the old one is
            // released. The window therefore moves off the old range before ReleaseRange asks
            // whether it is still exporting from it.
            var previous = _range;
            _range = range;
            RefreshCsv();
            if (previous != null)
            {
                ReleaseRange(previous);
            }
        }

        // A range the export window is still writing from is released only once
        // that export has ended, instead of being disposed under the worker
        // thread's feet.
        private void ReleaseRange(LogRange range)
        {
            var window = _csvWindow;
            if (window == null || !window.IsExporting(range))
            {
                DisposeLater(range);
                return;
            }
            // The handler removes itself, so the range is disposed once, after the first export
            // end.
            void ended(object s, EventArgs e)
            {
                window.ExportEnded -= ended;
                DisposeLater(range);
            }
            window.ExportEnded += ended;
        }

        private void ClearView(string state)
        {
            SetCanAdd(false);
            // Charts get a span of 1 s with no start time, and each shown chart is drawn with no
            // data, which leaves it empty. _freshView makes the next range reset views.
            _charts.SetRange(1, 0.001, false, null, false);
            _freshView = true;
            foreach (var row in _rows)
            {
                row.ClearStats();
            }
            foreach (var chart in _charts.Shown)
            {
                Draw(chart, null, null);
            }
            ShowCursorReadout();
            RefreshCsv();
            SetState(state);
        }

        private static void DisposeLater(LogRange range)
        {
            // Disposal runs on a pool thread so the UI thread does not wait for it.
            Task.Run(() => range.Dispose());
        }

        private void ScheduleReload(IEnumerable<int> charts)
        {
            // Charts accumulate in _dirty. Restarting the timer moves the read to ReloadDelay
            // after the last call.
            _dirty.UnionWith(charts);
            _reloadTimer.Stop();
            _reloadTimer.Start();
        }

        private void ScheduleReload(int chart)
        {
            ScheduleReload(new[] { chart });
        }

        private void ScheduleReloadAll()
        {
            ScheduleReload(_charts.Shown);
        }

        private void CancelRead()
        {
            // Several chart numbers can point at one job, so Distinct cancels each shared job
            // once. Pending dirty charts are dropped as well.
            foreach (var job in _jobs.Values.Distinct())
            {
                job.Cancel.Cancel();
            }
            _jobs.Clear();
            _dirty.Clear();
        }

        /// <summary>
        /// Reads the requested charts against the current range; chart numbers outside
        /// 1.._charts.Count are ignored. If a requested chart is part of a running job, that job is
        /// cancelled and all its charts join this request. Example: charts 1 and 2 are being read
        /// together and chart 2 is asked for again; the job is cancelled and chart 1 is read again
        /// too, since its pass will no longer finish.
        /// </summary>
        private async Task ReloadAsync(IEnumerable<int> wanted)
        {
            var range = _range;
            if (range == null || _disposed || range.FileCount == 0)
            {
                return;
            }
            var charts = new HashSet<int>(wanted.Where(c => c >= 1 && c <= _charts.Count));
            foreach (var chart in charts.ToList())
            {
                if (!_jobs.TryGetValue(chart, out var old))
                {
                    continue;
                }
                old.Cancel.Cancel();
                foreach (var other in old.Charts)
                {
                    _jobs.Remove(other);
                    // Charts beyond the current layout, for example after the layout shrank, are
                    // not read again.
                    if (other <= _charts.Count)
                    {
                        charts.Add(other);
                    }
                }
            }
            if (charts.Count == 0)
            {
                return;
            }
            // Charts with the same window share one pass over the store.
            var groups = charts
                .GroupBy(c => new KeyValuePair<double, double>(_charts.WindowStart(c), _charts.WindowEnd(c)))
                .Select(g => g.OrderBy(c => c).ToArray())
                .ToList();
            // Groups are read concurrently. Example: charts 1 and 3 both showing 0..60 s and chart
            // 2 showing 10..20 s give two reads, [1, 3] and [2].
            await Task.WhenAll(groups.Select(g => ReadChartsAsync(range, g)));
        }

        /// <summary>
        /// One background read for charts that share a window. Each distinct channel gets one
        /// column, and rows on the same channel share it. Example: visible rows on signals X, Y, X
        /// give wanted [X, Y] and columns 0, 1, 0.
        /// </summary>
        private async Task ReadChartsAsync(LogRange range, int[] charts)
        {
            // The job is registered under each of its charts, so a later ReloadAsync for any of
            // them can cancel it.
            var job = new ReadJob { Charts = charts };
            foreach (var chart in charts)
            {
                _jobs[chart] = job;
            }
            var cancel = job.Cancel;
            // Only visible rows with a signal name are read.
            var assigned = _rows
                .Where(r => charts.Contains(r.Chart) && r.Visible && !string.IsNullOrEmpty(r.Signal))
                .ToList();
            var wanted = new List<int>();
            var columnOf = new Dictionary<SignalRow, int>();
            foreach (var row in assigned)
            {
                // Signal names match channel keys without regard to case. Rows whose signal is not
                // in this range get no column, and their statistics are cleared below.
                var channel = range.Channels.FirstOrDefault(c => string.Equals(c.Key, row.Signal, StringComparison.OrdinalIgnoreCase));
                if (channel == null)
                {
                    continue;
                }
                int column = wanted.IndexOf(channel.Index);
                if (column < 0)
                {
                    column = wanted.Count;
                    wanted.Add(channel.Index);
                }
                columnOf[row] = column;
            }
            // Every chart in the group shares the same window, so the first chart's bounds serve
            // for all of them.
            double start = _charts.WindowStart(charts[0]);
            double end = _charts.WindowEnd(charts[0]);
            // The widest chart's pixel width is passed to Read for the whole group.
            int width = charts.Max(_charts.PixelWidth);
            var channels = wanted.ToArray();
            SetState(Loc.Str("State_Reading"));
            var clock = Stopwatch.StartNew();
            RangeWindow result;
            try
            {
                result = await Task.Run(() => ReadOrNull(range, start, end, width, channels, cancel.Token));
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                Release(job);
                SetState(ex.Message);
                return;
            }
            // Release removes only entries that still point at this job; entries already taken
            // over by a newer read stay.
            Release(job);
            // The result is discarded when the read was cancelled or returned null, when the view
            // is disposed, or when another range was opened in the meantime.
            if (result == null || _disposed || cancel.IsCancellationRequested || !ReferenceEquals(range, _range))
            {
                return;
            }
            // This loop covers every row on these charts, including invisible ones. Rows without a
            // column lose their old statistics.
            foreach (var row in _rows.Where(r => charts.Contains(r.Chart)))
            {
                if (columnOf.TryGetValue(row, out int column))
                {
                    row.SetStats(result.Stats[column]);
                }
                else
                {
                    row.ClearStats();
                }
            }
            // Charts removed by a layout change during the read are skipped.
            foreach (var chart in charts.Where(c => c <= _charts.Count))
            {
                Draw(chart, result, columnOf);
                FitAfterRead(chart);
            }
            SetState(Loc.Format("State_Ready", range.FileCount, range.DurationSeconds, clock.ElapsedMilliseconds));
            // Cursor values come from the range too, so they are read again after new data.
            if (cursorButton.IsChecked == true)
            {
                ScheduleCursorRead();
            }
            RefreshCsv();
        }

        private void Release(ReadJob job)
        {
            foreach (var chart in job.Charts)
            {
                if (_jobs.TryGetValue(chart, out var current) && ReferenceEquals(current, job))
                {
                    _jobs.Remove(chart);
                }
            }
        }

        /// <summary>
        /// Cancellation, and a range disposed during the read (for example one released by
        /// DisposeLater), both yield null. The caller treats null as nothing to draw.
        /// </summary>
        private static RangeWindow ReadOrNull(LogRange range, double start, double end, int width, int[] channels, CancellationToken cancel)
        {
            try
            {
                return range.Read(start, end, width, channels, cancel);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (ObjectDisposedException)
            {
                return null;
            }
        }

        /// <summary>
        /// Series are added between BeginSeries and EndSeries; if any argument is null, the chart
        /// ends up empty. The left Y axis gets a title only when all its visible rows share one
        /// unit. Example: two rows in V give "V", while rows in V and A give an empty title.
        /// </summary>
        private void Draw(int chart, RangeWindow window, Dictionary<SignalRow, int> columnOf)
        {
            _charts.BeginSeries(chart);
            var range = _range;
            if (window != null && columnOf != null && range != null)
            {
                foreach (var row in _rows.Where(r => r.Chart == chart))
                {
                    if (columnOf.TryGetValue(row, out int column))
                    {
                        var info = range.Channels.First(c => string.Equals(c.Key, row.Signal, StringComparison.OrdinalIgnoreCase));
                        _charts.AddSeries(chart, info.DisplayName, row.Color, row.LineSize, row.IsRight,
                            window.Values[column], window.Count, window.GridStep, window.GridStart);
                    }
                }
                var units = _rows
                    .Where(r => r.Chart == chart && r.Visible && !r.IsRight && columnOf.ContainsKey(r))
                    .Select(r => range.Channels.First(c => string.Equals(c.Key, r.Signal, StringComparison.OrdinalIgnoreCase)).Unit ?? "")
                    .Distinct()
                    .ToList();
                _charts.SetYAxisTitle(chart, units.Count == 1 ? units[0] : "");
            }
            _charts.EndSeries(chart);
        }

        // The next pass over the data also fits the Y axes.  Used when every chart
        // starts over: a fresh set of records or a layout change.
        private void FitAllNext()
        {
            _fitPending.UnionWith(_charts.Shown);
        }

        // Fit the Y axes of a freshly read chart.  An axis is scaled when a fit
        // was asked for, or the first time it has data, so a chart that fills in
        // slowly is not scaled again with every read.
        private void FitAfterRead(int chart)
        {
            var shown = _rows.Where(r => r.Chart == chart && r.Visible).ToList();
            // Bounds come from each row's LastMin and LastMax. NaN means no row on that side has
            // data yet.
            Limits(shown.Where(r => !r.IsRight), out double leftMin, out double leftMax);
            Limits(shown.Where(r => r.IsRight), out double rightMin, out double rightMax);
            bool leftKnown = !double.IsNaN(leftMin);
            bool rightKnown = !double.IsNaN(rightMin);
            // Remove both tests and clears the request, so a requested fit applies to exactly one
            // read.
            bool asked = _fitPending.Remove(chart);
            // Example: a left axis already fitted, with no request, keeps its current Y scale when
            // a new window is read.
            bool fitLeft = asked || (leftKnown && !_axisFitted[chart, 0]);
            bool fitRight = asked || (rightKnown && !_axisFitted[chart, 1]);
            if (!fitLeft && !fitRight)
            {
                return;
            }
            _charts.FitY(chart, leftMin, leftMax, rightMin, rightMax, fitLeft, fitRight);
            // An axis is marked fitted only when real bounds were available. A requested fit on an
            // axis without data leaves that axis to be fitted when data first arrives.
            if (fitLeft && leftKnown)
            {
                _axisFitted[chart, 0] = true;
            }
            if (fitRight && rightKnown)
            {
                _axisFitted[chart, 1] = true;
            }
        }

        // An axis that no longer carries a signal is fitted next time data arrives.
        private void ForgetEmptyAxes()
        {
            // All rows count here, visible or not. A side's flag is cleared only when no row at
            // all uses that side of the chart.
            for (int chart = 1; chart <= AnalysisCharts.MaxCharts; chart++)
            {
                if (!_rows.Any(r => r.Chart == chart && !r.IsRight))
                {
                    _axisFitted[chart, 0] = false;
                }
                if (!_rows.Any(r => r.Chart == chart && r.IsRight))
                {
                    _axisFitted[chart, 1] = false;
                }
            }
        }

        /// <summary>
        /// Combines the ranges of the rows that have data. Example: rows spanning 0..5 and −2..3
        /// give −2..5. With no row whose LastMin is a number, both results stay NaN. Only LastMin
        /// is tested; LastMax is taken from the same row.
        /// </summary>
        private static void Limits(IEnumerable<SignalRow> rows, out double min, out double max)
        {
            min = double.NaN;
            max = double.NaN;
            foreach (var row in rows)
            {
                if (!double.IsNaN(row.LastMin))
                {
                    min = double.IsNaN(min) ? row.LastMin : Math.Min(min, row.LastMin);
                    max = double.IsNaN(max) ? row.LastMax : Math.Max(max, row.LastMax);
                }
            }
        }

        private void SetState(string text)
        {
            _readState = text ?? "";
            // Example: channel "Pump" with text "Reading" becomes "Pump - Reading"; an empty text
            // leaves only the channel name. Listeners learn of the change through StateChanged.
            StatusText = Channel.Name + (_readState.Length > 0 ? " - " + _readState : "");
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnLayoutChanged(object sender, EditValueChangedEventArgs e)
        {
            // Returns while _charts is still null, that is before the constructor has created it.
            if (_charts == null)
            {
                return;
            }
            // The edit value is parsed with the invariant culture. Non-integers, counts out of
            // range and an unchanged count are ignored.
            if (!int.TryParse(Convert.ToString(layoutCombo.EditValue, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out int count))
            {
                return;
            }
            if (count < 1 || count > AnalysisCharts.MaxCharts || count == _charts.Count)
            {
                return;
            }
            // Commits a pending grid edit before rows move between _rows and _hidden.
            signalView.PostEditor();
            Channel.ChartCount = count;
            _charts.SetLayout(count);
            // Rows on charts above the new count move to _hidden in number order, and hidden
            // settings that now fit come back as rows. Example: shrinking from 4 to 2 hides the
            // rows of charts 3 and 4; growing to 3 brings back those of chart 3.
            foreach (var row in _rows.Where(r => r.Chart > count).OrderBy(r => r.Number).ToList())
            {
                _hidden.Add(row.ToSetting());
                _rows.Remove(row);
            }
            foreach (var setting in _hidden.Where(s => s.Chart <= count).ToList())
            {
                _rows.Add(SignalRow.From(setting));
                _hidden.Remove(setting);
            }
            ApplyChartTitles();
            Renumber();
            ApplyChartNumbers(count);
            SaveSignals();
            if (_range != null && _range.FileCount > 0)
            {
                // After a layout change every window shows the whole range again, and every shown
                // chart is fitted on its next read.
                _charts.SetAllWindows(0, _range.DurationSeconds);
            }
            FitAllNext();
            ScheduleReloadAll();
        }

        private string ChartName(int chart)
        {
            var names = Channel.ChartNames;
            string text = chart >= 1 && chart <= names.Count ? names[chart - 1] : null;
            // A missing or blank stored name falls back to the numbered default group text.
            return string.IsNullOrWhiteSpace(text) ? Loc.Format("Signals_Group", chart) : text;
        }

        private void ApplyChartTitles()
        {
            foreach (var chart in _charts.Shown)
            {
                _charts.SetTitle(chart, ChartName(chart));
            }
        }

        /// <summary>
        /// Pads ChartNames with empty strings up to the edited chart. Example: editing chart 3
        /// while two names are stored appends one empty entry, then sets index 2. A title equal to
        /// the default text is stored as empty, so ChartName goes on producing the current default.
        /// </summary>
        private void OnChartTitleEdited(int chart, string text)
        {
            var names = Channel.ChartNames;
            while (names.Count < chart)
            {
                names.Add("");
            }
            names[chart - 1] = text == Loc.Format("Signals_Group", chart) ? "" : text;
            _charts.SetTitle(chart, ChartName(chart));
            signalGrid.RefreshData();
            RaiseChanged();
            RefreshCsv();
        }

        /// <summary>
        /// Offers charts 1..count as targets. The current target is kept when still in range;
        /// otherwise it becomes 1. Example: target 4 after shrinking to 2 becomes 1.
        /// </summary>
        private void ApplyChartNumbers(int count)
        {
            var numbers = Enumerable.Range(1, count).ToList();
            bool valid = int.TryParse(Convert.ToString(targetCombo.EditValue, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out int current);
            targetCombo.ItemsSource = numbers;
            targetCombo.EditValue = valid && current >= 1 && current <= count ? current : 1;
            SyncGridRows();
        }

        /// <summary>
        /// Runs on every change to _rows. It updates the grid's collection by difference instead of
        /// rebuilding it, so unchanged rows keep their grid entries. Placeholders are added only
        /// for charts 1..count that have no row. The count is at least 1, so an empty view still
        /// shows chart 1's placeholder.
        /// </summary>
        private void SyncGridRows()
        {
            ForgetEmptyAxes();
            int count = Math.Max(1, _charts.Count);
            var want = new HashSet<SignalRow>(_rows);
            for (int chart = 1; chart <= count; chart++)
            {
                if (_rows.Any(r => r.Chart == chart))
                {
                    continue;
                }
                if (!_placeholders.TryGetValue(chart, out var placeholder))
                {
                    _placeholders[chart] = placeholder = SignalRow.Placeholder(chart);
                }
                want.Add(placeholder);
            }
            foreach (var row in _gridRows.Where(r => !want.Contains(r)).ToList())
            {
                _gridRows.Remove(row);
            }
            foreach (var row in want)
            {
                if (!_gridRows.Contains(row))
                {
                    _gridRows.Add(row);
                }
            }
            // Hidden signals count too, so delete-all stays available when only those remain.
            deleteAllButton.IsEnabled = _rows.Count > 0 || _hidden.Count > 0;
        }

        private void SetCanAdd(bool can)
        {
            _canAdd = can;
            addSignalButton.IsEnabled = can;
        }

        private void ShowCursorState()
        {
            cursorButton.Content = Loc.Str(cursorButton.IsChecked == true ? "View_CursorOn" : "View_CursorOff");
        }

        private void OnCursorToggle(object sender, RoutedEventArgs e)
        {
            ApplyCursors(cursorButton.IsChecked == true, true);
        }

        /// <summary>
        /// Switching on shows the cursor columns, can centre the cursors, and schedules a read of
        /// their values. Switching off clears every row's cursor values. Both paths refresh the
        /// readout and the export choices.
        /// </summary>
        private void ApplyCursors(bool on, bool center)
        {
            cursorButton.IsChecked = on;
            ShowCursorState();
            _charts.SetCursorsVisible(on);
            colCursorA.Visible = colCursorB.Visible =
                colSpanMin.Visible = colSpanMax.Visible = colSpanAvg.Visible = on;
            if (on)
            {
                if (center)
                {
                    _charts.CenterCursors();
                }
                ScheduleCursorRead();
            }
            else
            {
                foreach (var row in _rows)
                {
                    row.ClearCursorValues();
                }
            }
            ShowCursorReadout();
            RefreshCsv();
        }

        // Centring the cursors in a chart's view switches them on first so the
        // feedback is visible.
        private void OnCursorCenter(int chart)
        {
            if (cursorButton.IsChecked != true)
            {
                ApplyCursors(true, false);
            }
            _charts.CenterCursorsOn(chart);
            ShowCursorReadout();
            RefreshCsv();
            ScheduleCursorRead();
        }

        private void ShowCursorReadout()
        {
            var range = _range;
            bool show = cursorButton.IsChecked == true && range != null && range.FileCount > 0;
            cursorReadout.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (!show)
            {
                return;
            }
            double a = _charts.CursorA;
            double b = _charts.CursorB;
            double delta = b - a;
            // Fraction digits follow the base period, clamped to 1..6. Examples: 1 ms gives 3
            // digits, 0.5 s gives 1, 1 µs gives 6, and 10 s gives 1. A period that is not positive
            // is treated as 1 ms.
            int digits = Math.Max(1, Math.Min(6, (int)Math.Ceiling(-Math.Log10(range.BasePeriodSeconds > 0 ? range.BasePeriodSeconds : 0.001))));
            string format = "HH:mm:ss." + new string('f', digits);
            cursorAText.EditValue = range.TimeAt(a).ToLocalTime().ToString(format, CultureInfo.InvariantCulture);
            cursorBText.EditValue = range.TimeAt(b).ToLocalTime().ToString(format, CultureInfo.InvariantCulture);
            cursorDeltaText.EditValue = delta;
            // Frequency is 1 / |delta|. It is left empty when the cursors are closer than 1e-12
            // apart.
            cursorFreqText.EditValue = Math.Abs(delta) > 1e-12 ? (object)(1.0 / Math.Abs(delta)) : null;
        }

        private void OnHoverToggle(object sender, RoutedEventArgs e)
        {
            _charts.SetHover(hoverButton.IsChecked == true);
        }

        private void OnSplitStart(object sender, DragStartedEventArgs e)
        {
            // Drag start: remembers the pointer position and the signal area's height, so each
            // drag step is measured from the start.
            _splitStart = Mouse.GetPosition(splitHost);
            _splitStartHeight = signalRow.ActualHeight;
        }

        // The signal area may grow only as far as the charts above it keep
        // their minimum height.
        private void OnSplitDrag(object sender, DragDeltaEventArgs e)
        {
            // Dragging upward gives a negative offset, which makes the signal area taller.
            double offset = Mouse.GetPosition(splitHost).Y - _splitStart.Y;
            // Space the charts need: each chart row's minimum height, plus 8 for each auto-height
            // row, plus the host margin and the toolbar with its margins.
            double toolbars = chartsHost.RowDefinitions.Sum(r => r.MinHeight + (r.Height.IsAuto ? 8 : 0))
                + chartsHost.Margin.Top + chartTools.ActualHeight + chartTools.Margin.Top + chartTools.Margin.Bottom;
            double below = Math.Max(splitHost.RowDefinitions[0].MinHeight, toolbars);
            // Example: an 800-high host with 300 reserved for the charts allows at most 492. The
            // height never goes below the signal row's minimum.
            double max = Math.Max(signalRow.MinHeight, splitHost.ActualHeight - 8 - below);
            signalRow.Height = new GridLength(Math.Max(signalRow.MinHeight, Math.Min(max, _splitStartHeight - offset)));
        }

        private void OnLinkToggle(object sender, RoutedEventArgs e)
        {
            bool link = linkButton.IsChecked == true;
            _charts.SetLinked(link);
            // Link state is stored on the channel and announced through Changed. The export
            // choices are rebuilt because linked charts offer one shared window.
            Channel.XAxisLinked = link;
            RaiseChanged();
            RefreshCsv();
        }

        private void OnFit(object sender, RoutedEventArgs e)
        {
            var range = _range;
            if (range == null || range.FileCount == 0)
            {
                return;
            }
            // Every shown chart is reset to the full duration and fitted. The read starts at once
            // instead of through the debounce timer.
            _charts.SetAllWindows(0, range.DurationSeconds);
            var charts = _charts.Shown;
            _fitPending.UnionWith(charts);
            ReloadAsync(charts);
        }

        // Fitting a chart shows the whole range again and scales its Y axes on
        // the next read; linked charts are fitted together.
        private void FitChart(int chart)
        {
            var range = _range;
            if (range == null || range.FileCount == 0)
            {
                return;
            }
            _fitPending.Add(chart);
            // While linked, all charts share one window, so all of them are reset and read.
            if (_charts.IsLinked)
            {
                _charts.SetAllWindows(0, range.DurationSeconds);
                ReloadAsync(_charts.Shown);
                return;
            }
            _charts.SetWindow(chart, 0, range.DurationSeconds);
            ReloadAsync(new[] { chart });
        }

        private void OpenCsv()
        {
            var range = _range;
            if (range == null || range.FileCount == 0)
            {
                DXMessageBox.Show(Window.GetWindow(this),
                    Loc.Str("Msg_NothingToExport"), Loc.Str("App_Title"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Only one export window exists at a time; asking again refreshes it and brings it to
            // the front.
            if (_csvWindow != null)
            {
                RefreshCsv();
                _csvWindow.Activate();
                return;
            }
            string fallback;
            var choices = CsvChoices(range, out fallback);
            _csvWindow = CsvExportWindow.Open(Window.GetWindow(this), CsvTitle, range,
                choices, fallback, VisibleChannels(range));
            // Clearing the field on close lets the next request open a new window and stops
            // RefreshCsv from updating a closed one.
            _csvWindow.Closed += (s, args) => _csvWindow = null;
        }

        private string CsvTitle
        {
            get { return Loc.Str("Csv_Title") + " · " + Channel.Name; }
        }

        // The export window follows the records, the charts and the cursors;
        // without data it closes once it is idle.
        private void RefreshCsv()
        {
            var window = _csvWindow;
            if (window == null)
            {
                return;
            }
            var range = _range;
            if (range == null || range.FileCount == 0)
            {
                window.CloseWhenIdle();
                return;
            }
            string fallback;
            var choices = CsvChoices(range, out fallback);
            window.Title = CsvTitle;
            window.Update(range, choices, fallback, VisibleChannels(range));
        }

        /// <summary>
        /// Distinct channel indexes of the visible rows, in row order. Signals missing from the
        /// range are skipped.
        /// </summary>
        private List<int> VisibleChannels(LogRange range)
        {
            var channels = new List<int>();
            foreach (var row in _rows.Where(r => r.Visible))
            {
                var info = range.Channels.FirstOrDefault(c => string.Equals(c.Key, row.Signal, StringComparison.OrdinalIgnoreCase));
                if (info != null && !channels.Contains(info.Index))
                {
                    channels.Add(info.Index);
                }
            }
            return channels;
        }

        /// <summary>
        /// Builds the export range choices, each clipped to 0..duration and dropped when nothing
        /// remains. Example: a window of −5..20 on a 10 s range becomes 0..10. Linked charts give a
        /// single choice from chart 1's window. Otherwise each shown chart gets its own choice, and
        /// the fallback is the active chart. The whole range is always appended last.
        /// </summary>
        private List<CsvRangeChoice> CsvChoices(LogRange range, out string fallback)
        {
            double duration = range.DurationSeconds;
            var choices = new List<CsvRangeChoice>();
            Action<string, string, double, double> add = (key, label, start, end) =>
            {
                start = Math.Max(0, start);
                end = Math.Min(duration, end);
                if (end > start)
                {
                    choices.Add(new CsvRangeChoice(key, label, start, end));
                }
            };
            if (_charts.IsLinked)
            {
                add("charts", Loc.Str("Csv_RangeCharts"), _charts.WindowStart(1), _charts.WindowEnd(1));
                fallback = "charts";
            }
            else
            {
                foreach (var chart in _charts.Shown)
                {
                    add("chart:" + chart.ToString(CultureInfo.InvariantCulture), ChartName(chart),
                        _charts.WindowStart(chart), _charts.WindowEnd(chart));
                }
                fallback = "chart:" + _charts.ActiveChart.ToString(CultureInfo.InvariantCulture);
            }
            // The cursor span is offered only while the cursors are on; it is ordered so that
            // start is below end.
            if (cursorButton.IsChecked == true)
            {
                add("cursors", Loc.Str("Csv_RangeCursors"),
                    Math.Min(_charts.CursorA, _charts.CursorB), Math.Max(_charts.CursorA, _charts.CursorB));
            }
            choices.Add(new CsvRangeChoice("all", Loc.Str("Csv_RangeAll"), 0, duration));
            return choices;
        }

        private void ScheduleCursorRead()
        {
            _cursorTimer.Stop();
            _cursorTimer.Start();
        }

        /// <summary>
        /// Each call cancels the previous cursor read, so only the latest result can reach the
        /// rows. Every row whose signal exists in the range is read, visible or not and on any
        /// chart. Values come back indexed like pairs.
        /// </summary>
        private async Task ReadCursorsAsync()
        {
            var range = _range;
            if (range == null || _disposed || cursorButton.IsChecked != true)
            {
                return;
            }
            if (_cursorCancel != null)
            {
                _cursorCancel.Cancel();
            }
            var cancel = new CancellationTokenSource();
            _cursorCancel = cancel;
            // Only rows whose signal exists in the range are read.
            var pairs = new List<KeyValuePair<SignalRow, int>>();
            foreach (var row in _rows)
            {
                var channel = range.Channels.FirstOrDefault(c => string.Equals(c.Key, row.Signal, StringComparison.OrdinalIgnoreCase));
                if (channel != null)
                {
                    pairs.Add(new KeyValuePair<SignalRow, int>(row, channel.Index));
                }
            }
            var channels = pairs.Select(p => p.Value).ToArray();
            // Cursor positions are taken on the UI thread before the work moves to the pool.
            double cursorA = _charts.CursorA;
            double cursorB = _charts.CursorB;
            RangeSample sampleA = null;
            RangeSample sampleB = null;
            ChannelStats[] span = null;
            bool read = await Task.Run(() =>
            {
                try
                {
                    sampleA = range.SampleAt(cursorA, channels);
                    sampleB = range.SampleAt(cursorB, channels);
                    span = range.Statistics(Math.Min(cursorA, cursorB), Math.Max(cursorA, cursorB), channels, cancel.Token);
                    return true;
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
            });
            // A cancelled, failed or superseded read leaves the rows' previous cursor values in
            // place.
            if (!read || _disposed || cancel.IsCancellationRequested)
            {
                return;
            }
            for (int i = 0; i < pairs.Count; i++)
            {
                // A missing sample gives NaN for that cursor.
                pairs[i].Key.SetCursorValues(
                    sampleA == null ? double.NaN : sampleA.Values[i],
                    sampleB == null ? double.NaN : sampleB.Values[i],
                    span[i]);
            }
        }

        private void OnCellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            var field = e.Column.FieldName;
            // Every cell edit is saved at once. A changed Y axis can leave a side without signals,
            // so its fitted flag is reset. Only the row's current chart is read again.
            SaveSignals();
            var row = e.Row as SignalRow;
            if (row == null)
            {
                return;
            }
            if (field == "YAxis")
            {
                ForgetEmptyAxes();
            }
            ScheduleReload(row.Chart);
        }

        private void OnSignalRowChanged(object sender, CurrentItemChangedEventArgs e)
        {
            // Selecting a row makes its chart the target for the add button.
            if (e.NewItem is SignalRow row)
            {
                targetCombo.EditValue = row.Chart;
            }
        }

        // A chart's placeholder row is not a signal and cannot be edited.
        private void OnShowingEditor(object sender, ShowingEditorEventArgs e)
        {
            if (e.Row is SignalRow row && row.IsPlaceholder)
            {
                e.Cancel = true;
            }
        }

        private void OnAddSignal(object sender, RoutedEventArgs e)
        {
            // An unreadable or out-of-range target falls back to chart 1.
            if (!int.TryParse(Convert.ToString(targetCombo.EditValue, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out int chart)
                || chart < 1 || chart > _charts.Count)
            {
                chart = 1;
            }
            AddSignal(chart);
        }

        // A new signal takes the first channel not yet on the chart and the
        // next palette color.
        private void AddSignal(int chart)
        {
            var range = _range;
            if (range == null || range.Channels.Count == 0 || chart < 1 || chart > _charts.Count)
            {
                return;
            }
            signalView.PostEditor();
            targetCombo.EditValue = chart;
            // Signal names are compared without case. When every channel is already on the chart,
            // the first channel is used again.
            var used = new HashSet<string>(_rows.Where(r => r.Chart == chart).Select(r => r.Signal), StringComparer.OrdinalIgnoreCase);
            var channel = range.Channels.FirstOrDefault(c => !used.Contains(c.Key)) ?? range.Channels[0];
            var color = Palette[_rows.Count % Palette.Length];
            // Number int.MaxValue sorts the new row last within its chart until Renumber gives it
            // a real number.
            var row = new SignalRow { Signal = channel.Key, Color = color, Chart = chart, Number = int.MaxValue };
            _rows.Add(row);
            Renumber();
            signalGrid.CurrentItem = row;
            SaveSignals();
            ScheduleReload(chart);
        }

        private void OnDeleteSignalRow(object sender, RoutedEventArgs e)
        {
            DeleteSignal(((FrameworkElement)sender).Tag as SignalRow);
        }

        private SignalRow _menuRow;
        private int _menuChart;

        /// <summary>
        /// Remembers the row or group under the pointer in _menuRow and _menuChart for the menu
        /// item handlers. A group row gives its chart from the grouped value. When neither applies,
        /// _menuChart stays 0, which disables adding.
        /// </summary>
        private void OnShowGridMenu(object sender, GridMenuEventArgs e)
        {
            _menuRow = null;
            _menuChart = 0;
            if (e.MenuInfo is GridCellMenuInfo cell && cell.Row != null)
            {
                _menuRow = cell.Row.Row as SignalRow;
            }
            if (_menuRow != null)
            {
                _menuChart = _menuRow.Chart;
            }
            else if (e.MenuInfo is GridGroupRowMenuInfo group && group.Row != null
                && int.TryParse(Convert.ToString(signalGrid.GetGroupRowValue(group.Row.RowHandle.Value), CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out int chart))
            {
                _menuChart = chart;
            }
            bool chartHasRows = _rows.Any(r => r.Chart == _menuChart);
            rowAddItem.IsEnabled = groupAddItem.IsEnabled = _canAdd && _menuChart >= 1;
            rowDeleteItem.IsEnabled = _menuRow != null && !_menuRow.IsPlaceholder;
            rowDeleteChartItem.IsEnabled = groupDeleteChartItem.IsEnabled = chartHasRows;
        }

        private void OnAddSignalMenu(object sender, ItemClickEventArgs e)
        {
            AddSignal(_menuChart);
        }

        private void OnDeleteSignalMenu(object sender, ItemClickEventArgs e)
        {
            DeleteSignal(_menuRow);
        }

        private void OnDeleteChartSignalsMenu(object sender, ItemClickEventArgs e)
        {
            DeleteSignals(_rows.Where(r => r.Chart == _menuChart).ToList());
        }

        private void OnDeleteAllSignals(object sender, RoutedEventArgs e)
        {
            // The confirmation counts hidden signals as well as grid rows.
            int total = _rows.Count + _hidden.Count;
            if (total == 0)
            {
                return;
            }
            if (DXMessageBox.Show(Window.GetWindow(this),
                    Loc.Format("Msg_DeleteAllSignals", total), Loc.Str("App_Title"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // The hidden signals outlive the grid rows: they would otherwise
            // come back next time the layout grows over their chart.
            _hidden.Clear();
            // With rows left, DeleteSignals saves, and the collection change syncs the grid.
            // Without rows nothing changes _rows, so both steps are done here.
            if (_rows.Count > 0)
            {
                DeleteSignals(_rows.ToList());
                return;
            }
            SaveSignals();
            SyncGridRows();
        }

        // A pending edit is dropped first so the grid holds no removed row.
        private void DeleteSignals(IList<SignalRow> rows)
        {
            if (rows.Count == 0)
            {
                return;
            }
            signalView.CancelRowEdit();
            // The affected charts are taken before removal so they can be read again afterwards.
            var charts = rows.Select(r => r.Chart).Distinct().ToList();
            foreach (var row in rows)
            {
                _rows.Remove(row);
            }
            Renumber();
            SaveSignals();
            ScheduleReload(charts);
        }

        private void DeleteSignal(SignalRow row)
        {
            if (row == null || !_rows.Contains(row))
            {
                return;
            }
            DeleteSignals(new[] { row });
        }

        /// <summary>
        /// Rows are sorted by chart, then by Number (0 falls back to the collection index), then by
        /// index; numbers are then set to 1..n. Example: a chart 2 row numbered 1 and chart 1 rows
        /// numbered 5 and int.MaxValue become 3, 1 and 2.
        /// </summary>
        private void Renumber()
        {
            var ordered = _rows
                .Select((r, i) => new { Row = r, Index = i })
                .OrderBy(x => x.Row.Chart).ThenBy(x => x.Row.Number == 0 ? x.Index : x.Row.Number).ThenBy(x => x.Index)
                .Select(x => x.Row)
                .ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                ordered[i].Number = i + 1;
            }
        }

        private void SaveSignals()
        {
            // Visible rows in number order, followed by the hidden settings in their stored order.
            Channel.Signals = _rows
                .OrderBy(r => r.Number)
                .Select(r => r.ToSetting())
                .Concat(_hidden)
                .ToList();
            RaiseChanged();
        }

        private void RaiseChanged()
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void ApplyTheme(bool dark)
        {
            _charts.ApplyTheme(dark);
        }

        /// <summary>
        /// With data, a reload follows and sets a new status. Without data, the last status is
        /// applied again and StateChanged is raised.
        /// </summary>
        public void RefreshTexts()
        {
            records.RefreshTexts();
            ApplyChartTitles();
            signalGrid.RefreshData();
            if (_range != null && _range.FileCount > 0)
            {
                ScheduleReloadAll();
            }
            else
            {
                SetState(_readState);
            }
        }

        /// <summary>
        /// Runs once. Timers and reads are stopped before the range is released, and a range still
        /// being exported is disposed only when that export ends. Events are cleared so owners
        /// receive no more notifications.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _reloadTimer.Stop();
            _cursorTimer.Stop();
            records.Stop();
            CancelRead();
            if (_cursorCancel != null)
            {
                _cursorCancel.Cancel();
            }
            _charts.Dispose();
            if (_range != null)
            {
                ReleaseRange(_range);
            }
            if (_csvWindow != null)
            {
                _csvWindow.CloseWhenIdle();
            }
            _range = null;
            signalGrid.ItemsSource = null;
            signalSettings.ItemsSource = null;
            Changed = null;
            StateChanged = null;
        }

        /// <summary>
        /// One read pass: the charts it covers and the token source that cancels it.
        /// </summary>
        private sealed class ReadJob
        {
            public int[] Charts;
            public readonly CancellationTokenSource Cancel = new CancellationTokenSource();
        }
    }
}
