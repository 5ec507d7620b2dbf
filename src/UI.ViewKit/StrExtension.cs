/*
 * Markup extension that binds the target property one-way to LocalizationSource's indexer for Key,
 * so the text changes whenever the source signals a refresh. An empty key returns an empty string
 * and creates no binding.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace UI.ViewKit
{
    [MarkupExtensionReturnType(typeof(string))]
    public sealed class StrExtension : MarkupExtension
    {
        public StrExtension() { }

        public StrExtension(string key) { Key = key; }

        [ConstructorArgument("key")]
        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (string.IsNullOrEmpty(Key))
                return string.Empty;
            var binding = new Binding("[" + Key + "]")
            {
                Source = LocalizationSource.Instance,
                Mode = BindingMode.OneWay,
            };
            return binding.ProvideValue(serviceProvider);
        }
    }
}
