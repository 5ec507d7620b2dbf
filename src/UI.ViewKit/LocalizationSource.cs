using System.ComponentModel;

namespace UI.ViewKit
{
    public sealed class LocalizationSource : INotifyPropertyChanged
    {
        /// <summary>
        /// A single shared instance: every binding points at it, so one Refresh updates all of
        /// them.
        /// </summary>
        private LocalizationSource() { }

        public static LocalizationSource Instance { get; } = new LocalizationSource();

        // No backing store: the indexer reads the live catalog so a binding returns
        // the right string on the first access, whenever it happens.
        public string this[string key] => ViewText.Str(key);

        public event PropertyChangedEventHandler PropertyChanged;

        internal void Refresh()
        {
            // PropertyChanged reaches every element rendered under this source’s catalog,
            // which makes a language change universal with a single call.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }
}
