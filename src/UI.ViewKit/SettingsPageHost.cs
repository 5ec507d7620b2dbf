/*
 * Runs a group of settings pages against one model. Load pushes the model into every page, and
 * Commit asks each page in order to write it back. Confirm and Warn show message boxes whose text
 * and title come from ViewText keys.
 */
using System.Collections.Generic;
using System.Windows;

namespace UI.ViewKit
{
    public static class SettingsPageHost
    {
        public static void Load<T>(IEnumerable<ISettingsPage<T>> pages, T model)
        {
            foreach (var page in pages)
                page.Load(model);
        }

        public static bool Commit<T>(Window owner, string titleKey, IEnumerable<ISettingsPage<T>> pages, T model)
        {
            foreach (var page in pages)
            {
                string error;
                // The first failing page ends the loop, so later pages are not committed; a page
                // that fails without a message gets the generic read-failure text.
                if (!page.Commit(model, out error))
                {
                    Warn(owner, titleKey, error ?? ViewText.Str("Options_Msg_ReadFailed"));
                    return false;
                }
            }
            return true;
        }

        public static bool Confirm(Window owner, string messageKey, string titleKey)
        {
            return MessageBox.Show(owner, ViewText.Str(messageKey), ViewText.Str(titleKey),
                MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
        }

        public static void Warn(Window owner, string titleKey, string message)
        {
            MessageBox.Show(owner, message, ViewText.Str(titleKey),
                MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
    }
}
