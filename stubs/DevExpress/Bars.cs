// Stands in for DevExpress WPF (DevExpress.Xpf.Bars): bar items, the popup menu and the attached context menu.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace DevExpress.Xpf.Bars
{
    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

    public class ItemClickEventArgs : RoutedEventArgs
    {
        public ItemClickEventArgs(BarItem item) { Item = item; }

        public BarItem Item { get; }
    }

    /// <summary>An item's data; menus, ribbon groups and status bars show it through a control made by CreateView.</summary>
    public abstract class BarItem : FrameworkContentElement
    {
        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register(nameof(Content), typeof(object), typeof(BarItem));

        public static readonly DependencyProperty IsVisibleProperty =
            DependencyProperty.Register(nameof(IsVisible), typeof(bool), typeof(BarItem), new PropertyMetadata(true));

        public object Content { get => GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }

        internal abstract FrameworkElement CreateView(bool inMenu);

        protected T Bind<T>(T view, DependencyProperty content) where T : FrameworkElement
        {
            if (content != null) view.SetBinding(content, new Binding(nameof(Content)) { Source = this });
            view.SetBinding(UIElement.IsEnabledProperty, new Binding(nameof(IsEnabled)) { Source = this });
            view.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(IsVisible)) { Source = this, Converter = new BooleanToVisibilityConverter() });
            return view;
        }
    }

    public class BarButtonItem : BarItem
    {
        public event ItemClickEventHandler ItemClick;

        public ImageSource Glyph { get; set; }

        internal override FrameworkElement CreateView(bool inMenu)
        {
            // Outside a menu the Glyph is ignored and only Content is shown, while DevExpress bar
            // and ribbon links show the item's glyph.
            if (!inMenu)
            {
                var button = Bind(new Button { Margin = new Thickness(2), Padding = new Thickness(6, 2, 6, 2) }, ContentControl.ContentProperty);
                button.Click += (s, e) => ItemClick?.Invoke(this, new ItemClickEventArgs(this));
                return button;
            }
            var item = Bind(new MenuItem { Icon = Glyph == null ? null : new Image { Source = Glyph, Width = 16, Height = 16 } }, HeaderedItemsControl.HeaderProperty);
            item.Click += (s, e) => ItemClick?.Invoke(this, new ItemClickEventArgs(this));
            return item;
        }
    }

    public class BarItemSeparator : BarItem
    {
        internal override FrameworkElement CreateView(bool inMenu) => Bind(new Separator(), null);
    }

    public class BarStaticItem : BarItem
    {
        internal override FrameworkElement CreateView(bool inMenu)
            => Bind(new ContentControl { Margin = new Thickness(6, 2, 6, 2), VerticalAlignment = VerticalAlignment.Center }, ContentControl.ContentProperty);
    }

    /// <summary>
    /// A menu of its items, shown as a context menu at its Placement/offsets relative to the control given to ShowPopup;
    /// Opening is raised first and nothing is shown when it is cancelled.
    /// </summary>
    [ContentProperty("Items")]
    public class PopupMenu : Popup
    {
        public event CancelEventHandler Opening;

        public ObservableCollection<BarItem> Items { get; } = new ObservableCollection<BarItem>();

        public void ShowPopup(UIElement control)
        {
            var args = new CancelEventArgs();
            Opening?.Invoke(this, args);
            if (args.Cancel) return;
            var menu = new ContextMenu { PlacementTarget = control, Placement = Placement, HorizontalOffset = HorizontalOffset, VerticalOffset = VerticalOffset };
            foreach (var item in Items) menu.Items.Add(item.CreateView(true));
            menu.IsOpen = true;
        }
    }

    /// <summary>Attached DXContextMenu: a right click on the element shows the menu at the mouse.</summary>
    public static class BarManager
    {
        public static readonly DependencyProperty DXContextMenuProperty = DependencyProperty.RegisterAttached(
            "DXContextMenu", typeof(PopupMenu), typeof(BarManager), new PropertyMetadata(null, OnContextMenuChanged));

        public static PopupMenu GetDXContextMenu(UIElement element) => (PopupMenu)element.GetValue(DXContextMenuProperty);

        public static void SetDXContextMenu(UIElement element, PopupMenu value) => element.SetValue(DXContextMenuProperty, value);

        private static void OnContextMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not UIElement element || e.OldValue != null) return;
            element.MouseRightButtonUp += (s, a) =>
            {
                if (GetDXContextMenu(element) is not PopupMenu menu) return;
                menu.Placement = PlacementMode.MousePoint;
                menu.ShowPopup(element);
                a.Handled = true;
            };
        }
    }
}
