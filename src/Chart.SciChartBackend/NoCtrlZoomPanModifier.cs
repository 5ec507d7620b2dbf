using System.Windows.Input;
using SciChart.Charting.ChartModifiers;
using SciChart.Core.Utility.Mouse;

namespace Chart.SciChartBackend
{
    /// <summary>
    /// Plain (Ctrl-free) press pan. Ctrl+press is left alone so the
    /// Ctrl rubber-band zoom modifier can take it.
    /// </summary>
    internal sealed class NoCtrlZoomPanModifier : ZoomPanModifier
    {
        public override void OnModifierMouseDown(ModifierMouseArgs e)
        {
            // Masked test, so Ctrl held with Shift or Alt still counts as Ctrl; returning before
            // base keeps this pan from starting.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                return;
            base.OnModifierMouseDown(e);
        }
    }

    /// <summary>
    /// Ctrl+press rubber-band zoom; presses without Ctrl are left to the
    /// pan modifier.
    /// </summary>
    internal sealed class CtrlRubberBandZoomModifier : RubberBandXyZoomModifier
    {
        public override void OnModifierMouseDown(ModifierMouseArgs e)
        {
            // Exact complement of the pan check, so each press reaches only one of the two
            // modifiers.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
                return;
            base.OnModifierMouseDown(e);
        }
    }
}
