/*
 * Runs a modal dialog that edits the shared UI settings and the logger's tray notification flag.
 * Edit reads the stored shared options into _shared, Load copies them and the tray flag into the
 * controls, and ShowDialog waits for the user. OnAccept writes the control values back into
 * _shared and sets a true result. Edit then hands out _shared and the checkbox state, or null and
 * the unchanged flag on cancel.
 */
using System.Linq;
using System.Windows;
using DevExpress.Xpf.Core;
using UI.ViewKit;

namespace CalviNex.Logger.Views
{
    /// <summary>
    /// The cross-application UI settings (language, theme family, dark theme) plus the logger's own tray
    /// notification toggle. The shared pieces come from UI.ViewKit.SharedUiOptions.
    /// </summary>
    public partial class OptionsWindow : ThemedWindow
    {
        /// <summary>
        /// Set by Edit before Load runs, and updated in place by OnAccept.
        /// </summary>
        private SharedUiOptions _shared;

        public OptionsWindow()
        {
            InitializeComponent();
            language.ItemsSource = LocalizationService.AvailableLanguages();
            themeFamily.ItemsSource = ThemeService.AvailableFamilies().ToList();
        }

        /// <summary>Shows the dialog. On accept, fills the edited shared options and the tray flag;
        /// returns whether the user accepted.</summary>
        internal static bool Edit(Window owner, bool trayNotifications, out SharedUiOptions shared, out bool tray)
        {
            var w = new OptionsWindow { Owner = owner, _shared = SharedUiOptions.Read() };
            w.Load(w._shared, trayNotifications);
            var accepted = w.ShowDialog() == true;
            shared = accepted ? w._shared : null;
            tray = accepted ? w.trayNotify.IsChecked == true : trayNotifications;
            return accepted;
        }

        private void Load(SharedUiOptions shared, bool trayNotifications)
        {
            trayNotify.IsChecked = trayNotifications;

            // The cast needs the list set in the constructor to be an IList; an unknown saved
            // culture falls back to the first entry.
            var languages = (System.Collections.Generic.IList<LanguageChoice>)language.ItemsSource;
            language.SelectedItem = languages.FirstOrDefault(item => item.CultureName == shared.Language)
                                    ?? languages.FirstOrDefault();

            var families = (System.Collections.Generic.IList<ThemeFamilyChoice>)themeFamily.ItemsSource;
            themeFamily.SelectedItem = families.FirstOrDefault(item => item.Code == shared.ThemeFamily)
                                       ?? families.FirstOrDefault();

            // Index 1 means dark, matching the check in OnAccept.
            theme.SelectedIndex = shared.DarkTheme ? 1 : 0;
        }

        private void OnAccept(object sender, RoutedEventArgs e)
        {
            if (language.SelectedItem is LanguageChoice selectedLanguage)
            {
                _shared.Language = selectedLanguage.CultureName;
            }
            // With no family selected, the stored value becomes "Win11".
            _shared.ThemeFamily = (themeFamily.SelectedItem as ThemeFamilyChoice)?.Code ?? "Win11";
            _shared.DarkTheme = theme.SelectedIndex == 1;
            DialogResult = true;
        }

        private void OnRestoreDefaults(object sender, RoutedEventArgs e)
        {
            if (DXMessageBox.Show(this, Loc.Str("OptionsDefaultsConfirm"), Loc.Str("Ui_Options"),
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }
            // Only the controls are reset; _shared changes when the dialog is accepted, so
            // cancelling afterwards keeps the old settings.
            Load(new SharedUiOptions(), new Services.LoggerUiOptions().TrayNotifications);
        }
    }
}
