using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using CalviNex.Core.Logging;
using CalviNex.Core.Reading;

namespace CalviNex.Viewer.Views
{
    // The picker's rows, and the one rule they share. Kept apart from the window so the
    // rule has a single answer, and so it can be tested without a window to hand.
    internal sealed class RecordList
    {
        // Checked records on screen at once. The record set may span any period;
        // the selection may not.
        internal static readonly TimeSpan MaxSpan = TimeSpan.FromDays(1);
        internal ObservableCollection<RecordRow> Rows { get; } = new ObservableCollection<RecordRow>();
        internal event EventHandler CheckedChanged;

        // One node per calendar day, created as the records are read. Order is the
        // catalog's. Grouping anywhere else would have to be kept in step with it.
        private readonly Dictionary<DateTime, RecordDay> _days = new Dictionary<DateTime, RecordDay>();
        /// <summary>
        /// While set, the gesture handlers return at once, so nothing bound to a row or day can
        /// change checks or raise CheckedChanged halfway through a load.
        /// </summary>
        private bool _applying;

        internal void Load(LogCatalog catalog, string root, IEnumerable<string> checkedPaths)
        {
            _applying = true;
            Rows.Clear();
            _days.Clear();

            var prefix = Prefix(root);
            foreach (var file in catalog.Files)
            {
                // Grouped by file start, a record is never lost: an entry that ran past midnight
                // lives under the day it began. The alternative, by timestamp, makes a
                // day's total lie once any recording has crossed one.
                var date = file.StartUtc.ToLocalTime().Date;
                // Files starting on the same local date share one RecordDay instance. The day
                // handlers and Refresh find a day's rows by that reference.
                if (!_days.TryGetValue(date, out var day))
                {
                    day = new RecordDay(this, date);
                    _days[date] = day;
                }

                Rows.Add(new RecordRow(this, file, day, Relative(prefix, file.Path)));
            }

            // Prevalidated. Checking in the order the folder was searched in and dropping
            // whatever then spans too far would make what comes back depend on that order. Taken
            // newest first instead, and only what still fits is kept.
            //
            // Compared case-insensitively: Windows path text is.
            var wanted = new HashSet<string>(checkedPaths ?? Enumerable.Empty<string>(),
                                             StringComparer.OrdinalIgnoreCase);
            // The order is fixed before any check is set. Example with MaxSpan of one day and
            // short records saved at 08:00 day 1, 20:00 day 1 and 10:00 day 2: the two later ones
            // are kept, and 08:00 is dropped because adding it would span 26 hours.
            foreach (var row in Rows.Where(r => wanted.Contains(r.RelativePath))
                                    .OrderByDescending(r => r.File.StartUtc).ToList())
            {
                // Vetoed by the span, not by the day.
                if (Fits(Checked.Concat(new[] { row })))
                {
                    row.SetChecked(true);
                }
            }

            // Only cleared after every saved check is applied. Load ends with Refresh and never
            // raises CheckedChanged; the caller has asked for these checks.
            _applying = false;
            Refresh();
        }

        internal RecordDay FindDay(string text)
        {
            // Matched on the yyyy-MM-dd text. Null when no day has it.
            return _days.Values.FirstOrDefault(d => d.Text == text);
        }

        /// <summary>
        /// Lazy: it is re-read from Rows every time it is enumerated.
        /// </summary>
        internal IEnumerable<RecordRow> Checked => Rows.Where(r => r.IsChecked);

        // Sorted by start: the viewer reads it as an old-to-new series.
        internal IList<RecordedFile> CheckedFiles
            => Checked.Select(r => r.File).OrderBy(f => f.StartUtc).ToList();

        /// <summary>
        /// The same order as CheckedFiles, and relative where the root allowed. Load matches these
        /// strings on the next run.
        /// </summary>
        internal List<string> CheckedPaths
            => Checked.OrderBy(r => r.File.StartUtc).Select(r => r.RelativePath).ToList();

        // The one-line check. While nothing is checked it says so.
        internal string Summary
        {
            get
            {
                var checkedRows = Checked.ToList();
                if (checkedRows.Count == 0)
                {
                    return Loc.Str("Records_None");
                }

                var start = checkedRows.Min(r => r.File.StartUtc).ToLocalTime();
                // The end is the latest EndUtc, which need not belong to the latest-starting row.
                var end = checkedRows.Max(r => r.EndUtc).ToLocalTime();
                // The date is repeated only when the end falls on another local day. For example,
                // 05-03 23:10:00 to 01:00 the next day shows the finish as "05-04 01:00:00".
                var finish = end.Date == start.Date ? end.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
                                                    : end.ToString("MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                return Loc.Format("Records_Summary", checkedRows.Count,
                    start.ToString("MM-dd HH:mm:ss", CultureInfo.InvariantCulture), finish,
                    RecordRow.Duration(end - start));
            }
        }

        // — gestures —

        internal void OnRowChecked(RecordRow row, bool value)
        {
            if (_applying)
            {
                return;
            }

            // A row that is already checked counts twice here. That is harmless, since only the
            // minimum and maximum are taken.
            if (value && !Fits(Checked.Concat(new[] { row })))
            {
                return; // Unreachable through the checkbox: a vetoed one is disabled.
            }

            row.SetChecked(value);
            Changed();
        }

        // Checks or clears a whole day, but only checks it if it still fits on screen together.
        // The test is the same one Refresh reports its state from, so the test and the display
        // cannot disagree.
        internal void OnDayChecked(RecordDay day, bool value)
        {
            if (_applying)
            {
                return;
            }

            var rows = Rows.Where(r => ReferenceEquals(r.Day, day)).ToList();
            // All or nothing. If the day together with the current checks does not fit, a request
            // to check ends with every row of the day cleared, including rows that were already
            // checked.
            var allowed = value && Fits(Checked.Concat(rows));

            foreach (var row in rows)
            {
                row.SetChecked(allowed);
            }

            Changed();
        }

        private void Changed()
        {
            Refresh();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }

        // — validity —

        // Recomputed whenever the checks change. Taken onto the rows, never computed
        // in the setter: the picker reads it back while its own checkbox is still mid-toggle, so
        // a computation in there answers on the old state.
        private void Refresh()
        {
            var checkedRows = Checked.ToList();

            foreach (var row in Rows)
            {
                // A record that cannot join the selection stays enabled while it is checked, so
                // the box can always be switched off again.
                row.CanCheck = row.IsChecked || Fits(checkedRows.Concat(new[] { row }));
            }

            foreach (var day in _days.Values)
            {
                var rows = Rows.Where(r => ReferenceEquals(r.Day, day)).ToList();
                var mine = rows.Count(r => r.IsChecked);

                // A header whose records cannot join the selection together is disabled - the
                // same judgement a record gets, applied to the group.
                day.SetState(
                    mine == 0 ? (bool?)false : (mine == rows.Count ? (bool?)true : null),
                    mine > 0 || Fits(checkedRows.Concat(rows)));
            }
        }

        // The recordings together span at most MaxSpan.
        private static bool Fits(IEnumerable<RecordRow> rows)
        {
            // An empty selection always fits.
            var checkedRows = rows.ToList();
            if (checkedRows.Count == 0)
            {
                return true;
            }

            var start = checkedRows.Min(r => r.File.StartUtc);
            var end = checkedRows.Max(r => r.EndUtc);
            // Inclusive: records running from 00:00 to 24:00 span exactly MaxSpan and still fit.
            return end - start <= MaxSpan;
        }

        // — paths —

        // Folder root with exactly one trailing separator - and this is all it means: it is
        // compared as text against the start of a path, which is sufficient only because the
        // root has been through Path.GetFullPath and Windows path text is case-insensitive.
        // Never use it for any other comparison such as testing an exact path -
        // StartsWith("C:\Log") is true for "C:\Logbook".
        private static string Prefix(string root)
        {
            // An empty prefix makes Relative return every path unchanged.
            if (string.IsNullOrWhiteSpace(root))
            {
                return "";
            }

            try
            {
                // Normalised: a drive without one ("C:"), a forward slash or a doubled backslash
                // would otherwise make the prefix wrong.
                return Path.GetFullPath(root).TrimEnd('\\') + "\\";
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException ||
                                       ex is PathTooLongException)
            {
                // Not valid as given: nothing is reported relative.
                return "";
            }
        }

        // The path unchanged if it is somewhere else entirely.
        private static string Relative(string prefix, string path)
        {
            // Example: prefix "C:\Log\" and path "c:\log\a\b.bin" give "a\b.bin".
            return prefix.Length > 0 && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? path.Substring(prefix.Length)
                : path;
        }
    }
}
