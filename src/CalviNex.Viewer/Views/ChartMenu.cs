/*
 * Shows a one-item fit menu on a plot only when the right button is pressed and released at nearly
 * the same spot, so a right-drag used for panning never opens it. Attach wires preview down and up
 * handlers on the plot. The down handler records the press position. The up handler measures the
 * distance from it, then builds a new popup at the release point, with its item enabled or not by
 * the supplied predicate.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DevExpress.Xpf.Bars;

namespace CalviNex.Viewer.Views
{
    /// <summary>그래프 우클릭 메뉴 — 드래그가 아닌 클릭일 때만 맞춤 메뉴를 띄웁니다.</summary>
    internal sealed class ChartMenu
    {
        /// <summary>
        /// Largest press-to-release distance, measured in plot coordinates, that still counts as a
        /// click. For example, moving 3 right and 3 down gives about 4.24, which is over 4, so it
        /// is a drag.
        /// </summary>
        private const double ClickDistance = 4;
        private readonly FrameworkElement _plot;
        private readonly Func<bool> _canFit;
        private readonly Action _fit;
        private Point _pressedAt;
        private bool _pressed;

        private ChartMenu(FrameworkElement plot, Func<bool> canFit, Action fit)
        {
            _plot = plot;
            _canFit = canFit;
            _fit = fit;
        }

        internal static void Attach(FrameworkElement plot, Func<bool> canFit, Action fit)
        {
            // Nothing holds the instance except the two event subscriptions, so it lives as long
            // as the plot keeps those handlers.
            var menu = new ChartMenu(plot, canFit, fit);
            plot.PreviewMouseRightButtonDown += menu.OnDown;
            plot.PreviewMouseRightButtonUp += menu.OnUp;
        }

        private void OnDown(object sender, MouseButtonEventArgs e)
        {
            _pressed = true;
            _pressedAt = e.GetPosition(_plot);
        }

        private void OnUp(object sender, MouseButtonEventArgs e)
        {
            // Ignores a release with no matching press recorded on this plot, such as a button
            // pressed elsewhere and released here.
            if (!_pressed) return;
            _pressed = false;
            var up = e.GetPosition(_plot);
            var dx = up.X - _pressedAt.X;
            var dy = up.Y - _pressedAt.Y;
            if (Math.Sqrt(dx * dx + dy * dy) > ClickDistance) return; // 드래그는 팬이지 메뉴 아님
            // The predicate is read on every click, so the item's enabled state matches the plot
            // at that moment.
            var fit = new BarButtonItem { Content = Loc.Str("View_Fit"), IsEnabled = _canFit() };
            fit.ItemClick += (s, a) => _fit();
            var popup = new PopupMenu
            {
                Placement = PlacementMode.Relative,
                HorizontalOffset = up.X,
                VerticalOffset = up.Y,
            };
            popup.Items.Add(fit);
            // Queued on the dispatcher instead of shown inside the handler, so the popup opens
            // after the current mouse-up handling returns.
            _plot.Dispatcher.BeginInvoke(new Action(() => popup.ShowPopup(_plot)));
        }
    }
}
