using System.Collections.Generic;
using System.Windows.Controls;

namespace UI.ViewKit
{
    /// <summary>
    /// A placeholder for a planned module area: a title, a summary and a
    /// list of planned items.
    /// </summary>
    public partial class PlaceholderView : UserControl
    {
        public PlaceholderView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the default constructor so the named elements exist before they are set. Null
        /// text shows as empty, and null items leave the list unset.
        /// </summary>
        public PlaceholderView(string title, string summary, IEnumerable<string> plannedItems = null)
            : this()
        {
            titleText.Text = title ?? string.Empty;
            summaryText.Text = summary ?? string.Empty;

            if (plannedItems != null)
            {
                itemsList.ItemsSource = plannedItems;
            }
        }
    }
}
