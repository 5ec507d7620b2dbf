/*
 * Builds an XY chart on top of the shared surface base, with an isometric viewport manager and a
 * hidden second Y axis on the right. The Add methods create vector layers, vector fields, paths,
 * markers and a hover overlay, attach their series or annotations to the surface, and keep them in
 * lists. The overridden hooks pass redraw, theme, plot-area and view changes on to those lists.
 * TryGetView turns the current axis calculators into visible bounds and a pixels-per-unit scale,
 * and PixelsPerUnit is built on it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using SciChart.Charting;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Numerics.CoordinateCalculators;
using SciChart.Charting.ViewportManagers;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Model;

namespace Chart.SciChartBackend
{
    /// <summary>
    /// XY chart surface: optional right Y axis, isometric viewport (ZoomOut),
    /// vector layers and fields, paths and cursor hover.
    /// </summary>
    public sealed class SciChartXyChart : SciChartSurfaceBase
    {
        /// <summary>
        /// YCalculator compares against this id, so any path given it is placed on the right axis.
        /// </summary>
        internal const string RightAxisId = "RightAxis";

        private readonly NumericAxis _rightAxis;
        private SciChartAxisScaleModifier _axisModifier;
        private readonly SciChartIsometricViewport _viewport;
        /// <summary>
        /// These lists let the theme, view and redraw hooks reach every child created through the
        /// Add methods.
        /// </summary>
        private readonly List<SciChartVectorLayer> _layers = new List<SciChartVectorLayer>();
        private readonly List<SciChartVectorField> _fields = new List<SciChartVectorField>();
        /// <summary>
        /// AddHover passes the hover this same list instance, so paths added after the hover exists
        /// are still in the list it holds.
        /// </summary>
        private readonly List<SciChartXyPath> _paths = new List<SciChartXyPath>();
        private SciChartXyHover _hover;
        private VerticalLineAnnotation _originX;
        private HorizontalLineAnnotation _originY;
        /// <summary>
        /// Stays null until AddOriginGuides runs, and OnThemeApplied uses that to tell whether
        /// guides exist.
        /// </summary>
        private ChartLineStyle _guideStyle;

        /// <summary>
        /// Raised on a click; handlers may claim the event (<see cref="ChartClickEventArgs.Handled"/>).
        /// </summary>
        public event EventHandler<ChartClickEventArgs> Clicked;

        internal SciChartXyChart()
        {
            _viewport = new SciChartIsometricViewport();
            Surface.ViewportManager = _viewport;

            // The right axis starts hidden and without grid, and only SetRightAxisLimits makes it
            // visible.
            _rightAxis = NewAxis();
            _rightAxis.Id = RightAxisId;
            _rightAxis.AxisAlignment = AxisAlignment.Right;
            _rightAxis.Visibility = Visibility.Hidden;
            HideGrid(_rightAxis);
            Surface.YAxes.Add(_rightAxis);

            ApplyModifiers();
        }

        /// <summary>Keeps horizontal units lined with vertical ones (isometric zoom-out).</summary>
        public void SetSquareZoomOut(bool on)
        {
            // The viewport manager reads this flag, and the invalidate that follows redraws the
            // surface so the new setting shows.
            _viewport.Isometric = on;
            Surface.InvalidateElement();
        }

        /// <inheritdoc cref="SetSquareZoomOut"/>
        public void SetSquareUnits(bool on) => SetSquareZoomOut(on);

        /// <summary>Adds X=0 and Y=0 guide lines (data space).</summary>
        public void AddOriginGuides(ChartLineStyle style)
        {
            // A second call returns here, so the style it passes is ignored and only one pair of
            // guides ever exists.
            if (_originX != null) return;
            _guideStyle = style;
            _originX = new VerticalLineAnnotation
            {
                X1 = 0.0,
                VerticalAlignment = VerticalAlignment.Stretch,
                AnnotationCanvas = AnnotationCanvas.BelowChart,
                IsEditable = false,
                IsHitTestVisible = false
            };
            _originY = new HorizontalLineAnnotation
            {
                Y1 = 0.0,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                AnnotationCanvas = AnnotationCanvas.BelowChart,
                IsEditable = false,
                IsHitTestVisible = false
            };
            Surface.Annotations.Add(_originX);
            Surface.Annotations.Add(_originY);
            // Runs after both annotations exist, because ApplyGuideStyle does nothing while
            // _originX is null.
            ApplyGuideStyle();
        }

        /// <summary>Adds a vector layer to the chart.</summary>
        public SciChartVectorLayer AddVectorLayer()
        {
            var layer = new SciChartVectorLayer(this, Surface);
            // A new layer takes the current theme now, and later theme changes reach it through
            // _layers.
            if (CurrentTheme != null) layer.ApplyTheme(CurrentTheme);
            _layers.Add(layer);
            return layer;
        }

        /// <summary>Adds a vector-field series to the chart.</summary>
        public SciChartVectorField AddVectorField()
        {
            var series = new VectorFieldRenderableSeries();
            Surface.RenderableSeries.Add(series);
            // The field gets SetSideElement as a callback in place of a reference to the chart.
            var field = new SciChartVectorField(series, SetSideElement);
            if (CurrentTheme != null) field.ApplyTheme(CurrentTheme);
            _fields.Add(field);
            return field;
        }

        /// <summary>Adds a polyline series to the chart.</summary>
        public SciChartXyPath AddPath(ChartLineStyle style)
        {
            var series = new FastLineRenderableSeries();
            Surface.RenderableSeries.Add(series);
            // Each new path is tied to the main Y axis's id when it is created.
            var path = new SciChartXyPath(series, style, YAxis.Id);
            _paths.Add(path);
            return path;
        }

        /// <summary>Adds a point marker annotation.</summary>
        public SciChartPointMarker AddMarker(ChartMarkerStyle style)
        {
            var annotation = new CustomAnnotation();
            Surface.Annotations.Add(annotation);
            return new SciChartPointMarker(annotation, style);
        }

        /// <summary>Creates the hover overlay over the chart's paths.</summary>
        public SciChartXyHover AddHover()
        {
            // The hover is created once, and every later call returns that same instance.
            if (_hover == null) _hover = new SciChartXyHover(this, _paths);
            return _hover;
        }

        /// <summary>Sets the right Y axis visible range and shows it.</summary>
        public void SetRightAxisLimits(double min, double max)
        {
            // The negated test rejects both max <= min and NaN bounds. For example, min 5 and max
            // 5 leave the axis range and visibility unchanged.
            if (!(max > min)) return;
            _rightAxis.VisibleRange = new DoubleRange(min, max);
            _rightAxis.Visibility = Visibility.Visible;
        }

        /// <summary>Hides the right Y axis when no path references it.</summary>
        public void ClearUnusedRightAxis()
        {
            // Returns early if any path uses the right axis, so the axis is hidden only when no
            // path does. Null entries are skipped.
            for (int i = 0; i < _paths.Count; i++)
            {
                if (_paths[i] != null && _paths[i].IsUsingRightAxis) return;
            }
            _rightAxis.Visibility = Visibility.Hidden;
        }

        internal ICoordinateCalculator<double> YCalculator(string axisId)
        {
            // Any id other than RightAxisId, including null, falls back to the main Y axis.
            var axis = axisId == RightAxisId ? _rightAxis : YAxis;
            return axis.GetCurrentCoordinateCalculator();
        }

        protected override IEnumerable<ChartModifierBase> CreateLeadingModifiers()
        {
            // Because this is an iterator, the field is set only when the sequence is enumerated.
            _axisModifier = new SciChartAxisScaleModifier();
            yield return _axisModifier;
        }

        /// <summary>
        /// Reports false until the modifier exists, and afterwards reports whether it is panning an
        /// axis.
        /// </summary>
        internal override bool IsPressCaptured => _axisModifier != null && _axisModifier.IsAxisPanning;

        protected override void OnRedrawing()
        {
            // Each layer is flushed before every redraw.
            for (int i = 0; i < _layers.Count; i++) _layers[i].Flush();
        }

        protected override void OnDisposing()
        {
            if (_hover != null) _hover.Detach();
        }

        protected override void OnThemeApplied(ChartTheme theme)
        {
            // Grid drawing is turned off again after the axis theme is applied, so the right axis
            // stays gridless whatever the theme sets.
            ApplyAxisTheme(_rightAxis, theme);
            HideGrid(_rightAxis);
            if (_guideStyle != null)
            {
                // Takes the colour from the theme's guide colour and keeps the width and dash
                // setting chosen in AddOriginGuides.
                _guideStyle = new ChartLineStyle(theme.Guide, _guideStyle.Width, _guideStyle.Dashed);
                ApplyGuideStyle();
            }
            for (int i = 0; i < _layers.Count; i++) _layers[i].ApplyTheme(theme);
            for (int i = 0; i < _fields.Count; i++) _fields[i].ApplyTheme(theme);
        }

        protected override void OnPlotAreaChanged(double top, double bottom)
        {
            for (int i = 0; i < _fields.Count; i++) _fields[i].SetPlotInsets(top, bottom);
        }

        protected override void OnViewChanged()
        {
            for (int i = 0; i < _layers.Count; i++) _layers[i].OnViewChanged();
        }

        internal override bool OnPointerClicked(double x, double y, bool control)
        {
            var handler = Clicked;
            // With no subscriber the click counts as not handled.
            if (handler == null) return false;
            var args = new ChartClickEventArgs(x, y, control);
            handler(this, args);
            // Returns the Handled flag that the handlers set.
            return args.Handled;
        }

        /// <summary>Current pixels per data unit (the larger of the two axes' scales).</summary>
        internal double PixelsPerUnit()
        {
            double a, b, c, d, s;
            // Returns 0 when the view cannot be measured.
            return TryGetView(out a, out b, out c, out d, out s) ? s : 0.0;
        }

        /// <summary>Visible data bounds and the larger pixels-per-unit scale of the two axes.</summary>
        internal bool TryGetView(out double xMin, out double xMax, out double yMin, out double yMax, out double pixelsPerUnit)
        {
            // Every out value is zeroed first, so each early return leaves defined values.
            xMin = xMax = yMin = yMax = pixelsPerUnit = 0.0;
            ICoordinateCalculator<double> xc = XAxis.GetCurrentCoordinateCalculator();
            ICoordinateCalculator<double> yc = YAxis.GetCurrentCoordinateCalculator();
            if (xc == null || yc == null) return false;
            xMin = xc.VisibleMin;
            xMax = xc.VisibleMax;
            yMin = yc.VisibleMin;
            yMax = yc.VisibleMax;
            double xSpan = xMax - xMin;
            double ySpan = yMax - yMin;
            // The negated comparisons also reject NaN spans and sizes.
            if (!(xSpan > 0.0) || !(ySpan > 0.0) || !(xc.Size > 0.0) || !(yc.Size > 0.0)) return false;
            // Example: an X span of 10 over 500 px gives 50, and a Y span of 20 over 400 px gives
            // 20, so the result is 50.
            pixelsPerUnit = Math.Max(xc.Size / xSpan, yc.Size / ySpan);
            return true;
        }

        private void ApplyGuideStyle()
        {
            if (_originX == null || _guideStyle == null) return;
            var brush = Frozen(_guideStyle.Color);
            DoubleCollection dash = null;
            // In WPF a 4,4 dash array means dashes and gaps of four stroke thicknesses each, and a
            // null array draws a solid line.
            if (_guideStyle.Dashed)
            {
                dash = new DoubleCollection();
                dash.Add(4.0);
                dash.Add(4.0);
            }
            _originX.Stroke = brush;
            _originX.StrokeThickness = _guideStyle.Width;
            // Both guide lines share one brush and one dash collection.
            _originX.StrokeDashArray = dash;
            _originY.Stroke = brush;
            _originY.StrokeThickness = _guideStyle.Width;
            _originY.StrokeDashArray = dash;
        }

        /// <summary>
        /// Turns off major and minor grid lines and major bands, and leaves the axis's other
        /// settings as they are.
        /// </summary>
        private static void HideGrid(AxisBase axis)
        {
            axis.DrawMajorGridLines = false;
            axis.DrawMinorGridLines = false;
            axis.DrawMajorBands = false;
        }
    }
}
