// Stands in for SciChart WPF (axes, coordinate calculators, tick and label providers); draws nothing.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SciChart.Charting.Numerics.CoordinateCalculators;
using SciChart.Charting.Numerics.TickProviders;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes.LabelProviders;
using SciChart.Charting.Visuals.Events;
using SciChart.Core.Framework;
using SciChart.Data.Model;

namespace SciChart.Charting.Numerics.CoordinateCalculators
{
    public interface ICoordinateCalculator<T>
    {
        double VisibleMin { get; }
        double VisibleMax { get; }
        /// <summary>The axis's length in pixels.</summary>
        double Size { get; }
        double GetCoordinate(T dataValue);
        T GetDataValue(double pixelCoordinate);
    }

    /// <summary>Maps the visible range linearly over the axis's size; vertical axes count from the top.</summary>
    internal sealed class LinearCoordinateCalculator : ICoordinateCalculator<double>
    {
        private readonly bool _flip;

        internal LinearCoordinateCalculator(double min, double max, double size, bool flip)
        {
            VisibleMin = min;
            VisibleMax = max;
            Size = size;
            _flip = flip;
        }

        public double VisibleMin { get; }
        public double VisibleMax { get; }
        public double Size { get; }

        public double GetCoordinate(double dataValue)
        {
            double f = (dataValue - VisibleMin) / (VisibleMax - VisibleMin);
            return (_flip ? 1 - f : f) * Size;
        }

        public double GetDataValue(double pixelCoordinate)
        {
            double f = pixelCoordinate / Size;
            return VisibleMin + (_flip ? 1 - f : f) * (VisibleMax - VisibleMin);
        }
    }
}

namespace SciChart.Charting.Numerics.TickProviders
{
    public interface ITickProvider
    {
        double[] GetMajorTicks(SciChart.Charting.Visuals.Axes.IAxisParams axis);
    }

    public class NumericTickProvider : ITickProvider
    {
        /// <summary>The stand-in draws no axis, so it places no ticks of its own.</summary>
        public virtual double[] GetMajorTicks(SciChart.Charting.Visuals.Axes.IAxisParams axis) => Array.Empty<double>();
    }
}

namespace SciChart.Charting.Visuals.Axes.LabelProviders
{
    public interface ILabelProvider
    {
        string FormatLabel(IComparable dataValue);
        string FormatCursorLabel(IComparable dataValue);
    }

    public class NumericLabelProvider : ILabelProvider
    {
        /// <summary>
        /// The axis's TextFormatting is ignored, so each label is the value's default
        /// current-culture text. SciChart's numeric label provider formats labels by the axis's
        /// TextFormatting.
        /// </summary>
        public virtual string FormatLabel(IComparable dataValue) =>
            Convert.ToDouble(dataValue, CultureInfo.InvariantCulture).ToString(CultureInfo.CurrentCulture);

        public virtual string FormatCursorLabel(IComparable dataValue) => FormatLabel(dataValue);
    }

    public class AxisTitle : Control { }
}

namespace SciChart.Charting.Visuals.Events
{
    public class VisibleRangeChangedEventArgs : EventArgs
    {
        public VisibleRangeChangedEventArgs(IRange oldRange, IRange newRange)
        {
            OldVisibleRange = oldRange;
            NewVisibleRange = newRange;
        }

        public IRange OldVisibleRange { get; }
        public IRange NewVisibleRange { get; }
    }

    public class SelectedRangeChangedEventArgs : EventArgs
    {
        public SelectedRangeChangedEventArgs(IRange selectedRange) => SelectedRange = selectedRange;

        public IRange SelectedRange { get; }
    }
}

namespace SciChart.Charting.Visuals.Axes
{
    public enum AxisAlignment { Default, Left, Right }

    /// <summary>
    /// Only Never exists here, and the stub never fits a range to the data. A VisibleRange must be
    /// set before GetCurrentCoordinateCalculator gives anything but null. SciChart can also range
    /// an axis to its data automatically.
    /// </summary>
    public enum AutoRange { Never }

    public interface IAxisParams
    {
        IRange VisibleRange { get; set; }
    }

    public interface IAxis : IAxisParams, IHitTestable
    {
        string Id { get; set; }
        double ActualWidth { get; }
        double ActualHeight { get; }
        ISciChartSurfaceBase ParentSurface { get; }
        ICoordinateCalculator<double> GetCurrentCoordinateCalculator();
    }

    public class GridLinesPanel : Control { }

    public abstract class AxisBase : Control, IAxis
    {
        /// <summary>The Id axes, series and annotations share unless given another.</summary>
        public const string DefaultAxisId = "DefaultAxisId";

        private DoubleRange _range;

        /// <summary>
        /// These settings are plain properties, not dependency properties as on SciChart axes, so
        /// XAML bindings and styles cannot target them. None of the drawing settings has any effect
        /// here.
        /// </summary>
        public string Id { get; set; } = DefaultAxisId;
        public AxisAlignment AxisAlignment { get; set; }
        public AutoRange AutoRange { get; set; }
        public string AxisTitle { get; set; }
        public string TextFormatting { get; set; }
        public ITickProvider TickProvider { get; set; }
        public ILabelProvider LabelProvider { get; set; }
        public Brush TickTextBrush { get; set; }
        public Style TitleStyle { get; set; }
        public Style MajorGridLineStyle { get; set; }
        public Style MajorTickLineStyle { get; set; }
        public Style MinorTickLineStyle { get; set; }
        public Style MinorGridLineStyle { get; set; }
        public bool DrawMajorGridLines { get; set; }
        public bool DrawMinorGridLines { get; set; }
        public bool DrawMajorBands { get; set; }

        public ISciChartSurfaceBase ParentSurface { get; internal set; }

        /// <summary>Set by the surface: horizontal (X) or vertical (Y).</summary>
        internal bool IsXAxis { get; set; }

        public event EventHandler<VisibleRangeChangedEventArgs> VisibleRangeChanged;

        /// <summary>Raises <see cref="VisibleRangeChanged"/> inside the setter when the range changes.</summary>
        public IRange VisibleRange
        {
            get => _range;
            set
            {
                var range = value as DoubleRange
                    ?? new DoubleRange(Convert.ToDouble(value.Min, CultureInfo.InvariantCulture), Convert.ToDouble(value.Max, CultureInfo.InvariantCulture));
                var old = _range;
                if (old != null && old.Min == range.Min && old.Max == range.Max)
                    return;
                _range = range;
                VisibleRangeChanged?.Invoke(this, new VisibleRangeChangedEventArgs(old, range));
            }
        }

        /// <summary>The visible range over the plot area's width (X) or height (Y); size 0 before layout.</summary>
        public ICoordinateCalculator<double> GetCurrentCoordinateCalculator()
        {
            if (_range == null)
                return null;
            var plot = (ParentSurface as SciChartSurface)?.ModifierSurface as FrameworkElement;
            double size = plot == null ? 0 : IsXAxis ? plot.ActualWidth : plot.ActualHeight;
            return new LinearCoordinateCalculator(_range.Min, _range.Max, size, !IsXAxis);
        }
    }

    public class NumericAxis : AxisBase { }
}
