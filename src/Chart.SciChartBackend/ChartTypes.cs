/*
 * Plain value types passed to and from the SciChart backend: axis views, pointer and click event
 * arguments, render and view settings, engine state, theme colors, and line, level and marker
 * styles. Most carry get-only properties filled once by their constructor; ChartTheme,
 * ChartRenderOptions and ChartViewOptions are mutable settings, and the two settings classes offer
 * Clone so a copy can be edited apart from the original. Parse and the Clamp helpers keep settings
 * text and entered numbers inside defined ranges, while IsUsable and IsGpu derive flags from
 * stored values.
 */
using System;
using System.Windows;

namespace Chart.SciChartBackend
{
    /// <summary>
    /// Visible axis ranges together with the plot area's size in pixels.
    /// </summary>
    public sealed class ChartAxisView
    {
        /// <summary>
        /// Values are stored unchecked, so an empty or inverted view can be built; IsUsable is
        /// where it gets rejected.
        /// </summary>
        public ChartAxisView(double xMin, double xMax, double yMin, double yMax, double pixelWidth, double pixelHeight)
        {
            XMin = xMin;
            XMax = xMax;
            YMin = yMin;
            YMax = yMax;
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
        }

        public double XMin { get; }

        public double XMax { get; }

        public double YMin { get; }

        public double YMax { get; }

        public double PixelWidth { get; }

        public double PixelHeight { get; }

        /// <summary>
        /// Both pixel sizes must be positive and both ranges strictly increasing. For example, XMin
        /// = XMax = 5 gives false, and any NaN gives false because every comparison with NaN is
        /// false.
        /// </summary>
        public bool IsUsable
        {
            get
            {
                return PixelWidth > 0 && PixelHeight > 0 && XMax > XMin && YMax > YMin;
            }
        }
    }

    public sealed class ChartPointerEventArgs : EventArgs
    {
        public ChartPointerEventArgs(double x, double y)
        {
            X = x;
            Y = y;
        }
        public double X { get; }

        public double Y { get; }
    }

    public sealed class ChartClickEventArgs : EventArgs
    {
        public ChartClickEventArgs(double x, double y, bool control)
        {
            X = x;
            Y = y;
            Control = control;
        }

        public double X { get; }

        public double Y { get; }

        public bool Control { get; }

        /// <summary>
        /// The one settable member of the event arguments, so a handler can record that it consumed
        /// the click.
        /// </summary>
        public bool Handled { get; set; }
    }

    /// <summary>Draw settings.</summary>
    public sealed class ChartRenderOptions
    {
        public ChartRenderer Renderer { get; set; }

        /// <summary>
        /// This default holds for new instances and also for Parse when the anti-aliasing text is
        /// not recognised; Renderer starts at the enum's zero value.
        /// </summary>
        public ChartAntiAliasing AntiAliasing { get; set; } = ChartAntiAliasing.Msaa4x;

        public bool IsGpu
        {
            // Only these three renderer values count as GPU; every other value, including one
            // outside the named members, reads as not GPU.
            get { return Renderer == ChartRenderer.GpuAuto || Renderer == ChartRenderer.GpuDirectX11 || Renderer == ChartRenderer.GpuDirectX9; }
        }

        public ChartRenderOptions Clone()
        {
            // Both members are enums, so the copy shares nothing with the original.
            return new ChartRenderOptions { Renderer = Renderer, AntiAliasing = AntiAliasing };
        }

        /// <summary>
        /// Parses settings text; anything unknown falls back to the default rather than failing.
        /// </summary>
        public static ChartRenderOptions Parse(string renderer, string antiAliasing)
        {
            var options = new ChartRenderOptions();

            ChartRenderer parsedRenderer;
            // Enum.TryParse also accepts numeric text such as "42" that names no member, so
            // IsDefined is needed to reject it; null, empty or unknown text fails and leaves the
            // default in place.
            if (Enum.TryParse(renderer, out parsedRenderer) && Enum.IsDefined(typeof(ChartRenderer), parsedRenderer))
                options.Renderer = parsedRenderer;

            ChartAntiAliasing parsedAntiAliasing;
            if (Enum.TryParse(antiAliasing, out parsedAntiAliasing) && Enum.IsDefined(typeof(ChartAntiAliasing), parsedAntiAliasing))
                options.AntiAliasing = parsedAntiAliasing;

            return options;
        }
    }

    /// <summary>Plot engine status.</summary>
    public sealed class ChartEngineState
    {
        /// <summary>
        /// Internal, so code outside this assembly can read an engine state but not build one.
        /// </summary>
        internal ChartEngineState(bool isGpuRunning, string directX, ChartAntiAliasing antiAliasing)
        {
            IsGpuRunning = isGpuRunning;
            DirectX = directX;
            AntiAliasing = antiAliasing;
        }

        public bool IsGpuRunning { get; }

        public string DirectX { get; }

        public ChartAntiAliasing AntiAliasing { get; }
    }

    /// <summary>
    /// Every color defaults to the Color struct's default, all channels zero, which is fully
    /// transparent until set.
    /// </summary>
    public sealed class ChartTheme
    {
        public System.Windows.Media.Color Figure { get; set; }

        public System.Windows.Media.Color DataArea { get; set; }

        public System.Windows.Media.Color Axis { get; set; }

        public System.Windows.Media.Color Grid { get; set; }
        public System.Windows.Media.Color Line { get; set; }

        public System.Windows.Media.Color Accent { get; set; }
        public System.Windows.Media.Color Guide { get; set; }
        public System.Windows.Media.Color MinorGrid { get; set; }
        public System.Windows.Media.Color Highlight { get; set; }
        public System.Windows.Media.Color Marker { get; set; }
    }

    /// <summary>Stroke of a single line.</summary>
    public sealed class ChartLineStyle
    {
        public ChartLineStyle(System.Windows.Media.Color color, double width, bool dashed)
        {
            Color = color;
            Width = width;
            Dashed = dashed;
        }

        public System.Windows.Media.Color Color { get; }
        public double Width { get; }
        public bool Dashed { get; }
    }
    /// <summary>A constant level drawn across the plot, in axis units.</summary>
    public sealed class ChartLevel
    {
        public ChartLevel(double value, ChartLineStyle style)
        {
            Value = value;
            Style = style;
        }

        public double Value { get; }
        public ChartLineStyle Style { get; }
    }

    /// <summary>Appearance of one family of plot markers.</summary>
    public sealed class ChartMarkerStyle
    {
        public ChartMarkerStyle(System.Windows.Media.Color color, double size, ChartMarkerShape shape)
        {
            Color = color;
            Size = size;
            Shape = shape;
        }
        public System.Windows.Media.Color Color { get; }
        public double Size { get; }
        public ChartMarkerShape Shape { get; }
    }
    /// <summary>One marker: where it sits and how it is drawn.</summary>
    public struct ChartPointMarker
    {
        /// <summary>
        /// A struct, so each marker is copied by value when stored or passed.
        /// </summary>
        public ChartPointMarker(double x, double y, System.Windows.Media.Color color, ChartMarkerShape shape, bool emphasized)
        {
            X = x;
            Y = y;
            Color = color;
            Shape = shape;
            Emphasized = emphasized;
        }

        public double X { get; }

        public double Y { get; }

        public System.Windows.Media.Color Color { get; }

        public ChartMarkerShape Shape { get; }

        public bool Emphasized { get; }
    }

    /// <summary>
    /// One vector inside a group: its tail, its direction, and the anchor of the index number beside it.
    /// </summary>
    public struct ChartVectorMarker
    {
        /// <summary>
        /// Group ties vectors that belong together; the stored values are kept as given, with no
        /// normalisation of the direction.
        /// </summary>
        public ChartVectorMarker(int group, double x, double y, double dirX, double dirY, double labelX, double labelY, int number)
        {
            Group = group;
            X = x;
            Y = y;
            DirX = dirX;
            DirY = dirY;
            LabelX = labelX;
            LabelY = labelY;
            Number = number;
        }

        public int Group { get; }

        public double X { get; }

        public double Y { get; }

        public double DirX { get; }

        public double DirY { get; }
        public double LabelX { get; }
        public double LabelY { get; }
        public int Number { get; }
    }

    /// <summary>
    /// View settings. The line width is clamped to 0.5..5 px and the decimal counts to 0..9.
    /// </summary>
    public sealed class ChartViewOptions
    {
        public const double DefaultLineWidth = 1.0;
        public const double MinLineWidth = 0.5;
        public const double MaxLineWidth = 5.0;
        public const int MinDecimals = 0;
        public const int MaxDecimals = 9;
        public const int DefaultDecimals = 5;
        /// <summary>
        /// The setters store any value; the limits above take effect only through ClampLineWidth
        /// and ClampDecimals.
        /// </summary>
        public double LineWidth { get; set; } = DefaultLineWidth;

        /// <summary>
        /// Unlike the other two counts this one has no initializer, so it starts at 0, equal to
        /// MinDecimals.
        /// </summary>
        public int CursorDecimals { get; set; }

        public int HoverDecimals { get; set; } = DefaultDecimals;

        public int WaveGridDecimals { get; set; } = DefaultDecimals;
        /// <summary>
        /// Copies all four settings, so edits to the copy leave this instance unchanged.
        /// </summary>
        public ChartViewOptions Clone()
        {
            return new ChartViewOptions
            {
                LineWidth = LineWidth,
                CursorDecimals = CursorDecimals,
                HoverDecimals = HoverDecimals,
                WaveGridDecimals = WaveGridDecimals,
            };
        }

        /// <summary>
        /// Limits a count to MinDecimals..MaxDecimals, for example 12 becomes 9 and -3 becomes 0.
        /// </summary>
        public static int ClampDecimals(int value)
        {
            return Math.Max(MinDecimals, Math.Min(MaxDecimals, value));
        }
        /// <summary>
        /// Limits a width to 0.5..5 px, for example 0.2 becomes 0.5 and 7 becomes 5; a NaN width
        /// comes back as NaN, since Math.Min and Math.Max return NaN when given it.
        /// </summary>
        public static double ClampLineWidth(double value)
        {
            return Math.Max(MinLineWidth, Math.Min(MaxLineWidth, value));
        }
    }
}
