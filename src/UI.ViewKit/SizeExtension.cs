using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace UI.ViewKit
{
    // {loc:Size key} gives a FontSize, Width or Height a localized value. A key that
    // is missing, or whose value does not parse as a positive double, resolves to
    // Fallback so a damaged catalog cannot collapse a control to zero size.
    [MarkupExtensionReturnType(typeof(double))]
    public sealed class SizeExtension : MarkupExtension
    {
        public SizeExtension() { }

        public SizeExtension(string key) { Key = key; }

        [ConstructorArgument("key")]
        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // An empty key returns the constant directly. There is no binding, so a language
            // change does not touch it.
            if (string.IsNullOrEmpty(Key))
                return SizeConverter.Fallback;
            // Binds to the source's indexer. Refresh raises "Item[]", which makes WPF re-read the
            // key and run the converter again.
            var binding = new Binding("[" + Key + "]")
            {
                Source = LocalizationSource.Instance,
                Mode = BindingMode.OneWay,
                Converter = SizeConverter.Instance,
            };
            return binding.ProvideValue(serviceProvider);
        }
    }

    public sealed class SizeConverter : IValueConverter
    {
        public const double Fallback = 13.0;

        public static readonly SizeConverter Instance = new SizeConverter();

        private SizeConverter() { }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value as string;
            if (string.IsNullOrEmpty(text))
                return Fallback;
            double parsed;
            // Invariant culture means catalog values use "." as the decimal point whatever the UI
            // language. Float style does not accept thousands separators.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                return Fallback;
            // "0" and "-2" both give 13.
            return parsed > 0 ? parsed : Fallback;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
