// Stands in for DevExpress WPF (DevExpress.Xpf.Docking and .Docking.Base): a layout of side-by-side panels and a tabbed document group.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using DevExpress.Xpf.Docking.Base;
using DevExpress.Xpf.StandIn;

namespace DevExpress.Xpf.Docking
{
    public enum ClosingBehavior { Default, HideToClosedPanelsCollection, ImmediatelyRemove }

    public abstract class BaseLayoutItem : ContentControl
    {
        public static readonly DependencyProperty CaptionProperty =
            DependencyProperty.Register(nameof(Caption), typeof(object), typeof(BaseLayoutItem));

        public static readonly DependencyProperty AllowCloseProperty =
            DependencyProperty.Register(nameof(AllowClose), typeof(bool), typeof(BaseLayoutItem), new PropertyMetadata(true));

        internal GridLength _itemWidth = new GridLength(1, GridUnitType.Star);
        private bool _allowSizing = true;

        public object Caption { get => GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }

        public bool AllowClose { get => (bool)GetValue(AllowCloseProperty); set => SetValue(AllowCloseProperty, value); }

        /// <summary>The width of the item's column in a horizontal LayoutGroup.</summary>
        public GridLength ItemWidth { get => _itemWidth; set { _itemWidth = value; (Parent as LayoutGroup)?.Arrange(); } }

        public bool AllowSizing { get => _allowSizing; set { _allowSizing = value; (Parent as LayoutGroup)?.Arrange(); } }

        /// <summary>
        /// Panels cannot float or be hidden in this stub, so AllowFloat and AllowHide have no
        /// effect; DevExpress uses them to allow those actions.
        /// </summary>
        public bool AllowFloat { get; set; } = true;

        public bool AllowHide { get; set; } = true;

        public ClosingBehavior ClosingBehavior { get; set; }

        public bool IsClosed { get; internal set; }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == VisibilityProperty) (Parent as LayoutGroup)?.Arrange();
        }
    }

    /// <summary>A panel: its Caption above its Content unless ShowCaption is false.</summary>
    public class LayoutPanel : BaseLayoutItem
    {
        private static readonly ControlTemplate CaptionTemplate = MakeTemplate();

        public LayoutPanel() { ShowCaption = true; }

        public bool ShowCaption
        {
            get => Template == CaptionTemplate;
            set { if (value) Template = CaptionTemplate; else ClearValue(TemplateProperty); }
        }

        private static ControlTemplate MakeTemplate()
        {
            var caption = new FrameworkElementFactory(typeof(TextBlock));
            caption.SetValue(DockPanel.DockProperty, Dock.Top);
            caption.SetValue(MarginProperty, new Thickness(4, 2, 4, 2));
            caption.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            caption.SetBinding(TextBlock.TextProperty, new Binding(nameof(Caption)) { RelativeSource = RelativeSource.TemplatedParent });
            var dock = new FrameworkElementFactory(typeof(DockPanel));
            dock.AppendChild(caption);
            dock.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            return new ControlTemplate(typeof(LayoutPanel)) { VisualTree = dock };
        }
    }

    public class DocumentPanel : LayoutPanel
    {
        public DocumentPanel() { ShowCaption = false; }
    }

    /// <summary>Items side by side (the horizontal layout the XAML uses), each column as wide as its ItemWidth, with splitters between.</summary>
    [ContentProperty("Items")]
    public class LayoutGroup : System.Windows.Controls.Grid
    {
        public LayoutGroup()
        {
            Items.CollectionChanged += (s, e) =>
            {
                Children.Clear();
                ColumnDefinitions.Clear();
                foreach (var item in Items)
                {
                    if (ColumnDefinitions.Count > 0)
                    {
                        var splitter = new GridSplitter { Width = 4, HorizontalAlignment = HorizontalAlignment.Stretch };
                        splitter.DragCompleted += (s2, e2) => KeepWidths();
                        Place(splitter);
                    }
                    Place(item);
                }
                Arrange();
            };
        }

        /// <summary>
        /// This setting is stored but never read, so items are always laid out side by side, where
        /// DevExpress stacks them for Orientation.Vertical.
        /// </summary>
        public Orientation Orientation { get; set; } = Orientation.Horizontal;

        public ObservableCollection<UIElement> Items { get; } = new ObservableCollection<UIElement>();

        internal void Arrange()
        {
            for (int i = 0; i < Items.Count && 2 * i < ColumnDefinitions.Count; i++)
            {
                var item = Items[i] as BaseLayoutItem;
                bool shown = Items[i].Visibility != Visibility.Collapsed;
                // A nested LayoutGroup is not a BaseLayoutItem here, so its column always takes
                // one star share; in DevExpress a group is a layout item with its own ItemWidth.
                ColumnDefinitions[2 * i].Width = !shown ? new GridLength(0) : item?.ItemWidth ?? new GridLength(1, GridUnitType.Star);
                if (i == 0) continue;
                var before = Items[i - 1] as BaseLayoutItem;
                var splitter = Children[2 * i - 1];
                splitter.Visibility = shown && Items[i - 1].Visibility != Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
                splitter.IsEnabled = (before?.AllowSizing ?? true) && (item?.AllowSizing ?? true);
                ColumnDefinitions[2 * i - 1].Width = GridLength.Auto;
            }
        }

        private void Place(UIElement element)
        {
            SetColumn(element, ColumnDefinitions.Count);
            ColumnDefinitions.Add(new ColumnDefinition());
            Children.Add(element);
        }

        /// <summary>After a splitter drag, fixed-width panels keep the width the user gave them.</summary>
        private void KeepWidths()
        {
            for (int i = 0; i < Items.Count; i++)
                if (Items[i] is BaseLayoutItem item && item._itemWidth.IsAbsolute)
                    item._itemWidth = new GridLength(ColumnDefinitions[2 * i].ActualWidth);
        }
    }

    /// <summary>Document panels as tabs; a tab shows a close button while its panel's AllowClose is true.</summary>
    public class DocumentGroup : TabControl
    {
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            if (element is not TabItem tab || item is not BaseLayoutItem panel) return;
            var caption = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            caption.SetBinding(TextBlock.TextProperty, new Binding(nameof(BaseLayoutItem.Caption)) { Source = panel });
            var close = new Button { Content = "✕", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(3, 0, 3, 0), BorderThickness = new Thickness(0) };
            close.SetBinding(VisibilityProperty, new Binding(nameof(BaseLayoutItem.AllowClose)) { Source = panel, Converter = new BooleanToVisibilityConverter() });
            close.Click += (s, e) => Walk.Find<DockLayoutManager>(this)?.DockController.Close(panel);
            tab.Header = new StackPanel { Orientation = Orientation.Horizontal, Children = { caption, close } };
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (SelectedItem is BaseLayoutItem panel) Walk.Find<DockLayoutManager>(this)?.OnActivated(panel);
        }
    }

    public class DockController
    {
        private readonly DockLayoutManager _manager;

        internal DockController(DockLayoutManager manager) { _manager = manager; }

        /// <summary>Brings the item's tab to the front and raises DockItemActivated.</summary>
        public bool Activate(BaseLayoutItem item)
        {
            if (item?.Parent is DocumentGroup group && group.SelectedItem != item)
                group.SelectedItem = item;
            else if (item != null)
                _manager.OnActivated(item);
            return item != null;
        }

        /// <summary>Takes the item out of the layout (into ClosedPanels unless it is to be removed) and raises DockItemClosed.</summary>
        public bool Close(BaseLayoutItem item)
        {
            if (item == null) return false;
            if (item.Parent is DocumentGroup group) group.Items.Remove(item);
            else if (item.Parent is LayoutGroup layout) layout.Items.Remove(item);
            if (item.ClosingBehavior != ClosingBehavior.ImmediatelyRemove && item is LayoutPanel panel) _manager.ClosedPanels.Add(panel);
            item.IsClosed = true;
            _manager.OnClosed(item);
            return true;
        }
    }

    [ContentProperty("LayoutRoot")]
    public class DockLayoutManager : ContentControl
    {
        public DockLayoutManager() { DockController = new DockController(this); }

        public event DockItemClosedEventHandler DockItemClosed;

        public event DockItemActivatedEventHandler DockItemActivated;

        public LayoutGroup LayoutRoot { get => Content as LayoutGroup; set => Content = value; }

        public DockController DockController { get; }

        public ObservableCollection<LayoutPanel> ClosedPanels { get; } = new ObservableCollection<LayoutPanel>();

        /// <summary>Every panel still in the layout, documents included.</summary>
        public BaseLayoutItem[] GetItems()
        {
            var items = new List<BaseLayoutItem>();
            void Collect(IEnumerable<object> children)
            {
                foreach (var child in children)
                {
                    if (child is BaseLayoutItem item) items.Add(item);
                    else if (child is LayoutGroup group) Collect(group.Items);
                    else if (child is DocumentGroup documents) Collect(documents.Items.Cast<object>());
                }
            }
            if (LayoutRoot != null) Collect(LayoutRoot.Items);
            return items.ToArray();
        }

        internal void OnActivated(BaseLayoutItem item) => DockItemActivated?.Invoke(this, new DockItemActivatedEventArgs(item));

        internal void OnClosed(BaseLayoutItem item) => DockItemClosed?.Invoke(this, new DockItemClosedEventArgs(item, new[] { item }));
    }
}

namespace DevExpress.Xpf.Docking.Base
{
    public delegate void DockItemClosedEventHandler(object sender, DockItemClosedEventArgs e);

    public delegate void DockItemActivatedEventHandler(object sender, DockItemActivatedEventArgs e);

    public class DockItemClosedEventArgs : RoutedEventArgs
    {
        public DockItemClosedEventArgs(BaseLayoutItem item, BaseLayoutItem[] affectedItems) { Item = item; AffectedItems = affectedItems; }

        public BaseLayoutItem Item { get; }

        public BaseLayoutItem[] AffectedItems { get; }
    }

    public class DockItemActivatedEventArgs : RoutedEventArgs
    {
        public DockItemActivatedEventArgs(BaseLayoutItem item) { Item = item; }

        public BaseLayoutItem Item { get; }
    }
}
