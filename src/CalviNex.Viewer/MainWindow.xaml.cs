/*
 * Hosts the analysis channels kept in ViewerSettings. The navigator shows one group node whose
 * children are rebuilt from the settings' channel list. Opening a channel builds a tab view for
 * its analysis type inside a DocumentPanel tagged with the channel Id, and lookups go through that
 * tag. Dock activation and close events track the active tab, which drives the status bar, and
 * closing a document unhooks and disposes its view. Settings are saved after each add, rename,
 * remove or view change. On window close the open and active Ids are stored, and the next Loaded
 * event reopens them. Theme, language, folder and options changes are passed on to every open
 * view.
 */
using System;
using System.Collections.ObjectModel;
using CalviNex.Viewer.Views;
using CalviNex.Core;
using DevExpress.Xpf.Core;
using DevExpress.Mvvm;
using DevExpress.Xpf.Accordion;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Docking;
using DevExpress.Xpf.Docking.Base;
using UI.ViewKit;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CalviNex.Viewer
{
    /// <summary>
    /// Main window of the viewer. Analysis channels are listed in the navigator;
    /// each opened channel becomes one document (DocumentPanel), several of which
    /// are tabbed inside a single DocumentGroup.
    /// One analysis channel; document Tag = its Id. Menu actions target the
    /// navigator selection.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// The single in-memory copy of channels and viewer options for this window; changes to it
        /// are followed by Save.
        /// </summary>
        private readonly ViewerSettings _settings;
        /// <summary>
        /// Root of the navigator, built with a null channel Id; its children are replaced wholesale
        /// by RebuildNodes.
        /// </summary>
        private readonly AnalysisNode _group;
        /// <summary>
        /// Tab whose status text is shown; null when no tab is open. Set through SetActive, and
        /// cleared in OnDockItemClosed when its tab closes.
        /// </summary>
        private IAnalysisTab? _active;

        public MainWindow()
        {
            InitializeComponent();
            ribbon.PageHeaderButtonCommand = new DelegateCommand(ToggleSidePanel);
            ShowSidePanel(true);
            AccordionPanelFold.Attach(navigator, navigatorPanel);

            _settings = ViewerSettings.Load();
            // Applied before any tab exists, so rows first render with the stored precision.
            SignalRow.SetDecimals(_settings.ValueDecimals);
            _group = new AnalysisNode(null, Loc.Str("Nav_Group"));
            navigator.ItemsSource = new ObservableCollection<AnalysisNode> { _group };
            RebuildNodes();

            layout.DockItemActivated += OnDockItemActivated;
            layout.DockItemClosed += OnDockItemClosed;
            ThemeService.ThemeChanged += OnThemeChanged;
            LocalizationService.LanguageChanged += OnLanguageChanged;
            UpdateTitle();
            UpdateStatus();

            // Deferred until the window has loaded, so the stored tabs are reopened after
            // construction has finished.
            Loaded += (_, _) => ReopenChannels();
            Closed += OnClosed;
        }

        private void RebuildNodes()
        {
            // Node objects are replaced, not updated, so any earlier reference to a child node is
            // stale afterwards; callers re-select by Id through FindNode.
            _group.Children.Clear();
            foreach (AnalysisChannel channel in _settings.Channels)
            {
                _group.Children.Add(new AnalysisNode(channel.Id, channel.Title));
            }
        }

        private AnalysisNode? FindNode(string id)
        {
            // Searches only the group's children; null when no listed channel has that Id.
            return _group.Children.FirstOrDefault(n => n.ChannelId == id);
        }

        private void OnNavigatorDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking the group node does nothing; only channel nodes open.
            if (navigator.SelectedItem is AnalysisNode node && !node.IsGroup)
            {
                OpenChannel(node.ChannelId);
            }
        }

        // Select the item under the cursor so the context menu targets it.
        private void OnNavigatorRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The hit element is usually a part inside the item's template, so the tree is climbed
            // to the owning AccordionItem to reach its data node.
            var item = FindAncestor<AccordionItem>(e.OriginalSource as DependencyObject);
            if (item?.DataContext is AnalysisNode node)
            {
                navigator.SelectedItem = node;
            }
        }

        private static T? FindAncestor<T>(DependencyObject? start) where T : DependencyObject
        {
            DependencyObject? current = start;
            while (current != null)
            {
                if (current is T found)
                {
                    return found;
                }
                // Content elements are not Visuals, and VisualTreeHelper.GetParent throws for
                // them, so the walk switches to the logical parent there.
                current = current is Visual
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }
            return null;
        }

        // Context menu items carry a Tag naming their command; they follow the
        // navigator selection.
        private void OnNavigatorMenuOpening(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // With no node selected, the menu is cancelled instead of opening empty.
            if (sender is not PopupMenu menu || navigator.SelectedItem is not AnalysisNode node)
            {
                e.Cancel = true;
                return;
            }
            // Add shows only on the group node and is disabled at the channel limit; every other
            // item shows only on a channel node.
            SetMenuItem(menu, "cmAdd", node.IsGroup, _settings.Channels.Count < ViewerSettings.MaxChannels);
            SetMenuItem(menu, "cmRename", !node.IsGroup, true);
            SetMenuItem(menu, "cmRemove", !node.IsGroup, true);
            SetMenuItem(menu, "cmSeparator", !node.IsGroup, true);
            SetMenuItem(menu, "cmOpen", !node.IsGroup, true);
        }

        private static void SetMenuItem(PopupMenu menu, string tag, bool visible, bool enabled)
        {
            foreach (BarItem item in menu.Items.OfType<BarItem>())
            {
                // Only the first item whose Tag equals the name is changed; an absent tag is
                // silently ignored.
                if (Equals(item.Tag, tag))
                {
                    item.IsVisible = visible;
                    item.IsEnabled = enabled;
                    return;
                }
            }
        }

        private void OnMenuAdd(object? sender, ItemClickEventArgs e)
        {
            if (_settings.Channels.Count >= ViewerSettings.MaxChannels)
            {
                // Notify instead of silently ignoring the click.
                DXMessageBox.Show(this,
                    Loc.Format("Msg_ChannelLimit", ViewerSettings.MaxChannels),
                    Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            AnalysisType? type = AddAnalysisWindow.Ask(this);
            if (type == null)
            {
                return;
            }
            // The type is set before the channel is added and saved, so the stored entry is
            // complete.
            var channel = _settings.NewChannel();
            channel.Type = type.Value;
            _settings.Channels.Add(channel);
            _settings.Save();
            // The rebuild replaces all nodes, so the selection is re-pointed by Id at the new node
            // before the document opens.
            RebuildNodes();
            navigator.SelectedItem = FindNode(channel.Id);
            OpenChannel(channel.Id);
        }

        private void OnMenuRename(object? sender, ItemClickEventArgs e)
        {
            AnalysisChannel? channel = SelectedChannel();
            if (channel == null)
            {
                return;
            }
            string? name = TextPromptWindow.Ask(this, Loc.Str("Rename_Title"), Loc.Str("Rename_Label"), channel.Name);
            // Cancel (null) or an unchanged name exits without saving.
            if (name == null || name == channel.Name)
            {
                return;
            }
            channel.Name = name;
            _settings.Save();
            // Title combines name and type, so the navigator node and any open document caption
            // are updated in place instead of rebuilt.
            AnalysisNode? node = FindNode(channel.Id);
            if (node != null)
            {
                node.Title = channel.Title;
            }
            DocumentPanel? panel = FindPanel(channel.Id);
            if (panel != null)
            {
                panel.Caption = channel.Title;
            }
        }

        private void OnMenuRemove(object? sender, ItemClickEventArgs e)
        {
            AnalysisChannel? channel = SelectedChannel();
            if (channel == null)
            {
                return;
            }
            if (DXMessageBox.Show(this, Loc.Format("Msg_RemoveChannel", channel.Name),
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // Closing the panel triggers OnDockItemClosed, which disposes the tab; only then is
            // the channel dropped from the settings.
            DocumentPanel? panel = FindPanel(channel.Id);
            if (panel != null)
            {
                layout.DockController!.Close(panel);
            }
            _settings.Channels.Remove(channel);
            _settings.Save();
            RebuildNodes();
        }

        private void OnMenuOpen(object? sender, ItemClickEventArgs e)
        {
            AnalysisChannel? channel = SelectedChannel();
            if (channel != null)
            {
                OpenChannel(channel.Id);
            }
        }

        private AnalysisChannel? SelectedChannel()
        {
            // Null for the group node, for no selection, and for an Id that Find cannot resolve.
            return navigator.SelectedItem is AnalysisNode { IsGroup: false } node ? _settings.Find(node.ChannelId) : null;
        }

        // Open (or focus) the document of a channel.
        private void OpenChannel(string id)
        {
            AnalysisChannel? channel = _settings.Find(id);
            if (channel == null)
            {
                return;
            }
            // One document per channel: an open one is only activated, never built twice.
            DocumentPanel? existing = FindPanel(id);
            if (existing != null)
            {
                layout.DockController!.Activate(existing);
                return;
            }
            IAnalysisTab view = CreateTab(channel);
            // Both handlers are removed again in OnDockItemClosed.
            view.Changed += OnViewChanged;
            view.StateChanged += OnViewStateChanged;
            // Tag carries the channel Id that FindPanel and OnClosed read back. Closing removes
            // the panel immediately, and float and hide are disabled so documents stay in the tab
            // group.
            var panel = new DocumentPanel
            {
                Caption = channel.Title,
                Tag = id,
                Content = view,
                AllowFloat = false,
                AllowHide = false,
                ClosingBehavior = ClosingBehavior.ImmediatelyRemove
            };
            documentGroup.Items.Add(panel);
            layout.DockController!.Activate(panel);
            // Sets the status directly for the new tab instead of waiting on the activation event.
            SetActive(view);
        }

        private IAnalysisTab CreateTab(AnalysisChannel channel)
        {
            string folder = _settings.DataFolder();
            // Any type other than XY and FFT gets the general AnalysisView.
            switch (channel.Type)
            {
                case AnalysisType.XY:
                    return new XyAnalysisView(channel, folder);
                case AnalysisType.FFT:
                    return new FftAnalysisView(channel, folder);
                default:
                    return new AnalysisView(channel, folder);
            }
        }

        private System.Collections.Generic.IEnumerable<DocumentPanel> OpenPanels()
        {
            // Keeps only panels holding a tab view that are not closed; the unchecked cast in
            // OpenViews relies on this filter.
            return layout.GetItems().OfType<DocumentPanel>()
                .Where(p => p.Content is IAnalysisTab && p.IsClosed == false);
        }

        private System.Collections.Generic.IEnumerable<IAnalysisTab> OpenViews()
        {
            return OpenPanels().Select(p => (IAnalysisTab)p.Content!);
        }

        private DocumentPanel? FindPanel(string id)
        {
            return OpenPanels().FirstOrDefault(p => Equals(p.Tag, id));
        }

        private void OnDockItemActivated(object? sender, DockItemActivatedEventArgs e)
        {
            if (e.Item is DocumentPanel { Content: IAnalysisTab view })
            {
                SetActive(view);
            }
        }

        private void OnDockItemClosed(object? sender, DockItemClosedEventArgs e)
        {
            // Release the tab of every closed document (the affected items, or
            // e.Item when none are given): detach the content from the panel,
            // unhook the tab's events and dispose it.
            var panels = e.AffectedItems != null
                ? e.AffectedItems.OfType<DocumentPanel>().ToList()
                : new System.Collections.Generic.List<DocumentPanel>();
            if (panels.Count == 0)
            {
                panels.Add(e.Item as DocumentPanel);
            }

            foreach (DocumentPanel? panel in panels)
            {
                if (panel?.Content is not IAnalysisTab view)
                {
                    continue;
                }
                // Clearing Content first means the panel no longer holds the disposed view, and
                // OpenPanels stops listing it.
                panel.Content = null;
                view.Changed -= OnViewChanged;
                view.StateChanged -= OnViewStateChanged;
                view.Dispose();
                // Removed from the layout's closed-panel list so the panel is not kept for later
                // restore.
                layout.ClosedPanels.Remove(panel);
                if (ReferenceEquals(_active, view))
                {
                    _active = null;
                }
            }
            // Saved once for the whole batch of closed panels.
            _settings.Save();
            // When the active tab was closed, the first remaining open tab takes over. If none
            // remain, SetActive(null) clears the status text.
            if (_active == null)
            {
                SetActive(OpenViews().FirstOrDefault());
            }
        }

        private void SetActive(IAnalysisTab? view)
        {
            _active = view;
            UpdateStatus();
        }

        private void OnViewChanged(object? sender, EventArgs e)
        {
            // A settings mutation: persist immediately so a crash cannot lose it.
            _settings.Save();
        }

        private void OnViewStateChanged(object? sender, EventArgs e)
        {
            // Only the active tab drives the status bar; state changes from other tabs are
            // ignored.
            if (ReferenceEquals(sender, _active))
            {
                UpdateStatus();
            }
        }

        private void UpdateStatus()
        {
            // No active tab gives an empty status text, while the folder line is always filled.
            statusText.Content = _active?.StatusText ?? string.Empty;
            statusFolder.Content = Loc.Format("Status_Folder", _settings.DataFolder());
        }

        // Reopen the tabs and activate the one that was active on the last run.
        private void ReopenChannels()
        {
            // Iterates a new list of the stored Ids; Ids whose channel no longer exists are
            // skipped inside OpenChannel.
            foreach (string id in _settings.OpenChannels.ToList())
            {
                OpenChannel(id);
            }
            // A null or unknown active Id finds no panel, so the last tab opened above stays
            // active.
            DocumentPanel? active = FindPanel(_settings.ActiveChannel);
            if (active != null)
            {
                layout.DockController!.Activate(active);
            }
        }

        private void OnChooseFolder(object? sender, ItemClickEventArgs e)
        {
            var dlg = new DevExpress.Xpf.Dialogs.DXFolderBrowserDialog
            {
                Description = Loc.Str("Cmd_DataFolder"),
                SelectedPath = DialogStart.Folder(_settings.DataFolder()),
                ShowNewFolderButton = false
            };
            if (dlg.ShowDialog(this) != true)
            {
                return;
            }
            // The chosen folder is stored as an override, saved, and pushed to every open tab.
            _settings.DataFolderOverride = dlg.SelectedPath;
            _settings.Save();
            foreach (IAnalysisTab view in OpenViews())
            {
                view.SetDataFolder(dlg.SelectedPath);
            }
            UpdateStatus();
        }

        private void OnRefresh(object? sender, ItemClickEventArgs e)
        {
            // Re-applies the current data folder to every open tab without changing any setting.
            string folder = _settings.DataFolder();
            foreach (IAnalysisTab view in OpenViews())
            {
                view.SetDataFolder(folder);
            }
            UpdateStatus();
        }

        // Display settings dialog.
        private void OnOpenOptions(object? sender, ItemClickEventArgs e)
        {
            // The dialog edits this options object and _settings; on cancel nothing is saved or
            // applied.
            var ui = SharedUiOptions.Read();
            int decimalsBefore = _settings.ValueDecimals;
            if (!OptionsWindow.Edit(this, ui, _settings))
            {
                return;
            }
            SharedUiOptions.Save(ui);
            // The decimals were captured before the dialog, so only a real change triggers the
            // extra save and re-render.
            if (_settings.ValueDecimals != decimalsBefore)
            {
                _settings.Save();
                SignalRow.SetDecimals(_settings.ValueDecimals);
                // The values are already on screen: re-render in place so the
                // new precision is visible without a reopen.
                foreach (IAnalysisTab view in OpenViews())
                {
                    view.RefreshTexts();
                }
            }
            // Language and theme are re-applied after every confirmed edit; the handlers
            // subscribed in the constructor pass them on to open tabs.
            LocalizationService.Apply(ui.Language);
            ThemeService.Apply(ui.ThemeFamily, ui.DarkTheme);
        }

        // Collapse/expand the whole side panel together with its navigator.
        private void ToggleSidePanel()
        {
            // Visibility itself is the toggle state; no separate flag is kept.
            ShowSidePanel(navigatorPanel.Visibility != Visibility.Visible);
        }

        private void ShowSidePanel(bool show)
        {
            navigatorPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // The tooltip names the action the button would now perform, the opposite of the
            // current state.
            ribbon.PageHeaderButtonToolTip = Loc.Str(show ? "SidePanel_Hide" : "SidePanel_Show");
        }

        private void OnThemeChanged(object? sender, EventArgs e)
        {
            foreach (IAnalysisTab view in OpenViews())
            {
                view.ApplyTheme(ThemeService.IsDark);
            }
        }

        private void UpdateTitle()
        {
            Title = Loc.Str("App_Title") + " " + AppVersion.Text;
        }

        // Re-render localised UI containers; running tab views refresh their
        // internal texts where they track them.
        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            _group.Title = Loc.Str("Nav_Group");
            UpdateTitle();
            // Re-run with the current visibility only to refresh the localised tooltip text.
            ShowSidePanel(navigatorPanel.Visibility == Visibility.Visible);
            foreach (IAnalysisTab view in OpenViews())
            {
                view.RefreshTexts();
            }
            UpdateStatus();
        }

        // Persist the open tabs and the active tab, then release the tabs.
        private void OnClosed(object? sender, EventArgs e)
        {
            // The services are static, so without unsubscribing their events would keep this
            // closed window referenced.
            ThemeService.ThemeChanged -= OnThemeChanged;
            LocalizationService.LanguageChanged -= OnLanguageChanged;
            var open = OpenPanels().ToList();
            // Tags hold the Ids set in OpenChannel; their order is the order ReopenChannels opens
            // them next time.
            _settings.OpenChannels = open.Select(p => (string)p.Tag!).ToList();
            // Null when no tab is active, so no tab is re-activated on the next start.
            _settings.ActiveChannel = _active?.Channel.Id;
            _settings.Save();
            // These views are disposed here directly, not through OnDockItemClosed, after the
            // settings have already been saved.
            foreach (DocumentPanel panel in open)
            {
                var view = (IAnalysisTab)panel.Content!;
                panel.Content = null;
                view.Dispose();
            }
        }
    }
}
