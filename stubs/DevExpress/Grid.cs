// Stands in for DevExpress WPF (DevExpress.Xpf.Grid): a grid over a WPF DataGrid (columns, grouping, row handles, in-place editors, menus) and a tree list over a TreeView.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors.Settings;
using DevExpress.Xpf.StandIn;

namespace DevExpress.Xpf.Grid
{
    public enum AutoGenerateColumnsMode { None, AddNew, KeepOld, RemoveOld }

    public enum GridViewNavigationStyle { None, Row, Cell }

    public enum NewItemRowPosition { None, Top, Bottom }

    public enum TreeDerivationMode { Selfreference, ChildNodesSelector, HierarchicalDataTemplate }

    public enum ColumnSortOrder { None, Ascending, Descending }

    public delegate void CellValueChangedEventHandler(object sender, CellValueChangedEventArgs e);

    public delegate void ShowingEditorEventHandler(object sender, ShowingEditorEventArgs e);

    public delegate void GridMenuEventHandler(object sender, GridMenuEventArgs e);

    public delegate void CurrentItemChangedEventHandler(object sender, CurrentItemChangedEventArgs e);

    public class RowEventArgs : RoutedEventArgs
    {
        public RowEventArgs(object row, int rowHandle) { Row = row; RowHandle = rowHandle; }

        public object Row { get; }

        public int RowHandle { get; }
    }

    public class CellValueEventArgs : RowEventArgs
    {
        public CellValueEventArgs(object row, int rowHandle, GridColumn column, object value) : base(row, rowHandle) { Column = column; Value = value; }

        public GridColumn Column { get; }

        public object Value { get; }
    }

    public class CellValueChangedEventArgs : CellValueEventArgs
    {
        public CellValueChangedEventArgs(object row, int rowHandle, GridColumn column, object value, object oldValue)
            : base(row, rowHandle, column, value) { OldValue = oldValue; }

        public object OldValue { get; }
    }

    public class ShowingEditorEventArgs : CellValueEventArgs
    {
        public ShowingEditorEventArgs(object row, int rowHandle, GridColumn column, object value) : base(row, rowHandle, column, value) { }

        public bool Cancel { get; set; }
    }

    public class CurrentItemChangedEventArgs : RoutedEventArgs
    {
        public CurrentItemChangedEventArgs(object oldItem, object newItem) { OldItem = oldItem; NewItem = newItem; }

        public object OldItem { get; }

        public object NewItem { get; }
    }

    public class GridMenuEventArgs : RoutedEventArgs
    {
        public GridMenuEventArgs(GridMenuInfo menuInfo) { MenuInfo = menuInfo; }

        public GridMenuInfo MenuInfo { get; }
    }

    public abstract class GridMenuInfo
    {
        protected GridMenuInfo(RowData row) { Row = row; }

        public RowData Row { get; }
    }

    public class GridCellMenuInfo : GridMenuInfo
    {
        public GridCellMenuInfo(RowData row) : base(row) { }
    }

    public class GridGroupRowMenuInfo : GridMenuInfo
    {
        public GridGroupRowMenuInfo(RowData row) : base(row) { }
    }

    public class RowHandle
    {
        public RowHandle(int value) { Value = value; }

        public int Value { get; }
    }

    public class RowData
    {
        public RowData(object row, int rowHandle) { Row = row; RowHandle = new RowHandle(rowHandle); }

        public object Row { get; }

        public RowHandle RowHandle { get; }
    }

    /// <summary>A column bound to the row property FieldName; shows CellTemplate, a check box for bools or the text, and edits per EditSettings.</summary>
    public abstract class ColumnBase : DataGridColumn
    {
        private string _fieldName;
        private HorizontalAlignment _headerAlignment;
        private object _old;
        internal GridControl Owner;

        public string FieldName { get => _fieldName; set { _fieldName = value; SortMemberPath = value; } }

        public DataTemplate CellTemplate { get; set; }

        public BaseEditSettings EditSettings { get; set; }

        public bool ReadOnly { get => IsReadOnly; set => IsReadOnly = value; }

        public bool AllowEditing { get => !IsReadOnly; set => IsReadOnly = !value; }

        public bool AllowSorting { get => CanUserSort; set => CanUserSort = value; }

        public bool Visible { get => Visibility == Visibility.Visible; set => Visibility = value ? Visibility.Visible : Visibility.Collapsed; }

        public HorizontalAlignment HorizontalHeaderContentAlignment
        {
            get => _headerAlignment;
            set
            {
                _headerAlignment = value;
                HeaderStyle = new Style(typeof(DataGridColumnHeader)) { Setters = { new Setter(Control.HorizontalContentAlignmentProperty, value) } };
            }
        }

        internal FrameworkElement CreateDisplay(object row)
        {
            if (CellTemplate != null)
                return new ContentPresenter { Content = new CellData(this, row), ContentTemplate = CellTemplate };
            var binding = new Binding(FieldName) { Mode = BindingMode.OneWay, Converter = new DisplayConverter(this) };
            if (IsBool(row))
            {
                var box = new CheckBox { IsHitTestVisible = false, Focusable = false, HorizontalAlignment = HorizontalAlignment.Center };
                box.SetBinding(ToggleButton.IsCheckedProperty, binding);
                return box;
            }
            if (EditSettings is PopupColorEditSettings)
            {
                var swatch = new Border { Margin = new Thickness(2), MinHeight = 12 };
                swatch.SetBinding(Border.BackgroundProperty, binding);
                return swatch;
            }
            var text = new TextBlock { Margin = new Thickness(2, 0, 2, 0), HorizontalAlignment = EditSettings?.HorizontalContentAlignment ?? HorizontalAlignment.Left };
            text.SetBinding(TextBlock.TextProperty, binding);
            return text;
        }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem) => CreateDisplay(dataItem);

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            if (CellTemplate != null) return CreateDisplay(dataItem);
            var binding = new Binding(FieldName) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit };
            if (IsBool(dataItem))
            {
                var box = new CheckBox { HorizontalAlignment = HorizontalAlignment.Center, IsThreeState = (EditSettings as CheckEditSettings)?.IsThreeState == true };
                box.SetBinding(ToggleButton.IsCheckedProperty, binding);
                return box;
            }
            if (EditSettings is ComboBoxEditSettings settings)
            {
                var combo = new ComboBox
                {
                    ItemsSource = settings.ItemsSource,
                    DisplayMemberPath = settings.DisplayMember,
                    SelectedValuePath = settings.ValueMember,
                    IsEditable = settings.IsTextEditable,
                };
                combo.SetBinding(string.IsNullOrEmpty(settings.ValueMember) ? Selector.SelectedItemProperty : Selector.SelectedValueProperty, binding);
                return combo;
            }
            // SpinEditSettings and PopupColorEditSettings fall through to this plain text box in
            // the stub, so MinValue, MaxValue and IsFloatValue are not applied and no color popup
            // opens, unlike DevExpress, which shows the matching in-place spin or color editor.
            var textBox = new TextBox();
            textBox.SetBinding(TextBox.TextProperty, binding);
            return textBox;
        }

        protected override object PrepareCellForEdit(FrameworkElement editingElement, RoutedEventArgs editingEventArgs)
        {
            _old = Read(editingElement.DataContext);
            editingElement.Focus();
            if (editingElement is TextBox text) text.SelectAll();
            else if (editingElement is ComboBox combo) combo.IsDropDownOpen = true;
            else if (editingElement is CheckBox box && editingEventArgs is MouseButtonEventArgs) box.IsChecked = box.IsChecked != true;
            return _old;
        }

        protected override bool CommitCellEdit(FrameworkElement editingElement)
        {
            foreach (var property in new[] { TextBox.TextProperty, ToggleButton.IsCheckedProperty, Selector.SelectedItemProperty, Selector.SelectedValueProperty })
                BindingOperations.GetBindingExpression(editingElement, property)?.UpdateSource();
            if (Validation.GetHasError(editingElement)) return false;
            var row = editingElement.DataContext;
            var now = Read(row);
            if (!Equals(now, _old)) Owner?.OnCellValueChanged(this as GridColumn, row, _old, now);
            _old = now;
            return true;
        }

        internal object Read(object row) => Property(row)?.GetValue(row);

        internal PropertyDescriptor Property(object row) => row == null || string.IsNullOrEmpty(FieldName) ? null : TypeDescriptor.GetProperties(row)[FieldName];

        private bool IsBool(object row)
            => EditSettings is CheckEditSettings || (EditSettings == null && Property(row)?.PropertyType is Type t && (t == typeof(bool) || t == typeof(bool?)));

        /// <summary>Shows a combo value by its DisplayMember and a color as a brush.</summary>
        private sealed class DisplayConverter : IValueConverter
        {
            private readonly ColumnBase _column;

            public DisplayConverter(ColumnBase column) { _column = column; }

            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (targetType == typeof(Brush)) return value is Color color ? new SolidColorBrush(color) : null;
                if (_column.EditSettings is ComboBoxEditSettings s && s.ItemsSource != null && !string.IsNullOrEmpty(s.DisplayMember))
                {
                    foreach (var item in s.ItemsSource)
                    {
                        var key = string.IsNullOrEmpty(s.ValueMember) ? item : TypeDescriptor.GetProperties(item)[s.ValueMember]?.GetValue(item);
                        if (Equals(key, value)) return System.Convert.ToString(TypeDescriptor.GetProperties(item)[s.DisplayMember]?.GetValue(item), culture);
                    }
                }
                return targetType == typeof(string) ? System.Convert.ToString(value, culture) : value;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => Binding.DoNothing;
        }
    }

    /// <summary>DataContext of a CellTemplate: Row (the data item), RowData.Row, Value and Column.</summary>
    internal sealed class CellData
    {
        public CellData(ColumnBase column, object row)
        {
            Column = column;
            Row = row;
            RowData = new RowData(row, column.Owner?.HandleOf(row) ?? 0);
            Value = column.Read(row);
        }

        public ColumnBase Column { get; }

        public object Row { get; }

        public RowData RowData { get; }

        public object Value { get; }
    }

    /// <summary>DataContext of a GroupValueTemplate.</summary>
    internal sealed class GroupValueData
    {
        public GroupValueData(object value) { Value = value; }

        public object Value { get; }

        public string DisplayText => Convert.ToString(Value, System.Globalization.CultureInfo.CurrentCulture);

        public override string ToString() => DisplayText;
    }

    public class GridColumn : ColumnBase
    {
        public int GroupIndex { get; set; } = -1;

        public int SortIndex { get; set; } = -1;

        public ColumnSortOrder SortOrder { get; set; }

        public DataTemplate GroupValueTemplate { get; set; }
    }

    public class TreeListColumn : ColumnBase { }

    /// <summary>The grid's view settings, events and editor commands.</summary>
    public class TableView : DependencyObject
    {
        private bool _allowEditing = true;
        private bool _allowSorting = true;
        private bool _autoWidth;
        internal GridControl Owner;
        internal readonly PopupMenu RowMenu = new PopupMenu();
        internal readonly PopupMenu GroupMenu = new PopupMenu();

        public event CellValueChangedEventHandler CellValueChanged;

        public event ShowingEditorEventHandler ShowingEditor;

        public event GridMenuEventHandler ShowGridMenu;

        public bool AllowEditing { get => _allowEditing; set { _allowEditing = value; Apply(); } }

        public bool AllowSorting { get => _allowSorting; set { _allowSorting = value; Apply(); } }

        public bool AutoWidth { get => _autoWidth; set { _autoWidth = value; Apply(); } }

        /// <summary>
        /// This property and the ones down to EditorShowMode are only stored in this stub, so no
        /// group panel, auto filter row, new item row or total summary appears and navigation,
        /// scrolling and editor opening are unchanged, unlike DevExpress, which acts on them.
        /// </summary>
        public bool ShowGroupPanel { get; set; }

        public GridViewNavigationStyle NavigationStyle { get; set; }

        public bool AllowPerPixelScrolling { get; set; }

        public bool ShowAutoFilterRow { get; set; }

        public NewItemRowPosition NewItemRowPosition { get; set; }

        public bool ShowTotalSummary { get; set; }

        public bool AllowColumnFiltering { get; set; }

        public EditorShowMode EditorShowMode { get; set; }

        public DataTemplate GroupValueTemplate { get; set; }

        public ObservableCollection<BarItem> RowCellMenuCustomizations => RowMenu.Items;

        public ObservableCollection<BarItem> GroupRowMenuCustomizations => GroupMenu.Items;

        public int FocusedRowHandle
        {
            get => Owner?.HandleOf(Owner.CurrentItem) ?? int.MinValue;
            // A negative (group) handle finds no row here, so CurrentItem becomes null and no
            // group row gets focus, unlike DevExpress, where a group row can be the focused row.
            set { if (Owner != null) Owner.CurrentItem = Owner.GetRow(value); }
        }

        public void ScrollIntoView(int rowHandle)
        {
            var row = Owner?.GetRow(rowHandle);
            if (row != null) Owner.Inner.ScrollIntoView(row);
        }

        /// <summary>
        /// This commits the cell and also ends cell editing, unlike DevExpress, where PostEditor
        /// saves the value but keeps the editor open.
        /// </summary>
        public void PostEditor() => Owner?.Inner.CommitEdit(DataGridEditingUnit.Cell, true);

        public void CloseEditor() => Owner?.Inner.CommitEdit(DataGridEditingUnit.Cell, true);

        public void ShowEditor() => Owner?.Inner.BeginEdit();

        public void CancelRowEdit() => Owner?.Inner.CancelEdit(DataGridEditingUnit.Row);

        internal void Apply()
        {
            if (Owner == null) return;
            Owner.Inner.IsReadOnly = !_allowEditing;
            Owner.Inner.CanUserSortColumns = _allowSorting;
            Owner.Inner.ColumnWidth = _autoWidth ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto;
        }

        internal void RaiseCellValueChanged(CellValueChangedEventArgs e) => CellValueChanged?.Invoke(this, e);

        internal void RaiseShowingEditor(ShowingEditorEventArgs e) => ShowingEditor?.Invoke(this, e);

        internal void RaiseShowGridMenu(GridMenuEventArgs e) => ShowGridMenu?.Invoke(this, e);
    }

    /// <summary>
    /// A grid over a WPF DataGrid. Data row handles are positions in the shown (sorted, grouped) order;
    /// group rows have handles -1, -2, ... in display order. Groups start collapsed.
    /// </summary>
    [ContentProperty("Columns")]
    public class GridControl : ContentControl
    {
        internal readonly DataGrid Inner = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
        };
        private readonly HashSet<object> _expanded = new HashSet<object>();
        private TableView _view;
        private IEnumerable _held;
        private object _current;

        public GridControl()
        {
            Content = Inner;
            Focusable = false;
            Columns.CollectionChanged += OnColumnsChanged;
            Inner.CurrentCellChanged += (s, e) => TrackCurrent();
            Inner.BeginningEdit += OnBeginningEdit;
            Inner.AddHandler(MouseRightButtonUpEvent, new MouseButtonEventHandler(OnRightButtonUp), true);

            var expander = new FrameworkElementFactory(typeof(Expander)) { Name = "group" };
            expander.AddHandler(LoadedEvent, new RoutedEventHandler(OnGroupLoaded));
            expander.AddHandler(Expander.ExpandedEvent, new RoutedEventHandler(OnGroupToggled));
            expander.AddHandler(Expander.CollapsedEvent, new RoutedEventHandler(OnGroupToggled));
            expander.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            var template = new ControlTemplate(typeof(GroupItem)) { VisualTree = expander };
            Inner.GroupStyle.Add(new GroupStyle { ContainerStyle = new Style(typeof(GroupItem)) { Setters = { new Setter(TemplateProperty, template) } } });
        }

        public event CurrentItemChangedEventHandler CurrentItemChanged;

        public ObservableCollection<GridColumn> Columns { get; } = new ObservableCollection<GridColumn>();

        /// <summary>
        /// Only stored in this stub: columns are never generated from the data, whatever the mode,
        /// unlike DevExpress, which adds or replaces columns according to it.
        /// </summary>
        public AutoGenerateColumnsMode AutoGenerateColumns { get; set; }

        public TableView View
        {
            get => _view;
            set
            {
                _view = value;
                value.Owner = this;
                value.Apply();
            }
        }

        public object ItemsSource
        {
            get => Inner.ItemsSource;
            set
            {
                Inner.ItemsSource = (IEnumerable)value;
                ApplyShape();
            }
        }

        public object CurrentItem
        {
            get => Inner.CurrentItem;
            set
            {
                Inner.SelectedItem = value;
                Inner.CurrentItem = value;
                TrackCurrent();
            }
        }

        public object SelectedItem { get => Inner.SelectedItem; set => Inner.SelectedItem = value; }

        public GridColumn CurrentColumn { get => Inner.CurrentColumn as GridColumn; set => Inner.CurrentColumn = value; }

        public new bool Focus() => Inner.Focus();

        public int GetRowHandleByListIndex(int listIndex)
            => ItemsSource is IList list && listIndex >= 0 && listIndex < list.Count ? Inner.Items.IndexOf(list[listIndex]) : int.MinValue;

        public int GetListIndexByRowHandle(int rowHandle)
            => ItemsSource is IList list && GetRow(rowHandle) is object row ? list.IndexOf(row) : -1;

        public object GetRow(int rowHandle) => rowHandle >= 0 && rowHandle < Inner.Items.Count ? Inner.Items[rowHandle] : null;

        public object GetGroupRowValue(int rowHandle) => Group(rowHandle)?.Name;

        public bool IsGroupRowExpanded(int rowHandle) => Group(rowHandle) is CollectionViewGroup g && _expanded.Contains(g.Name);

        public bool IsValidRowHandle(int rowHandle) => rowHandle >= 0 ? rowHandle < Inner.Items.Count : Group(rowHandle) != null;

        public bool ExpandGroupRow(int rowHandle)
        {
            if (Group(rowHandle) is not CollectionViewGroup g) return false;
            _expanded.Add(g.Name);
            SyncGroups();
            return true;
        }

        public void CollapseAllGroups()
        {
            _expanded.Clear();
            SyncGroups();
        }

        /// <summary>Detaches the rows until EndDataUpdate, so the bound collection may change freely meanwhile.</summary>
        public void BeginDataUpdate()
        {
            // While an update is open, ItemsSource reads null in this stub and the rows leave the
            // view, unlike DevExpress, where ItemsSource keeps the bound collection and only the
            // refresh is put off.
            if (_held != null) return;
            _held = Inner.ItemsSource;
            Inner.ItemsSource = null;
        }

        public void EndDataUpdate()
        {
            if (_held == null) return;
            var source = _held;
            _held = null;
            ItemsSource = source;
        }

        public void RefreshData()
        {
            var view = (IEditableCollectionView)Inner.Items;
            if (view.IsEditingItem || view.IsAddingNew)
                Dispatcher.BeginInvoke(new Action(() => { Inner.CommitEdit(DataGridEditingUnit.Row, true); Inner.Items.Refresh(); }));
            else
                Inner.Items.Refresh();
        }

        internal int HandleOf(object row) => row == null ? int.MinValue : Inner.Items.IndexOf(row);

        internal void OnCellValueChanged(GridColumn column, object row, object oldValue, object value)
            => _view?.RaiseCellValueChanged(new CellValueChangedEventArgs(row, HandleOf(row), column, value, oldValue));

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            ApplyShape();
        }

        /// <summary>Groups by the columns with a GroupIndex and sorts by those with a SortIndex.</summary>
        private void ApplyShape()
        {
            if (Inner.ItemsSource == null) return;
            Inner.Items.GroupDescriptions.Clear();
            Inner.Items.SortDescriptions.Clear();
            foreach (var column in Columns.Where(c => c.GroupIndex >= 0).OrderBy(c => c.GroupIndex))
            {
                Inner.Items.GroupDescriptions.Add(new PropertyGroupDescription(column.FieldName));
                Inner.Items.SortDescriptions.Add(new SortDescription(column.FieldName, column.SortOrder == ColumnSortOrder.Descending
                    ? ListSortDirection.Descending : ListSortDirection.Ascending));
            }
            foreach (var column in Columns.Where(c => c.SortIndex >= 0 && c.SortOrder != ColumnSortOrder.None).OrderBy(c => c.SortIndex))
                Inner.Items.SortDescriptions.Add(new SortDescription(column.FieldName, column.SortOrder == ColumnSortOrder.Descending
                    ? ListSortDirection.Descending : ListSortDirection.Ascending));
        }

        /// <summary>
        /// Only top-level groups get handles here (-1 for the first shown, -2 for the second), so
        /// groups nested by a second GroupIndex column cannot be reached by handle, unlike
        /// DevExpress, which gives a negative handle to group rows at every level.
        /// </summary>
        private CollectionViewGroup Group(int rowHandle)
        {
            var groups = Inner.Items.Groups;
            int index = -rowHandle - 1;
            return rowHandle < 0 && groups != null && index < groups.Count ? groups[index] as CollectionViewGroup : null;
        }

        private void SyncGroups()
        {
            foreach (var group in Inner.Items.Groups ?? Enumerable.Empty<object>())
                if (Inner.ItemContainerGenerator.ContainerFromItem(group) is GroupItem item && item.Template?.FindName("group", item) is Expander expander)
                    expander.IsExpanded = _expanded.Contains(((CollectionViewGroup)group).Name);
        }

        private void OnGroupLoaded(object sender, RoutedEventArgs e)
        {
            var expander = (Expander)sender;
            if (expander.DataContext is not CollectionViewGroup group) return;
            // Every group level takes the template of the column with the lowest GroupIndex in
            // this stub, unlike DevExpress, where each level uses the GroupValueTemplate of its
            // own grouping column.
            var column = Columns.Where(c => c.GroupIndex >= 0).OrderBy(c => c.GroupIndex).FirstOrDefault();
            expander.Header = new GroupValueData(group.Name);
            expander.HeaderTemplate = column?.GroupValueTemplate ?? _view?.GroupValueTemplate;
            expander.IsExpanded = _expanded.Contains(group.Name);
        }

        private void OnGroupToggled(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource != sender || ((Expander)sender).DataContext is not CollectionViewGroup group) return;
            if (((Expander)sender).IsExpanded) _expanded.Add(group.Name);
            else _expanded.Remove(group.Name);
        }

        private void OnColumnsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (GridColumn column in e.OldItems ?? Array.Empty<GridColumn>())
                Inner.Columns.Remove(column);
            foreach (GridColumn column in e.NewItems ?? Array.Empty<GridColumn>())
            {
                column.Owner = this;
                Inner.Columns.Add(column);
            }
        }

        private void TrackCurrent()
        {
            var now = Inner.CurrentItem;
            if (Equals(now, _current)) return;
            var old = _current;
            _current = now;
            CurrentItemChanged?.Invoke(this, new CurrentItemChangedEventArgs(old, now));
        }

        private void OnBeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (e.Column is not ColumnBase column) return;
            var row = e.Row.Item;
            if (column.Property(row)?.IsReadOnly == true) { e.Cancel = true; return; }
            if (_view == null) return;
            var args = new ShowingEditorEventArgs(row, HandleOf(row), column as GridColumn, column.Read(row));
            _view.RaiseShowingEditor(args);
            e.Cancel = args.Cancel;
        }

        /// <summary>Right click on a row or group row: raise ShowGridMenu, then show the view's menu for it.</summary>
        private void OnRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_view == null) return;
            for (var node = e.OriginalSource as DependencyObject; node != null && node != Inner; node = Walk.Parent(node))
            {
                GridMenuInfo info;
                PopupMenu menu;
                if (node is DataGridRow row)
                {
                    info = new GridCellMenuInfo(new RowData(row.Item, HandleOf(row.Item)));
                    menu = _view.RowMenu;
                }
                else if (node is GroupItem item && item.DataContext is CollectionViewGroup group)
                {
                    info = new GridGroupRowMenuInfo(new RowData(group, -Inner.Items.Groups.IndexOf(group) - 1));
                    menu = _view.GroupMenu;
                }
                else continue;
                _view.RaiseShowGridMenu(new GridMenuEventArgs(info));
                if (menu.Items.Count > 0)
                {
                    menu.Placement = PlacementMode.MousePoint;
                    menu.ShowPopup(Inner);
                    e.Handled = true;
                }
                return;
            }
        }
    }

    public class TreeListView : DependencyObject
    {
        /// <summary>
        /// TreeDerivationMode, AllowEditing and AutoWidth are only stored in this stub: children
        /// always come from ChildNodesPath whatever the mode, and cells are never editable, unlike
        /// DevExpress, which builds the tree per the mode and allows editing.
        /// </summary>
        public TreeDerivationMode TreeDerivationMode { get; set; }

        public string ChildNodesPath { get; set; }

        public bool AllowEditing { get; set; }

        public bool AutoWidth { get; set; }
    }

    /// <summary>A read-only tree list: a header line of the columns over a TreeView whose rows show one cell per column; children come from View.ChildNodesPath.</summary>
    [ContentProperty("Columns")]
    public class TreeListControl : ContentControl
    {
        private readonly StackPanel _header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(19, 0, 0, 2) };
        private readonly Node.Tree _tree;

        public TreeListControl()
        {
            _tree = new Node.Tree(this);
            var dock = new DockPanel();
            DockPanel.SetDock(_header, Dock.Top);
            dock.Children.Add(_header);
            dock.Children.Add(_tree);
            Content = dock;
            Columns.CollectionChanged += (s, e) =>
            {
                _header.Children.Clear();
                foreach (var column in Columns)
                    _header.Children.Add(new TextBlock { Text = Convert.ToString(column.Header), Width = WidthOf(column), FontWeight = FontWeights.SemiBold });
            };
        }

        public ObservableCollection<TreeListColumn> Columns { get; } = new ObservableCollection<TreeListColumn>();

        public TreeListView View { get; set; }

        public object ItemsSource { get => _tree.ItemsSource; set => _tree.ItemsSource = (IEnumerable)value; }

        private static double WidthOf(ColumnBase column) => column.Width.IsAbsolute ? column.Width.Value : 120;

        private void Prepare(TreeViewItem container, object item)
        {
            var cells = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var column in Columns)
            {
                var cell = column.CreateDisplay(item);
                cell.Width = WidthOf(column);
                cells.Children.Add(cell);
            }
            container.Header = cells;
            // Every node is expanded as soon as it is created in this stub, unlike DevExpress,
            // where tree list nodes start collapsed unless all nodes are set to expand
            // automatically.
            container.IsExpanded = true;
            if (!string.IsNullOrEmpty(View?.ChildNodesPath))
                container.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(View.ChildNodesPath));
        }

        private sealed class Node : TreeViewItem
        {
            private readonly TreeListControl _owner;

            public Node(TreeListControl owner) { _owner = owner; }

            protected override DependencyObject GetContainerForItemOverride() => new Node(_owner);

            protected override bool IsItemItsOwnContainerOverride(object item) => item is Node;

            protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
            {
                base.PrepareContainerForItemOverride(element, item);
                _owner.Prepare((TreeViewItem)element, item);
            }

            internal sealed class Tree : TreeView
            {
                private readonly TreeListControl _owner;

                public Tree(TreeListControl owner) { _owner = owner; }

                protected override DependencyObject GetContainerForItemOverride() => new Node(_owner);

                protected override bool IsItemItsOwnContainerOverride(object item) => item is Node;

                protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
                {
                    base.PrepareContainerForItemOverride(element, item);
                    _owner.Prepare((TreeViewItem)element, item);
                }
            }
        }
    }
}
