using System;
using System.Globalization;
using System.Windows.Data;

namespace CalviNex.Logger.Views
{
    /// <summary>
    /// Subtracts a fixed bottom margin from the window height, never going below zero, so the viewer
    /// fills the rest of the window.
    /// </summary>
    public sealed class FillHeightConverter : IValueConverter
    {
        private const double BottomMargin = 10;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-double input such as an unset binding gives 0; a height of 5 gives 0 rather than
            // -5, and 600 gives 590.
            return value is double h ? Math.Max(0, h - BottomMargin) : 0d;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
