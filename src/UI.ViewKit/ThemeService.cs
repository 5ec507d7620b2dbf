/*
 * Switches the application among theme families, each with a light and a dark DevExpress theme
 * name. Apply resolves the family code and records IsDark and CurrentThemeName. It then sets the
 * DevExpress application theme, passes the dark flag to ViewTheme, and raises ThemeChanged last,
 * so handlers see the new state. AvailableFamilies lists the choices for a picker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.Xpf.Core;

namespace UI.ViewKit
{
    public static class ThemeService
    {
        public const string FamilyWin11 = "Win11";
        public const string FamilyOffice2019 = "Office2019";
        public const string DefaultFamily = FamilyWin11;

        private static readonly ThemeFamilyChoice[] Families = new[]
        {
            new ThemeFamilyChoice(FamilyWin11, "Windows 11", "Win11Light", "Win11Dark"),
            new ThemeFamilyChoice(FamilyOffice2019, "Office 2019", "Office2019White", "Office2019Black"),
        };

        public static bool IsDark { get; private set; }

        /// <summary>
        /// Names the first family's light theme until Apply runs.
        /// </summary>
        public static string CurrentThemeName { get; private set; } = Families[0].LightThemeName;

        public static event EventHandler ThemeChanged;

        public static IEnumerable<ThemeFamilyChoice> AvailableFamilies()
        {
            // Returns a copy, so callers cannot replace entries of the private array.
            return Families.ToArray();
        }

        public static void Apply(string family, bool dark)
        {
            var choice = Find(family);
            IsDark = dark;
            CurrentThemeName = dark ? choice.DarkThemeName : choice.LightThemeName;
            ApplicationThemeHelper.ApplicationThemeName = CurrentThemeName;
            ViewTheme.Set(dark);
            ThemeChanged?.Invoke(null, EventArgs.Empty);
        }

        private static ThemeFamilyChoice Find(string family)
        {
            // Codes compare case-insensitively and a null or unknown code falls back to the first
            // family: Apply("win11", true) picks "Win11Dark", and Apply("Other", false) picks
            // "Win11Light".
            return Families.FirstOrDefault(item => string.Equals(item.Code, family, StringComparison.OrdinalIgnoreCase))
                ?? Families[0];
        }
    }

    public sealed class ThemeFamilyChoice
    {
        public ThemeFamilyChoice(string code, string displayName, string lightThemeName, string darkThemeName)
        {
            Code = code;
            DisplayName = displayName;
            LightThemeName = lightThemeName;
            DarkThemeName = darkThemeName;
        }

        public string Code { get; }

        public string DisplayName { get; }

        public string LightThemeName { get; }

        public string DarkThemeName { get; }

        public override string ToString() { return DisplayName; }
    }
}
