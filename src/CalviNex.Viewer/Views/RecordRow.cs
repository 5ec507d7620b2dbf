using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using CalviNex.Core.Logging;
using CalviNex.Core.Reading;

namespace CalviNex.Viewer.Views
{
    // One day's heading. Its check is the recordings beneath it, taken as one.
    // Three states, because a day can be part-checked.
    public sealed class RecordDay : INotifyPropertyChanged
    {
        private readonly RecordList _owner;
        /// <summary>
        /// Starts unchecked. Only SetState, driven by the list's Refresh, changes it.
        /// </summary>
        private bool? _isChecked = false;
        private bool _canCheck = true;

        internal RecordDay(RecordList owner, DateTime date)
        {
            _owner = owner;
            Date = date;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public DateTime Date { get; }
        public string Text => Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        public bool? IsChecked => _isChecked;
        internal void Toggle()
        {
            // Unchecked or part-checked asks to check the whole day; fully checked asks to clear
            // it.
            _owner.OnDayChecked(this, _isChecked != true);
        }

        // Disabled when none of its recordings may join the selection. Without this the
        // header stays active, a click there does nothing, and the asymmetry with a single
        // record is exactly what the spec forbids: one gesture, one outcome, at every level.
        public bool CanCheck => _canCheck;

        /// <summary>
        /// Both properties are raised on every call, even when neither value changed.
        /// </summary>
        internal void SetState(bool? isChecked, bool canCheck)
        {
            _isChecked = isChecked;
            _canCheck = canCheck;
            Raise(nameof(IsChecked));
            Raise(nameof(CanCheck));
        }

        private void Raise(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    // A day heading shows its header, a recording its checkbox and times.
    public sealed class RecordDayConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Without a lookup, a day named only by its text converts to null.
        /// </summary>
        internal Func<string, RecordDay> Lookup { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is RecordDay day)
            {
                return day;
            }

            // A detached clone names its day by text only; resolved back against the
            // real layout's own days.
            return value is string text && Lookup != null ? Lookup(text) : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    // One recording in the picker. Checking goes through here rather than the checkbox acting
    // on its own, because whether a row may be checked depends on every other row checked.
    public sealed class RecordRow : INotifyPropertyChanged
    {
        private readonly RecordList _owner;
        private bool _isChecked;
        private bool _canCheck = true;

        internal RecordRow(RecordList owner, RecordedFile file, RecordDay day, string relativePath)
        {
            _owner = owner;
            File = file;
            Day = day;
            RelativePath = relativePath;
            // Row count times the actual period. Example: 36,000 rows at 100 ms is 3,600,000 ms,
            // so the end is one hour after the start. The result is rounded to whole ticks.
            EndUtc = file.StartUtc.AddTicks(
                (long)Math.Round(file.Rows * file.Header.ActualPeriodMs * TimeSpan.TicksPerMillisecond));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        internal RecordedFile File { get; }
        internal string RelativePath { get; }
        internal DateTime EndUtc { get; }
        public RecordDay Day { get; }

        // Groups the tree displays against.
        public string DayText => Day.Text;

        public long StartTicks => File.StartUtc.Ticks;

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // The setter never writes the field itself; the list decides and calls SetChecked.
                // The raise that follows lets a vetoed checkbox read back the real value and snap
                // back.
                _owner.OnRowChecked(this, value);
                Raise(nameof(IsChecked));
            }
        }

        public bool CanCheck
        {
            get => _canCheck;
            internal set
            {
                // Refresh assigns this on every row; the guard keeps notifications to the rows
                // that actually changed.
                if (_canCheck == value)
                {
                    return;
                }

                _canCheck = value;
                Raise(nameof(CanCheck));
            }
        }

        public string TimeText
        {
            // Shown in this machine's time.
            get
            {
                var start = File.StartUtc.ToLocalTime();
                return start.ToString("HH:mm", CultureInfo.InvariantCulture)
                    + "–" + EndUtc.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
            }
        }

        public string LengthText => Duration(EndUtc - File.StartUtc);

        public string SizeText => Size(File.Bytes);

        // Shown on the file name.
        public string ToolTipText
        {
            get
            {
                // Touches the file system on every read of the tooltip.
                var async = System.IO.File.Exists(ZaltevexFileNames.AsyncPathFor(File.Path));
                return Loc.Format("Records_Tip", Path.GetFileName(File.Path),
                    File.Header.ActualPeriodMs.ToString("0.###", CultureInfo.InvariantCulture),
                    File.Header.ChannelCount + 1, File.Rows.ToString("N0", CultureInfo.InvariantCulture),
                    async ? Loc.Str("Records_TipAsync") : "");
            }
        }

        // Sets the check without the list's veto.
        internal void SetChecked(bool value)
        {
            // Setting the value it already has raises nothing.
            if (_isChecked == value)
            {
                return;
            }

            _isChecked = value;
            Raise(nameof(IsChecked));
        }

        internal static string Duration(TimeSpan span)
        {
            // Clamped to zero, so a record whose end comes before its start reads 0:00:00.
            if (span < TimeSpan.Zero)
            {
                span = TimeSpan.Zero;
            }

            // Not TimeSpan's own format: that one rolls hours over into days. This grows as it
            // is needed instead.
            return ((int)span.TotalHours).ToString(CultureInfo.InvariantCulture) + ":" + span.ToString(@"mm\:ss", CultureInfo.InvariantCulture);
        }

        private static string Size(long bytes)
        {
            // Binary thresholds. Example: 1,572,864 bytes gives "1.5 MB", and 2,048 bytes gives "2
            // KB". Anything below one MiB is shown in KB.
            if (bytes >= 1024.0 * 1024 * 1024)
            {
                return (bytes / (1024.0 * 1024 * 1024)).ToString("0.00", CultureInfo.InvariantCulture) + " GB";
            }

            if (bytes >= 1024.0 * 1024)
            {
                return (bytes / (1024.0 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            }

            return (bytes / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB";
        }

        private void Raise(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
