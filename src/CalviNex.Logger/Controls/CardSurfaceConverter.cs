using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using UI.ViewKit;

namespace CalviNex.Logger.Controls
{
    /// <summary>
    /// Card surfaces bind their gradient's end stop through this converter: in the dark
    /// theme the bound brush passes through, in the light theme the surface is white.
    /// </summary>
    public sealed class CardSurfaceConverter : IValueConverter
    {
        /// <summary>
        /// The theme is read only when the binding converts, so the result reflects whatever theme
        /// was current at that moment.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            ThemeService.IsDark ? value : Brushes.White;

        /// <summary>
        /// One-way only. A two-way binding through this converter throws here.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
