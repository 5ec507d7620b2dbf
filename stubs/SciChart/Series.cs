// Stands in for SciChart WPF (data series, renderable series, point markers, palettes, annotations); keeps state and draws nothing.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Media;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Numerics.CoordinateCalculators;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.PaletteProviders;
using SciChart.Charting.Visuals.PointMarkers;
using SciChart.Core.Framework;
using SciChart.Data.Model;
using SciChart.Data.Numerics;
using SciChart.Drawing.Common;

namespace SciChart.Charting.Model.DataSeries
{
    public enum RangeMode { None }

    public interface IPointMetadata { }

    public struct DataDistributionArgs
    {
        public bool IsDataSortedAscending { get; set; }
        public bool IsDataEvenlySpaced { get; set; }
        public bool DoesDataContainNaN { get; set; }
        public bool DoesDataContainBoundaryValues { get; set; }
    }

    public interface IDataSeries : INotifyPropertyChanged
    {
        string SeriesName { get; set; }
        /// <summary>Extent of the X values, NaN left out; null when there is none.</summary>
        IRange XRange { get; }
        IRange YRange { get; }
    }

    public abstract class DataSeriesBase : IDataSeries
    {
        private string _seriesName;

        public event PropertyChangedEventHandler PropertyChanged;

        public string SeriesName
        {
            get => _seriesName;
            set
            {
                _seriesName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SeriesName)));
            }
        }

        public abstract IRange XRange { get; }
        public abstract IRange YRange { get; }

        /// <summary>Nothing is drawn, so there is no redraw to hold back.</summary>
        public IUpdateSuspender SuspendUpdates() => new UpdateSuspender(null);

        protected static IRange RangeOf<T>(IEnumerable<T> values)
        {
            double min = double.PositiveInfinity, max = double.NegativeInfinity;
            foreach (var value in values)
            {
                double v = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (v < min) min = v;
                if (v > max) max = v;
            }
            return max >= min ? new DoubleRange(min, max) : null;
        }
    }

    public class XyDataSeries<TX, TY> : DataSeriesBase
    {
        private readonly List<TX> _x = new List<TX>();
        private readonly List<TY> _y = new List<TY>();

        public XyDataSeries() { }

        public XyDataSeries(TX[] xValues, TY[] yValues, bool acceptsUnsortedData, DataDistributionArgs? args)
        {
            _x.AddRange(xValues);
            _y.AddRange(yValues);
            AcceptsUnsortedData = acceptsUnsortedData;
        }

        public bool AcceptsUnsortedData { get; set; }
        public int Count => _x.Count;
        public override IRange XRange => RangeOf(_x);
        public override IRange YRange => RangeOf(_y);

        public void Append(TX x, TY y)
        {
            // No change event is raised and nothing redraws here, whereas SciChart's data series
            // raise DataSeriesChanged so that their surface redraws.
            _x.Add(x);
            _y.Add(y);
        }

        public void Append(IEnumerable<TX> x, IEnumerable<TY> y)
        {
            _x.AddRange(x);
            _y.AddRange(y);
        }

        public void Clear()
        {
            _x.Clear();
            _y.Clear();
        }

        /// <summary>Nothing is drawn, so there is nothing to redraw.</summary>
        public void InvalidateParentSurface(RangeMode rangeMode, bool hasDataChanged) { }
    }

    /// <summary>Y values at X(i) = XStart + i·XStep.</summary>
    public class UniformXyDataSeries<TY> : DataSeriesBase
    {
        private readonly List<TY> _y = new List<TY>();

        public UniformXyDataSeries(double xStart, double xStep, int capacity)
        {
            XStart = xStart;
            XStep = xStep;
        }

        public double XStart { get; set; }
        public double XStep { get; set; }

        public override IRange XRange => _y.Count == 0 ? null
            : RangeOf(new[] { XStart, XStart + (_y.Count - 1) * XStep });
        public override IRange YRange => RangeOf(_y);

        public void Append(IEnumerable<TY> yValues) => _y.AddRange(yValues);

        public void Clear() => _y.Clear();
    }

    public class NonUniformVectorFieldDataSeries : DataSeriesBase
    {
        private readonly double[] _x, _y, _dx, _dy;

        public NonUniformVectorFieldDataSeries(double[] x, double[] y, double[] dx, double[] dy)
        {
            _x = x;
            _y = y;
            _dx = dx;
            _dy = dy;
        }

        public override IRange XRange => RangeOf(_x);
        public override IRange YRange => RangeOf(_y);
    }
}

namespace SciChart.Charting.Visuals.PaletteProviders
{
    public interface IPaletteProvider
    {
        void OnBeginSeriesDraw(SciChart.Charting.Visuals.RenderableSeries.IRenderableSeries rSeries);
    }

    public interface IStrokePaletteProvider : IPaletteProvider
    {
        Color? OverrideStrokeColor(SciChart.Charting.Visuals.RenderableSeries.IRenderableSeries rSeries, int index, IPointMetadata metadata);
    }
}

namespace SciChart.Charting.Visuals.PointMarkers
{
    public interface IPointMarker
    {
        double Width { get; }
    }

    public abstract class BasePointMarker : Control, IPointMarker
    {
        public Color Stroke { get; set; }
        public Color Fill { get; set; }
        public double StrokeThickness { get; set; }
    }

    public class EllipsePointMarker : BasePointMarker { }
    public class SquarePointMarker : BasePointMarker { }
    public class TrianglePointMarker : BasePointMarker { }
    public class CrossPointMarker : BasePointMarker { }
}

namespace SciChart.Charting.Visuals.RenderableSeries
{
    public enum LineDrawMode { Gaps }

    public enum VectorLengthMode { Normalized }

    public enum VectorColorMode { MagnitudeMapped }

    public interface IRenderableSeries { }

    public interface IRenderPassData
    {
        ICoordinateCalculator<double> XCoordinateCalculator { get; }
        ICoordinateCalculator<double> YCoordinateCalculator { get; }
    }

    public class HeatmapColorPalette
    {
        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public ObservableCollection<GradientStop> GradientStops { get; } = new ObservableCollection<GradientStop>();
    }

    public class ScrollbarViewport : Control { }

    /// <summary>Series settings; IsVisible, Stroke and DataSeries notify, for the legend's bindings.</summary>
    public abstract class BaseRenderableSeries : IRenderableSeries, INotifyPropertyChanged
    {
        private bool _isVisible = true;
        private Color _stroke;
        private IDataSeries _dataSeries;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler IsVisibleChanged;

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible == value)
                    return;
                _isVisible = value;
                Notify();
                IsVisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public Color Stroke
        {
            get => _stroke;
            set { _stroke = value; Notify(); }
        }

        public IDataSeries DataSeries
        {
            get => _dataSeries;
            set { _dataSeries = value; Notify(); }
        }

        /// <summary>
        /// These settings and the ones below are plain properties, not dependency properties as in
        /// SciChart, so they cannot be bound or styled in XAML and they raise no change
        /// notification.
        /// </summary>
        public int StrokeThickness { get; set; }
        public IPointMarker PointMarker { get; set; }
        public object Tag { get; set; }
        public string XAxisId { get; set; } = AxisBase.DefaultAxisId;
        public string YAxisId { get; set; } = AxisBase.DefaultAxisId;
        public ResamplingMode ResamplingMode { get; set; }
        public bool AntiAliasing { get; set; }
        public LineDrawMode DrawNaNAs { get; set; }
        public IPaletteProvider PaletteProvider { get; set; }

        private void Notify([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public class FastLineRenderableSeries : BaseRenderableSeries
    {
        public double[] StrokeDashArray { get; set; }
    }

    public class XyScatterRenderableSeries : BaseRenderableSeries { }

    public class CustomRenderableSeries : BaseRenderableSeries
    {
        /// <summary>Never called: the stand-in draws nothing.</summary>
        protected virtual void Draw(IRenderContext2D renderContext, IRenderPassData renderPassData) { }
    }

    public class VectorFieldRenderableSeries : BaseRenderableSeries
    {
        public VectorLengthMode LengthMode { get; set; }
        public VectorColorMode ColorMode { get; set; }
        public double CullingCellSizePx { get; set; }
        public double MagnitudeScale { get; set; }
        public HeatmapColorPalette ColorMap { get; set; }
    }
}

namespace SciChart.Charting.Visuals.Annotations
{
    public enum LabelPlacement { Axis }

    public enum HorizontalAnchorPoint { Left, Center }

    public enum VerticalAnchorPoint { Center, Bottom }

    public enum AnnotationCanvas { AboveChart, BelowChart }

    public enum AnnotationCoordinateMode { Absolute, RelativeY }

    public abstract class AnnotationBase : ContentControl
    {
        /// <summary>
        /// These properties are only stored. Setting X1, Y1, IsHidden or the rest neither places
        /// nor hides anything, while SciChart annotations are positioned by these dependency
        /// properties and redraw when they change.
        /// </summary>
        public bool IsEditable { get; set; }
        public bool IsHidden { get; set; }
        public IComparable X1 { get; set; }
        public IComparable Y1 { get; set; }
        public IComparable X2 { get; set; }
        public IComparable Y2 { get; set; }
        public string YAxisId { get; set; } = AxisBase.DefaultAxisId;
        public AnnotationCanvas AnnotationCanvas { get; set; }
        public AnnotationCoordinateMode CoordinateMode { get; set; }
    }

    public abstract class LineAnnotationWithLabelsBase : AnnotationBase
    {
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
        public DoubleCollection StrokeDashArray { get; set; }
        public bool ShowLabel { get; set; }
        public LabelPlacement LabelPlacement { get; set; }
        public string LabelTextFormatting { get; set; }
    }

    public class VerticalLineAnnotation : LineAnnotationWithLabelsBase { }

    public class HorizontalLineAnnotation : LineAnnotationWithLabelsBase { }

    public class CustomAnnotation : AnnotationBase
    {
        public HorizontalAnchorPoint HorizontalAnchorPoint { get; set; }
        public VerticalAnchorPoint VerticalAnchorPoint { get; set; }
    }

    public class BoxAnnotation : AnnotationBase { }
}
