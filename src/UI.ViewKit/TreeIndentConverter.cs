using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace UI.ViewKit
{
    /// <summary>
    /// Maps a navigation node's Depth to a left margin, so nested pages sit
    /// visibly inside the parent's group rather than at the same indent.
    /// </summary>
    public sealed class TreeIndentConverter : IValueConverter
    {
        /// <summary>
        /// 16 per level, so Depth 2 gives a left margin of 32.
        /// </summary>
        private const double Step = 16.0;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int depth = 0;

            if (value is int)
            {
                depth = (int)value;
            }
            else if (value != null)
            {
                // Other types are parsed from their text. Unparsable text leaves depth at 0, as
                // does null.
                int.TryParse(value.ToString(), out depth);
            }

            if (depth < 0)
            {
                // Negative depths are clamped to 0, so the margin never goes negative.
                depth = 0;
            }

            return new Thickness(depth * Step, 0, 0, 0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only: a margin is never mapped back to a depth.
            throw new NotSupportedException();
        }
    }
}
