// Stands in for DevExpress WPF (DevExpress.Xpf.Accordion): a navigation tree with a settable SelectedItem.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace DevExpress.Xpf.Accordion
{
    public delegate void AccordionSelectedItemChangedEventHandler(object sender, AccordionSelectedItemChangedEventArgs e);

    public class AccordionSelectedItemChangedEventArgs : RoutedEventArgs
    {
        public AccordionSelectedItemChangedEventArgs(object oldItem, object newItem) { OldItem = oldItem; NewItem = newItem; }

        public object OldItem { get; }

        public object NewItem { get; }
    }

    /// <summary>The container of one item; its DataContext is the item.</summary>
    public class AccordionItem : TreeViewItem
    {
        internal AccordionControl Owner;

        protected override DependencyObject GetContainerForItemOverride() => new AccordionItem { Owner = Owner };

        protected override bool IsItemItsOwnContainerOverride(object item) => item is AccordionItem;

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            Owner.Prepare((AccordionItem)element);
        }
    }

    /// <summary>
    /// A tree of the ItemsSource (children through ChildrenPath). Setting SelectedItem, also to a nested item,
    /// selects and reveals it; user and code selections raise SelectedItemChanged.
    /// </summary>
    public class AccordionControl : TreeView
    {
        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register(nameof(IsExpanded), typeof(bool), typeof(AccordionControl), new PropertyMetadata(true));

        private object _selected;
        private bool _revealing;

        public AccordionControl()
        {
            Loaded += (s, e) => Dispatcher.BeginInvoke(new Action(() => Reveal(this, _selected)), DispatcherPriority.Loaded);
        }

        public new event AccordionSelectedItemChangedEventHandler SelectedItemChanged;

        public bool IsExpanded { get => (bool)GetValue(IsExpandedProperty); set => SetValue(IsExpandedProperty, value); }

        /// <summary>
        /// SelectedItem and ChildrenPath are plain properties in this stub, so they cannot be the
        /// target of a binding, unlike DevExpress, where both are dependency properties.
        /// </summary>
        public string ChildrenPath { get; set; }

        public new object SelectedItem
        {
            get => _selected;
            set
            {
                Change(value);
                Reveal(this, value);
            }
        }

        internal void Prepare(AccordionItem container)
        {
            container.DisplayMemberPath = DisplayMemberPath;
            if (!string.IsNullOrEmpty(ChildrenPath))
                container.SetBinding(ItemsSourceProperty, new Binding(ChildrenPath));
        }

        protected override DependencyObject GetContainerForItemOverride() => new AccordionItem { Owner = this };

        protected override bool IsItemItsOwnContainerOverride(object item) => item is AccordionItem;

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            Prepare((AccordionItem)element);
        }

        protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
        {
            base.OnSelectedItemChanged(e);
            if (!_revealing && e.NewValue != null) Change(e.NewValue);
        }

        private void Change(object item)
        {
            if (Equals(item, _selected)) return;
            var old = _selected;
            _selected = item;
            SelectedItemChanged?.Invoke(this, new AccordionSelectedItemChangedEventArgs(old, item));
        }

        /// <summary>Selects the item's container, expanding its parents; false while the containers are not made yet.</summary>
        private bool Reveal(ItemsControl parent, object item)
        {
            if (item == null) return false;
            foreach (var child in parent.Items)
            {
                if (parent.ItemContainerGenerator.ContainerFromItem(child) is not TreeViewItem container) continue;
                if (Equals(child, item))
                {
                    _revealing = true;
                    try { container.IsSelected = true; }
                    finally { _revealing = false; }
                    container.BringIntoView();
                    return true;
                }
                if (container.Items.Count == 0) continue;
                bool expanded = container.IsExpanded;
                container.IsExpanded = true;
                container.UpdateLayout();
                if (Reveal(container, item)) return true;
                container.IsExpanded = expanded;
            }
            return false;
        }
    }
}
