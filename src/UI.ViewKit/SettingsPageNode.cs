/*
 * A node of the settings tree, holding a title, an optional page element, child nodes and display
 * properties used by the node template. FirstWithPage and Flatten both walk the subtree
 * depth-first in child order. WithChildren returns the node itself, so a whole tree can be built
 * in one nested expression.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace UI.ViewKit
{
    public sealed class SettingsPageNode
    {
        public SettingsPageNode(string title, FrameworkElement page)
        {
            Title = title;
            Page = page;
            Children = new ObservableCollection<SettingsPageNode>();
        }

        public double NodeOpacity { get; set; } = 1.0;

        public FontWeight NodeWeight { get; set; } = FontWeights.Normal;

        public string Title { get; }

        public string TabTitle { get; set; }

        public string ActualTabTitle
        {
            // Falls back to Title when TabTitle is null or empty.
            get { return !string.IsNullOrEmpty(TabTitle) ? TabTitle : Title; }
        }

        public ObservableCollection<SettingsPageNode> Children { get; }

        public FrameworkElement Page { get; }

        /// <summary>
        /// Pre-order search: returns this node if it has a page, otherwise the first match found
        /// among the children in order, or null when no node in the subtree has a page.
        /// </summary>
        public SettingsPageNode FirstWithPage()
        {
            if (Page != null)
                return this;
            foreach (var child in Children)
            {
                var found = child.FirstWithPage();
                if (found != null)
                    return found;
            }
            return null;
        }

        public IEnumerable<SettingsPageNode> Flatten()
        {
            // Yields the node before its descendants, the same order FirstWithPage searches in.
            yield return this;
            foreach (var child in Children)
                foreach (var node in child.Flatten())
                    yield return node;
        }

        /// <summary>
        /// A null array adds nothing; the node is returned either way for chaining.
        /// </summary>
        public SettingsPageNode WithChildren(params SettingsPageNode[] children)
        {
            if (children == null)
                return this;
            foreach (var child in children)
                Children.Add(child);
            return this;
        }

        public override string ToString() { return Title; }
    }
}
