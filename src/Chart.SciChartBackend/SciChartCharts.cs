namespace Chart.SciChartBackend
{
    /// <summary>
    /// Where the Viewer gets its charts. Each chart is made with the render options last given to
    /// <see cref="Configure"/>.
    /// </summary>
    public static class SciChartCharts
    {
        private static ChartRenderOptions _options = new ChartRenderOptions();

        public static void Configure(ChartRenderOptions options)
        {
            // Only charts created after this call take the new options; earlier ones keep theirs.
            _options = options;
        }

        public static SciChartTimeChart CreateTimeChart()
        {
            return WithRenderer(new SciChartTimeChart());
        }

        public static SciChartXyChart CreateXyChart()
        {
            return WithRenderer(new SciChartXyChart());
        }

        public static SciChartTimeScrollbar CreateTimeScrollbar()
        {
            return WithRenderer(new SciChartTimeScrollbar());
        }

        private static T WithRenderer<T>(T chart) where T : SciChartSurfaceBase
        {
            // The renderer is set before the caller gets the chart.
            chart.ApplyRenderer(_options);
            return chart;
        }
    }
}
