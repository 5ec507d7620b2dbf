/*
 * Shows recorded log data in an upper time chart carrying one or two draggable spans, and draws a
 * magnitude spectrum of every visible signal inside each span in its own lower chart. The records
 * control calls OpenFilesAsync with the checked files. That method opens a LogRange on the thread
 * pool, restores the previous view and saved span times, then runs ReadSourceAsync to draw the
 * upper chart and ComputeAsync to read each span's samples and run Spectrum.Compute per signal
 * row. Two DispatcherTimers delay rereads and recomputes until changes pause. Each asynchronous
 * read captures _range and its own cancellation source, and drops its result if cancelled,
 * disposed or superseded by a new range. Signal rows, span times and FFT settings are written back
 * to Channel, followed by the Changed event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Chart.SciChartBackend;
using CalviNex.Core.Analysis;
using CalviNex.Core.Reading;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Dialogs;
using DevExpress.Xpf.Editors;
using UI.ViewKit;
using Media = System.Windows.Media;

namespace CalviNex.Viewer.Views;

public partial class FftAnalysisView : UserControl, IAnalysisTab, IDisposable
{
    /// <summary>
    /// Largest span in samples, 1,048,576. It becomes a span's MaxWidth of (MaxSamples - 1) *
    /// basePeriod, so with a 0.001 s base period a span can cover about 1048.575 s.
    /// </summary>
    internal const int MaxSamples = 1 << 20;
    /// <summary>
    /// Smallest span in samples; with a 0.001 s base period a span cannot be narrower than 0.016 s.
    /// </summary>
    private const int MinSamples = 16;
    /// <summary>
    /// Debounce delay for both timers: each schedule call restarts its timer, so the work runs 120
    /// ms after the last change of a burst.
    /// </summary>
    private static readonly TimeSpan ReloadDelay = TimeSpan.FromMilliseconds(120);
    /// <summary>
    /// Indexed by span number; colours both the span on the upper chart and its spectrum title.
    /// </summary>
    private static readonly Media.Color[] SpanColors =
    [
        Media.Color.FromRgb(0xFB, 0x8C, 0x00),
        Media.Color.FromRgb(0x43, 0xA0, 0x47)
    ];

    /// <summary>
    /// One row per charted signal, bound to the grid; row order defines the 1-based Number shown by
    /// Renumber.
    /// </summary>
    private readonly ObservableCollection<SignalRow> _rows = new();
    private readonly SciChartTimeChart _source;
    /// <summary>
    /// Pool of series on the upper chart, reused in Drawable order; surplus entries are emptied,
    /// never removed.
    /// </summary>
    private readonly List<SciChartSignalChannel> _sourceChannels = new();
    private readonly SciChartHover _sourceHover;
    /// <summary>
    /// The arrays sized 2 are parallel: index i is span i, its spectrum chart, hover, series pool,
    /// last results, cancellation source and gap flag.
    /// </summary>
    private readonly SciChartSpan[] _spans = new SciChartSpan[2];
    private readonly SciChartTimeChart[] _spectra = new SciChartTimeChart[2];
    private readonly SciChartHover[] _spectrumHovers = new SciChartHover[2];
    private readonly List<SciChartSignalChannel>[] _spectrumChannels = [new(), new()];
    /// <summary>
    /// Per span, the last spectrum of each row. It is replaced as a whole after each compute and
    /// read by ChannelLimits to fit Y to the visible frequency band.
    /// </summary>
    private readonly Dictionary<SignalRow, SpectrumResult>[] _lastResults =
        [new(), new()];
    /// <summary>
    /// Spans changed since the last span-timer tick; a set, so repeated drags of one span queue a
    /// single compute.
    /// </summary>
    private readonly HashSet<int> _dirtySpans = new();
    private readonly CancellationTokenSource?[] _spanCancel = new CancellationTokenSource?[2];
    /// <summary>
    /// True when a span's last compute left some row without a result; any true flag among shown
    /// spans appends a gap note to the state text.
    /// </summary>
    private readonly bool[] _spanGap = new bool[2];
    private readonly TextBlock[] _titles;
    private readonly DispatcherTimer _sourceTimer, _spanTimer;
    /// <summary>
    /// Currently open range; null, or a FileCount of 0, means there is nothing to draw.
    /// </summary>
    private LogRange? _range;
    private CancellationTokenSource? _sourceCancel;
    /// <summary>
    /// Visible X window of the upper chart in seconds from the range start; it is the read window
    /// and the reference for echo detection in OnSourceView.
    /// </summary>
    private double _sourceStart, _sourceEnd = 1;
    /// <summary>
    /// When set, the next open shows the full duration and auto-fits Y instead of keeping the
    /// previous wall-clock window.
    /// </summary>
    private bool _freshView = true, _disposed;
    /// <summary>
    /// The pending flag forces a Y fit on the next source read; the fitted flags record that an
    /// axis was already fitted, so later reads keep the user's Y zoom.
    /// </summary>
    private bool _sourceFitPending, _sourceFittedLeft, _sourceFittedRight;
    /// <summary>
    /// _linking blocks OnSpectrumView while this code sets spectrum limits; _loadingSettings blocks
    /// the editor handlers while the constructor fills the editors.
    /// </summary>
    private bool _linking, _loadingSettings;
    /// <summary>
    /// Last state text without the channel-name prefix, kept so RefreshTexts can show it again.
    /// </summary>
    private string _readState = "";
    /// <summary>
    /// Row under the grid's context menu, captured when the menu opens so the delete item acts on
    /// it.
    /// </summary>
    private SignalRow? _menuRow;
    private Point _splitStart;
    private double _splitStartHeight;

    /// <summary>
    /// Channel name, followed by " - " and the state when a state text exists.
    /// </summary>
    public string StatusText { get; private set; } = "";

    /// <summary>
    /// Builds all charts and timers first, then fills the editors with _loadingSettings set so
    /// their change handlers neither save nor recompute, then loads the rows, and starts the
    /// records control last because it drives OpenFilesAsync.
    /// </summary>
    internal FftAnalysisView(AnalysisChannel channel, string dataFolder)
    {
        InitializeComponent();
        Channel = channel;
        _titles = [spectrum1Title, spectrum2Title];
        _source = SciChartCharts.CreateTimeChart();
        _source.ShowLegend(false);
        _source.FitOnDoubleClick = true;
        _source.FitRequested += (_, _) => FitSource();
        _source.ViewChanged += OnSourceView;
        sourceHost.Children.Add(_source.Element);
        _sourceHover = _source.AddHover();
        _sourceHover.IsEnabled = false;
        // The menu predicate is true only while files are loaded; FitSource is its fit action.
        ChartMenu.Attach(_source.Element, () => _range is { FileCount: > 0 }, FitSource);
        for (int i = 0; i < 2; i++)
        {
            // Copy of the loop variable: a for-loop variable is shared by every lambda created in
            // the loop, so capturing i would give 2 to all handlers.
            int span = i;
            _spans[i] = _source.AddSpan(SpanColors[i]);
            // Dragging only marks the span for the debounced recompute; a committed change saves
            // the span times and recomputes that span at once.
            _spans[i].Changed += (_, _) => ScheduleSpan(span);
            _spans[i].Committed += (_, _) => { SaveSpans(); ComputeAsync([span]); };
            _titles[i].Foreground = new Media.SolidColorBrush(SpanColors[i]);
            var spectrum = SciChartCharts.CreateTimeChart();
            spectrum.SetAxisTitles("Frequency (Hz)", "Magnitude");
            spectrum.ShowLegend(false);
            spectrum.FitOnDoubleClick = true;
            spectrum.FitRequested += (_, _) => FitSpectrum(span);
            spectrum.ViewChanged += (_, _) => OnSpectrumView(span);
            (i == 0 ? spectrum1Host : spectrum2Host).Children.Add(spectrum.Element);
            _spectra[i] = spectrum;
            _spectrumHovers[i] = spectrum.AddHover();
            _spectrumHovers[i].IsEnabled = false;
            // Hover X on a spectrum is a frequency, shown with three decimals.
            _spectrumHovers[i].TimeDecimals = 3;
            ChartMenu.Attach(spectrum.Element, () => _spectrumChannels[span].Count > 0,
                () => FitSpectrum(span));
        }

        ApplyTheme(ThemeService.IsDark);
        _sourceTimer = new DispatcherTimer { Interval = ReloadDelay };
        // The tick stops its own timer, so each burst of view changes causes exactly one read.
        _sourceTimer.Tick += (_, _) => { _sourceTimer.Stop(); _ = ReadSourceAsync(); };
        _spanTimer = new DispatcherTimer { Interval = ReloadDelay };
        _spanTimer.Tick += (_, _) =>
        {
            _spanTimer.Stop();
            // Snapshot and clear before computing, so spans dirtied while this compute runs are
            // queued for the next tick rather than lost.
            var spans = _dirtySpans.ToArray();
            _dirtySpans.Clear();
            _ = ComputeAsync(spans);
        };

        _loadingSettings = true;
        spansCombo.ItemsSource = new[] { 1, 2 };
        // Clamps the stored count into 1..2.
        spansCombo.EditValue = Math.Max(1, Math.Min(2, channel.FftSpanCount));
        windowCombo.ItemsSource = Enum.GetValues(typeof(FftWindow));
        windowCombo.EditValue = channel.FftWindow;
        dcCheck.IsChecked = channel.FftRemoveDc;
        dbCheck.IsChecked = channel.FftDecibel;
        // An empty stored text becomes null so the editor shows empty; TextValue then falls back
        // to the full band.
        xMinText.EditValue = string.IsNullOrEmpty(channel.FftXMin) ? null : channel.FftXMin;
        xMaxText.EditValue = string.IsNullOrEmpty(channel.FftXMax) ? null : channel.FftXMax;
        _loadingSettings = false;
        ShowSpanCount();
        lineSettings.ItemsSource = Enumerable.Range(1, 5).ToList();
        axisSettings.ItemsSource = new[] { SignalRow.AxisLeft, SignalRow.AxisRight };
        preprocessSettings.ItemsSource = Enum.GetValues(typeof(Preprocess));
        foreach (var setting in channel.Signals) _rows.Add(SignalRow.From(setting));
        Renumber();
        signalGrid.ItemsSource = _rows;
        // Keeps delete-all enabled only with rows, and resets an axis's fitted flag once no row
        // uses that axis.
        _rows.CollectionChanged += (_, _) =>
        {
            deleteAllButton.IsEnabled = _rows.Count > 0;
            ForgetEmptyAxes();
        };
        deleteAllButton.IsEnabled = _rows.Count > 0;
        signalView.ShowGridMenu += OnShowGridMenu;

        // Records raise Changed for persistence and StateMessage for the status text; Start hands
        // over OpenFilesAsync as the callback for checked files.
        records.CsvVisible = false;
        records.Changed += (_, _) => RaiseChanged();
        records.StateMessage += SetState;
        records.Start(channel, dataFolder, OpenFilesAsync);
    }

    public AnalysisChannel Channel { get; }
    public event EventHandler? Changed;
    public event EventHandler? StateChanged;

    public void SetDataFolder(string? folder) => records.SetDataFolder(folder);

    public void ApplyTheme(bool dark)
    {
        var theme = AnalysisCharts.ThemeOf(dark);
        _source.ApplyTheme(theme);
        _source.Redraw();
        foreach (var spectrum in _spectra)
        {
            spectrum.ApplyTheme(theme);
            spectrum.Redraw();
        }
    }

    /// <summary>
    /// After a language switch, rereads and recomputes so titles and state are rebuilt from the new
    /// strings; without data it only reapplies the stored state.
    /// </summary>
    public void RefreshTexts()
    {
        records.RefreshTexts();
        if (_range is { FileCount: > 0 }) { ScheduleSource(); _ = ComputeAsync(SpansShown()); }
        else SetState(_readState);
    }

    /// <summary>
    /// Any value other than 2, including null, counts as one span.
    /// </summary>
    private int SpanCount => Convert.ToInt32(spansCombo.EditValue, CultureInfo.InvariantCulture) == 2 ? 2 : 1;
    private int[] SpansShown() => SpanCount == 2 ? new[] { 0, 1 } : new[] { 0 };

    /// <summary>
    /// Cancels reads of the old range first, since their results belong to it. An empty file list
    /// drops the range and clears the view; a fresh call also resets the view to the full duration.
    /// </summary>
    private async Task OpenFilesAsync(IList<RecordedFile> files, bool fresh)
    {
        if (fresh) _freshView = true;
        CancelReads();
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
            // Opening runs on the thread pool. On failure the message becomes the state and the
            // old range stays in place.
            opened = await Task.Run(() => LogRange.Open(files));
        }
        catch (Exception exception) { SetState(exception.Message); return; }
        // The view was disposed during the open, so nothing else will ever own and dispose the new
        // range.
        if (_disposed) { opened.Dispose(); return; }

        // The old window is kept as local wall-clock times so it survives a file set with another
        // start. For example, a view of 30–60 s on a range starting 10:00:00 is 10:00:30–10:01:00;
        // on a new range starting 10:00:20 it becomes 10–40 s.
        DateTime? keptStart = null, keptEnd = null;
        if (!_freshView && _range is { FileCount: > 0 })
        {
            keptStart = _range.TimeAt(_sourceStart).ToLocalTime();
            keptEnd = _range.TimeAt(_sourceEnd).ToLocalTime();
        }
        bool freshView = _freshView;
        _freshView = false;

        ReplaceRange(opened);
        // Only channels that are not asynchronous can be charted or analysed.
        var signalChannels = opened.Channels.Where(c => !c.IsAsync).ToList();
        signalSettings.ItemsSource = signalChannels;
        // Opening can yield zero usable files; the first reported problem is then shown as the
        // state.
        if (opened.FileCount == 0)
        {
            ClearView(opened.Problems.FirstOrDefault() ?? "");
            return;
        }
        addButton.IsEnabled = signalChannels.Count > 0;

        double duration = opened.DurationSeconds, basePeriod = opened.BasePeriodSeconds;
        // Clock decimals are ceil(-log10(basePeriod)) clamped to 1..6: 0.001 s gives 3, 0.0005 s
        // gives 4, 1 s gives 0 and so 1. A zero period is treated as 0.001.
        _source.SetClockOrigin(opened.StartUtc.ToLocalTime(),
            Math.Max(1, Math.Min(6, (int)Math.Ceiling(-Math.Log10(basePeriod > 0 ? basePeriod : 0.001)))));
        _source.SetAxisTitles("Time", "");
        double viewStart = 0, viewEnd = duration;
        if (keptStart is { } a && keptEnd is { } b)
        {
            double start = Seconds(opened, a), end = Seconds(opened, b);
            // The kept window is used only if it still overlaps the new data and is non-empty;
            // otherwise the full duration is shown.
            if (end > 0 && start < duration && end > start)
            {
                viewStart = start;
                viewEnd = end;
            }
        }
        _sourceStart = viewStart;
        _sourceEnd = viewEnd;
        _source.SetTimeWindow(viewStart, viewEnd - viewStart);
        if (freshView) _sourceFitPending = true; // first load: auto-fit to the data

        for (int i = 0; i < 2; i++)
        {
            var span = _spans[i];
            span.SetBounds(0, duration);
            span.MinWidth = MinSamples * basePeriod;
            span.MaxWidth = (MaxSamples - 1) * basePeriod;
            // Saved span times are local wall-clock values converted to offsets. If a saved span
            // is missing, outside [0, duration] or empty, defaults apply: for 100 s, span 1 covers
            // 35–65 s and span 2 covers 70–90 s, each capped at MaxWidth.
            var saved = i < Channel.FftSpans.Count ? Channel.FftSpans[i] : null;
            double start = saved is null ? double.NaN : Seconds(opened, saved.Start);
            double end = saved is null ? double.NaN : Seconds(opened, saved.End);
            if (!(start >= 0 && end <= duration && end > start))
            {
                start = duration * (i == 0 ? 0.35 : 0.70);
                end = start + Math.Min(duration * (i == 0 ? 0.30 : 0.20), span.MaxWidth);
            }
            span.Set(start, end);
        }
        // Spans become visible only now that a range with files is loaded.
        ShowSpanCount();
        // The source read finishes before the spectra are computed.
        await ReadSourceAsync();
        await ComputeAsync(SpansShown());
    }

    /// <summary>
    /// Offset in seconds from the range start; negative for times before it.
    /// </summary>
    private static double Seconds(LogRange range, DateTime local) =>
        (local.ToUniversalTime() - range.StartUtc).TotalSeconds;

    /// <summary>
    /// The old range is disposed on the thread pool. Reads that still hold it return null through
    /// their ObjectDisposedException handlers.
    /// </summary>
    private void ReplaceRange(LogRange? range)
    {
        var old = _range;
        _range = range;
        if (old != null) _ = Task.Run(old.Dispose);
    }

    /// <summary>
    /// Hides the spans, empties every series, forgets spectra and peaks, and sets _freshView so the
    /// next load starts from the full duration.
    /// </summary>
    private void ClearView(string state)
    {
        addButton.IsEnabled = false;
        foreach (var span in _spans) span.IsVisible = false;
        DrawSource(null, null, null);
        for (int i = 0; i < 2; i++)
        {
            _lastResults[i] = new Dictionary<SignalRow, SpectrumResult>();
            DrawSpectrum(i, null, null);
            _titles[i].Text = "";
        }
        foreach (var row in _rows) row.ClearPeak();
        SetState(state);
        _freshView = true;
    }

    // ============= upper chart: raw source =============

    private void OnSourceView(object? sender, EventArgs e)
    {
        if (_range is not { FileCount: > 0 }) return;
        var axis = _source.AxisView;
        if (!axis.IsUsable) return;
        // Tolerance is a billionth of the window, e.g. 1e-7 s for a 100 s window. A view event
        // that only echoes the window already stored, as after SetTimeWindow, then schedules no
        // read.
        double tolerance = (_sourceEnd - _sourceStart) * 1e-9;
        if (Math.Abs(axis.XMin - _sourceStart) <= tolerance
            && Math.Abs(axis.XMax - _sourceEnd) <= tolerance) return;
        _sourceStart = axis.XMin;
        _sourceEnd = axis.XMax;
        ScheduleSource();
    }

    private void ScheduleSource()
    {
        _sourceTimer.Stop();
        _sourceTimer.Start();
    }

    private async Task ReadSourceAsync()
    {
        var range = _range;
        if (range is null || _disposed || range.FileCount == 0) return;
        // Only the newest read may draw; the previous one is cancelled and its result dropped.
        if (_sourceCancel is { } previous) previous.Cancel();
        var cancel = new CancellationTokenSource();
        _sourceCancel = cancel;
        var drawn = Drawable(range);
        // Distinct, so several rows showing the same channel read it once.
        int[] channels = drawn.Select(d => d.Value).Distinct().ToArray();
        double start = _sourceStart, end = _sourceEnd;
        // The read is sized to the chart's pixel width, or 1000 before the chart has been laid
        // out.
        int width = Math.Max(1, (int)Math.Ceiling(
            _source.AxisView.PixelWidth >= 1 ? _source.AxisView.PixelWidth : 1000));
        RangeWindow? window;
        try
        {
            window = await Task.Run(() =>
            {
                try { return range.Read(start, end, width, channels, cancel.Token); }
                catch (OperationCanceledException) { return null; }
                catch (ObjectDisposedException) { return null; }
            });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            SetState(exception.Message);
            return;
        }
        // Drops the result if it was cancelled, the view was disposed, or the range was replaced
        // while reading.
        if (window is null || _disposed || cancel.IsCancellationRequested || !ReferenceEquals(range, _range)) return;

        DrawSource(window, channels, drawn);
        FitSourceAfterRead(window, channels, drawn);
    }

    /// <summary>
    /// Pairs each visible row with the index of the non-async channel whose key matches its signal,
    /// ignoring case. Rows without a match are skipped, and several rows can map to one index.
    /// </summary>
    private List<KeyValuePair<SignalRow, int>> Drawable(LogRange range)
    {
        var result = new List<KeyValuePair<SignalRow, int>>();
        foreach (var row in _rows.Where(r => r.Visible))
        {
            var owner = range.Channels.FirstOrDefault(c => !c.IsAsync
                && string.Equals(c.Key, row.Signal, StringComparison.OrdinalIgnoreCase));
            if (owner != null) result.Add(new KeyValuePair<SignalRow, int>(row, owner.Index));
        }
        return result;
    }

    /// <summary>
    /// A null window clears the chart. Otherwise each pair takes the next pooled series, creating
    /// one only when the pool runs out, and reads its column from the position of its channel in
    /// channels.
    /// </summary>
    private void DrawSource(RangeWindow? window, int[]? channels, List<KeyValuePair<SignalRow, int>>? drawn)
    {
        int used = 0;
        if (window != null)
        {
            foreach (var pair in drawn!)
            {
                int column = Array.IndexOf(channels!, pair.Value);
                if (used == _sourceChannels.Count)
                    _sourceChannels.Add(_source.AddSignal(new ChartLineStyle(pair.Key.Color, pair.Key.LineSize, false)));
                var channel = _sourceChannels[used++];
                channel.SetStyle(new ChartLineStyle(pair.Key.Color, pair.Key.LineSize, false));
                channel.Label = SignalName(pair.Key.Signal);
                channel.UseRightAxis = pair.Key.IsRight;
                channel.IsVisible = true;
                channel.SetSamples(window.Values[column], window.Count, window.GridStep, window.GridStart);
            }
        }
        // Unused series are emptied rather than removed, so the pool can be reused by the next
        // read.
        for (int i = used; i < _sourceChannels.Count; i++) _sourceChannels[i].SetSamples(null, 0, 1, 0);
        _source.ClearUnusedRightAxis();
        _source.Redraw();
    }

    // ================= fit Y from the view =================

    private void FitSourceAfterRead(RangeWindow window, int[] channels, List<KeyValuePair<SignalRow, int>> drawn)
    {
        // Min and max come from the read window's statistics, separately for rows on the left and
        // right axes.
        StatsLimits(window, channels, drawn.Where(d => !d.Key.IsRight), out double leftMin, out double leftMax);
        StatsLimits(window, channels, drawn.Where(d => d.Key.IsRight), out double rightMin, out double rightMax);
        bool haveLeft = !double.IsNaN(leftMin);
        bool haveRight = !double.IsNaN(rightMin);
        // Fit automatically when there is nothing to keep: the first
        // load, or an axis that is still empty.
        bool fitLeft = _sourceFitPending || (haveLeft && !_sourceFittedLeft);
        // The left axis always fits on a pending fit, falling back to -1..1 when it has no data.
        // The right axis fits only when it has data.
        bool fitRight = _sourceFitPending || (haveRight && !_sourceFittedRight);
        _sourceFitPending = false;
        if (fitLeft)
        {
            Pad(leftMin, leftMax, out double low, out double high);
            // SetLimits also reapplies the current X window together with the new Y range.
            _source.SetLimits(_sourceStart, _sourceEnd, low, high);
            if (haveLeft) _sourceFittedLeft = true;
        }
        if (fitRight && haveRight)
        {
            Pad(rightMin, rightMax, out double low, out double high);
            _source.SetRightAxisLimits(low, high);
            _sourceFittedRight = true;
        }
    }

    /// <summary>
    /// A channel whose Min is NaN has no data in the window; if no channel has data, both results
    /// stay NaN.
    /// </summary>
    private static void StatsLimits(RangeWindow window, int[] channels,
        IEnumerable<KeyValuePair<SignalRow, int>> drawn, out double min, out double max)
    {
        min = double.NaN;
        max = double.NaN;
        foreach (var pair in drawn)
        {
            var stats = window.Stats[Array.IndexOf(channels, pair.Value)];
            if (double.IsNaN(stats.Min)) continue;
            min = double.IsNaN(min) ? stats.Min : Math.Min(min, stats.Min);
            max = double.IsNaN(max) ? stats.Max : Math.Max(max, stats.Max);
        }
    }

    /// <summary>
    /// Once no row uses an axis, its fitted flag is cleared so the next signal put on it is fitted
    /// automatically.
    /// </summary>
    private void ForgetEmptyAxes()
    {
        if (!_rows.Any(r => !r.IsRight)) _sourceFittedLeft = false;
        if (!_rows.Any(r => r.IsRight)) _sourceFittedRight = false;
    }

    /// <summary>
    /// Resets the upper chart to the whole recording and refits Y after the reread.
    /// </summary>
    private void FitSource()
    {
        if (_range is not { FileCount: > 0 }) return;
        _sourceStart = 0;
        _sourceEnd = _range.DurationSeconds;
        _source.SetTimeWindow(_sourceStart, _sourceEnd - _sourceStart);
        _sourceFitPending = true; // refit Y to the reloaded data
        _ = ReadSourceAsync();
    }

    // ================= spectra =================

    private void ScheduleSpan(int span)
    {
        // The marked span joins any already waiting; the timer restart delays them all together.
        _dirtySpans.Add(span);
        _spanTimer.Stop();
        _spanTimer.Start();
    }

    private async Task ComputeAsync(IEnumerable<int> spans)
    {
        var range = _range;
        // Rows, channels and FFT settings are captured on the UI thread before any work moves to
        // the pool.
        if (range is null || _disposed || range.FileCount == 0) return;
        var drawn = Drawable(range);
        int[] channels = drawn.Select(d => d.Value).Distinct().ToArray();
        var window = (FftWindow)windowCombo.EditValue;
        bool removeDc = dcCheck.IsChecked == true, decibel = dbCheck.IsChecked == true;
        // Spans at or above the shown count are skipped, so a hidden second span is never
        // computed. Spans run one after another.
        foreach (int span in spans.Where(s => s < SpanCount).ToList())
        {
            if (_spanCancel[span] is { } previous) previous.Cancel();
            var cancel = new CancellationTokenSource();
            _spanCancel[span] = cancel;
            double start = _spans[span].Start, end = _spans[span].End;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            double binHz = double.NaN;
            Dictionary<SignalRow, SpectrumResult>? results;
            try
            {
                results = await Task.Run(() =>
                {
                    try
                    {
                        // Samples are read only for the span's own time interval.
                        var samples = range.ReadSamples(start, end, channels, 1, cancel.Token);
                        var output = new Dictionary<SignalRow, SpectrumResult>();
                        foreach (var pair in drawn)
                        {
                            double[] values = samples.Values[Array.IndexOf(channels, pair.Value)];
                            // Preprocessing is per row, so two rows on one channel with different
                            // settings give different spectra.
                            values = Spectrum.Apply(pair.Key.Preprocess, values, samples.GridStep);
                            output[pair.Key] = Spectrum.Compute(values, 0, samples.Count,
                                samples.GridStep, window, removeDc, decibel);
                        }
                        return output;
                    }
                    catch (OperationCanceledException) { return null; }
                    catch (ObjectDisposedException) { return null; }
                });
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                SetState(exception.Message);
                return;
            }
            // A disposed view or a new range ends the whole loop, because the remaining spans
            // would be computed for stale data.
            if (_disposed || !ReferenceEquals(range, _range)) return;
            if (results is null || cancel.IsCancellationRequested) continue;   // this span was restarted; the next ones still run
            // Bin width is taken from the first row that has a result. A null result for some row
            // marks the span as having a gap.
            var first = results.Values.FirstOrDefault(r => r != null);
            if (first != null) binHz = first.BinHz;
            _spanGap[span] = results.Values.Any(r => r == null);
            _lastResults[span] = results;

            DrawSpectrum(span, drawn, results);
            FitSpectrum(span);
            // Only the first span fills the peak columns of the grid; rows without a result there
            // lose their peak.
            if (span == 0)
            {
                foreach (var row in _rows)
                {
                    if (results.TryGetValue(row, out var result) && result != null)
                        row.SetPeak(result.PeakHz, result.PeakValue);
                    else row.ClearPeak();
                }
            }
            // Title holds the span number, its local start and end times to milliseconds, and the
            // bin width in Hz to four significant digits, or "-" when no row has a result.
            _titles[span].Text = Loc.Format("Fft_SpanTitle", span + 1,
                range.TimeAt(start).ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture),
                range.TimeAt(end).ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture),
                double.IsNaN(binHz) ? "-" : binHz.ToString("G4", CultureInfo.InvariantCulture));
            string state = Loc.Format("State_Ready", range.FileCount, range.DurationSeconds, clock.ElapsedMilliseconds);
            if (_spanGap.Take(SpanCount).Any(g => g)) state += Loc.Str("State_FftGap");
            SetState(state);
        }
    }

    /// <summary>
    /// Each spectrum is drawn as evenly spaced samples starting at 0 Hz with a step of BinHz, so
    /// bin k sits at k * BinHz. Rows without a result are skipped and surplus pooled series are
    /// emptied.
    /// </summary>
    private void DrawSpectrum(int span, List<KeyValuePair<SignalRow, int>>? drawn,
        Dictionary<SignalRow, SpectrumResult>? results)
    {
        var spectrum = _spectra[span];
        var list = _spectrumChannels[span];
        int used = 0;
        if (drawn != null)
        {
            foreach (var pair in drawn)
            {
                if (!results!.TryGetValue(pair.Key, out var result) || result is null) continue;
                var style = new ChartLineStyle(pair.Key.Color, pair.Key.LineSize, false);
                if (used == list.Count) list.Add(spectrum.AddSignal(style));
                var channel = list[used++];
                channel.SetStyle(style);
                channel.Label = SignalName(pair.Key.Signal);
                channel.UseRightAxis = pair.Key.IsRight;
                channel.IsVisible = true;
                channel.SetSamples(result.Magnitude, result.Magnitude.Length, result.BinHz, 0);
            }
        }
        for (int i = used; i < list.Count; i++) list[i].SetSamples(null, 0, 1, 0);
        spectrum.SetAxisTitles("Frequency (Hz)", dbCheck.IsChecked == true ? "Magnitude (dB)" : "Magnitude");
        spectrum.ClearUnusedRightAxis();
        spectrum.Redraw();
    }

    /// <summary>
    /// X comes from the range text fields and defaults to 0 up to Nyquist, 0.5 / basePeriod; a
    /// 0.001 s period gives 500 Hz. A range with max not above min falls back to the full band.
    /// </summary>
    private void FitSpectrum(int span)
    {
        var range = _range;
        if (range is null || !(range.BasePeriodSeconds > 0)) return;
        double nyquist = 0.5 / range.BasePeriodSeconds;
        double xMin = TextValue(xMinText.EditValue, 0);
        double xMax = TextValue(xMaxText.EditValue, nyquist);
        if (!(xMax > xMin)) { xMin = 0; xMax = nyquist; }
        var drawn = Drawable(range);
        double leftMin = double.NaN, leftMax = double.NaN, rightMin = double.NaN, rightMax = double.NaN;
        foreach (var pair in drawn)
        {
            // Y fits to what the X range actually shows.
            if (!ChannelLimits(span, pair.Key, xMin, xMax, out double min, out double max)) continue;
            if (pair.Key.IsRight)
            {
                rightMin = double.IsNaN(rightMin) ? min : Math.Min(rightMin, min);
                rightMax = double.IsNaN(rightMax) ? max : Math.Max(rightMax, max);
            }
            else
            {
                leftMin = double.IsNaN(leftMin) ? min : Math.Min(leftMin, min);
                leftMax = double.IsNaN(leftMax) ? max : Math.Max(leftMax, max);
            }
        }
        Pad(leftMin, leftMax, out double low, out double high);
        // Setting limits raises ViewChanged; _linking keeps that from being copied to the other
        // spectrum.
        _linking = true;
        _spectra[span].SetLimits(xMin, xMax, low, high);
        if (!double.IsNaN(rightMin))
        {
            Pad(rightMin, rightMax, out low, out high);
            _spectra[span].SetRightAxisLimits(low, high);
        }
        _linking = false;
    }

    /// <summary>
    /// Uses bins whose frequency lies within [xMin, xMax] inclusive and skips NaN values. For
    /// example, with BinHz 0.5 and a range of 10–20 Hz, bins 20 to 40 are used.
    /// </summary>
    private bool ChannelLimits(int span, SignalRow row, double xMin, double xMax, out double min, out double max)
    {
        min = double.NaN;
        max = double.NaN;
        if (!_lastResults[span].TryGetValue(row, out var result) || result is null) return false;
        for (int bin = 0; bin < result.Magnitude.Length; bin++)
        {
            double frequency = bin * result.BinHz;
            if (frequency < xMin || frequency > xMax) continue;
            double value = result.Magnitude[bin];
            if (double.IsNaN(value)) continue;
            min = double.IsNaN(min) ? value : Math.Min(min, value);
            max = double.IsNaN(max) ? value : Math.Max(max, value);
        }
        return !double.IsNaN(min);
    }

    /// <summary>
    /// Tries the current culture first, then the invariant one. In a comma-decimal culture "2,5"
    /// parses as 2.5, and "2.5" fails there but parses invariantly. Blank or unparsable text
    /// returns the fallback.
    /// </summary>
    private static double TextValue(object? value, double fallback)
    {
        string text = Convert.ToString(value, CultureInfo.CurrentCulture) ?? "";
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double result)
            || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result)
            ? result : fallback;
    }

    private void OnSpectrumView(int span)
    {
        // Copies this spectrum's X window to the other when linking is on and both are shown.
        if (_linking || linkButton.IsChecked != true || SpanCount < 2) return;
        var axis = _spectra[span].AxisView;
        if (!axis.IsUsable) return;
        var other = _spectra[1 - span];
        var otherAxis = other.AxisView;
        // Already equal within 1e-12, so no copy is made; _linking also blocks the other chart's
        // resulting event from copying back.
        if (otherAxis.IsUsable && Math.Abs(otherAxis.XMin - axis.XMin) < 1e-12
            && Math.Abs(otherAxis.XMax - axis.XMax) < 1e-12) return;
        _linking = true;
        other.SetTimeWindow(axis.XMin, axis.XMax - axis.XMin);
        _linking = false;
    }

    // ================= grid =================

    private void OnSpansChanged(object sender, EditValueChangedEventArgs e)
    {
        if (_loadingSettings) return;
        ShowSpanCount();
        SaveSettings();
        // Only the second span needs computing; the first is already current.
        if (SpanCount == 2) _ = ComputeAsync([1]);
    }

    private void ShowSpanCount()
    {
        bool two = SpanCount == 2;
        _spans[0].IsVisible = _range is { FileCount: > 0 };
        _spans[1].IsVisible = two && _range is { FileCount: > 0 };
        spectrum2Panel.Visibility = two ? Visibility.Visible : Visibility.Collapsed;
        splitter2.Visibility = two ? Visibility.Visible : Visibility.Collapsed;
        spectrum2Row.Height = two ? new GridLength(2, GridUnitType.Star) : new GridLength(0);
        spectrum2Row.MinHeight = two ? 100 : 0;
        linkButton.Visibility = two ? Visibility.Visible : Visibility.Collapsed;
        linkSeparator.Visibility = linkButton.Visibility;
        // With one span, the second span's gap flag is cleared so it cannot reappear in the state
        // later.
        _spanGap[1] = two && _spanGap[1];
    }

    private void OnFftSettingChanged(object sender, EditValueChangedEventArgs e)
    {
        if (_loadingSettings) return;
        SaveSettings();
        _ = ComputeAsync(SpansShown());
    }

    private void OnXRangeChanged(object sender, EditValueChangedEventArgs e)
    {
        if (_loadingSettings) return;
        SaveSettings();
        // The X range changes only the view, so the spectra are refitted, not recomputed.
        foreach (int span in SpansShown()) FitSpectrum(span);
    }

    private void OnFit(object sender, RoutedEventArgs e)
    {
        FitSource();
        foreach (int span in SpansShown()) FitSpectrum(span);
    }

    private void OnLinkToggle(object sender, RoutedEventArgs e)
    {
        // Enabling the link aligns the second spectrum with the first.
        if (linkButton.IsChecked == true) OnSpectrumView(0);
    }

    private void OnHoverToggle(object sender, RoutedEventArgs e)
    {
        bool enabled = hoverButton.IsChecked == true;
        _sourceHover.IsEnabled = enabled;
        foreach (var hover in _spectrumHovers) hover.IsEnabled = enabled;
    }

    private void OnSplitStart(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        // Positions are taken relative to splitHost, and the start height is recorded so each drag
        // step is measured from the drag start.
        _splitStart = Mouse.GetPosition(splitHost);
        _splitStartHeight = signalRow.ActualHeight;
    }

    private void OnSplitDrag(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        double delta = Mouse.GetPosition(splitHost).Y - _splitStart.Y;
        // Dragging down shrinks the signal row: a start height of 200 and a 50 px drag give 150.
        // The height is clamped between the row's MinHeight and the host height minus 8 and minus
        // the first row's MinHeight.
        double max = Math.Max(signalRow.MinHeight, splitHost.ActualHeight - 8 - splitHost.RowDefinitions[0].MinHeight);
        signalRow.Height = new GridLength(Math.Max(signalRow.MinHeight, Math.Min(max, _splitStartHeight - delta)));
    }

    private void OnCellValueChanged(object sender, DevExpress.Xpf.Grid.CellValueChangedEventArgs e)
    {
        // Moving a row to another axis can leave an axis empty, which resets its fitted flag.
        if (e.Column.FieldName == "YAxis") ForgetEmptyAxes();
        SaveSignals();
        ScheduleSource();
        _ = ComputeAsync(SpansShown());
    }

    private void OnAdd(object sender, RoutedEventArgs e) => AddSignal();
    private void OnAddMenu(object sender, ItemClickEventArgs e) => AddSignal();

    private void AddSignal()
    {
        if (signalSettings.ItemsSource is not IList<RangeChannel> candidates || candidates.Count == 0) return;
        // Commits a pending cell edit before the collection changes.
        signalView.PostEditor();
        // Default to a signal not charted yet; only reuse one once all
        // are in use.
        var used = new HashSet<string>(_rows.Select(r => r.Signal), StringComparer.OrdinalIgnoreCase);
        // Prefers a channel not yet charted, compared without case; reuses the first candidate
        // once every channel is in use.
        var owner = candidates.FirstOrDefault(c => !used.Contains(c.Key)) ?? candidates[0];
        var row = new SignalRow
        {
            Signal = owner.Key,
            Color = AnalysisView.Palette[_rows.Count % AnalysisView.Palette.Length]
        };
        _rows.Add(row);
        Renumber();
        signalGrid.CurrentItem = row;
        SaveSignals();
        ScheduleSource();
        _ = ComputeAsync(SpansShown());
    }

    /// <summary>
    /// The delete button's Tag carries its row.
    /// </summary>
    private void OnDeleteRow(object sender, RoutedEventArgs e) => Delete(((FrameworkElement)sender).Tag as SignalRow);
    private void OnDeleteMenu(object sender, ItemClickEventArgs e) => Delete(_menuRow);

    private void OnShowGridMenu(object sender, GridMenuEventArgs e)
    {
        // Only cell menus carry a row; for other menus the delete item is disabled.
        _menuRow = (e.MenuInfo as GridCellMenuInfo)?.Row?.Row as SignalRow;
        rowDeleteItem.IsEnabled = _menuRow != null;
    }

    private void OnDeleteAll(object sender, RoutedEventArgs e)
    {
        if (_rows.Count == 0) return;
        if (DXMessageBox.Show(Window.GetWindow(this), Loc.Format("Msg_DeleteAllSignals", _rows.Count),
            Loc.Str("App_Title"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Cancels any open row edit before the rows are removed.
        signalView.CancelRowEdit();
        _rows.Clear();
        AfterDelete();
    }

    private void Delete(SignalRow? row)
    {
        if (row is null || !_rows.Contains(row)) return;
        signalView.CancelRowEdit();
        _rows.Remove(row);
        AfterDelete();
    }

    private void AfterDelete()
    {
        // Renumbers, saves, and then refreshes both charts after any removal.
        Renumber();
        SaveSignals();
        ScheduleSource();
        _ = ComputeAsync(SpansShown());
    }

    private void Renumber()
    {
        for (int i = 0; i < _rows.Count; i++) _rows[i].Number = i + 1;
    }

    /// <summary>
    /// Uses the channel's display name, matched without case and including async channels, or the
    /// key itself when no range or channel matches.
    /// </summary>
    private string SignalName(string key) =>
        _range?.Channels.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase))
            ?.DisplayName ?? key;

    /// <summary>
    /// Adds 5% of the extent on each side. A zero extent uses 10% of |max|, at least 1: 50..50
    /// gives 49.75..50.25, and 0..0 gives -0.05..0.05. NaN input gives -1..1.
    /// </summary>
    private static void Pad(double min, double max, out double low, out double high)
    {
        if (double.IsNaN(min) || double.IsNaN(max))
        {
            low = -1;
            high = 1;
            return;
        }
        double extent = max - min;
        if (extent <= 0) extent = Math.Max(Math.Abs(max), 1) * 0.1;
        low = min - extent * 0.05;
        high = max + extent * 0.05;
    }

    private void SaveSignals()
    {
        Channel.Signals = _rows.Select(r => r.ToSetting()).ToList();
        RaiseChanged();
    }

    /// <summary>
    /// Both spans are saved as local wall-clock times, even while only one is shown.
    /// </summary>
    private void SaveSpans()
    {
        var range = _range;
        if (range is null) return;
        Channel.FftSpans = _spans.Select(s => new FftSpanSetting
        {
            Start = range.TimeAt(s.Start).ToLocalTime(),
            End = range.TimeAt(s.End).ToLocalTime()
        }).ToList();
        RaiseChanged();
    }

    private void SaveSettings()
    {
        Channel.FftSpanCount = SpanCount;
        Channel.FftWindow = (FftWindow)windowCombo.EditValue;
        Channel.FftRemoveDc = dcCheck.IsChecked == true;
        Channel.FftDecibel = dbCheck.IsChecked == true;
        Channel.FftXMin = Convert.ToString(xMinText.EditValue, CultureInfo.CurrentCulture) ?? "";
        Channel.FftXMax = Convert.ToString(xMaxText.EditValue, CultureInfo.CurrentCulture) ?? "";
        RaiseChanged();
    }

    private void CancelReads()
    {
        _sourceCancel?.Cancel();
        foreach (var cancel in _spanCancel) cancel?.Cancel();
    }

    private void SetState(string text)
    {
        // A null text is stored as empty, so StatusText then shows only the channel name.
        _readState = text ?? "";
        StatusText = Channel.Name + (_readState.Length > 0 ? " - " + _readState : "");
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Timers stop first so no tick starts new work. Chart elements are detached before the charts
    /// are disposed, the range is disposed in the background, and the events are cleared to drop
    /// subscribers.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _sourceTimer.Stop();
        _spanTimer.Stop();
        records.Stop();
        CancelReads();
        sourceHost.Children.Clear();
        spectrum1Host.Children.Clear();
        spectrum2Host.Children.Clear();
        _source.Dispose();
        foreach (var spectrum in _spectra) spectrum.Dispose();
        ReplaceRange(null);
        signalGrid.ItemsSource = null;
        signalSettings.ItemsSource = null;
        Changed = null;
        StateChanged = null;
    }
}
