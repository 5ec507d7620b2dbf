/*
 * Toggles a collapsible section from a button click: the button's Tag names a content element in
 * the host's namescope, whose visibility flips while the button's glyph switches between the
 * expanded and collapsed arrows.
 */
using System.Windows;
using System.Windows.Controls;

namespace UI.ViewKit
{
    public static class SectionToggle
    {
        private const string Expanded = "▾";
        private const string Collapsed = "▸";

        public static void Handle(FrameworkElement host, object sender)
        {
            if (host == null)
            {
                return;
            }

            Button button = sender as Button;

            if (button == null)
            {
                return;
            }

            string name = button.Tag as string;

            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            UIElement content = host.FindName(name) as UIElement;

            if (content == null)
            {
                return;
            }

            // Any state other than Visible, including Hidden, counts as closed, so the click shows
            // the section.
            bool showing = content.Visibility != Visibility.Visible;

            content.Visibility = showing ? Visibility.Visible : Visibility.Collapsed;
            button.Content = showing ? Expanded : Collapsed;
        }
    }
}
