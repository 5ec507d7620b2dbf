/*
 * Adds one vertical line to a time chart's annotations at X = 0, stretched top to bottom in the
 * given colour, neither editable nor hit-testable.
 */
using System.Windows;
using System.Windows.Media;
using SciChart.Charting.Visuals.Annotations;

namespace Chart.SciChartBackend
{
    /// <summary>The single vertical marker line of a time chart, in its own colour.</summary>
    public sealed class SciChartMarkerLine
    {
        internal SciChartMarkerLine(SciChartTimeChart chart, Color color)
        {
            var stroke = new SolidColorBrush(color);
            // A frozen brush is read-only and cheaper for WPF to render.
            stroke.Freeze();
            chart.Surface.Annotations.Add(new VerticalLineAnnotation
            {
                X1 = 0d,
                VerticalAlignment = VerticalAlignment.Stretch,
                Stroke = stroke,
                StrokeThickness = 1,
                IsEditable = false,
                IsHitTestVisible = false,
            });
        }
    }
}
