using System.Collections.Generic;
using System.Windows;

namespace UI.ViewKit
{
    public enum SettingsGroup
    {
        Common,
        Board
    }

    public interface ISettingsSection
    {
        IReadOnlyList<SettingsSectionPage> Pages { get; }

        void Load();

        /// <summary>
        /// Returns whether the section's pages committed.
        /// </summary>
        bool Commit(Window owner, string titleKey);

        /// <summary>
        /// False means the section is invalid, with the reason in error.
        /// </summary>
        bool Validate(out string error);

        void Apply();

        void LoadDefaults();
    }

    /// <summary>
    /// A module page bound to its model: it loads from the model and commits
    /// back to it, reporting an error when the commit fails.
    /// </summary>
    public interface ISettingsPage<in T>
    {
        void Load(T model);

        /// <summary>
        /// On false, error carries the reason.
        /// </summary>
        bool Commit(T model, out string error);
    }
}
