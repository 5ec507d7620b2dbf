using CalviNex.Core.Analysis;
using CalviNex.Core.Reading;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace CalviNex.Viewer.Views
{
    public sealed class SignalRow : INotifyPropertyChanged
    {
         /// <summary>
         /// The row's display number. It is assigned by whoever holds the list.
         /// </summary>
         private int _number;
        // The chart number is part of each channel setting rather than deduced from which list
        // holds it. A channel lives in exactly one list, but what the row knows of
        // itself is the authority - the value round-trips unchanged into the next layout file, so
        // a rendering can never silently move Chart 2's channels to Chart 1.
        private int _chart = 1;
        private bool _visible = true;
        private Color _color = Colors.DodgerBlue;
        private string _signal = "";
        private int _lineSize = 1;
        private string _yAxis = AxisLeft;
        /// <summary>
        /// "-" is the same text Text returns for NaN or infinity, so an unset value and a failed
        /// figure read alike.
        /// </summary>
        private string _min = "-", _max = "-", _avg = "-";
        private string _cursorA = "-", _cursorB = "-";
        private string _spanMin = "-", _spanMax = "-", _spanAvg = "-";
        private string _peakHz = "-", _peak = "-";

        // Full precision on purpose, kept beside the display strings above - those change with
        // the display setting, this does not.
        public double LastMin { get; private set; } = double.NaN;
        /// <summary>
        /// NaN until SetStats runs; ClearStats puts both back to NaN.
        /// </summary>
        public double LastMax { get; private set; } = double.NaN;
        private Preprocess _preprocess;

        // The axis names the chart uses.
        public const string AxisLeft = "Y-Left";
        public const string AxisRight = "Y-Right";

        public event PropertyChangedEventHandler PropertyChanged;

        public int Number
        {
            get => _number;
            set => Set(ref _number, value);
        }

        public int Chart
        {
            get => _chart;
            set => Set(ref _chart, value);
        }

        public bool Visible
        {
            get => _visible;
            set => Set(ref _visible, value);
        }

        public Color Color
        {
            get => _color;
            set => Set(ref _color, value);
        }

        public string Signal
        {
            get => _signal;
            set => Set(ref _signal, value);
        }

        public int LineSize
        {
            get => _lineSize;
            set => Set(ref _lineSize, value);
        }

        public string YAxis
        {
            get => _yAxis;
            set => Set(ref _yAxis, value);
        }

        // Whole-record preprocess recipe.
        public Preprocess Preprocess
        {
            get => _preprocess;
            set => Set(ref _preprocess, value);
        }

        // Whole-record values, shown in the table.
        public string PeakHz
        {
            get => _peakHz;
            private set => Set(ref _peakHz, value);
        }

        public string Peak
        {
            get => _peak;
            private set => Set(ref _peak, value);
        }

        // The two come together, or not at all - a first bin and its value, or a dash and a
        // dash.
        public void SetPeak(double hz, double value)
        {
            PeakHz = Text(hz);
            Peak = Text(value);
        }

        public void ClearPeak()
        {
            PeakHz = "-";
            Peak = "-";
        }

        // Displayed channel values - the same numbers the header reads when the
        // cursor moves, so a row and the header can never disagree.
        public string Min
        {
            get => _min;
            private set => Set(ref _min, value);
        }

        public string Max
        {
            get => _max;
            private set => Set(ref _max, value);
        }

        public string Avg
        {
            get => _avg;
            private set => Set(ref _avg, value);
        }

        public string CursorA
        {
            get => _cursorA;
            private set => Set(ref _cursorA, value);
        }

        public string CursorB
        {
            get => _cursorB;
            private set => Set(ref _cursorB, value);
        }

        public string SpanMin
        {
            get => _spanMin;
            private set => Set(ref _spanMin, value);
        }

        public string SpanMax
        {
            get => _spanMax;
            private set => Set(ref _spanMax, value);
        }

        public string SpanAvg
        {
            get => _spanAvg;
            private set => Set(ref _spanAvg, value);
        }

        // A row plots against the right axis exactly when the toggle says so.
        public bool IsRight => _yAxis == AxisRight;

        /// <summary>
        /// Only the Placeholder factory sets this.
        /// </summary>
        public bool IsPlaceholder { get; private set; }

        public SignalRow()
        {
        }

        internal static SignalRow Placeholder(int chart)
        {
            // Hidden, with no signal. Only its chart number is meaningful.
            return new SignalRow {Chart = chart, IsPlaceholder = true, Visible = false};
        }

        // The scan's own whole-range figures, once per channel. Stored separately so a display
        // rounding never becomes the value the chart compares.
        public void SetStats(ChannelStats stats)
        {
            LastMin = stats.Min;
            LastMax = stats.Max;
            // Formatted with the decimals set at the time of the call. A later SetDecimals leaves
            // these strings unchanged until stats are set again.
            Min = Text(stats.Min);
            Max = Text(stats.Max);
            Avg = Text(stats.Mean);
        }

        public void ClearStats()
        {
            LastMin = double.NaN;
            LastMax = double.NaN;
            Min = Max = Avg = "-";
        }

        public void SetCursorValues(double a, double b, ChannelStats span)
        {
            CursorA = Text(a);
            CursorB = Text(b);
            SpanMin = Text(span.Min);
            SpanMax = Text(span.Max);
            SpanAvg = Text(span.Mean);
        }

        public void ClearCursorValues()
        {
            SpanMin = SpanMax = SpanAvg = "-";
            CursorA = CursorB = "-";
        }

        // Back to the persisted shape, and from it - the row is its own clone, so a setting cannot
        // escape into a live variable.
        public SignalSetting ToSetting()
        {
            return new SignalSetting
            {
                Chart = Chart,
                ChannelKey = Signal,
                Visible = Visible,
                ColorHex = string.Format(
                    CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", Color.R, Color.G, Color.B),
                LineSize = LineSize,
                RightAxis = IsRight,
                Preprocess = Preprocess,
            };
        }

        public static SignalRow From(SignalSetting setting)
        {
            Color color;
            try
            {
                color = (Color)(ColorConverter.ConvertFromString(setting.ColorHex) ?? Colors.DodgerBlue);   // no colour: as a broken one
            }
            catch (FormatException)
            {
                // A broken file still opens.
                color = Colors.DodgerBlue;
            }

            return new SignalRow
            {
                Chart = Math.Max(1, Math.Min(AnalysisCharts.MaxCharts, setting.Chart)),
                Signal = setting.ChannelKey ?? "",
                Visible = setting.Visible,
                Color = color,
                LineSize = Math.Max(1, Math.Min(5, setting.LineSize)),
                YAxis = setting.RightAxis ? AxisRight : AxisLeft,
                Preprocess = setting.Preprocess ?? Preprocess.None,
            };
        }

        // Rows report through here so the table owns how many digits are shown.
        internal const int MaxDecimals = 10;
        internal const int DefaultDecimals = 5;

        /// <summary>
        /// Static, so one setting applies to every row. Out-of-range input is clamped: 12 gives 10
        /// and -1 gives 0.
        /// </summary>
        internal static void SetDecimals(int decimals) =>
            _format = Format(Math.Max(0, Math.Min(MaxDecimals, decimals)));

        private static string Format(int decimals) =>
            decimals == 0 ? "0" : "0." + new string('#', decimals);

        private static string _format = Format(DefaultDecimals); // the default until the layout says otherwise

        // Up to the set number of decimals, invariant culture.
        internal static string Text(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return "-";
            }

            // "0" rather than "-0" for a tiny negative: readers take it for being negative.
            var text = value.ToString(_format, CultureInfo.InvariantCulture);
            // With 5 decimals, -0.000001 formats as "-0" and is shown as "0".
            return text == "-0" ? "0" : text;
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // No event fires when the value is unchanged. Reference types such as Preprocess
            // compare through their own Equals.
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
