/*
 * Keeps one document tab per page node inside a single document group and reuses an open tab when
 * its node is picked again. Show activates the tab whose Tag is the node, or builds a new fixed
 * tab that hosts the node's page. The manager's DockItemClosed event detaches a closed tab's page
 * and drops the tab from the tracked list. After each add or close the close buttons are resynced,
 * so the last remaining tab cannot be closed.
 */
using System.Collections.Generic;

namespace UI.ViewKit
{
    internal sealed class DevicePageTabs
    {
        private readonly DevExpress.Xpf.Docking.DockLayoutManager _manager;
        private readonly DevExpress.Xpf.Docking.DocumentGroup _group;
        private readonly List<DevExpress.Xpf.Docking.DocumentPanel> _panels =
            new List<DevExpress.Xpf.Docking.DocumentPanel>();

        internal DevicePageTabs(
            DevExpress.Xpf.Docking.DockLayoutManager manager,
            DevExpress.Xpf.Docking.DocumentGroup group)
        {
            _manager = manager;
            _group = group;
            _manager.DockItemClosed += OnDockItemClosed;
        }

        internal void Show(SettingsPageNode node)
        {
            if (node == null || node.Page == null)
            {
                return;
            }

            DevExpress.Xpf.Docking.DocumentPanel existing = Find(node);

            if (existing != null)
            {
                _manager.DockController.Activate(existing);
                return;
            }

            DevExpress.Xpf.Docking.DocumentPanel panel = new DevExpress.Xpf.Docking.DocumentPanel();
            panel.Caption = node.ActualTabTitle;
            panel.Tag = node;
            panel.Content = node.Page;
            panel.AllowFloat = false;
            panel.AllowHide = false;
            panel.ClosingBehavior = DevExpress.Xpf.Docking.ClosingBehavior.ImmediatelyRemove;
            _group.Items.Add(panel);
            _panels.Add(panel);

            // The first tab is added without an explicit activation; only later tabs are activated
            // here.
            if (_panels.Count > 1)
            {
                _manager.DockController.Activate(panel);
            }

            SyncCloseButtons();
        }

        private void OnDockItemClosed(object sender, DevExpress.Xpf.Docking.Base.DockItemClosedEventArgs e)
        {
            DevExpress.Xpf.Docking.DocumentPanel panel = e == null
                ? null
                : e.Item as DevExpress.Xpf.Docking.DocumentPanel;

            // Closed items that are not this class's page tabs (no node in Tag) are ignored.
            if (panel == null || !(panel.Tag is SettingsPageNode))
            {
                return;
            }

            // Detach the page so it can be hosted again when its node is reopened.
            panel.Content = null;
            _panels.Remove(panel);
            SyncCloseButtons();
        }

        private DevExpress.Xpf.Docking.DocumentPanel Find(SettingsPageNode node)
        {
            foreach (DevExpress.Xpf.Docking.DocumentPanel panel in _panels)
            {
                // Matching is by reference, so only the same node object maps to an existing tab.
                if (panel.Tag == node)
                {
                    return panel;
                }
            }

            return null;
        }

        private void SyncCloseButtons()
        {
            // Closing is allowed only while more than one tab is open: with 2 tabs both can close,
            // and after one closes the remaining tab's close button turns off.
            bool allow = _panels.Count > 1;

            foreach (DevExpress.Xpf.Docking.DocumentPanel panel in _panels)
            {
                panel.AllowClose = allow;
            }
        }
    }
}
