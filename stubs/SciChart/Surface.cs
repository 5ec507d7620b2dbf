// Stands in for SciChart WPF (surface, scrollbar, colour map, viewport manager); keeps state, raises events and draws nothing.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.ViewportManagers;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Events;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Core.Framework;
using SciChart.Core.Utility.Mouse;
using SciChart.Data.Model;
using SciChart.Drawing.Common;

namespace SciChart.Charting
{
    /// <summary>
    /// Imitates part of SciChart's WPF charting API with plain WPF controls. The surface places
    /// axes in a grid as they are added to its axis collections. It sends mouse input to one chart
    /// modifier. Each render pass lets the viewport manager reset every axis range and then raises
    /// Rendered. Repeated invalidations are merged through a pending flag and are ignored while
    /// updates are suspended or after disposal; releasing a suspender invalidates again.
    /// </summary>
    public enum ClipMode { None }

    /// <summary>Keeps the engine settings on the surface; there is no GPU engine behind them.</summary>
    public static class VisualXcceleratorEngine
    {
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
            "IsEnabled", typeof(bool), typeof(VisualXcceleratorEngine));
        public static readonly DependencyProperty FallbackTypeProperty = DependencyProperty.RegisterAttached(
            "FallbackType", typeof(Type), typeof(VisualXcceleratorEngine));
        public static readonly DependencyProperty DowngradeWithoutExceptionProperty = DependencyProperty.RegisterAttached(
            "DowngradeWithoutException", typeof(bool), typeof(VisualXcceleratorEngine));

        public static void SetIsEnabled(SciChart.Charting.Visuals.SciChartSurface element, bool value) => element.SetValue(IsEnabledProperty, value);
        public static void SetFallbackType(SciChart.Charting.Visuals.SciChartSurface element, Type value) => element.SetValue(FallbackTypeProperty, value);
        public static void SetDowngradeWithoutException(SciChart.Charting.Visuals.SciChartSurface element, bool value) => element.SetValue(DowngradeWithoutExceptionProperty, value);
    }
}

namespace SciChart.Charting.Services
{
    public struct RenderPassInfo { }
}

namespace SciChart.Charting.ViewportManagers
{
    /// <summary>Leaves every axis on its visible range.</summary>
    public class DefaultViewportManager
    {
        protected virtual IRange OnCalculateNewXRange(IAxis xAxis) => xAxis.VisibleRange;

        protected virtual IRange OnCalculateNewYRange(IAxis yAxis, SciChart.Charting.Services.RenderPassInfo renderPassInfo) => yAxis.VisibleRange;

        internal IRange CalculateNewXRange(IAxis xAxis) => OnCalculateNewXRange(xAxis);

        internal IRange CalculateNewYRange(IAxis yAxis) => OnCalculateNewYRange(yAxis, default);
    }
}

namespace SciChart.Charting.Visuals
{
    public interface ISciChartSurfaceBase
    {
        void InvalidateElement();
    }

    public interface ISciChartSurface : ISciChartSurfaceBase
    {
        IAxis XAxis { get; }
        IAxis YAxis { get; }
        ObservableCollection<IAxis> XAxes { get; }
        ObservableCollection<IAxis> YAxes { get; }
    }

    public interface IChartModifierSurface : IHitTestable { }

    /// <summary>The plot area: origin of the calculators' pixels.</summary>
    internal sealed class ChartModifierSurface : Canvas, IChartModifierSurface { }

    /// <summary>
    /// Lays out the plot area with the Y axes beside it and the X axes below, passes mouse input to
    /// its modifier, and runs a render pass (viewport manager, then <see cref="Rendered"/>) after
    /// each invalidation or size change.
    /// </summary>
    public class SciChartSurface : Control, ISciChartSurface, IDisposable
    {
        private const double AxisSize = 40;

        private readonly Grid _root = new Grid { Background = Brushes.Transparent };
        private readonly StackPanel _left = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly StackPanel _right = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly StackPanel _bottom = new StackPanel();
        private readonly ChartModifierSurface _plot = new ChartModifierSurface();
        private ChartModifierBase _modifier;
        private int _suspended;
        private bool _renderPending;
        private bool _disposed;

        public SciChartSurface()
        {
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _root.ColumnDefinitions.Add(new ColumnDefinition());
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _root.RowDefinitions.Add(new RowDefinition());
            _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(_plot, 1);
            Grid.SetColumn(_right, 2);
            Grid.SetColumn(_bottom, 1);
            Grid.SetRow(_bottom, 1);
            _root.Children.Add(_left);
            _root.Children.Add(_plot);
            _root.Children.Add(_right);
            _root.Children.Add(_bottom);
            AddVisualChild(_root);
            XAxes.CollectionChanged += (s, e) => PlaceAxes(e, true);
            YAxes.CollectionChanged += (s, e) => PlaceAxes(e, false);
        }

        public ObservableCollection<IAxis> XAxes { get; } = new ObservableCollection<IAxis>();
        public ObservableCollection<IAxis> YAxes { get; } = new ObservableCollection<IAxis>();
        public ObservableCollection<IRenderableSeries> RenderableSeries { get; } = new ObservableCollection<IRenderableSeries>();
        public ObservableCollection<AnnotationBase> Annotations { get; } = new ObservableCollection<AnnotationBase>();

        /// <summary>The primary X axis: element 0 of <see cref="XAxes"/>.</summary>
        public IAxis XAxis
        {
            get => XAxes.Count > 0 ? XAxes[0] : null;
            set { if (XAxes.Count > 0) XAxes[0] = value; else XAxes.Add(value); }
        }

        /// <summary>The primary Y axis: element 0 of <see cref="YAxes"/>.</summary>
        public IAxis YAxis
        {
            get => YAxes.Count > 0 ? YAxes[0] : null;
            set { if (YAxes.Count > 0) YAxes[0] = value; else YAxes.Add(value); }
        }

        public DefaultViewportManager ViewportManager { get; set; }
        public RenderSurfaceBase RenderSurface { get; set; }
        public Style GridLinesPanelStyle { get; set; }
        public IChartModifierSurface ModifierSurface => _plot;

        public ChartModifierBase ChartModifier
        {
            get => _modifier;
            set
            {
                _modifier = value;
                value?.Attach(this);
            }
        }

        public event EventHandler<EventArgs> Rendered;

        /// <summary>Schedules a render pass on the dispatcher.</summary>
        public void InvalidateElement()
        {
            if (_renderPending || _suspended > 0 || _disposed)
                return;
            _renderPending = true;
            Dispatcher.BeginInvoke(new Action(RenderPass), DispatcherPriority.Render);
        }

        public IUpdateSuspender SuspendUpdates()
        {
            _suspended++;
            return new UpdateSuspender(() =>
            {
                _suspended--;
                InvalidateElement();
            });
        }

        /// <summary>Sets every axis to the extents of the visible series' data on it.</summary>
        public void ZoomExtents()
        {
            foreach (var axis in XAxes)
                ZoomToData(axis, true);
            foreach (var axis in YAxes)
                ZoomToData(axis, false);
        }

        public void Dispose() => _disposed = true;

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _root;

        protected override Size MeasureOverride(Size constraint)
        {
            _root.Measure(constraint);
            return _root.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            _root.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            InvalidateElement();
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            CaptureMouse();
            var button = ButtonOf(e.ChangedButton);
            Route(e, button, 0, (m, a) => m.OnModifierMouseDown(a));
            if (e.ClickCount == 2)
                Route(e, button, 0, (m, a) => m.OnModifierDoubleClick(a));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Route(e, MouseButtons.None, 0, (m, a) => m.OnModifierMouseMove(a));
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            Route(e, ButtonOf(e.ChangedButton), 0, (m, a) => m.OnModifierMouseUp(a));
            if (e.LeftButton == MouseButtonState.Released && e.MiddleButton == MouseButtonState.Released
                && e.RightButton == MouseButtonState.Released)
                ReleaseMouseCapture();
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            Route(e, MouseButtons.None, e.Delta, (m, a) => m.OnModifierMouseWheel(a));
        }

        private void Route(MouseEventArgs e, MouseButtons button, int delta, Action<ChartModifierBase, ModifierMouseArgs> call)
        {
            if (_modifier == null)
                return;
            var args = new ModifierMouseArgs(e.GetPosition(this), button, delta);
            call(_modifier, args);
            if (args.Handled)
                e.Handled = true;
        }

        private static MouseButtons ButtonOf(MouseButton button) =>
            button == MouseButton.Left ? MouseButtons.Left
            : button == MouseButton.Middle ? MouseButtons.Middle
            : button == MouseButton.Right ? MouseButtons.Right
            : MouseButtons.None;

        private void RenderPass()
        {
            _renderPending = false;
            if (_disposed)
                return;
            var manager = ViewportManager;
            if (manager != null)
            {
                foreach (var axis in XAxes)
                {
                    var range = manager.CalculateNewXRange(axis);
                    if (range != null)
                        axis.VisibleRange = range;
                }
                foreach (var axis in YAxes)
                {
                    var range = manager.CalculateNewYRange(axis);
                    if (range != null)
                        axis.VisibleRange = range;
                }
            }
            Rendered?.Invoke(this, EventArgs.Empty);
        }

        private void ZoomToData(IAxis axis, bool x)
        {
            double min = double.PositiveInfinity, max = double.NegativeInfinity;
            foreach (var item in RenderableSeries)
            {
                var series = item as BaseRenderableSeries;
                if (series == null || !series.IsVisible || series.DataSeries == null
                    || (x ? series.XAxisId : series.YAxisId) != axis.Id)
                    continue;
                if ((x ? series.DataSeries.XRange : series.DataSeries.YRange) is DoubleRange range)
                {
                    min = Math.Min(min, range.Min);
                    max = Math.Max(max, range.Max);
                }
            }
            if (max > min)
                axis.VisibleRange = new DoubleRange(min, max);
        }

        private void PlaceAxes(NotifyCollectionChangedEventArgs e, bool x)
        {
            foreach (AxisBase axis in e.OldItems ?? (IList)Array.Empty<object>())
            {
                (axis.Parent as Panel)?.Children.Remove(axis);
                axis.ParentSurface = null;
            }
            foreach (AxisBase axis in e.NewItems ?? (IList)Array.Empty<object>())
            {
                axis.ParentSurface = this;
                axis.IsXAxis = x;
                if (x)
                    axis.Height = AxisSize;
                else
                    axis.Width = AxisSize;
                (x ? _bottom : axis.AxisAlignment == AxisAlignment.Left ? _left : _right).Children.Add(axis);
            }
        }
    }

    /// <summary>Keeps its settings and reports its axis's range changes as selected-range changes.</summary>
    public class SciChartScrollbar : Control
    {
        private IAxis _axis;

        public IAxis Axis
        {
            get => _axis;
            set
            {
                if (_axis is AxisBase old)
                    old.VisibleRangeChanged -= OnVisibleRangeChanged;
                _axis = value;
                if (value is AxisBase axis)
                    axis.VisibleRangeChanged += OnVisibleRangeChanged;
            }
        }

        public double ZoomLimit { get; set; }
        public bool IsAnimated { get; set; }
        public Style ViewportStyle { get; set; }

        public event EventHandler<SelectedRangeChangedEventArgs> SelectedRangeChanged;

        private void OnVisibleRangeChanged(object sender, VisibleRangeChangedEventArgs e) =>
            SelectedRangeChanged?.Invoke(this, new SelectedRangeChangedEventArgs(e.NewVisibleRange));
    }

    /// <summary>
    /// This control only stores its settings; SciChart's HeatmapColorMap draws a gradient legend
    /// from its palette, which this stub never does.
    /// </summary>
    public class HeatmapColorMap : Control
    {
        public HeatmapColorPalette ColorPalette { get; set; }
        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public Orientation Orientation { get; set; }
        public string TextFormatting { get; set; }
        public bool EnableAxisDrag { get; set; }
    }
}
