/*
 * Lets the user pick a span and a channel set from a log and write them to a CSV file on a
 * background task, with a size estimate, progress and cancellation. Update loads or refreshes the
 * span choices and visible channels. ApplyRange copies the selected span into _start and _end and
 * shows it in local time, and UpdateEstimate derives the row count and file size from those
 * bounds. OnExport snapshots the span and channels, disables the inputs, runs the exporter with a
 * cancellation token and restores everything in its finally block. A non-null _cancel marks an
 * export in progress; Update, range changes and closing all check it, so the span being written is
 * not changed and the window does not close under it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Core;
using Microsoft.Win32;
using CalviNex.Core.Reading;
using UI.ViewKit;

namespace CalviNex.Viewer.Views
{
    /// <summary>CSV 내보내기 창 — 구간(원본/화면)과 신호(표시/전체)를 골라 진행률과 함께 내보냅니다.</summary>
    public partial class CsvExportWindow : ThemedWindow
    {
        /// <summary>
        /// Log being exported. It stays null until the first Update, and handlers that need it
        /// return early while it is null.
        /// </summary>
        private LogRange? _range;
        /// <summary>
        /// Channel indices used when the visible-only option is chosen.
        /// </summary>
        private List<int> _visible = new();
        /// <summary>
        /// Bounds of the selected span, as passed to the log's TimeAt and RowCount; only ApplyRange
        /// sets them.
        /// </summary>
        private double _start, _end;
        /// <summary>
        /// Non-null only while an export runs, so it also serves as the busy flag.
        /// </summary>
        private CancellationTokenSource? _cancel;

        /// <summary>진행 중 내보내기의 로그</summary>
        private LogRange? _exporting;

        /// <summary>취소된 내보내기가 끝나면 창을 닫을지</summary>
        private bool _closeWhenDone;

        /// <summary>내보내기가 끝나면 알립니다.</summary>
        internal event EventHandler? ExportEnded;

        public CsvExportWindow() => InitializeComponent();

        /// <summary>이 로그가 내보내 중인가 (제목 집계용)</summary>
        internal bool IsExporting(LogRange range) =>
            _exporting != null && ReferenceEquals(_exporting, range);

        /// <summary>진행 중 내보내기 취소</summary>
        internal void CancelExport() => _cancel?.Cancel();

        /// <summary>
        /// Creates the window modeless, fills it through Update and shows it; the caller keeps the
        /// instance to refresh or close it later.
        /// </summary>
        internal static CsvExportWindow Open(System.Windows.Window owner, string title, LogRange range,
                                             List<CsvRangeChoice> choices, string selectedKey, List<int> visibleChannels)
        {
            var win = new CsvExportWindow { Owner = owner, Title = title };
            win.Update(range, choices, selectedKey, visibleChannels);
            win.Show();
            return win;
        }

        /// <summary>로그·구간 목록·표시 신호를 갱신합니다 (선택한 범위 키가 남아 있으면 선택 유지)</summary>
        internal void Update(LogRange range, List<CsvRangeChoice> choices, string fallbackKey, List<int> visibleChannels)
        {
            _range = range;
            _visible = visibleChannels ?? new List<int>();
            // The visible-only option is locked while exporting and when no channel is visible.
            visibleOnly.IsEnabled = _cancel == null && _visible.Count > 0;
            // With no visible channels, all channels is forced. Otherwise visible only becomes the
            // choice unless all channels is already checked. Neither selection changes during an
            // export.
            if (_visible.Count == 0 && _cancel == null) allChannels.IsChecked = true;
            else if (_cancel == null && allChannels.IsChecked != true) visibleOnly.IsChecked = true;

            var current = rangeCombo.ItemsSource as List<CsvRangeChoice>;
            var selected = rangeCombo.SelectedItem as CsvRangeChoice;
            // The user's current pick wins over the caller's key, so a refresh keeps the
            // selection.
            var key = selected?.Key ?? fallbackKey;
            // The lists count as the same only when they have equal length and equal key and label
            // at each position; only then are the existing items reused.
            if (current is not null && current.Count == choices.Count
                && current.Zip(choices, (a, b) => a.Key == b.Key && a.Label == b.Label).All(x => x))
            {
                for (int i = 0; i < choices.Count; i++) // 같은 목록이면 항목을 제자리에서 갱신(선택/드롭다운 유지)
                { current[i].Start = choices[i].Start; current[i].End = choices[i].End; }
                if (_cancel == null) ApplyRange();
                return;
            }

            rangeCombo.ItemsSource = choices;
            // Falls back from the current key to the caller's key, then to the last choice. With
            // an empty list the pick is null, and ApplyRange then does nothing.
            var pick = choices.FirstOrDefault(c => c.Key == key) ?? choices.FirstOrDefault(c => c.Key == fallbackKey)
                       ?? choices.LastOrDefault();
            rangeCombo.SelectedItem = pick;
            if (_cancel == null) ApplyRange();             // 내보내는 중에는 구간을 바꾸지 않음
        }

        private void OnRangeChanged(object sender, DevExpress.Xpf.Editors.EditValueChangedEventArgs e)
        {
            // Ignored before the first Update and while exporting, so the span being written stays
            // fixed.
            if (_range != null && _cancel == null) ApplyRange();
        }

        private void ApplyRange()
        {
            // Returns unchanged when nothing is selected or no log is loaded yet.
            if (rangeCombo.SelectedItem is not CsvRangeChoice sel || _range is null) return;
            _start = sel.Start;
            _end = sel.End;
            // Both ends are shown in local time; the end shows only the time of day.
            var a = _range.TimeAt(_start).ToLocalTime();
            var b = _range.TimeAt(_end).ToLocalTime();
            rangeText.Text = a.ToString("yyyy-MM-dd HH:mm:ss.fff",
                                        System.Globalization.CultureInfo.InvariantCulture) +
                             " ~ " + b.ToString("HH:mm:ss.fff",
                                                System.Globalization.CultureInfo.InvariantCulture);
            UpdateEstimate();
        }

        /// <summary>
        /// Indices to export: every channel of the log when all channels is checked, otherwise a
        /// copy of the visible list.
        /// </summary>
        private int[] Channels()
            => allChannels.IsChecked == true
                ? _range!.Channels.Select(c => c.Index).ToArray()
                : _visible.ToArray();

        private void OnSignalsChanged(object sender, RoutedEventArgs e)
        {
            if (_range != null) UpdateEstimate();
        }

        private void UpdateEstimate()
        {
            // Relies on a loaded log; every caller checks _range first.
            var rows = _range!.RowCount(_start, _end);
            var ch = Channels();
            rowsText.Text = rows.ToString("N0");
            // Estimated bytes divided by 10^9 gives decimal gigabytes. 250,000,000 bytes gives
            // 0.25 and is shown in GB; 50,000,000 bytes gives 0.05, which is under 0.1, so it is
            // shown as 50 MB.
            var gb = CsvExporter.EstimateBytes(rows, ch.Length) / 1_000_000_000.0;
            sizeText.Text = gb >= 0.1 ? Loc.Format("Csv_SizeGb", gb) : Loc.Format("Csv_SizeMb", gb * 1000.0);
        }

        private async void OnExport(object sender, RoutedEventArgs e)
        {
            if (_range is null) return;
            var rangeLocal = _range.TimeAt(_start).ToLocalTime();
            var dlg = new SaveFileDialog
            {
                Title = Loc.Str("Csv_Title"),
                Filter = "CSV (*.csv)|*.csv",
                FileName = "ZaltevexExport_" + rangeLocal.ToString("yyyy-MM-dd_HH-mm-ss",
                                       System.Globalization.CultureInfo.InvariantCulture) + ".csv",
            };
            // Cancelling the save dialog leaves the window as it was.
            if (dlg.ShowDialog(this) != true) return;

            var path = dlg.FileName;
            // Copies the channels, log and span into locals, so the background task uses the
            // values chosen now even if Update changes the fields during the export.
            var channels = Channels();
            var range = _range;
            var start = _start;
            var end = _end;
            var cts = new CancellationTokenSource();
            // From here the window is busy; Update, OnRangeChanged and closing all check _cancel.
            _cancel = cts;
            _exporting = range;

            exportButton.IsEnabled = false;
            rangeCombo.IsEnabled = false;
            visibleOnly.IsEnabled = allChannels.IsEnabled = false;
            closeButton.Content = Loc.Str("CommonCancel");
            progress.Visibility = Visibility.Visible;
            progress.Value = 0;
            // Removes any error color left from an earlier failed export.
            messageText.ClearValue(Control.ForegroundProperty);
            messageText.Text = Loc.Str("Csv_Writing");

            // Last percent sent to the UI. The callback runs on the worker, so it reads and writes
            // with Volatile and posts to the dispatcher only when the whole percent changes. For
            // example, fractions 0.421 and 0.428 both give 42 and post once.
            int lastPercent = -1;
            Action<double> report = fraction =>
            {
                int percent = (int)(fraction * 100);
                if (percent == Volatile.Read(ref lastPercent)) return;
                Volatile.Write(ref lastPercent, percent);
                Dispatcher.BeginInvoke(new Action(() => progress.Value = percent));
            };

            try
            {
                var rows = await Task.Run(() =>
                {
                    // Cancellation is turned into -1 inside the task, so it comes back as a result
                    // instead of an exception.
                    try { return CsvExporter.Export(range, start, end, channels, path, report, cts.Token); }
                    catch (OperationCanceledException) { return -1L; }
                });
                if (rows < 0)
                {
                    messageText.Text = Loc.Str("Csv_Cancelled");
                    return;
                }
                progress.Value = 100;
                messageText.Text = Loc.Format("Csv_Done", rows, path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // I/O and access errors show their message in the error color; the finally block
                // still restores the controls.
                messageText.Text = Loc.Format("Csv_Failed", ex.Message);
                messageText.Foreground = StatusPalette.ErrorBrush;
            }
            finally
            {
                // Runs after success, cancellation and failure alike. It clears the busy state,
                // re-enables the inputs, reapplies the span and raises ExportEnded.
                _cancel = null;
                _exporting = null;
                exportButton.IsEnabled = true;
                rangeCombo.IsEnabled = true;
                allChannels.IsEnabled = true;
                visibleOnly.IsEnabled = _visible.Count > 0;
                closeButton.Content = Loc.Str("CommonClose");
                // Update skipped ApplyRange while the export ran, so any span it refreshed is
                // shown and estimated now.
                ApplyRange();
                ExportEnded?.Invoke(this, EventArgs.Empty);
                // Only CloseWhenIdle sets this flag. A close from the title bar during an export
                // only cancels and leaves the window open.
                if (_closeWhenDone) Close();
            }
        }

        /// <summary>내보내는 중이 아니면 바로 닫고, 내보내는 중이면 취소한 뒤 끝나면 닫습니다.</summary>
        internal void CloseWhenIdle()
        {
            // No export is running, so there is nothing to wait for.
            if (_cancel == null)
            {
                Close();
                return;
            }
            _closeWhenDone = true;   // 완료 핸들러가 닫음
            _cancel.Cancel();
        }

        private void OnCloseOrCancel(object sender, RoutedEventArgs e)
        {
            // One button cancels during an export and closes otherwise; OnExport switches its
            // caption and the finally block restores it.
            if (_cancel != null) _cancel.Cancel();
            else Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (_cancel != null)
            {
                _cancel.Cancel();
                e.Cancel = true;   // 내보내는 중에는 취소만 하고 창은 유지(스트림을 쥐고 있어 즉시 정리는 위험)
            }
            base.OnClosing(e);
        }
    }

    /// <summary>CSV 구간 목록 항목 (키, 표시 이름, 시작/끝)</summary>
    internal sealed class CsvRangeChoice
    {
        /// <summary>
        /// Key identifies a choice across refreshes. Start and End can be set so Update can move an
        /// existing item's bounds in place.
        /// </summary>
        internal CsvRangeChoice(string key, string label, double start, double end)
        { Key = key; Label = label; Start = start; End = end; }

        public string Key { get; }
        public string Label { get; }
        public double Start { get; set; }
        public double End { get; set; }
    }
}
