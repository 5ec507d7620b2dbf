/*
 * Switches the viewer's UI language. A resource manager over the embedded string table is
 * registered with ViewText when the class is first used. Apply then sets the chosen culture on the
 * current thread, as the default for new threads and in ViewText, and only after that notifies
 * LanguageChanged listeners. Loc is a thin lookup wrapper whose static constructor calls the empty
 * EnsureRegistered, so LocalizationService's static constructor has run before any string is
 * looked up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Threading;
using UI.ViewKit;

namespace CalviNex.Viewer
{
    public static class LocalizationService
    {
        const string BaseName = "CalviNex.Viewer.Resources.Strings";
        public const string DefaultCultureName = "en";
        /// <summary>
        /// These are the cultures offered to LanguageCatalog when available languages are listed,
        /// with the default first.
        /// </summary>
        static readonly string[] CandidateCultures = { DefaultCultureName, "ko" };

        static readonly ResourceManager Resources =
            new ResourceManager(BaseName, typeof(LocalizationService).GetTypeInfo().Assembly);

        static LocalizationService()
        {
            ViewText.Register(Resources);
        }

        public static event EventHandler LanguageChanged;

        public static void Apply(string cultureName)
        {
            CultureInfo culture;
            try
            {
                culture = CultureInfo.GetCultureInfo(string.IsNullOrEmpty(cultureName)
                    ? DefaultCultureName
                    : cultureName);
            }
            catch (CultureNotFoundException)
            {
                // An unknown culture name falls back to the default culture instead of throwing,
                // so a culture is set in every case.
                culture = CultureInfo.GetCultureInfo(DefaultCultureName);
            }

            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;

            ViewText.SetCulture(culture);

            EventHandler handler = LanguageChanged;
            if (handler != null)
                handler(null, EventArgs.Empty);
        }

        public static IList<LanguageChoice> AvailableLanguages()
        {
            return LanguageCatalog.Available(Resources, CandidateCultures);
        }

        public static void EnsureRegistered()
        {
        }
    }

    static class Loc
    {
        static Loc()
        {
            LocalizationService.EnsureRegistered();
        }

        internal static string Str(string key)
        {
            return ViewText.Str(key);
        }

        internal static string Format(string key, params object[] args)
        {
            return ViewText.Format(key, args);
        }
    }
}
