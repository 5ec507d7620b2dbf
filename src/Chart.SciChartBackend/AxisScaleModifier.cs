using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Numerics.CoordinateCalculators;
using SciChart.Charting.Visuals.Axes;
using SciChart.Core.Framework;
using SciChart.Core.Utility.Mouse;
using SciChart.Data.Model;

namespace Chart.SciChartBackend
{
    /// <summary>
    /// Axis mouse gestures: dragging with the right button scales the X axes horizontally and the
    /// Y axes vertically around the point the drag started at. A drag up or right narrows the
    /// visible range. A left drag over a Y axis pans that axis, and the wheel zooms: over a Y axis
    /// only that axis, with Shift every X axis, with Ctrl every Y axis.
    /// </summary>
    internal sealed class SciChartAxisScaleModifier : ChartModifierBase
    {
        /// <summary>Drag distance that doubles the scale.</summary>
        private const double PixelsPerDouble = 300.0;

        private const double WheelStep = 1.1;

        private sealed class AxisStart
        {
            public IAxis Axis;

            public double Min;

            public double Max;

            /// <summary>
            /// Data value under the press point, which stays at the same place while scaling.
            /// </summary>
            public double Anchor;
        }

        private Point _pressedAt;

        private bool _scaling;

        private readonly List<AxisStart> _xStarts = new List<AxisStart>();

        private readonly List<AxisStart> _yStarts = new List<AxisStart>();

        // Y axis being panned on its own: the axis's visible range follows the cursor 1:1 around
        // the range at the press.
        private AxisStart _panStart;

        private double _panUnitsPerPixel;

        internal bool IsAxisPanning
        {
            get { return _panStart != null; }
        }

        public override void OnModifierMouseDown(ModifierMouseArgs e)
        {
            // A left press with any modifier key held falls to the right-button check below and is
            // ignored.
            if (e.MouseButtons == MouseButtons.Left && Keyboard.Modifiers == ModifierKeys.None)
            {
                BeginAxisPan(e);
                return;
            }

            if (e.MouseButtons != MouseButtons.Right)
                return;

            Point plot;
            if (!TryPlotPoint(e, out plot))
                return;

            // Both lists are cleared first so axes from an earlier drag never carry over.
            _xStarts.Clear();
            _yStarts.Clear();
            Collect(ParentSurface.XAxes, plot.X, _xStarts);
            Collect(ParentSurface.YAxes, plot.Y, _yStarts);
            // When no axis has a usable range, the press stays unhandled.
            if (_xStarts.Count == 0 && _yStarts.Count == 0)
                return;

            _pressedAt = plot;
            _scaling = true;
            e.Handled = true;
        }

        public override void OnModifierMouseMove(ModifierMouseArgs e)
        {
            if (_panStart != null)
            {
                MoveAxisPan(e);
                return;
            }

            if (!_scaling)
                return;

            // The right button was released where this modifier's mouse-up never arrived, so the
            // drag ends here.
            if (Mouse.RightButton != MouseButtonState.Pressed)
            {
                EndScaling();
                return;
            }

            Point plot;
            if (!TryPlotPoint(e, out plot))
                return;

            // Every PixelsPerDouble pixels of drag double the scale, around the point the drag
            // started at.
            double xScale = Math.Pow(2, (plot.X - _pressedAt.X) / PixelsPerDouble);
            // Y is inverted because screen pixels grow downward, so an upward drag gives a scale
            // above 1. Dragging 300 px right gives xScale 2 and halves the X range; 300 px left
            // gives 0.5 and doubles it.
            double yScale = Math.Pow(2, (_pressedAt.Y - plot.Y) / PixelsPerDouble);

            // Each axis is scaled from its range at the press, not the current one, so the result
            // depends only on the total drag distance.
            for (int i = 0; i < _xStarts.Count; i++)
                Apply(_xStarts[i], xScale);
            for (int i = 0; i < _yStarts.Count; i++)
                Apply(_yStarts[i], yScale);

            e.Handled = true;
        }

        public override void OnModifierMouseUp(ModifierMouseArgs e)
        {
            if (_panStart != null && e.MouseButtons == MouseButtons.Left)
            {
                EndAxisPan();
                e.Handled = true;
                return;
            }

            if (!_scaling || e.MouseButtons != MouseButtons.Right)
                return;

            EndScaling();
            e.Handled = true;
        }

        /// <summary>
        /// Starts panning the Y axis under the cursor. A press anywhere else is left alone.
        /// </summary>
        private void BeginAxisPan(ModifierMouseArgs e)
        {
            IAxis axis = YAxisUnder(e);
            if (axis == null)
                return;

            Point plot;
            if (!TryPlotPoint(e, out plot))
                return;

            var starts = new List<AxisStart>();
            // The same checks as scaling apply, so an axis with a date range or an empty range is
            // not panned.
            Collect(new[] { axis }, plot.Y, starts);
            if (starts.Count == 0)
                return;

            // Visible data value moved per pixel at the press, from the axis's own coordinate
            // calculator: the cursor stays over the value it grabbed at any zoom, and the direction
            // comes out right whether 0 is at the top or the bottom.
            var calculator = axis.GetCurrentCoordinateCalculator();
            double span = calculator.GetDataValue(plot.Y + 100) - calculator.GetDataValue(plot.Y);
            // A zero or non-finite span means the pixels map to no usable values, so the press is
            // left unhandled.
            if (double.IsNaN(span) || double.IsInfinity(span) || span == 0)
                return;

            _panStart = starts[0];
            _panUnitsPerPixel = span / 100;
            _pressedAt = plot;
            SetCursor(Cursors.SizeNS);
            e.Handled = true;
        }

        private void MoveAxisPan(ModifierMouseArgs e)
        {
            // The button went up where the modifiers' mouse-up never arrived (outside the control).
            if (Mouse.LeftButton != MouseButtonState.Pressed)
            {
                EndAxisPan();
                return;
            }

            Point plot;
            if (!TryPlotPoint(e, out plot))
                return;

            // With 100 px spanning -5 units (-0.05 per pixel), a 20 px drag down gives shift -1,
            // and a range of 0..10 becomes 1..11.
            double shift = (plot.Y - _pressedAt.Y) * _panUnitsPerPixel;
            // The range is rebuilt from the press-time range on every move, so rounding does not
            // build up over the drag.
            _panStart.Axis.VisibleRange = new DoubleRange(_panStart.Min - shift, _panStart.Max - shift);
            e.Handled = true;
        }

        private void EndAxisPan()
        {
            _panStart = null;
            SetCursor(null);
        }

        /// <summary>
        /// Mouse wheel zooms: over a Y axis only that axis, with Shift every X axis and with Ctrl
        /// every Y axis, all around the value under the cursor.
        /// </summary>
        public override void OnModifierMouseWheel(ModifierMouseArgs e)
        {
            Point plot;
            if (!TryPlotPoint(e, out plot))
                return;

            var axes = new List<AxisStart>();
            ModifierKeys held = Keyboard.Modifiers;
            // Without modifier keys the wheel acts only over a Y axis. Shift or Ctrl alone picks
            // every axis of one kind, and any other combination is ignored.
            IAxis overAxis = held == ModifierKeys.None ? YAxisUnder(e) : null;
            if (overAxis != null)
            {
                // Only this axis, wherever the wheel sits over it.
                Collect(new[] { overAxis }, plot.Y, axes);
            }
            else if (held == ModifierKeys.Shift)
            {
                Collect(ParentSurface.XAxes, plot.X, axes);
            }
            else if (held == ModifierKeys.Control)
            {
                Collect(ParentSurface.YAxes, plot.Y, axes);
            }
            else
            {
                return;
            }

            // One 120-unit notch gives 1.1, and range 0..100 anchored at 50 becomes about
            // 4.55..95.45. Delta -240 gives 1/1.21, which widens the range.
            double factor = Math.Pow(WheelStep, e.Delta / 120.0);
            for (int i = 0; i < axes.Count; i++)
                Apply(axes[i], factor);
            e.Handled = true;
        }

        /// <summary>The Y axis the cursor is over, or null.</summary>
        private IAxis YAxisUnder(ModifierMouseArgs e)
        {
            if (ParentSurface == null || ParentSurface.YAxes == null)
                return null;

            foreach (IAxis axis in ParentSurface.YAxes)
            {
                // When Y axes overlap, the first one in YAxes whose bounds hold the point wins.
                if (IsPointWithinBounds(e.MousePoint, axis))
                    return axis;
            }

            return null;
        }

        private void EndScaling()
        {
            _scaling = false;
            _xStarts.Clear();
            _yStarts.Clear();
            SetCursor(null);
        }

        private bool TryPlotPoint(ModifierMouseArgs e, out Point plot)
        {
            plot = new Point();
            if (ParentSurface == null || ModifierSurface == null)
                return false;

            plot = GetPointRelativeTo(e.MousePoint, ModifierSurface);
            return true;
        }

        private static void Collect(IEnumerable<IAxis> axes, double pixel, List<AxisStart> into)
        {
            if (axes == null)
                return;

            foreach (IAxis axis in axes)
            {
                ICoordinateCalculator<double> calculator = axis.GetCurrentCoordinateCalculator();
                var range = axis.VisibleRange;
                if (calculator == null || range == null || !(range.Min is IConvertible) || !(range.Max is IConvertible)
                    || range.Min is DateTime || range.Max is DateTime)   // dates do not convert to double
                    continue;

                double min = Convert.ToDouble(range.Min);
                double max = Convert.ToDouble(range.Max);
                double anchor = calculator.GetDataValue(pixel);
                // The negated test also rejects NaN bounds and empty or inverted ranges.
                if (!(max > min) || double.IsNaN(anchor) || double.IsInfinity(anchor))
                    continue;

                into.Add(new AxisStart { Axis = axis, Min = min, Max = max, Anchor = anchor });
            }
        }

        /// <summary>factor > 1 narrows the range around the anchor, factor &lt; 1 widens it.</summary>
        private static void Apply(AxisStart s, double factor)
        {
            double min = s.Anchor + (s.Min - s.Anchor) / factor;
            double max = s.Anchor + (s.Max - s.Anchor) / factor;

            // A factor near zero can overflow the bounds. Such results, and ranges that collapse,
            // leave the axis as it was.
            if (!(max > min) || double.IsInfinity(min) || double.IsInfinity(max))
                return;

            s.Axis.VisibleRange = new DoubleRange(min, max);
        }
    }
}
