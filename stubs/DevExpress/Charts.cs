// Stands in for DevExpress WPF (DevExpress.Xpf.Charts): a renderer stand-in that keeps the diagram, axes, ranges and points it is given and draws nothing.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace DevExpress.Xpf.Charts
{
    public enum ScaleType { Qualitative, Numerical, DateTime, Auto, TimeSpan }

    public enum DateTimeGridAlignment { Millisecond, Second, Minute, Hour, Day, Week, Month, Quarter, Year }

    [ContentProperty("Diagram")]
    public class ChartControl : Control
    {
        /// <summary>
        /// Typed as XYDiagram2D in this stub, so no other kind of diagram can be set; DevExpress
        /// types ChartControl.Diagram as the Diagram base class.
        /// </summary>
        public XYDiagram2D Diagram { get; set; }
    }

    [ContentProperty("Series")]
    public class XYDiagram2D : DependencyObject
    {
        public AxisX2D AxisX { get; set; }

        public AxisY2D AxisY { get; set; }

        public Collection<Series> Series { get; } = new Collection<Series>();
    }

    public abstract class Axis2D : DependencyObject
    {
        public Range WholeRange { get; set; }

        public AxisLabel Label { get; set; } = new AxisLabel();

        public ContinuousDateTimeScaleOptions DateTimeScaleOptions { get; set; }

        public ContinuousNumericScaleOptions NumericScaleOptions { get; set; }

        public List<CustomAxisLabel> CustomLabels { get; } = new List<CustomAxisLabel>();
    }

    public class AxisX2D : Axis2D { }

    public class AxisY2D : Axis2D
    {
        public Collection<ConstantLine> ConstantLinesInFront { get; } = new Collection<ConstantLine>();
    }

    public class AxisLabel
    {
        public string TextPattern { get; set; }
    }

    public class Range
    {
        public object MinValue { get; set; }

        public object MaxValue { get; set; }

        public double SideMarginsValue { get; set; }
    }

    public class ContinuousDateTimeScaleOptions
    {
        public bool AutoGrid { get; set; } = true;

        public DateTimeGridAlignment GridAlignment { get; set; }

        public double GridSpacing { get; set; } = 1;
    }

    public class ContinuousNumericScaleOptions
    {
        public bool AutoGrid { get; set; } = true;

        public double GridSpacing { get; set; } = 1;
    }

    public class CustomAxisLabel
    {
        public object Value { get; set; }

        public object Content { get; set; }

        public bool GridLineVisible { get; set; } = true;
    }

    public class ConstantLine : DependencyObject
    {
        public object Value { get; set; }

        public bool Visible { get; set; } = true;
    }

    public abstract class Series : DependencyObject
    {
        public string DisplayName { get; set; }

        public ScaleType ArgumentScaleType { get; set; } = ScaleType.Auto;

        public SeriesPointCollection Points { get; } = new SeriesPointCollection();
    }

    public class AreaSeries2D : Series { }

    public class LineSeries2D : Series { }

    public class PointSeries2D : Series { }

    public class RangeAreaSeries2D : Series
    {
        public double Transparency { get; set; }

        /// <summary>The upper bound of the point's band.</summary>
        public static void SetValue2(SeriesPoint point, double value) => point.Value2 = value;

        public static double GetValue2(SeriesPoint point) => point.Value2;
    }

    public class SeriesPoint
    {
        public SeriesPoint(DateTime argument, double value) { Argument = argument; Value = value; }

        public SeriesPoint(double argument, double value) { Argument = argument; Value = value; }

        /// <summary>
        /// Here Argument keeps the given value as an object, and there is no NumericalArgument;
        /// DevExpress's SeriesPoint has Argument as a string beside a typed DateTimeArgument and
        /// NumericalArgument.
        /// </summary>
        public object Argument { get; }

        public DateTime DateTimeArgument => Argument is DateTime time ? time : default;

        public double Value { get; set; }

        internal double Value2 { get; set; }
    }

    /// <summary>The points of a series; BeginInit/EndInit bracket a batch of changes (nothing is drawn, so nothing waits for them).</summary>
    public class SeriesPointCollection : Collection<SeriesPoint>
    {
        public void BeginInit() { }

        public void EndInit() { }
    }
}
