// Stands in for DevExpress WPF: tree walking shared by the stand-in's controls (not a DevExpress API).
using System.Windows;
using System.Windows.Media;

namespace DevExpress.Xpf.StandIn
{
    internal static class Walk
    {
        /// <summary>The logical parent, else the visual one.</summary>
        internal static DependencyObject Parent(DependencyObject node)
            => LogicalTreeHelper.GetParent(node) ?? (node is Visual ? VisualTreeHelper.GetParent(node) : null);

        internal static T Find<T>(DependencyObject node) where T : class
        {
            for (; node != null; node = Parent(node))
                if (node is T found) return found;
            return null;
        }
    }
}
