/*
 * Builds the list of languages a picker can offer. Each candidate culture name is resolved, and it
 * is kept only if its language is English or it has its own resource set. Each kept entry pairs
 * the name with its native display name, first letter upper-cased. LanguageChoice keeps the
 * culture name for storing and the display name for the UI, and its ToString lets a list show the
 * native name directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;

namespace UI.ViewKit
{
    public static class LanguageCatalog
    {
        public static IList<LanguageChoice> Available(ResourceManager resources, IEnumerable<string> candidates)
        {
            var choices = new List<LanguageChoice>();
            foreach (var name in candidates)
            {
                CultureInfo culture;
                // Unknown or malformed names throw CultureNotFoundException and are skipped, so
                // one bad entry does not empty the list.
                try { culture = CultureInfo.GetCultureInfo(name); }
                catch (CultureNotFoundException) { continue; }
                if (HasResources(resources, culture))
                    choices.Add(new LanguageChoice(name, Capitalize(culture.NativeName)));
            }
            return choices;
        }

        private static bool HasResources(ResourceManager resources, CultureInfo culture)
        {
            // Any culture of the English language, e.g. "en-GB", qualifies without a lookup.
            if (string.Equals(culture.TwoLetterISOLanguageName, "en", StringComparison.OrdinalIgnoreCase))
                return true;   // neutral fallback
            // With tryParents false, only the culture's own resources count, so the neutral
            // resources alone do not make a culture available.
            try { return resources.GetResourceSet(culture, true, false) != null; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Upper-cases only the first character under invariant rules, e.g. "français" becomes
        /// "Français"; null or empty text is returned unchanged.
        /// </summary>
        private static string Capitalize(string text)
        {
            return string.IsNullOrEmpty(text)
                ? text
                : char.ToUpper(text[0], CultureInfo.InvariantCulture) + text.Substring(1);
        }
    }

    public sealed class LanguageChoice
    {
        internal LanguageChoice(string cultureName, string displayName)
        {
            CultureName = cultureName;
            DisplayName = displayName;
        }

        public string CultureName { get; }

        public string DisplayName { get; }

        public override string ToString() { return DisplayName; }
    }
}
