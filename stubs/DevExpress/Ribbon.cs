// Stands in for DevExpress WPF (DevExpress.Xpf.Ribbon): a ribbon of tabbed pages with groups of bar items, and a status bar.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using DevExpress.Xpf.Bars;

namespace DevExpress.Xpf.Ribbon
{
    /// <summary>The pages as tabs; a header button on the right while PageHeaderButtonCommand is set.</summary>
    [ContentProperty("Categories")]
    public class RibbonControl : DockPanel
    {
        private readonly TabControl _pages = new TabControl();
        private readonly Button _headerButton = new Button { Content = "⇔", Margin = new Thickness(2), VerticalAlignment = VerticalAlignment.Top, Visibility = Visibility.Collapsed };

        public RibbonControl()
        {
            SetDock(_headerButton, Dock.Right);
            Children.Add(_headerButton);
            // Only additions are followed here: removing a category or a page leaves its tab in
            // this stub, whereas DevExpress takes it off the ribbon.
            Children.Add(_pages);
            Categories.CollectionChanged += (s, e) =>
            {
                foreach (RibbonDefaultPageCategory category in e.NewItems ?? new RibbonDefaultPageCategory[0])
                {
                    foreach (var page in category.Pages) _pages.Items.Add(page);
                    category.Pages.CollectionChanged += (s2, e2) => { foreach (var page in e2.NewItems ?? new RibbonPage[0]) _pages.Items.Add(page); };
                }
            };
        }

        public ObservableCollection<RibbonDefaultPageCategory> Categories { get; } = new ObservableCollection<RibbonDefaultPageCategory>();

        /// <summary>
        /// This value is only stored. No application button is drawn either way here, whereas
        /// DevExpress shows or hides the ribbon's application button by this setting.
        /// </summary>
        public bool ShowApplicationButton { get; set; }

        public ICommand PageHeaderButtonCommand
        {
            get => _headerButton.Command;
            set
            {
                _headerButton.Command = value;
                _headerButton.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public object PageHeaderButtonToolTip { get => _headerButton.ToolTip; set => _headerButton.ToolTip = value; }
    }

    [ContentProperty("Pages")]
    public class RibbonDefaultPageCategory
    {
        public ObservableCollection<RibbonPage> Pages { get; } = new ObservableCollection<RibbonPage>();
    }

    [ContentProperty("Groups")]
    public class RibbonPage : TabItem
    {
        public RibbonPage()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            Content = panel;
            Groups.CollectionChanged += (s, e) => { foreach (UIElement group in e.NewItems ?? new UIElement[0]) panel.Children.Add(group); };
        }

        public object Caption { get => Header; set => Header = value; }

        public ObservableCollection<RibbonPageGroup> Groups { get; } = new ObservableCollection<RibbonPageGroup>();
    }

    [ContentProperty("Items")]
    public class RibbonPageGroup : GroupBox
    {
        public RibbonPageGroup()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            Content = panel;
            Margin = new Thickness(2);
            // Removing an item leaves its view in the group in this stub, whereas DevExpress
            // removes it from the group.
            Items.CollectionChanged += (s, e) => { foreach (BarItem item in e.NewItems ?? new BarItem[0]) panel.Children.Add(item.CreateView(false)); };
        }

        public object Caption { get => Header; set => Header = value; }

        public ObservableCollection<BarItem> Items { get; } = new ObservableCollection<BarItem>();
    }

    /// <summary>A status bar: LeftItems on the left, RightItems on the right.</summary>
    public class RibbonStatusBarControl : DockPanel
    {
        public RibbonStatusBarControl()
        {
            Background = SystemColors.ControlBrush;
            var right = new StackPanel { Orientation = Orientation.Horizontal };
            var left = new StackPanel { Orientation = Orientation.Horizontal };
            SetDock(right, Dock.Right);
            Children.Add(right);
            Children.Add(left);
            LeftItems.CollectionChanged += (s, e) => Show(left, e);
            RightItems.CollectionChanged += (s, e) => Show(right, e);
        }

        public ObservableCollection<BarItem> LeftItems { get; } = new ObservableCollection<BarItem>();

        public ObservableCollection<BarItem> RightItems { get; } = new ObservableCollection<BarItem>();

        private static void Show(Panel panel, NotifyCollectionChangedEventArgs e)
        {
            foreach (BarItem item in e.NewItems ?? new BarItem[0]) panel.Children.Add(item.CreateView(false));
        }
    }
}
