// Stands in for SciChart WPF (chart modifiers); draws nothing.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Core.Framework;
using SciChart.Core.Utility.Mouse;
using SciChart.Data.Model;

namespace SciChart.Charting.ChartModifiers
{
    public enum ExecuteOn { MouseLeftButton, MouseMiddleButton }

    public abstract class ChartModifierBase
    {
        private SciChartSurface _surface;

        /// <summary>Whether the modifier still gets events an earlier modifier has handled.</summary>
        public bool ReceiveHandledEvents { get; set; }

        public ISciChartSurface ParentSurface => _surface;

        public IChartModifierSurface ModifierSurface => _surface?.ModifierSurface;

        public virtual void OnModifierMouseDown(ModifierMouseArgs e) { }
        public virtual void OnModifierMouseMove(ModifierMouseArgs e) { }
        public virtual void OnModifierMouseUp(ModifierMouseArgs e) { }
        public virtual void OnModifierDoubleClick(ModifierMouseArgs e) { }
        public virtual void OnModifierMouseWheel(ModifierMouseArgs e) { }

        /// <summary>A point relative to the surface, relative to <paramref name="relativeTo"/>.</summary>
        public Point GetPointRelativeTo(Point point, IHitTestable relativeTo) =>
            _surface.TranslatePoint(point, (UIElement)relativeTo);

        public bool IsPointWithinBounds(Point point, IHitTestable element)
        {
            var area = (FrameworkElement)element;
            var p = GetPointRelativeTo(point, element);
            return area.IsVisible && p.X >= 0 && p.Y >= 0 && p.X <= area.ActualWidth && p.Y <= area.ActualHeight;
        }

        protected void SetCursor(Cursor cursor)
        {
            if (_surface != null)
                _surface.Cursor = cursor;
        }

        internal virtual void Attach(SciChartSurface surface) => _surface = surface;

        internal Point PlotPoint(ModifierMouseArgs e) => GetPointRelativeTo(e.MousePoint, ModifierSurface);

        internal static bool Executes(ExecuteOn on, MouseButtons button) =>
            button == (on == ExecuteOn.MouseLeftButton ? MouseButtons.Left : MouseButtons.Middle);

        /// <summary>Sets the axis to the range between two data values, when they make one.</summary>
        internal static void SetRange(IAxis axis, double a, double b)
        {
            if (a != b && !double.IsNaN(a) && !double.IsNaN(b) && !double.IsInfinity(a) && !double.IsInfinity(b))
                axis.VisibleRange = new DoubleRange(Math.Min(a, b), Math.Max(a, b));
        }
    }

    /// <summary>Passes each mouse event to its children in order; a handled event only to those receiving handled events.</summary>
    public class ModifierGroup : ChartModifierBase
    {
        public ObservableCollection<ChartModifierBase> ChildModifiers { get; } = new ObservableCollection<ChartModifierBase>();

        public override void OnModifierMouseDown(ModifierMouseArgs e) => Each(e, m => m.OnModifierMouseDown(e));
        public override void OnModifierMouseMove(ModifierMouseArgs e) => Each(e, m => m.OnModifierMouseMove(e));
        public override void OnModifierMouseUp(ModifierMouseArgs e) => Each(e, m => m.OnModifierMouseUp(e));
        public override void OnModifierDoubleClick(ModifierMouseArgs e) => Each(e, m => m.OnModifierDoubleClick(e));
        public override void OnModifierMouseWheel(ModifierMouseArgs e) => Each(e, m => m.OnModifierMouseWheel(e));

        internal override void Attach(SciChartSurface surface)
        {
            base.Attach(surface);
            foreach (var child in ChildModifiers)
                child.Attach(surface);
        }

        private void Each(ModifierMouseArgs e, Action<ChartModifierBase> call)
        {
            foreach (var child in ChildModifiers)
            {
                if (!e.Handled || child.ReceiveHandledEvents)
                    call(child);
            }
        }
    }

    /// <summary>Dragging with the chosen button pans every axis.</summary>
    public class ZoomPanModifier : ChartModifierBase
    {
        private Point? _last;

        public ExecuteOn ExecuteOn { get; set; }
        /// <summary>
        /// This value is only stored. Panning here moves every axis freely, while SciChart's
        /// ZoomPanModifier limits X panning by ClipModeX.
        /// </summary>
        public ClipMode ClipModeX { get; set; }

        public override void OnModifierMouseDown(ModifierMouseArgs e)
        {
            if (ModifierSurface == null || !Executes(ExecuteOn, e.MouseButtons))
                return;
            _last = PlotPoint(e);
            e.Handled = true;
        }

        public override void OnModifierMouseMove(ModifierMouseArgs e)
        {
            if (_last == null)
                return;
            var from = _last.Value;
            var to = PlotPoint(e);
            foreach (var axis in ParentSurface.XAxes)
                Shift(axis, from.X, to.X);
            foreach (var axis in ParentSurface.YAxes)
                Shift(axis, from.Y, to.Y);
            _last = to;
            e.Handled = true;
        }

        public override void OnModifierMouseUp(ModifierMouseArgs e)
        {
            if (_last == null || !Executes(ExecuteOn, e.MouseButtons))
                return;
            _last = null;
            e.Handled = true;
        }

        private static void Shift(IAxis axis, double from, double to)
        {
            var c = axis.GetCurrentCoordinateCalculator();
            if (c == null)
                return;
            double d = c.GetDataValue(from) - c.GetDataValue(to);
            SetRange(axis, c.VisibleMin + d, c.VisibleMax + d);
        }
    }

    /// <summary>Press, drag and release with the chosen button zooms every axis to the dragged rectangle.</summary>
    public class RubberBandXyZoomModifier : ChartModifierBase
    {
        private const double MinPixels = 4;
        private Point? _from;

        public ExecuteOn ExecuteOn { get; set; }
        /// <summary>
        /// IsAnimated and the rubber-band brushes are only stored. No band is drawn while dragging
        /// and the zoom takes effect at once, whereas SciChart draws the band and can animate the
        /// zoom.
        /// </summary>
        public bool IsAnimated { get; set; }
        public Brush RubberBandStroke { get; set; }
        public Brush RubberBandFill { get; set; }
        public DoubleCollection RubberBandStrokeDashArray { get; set; }

        public override void OnModifierMouseDown(ModifierMouseArgs e)
        {
            if (ModifierSurface == null || !Executes(ExecuteOn, e.MouseButtons))
                return;
            _from = PlotPoint(e);
            e.Handled = true;
        }

        public override void OnModifierMouseMove(ModifierMouseArgs e)
        {
            if (_from != null)
                e.Handled = true;
        }

        public override void OnModifierMouseUp(ModifierMouseArgs e)
        {
            if (_from == null || !Executes(ExecuteOn, e.MouseButtons))
                return;
            var from = _from.Value;
            var to = PlotPoint(e);
            _from = null;
            e.Handled = true;
            if (Math.Abs(to.X - from.X) < MinPixels || Math.Abs(to.Y - from.Y) < MinPixels)
                return;
            foreach (var axis in ParentSurface.XAxes)
                Zoom(axis, from.X, to.X);
            foreach (var axis in ParentSurface.YAxes)
                Zoom(axis, from.Y, to.Y);
        }

        private static void Zoom(IAxis axis, double a, double b)
        {
            var c = axis.GetCurrentCoordinateCalculator();
            if (c != null)
                SetRange(axis, c.GetDataValue(a), c.GetDataValue(b));
        }
    }

    /// <summary>The wheel zooms every axis around the point under the cursor.</summary>
    public class MouseWheelZoomModifier : ChartModifierBase
    {
        public override void OnModifierMouseWheel(ModifierMouseArgs e)
        {
            if (ModifierSurface == null)
                return;
            var p = PlotPoint(e);
            double f = Math.Pow(0.9, e.Delta / 120.0);
            foreach (var axis in ParentSurface.XAxes)
                Scale(axis, p.X, f);
            foreach (var axis in ParentSurface.YAxes)
                Scale(axis, p.Y, f);
            e.Handled = true;
        }

        private static void Scale(IAxis axis, double pixel, double f)
        {
            var c = axis.GetCurrentCoordinateCalculator();
            if (c == null)
                return;
            double anchor = c.GetDataValue(pixel);
            SetRange(axis, anchor + (c.VisibleMin - anchor) * f, anchor + (c.VisibleMax - anchor) * f);
        }
    }
}
