/*
 * Modal dialog that edits language, theme family, light or dark theme, and the number of value
 * decimal places. Edit seeds the selectors from the shared and viewer settings objects and shows
 * the window. OnAccept writes the selections back into those same objects and closes with true.
 * Applying or saving the settings is left to the caller.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using DevExpress.Xpf.Core;
using UI.ViewKit;

namespace CalviNex.Viewer.Views
{
    /// <summary>옵션 창 — 뷰어가 소유한 보기 옵션(언어/테마/소수점 자릿수)을 한곳에서 고칩니다.</summary>
    public partial class OptionsWindow : ThemedWindow
    {
        private SharedUiOptions _shared = null!;
        private ViewerSettings _viewer = null!;

        public OptionsWindow()
        {
            InitializeComponent();
            language.ItemsSource = LocalizationService.AvailableLanguages();
            themeFamily.ItemsSource = ThemeService.AvailableFamilies().ToList();
            // Offers 0 through 10 decimal places.
            decimals.ItemsSource = Enumerable.Range(0, 11).ToList();
        }

        /// <summary>옵션을 편집하여 확정이면 true — 적용/저장은 호출측이 합니다.</summary>
        internal static bool Edit(System.Windows.Window owner, SharedUiOptions shared, ViewerSettings viewer)
        {
            var window = new OptionsWindow { Owner = owner, _shared = shared, _viewer = viewer };
            // Clamps the stored value to 0..MaxDecimals before showing it; for example, -2 is
            // shown as 0.
            window.decimals.EditValue = Math.Max(0, Math.Min(SignalRow.MaxDecimals, viewer.ValueDecimals));
            // When the stored language or family is not in the list, the first item is selected.
            var languages = (System.Collections.Generic.IList<LanguageChoice>)window.language.ItemsSource;
            window.language.SelectedItem = languages.FirstOrDefault(i => i.CultureName == shared.Language)
                                           ?? languages.FirstOrDefault();
            var families = (System.Collections.Generic.IList<ThemeFamilyChoice>)window.themeFamily.ItemsSource;
            window.themeFamily.SelectedItem = families.FirstOrDefault(i => i.Code == shared.ThemeFamily)
                                              ?? families.FirstOrDefault();
            // Index 0 means light and 1 means dark, and OnAccept reads it the same way.
            window.theme.SelectedIndex = shared.DarkTheme ? 1 : 0;
            return window.ShowDialog() == true;
        }

        private void OnAccept(object sender, RoutedEventArgs e)
        {
            // The language stays unchanged if nothing is selected, while the theme family falls
            // back to "Win11".
            if (language.SelectedItem is LanguageChoice choice)
                _shared.Language = choice.CultureName;
            _shared.ThemeFamily = themeFamily.SelectedItem is ThemeFamilyChoice family ? family.Code : "Win11";
            _shared.DarkTheme = theme.SelectedIndex == 1;
            // Decimal places are written only when the editor value parses as an integer;
            // otherwise the previous value stays.
            if (int.TryParse(Convert.ToString(decimals.EditValue, CultureInfo.InvariantCulture), out var places))
                _viewer.ValueDecimals = places;
            DialogResult = true;
        }
    }
}
