/*
 * Shrinks a docked LayoutPanel to Auto width and turns off its sizing whenever the accordion
 * attached to it collapses, and restores the remembered width and sizing when it expands again.
 * Attach stores the panel and its current width on the accordion as attached properties, then
 * binds a mirror property to the accordion's own IsExpanded so that each change runs
 * OnIsExpandedChanged. All state lives on the accordion instance, so each accordion folds only its
 * own panel.
 */
using System.Windows;
using System.Windows.Data;
using DevExpress.Xpf.Accordion;
using DevExpress.Xpf.Docking;

namespace UI.ViewKit
{
    /// <summary>
    /// Collapse an Accordion panel instead of leaving a dead dock.
    /// </summary>
    public static class AccordionPanelFold
    {
        /// <summary>
        /// Panel that this accordion folds, stored on the accordion so the static change handler
        /// can find it from the sender alone.
        /// </summary>
        private static readonly DependencyProperty PanelProperty =
            DependencyProperty.RegisterAttached("Panel", typeof(LayoutPanel), typeof(AccordionPanelFold));

        /// <summary>
        /// Width to restore on expand: set at Attach and refreshed on each collapse, so a width the
        /// user dragged is kept.
        /// </summary>
        private static readonly DependencyProperty ExpandedWidthProperty =
            DependencyProperty.RegisterAttached("ExpandedWidth", typeof(GridLength), typeof(AccordionPanelFold));

        /// <summary>
        /// The default of true matches an expanded start; an accordion that starts collapsed binds
        /// false, which differs from the default and so folds at once.
        /// </summary>
        private static readonly DependencyProperty IsExpandedMirrorProperty =
            DependencyProperty.RegisterAttached(
                "IsExpandedMirror",
                typeof(bool),
                typeof(AccordionPanelFold),
                new PropertyMetadata(true, OnIsExpandedChanged));

        public static void Attach(AccordionControl accordion, LayoutPanel panel)
        {
            // With a null argument nothing is stored or bound, and the accordion never folds.
            if (accordion == null || panel == null)
            {
                return;
            }

            accordion.SetValue(PanelProperty, panel);
            accordion.SetValue(ExpandedWidthProperty, panel.ItemWidth);

            // mirror the accordion's IsExpanded into an attached property so
            // each change reaches OnIsExpandedChanged
            BindingOperations.SetBinding(
                accordion,
                IsExpandedMirrorProperty,
                new System.Windows.Data.Binding("IsExpanded") { Source = accordion });
        }

        private static void OnIsExpandedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            LayoutPanel panel = d.GetValue(PanelProperty) as LayoutPanel;

            if (panel == null)
            {
                return;
            }

            if ((bool)e.NewValue)
            {
                panel.ItemWidth = (GridLength)d.GetValue(ExpandedWidthProperty);
                panel.AllowSizing = true;
            }
            else
            {
                // Capture the current width before it is overwritten, because the next expand
                // reads it back.
                d.SetValue(ExpandedWidthProperty, panel.ItemWidth);

                // collapse to the dock's Auto width rather than a literal pixel
                panel.ItemWidth = GridLength.Auto;

                panel.AllowSizing = false;
            }
        }
    }
}
