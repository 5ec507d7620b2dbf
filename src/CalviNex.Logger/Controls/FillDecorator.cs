using System.Windows;
using System.Windows.Controls;

namespace CalviNex.Logger.Controls
{
    /// <summary>
    /// Measures its content at the height it is actually arranged at and asks for no
    /// height of its own, so the content never drives the row height; the width the
    /// content wants is passed through.
    /// </summary>
    public sealed class FillDecorator : Decorator
    {
        /// <summary>
        /// This is zero until the first arrange, so the first measure is done at height 0; the
        /// arrange then re-measures at the real height.
        /// </summary>
        double _height;

        protected override Size MeasureOverride(Size constraint)
        {
            UIElement child = Child;
            if (child == null)
            {
                return new Size();
            }

            // Measure at the given width and the remembered row height; 0 height: no
            // demand on the row height.
            child.Measure(new Size(constraint.Width, _height));
            return new Size(child.DesiredSize.Width, 0);
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            UIElement child = Child;
            if (child == null)
            {
                return arrangeSize;
            }

            // The child is re-measured only when the height changes, so a steady arrange pass
            // costs no extra measure.
            if (arrangeSize.Height != _height)
            {
                // Remember the row height for measuring and re-measure with it, so the
                // child reports the size it will really be arranged at.
                _height = arrangeSize.Height;
                child.Measure(arrangeSize);
            }

            // The child gets the full arranged rectangle whatever width it asked for.
            child.Arrange(new Rect(arrangeSize));
            return arrangeSize;
        }
    }
}
