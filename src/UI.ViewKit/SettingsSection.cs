/*
 * Pairs a settings group with its navigator node. PagesOf takes such pairs and returns the pages
 * of a given type, skipping nodes whose page is null or of another type.
 */
using System.Collections.Generic;
using System.Linq;

namespace UI.ViewKit
{
    public sealed class SettingsSectionPage
    {
        public SettingsSectionPage(SettingsGroup group, SettingsPageNode node)
        {
            Group = group;
            Node = node;
        }

        public SettingsGroup Group { get; }

        public SettingsPageNode Node { get; }
    }

    public static class SettingsSection
    {
        public static IEnumerable<T> PagesOf<T>(IEnumerable<SettingsSectionPage> pages) where T : class
        {
            return pages.Select(p => p.Node.Page as T).Where(p => p != null);
        }
    }
}
