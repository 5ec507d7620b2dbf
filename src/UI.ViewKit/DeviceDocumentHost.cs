using System.Collections.Generic;
using System.Windows.Controls;
using DevExpress.Xpf.Accordion;
using DevExpress.Xpf.Docking;
using DevExpress.Xpf.Docking.Base;

namespace UI.ViewKit
{
    /// <summary>
    /// Docked page tree beside a document group: picking a page node opens
    /// it as a tab.
    /// </summary>
    public sealed partial class DeviceDocumentHost : UserControl
    {
        private readonly SettingsPageNavigator _navigator;
        private readonly DevicePageTabs _tabs;

        public DeviceDocumentHost()
        {
            InitializeComponent();
            // Created before the navigator, so the selection callback never reads a null _tabs.
            _tabs = new DevicePageTabs(pageDock, pageTabs);
            _navigator = new SettingsPageNavigator(
                pageTree,
                delegate (SettingsPageNode node) { _tabs.Show(node); });

            // Folds the dock panel around the tree whenever the accordion collapses.
            AccordionPanelFold.Attach(pageTree, treePanel);
        }

        public void Bind(IList<SettingsPageNode> roots)
        {
            _navigator.Bind(roots);
        }
    }
}
