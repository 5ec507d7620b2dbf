/*
 * Keeps the application's single string-table ResourceManager, registers it with ViewText, and
 * switches the UI language. Apply uses "en" when the name is empty or unknown. It sets both the
 * current thread's and the default UI culture, so threads created later match, and passes the
 * culture to ViewText before raising LanguageChanged. Loc forwards lookups to ViewText. Its static
 * constructor calls the empty EnsureRegistered, which forces LocalizationService's static
 * constructor, and therefore the registration, to run before any string is looked up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Threading;
using UI.ViewKit;

namespace CalviNex.Logger
{
    public static class LocalizationService
    {
        private const string BaseName = "CalviNex.Logger.Resources.Strings";

        public const string DefaultCultureName = "en";

        /// <summary>
        /// AvailableLanguages checks only these culture names.
        /// </summary>
        private static readonly string[] CandidateCultures = { DefaultCultureName, "ko" };

        private static readonly ResourceManager Resources =
            new ResourceManager(BaseName, typeof(LocalizationService).Assembly);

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
                culture = CultureInfo.GetCultureInfo(
                    string.IsNullOrEmpty(cultureName) ? DefaultCultureName : cultureName);
            }
            catch (CultureNotFoundException)
            {
                culture = CultureInfo.GetCultureInfo(DefaultCultureName);
            }
            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            ViewText.SetCulture(culture);
            EventHandler h = LanguageChanged;
            if (h != null) h(null, EventArgs.Empty);
        }

        public static IList<LanguageChoice> AvailableLanguages()
        {
            return LanguageCatalog.Available(Resources, CandidateCultures);
        }

        /// <summary>
        /// Intentionally empty: calling it only triggers the static constructor above.
        /// </summary>
        public static void EnsureRegistered() { }
    }

    internal static class Loc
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
