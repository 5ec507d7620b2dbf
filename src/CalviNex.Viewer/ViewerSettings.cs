/*
 * Holds the viewer's analysis channels, which ones are open and active, a data-folder override and
 * the decimal count, persisted through SettingsStore in its default directory. Load accepts a
 * missing or unreadable file and drops channels without an id. When no channels remain, it seeds
 * one new channel that is also opened and made active. DataFolder resolves the override first,
 * then the logger's configuration file, then the logger default.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CalviNex.Core.Logging;

namespace CalviNex.Viewer
{
    public sealed class ViewerSettings
    {
        public List<AnalysisChannel> Channels { get; set; } = new List<AnalysisChannel>();

        public List<string> OpenChannels { get; set; } = new List<string>();

        public string ActiveChannel { get; set; }

        public string DataFolderOverride { get; set; } = "";

        public int ValueDecimals { get; set; } = 5;

        public const string FileName = "viewer-analysis.xml";

        public const int MaxChannels = 8;

        const string NameFormat = "Analysis {0}";

        static string FilePath
        {
            get { return Path.Combine(SettingsStore.DefaultDirectory, FileName); }
        }

        internal static ViewerSettings Load()
        {
            ViewerSettings settings = null;
            try
            {
                if (File.Exists(FilePath))
                    settings = SettingsStore.Load<ViewerSettings>(FilePath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }

            if (settings == null)
                settings = new ViewerSettings();

            // Null entries and entries without an id are removed, since Find matches channels by
            // id.
            settings.Channels.RemoveAll(channel => channel == null || string.IsNullOrEmpty(channel.Id));
            if (settings.Channels.Count == 0)
            {
                AnalysisChannel first = settings.NewChannel();
                settings.Channels.Add(first);
                settings.OpenChannels.Add(first.Id);
                settings.ActiveChannel = first.Id;
            }
            return settings;
        }

        internal void Save()
        {
            try
            {
                SettingsStore.Save(FilePath, this);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Save failures are only traced, so callers get no exception for I/O or access
                // errors.
                Trace.WriteLine("Could not save viewer settings: " + ex.Message);
            }
        }

        internal AnalysisChannel Find(string id)
        {
            return string.IsNullOrEmpty(id)
                ? null
                : Channels.FirstOrDefault(channel => channel.Id == id);
        }

        internal AnalysisChannel NewChannel()
        {
            // Example: with channels "Analysis 1" and "analysis 2", case is ignored, so 1 and 2
            // are taken and the result is "Analysis 3". Gaps are reused, so after "Analysis 1" is
            // deleted the next name is "Analysis 1" again.
            int number = 1;
            while (Channels.Any(channel =>
                       string.Equals(channel.Name, Format(number), StringComparison.OrdinalIgnoreCase)))
                number++;

            // The id is a new GUID written as 32 hex digits without hyphens.
            return new AnalysisChannel { Id = Guid.NewGuid().ToString("N"), Name = Format(number) };
        }

        internal string DataFolder()
        {
            if (!string.IsNullOrWhiteSpace(DataFolderOverride))
                return DataFolderOverride;

            try
            {
                if (File.Exists(SettingsStore.DefaultConfigPath))
                    return SettingsStore.Load<LoggerConfig>(SettingsStore.DefaultConfigPath).DataFolder;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Trace.WriteLine("Could not read the logger settings: " + ex.Message);
            }
            // This is reached when no logger config file exists or reading it failed, and a new
            // LoggerConfig supplies its default folder.
            return new LoggerConfig().DataFolder;
        }

        static string Format(int number)
        {
            // Invariant culture keeps generated names independent of the UI language.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, NameFormat, number);
        }
    }
}
