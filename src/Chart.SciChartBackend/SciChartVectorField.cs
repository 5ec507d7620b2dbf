/*
 * Wraps a vector-field renderable series. SetVectors copies the supplied arrays into a new data
 * series and records the largest arrow magnitude. That magnitude sets the palette maximum and the
 * MagnitudeScale (_maxArrowPixels divided by it). An optional colorbar is built by the first
 * ShowColorbar call with a non-empty label, handed to the host through the setSide callback, and
 * given the same palette as the series; an empty label removes it. Theme and plot insets are
 * stored so they apply whether the bar already exists or is created later.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;

namespace Chart.SciChartBackend
{
    /// <summary>
    /// Vector-field series state: direction+magnitude arrow per supplied point, magnitude-driven
    /// colormap and optional inline colorbar.
    /// </summary>
    public sealed class SciChartVectorField
    {
        /// <summary>
        /// Width of the colour strip in the colorbar.
        /// </summary>
        private const double ColorbarWidth = 64;

        private readonly VectorFieldRenderableSeries _series;
        /// <summary>
        /// Host callback that places the colorbar beside the plot; it receives null when the bar is
        /// removed.
        /// </summary>
        private readonly Action<UIElement> _setSide;

        /// <summary>
        /// Any value CreatePalette does not match by name uses its default stop list.
        /// </summary>
        private ChartColormap _map;
        /// <summary>
        /// Zero until vectors with length arrive; while zero, the palette tops out at 1 and
        /// MagnitudeScale is 1.
        /// </summary>
        private double _maxMagnitude;
        private double _maxArrowPixels = 20;
        private string _barLabel;
        private Grid _bar;
        private TextBlock _barTitle;
        private HeatmapColorMap _barMap;
        private bool _visible = true;
        private ChartTheme _theme;
        /// <summary>
        /// SetPlotInsets changes top and bottom; left and right stay at 4.
        /// </summary>
        private Thickness _plotInsets = new Thickness(4);

        internal SciChartVectorField(VectorFieldRenderableSeries series, Action<UIElement> setSide)
        {
            _series = series;
            _setSide = setSide;
            // Configures the series once and gives it a palette before any data is set.
            _series.LengthMode = VectorLengthMode.Normalized;
            _series.ColorMode = VectorColorMode.MagnitudeMapped;
            _series.CullingCellSizePx = 0;
            _series.StrokeThickness = 1;
            _series.AntiAliasing = true;
            ApplyColormap();
        }

        public bool IsVisible
        {
            get { return _visible; }
            set
            {
                // Kept in its own field alongside the series flag.
                _visible = value;
                _series.IsVisible = value;
            }
        }

        public void SetVectors(double[] xs, double[] ys, double[] dxs, double[] dys, int count)
        {
            // If any array is null the call is ignored and the existing data stays.
            if (xs == null || ys == null || dxs == null || dys == null)
            {
                return;
            }
            if (count < 0)
            {
                count = 0;
            }
            // Count is clamped to the shortest array, e.g. count 10 with lengths 10, 8, 10, 9
            // gives 8.
            count = Math.Min(count, Math.Min(xs.Length, Math.Min(ys.Length, Math.Min(dxs.Length, dys.Length))));

            // The data is copied into new arrays, so later edits to the caller's arrays do not
            // reach the series.
            var x = new double[count];
            var y = new double[count];
            var dx = new double[count];
            var dy = new double[count];
            double maxMagnitude = 0;
            for (int i = 0; i < count; i++)
            {
                x[i] = xs[i];
                y[i] = ys[i];
                dx[i] = dxs[i];
                dy[i] = dys[i];
                // Euclidean length, e.g. dx 3 and dy 4 give magnitude 5.
                double magnitude = Math.Sqrt(dxs[i] * dxs[i] + dys[i] * dys[i]);
                if (magnitude > maxMagnitude)
                {
                    maxMagnitude = magnitude;
                }
            }

            // A fresh data series on each call; palette and scale are recomputed only after
            // _maxMagnitude is updated, so this order matters.
            _series.DataSeries = new NonUniformVectorFieldDataSeries(x, y, dx, dy);
            _maxMagnitude = maxMagnitude;
            ApplyColormap();
            ApplyArrowLength();
        }

        public void SetColormap(ChartColormap map)
        {
            _map = map;
            ApplyColormap();
        }

        public void SetMaxArrowLength(double pixels)
        {
            _maxArrowPixels = pixels;
            ApplyArrowLength();
        }

        public void ShowColorbar(string label)
        {
            _barLabel = label;
            ApplyColorbar();
        }

        private void ApplyArrowLength()
        {
            // Non-positive lengths are ignored and the previous scale stays; e.g. 20 pixels over a
            // maximum magnitude of 5 gives a scale of 4.
            if (_maxArrowPixels <= 0)
            {
                return;
            }
            _series.MagnitudeScale = _maxMagnitude > 0 ? _maxArrowPixels / _maxMagnitude : 1;
        }

        private void ApplyColormap()
        {
            // Palette range is [0, max magnitude], falling back to [0, 1] when every vector has
            // zero length.
            var palette = CreatePalette(_map, _maxMagnitude > 0 ? _maxMagnitude : 1);
            _series.ColorMap = palette;
            // The colorbar gets the same palette instance and range as the series.
            if (_barMap != null)
            {
                _barMap.ColorPalette = palette;
                _barMap.Minimum = palette.Minimum;
                _barMap.Maximum = palette.Maximum;
            }
        }

        private void ApplyColorbar()
        {
            // A null or empty label removes an existing bar through setSide(null) and drops all
            // references; without a bar nothing happens.
            if (string.IsNullOrEmpty(_barLabel))
            {
                if (_bar == null)
                {
                    return;
                }
                _setSide(null);
                _bar = null;
                _barTitle = null;
                _barMap = null;
                return;
            }

            // Built once; later calls only change the title text.
            if (_bar == null)
            {
                _barTitle = new TextBlock
                {
                    Margin = new Thickness(0, 4, 8, 4),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    // vertical title
                    LayoutTransform = new System.Windows.Media.RotateTransform(-90)
                };
                _barMap = new HeatmapColorMap
                {
                    Orientation = Orientation.Vertical,
                    Width = ColorbarWidth,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Margin = _plotInsets,
                    TextFormatting = "0.###",
                    BorderThickness = new Thickness(1),
                    EnableAxisDrag = false
                };
                _bar = new Grid();
                _bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                _bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // The title goes in column 1 and the map stays in column 0, putting the title to
                // the right of the strip.
                Grid.SetColumn(_barTitle, 1);
                _bar.Children.Add(_barTitle);
                _bar.Children.Add(_barMap);
                _setSide(_bar);
                // Palette and theme may have been set before the bar existed, so both are applied
                // to it here.
                ApplyColormap();
                ApplyBarTheme();
            }
            _barTitle.Text = _barLabel;
        }

        // the colorbar follows the chart theme's axis and figure colors
        private void ApplyBarTheme()
        {
            // Does nothing until both a bar and a theme exist; bar creation calls this again.
            if (_bar == null || _theme == null)
            {
                return;
            }
            // Brushes are frozen after creation.
            var foreground = new System.Windows.Media.SolidColorBrush(_theme.Axis);
            foreground.Freeze();
            var background = new System.Windows.Media.SolidColorBrush(_theme.Figure);
            background.Freeze();
            _barTitle.Foreground = foreground;
            _barMap.Foreground = foreground;
            _barMap.BorderBrush = foreground;
            _barMap.Background = background;
        }

        /// <summary>
        /// Negative insets are clamped to zero; the value is kept for a bar created later.
        /// </summary>
        internal void SetPlotInsets(double top, double bottom)
        {
            // left/right margins are fixed
            _plotInsets = new System.Windows.Thickness(4, Math.Max(0, top), 4, Math.Max(0, bottom));
            if (_barMap != null)
            {
                _barMap.Margin = _plotInsets;
            }
        }

        internal void ApplyTheme(ChartTheme theme)
        {
            _theme = theme;
            ApplyBarTheme();
        }

        /// <summary>
        /// Stops are spread evenly from 0 to 1, e.g. 5 stops sit at 0, 0.25, 0.5, 0.75 and 1, and
        /// the palette covers 0 to maximum.
        /// </summary>
        private static HeatmapColorPalette CreatePalette(ChartColormap map, double maximum)
        {
            string[] stops;
            switch (map)
            {
                case ChartColormap.Viridis:
                    stops = new[] { "#440154", "#3B528B", "#21918C", "#5EC962", "#FDE725" };
                    break;
                case ChartColormap.Plasma:
                    stops = new[] { "#0D0887", "#7E03A8", "#CC4778", "#F89540", "#F0F921" };
                    break;
                case ChartColormap.Inferno:
                    stops = new[] { "#000004", "#57106E", "#BC3754", "#F98E09", "#FCFFA4" };
                    break;
                default:
                    stops = new[] { "#30123B", "#4662D7", "#36AAF9", "#1AE4B6", "#72FE5E", "#C8EF34", "#FABA39", "#F66B19", "#7A0403" };
                    break;
            }

            var palette = new HeatmapColorPalette { Minimum = 0, Maximum = maximum };
            for (int i = 0; i < stops.Length; i++)
            {
                // Each hex string is parsed by the WPF ColorConverter.
                Color color = (Color)ColorConverter.ConvertFromString(stops[i]);
                palette.GradientStops.Add(new GradientStop(color, (double)i / (stops.Length - 1)));
            }
            return palette;
        }
    }
}
