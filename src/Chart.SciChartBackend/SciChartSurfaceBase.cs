/*
 * Wraps a SciChart surface and its two numeric axes in a 2x2 WPF grid. The surface fills the
 * star-sized cell, and optional side and bottom (legend) elements take the auto-sized column and
 * row. Derived classes add series, supply leading modifiers, call ApplyModifiers to install the
 * mouse pipeline, and react through the virtual hooks. Axis range changes and surface resizes
 * funnel into OnViewChanged. Each Rendered event measures the plot area against the grid and
 * reports it through OnPlotAreaChanged. Dispose unsubscribes the handlers and disposes the
 * surface, and the disposed flag turns AxisView, ZoomFit, Redraw and the hooks into no-ops.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using SciChart.Charting;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Axes.LabelProviders;
using SciChart.Charting.Visuals.Events;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Model;
using SciChart.Drawing.Common;
using SciChart.Drawing.HighQualityRasterizer;
using SciChart.Drawing.HighSpeedRasterizer;

namespace Chart.SciChartBackend
{
    /// <summary>
    /// Base for SciChart-backed chart surfaces: the root grid hosts the
    /// surface plus an optional side element and bottom element (legend).
    /// Derived types add their series and contribute leading modifiers
    /// through <c>CreateLeadingModifiers</c>.
    /// </summary>
    public abstract class SciChartSurfaceBase
    {
        /// <summary>
        /// Root grid: the surface sits in cell (0,0), the side element in column 1 and the bottom
        /// element in row 1.
        /// </summary>
        private readonly Grid _host;
        private readonly SciChartSurface _surface;
        private readonly NumericAxis _xAxis;
        private readonly NumericAxis _yAxis;

        /// <summary>
        /// Kept so that setting a new side or bottom element first removes the previous one from
        /// the grid.
        /// </summary>
        private UIElement _side;
        private UIElement _bottom;
        /// <summary>
        /// Non-null exactly while the legend is shown; ShowLegend uses this as its on/off state.
        /// </summary>
        private WrapPanel _legend;
        private bool _disposed;
        /// <summary>
        /// Null means the x axis uses numeric ticks and labels; XIsClock reads it.
        /// </summary>
        private ClockAxis _clock;
        /// <summary>
        /// Set while a legend rebuild is queued on the dispatcher, so further collection changes do
        /// not queue more.
        /// </summary>
        private bool _legendPending;

        // DPI-stable plot-area reporting (see OnPlotAreaChanged).
        private double _plotTop = double.NaN;
        /// <summary>
        /// Starting at NaN makes the first comparison in OnRendered fail (NaN &lt; 0.5 is false),
        /// so the first measured plot area is always reported.
        /// </summary>
        private double _plotBottom = double.NaN;

        protected SciChartSurfaceBase()
        {
            // Both axes use AutoRange.Never and start at -10..10, so the view changes only through
            // SetLimits, ZoomFit or the modifiers.
            _xAxis = NewAxis();
            _yAxis = NewAxis();
            _yAxis.AxisAlignment = AxisAlignment.Left;

            _surface = new SciChartSurface
            {
                XAxis = _xAxis,
                YAxis = _yAxis,
                Padding = new Thickness(4),
                BorderThickness = new Thickness(0),
            };

            // Lossless CPU fallback for when the 2D GPU path fails; the
            // dedicated high-speed/high-quality modes select the renderers
            // explicitly in ApplyRenderer.
            VisualXcceleratorEngine.SetFallbackType(
                _surface, typeof(HighQualityRenderSurface));
            // Lets the engine downgrade to the fallback renderer set above instead of raising an
            // exception.
            VisualXcceleratorEngine.SetDowngradeWithoutException(_surface, true);

            _host = new Grid();
            // Column 0 takes all remaining width, and column 1 is sized to the side element (zero
            // when there is none).
            _host.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _host.ColumnDefinitions.Add(
                new ColumnDefinition { Width = GridLength.Auto });
            // Row 0 takes the remaining height, and row 1 is sized to the bottom element.
            _host.RowDefinitions.Add(
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _host.RowDefinitions.Add(
                new RowDefinition { Height = GridLength.Auto });
            // The surface keeps the default row and column 0.
            _host.Children.Add(_surface);

            // Every subscription made here is removed again in Dispose.
            _xAxis.VisibleRangeChanged += OnVisibleRangeChanged;
            _yAxis.VisibleRangeChanged += OnVisibleRangeChanged;
            _surface.SizeChanged += OnSizeChanged;
            _surface.MouseLeave += OnMouseLeave;
            // Rendered is handled in OnRendered, which re-posts itself to the UI thread when
            // raised off it.
            _surface.Rendered += OnRendered;
        }

        /// <summary>WPF host element (grid + side/bottom panes).</summary>
        public FrameworkElement Element => _host;

        public event EventHandler<ChartPointerEventArgs> PointerMoved;
        public event EventHandler PointerLeft;
        public event EventHandler FitRequested;

        public bool FitOnDoubleClick { get; set; }

        public ChartAxisView AxisView
        {
            get
            {
                // Both a disposed surface and one whose coordinate calculators are not yet
                // available (for example before the first layout) yield an all-zero view.
                if (_disposed)
                    return new ChartAxisView(0, 0, 0, 0, 0, 0);
                var xc = _xAxis.GetCurrentCoordinateCalculator();
                var yc = _yAxis.GetCurrentCoordinateCalculator();
                if (xc == null || yc == null)
                    return new ChartAxisView(0, 0, 0, 0, 0, 0);
                // The last two arguments are the axis sizes as reported by the coordinate
                // calculators.
                return new ChartAxisView(
                    xc.VisibleMin, xc.VisibleMax,
                    yc.VisibleMin, yc.VisibleMax,
                    xc.Size, yc.Size);
            }
        }

        public void SetAxisTitles(string x, string y)
        {
            // Null titles become empty strings, which clears the title.
            _xAxis.AxisTitle = x ?? string.Empty;
            _yAxis.AxisTitle = y ?? string.Empty;
        }

        public void SetAxisFormats(string x, string y)
        {
            // Unlike the titles, a null format leaves the current format unchanged.
            if (x != null) _xAxis.TextFormatting = x;
            if (y != null) _yAxis.TextFormatting = y;
        }

        /// <summary>Switches the x axis to clock labels relative to
        /// <paramref name="origin"/>; <c>null</c> restores the numeric axis.</summary>
        public void SetClockOrigin(DateTime? origin, int cursorDecimals)
        {
            if (origin == null)
            {
                // Restores fresh numeric tick and label providers.
                _clock = null;
                _xAxis.TickProvider =
                    new SciChart.Charting.Numerics.TickProviders.NumericTickProvider();
                _xAxis.LabelProvider = new NumericLabelProvider();
            }
            else
            {
                // One ClockAxis instance is shared by the tick provider and the label provider, so
                // both use the same origin and decimals.
                _clock = new ClockAxis(origin.Value, cursorDecimals);
                _xAxis.TickProvider = new ClockTickProvider(_clock, _xAxis);
                _xAxis.LabelProvider = new ClockLabelProvider(_clock);
            }
            // Forces a re-render so the new labels appear.
            _surface.InvalidateElement();
        }

        internal bool XIsClock => _clock != null;

        public void SetLimits(double xMin, double xMax, double yMin, double yMax)
        {
            // Negated so that NaN bounds fail too. If either pair is empty, inverted or NaN,
            // neither axis changes; for example (0, 10, 5, 5) is ignored completely.
            if (!(xMax > xMin && yMax > yMin))
                return;
            _xAxis.VisibleRange = new DoubleRange(xMin, xMax);
            _yAxis.VisibleRange = new DoubleRange(yMin, yMax);
        }

        public void ZoomFit()
        {
            if (_disposed)
                return;
            // Since the axes never auto-range, this is how the view is fitted to the data.
            _surface.ZoomExtents();
        }

        public void Redraw()
        {
            if (_disposed)
                return;
            // The hook runs before the invalidate, so derived work is picked up by the same
            // render.
            OnRedrawing();
            _surface.InvalidateElement();
        }

        public void ShowLegend(bool show)
        {
            // Nothing happens when the legend is already in the requested state.
            if (show == (_legend != null))
                return;
            if (show)
            {
                _legend = new WrapPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(4, 2, 4, 2),
                };
                // Subscribed first, then an immediate rebuild covers the series that already
                // exist.
                _surface.RenderableSeries.CollectionChanged += OnSeriesCollectionChanged;
                RebuildLegend();
                SetBottomElement(_legend);
                // If no theme has been applied yet, the legend keeps default colours until
                // ApplyTheme runs.
                if (CurrentTheme != null)
                    ApplyLegendTheme(CurrentTheme);
            }
            else
            {
                // A rebuild that is still queued becomes a no-op because RebuildLegend returns
                // when _legend is null.
                _surface.RenderableSeries.CollectionChanged -= OnSeriesCollectionChanged;
                _legend = null;
                SetBottomElement(null);
            }
        }

        public void ApplyTheme(ChartTheme theme)
        {
            // A null theme is ignored, and CurrentTheme keeps its previous value.
            if (theme == null)
                return;
            CurrentTheme = theme;
            // The figure colour goes on both the grid and the surface, so the side and bottom
            // cells match the surface background.
            _host.Background = Frozen(theme.Figure);
            _surface.Background = Frozen(theme.Figure);
            // The data-area colour reaches the panel behind the plot through a sealed style.
            _surface.GridLinesPanelStyle = StyleOf(
                typeof(SciChart.Charting.Visuals.Axes.GridLinesPanel),
                Control.BackgroundProperty, Frozen(theme.DataArea));
            ApplyAxisTheme(_xAxis, theme);
            ApplyAxisTheme(_yAxis, theme);
            ApplyLegendTheme(theme);
            // Derived theming runs after the base theming and before the single invalidate.
            OnThemeApplied(theme);
            _surface.InvalidateElement();
        }

        public void Dispose()
        {
            // Repeated calls do nothing.
            if (_disposed)
                return;
            _disposed = true;
            // Runs before the handlers are removed and the surface is disposed, so derived code
            // can still use Surface and the axes.
            OnDisposing();
            _xAxis.VisibleRangeChanged -= OnVisibleRangeChanged;
            _yAxis.VisibleRangeChanged -= OnVisibleRangeChanged;
            _surface.SizeChanged -= OnSizeChanged;
            _surface.MouseLeave -= OnMouseLeave;
            _surface.Rendered -= OnRendered;
            _surface.Dispose();
        }

        // ---- In-assembly contract -----------------------------------

        protected internal SciChartSurface Surface => _surface;
        protected internal NumericAxis XAxis => _xAxis;
        protected internal NumericAxis YAxis => _yAxis;

        /// <summary>
        /// Replaces any previous side element; null only removes it. The element goes in column 1
        /// and keeps the default row 0, beside the plot.
        /// </summary>
        protected void SetSideElement(UIElement element)
        {
            if (_side != null)
                _host.Children.Remove(_side);
            _side = element;
            if (element == null)
                return;
            Grid.SetColumn(element, 1);
            _host.Children.Add(element);
        }

        /// <summary>
        /// The element goes in row 1 and keeps the default column 0, so it sits under the plot only
        /// and not under the side element.
        /// </summary>
        protected void SetBottomElement(UIElement element)
        {
            if (_bottom != null)
                _host.Children.Remove(_bottom);
            _bottom = element;
            if (element == null)
                return;
            Grid.SetRow(element, 1);
            _host.Children.Add(element);
        }

        /// <summary>
        /// Set only by ApplyTheme; null until a non-null theme has been applied.
        /// </summary>
        protected ChartTheme CurrentTheme { get; private set; }

        protected virtual void OnRedrawing() { }
        protected virtual void OnThemeApplied(ChartTheme theme) { }
        protected virtual void OnPlotAreaChanged(double top, double bottom) { }
        protected virtual void OnViewChanged() { }
        protected virtual void OnDisposing() { }

        /// <summary>
        /// Styles an axis from the theme. Minor grid lines are drawn only when the minor-grid
        /// colour has a non-zero alpha; when it is fully transparent, drawing is switched off and
        /// the old minor style is left in place.
        /// </summary>
        protected static void ApplyAxisTheme(AxisBase axis, ChartTheme theme)
        {
            axis.TickTextBrush = Frozen(theme.Axis);
            axis.TitleStyle = StyleOf(
                typeof(SciChart.Charting.Visuals.Axes.LabelProviders.AxisTitle),
                Control.ForegroundProperty, Frozen(theme.Axis));
            axis.MajorGridLineStyle = LineStyle(theme.Grid);
            axis.MajorTickLineStyle = LineStyle(theme.Axis);
            axis.MinorTickLineStyle = LineStyle(theme.Axis);
            bool minor = theme.MinorGrid.A != 0;
            axis.DrawMinorGridLines = minor;
            if (minor)
                axis.MinorGridLineStyle = LineStyle(theme.MinorGrid);
        }

        protected static NumericAxis NewAxis()
        {
            return new NumericAxis
            {
                AutoRange = AutoRange.Never,
                DrawMajorBands = false,
                DrawMinorGridLines = false,
                TextFormatting = "0.###",
                VisibleRange = new DoubleRange(-10, 10),
            };
        }

        protected static Style LineStyle(Color color)
        {
            return StyleOf(typeof(Line), Shape.StrokeProperty, Frozen(color));
        }

        /// <summary>
        /// A sealed style cannot be modified afterwards.
        /// </summary>
        protected static Style StyleOf(Type target, DependencyProperty property, object value)
        {
            var style = new Style(target)
            {
                Setters = { new Setter(property, value) },
            };
            style.Seal();
            return style;
        }

        /// <summary>
        /// Frozen brushes are immutable and can be shared and used from other threads.
        /// </summary>
        protected static SolidColorBrush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>Selects the renderer: software high-speed or
        /// high-quality, otherwise the GPU engine.</summary>
        internal void ApplyRenderer(ChartRenderOptions options)
        {
            // Both CPU modes turn the GPU engine off and install a new render surface. The default
            // case only re-enables the engine and leaves RenderSurface as it is.
            switch (options.Renderer)
            {
                case ChartRenderer.CpuHighSpeed:
                    VisualXcceleratorEngine.SetIsEnabled(_surface, false);
                    _surface.RenderSurface = new HighSpeedRenderSurface();
                    break;
                case ChartRenderer.CpuHighQuality:
                    VisualXcceleratorEngine.SetIsEnabled(_surface, false);
                    _surface.RenderSurface = new HighQualityRenderSurface();
                    break;
                default:
                    VisualXcceleratorEngine.SetIsEnabled(_surface, true);
                    break;
            }
            _surface.InvalidateElement();
        }

        /// <summary>Turns the GPU engine off for this surface.</summary>
        internal void DetachGpu()
        {
            VisualXcceleratorEngine.SetIsEnabled(_surface, false);
        }

        /// <summary>Pointer position relative to the modifier surface.</summary>
        internal bool TryPlotPoint(MouseEventArgs e, out Point point)
        {
            // The out value is the default point whenever false is returned.
            point = default(Point);
            // Positions are measured against the modifier surface, so (0,0) is the top-left of the
            // plot area rather than of the whole grid.
            var modifierSurface = _surface.ModifierSurface as IInputElement;
            if (modifierSurface == null)
                return false;
            point = e.GetPosition(modifierSurface);
            return true;
        }

        /// <summary>Plot-pixel to data coordinates through the current
        /// axis coordinate calculators.</summary>
        internal bool TryPixelToData(Point pixel, out Point data)
        {
            data = default(Point);
            var xc = _xAxis.GetCurrentCoordinateCalculator();
            var yc = _yAxis.GetCurrentCoordinateCalculator();
            if (xc == null || yc == null)
                return false;
            data = new Point(xc.GetDataValue(pixel.X), yc.GetDataValue(pixel.Y));
            // A NaN on either axis counts as a failed conversion.
            return !double.IsNaN(data.X) && !double.IsNaN(data.Y);
        }

        internal void RaisePointerMoved(double x, double y)
        {
            var handler = PointerMoved;
            if (handler != null)
                handler(this, new ChartPointerEventArgs(x, y));
        }

        /// <summary>
        /// Returns false, meaning not handled; derived surfaces override this to consume clicks.
        /// </summary>
        internal virtual bool OnPointerClicked(double x, double y, bool control)
        {
            return false;
        }

        internal void OnFitClicked()
        {
            // A FitRequested subscriber replaces the default behaviour; ZoomFit runs only when
            // nobody subscribes.
            var handler = FitRequested;
            if (handler != null)
                handler(this, EventArgs.Empty);
            else
                ZoomFit();
        }

        /// <summary>
        /// False unless a derived surface overrides it.
        /// </summary>
        internal virtual bool IsPressCaptured => false;

        /// <summary>Modifiers placed ahead of the common modifier group.</summary>
        protected virtual System.Collections.Generic.IEnumerable<ChartModifierBase>
            CreateLeadingModifiers()
        {
            yield break;
        }

        protected void ApplyModifiers()
        {
            // Each call builds a new group and replaces the chart's current modifier.
            var group = new ModifierGroup();
            foreach (var modifier in CreateLeadingModifiers())
            {
                // Leading modifiers come first in the group; null entries are skipped.
                if (modifier != null)
                    group.ChildModifiers.Add(modifier);
            }
            // Ctrl+left drag and middle drag rubber-band zoom; plain left
            // drag pans.
            group.ChildModifiers.Add(new CtrlRubberBandZoomModifier
            {
                ExecuteOn = ExecuteOn.MouseLeftButton,
                IsAnimated = false,
                RubberBandStroke = Frozen(Color.FromRgb(128, 128, 128)),
                RubberBandFill = Frozen(Color.FromArgb(38, 128, 128, 128)),
                RubberBandStrokeDashArray = new DoubleCollection { 4, 3 },
            });
            // The middle button zooms with no Ctrl check, because this is the plain SciChart
            // modifier.
            group.ChildModifiers.Add(new RubberBandXyZoomModifier
            {
                ExecuteOn = ExecuteOn.MouseMiddleButton,
                IsAnimated = false,
                RubberBandStroke = Frozen(Color.FromRgb(128, 128, 128)),
                RubberBandFill = Frozen(Color.FromArgb(38, 128, 128, 128)),
                RubberBandStrokeDashArray = new DoubleCollection { 4, 3 },
            });
            // Plain left drag pans; with ClipModeX None, x panning is not held to the data range.
            group.ChildModifiers.Add(new NoCtrlZoomPanModifier
            {
                ExecuteOn = ExecuteOn.MouseLeftButton,
                ClipModeX = ClipMode.None,
            });
            group.ChildModifiers.Add(new MouseWheelZoomModifier());
            // The pointer modifier is last in the group and receives this surface.
            group.ChildModifiers.Add(new SciChartPointerModifier(this));
            _surface.ChartModifier = group;
        }

        private void OnSeriesCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Coalesced: bursts of add/remove rebuild the legend once.
            if (_legendPending)
                return;
            // The first change queues one rebuild at Loaded priority. For example, adding five
            // series in a row triggers only one rebuild, after the adds.
            _legendPending = true;
            _surface.Dispatcher.BeginInvoke(new Action(() =>
            {
                _legendPending = false;
                RebuildLegend();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void RebuildLegend()
        {
            // Returns when the legend is hidden, including queued rebuilds that run after
            // ShowLegend(false).
            if (_legend == null)
                return;
            // The legend is rebuilt from scratch; each row binds to its series instead of copying
            // values.
            _legend.Children.Clear();
            foreach (var renderable in _surface.RenderableSeries)
            {
                var series = renderable as BaseRenderableSeries;
                // Series that are not BaseRenderableSeries, or whose Tag is the NoLegendTag object
                // (compared by reference), get no row.
                if (series == null || series.Tag == NoLegendTag)
                    continue;

                var check = new CheckBox
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 3, 0),
                    Focusable = false,
                };
                // Two-way, so ticking the box toggles the series' visibility and outside changes
                // show in the box.
                check.SetBinding(ToggleButton.IsCheckedProperty,
                    new System.Windows.Data.Binding("IsVisible")
                    {
                        Source = series,
                        Mode = System.Windows.Data.BindingMode.TwoWay,
                    });

                // Not frozen, because its Color is bound to the series' Stroke and has to follow
                // it.
                var swatchBrush = new System.Windows.Media.SolidColorBrush();
                System.Windows.Data.BindingOperations.SetBinding(
                    swatchBrush, System.Windows.Media.SolidColorBrush.ColorProperty,
                    new System.Windows.Data.Binding("Stroke") { Source = series });
                var swatch = new System.Windows.Shapes.Rectangle
                {
                    Width = 10,
                    Height = 2,
                    VerticalAlignment = VerticalAlignment.Center,
                    Fill = swatchBrush,
                };

                var label = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(3, 0, 0, 0),
                };
                // The path goes through DataSeries, so the label follows both renames and a
                // swapped data series.
                label.SetBinding(TextBlock.TextProperty,
                    new System.Windows.Data.Binding("DataSeries.SeriesName")
                    {
                        Source = series,
                    });

                var item = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(2, 1, 12, 1),
                };
                item.Children.Add(check);
                item.Children.Add(swatch);
                item.Children.Add(label);
                _legend.Children.Add(item);
            }
        }

        private void ApplyLegendTheme(ChartTheme theme)
        {
            if (_legend == null)
                return;
            // Legend text inherits this foreground through TextElement.
            TextElement.SetForeground(_legend, Frozen(theme.Axis));
        }

        private void OnVisibleRangeChanged(object sender, EventArgs e)
        {
            NotifyView();
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            NotifyView();
        }

        private void OnRendered(object sender, EventArgs e)
        {
            if (_disposed)
                return;
            // Rendered may arrive off the UI thread; the handler then re-queues itself at
            // Background priority and measures on the UI thread.
            if (!_host.Dispatcher.CheckAccess())
            {
                _host.Dispatcher.BeginInvoke(
                    new Action(() => OnRendered(sender, e)),
                    System.Windows.Threading.DispatcherPriority.Background);
                return;
            }
            var modifierSurface = _surface.ModifierSurface as FrameworkElement;
            // Skips the measurement until both elements have a height and the plot actually sits
            // inside this grid.
            if (modifierSurface == null || modifierSurface.ActualHeight <= 0
                || _host.ActualHeight <= 0 || !modifierSurface.IsDescendantOf(_host))
                return;
            // Plot extents relative to the root grid; only changes of half
            // a pixel or more are reported.
            var origin = modifierSurface.TransformToAncestor(
                _host).Transform(new Point(0, 0));
            // Top is the gap from the grid top to the plot, and bottom the gap from the plot to
            // the grid bottom. For example, with a 400 px grid, origin.Y 10 and a 350 px plot, top
            // is 10 and bottom is 40.
            double top = origin.Y;
            double bottom = _host.ActualHeight
                - (origin.Y + modifierSurface.ActualHeight);
            // Sub-half-pixel jitter is not reported. Going from top 10 to 10.3 with the same
            // bottom is skipped; 10 to 10.6 is reported.
            if (Math.Abs(top - _plotTop) < 0.5 && Math.Abs(bottom - _plotBottom) < 0.5)
                return;
            _plotTop = top;
            _plotBottom = bottom;
            OnPlotAreaChanged(top, bottom);
        }

        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            var handler = PointerLeft;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private void NotifyView()
        {
            // View changes after Dispose do not reach derived code.
            if (_disposed)
                return;
            OnViewChanged();
        }

        /// <summary>Marker tag: legend rows are skipped for traces carrying it.</summary>
        internal static readonly object NoLegendTag = new object();
    }

}
