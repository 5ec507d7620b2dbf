/*
 * A tree node for the analysis view, where a node without a channel id is a group and its Children
 * collection holds nested nodes, reporting additions and removals through the observable
 * collection. Title is the only settable property and the only one that raises PropertyChanged.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace CalviNex.Viewer
{
    public sealed class AnalysisNode : INotifyPropertyChanged
    {
        string _title;

        public ObservableCollection<AnalysisNode> Children { get; } = new ObservableCollection<AnalysisNode>();

        internal AnalysisNode(string channelId, string title)
        {
            ChannelId = channelId;
            _title = title;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string ChannelId { get; }

        public bool IsGroup
        {
            get { return ChannelId == null; }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                // Assigning an equal title returns early, so no change notification fires.
                if (_title == value)
                    return;

                _title = value;
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                    handler(this, new PropertyChangedEventArgs("Title"));
            }
        }
    }
}
