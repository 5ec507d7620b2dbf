/*
 * Opens the checked recorded files as one LogRange on a pool thread, keeps a time window on the
 * scrollbar, and reads only the channels that visible rows use, thinned so that about MaxPoints
 * samples per signal come back at most. Scroll moves and row edits restart a short timer, and each
 * reload cancels the read before it and draws only if its range is still the current one. Rows are
 * written to Channel.XyPairs on every add, edit and delete, and the shown window to XyWindowStart
 * and XyWindowEnd after each successful draw. Axis fitting is tracked per side, so a side is
 * fitted when it first gets data and again whenever a fit is asked for.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CalviNex.Core.Reading;
using Chart.SciChartBackend;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using UI.ViewKit;

namespace CalviNex.Viewer.Views;

// X-Y view: each row is one X-Y plot built from two recorded signals, drawn against the left or the
// right axis.
public partial class XyAnalysisView : UserControl, IAnalysisTab, IDisposable
{
    /// <summary>
    /// Cap on samples read per signal: ReloadAsync picks a stride so that the window's sample count
    /// divided by the stride stays at or below this.
    /// </summary>
    internal const int MaxPoints = 1000000;
    /// <summary>
    /// A burst of scroll or edit events within this delay keeps restarting the timer, so only the
    /// last one starts a read.
    /// </summary>
    private static readonly TimeSpan ReloadDelay = TimeSpan.FromMilliseconds(120);

    private readonly ObservableCollection<XyPairRow> _rows = new ObservableCollection<XyPairRow>();
    private readonly SciChartXyChart _chart;
    private readonly SciChartXyHover _hover;
    private readonly SciChartTimeScrollbar _scroll;
    private readonly DispatcherTimer _reloadTimer;
    private readonly List<SciChartXyPath> _paths = new List<SciChartXyPath>();
    private readonly List<Drawn> _drawn = new List<Drawn>();
    /// <summary>
    /// Open files, or null when none are checked; swapped only through ReplaceRange, which disposes
    /// the old one.
    /// </summary>
    private LogRange _range;
    /// <summary>
    /// Token of the read in flight; cancelled and cleared whenever a newer read or open begins.
    /// </summary>
    private CancellationTokenSource _readCancel;
    private bool _freshView = true; // first open: take the whole log and let the chart fit it
    /// <summary>
    /// Shown window in seconds from the start of _range.
    /// </summary>
    private double _start;
    private double _end;
    private bool _disposed;
    private bool _opened;
    /// <summary>
    /// Set by a fit request or a fresh open and consumed by the next FitAfterRead.
    /// </summary>
    private bool _fitPending;
    /// <summary>
    /// Whether each Y axis has been fitted since it last gained rows; ForgetEmptyAxes clears them.
    /// </summary>
    private bool _fittedLeft;
    private bool _fittedRight;
    /// <summary>
    /// State text without the channel name prefix, kept so RefreshTexts can rebuild StatusText.
    /// </summary>
    private string _readState = "";
    /// <summary>
    /// Row under the grid's context menu, set in OnShowGridMenu for OnDeleteMenu.
    /// </summary>
    private XyPairRow _menuRow;
    private Point _splitStart;
    private double _splitStartHeight;

    internal XyAnalysisView(AnalysisChannel channel, string dataFolder)
    {
        InitializeComponent();
        Channel = channel;

        _chart = SciChartCharts.CreateXyChart();
        _chart.SetAxisTitles("X", "Y");
        _chart.ShowLegend(false);
        _chart.FitOnDoubleClick = true;
        _chart.FitRequested += delegate { FitAll(); };
        chartHost.Children.Add(_chart.Element);
        _hover = _chart.AddHover();
        _hover.XDecimals = 4;
        _hover.YDecimals = 4;
        _hover.IsEnabled = false;
        // The chart menu is enabled only while at least one row is drawn.
        ChartMenu.Attach(_chart.Element, delegate { return _drawn.Count > 0; }, FitAll);
        _scroll = SciChartCharts.CreateTimeScrollbar();
        _scroll.IsEnabled = false;
        _scroll.Changed += OnScrollChanged;
        rangeHost.Content = _scroll.Element;
        ApplyTheme(ThemeService.IsDark);

        _reloadTimer = new DispatcherTimer { Interval = ReloadDelay };
        // One-shot: the timer stops itself before reloading, so it fires once per burst.
        _reloadTimer.Tick += delegate { _reloadTimer.Stop(); ReloadAsync(); };

        lineSettings.ItemsSource = Enumerable.Range(1, 5).ToList();
        axisSettings.ItemsSource = new[] { SignalRow.AxisLeft, SignalRow.AxisRight };

        foreach (var saved in channel.XyPairs)
            _rows.Add(XyPairRow.From(saved));
        Renumber();
        pairGrid.ItemsSource = _rows;
        // When a removal leaves an axis with no rows, its fitted flag resets so the next row
        // placed there fits it again.
        _rows.CollectionChanged += delegate
        {
            deleteAllButton.IsEnabled = _rows.Count > 0;
            ForgetEmptyAxes();
        };
        deleteAllButton.IsEnabled = _rows.Count > 0;
        pairView.ShowGridMenu += OnShowGridMenu;
        records.CsvVisible = false;
        records.Changed += delegate { RaiseChanged(); };
        records.StateMessage += SetState;
        // OpenFilesAsync is the callback that receives the checked files each time the selection
        // changes.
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

    public void ApplyTheme(bool dark)
    {
        var theme = AnalysisCharts.ThemeOf(dark);
        _chart.ApplyTheme(theme);
        _scroll.ApplyTheme(theme);
        _chart.Redraw();
    }

    /// <summary>
    /// With files open, a reload rebuilds the ready status; otherwise the last state is re-prefixed
    /// with the channel name.
    /// </summary>
    public void RefreshTexts()
    {
        records.RefreshTexts();
        if (_range != null && _range.FileCount > 0)
            ScheduleReload();
        else
            SetState(_readState);
    }

    private async Task OpenFilesAsync(IList<RecordedFile> files, bool fresh)
    {
        if (fresh)
            _freshView = true;
        // Cancelled before opening so a read on the old range cannot draw after the new one
        // arrives.
        CancelRead();
        if (files.Count == 0)
        {
            ReplaceRange(null);
            ClearView(Loc.Str("State_NoRecordChecked"));
            return;
        }
        SetState(Loc.Str("State_Loading"));
        LogRange opened;
        try
        {
            opened = await Task.Run(() => LogRange.Open(files));
        }
        catch (Exception ex)
        {
            SetState(ex.Message);
            return;
        }
        // If the view closed while opening, nobody owns the new range, so it is disposed here.
        if (_disposed)
        {
            opened.Dispose();
            return;
        }
        DateTime? restoreStart = null;
        DateTime? restoreEnd = null;
        // On the first open this is true even for a fresh view, so a window saved with the channel
        // is restored, while fit stays true because it is taken from _freshView.
        if (!_freshView || !_opened)
        {
            // Keep the window currently shown, or else the one saved with the channel.
            if (_opened && _range != null && _range.FileCount > 0)
            {
                restoreStart = _range.TimeAt(_start).ToLocalTime();
                restoreEnd = _range.TimeAt(_end).ToLocalTime();
            }
            else if (Channel.XyWindowStart.HasValue && Channel.XyWindowEnd.HasValue)
            {
                restoreStart = Channel.XyWindowStart.Value;
                restoreEnd = Channel.XyWindowEnd.Value;
            }
        }
        var fit = _freshView;
        _freshView = false;
        _opened = true;
        ReplaceRange(opened);

        // Async channels are left out of the X and Y choices; ChannelIndex skips them too.
        var numeric = opened.Channels.Where(c => !c.IsAsync).ToList();
        xSettings.ItemsSource = numeric;
        ySettings.ItemsSource = numeric;
        if (opened.FileCount == 0)
        {
            // A range with no usable files shows its first problem, if any.
            ClearView(opened.Problems.Count > 0 ? opened.Problems[0] : "");
            return;
        }
        addButton.IsEnabled = numeric.Count > 0;
        var duration = opened.DurationSeconds;
        var start = 0.0;
        var end = duration;
        if (restoreStart.HasValue && restoreEnd.HasValue)
        {
            // The kept window is converted to seconds from the new range's start and clamped.
            // Example: kept 10:00:05 to 10:00:20, new range from 10:00:00 lasting 12 s gives 5 to
            // 12. A window wholly outside the range keeps the whole log.
            var windowStart = (restoreStart.Value.ToUniversalTime() - opened.StartUtc).TotalSeconds;
            var windowEnd = (restoreEnd.Value.ToUniversalTime() - opened.StartUtc).TotalSeconds;
            if (windowEnd > 0 && windowStart < duration && windowEnd > windowStart)
            {
                start = Math.Max(0, windowStart);
                end = Math.Min(duration, windowEnd);
            }
        }
        _start = start;
        _end = end;
        _scroll.SetClockOrigin(opened.StartUtc.ToLocalTime(), 3);
        _scroll.SetBounds(0, duration);
        _scroll.Set(start, end);
        _scroll.IsEnabled = true;
        if (fit)
            _fitPending = true;
        await ReloadAsync();
    }

    /// <summary>
    /// The old range is disposed on a pool thread; a read still using it may hit
    /// ObjectDisposedException, which ReloadAsync turns into no result.
    /// </summary>
    private void ReplaceRange(LogRange range)
    {
        var old = _range;
        _range = range;
        if (old != null)
            Task.Run(() => old.Dispose());
    }
    private void ClearView(string state)
    {
        addButton.IsEnabled = false;
        _scroll.IsEnabled = false;
        Draw(null, null, null);
        SetState(state);
        // The next open is then treated as fresh and fits the whole log.
        _freshView = true;
    }

    private void OnScrollChanged(object sender, EventArgs e)
    {
        if (_range == null)
            return;
        _start = _scroll.Start;
        _end = _scroll.End;
        ScheduleReload();
    }

    private void ScheduleReload()
    {
        _reloadTimer.Stop();
        _reloadTimer.Start();
    }

    private void CancelRead()
    {
        if (_readCancel != null)
            _readCancel.Cancel();
        _readCancel = null;
    }

    // Samples are read on a pool thread; the chart is drawn here.
    private async Task ReloadAsync()
    {
        // Captured so the check after the await can tell whether the range was replaced meanwhile.
        var range = _range;
        if (range == null || _disposed || range.FileCount == 0)
            return;
        CancelRead();
        var cancel = new CancellationTokenSource();
        _readCancel = cancel;
        // Distinct channel indices in order of first use; Draw finds each row's signals by their
        // position here, relying on window.Values following the same order.
        var wantedList = new List<int>();
        foreach (var row in _rows.Where(r => r.Visible))
        {
            var x = ChannelIndex(range, row.XSignal);
            var y = ChannelIndex(range, row.YSignal);
            // Rows whose signal is not in the current files are not read.
            if (x < 0 || y < 0)
                continue;
            if (!wantedList.Contains(x)) wantedList.Add(x);
            if (!wantedList.Contains(y)) wantedList.Add(y);
        }
        var start = _start;
        var end = _end;
        // Samples in the window at the base period. Example: 600 s at 0.0001 s gives 6,000,001,
        // divided by 1,000,000 and rounded up gives stride 7. A period of zero or less means
        // stride 1.
        var shown = range.BasePeriodSeconds > 0 ? (end - start) / range.BasePeriodSeconds + 1 : 1;
        var stride = Math.Max(1, (int)Math.Ceiling(shown / MaxPoints));
        var wanted = wantedList.ToArray();
        SetState(Loc.Str("State_Reading"));
        var clock = Stopwatch.StartNew();
        RangeWindow window;
        try
        {
            // Cancellation or a disposed range yields null; IO and access errors pass through the
            // await and are shown as state.
            window = await Task.Run(() =>
            {
                try
                {
                    return range.ReadSamples(start, end, wanted, stride, cancel.Token);
                }
                catch (OperationCanceledException)
                {
                    return null;
                }
                catch (ObjectDisposedException)
                {
                    return null;
                }
            });
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            SetState(ex.Message);
            return;
        }
        // Any of these means the view closed or a newer read or open took over, so this result is
        // dropped.
        if (window == null || _disposed || cancel.IsCancellationRequested || !ReferenceEquals(range, _range))
            return;
        Draw(window, wanted, range);
        FitAfterRead();
        // The window is saved only after a draw, so the channel keeps the last window actually
        // shown.
        Channel.XyWindowStart = range.TimeAt(start).ToLocalTime();
        Channel.XyWindowEnd = range.TimeAt(end).ToLocalTime();
        RaiseChanged();
        var status = Loc.Format("State_Ready", range.FileCount, range.DurationSeconds, clock.ElapsedMilliseconds);
        if (stride > 1)
            status += Loc.Format("State_XyThinned", stride);
        SetState(status);
    }

    // Each visible row plots its Y signal against its X signal, one point per grid sample.
    private void Draw(RangeWindow window, int[] channels, LogRange range)
    {
        _drawn.Clear();
        for (var i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            if (i == _paths.Count)
                _paths.Add(_chart.AddPath(new ChartLineStyle(row.Color, row.LineSize, false)));
            var path = _paths[i];
            path.SetStyle(new ChartLineStyle(row.Color, row.LineSize, false));
            path.UseRightAxis = row.IsRight;
            path.IsVisible = row.Visible;
            var xOrdinal = window != null ? Array.IndexOf(channels, ChannelIndex(range, row.XSignal)) : -1;
            var yOrdinal = window != null ? Array.IndexOf(channels, ChannelIndex(range, row.YSignal)) : -1;
            if (!row.Visible || xOrdinal < 0 || yOrdinal < 0)
            {
                path.SetPoints(null, null, 0);
                continue;
            }
            var xs = window.Values[xOrdinal];
            var ys = window.Values[yOrdinal];
            path.Label = SignalName(range, row.YSignal) + " vs " + SignalName(range, row.XSignal);
            var gridStart = window.GridStart;
            var step = window.GridStep;
            // Maps a point index back to clock time as gridStart plus index times step seconds;
            // the two values are copied into locals so the label keeps this read's grid.
            path.PointLabel = index => range.TimeAt(gridStart + index * step).ToLocalTime()
                .ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
            path.SetPoints(xs, ys, window.Count);
            // Only plotted rows are recorded, so fitting sees exactly what is on the chart.
            _drawn.Add(new Drawn { Xs = xs, Ys = ys, Count = window.Count, Right = row.IsRight });
        }
        for (var i = _rows.Count; i < _paths.Count; i++)
            _paths[i].SetPoints(null, null, 0);
        _chart.ClearUnusedRightAxis();
        _chart.Redraw();
    }

    /// <summary>
    /// Case-insensitive key match over non-async channels; returns -1 for a null range, an empty
    /// key or no match.
    /// </summary>
    private static int ChannelIndex(LogRange range, string key)
    {
        if (range == null || string.IsNullOrEmpty(key))
            return -1;
        var channel = range.Channels.FirstOrDefault(c => !c.IsAsync
            && string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase));
        return channel == null ? -1 : channel.Index;
    }

    /// <summary>
    /// Unlike ChannelIndex this also matches async channels, and falls back to the key itself.
    /// </summary>
    private static string SignalName(LogRange range, string key)
    {
        var channel = range.Channels.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase));
        return channel == null ? key : channel.DisplayName;
    }

    private void FitAll()
    {
        _fitPending = true;
        FitAfterRead();
    }

    // Each axis is fitted to its own rows once it first has some, and again whenever a fit is requested.
    private void FitAfterRead()
    {
        var hasLeft = _drawn.Any(d => !d.Right);
        var hasRight = _drawn.Any(d => d.Right);
        var fitLeft = _fitPending || (hasLeft && !_fittedLeft);
        var fitRight = _fitPending || (hasRight && !_fittedRight);
        _fitPending = false;
        if (!fitLeft && !fitRight)
            return;
        Limits(_drawn, d => d.Xs, out var xMin, out var xMax);
        Limits(_drawn.Where(d => !d.Right), d => d.Ys, out var yMin, out var yMax);
        Limits(_drawn.Where(d => d.Right), d => d.Ys, out var yRightMin, out var yRightMax);
        if (fitLeft)
        {
            Pad(xMin, xMax, out var chartXMin, out var chartXMax);
            Pad(yMin, yMax, out var chartYMin, out var chartYMax);
            _chart.SetLimits(chartXMin, chartXMax, chartYMin, chartYMax);
            // Marked only when left rows exist, so a fit run with none does not stop a later
            // first-data fit.
            if (hasLeft)
                _fittedLeft = true;
        }
        if (fitRight && hasRight)
        {
            Pad(yRightMin, yRightMax, out var chartYRightMin, out var chartYRightMax);
            _chart.SetRightAxisLimits(chartYRightMin, chartYRightMax);
            _fittedRight = true;
        }
    }

    /// <summary>
    /// Checks rows, not drawn data, so a hidden row still counts as keeping its axis.
    /// </summary>
    private void ForgetEmptyAxes()
    {
        if (!_rows.Any(r => !r.IsRight))
            _fittedLeft = false;
        if (!_rows.Any(r => r.IsRight))
            _fittedRight = false;
    }

    /// <summary>
    /// Only the first Count values are scanned and NaN is skipped; if nothing was found, min stays
    /// above max and both become NaN.
    /// </summary>
    private static void Limits(IEnumerable<Drawn> drawn, Func<Drawn, double[]> values, out double min, out double max)
    {
        min = double.PositiveInfinity;
        max = double.NegativeInfinity;
        foreach (var one in drawn)
        {
            var array = values(one);
            for (var i = 0; i < one.Count; i++)
            {
                var v = array[i];
                if (double.IsNaN(v))
                    continue;
                if (v < min)
                    min = v;
                if (v > max)
                    max = v;
            }
        }
        if (min > max)
            min = max = double.NaN;
    }

    /// <summary>
    /// Adds 5% of the span on each side: 2 to 12 gives 1.5 to 12.5. A flat 50 uses a span of 5,
    /// giving 49.75 to 50.25; a flat 0 uses 0.1. NaN limits give -1 to 1.
    /// </summary>
    private static void Pad(double min, double max, out double low, out double high)
    {
        if (double.IsNaN(min) || double.IsNaN(max))
        {
            low = -1;
            high = 1;
            return;
        }
        var range = max - min;
        if (range <= 0)
            range = Math.Max(Math.Abs(max), 1) * 0.1;
        low = min - range * 0.05;
        high = max + range * 0.05;
    }

    private void OnFit(object sender, RoutedEventArgs e)
    {
        FitAll();
    }

    private void OnHoverToggle(object sender, RoutedEventArgs e)
    {
        _hover.IsEnabled = hoverButton.IsChecked == true;
    }

    // The lower row is resized by dragging the divider above it.
    private void OnSplitStart(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        _splitStart = Mouse.GetPosition(splitHost);
        _splitStartHeight = signalRow.ActualHeight;
    }

    private void OnSplitDrag(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        // Dragging up gives a negative delta and grows the lower row; the upper row keeps its
        // minimum height plus 8 pixels.
        var delta = Mouse.GetPosition(splitHost).Y - _splitStart.Y;
        var maxHeight = Math.Max(signalRow.MinHeight, splitHost.ActualHeight - 8 - splitHost.RowDefinitions[0].MinHeight);
        signalRow.Height = new GridLength(Math.Max(signalRow.MinHeight,
            Math.Min(maxHeight, _splitStartHeight - delta)));
    }

    private void OnCellValueChanged(object sender, CellValueChangedEventArgs e)
    {
        // Moving a row to the other axis is a property edit that CollectionChanged does not see,
        // so empty axes are checked here.
        if (e.Column.FieldName == "YAxis")
            ForgetEmptyAxes();
        Save();
        ScheduleReload();
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        AddPair();
    }

    private void OnAddMenu(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
    {
        AddPair();
    }

    private void AddPair()
    {
        var signals = xSettings.ItemsSource as IList<RangeChannel>;
        if (signals == null || signals.Count == 0)
            return;
        // Commits any open cell edit before the new row is added.
        pairView.PostEditor();
        // X takes the first signal and Y the second, or the same one when only one exists; colours
        // cycle through the palette by row count.
        var row = new XyPairRow
        {
            XSignal = signals[0].Key,
            YSignal = signals[Math.Min(1, signals.Count - 1)].Key,
            Color = AnalysisView.Palette[_rows.Count % AnalysisView.Palette.Length]
        };
        _rows.Add(row);
        Renumber();
        pairGrid.CurrentItem = row;
        Save();
        ScheduleReload();
    }

    private void OnDeleteRow(object sender, RoutedEventArgs e)
    {
        // Each row's delete button carries its row in Tag.
        Delete(((FrameworkElement)sender).Tag as XyPairRow);
    }

    private void OnDeleteMenu(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
    {
        Delete(_menuRow);
    }

    private void OnShowGridMenu(object sender, GridMenuEventArgs e)
    {
        var cellMenu = e.MenuInfo as GridCellMenuInfo;
        _menuRow = cellMenu?.Row?.Row as XyPairRow;
        rowDeleteItem.IsEnabled = _menuRow != null;
    }

    private void OnDeleteAll(object sender, RoutedEventArgs e)
    {
        if (_rows.Count == 0)
            return;
        if (DXMessageBox.Show(Window.GetWindow(this), Loc.Format("Msg_DeleteAllSignals", _rows.Count),
                Loc.Str("App_Title"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // The open edit is dropped before rows are removed from under the grid.
        pairView.CancelRowEdit();
        _rows.Clear();
        Save();
        ScheduleReload();
    }

    private void Delete(XyPairRow row)
    {
        if (row == null || !_rows.Contains(row))
            return;
        pairView.CancelRowEdit();
        _rows.Remove(row);
        Renumber();
        Save();
        ScheduleReload();
    }

    private void Renumber()
    {
        for (var i = 0; i < _rows.Count; i++)
            _rows[i].Number = i + 1;
    }

    private void Save()
    {
        Channel.XyPairs = _rows.Select(r => r.ToSetting()).ToList();
        RaiseChanged();
    }
    private void SetState(string text)
    {
        _readState = text ?? "";
        // StatusText is the channel name, followed by the state when there is one.
        StatusText = Channel.Name + (_readState.Length > 0 ? " - " + _readState : "");
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseChanged()
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // Drawn positions of a visible row. Limits are taken from these values, not from the chart.
    private sealed class Drawn
    {
        public double[] Xs;
        public double[] Ys;
        public int Count;
        public bool Right;
    }

    public void Dispose()
    {
        // Stops the timer and the record list first so no new open or read starts, then cancels
        // the current read and releases the chart, scrollbar and range.
        if (_disposed)
            return;
        _disposed = true;
        _reloadTimer.Stop();
        records.Stop();
        CancelRead();
        _scroll.Changed -= OnScrollChanged;
        rangeHost.Content = null;
        chartHost.Children.Clear();
        _chart.Dispose();
        _scroll.Dispose();
        ReplaceRange(null);
        pairGrid.ItemsSource = null;
        xSettings.ItemsSource = null;
        ySettings.ItemsSource = null;
        Changed = null;
        StateChanged = null;
    }
}
