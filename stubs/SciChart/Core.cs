// Stands in for SciChart WPF (ranges, mouse arguments, render surfaces); draws nothing.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace SciChart.Data.Model
{
    public interface IRange
    {
        IComparable Min { get; }
        IComparable Max { get; }
    }

    public class DoubleRange : IRange
    {
        public DoubleRange(double min, double max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>
        /// Min and Max are fixed at construction in this stub; SciChart's DoubleRange lets them be
        /// set afterwards.
        /// </summary>
        public double Min { get; }
        public double Max { get; }
        IComparable IRange.Min => Min;
        IComparable IRange.Max => Max;
    }
}

namespace SciChart.Data.Numerics
{
    /// <summary>
    /// None is the only mode in this stub; SciChart's enum also has others, such as MinMax and
    /// Auto.
    /// </summary>
    public enum ResamplingMode { None }
}

namespace SciChart.Core.Framework
{
    public interface IHitTestable { }

    public interface IUpdateSuspender : IDisposable { }

    /// <summary>Runs the given action once disposed.</summary>
    internal sealed class UpdateSuspender : IUpdateSuspender
    {
        private Action _resume;
        internal UpdateSuspender(Action resume) => _resume = resume;

        public void Dispose()
        {
            var resume = _resume;
            _resume = null;
            resume?.Invoke();
        }
    }
}

namespace SciChart.Core.Utility.Mouse
{
    [Flags]
    public enum MouseButtons { None = 0, Left = 1, Middle = 2, Right = 4 }

    public class ModifierMouseArgs : EventArgs
    {
        public ModifierMouseArgs(Point mousePoint, MouseButtons mouseButtons, int delta)
        {
            MousePoint = mousePoint;
            MouseButtons = mouseButtons;
            Delta = delta;
        }

        /// <summary>Position relative to the surface.</summary>
        public Point MousePoint { get; }
        public MouseButtons MouseButtons { get; }
        public int Delta { get; }
        public bool Handled { get; set; }
    }
}

namespace SciChart.Drawing.Common
{
    public interface IBrush2D : IDisposable { }

    public interface IRenderContext2D
    {
        Size ViewportSize { get; }
        IBrush2D CreateBrush(Color color);
        void DisposeResourceAfterDraw(IDisposable resource);
        void FillPolygon(IBrush2D brush, IEnumerable<Point> points);
        void DrawText(Point topLeft, string text, float fontSize, FontFamily fontFamily, FontWeight fontWeight, FontStyle fontStyle, Color foreColor);
    }

    public abstract class RenderSurfaceBase { }
}

namespace SciChart.Drawing.HighQualityRasterizer
{
    public class HighQualityRenderSurface : SciChart.Drawing.Common.RenderSurfaceBase { }
}

namespace SciChart.Drawing.HighSpeedRasterizer
{
    public class HighSpeedRenderSurface : SciChart.Drawing.Common.RenderSurfaceBase { }
}
