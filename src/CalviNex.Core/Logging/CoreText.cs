using System;
using System.Globalization;
using System.Resources;

namespace CalviNex.Core.Logging
{
    /// <summary>In-code string lookup with a fallback: a missing resource degrades to a
    /// marked placeholder rather than breaking the file format.</summary>
    internal static class CoreText
    {
        private static readonly ResourceManager Resources =
            new ResourceManager("CalviNex.Core.Resources.CoreText", typeof(CoreText).Assembly);

        /// <summary>The localized text, or a marked placeholder when no resource is loaded.</summary>
        public static string Get(string key)
        {
            // GetString gives null for a key missing from loaded resources and throws when no
            // resource set exists. Both cases give the same placeholder.
            try { return Resources.GetString(key, CultureInfo.CurrentUICulture) ?? "!!" + key + "!!"; }
            catch (MissingManifestResourceException) { return "!!" + key + "!!"; }
        }

        /// <summary>String.Format with the invariant culture: format strings hold numbers
        /// ({0}), never current-culture separators.</summary>
        public static string Format(string key, params object[] args)
        {
            string format = Get(key);
            // Translated text with unbalanced braces, or an index past args, throws here.
            try { return string.Format(CultureInfo.InvariantCulture, format, args); }
            catch (FormatException) { return format; } // a placeholder passes through unformatted
        }
    }
}
