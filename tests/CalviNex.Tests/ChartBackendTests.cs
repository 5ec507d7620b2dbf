using Chart.SciChartBackend;
using Xunit;

namespace CalviNex.Tests
{
    public class ChartBackendTests
    {
        // The settings keep the renderer and anti-aliasing by name; anything unknown falls back to
        // the defaults (GPU chosen automatically, 4x MSAA) instead of failing the Viewer's start.
        [Theory]
        [InlineData("GpuAuto", "Msaa4x", ChartRenderer.GpuAuto, ChartAntiAliasing.Msaa4x, true)]
        [InlineData("GpuDirectX9", "None", ChartRenderer.GpuDirectX9, ChartAntiAliasing.None, true)]
        [InlineData("CpuHighQuality", "Msaa8x", ChartRenderer.CpuHighQuality, ChartAntiAliasing.Msaa8x, false)]
        [InlineData("Vulkan", "Msaa16x", ChartRenderer.GpuAuto, ChartAntiAliasing.Msaa4x, true)]
        [InlineData("9", "7", ChartRenderer.GpuAuto, ChartAntiAliasing.Msaa4x, true)]
        [InlineData(null, null, ChartRenderer.GpuAuto, ChartAntiAliasing.Msaa4x, true)]
        public void RenderOptionsParseSettingsNames(string renderer, string antiAliasing,
            ChartRenderer expectedRenderer, ChartAntiAliasing expectedAntiAliasing, bool gpu)
        {
            // Only names are accepted. Numeric text such as "9" or "7" falls back to the defaults
            // rather than mapping to an enum value by number, and so does null.
            ChartRenderOptions options = ChartRenderOptions.Parse(renderer, antiAliasing);

            Assert.Equal(expectedRenderer, options.Renderer);
            Assert.Equal(expectedAntiAliasing, options.AntiAliasing);
            // CpuHighQuality is the only row here with IsGpu false, and it keeps its Msaa8x.
            Assert.Equal(gpu, options.IsGpu);
        }
    }
}
