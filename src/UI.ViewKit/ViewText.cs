/*
 * Central string lookup for the UI. Str and TryStr search the registered ResourceManagers in
 * registration order, using the current culture, and return the first value that is not null. When
 * no source has the key, Str returns it wrapped as "!!key!!", so gaps show on screen. Register and
 * SetCulture both finish by refreshing LocalizationSource, so bound text reads again. Readers copy
 * the array and culture into locals, so they take no lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;

namespace UI.ViewKit
{
    // Scope: this class carries the shared control wording. A shell adds its own source
    // explicitly through Register(); lookups try each registered source in order.
    public static class ViewText
    {
        private static readonly object Gate = new object();

        /// <summary>
        /// Register replaces this array rather than changing it, so a reader's copy stays
        /// consistent while a new source is added.
        /// </summary>
        private static ResourceManager[] _sources = new[]
        {
            new ResourceManager("UI.ViewKit.Resources.Strings", typeof(ViewText).Assembly),
        };

        private static CultureInfo _culture = CultureInfo.GetCultureInfo("en");

        public static CultureInfo Culture { get { return _culture; } }

        public static void Register(ResourceManager resources)
        {
            if (resources == null)
                throw new ArgumentNullException("resources");
            lock (Gate)
            {
                // Sources match by base name with ordinal comparison; a duplicate returns before
                // the refresh, so nothing is re-read.
                foreach (var existing in _sources)
                    if (string.Equals(existing.BaseName, resources.BaseName, StringComparison.Ordinal))
                        return;   // already registered
                // New sources go last, so the built-in strings win for keys that both define.
                _sources = new List<ResourceManager>(_sources) { resources }.ToArray();
            }
            LocalizationSource.Instance.Refresh();
        }

        public static void SetCulture(CultureInfo culture)
        {
            if (culture == null)
                throw new ArgumentNullException("culture");
            _culture = culture;
            LocalizationSource.Instance.Refresh();
        }

        public static string Str(string key)
        {
            if (string.IsNullOrEmpty(key))
                return string.Empty;
            var sources = _sources;
            var culture = _culture;
            foreach (var source in sources)
            {
                try
                {
                    var value = source.GetString(key, culture);
                    if (value != null)
                        return value;
                }
                catch (Exception) { /* fall through to the next source */ }
            }
            // Example: Str("Save") with no source defining it returns "!!Save!!".
            return "!!" + key + "!!";
        }

        public static bool TryStr(string key, out string text)
        {
            text = null;
            if (string.IsNullOrEmpty(key))
                return false;
            var sources = _sources;
            var culture = _culture;
            foreach (var source in sources)
            {
                try
                {
                    text = source.GetString(key, culture);
                    if (text != null)
                        return true;
                }
                catch (Exception) { /* fall through to the next source */ }
            }
            return false;
        }

        public static string Format(string key, params object[] args)
        {
            var pattern = Str(key);
            if (args == null || args.Length == 0)
                return pattern;
            // Formats with the UI culture rather than the thread culture; a pattern with bad
            // placeholders, or more placeholders than args, is returned unformatted instead of
            // throwing.
            try { return string.Format(_culture, pattern, args); }
            catch (FormatException) { return pattern; }
        }
    }
}
