namespace Chart.SciChartBackend
{
    /// <summary>Marker glyph shapes.</summary>
    public enum ChartMarkerShape
    {
        /// <summary>
        /// Members are numbered from zero in declaration order, so reordering changes their integer
        /// values.
        /// </summary>
        Circle,
        Cross,
        Square,
        Triangle
    }

    /// <summary>Available surface renderer backends.</summary>
    public enum ChartRenderer
    {
        /// <summary>GPU rendering chosen automatically per the machine.</summary>
        GpuAuto,
        /// <summary>Force DirectX 11 GPU rendering.</summary>
        GpuDirectX11,
        /// <summary>Force DirectX 9 GPU rendering.</summary>
        GpuDirectX9,
        /// <summary>CPU rendering tuned for speed.</summary>
        CpuHighSpeed,
        /// <summary>CPU rendering tuned for quality.</summary>
        CpuHighQuality
    }

    /// <summary>Anti-aliasing modes for the surface.</summary>
    public enum ChartAntiAliasing
    {
        /// <summary>
        /// None is zero, so an unassigned anti-aliasing value means no anti-aliasing.
        /// </summary>
        None,
        Msaa2x,
        Msaa4x,
        Msaa8x
    }

    /// <summary>Colormap presets.</summary>
    public enum ChartColormap
    {
        /// <summary>
        /// Turbo is zero, so an unassigned colormap reads as Turbo.
        /// </summary>
        Turbo,
        Viridis,
        Plasma,
        Inferno
    }
}
