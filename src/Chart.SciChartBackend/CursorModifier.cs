using System.Windows.Input;
using SciChart.Charting.ChartModifiers;
using SciChart.Core.Utility.Mouse;

namespace Chart.SciChartBackend
{
    /// <summary>
    /// Left-button drags of a time chart's cursor pair and spans. A press that touches neither, or
    /// one with Ctrl held (rubber-band zoom), is left to the modifiers after this one.
    /// </summary>
    internal sealed class SciChartCursorModifier : ChartModifierBase
    {
        private readonly SciChartTimeChart _chart;

        // The span being dragged, or null while a cursor is; _part is which cursor or which part of the span.
        private SciChartSpan _span;
        private int _part;

        internal SciChartCursorModifier(SciChartTimeChart chart)
        {
            _chart = chart;
        }

        internal bool IsDragging
        {
            get { return _part != SciChartSpan.None; }
        }

        public override void OnModifierMouseDown(ModifierMouseArgs e)
        {
            // Ctrl+left is left alone so that the rubber-band zoom after this modifier gets it.
            if (e.MouseButtons != MouseButtons.Left || ModifierSurface == null
                || (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                return;

            double x = GetPointRelativeTo(e.MousePoint, ModifierSurface).X;
            _span = null;
            // _part stays at None unless a cursor or span is hit, and None means no drag is in
            // progress.
            _part = _chart.Cursors == null ? SciChartCursorPair.None : _chart.Cursors.Pick(x);

            // Cursors first, then the spans, the last added (drawn on top) first.
            for (int i = _chart.Spans.Count - 1; i >= 0 && _part == SciChartSpan.None; i--)
            {
                _part = _chart.Spans[i].Pick(x);
                if (_part != SciChartSpan.None)
                {
                    _span = _chart.Spans[i];
                    _span.BeginDrag(x);
                }
            }

            if (_part == SciChartSpan.None)
                return;
            SetCursor(Cursors.SizeWE);
            // Handled, so the modifiers after this one do not also act on the press.
            e.Handled = true;
        }

        public override void OnModifierMouseMove(ModifierMouseArgs e)
        {
            if (_part == SciChartSpan.None)
                return;

            // The button went up where the modifiers' mouse-up never arrived (outside the control).
            if (Mouse.LeftButton != MouseButtonState.Pressed)
            {
                EndDrag();
                return;
            }

            double x = GetPointRelativeTo(e.MousePoint, ModifierSurface).X;
            // Only a span drag sets _span; otherwise the cursor pair is moved.
            if (_span != null)
                _span.Drag(_part, x);
            else
                _chart.Cursors.Drag(_part, x);
            e.Handled = true;
        }

        public override void OnModifierMouseUp(ModifierMouseArgs e)
        {
            // A release of another button leaves a left drag running.
            if (_part == SciChartSpan.None || e.MouseButtons != MouseButtons.Left)
                return;
            EndDrag();
            e.Handled = true;
        }

        /// <summary>
        /// Resets _part, so IsDragging turns false, and puts the mouse cursor back.
        /// </summary>
        private void EndDrag()
        {
            if (_span != null)
                _span.EndDrag();
            _span = null;
            _part = SciChartSpan.None;
            SetCursor(null);
        }
    }
}
