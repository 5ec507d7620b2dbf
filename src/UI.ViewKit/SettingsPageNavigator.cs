/*
 * Drives an accordion tree of SettingsPageNode items. Bind fills the tree and shows the first node
 * that has a page, and Select sets the selection and shows that node's page. The selection handler
 * sends a click on a group without a page to its first descendant that has one. The _suppress flag
 * makes the handler ignore selection changes that Select itself causes. Pages<T> walks the whole
 * bound tree to collect the pages of one type.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using DevExpress.Xpf.Accordion;

namespace UI.ViewKit
{
    public sealed class SettingsPageNavigator
    {
        private readonly AccordionControl _tree;
        private readonly Action<SettingsPageNode> _show;
        private List<SettingsPageNode> _roots;
        /// <summary>
        /// True only while Select is setting the selection and showing the page.
        /// </summary>
        private bool _suppress;

        public SettingsPageNavigator(AccordionControl tree, ContentControl host)
            : this(tree, node => host.Content = node.Page)
        {
        }

        public SettingsPageNavigator(AccordionControl tree, Action<SettingsPageNode> show)
        {
            if (tree == null)
                throw new ArgumentNullException("tree");
            if (show == null)
                throw new ArgumentNullException("show");
            _tree = tree;
            _show = show;
            _tree.SelectedItemChanged += OnSelectedItemChanged;
        }

        public void Bind(IEnumerable<SettingsPageNode> roots)
        {
            // A null argument binds an empty tree; copying to a list lets Pages<T> re-walk the
            // roots without enumerating the caller's sequence again.
            _roots = roots == null ? new List<SettingsPageNode>() : roots.ToList();
            _tree.ItemsSource = new ObservableCollection<SettingsPageNode>(_roots);
            foreach (var root in _roots)
            {
                var first = root.FirstWithPage();
                if (first != null)
                {
                    Select(first);
                    return;
                }
            }
        }

        public IEnumerable<T> Pages<T>() where T : class
        {
            // Before Bind there is nothing to enumerate, so an empty sequence is returned instead
            // of failing.
            if (_roots == null)
                return Enumerable.Empty<T>();
            return _roots
                .SelectMany(root => root.Flatten())
                .Select(node => node.Page as T)
                .Where(page => page != null);
        }

        public void Select(SettingsPageNode node)
        {
            if (node == null)
                return;
            // Any SelectedItemChanged raised while SelectedItem is set here is ignored, so the
            // node is shown only through _show below; the finally clears the flag even if _show
            // throws.
            _suppress = true;
            try
            {
                _tree.SelectedItem = node;
                _show(node);
            }
            finally
            {
                _suppress = false;
            }
        }

        private void OnSelectedItemChanged(object sender, AccordionSelectedItemChangedEventArgs e)
        {
            if (_suppress)
                return;
            var selected = _tree.SelectedItem as SettingsPageNode;
            if (selected == null)
                return;
            var target = selected.FirstWithPage();
            if (target == null)
                return;
            // Example: clicking a group whose first child holds a page selects that child through
            // Select, which shows its page, and returns.
            if (!ReferenceEquals(target, selected))
            {
                Select(target);
                return;
            }
            _show(target);
        }
    }
}
