/*
 * Bindable row for one XY plot pair that raises PropertyChanged whenever a property changes value,
 * and converts to and from the stored setting. ToSetting writes the color as #RRGGBB and the axis
 * as a flag. From parses the color, clamps the line size to 1..5 and maps the flag back to an axis
 * name.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace CalviNex.Viewer.Views
{
    /// <summary>XY-Plot 그룹 대상 한 쌍 (X 신호, Y 신호, 표시, 색상) — 행 편집기의 행 바인딩 대상</summary>
    public sealed class XyPairRow : INotifyPropertyChanged
    {
        private int _number;
        private bool _visible = true;
        private Color _color = Colors.DodgerBlue;
        private string _x = "";
        private string _y = "";
        private int _lineSize = 1;
        /// <summary>
        /// The axis is kept as a name compared with SignalRow's constants; only the exact
        /// right-axis value counts as right.
        /// </summary>
        private string _yAxis = SignalRow.AxisLeft;
        
        public event PropertyChangedEventHandler? PropertyChanged;

        public int Number { get => _number; set => Set(ref _number, value); }
        public bool Visible { get => _visible; set => Set(ref _visible, value); }
        public Color Color { get => _color; set => Set(ref _color, value); }
        /// <summary>
        /// A null signal name is stored as an empty string.
        /// </summary>
        public string XSignal { get => _x; set => Set(ref _x, value ?? ""); }
        public string YSignal { get => _y; set => Set(ref _y, value ?? ""); }
        public int LineSize { get => _lineSize; set => Set(ref _lineSize, value); }
        public string YAxis { get => _yAxis; set => Set(ref _yAxis, value); }

        /// <summary>
        /// Computed from the axis name and has no change notification of its own.
        /// </summary>
        public bool IsRight => _yAxis == SignalRow.AxisRight;

        /// <summary>
        /// Alpha is dropped from the color: R=30, G=144, B=255 becomes "#1E90FF".
        /// </summary>
        public XyPairSetting ToSetting() => new()
        {
            XKey = XSignal,
            YKey = YSignal,
            Visible = Visible,
            ColorHex = string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", Color.R, Color.G, Color.B),
            LineSize = LineSize,
            RightAxis = IsRight,
        };

        public static XyPairRow From(XyPairSetting setting)
        {
            Color c;
            // A FormatException while parsing falls back to DodgerBlue.
            try { c = (Color)(ColorConverter.ConvertFromString(setting.ColorHex) ?? Colors.DodgerBlue); }
            catch (FormatException) { c = Colors.DodgerBlue; }
            // Line size is clamped, so 0 becomes 1 and 9 becomes 5. Number is not restored and
            // stays 0.
            return new XyPairRow
            {
                XSignal = setting.XKey, YSignal = setting.YKey, Visible = setting.Visible, Color = c,
                LineSize = Math.Max(1, Math.Min(5, setting.LineSize)),
                YAxis = setting.RightAxis ? SignalRow.AxisRight : SignalRow.AxisLeft,
            };
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
        {
            // Skips assignment and notification when the value is unchanged.
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
