/*
 * Turns a bound group value into its display text, one way only: the title from Lookup, or a
 * localized group label when no title is available.
 */
using System;
using System.Globalization;
using SWD = System.Windows.Data;

namespace CalviNex.Viewer.Views
{
    public sealed class ChartGroupConverter : SWD.IValueConverter
    {
        // Maps a group number to its chart title: group i is chart i.
        internal Func<int, string> Lookup { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value is formatted and parsed with the invariant culture. Only when Lookup is
            // set and the value parses as an integer does the lookup run.
            if (Lookup != null && int.TryParse(System.Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                return Lookup(n);
            // A non-integer value or a missing Lookup shows the raw value in the localized label.
            return Loc.Format("Signals_Group", value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
