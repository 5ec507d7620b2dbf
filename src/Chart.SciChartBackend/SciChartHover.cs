using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Numerics.CoordinateCalculators;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.ViewportManagers;
using SciChart.Core.Utility.Mouse;
using SciChart.Data.Model;

namespace Chart.SciChartBackend
{
// ---------------------------------------------------------------------------
// Cursor readout. Unlike a tooltip, it persists: it shows the cursor position and the
// picked value at once, as a vertical and a horizontal line with their own axis labels,
// plus a ring on the intersection and the picked response's name beside it.
// ---------------------------------------------------------------------------
#region Cursor readout

/// <summary>
/// The plumbing shared by both charts' cursor readouts. The derived class supplies
/// the picking, and the X-decimals / Y-decimals as <see cref="FirstDecimals"/> /
/// <see cref="SecondDecimals"/> - in that order; a time chart shows its clock where the X number goes.
/// </summary>
public abstract class SciChartHoverBase
{
    /// <summary>The most decimals the labels show.</summary>
    private const int MaxDecimals = 9;

    #region Annotations built for the readout

    /// <summary>
    /// The chart whose surface the readout draws on, and which it reads the plot off.
    /// </summary>
    internal SciChartSurfaceBase Chart => _chart;

    private readonly SciChartSurfaceBase _chart;
    private readonly VerticalLineAnnotation _vertical;
    private readonly HorizontalLineAnnotation _horizontal;
    private readonly CustomAnnotation _ring;
    private readonly CustomAnnotation _label;
    private readonly System.Windows.Shapes.Ellipse _ringShape;
    private readonly System.Windows.Controls.TextBlock _labelText;
    #endregion

    public bool IsEnabled
    {
        get => _enabled;
        set
        {
            // Setting the same value does nothing. Turning it off hides the readout and drops any
            // pick waiting for a frame.
            if (_enabled == value) return;
            _enabled = value;
            if (!value) Hide();
        }
    }

    private bool _enabled;
    /// <summary>Whether the readout is currently drawn.</summary>
    private bool _shown;
    private int _firstDecimals;
    private int _secondDecimals;

    /// <summary>The two axes' decimals, by position - see <see cref="SciChartHoverBase"/>.</summary>
    protected int FirstDecimals { get => _firstDecimals; set => _firstDecimals = Bound(value); }
    /// <summary>The two axes' decimals, by position - see <see cref="SciChartHoverBase"/>.</summary>
    protected int SecondDecimals { get => _secondDecimals; set => _secondDecimals = Bound(value); }
    private Point _pendingPixel;
    private bool _pickPending;

    /// <summary>
    /// The point the annotations currently hold, which is what <see cref="SkipOnSamePoint"/> asks about.
    /// </summary>
    private double _shownX = double.NaN;
    private double _shownY = double.NaN;

    /// <summary>Whether a pick that lands on the point already shown leaves the annotations alone.</summary>
    protected virtual bool SkipOnSamePoint => false;

    /// <summary>Whether picking waits for the next rendered frame, at most once per frame.</summary>
    protected virtual bool PickOncePerFrame => false;

    /// <summary>
    /// From the cursor's pixel to the response under it: the time (or X) and value it sits
    /// on, in what colour to draw it, its name and the Y axis it belongs to.
    /// </summary>
    protected abstract bool TryPick(Point plotPixel, out double x, out double y, out Color color, out string label, out string yAxisId);

    internal SciChartHoverBase(SciChartSurfaceBase chart, int firstDecimals, int secondDecimals)
    {
        _chart = chart;
        // Clamped to 0..9, like the properties.
        _firstDecimals = Bound(firstDecimals);
        _secondDecimals = Bound(secondDecimals);

        var dash = new DoubleCollection { 2, 2 };

        _vertical = new VerticalLineAnnotation
        {
            VerticalAlignment = VerticalAlignment.Stretch,   // from plot top to plot bottom
            ShowLabel = true,
            LabelPlacement = LabelPlacement.Axis,            // the label sits on the axis
            StrokeThickness = 1,
            StrokeDashArray = dash,
            Foreground = Brushes.White,
            IsEditable = false,
            IsHitTestVisible = false,
            IsHidden = true,
        };
        _horizontal = new HorizontalLineAnnotation
        {
            HorizontalAlignment = HorizontalAlignment.Stretch, // from plot left to plot right
            ShowLabel = true,
            LabelPlacement = LabelPlacement.Axis,
            StrokeThickness = 1,
            StrokeDashArray = dash,
            Foreground = Brushes.White,
            IsEditable = false,
            IsHitTestVisible = false,
            IsHidden = true,
        };
        _ringShape = new System.Windows.Shapes.Ellipse { Width = 12, Height = 12, StrokeThickness = 1.5 };
        _ring = new CustomAnnotation
        {
            Content = _ringShape,
            HorizontalAnchorPoint = HorizontalAnchorPoint.Center,
            VerticalAnchorPoint = VerticalAnchorPoint.Center,
            IsEditable = false,
            IsHitTestVisible = false,
            IsHidden = true,
        };
        // The response's name and colour, beside the point it is on. Off to the upper right of
        // the point, so the cursor's own arrow does not cover it; Margin keeps it from touching the ring.
        _labelText = new System.Windows.Controls.TextBlock
        {
            FontWeight = System.Windows.FontWeights.Bold,
            Margin = new Thickness(8, 0, 0, 8),
        };
        _label = new CustomAnnotation
        {
            Content = _labelText,
            HorizontalAnchorPoint = HorizontalAnchorPoint.Left,
            VerticalAnchorPoint = VerticalAnchorPoint.Bottom,
            IsEditable = false,
            IsHitTestVisible = false,
            IsHidden = true,
        };

        var annotations = chart.Surface.Annotations;
        annotations.Add(_vertical);
        annotations.Add(_horizontal);
        annotations.Add(_ring);   // over the lines, so the ring's outline shows when it sits on one
        annotations.Add(_label);  // over everything

        // The surface holds the readout through these handlers until Detach().
        chart.Surface.MouseMove += OnMouseMove;
        chart.Surface.MouseLeave += OnMouseLeave;
    }

    /// <summary>
    /// Stops listening to the chart's surface and drops a pick still waiting for a frame.
    /// </summary>
    internal void Detach()
    {
        _chart.Surface.MouseMove -= OnMouseMove;
        _chart.Surface.MouseLeave -= OnMouseLeave;
        // CompositionTarget.Rendering is static, so a waiting pick would otherwise keep firing and
        // keep the readout alive.
        CancelPendingPick();
    }

    #region Mouse
    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_enabled) return;

        if (e.LeftButton == MouseButtonState.Pressed
            || e.MiddleButton == MouseButtonState.Pressed
            || e.RightButton == MouseButtonState.Pressed)
        {
            Hide();   // the cursor is dragging/zooming/panning the chart - stay out of the way
            return;
        }

        // A point off the plot area hides the readout.
        if (!_chart.TryPlotPoint(e, out var plot))
        {
            Hide();
            return;
        }

        if (!PickOncePerFrame)
        {
            PickAndShow(plot);
            return;
        }

        // Pick on the next rendered frame; moves before it only update the pixel to pick at.
        _pendingPixel = plot;
        // Only one Rendering subscription at a time. Later moves just replace _pendingPixel, so
        // the latest position is picked.
        if (_pickPending) return;
        _pickPending = true;
        System.Windows.Media.CompositionTarget.Rendering += OnRendering;
    }

    private void OnRendering(object sender, EventArgs e)
    {
        // Unsubscribes before picking, so the next move can wait for the next frame.
        CancelPendingPick();
        PickAndShow(_pendingPixel);
    }

    private void CancelPendingPick()
    {
        if (!_pickPending) return;
        _pickPending = false;
        System.Windows.Media.CompositionTarget.Rendering -= OnRendering;
    }

    private void PickAndShow(Point p)
    {
        if (!TryPick(p, out var x, out var y, out var color, out var label, out var yAxisId))
        {
            Hide();
            return;
        }

        // The same point again would draw the same lines at the same place.
        if (SkipOnSamePoint && _shown && x == _shownX && y == _shownY) return;
        _shownX = x;
        _shownY = y;

        // A response without an axis id goes on the chart's default Y axis.
        var yId = yAxisId ?? _chart.YAxis.Id;
        var brush = new SolidColorBrush(color);
        brush.Freeze();

        _vertical.X1 = x;
        _vertical.Stroke = brush;
        _vertical.LabelTextFormatting = _chart.XIsClock ? null : "F" + _firstDecimals.ToString(CultureInfo.InvariantCulture);

        // The horizontal line, ring and label sit on the picked response's Y axis, so Y1 is in
        // that axis's units.
        _horizontal.YAxisId = yId;
        _horizontal.Y1 = y;
        _horizontal.Stroke = brush;
        _horizontal.LabelTextFormatting = "F" + _secondDecimals.ToString(CultureInfo.InvariantCulture);

        _ring.YAxisId = yId;
        _ring.X1 = x;
        _ring.Y1 = y;
        _ringShape.Stroke = brush;

        _label.YAxisId = yId;
        _label.X1 = x;
        _label.Y1 = y;
        _labelText.Text = label ?? string.Empty;
        _labelText.Foreground = brush;

        Show(true);
    }

    private void OnMouseLeave(object sender, MouseEventArgs e) => Hide();
    #endregion

    #region Showing & hiding
    private void Hide()
    {
        CancelPendingPick();
        // Already hidden: only the waiting pick is dropped, and the annotations are left alone.
        if (!_shown) return;
        Show(false);
    }

    private void Show(bool on)
    {
        _shown = on;
        _vertical.IsHidden = !on;
        _horizontal.IsHidden = !on;
        _ring.IsHidden = !on;
        _label.IsHidden = !on;
    }
    #endregion

    #region Helpers
    /// <summary>
    /// For example, -1 becomes 0 and 12 becomes 9.
    /// </summary>
    private static int Bound(int value) => value < 0 ? 0 : (value > MaxDecimals ? MaxDecimals : value);
    #endregion

}

/// <summary>
/// Cursor readout for the time/signal chart (one shared time axis, several value axes).
/// </summary>
public sealed class SciChartHover : SciChartHoverBase
{
    private readonly SciChartTimeChart _time;
    private readonly IList<SciChartSignalChannel> _channels;

    internal SciChartHover(SciChartTimeChart chart, IList<SciChartSignalChannel> channels)
        : base(chart, firstDecimals: 3, secondDecimals: 0)
    {
        _time = chart;
        _channels = channels;
    }

    /// <summary>Decimals shown for the (clock-based) time - default 3 (milliseconds).</summary>
    public int TimeDecimals { get => FirstDecimals; set => FirstDecimals = value; }

    /// <summary>Decimals shown for the signal value - default 0.</summary>
    public int ValueDecimals { get => SecondDecimals; set => SecondDecimals = value; }

    #region Picking from the cursor
    protected override bool TryPick(Point plotPixel, out double x, out double y, out Color color, out string label, out string yAxisId)
    {
        x = 0; y = 0; color = default; label = null; yAxisId = null;
        // A pixel with no data position gives no pick.
        if (!Chart.TryPixelToData(plotPixel, out var data)) return false;

        int best = -1;
        double bestTime = 0, bestValue = 0;
        double bestDist = double.MaxValue;
        for (int i = 0; i < _channels.Count; i++)
        {
            var c = _channels[i];
            if (c == null || !c.IsShown) continue;
            // The readout sits on the sample found, not on the cursor's exact time.
            if (!c.TryGetSample(data.X, out var t, out var v)) continue;     // nothing on this channel here
            // Distances are compared in pixels, because channels on different Y axes have
            // incomparable units.
            if (!_time.TryYPixel(c.YAxisId, v, out var py)) continue;
            var dist = Math.Abs(py - plotPixel.Y);
            // The nearest line in pixels wins; on a tie the earlier channel stays.
            if (!(dist >= bestDist)) { bestDist = dist; best = i; bestTime = t; bestValue = v; }
        }
        if (best < 0) return false;

        x = bestTime;
        y = bestValue;
        color = _channels[best].Color;
        label = _channels[best].Label;
        yAxisId = _channels[best].YAxisId;
        return true;
    }
    #endregion
}

/// <summary>
/// Cursor readout for the X/Y chart - the shared X axis against whichever Y axis a path is on,
/// snapping to the nearest sample point of any visible path.
/// </summary>
public sealed class SciChartXyHover : SciChartHoverBase
{
    /// <summary>How close (by screen distance) the nearest sample point has to be to snap to it.</summary>
    private const double MaxSnapPixels = 25;

    private readonly IList<SciChartXyPath> _paths;

    internal SciChartXyHover(SciChartXyChart chart, IList<SciChartXyPath> paths)
        : base(chart, firstDecimals: 0, secondDecimals: 0)
    {
        _paths = paths;
    }

    /// <summary>Decimals shown for the X value (the shared X axis) - default 0.</summary>
    public int XDecimals { get => FirstDecimals; set => FirstDecimals = value; }

    /// <summary>Decimals shown for the Y value - default 0.</summary>
    public int YDecimals { get => SecondDecimals; set => SecondDecimals = value; }

    // Snapping keeps landing on the same sample point while the cursor moves near it, so an
    // unchanged point redraws nothing.
    protected override bool SkipOnSamePoint => true;

    // The snap searches every sample point of every path, so it runs at most once per frame.
    protected override bool PickOncePerFrame => true;

    #region Picking from the cursor

    protected override bool TryPick(Point plotPixel, out double x, out double y, out Color color, out string label, out string yAxisId)
    {
        x = 0; y = 0; color = default; label = null; yAxisId = null;

        var xCalc = Chart.XAxis.GetCurrentCoordinateCalculator();
        if (xCalc == null) return false;
        var xRange = xCalc.VisibleMax - xCalc.VisibleMin;
        // An empty range or an unmeasured axis gives no snap.
        if (!(xRange > 0) || !(xCalc.Size > 0)) return false;
        var xPixelsPerUnit = xCalc.Size / xRange;
        var xValue = xCalc.GetDataValue(plotPixel.X);                 // the X parameter under the cursor

        // Snap radius in the data units each axis uses, and the squared one used to rank candidates.
        var snapX = MaxSnapPixels / xPixelsPerUnit;
        const double snapSquaredPixels = MaxSnapPixels * MaxSnapPixels;

        var c = Chart as SciChartXyChart;
        int bestPath = -1, bestPoint = -1;
        double bestPx = 0, bestPy = 0;
        double bestDist = double.MaxValue;
        for (int p = 0; p < _paths.Count; p++)
        {
            var path = _paths[p];
            if (path == null || !path.HasPoints || !path.IsVisible) continue;

            // When the surface is not an XY chart, every path is measured against the default Y
            // axis.
            var yCalc = c != null ? c.YCalculator(path.YAxisId) : Chart.YAxis.GetCurrentCoordinateCalculator();
            if (yCalc == null) continue;
            var yRange = yCalc.VisibleMax - yCalc.VisibleMin;
            if (!(yRange > 0) || !(yCalc.Size > 0)) continue;
            var yPixelsPerUnit = yCalc.Size / yRange;
            var yValue = yCalc.GetDataValue(plotPixel.Y);             // the Y value under the cursor
            var snapY = MaxSnapPixels / yPixelsPerUnit;

            var xs = path.Xs;
            var ys = path.Ys;
            int n = path.Count;
            for (int i = 0; i < n; i++)
            {
                // Prune on the axis distances first - most points fail one of these two.
                var distX = xs[i] - xValue;
                // Written as !(≤ && ≥) so that NaN samples fail and are skipped.
                if (!(distX <= snapX && distX >= -snapX)) continue;

                var distY = ys[i] - yValue;
                if (!(distY <= snapY && distY >= -snapY)) continue;

                var pixelX = distX * xPixelsPerUnit;
                var pixelY = distY * yPixelsPerUnit;
                var dist = pixelX * pixelX + pixelY * pixelY;
                // Squared pixels spare a square root. On a tie the earlier point stays.
                if (dist > snapSquaredPixels || dist >= bestDist) continue;

                bestDist = dist; bestPath = p; bestPoint = i;
                bestPx = xs[i]; bestPy = ys[i];
            }
        }
        if (bestPath < 0) return false;

        x = bestPx;
        y = bestPy;
        color = _paths[bestPath].Color;
        label = _paths[bestPath].Label;   // the response's name, so several overlaid responses read apart
        yAxisId = _paths[bestPath].YAxisId;
        var pointLabel = _paths[bestPath].PointLabel?.Invoke(bestPoint);
        if (!string.IsNullOrEmpty(pointLabel))
            label = string.IsNullOrEmpty(label) ? pointLabel : label + " · " + pointLabel;
        return true;
    }
    #endregion
}
#endregion

/// <summary>
/// The chart's viewport manager: the same fitting as the default one, but with an equal-unit
/// scale when <see cref="Isometric"/> is on - one data unit the same length on both axes.
///
/// The ranges the default manager would give are remembered as the intended ranges. A range that
/// differs from what this manager last forced onto an axis is taken as a new intended range; one
/// that matches is the manager's own result coming back and keeps the previous intended range.
/// Each axis is then widened, about the middle of its intended range, until both axes show the
/// same number of pixels per data unit.
/// </summary>
internal sealed class SciChartIsometricViewport : DefaultViewportManager
{
    /// <summary>
    /// Whether both axes are kept at the same scale. Switching it forgets the remembered ranges.
    /// </summary>
    public bool Isometric
    {
        get => _isometric;
        set
        {
            if (_isometric == value) return;
            _isometric = value;
            _intendedX = _intendedY = _shownX = _shownY = null;   // the passes still to come set them
        }
    }
    private bool _isometric;
    private IRange _intendedX;    // the X range the default manager would give
    private IRange _intendedY;    // the Y range the default manager would give
    private IRange _shownX;       // what the X axis was forced to show, for telling a new range from the manager's own
    private IRange _shownY;

    /// <inheritdoc/>
    protected override IRange OnCalculateNewXRange(IAxis xAxis)
    {
        // With isometric off, the default range passes through unchanged.
        var shown = base.OnCalculateNewXRange(xAxis);
        if (!_isometric) return shown;
        var otherAxis = OtherAxis(xAxis, wantX: false);
        if (otherAxis == null || !IsNumeric(shown)) return shown;

        // A new intended range when the default manager's range differs from the one this manager last forced.
        if (_intendedX == null || !Same(shown, _shownX)) _intendedX = shown;
        var otherShown = otherAxis.VisibleRange;
        if (IsNumeric(otherShown))
        {
            if (_intendedY == null || !Same(otherShown, _shownY)) _intendedY = otherShown;
        }
        // With no Y range remembered yet, the axis's current range stands in.
        var otherIntended = _intendedY ?? otherShown;
        // Null from Show(), with a missing size or an empty range, leaves the default range.
        _shownX = Show(_intendedX, xAxis.ActualWidth, otherIntended, otherAxis.ActualHeight) ?? shown;
        return _shownX;
    }

    /// <inheritdoc/>
    protected override IRange OnCalculateNewYRange(IAxis yAxis, SciChart.Charting.Services.RenderPassInfo renderPassInfo)
    {
        var shown = base.OnCalculateNewYRange(yAxis, renderPassInfo);
        if (!_isometric) return shown;
        var otherAxis = OtherAxis(yAxis, wantX: true);
        if (otherAxis == null || !IsNumeric(shown)) return shown;

        // A new intended range when the default manager's range differs from the one this manager last forced.
        if (_intendedY == null || !Same(shown, _shownY)) _intendedY = shown;
        var otherIntended = _intendedX ?? otherAxis.VisibleRange;
        _shownY = Show(_intendedY, yAxis.ActualHeight, otherIntended, otherAxis.ActualWidth) ?? shown;

        // When the new Y range calls for a different X range, the surface is asked to redraw.
        if (_intendedX != null)
        {
            var changed = Show(_intendedX, otherAxis.ActualWidth, _intendedY, yAxis.ActualHeight);
            if (changed != null && !Same(changed, _shownX))
                (yAxis.ParentSurface as SciChart.Charting.Visuals.ISciChartSurface)?.InvalidateElement();
        }
        return _shownY;
    }

    /// <summary>
    /// The axis's range at the equal-unit scale: the intended range, or wider about its middle when
    /// the other axis needs fewer pixels per data unit. <b>Null</b> while either range or size is
    /// missing or empty.
    /// </summary>
    private static IRange Show(IRange intended, double pixels, IRange otherIntended, double otherPixels)
    {
        if (intended == null || otherIntended == null || pixels < 1 || otherPixels < 1) return null;
        var lo = Convert.ToDouble(intended.Min);
        var hi = Convert.ToDouble(intended.Max);
        var otherLength = Convert.ToDouble(otherIntended.Max) - Convert.ToDouble(otherIntended.Min);
        var length = hi - lo;
        if (!(length > 0) || !(otherLength > 0)) return null;
        var pixelsPerUnit = pixels / length;       // pixels per data unit at the natural fit
        var otherPixelsPerUnit = otherPixels / otherLength;
        // Only the axis with more pixels per unit widens. For example, X at 800 px over 10 units
        // is 80 px/unit and Y at 400 px over 20 units is 20 px/unit. X becomes mid ± 800/20/2 =
        // mid ± 20, while Y stays. The 1e-9 keeps equal scales from widening by rounding.
        if (pixelsPerUnit <= otherPixelsPerUnit * (1 + 1e-9)) return new DoubleRange(lo, hi);
        var half = pixels / otherPixelsPerUnit / 2;
        var mid = (lo + hi) / 2;
        return new DoubleRange(mid - half, mid + half);
    }

    /// <summary>True when two ranges cover the same interval, within rounding.</summary>
    private static bool Same(IRange a, IRange b)
    {
        if (a == null || b == null) return false;
        var aMin = Convert.ToDouble(a.Min);
        var aMax = Convert.ToDouble(a.Max);
        var bMin = Convert.ToDouble(b.Min);
        var bMax = Convert.ToDouble(b.Max);
        // The tolerance is 1e-9 of the longer range's length.
        var tolerance = Math.Max(Math.Abs(aMax - aMin), Math.Abs(bMax - bMin)) * 1e-9;
        return Math.Abs(aMin - bMin) <= tolerance && Math.Abs(aMax - bMax) <= tolerance;
    }

    /// <summary>
    /// Ranges whose bounds are not IConvertible are passed through untouched.
    /// </summary>
    private static bool IsNumeric(IRange range) => range != null && range.Min is IConvertible && range.Max is IConvertible;

    private static IAxis OtherAxis(IAxis axis, bool wantX)
    {
        var surface = axis.ParentSurface as SciChart.Charting.Visuals.ISciChartSurface;
        if (surface == null) return null;
        return wantX ? surface.XAxis : surface.YAxis;
    }
}

/// <summary>
/// The chart's pointer handling in one modifier: reports the pointer's data position as it moves,
/// tells a left click apart from a drag, passes clicks to the chart, and asks the chart to fit its
/// view on a double-click where no click was answered. ReceiveHandledEvents makes it receive mouse
/// buttons that another modifier has already handled.
/// </summary>
internal sealed class SciChartPointerModifier : ChartModifierBase
{
    /// <summary>The largest travel still treated as a click (DIPs).</summary>
    private const double DragThreshold = 4.0;

    private readonly SciChartSurfaceBase _chart;
    private Point _pressedAt;
    private bool _pressed;
    private bool _dragged;

    // A click that nothing answered remembers its spot and its tick, for telling a second click
    // on the same spot within the double-click time.
    private bool _emptyClickPending;
    private int _emptyClickTick;
    private Point _emptyClickAt;

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetDoubleClickTime")]
    private static extern int GetDoubleClickTime();

    public SciChartPointerModifier(SciChartSurfaceBase chart)
    {
        _chart = chart;
        // Handled presses arrive too, such as a cursor drag taken by an earlier modifier. Only
        // IsPressCaptured or travel past DragThreshold stops one from counting as a click.
        ReceiveHandledEvents = true;
    }

    public override void OnModifierMouseDown(ModifierMouseArgs e)
    {
        if (e.MouseButtons != MouseButtons.Left) return;

        // A press the chart has captured for itself is not a click.
        if (_chart.IsPressCaptured)
        {
            _pressed = false;
            return;
        }

        _pressedAt = e.MousePoint;
        _pressed = true;
        _dragged = false;
    }

    public override void OnModifierMouseMove(ModifierMouseArgs e)
    {
        if (_pressed && !_dragged)
        {
            double dx = e.MousePoint.X - _pressedAt.X, dy = e.MousePoint.Y - _pressedAt.Y;
            // Once past 4 DIPs a press stays a drag, even if the mouse comes back.
            if (Math.Sqrt(dx * dx + dy * dy) > DragThreshold) _dragged = true;
        }
        // Raised on every move, pressed or not.
        if (TryToData(e.MousePoint, out var point))
            _chart.RaisePointerMoved(point.X, point.Y);
    }

    public override void OnModifierMouseUp(ModifierMouseArgs e)
    {
        if (e.MouseButtons != MouseButtons.Left) return;
        bool wasClick = _pressed && !_dragged;
        _pressed = false;
        if (!wasClick)
        {
            _emptyClickPending = false;   // a drag between two spots is not a second click on one
            return;
        }
        if (!TryToData(e.MousePoint, out var point)) return;
        var control = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control;
        // An answered click ends any wait for a second empty click.
        if (_chart.OnPointerClicked(point.X, point.Y, control)) { _emptyClickPending = false; return; }
        // Nothing answered the click - a second click on the same spot within the system's double-click
        // time asks for the fit, a first one only remembers its spot and its tick. Without the double-click
        // setting the fit comes on the first click.
        if (!_chart.FitOnDoubleClick) { _chart.OnFitClicked(); return; }
        var tick = Environment.TickCount;
        double dx = e.MousePoint.X - _emptyClickAt.X, dy = e.MousePoint.Y - _emptyClickAt.Y;
        // The unchecked difference stays right when TickCount wraps past int.MaxValue.
        if (_emptyClickPending
            && unchecked(tick - _emptyClickTick) <= GetDoubleClickTime()
            && Math.Sqrt(dx * dx + dy * dy) <= DragThreshold)
        {
            _emptyClickPending = false;
            _chart.OnFitClicked();
        }
        else
        {
            _emptyClickPending = true;
            _emptyClickTick = tick;
            _emptyClickAt = e.MousePoint;
        }
    }

    public override void OnModifierDoubleClick(ModifierMouseArgs e)
    {
        // Whichever comes first, this or the second click's release, asks for the fit. Each clears
        // _emptyClickPending, so the fit comes once.
        if (!_chart.FitOnDoubleClick || !_emptyClickPending) return;
        // A double-click after an unanswered click: only one on that click's spot asks for the fit.
        var dx = e.MousePoint.X - _emptyClickAt.X;
        var dy = e.MousePoint.Y - _emptyClickAt.Y;
        _emptyClickPending = false;
        _pressed = false;   // its release is not a click of its own
        if (Math.Sqrt(dx * dx + dy * dy) <= DragThreshold) _chart.OnFitClicked();
    }

    /// <summary>The mouse position in the surface's data coordinates.</summary>
    private bool TryToData(Point mouse, out Point data)
    {
        data = default;
        if (ModifierSurface == null) return false;
        var plot = GetPointRelativeTo(mouse, ModifierSurface);
        return _chart.TryPixelToData(plot, out data);
    }
}

/// <summary>Helpers shared by the line series.</summary>
internal static class SciChartLines
{
    /// <summary>
    /// The first <paramref name="count"/> values - the array itself when all of it is asked for,
    /// else a segment over it, without copying.
    /// </summary>
    internal static IEnumerable<double> Head(double[] values, int count) =>
        count == values.Length ? (IEnumerable<double>)values : new ArraySegment<double>(values, 0, count);

    internal static void ApplyStyle(SciChart.Charting.Visuals.RenderableSeries.BaseRenderableSeries series, ChartLineStyle style)
    {
        if (series == null || style == null) return;
        series.Stroke = style.Color;
        // Rounded, at least 1: 1.5 gives 2, and 0.4 gives 1.
        series.StrokeThickness = Math.Max(1, (int)Math.Round(style.Width, MidpointRounding.AwayFromZero));
        if (series is SciChart.Charting.Visuals.RenderableSeries.FastLineRenderableSeries line)
            line.StrokeDashArray = style.Dashed ? new double[] { 4, 4 } : null;
    }

    internal static void SetDensityMarker(SciChart.Charting.Visuals.RenderableSeries.BaseRenderableSeries series, bool show, double size)
    {
        if (!show)
        {
            if (series.PointMarker != null) series.PointMarker = null;
            return;
        }
        // The marker takes the line's own stroke colour - recreated only when the colour or the size has changed.
        var color = series.Stroke;
        // The marker is kept when its fill already matches and its size is within 0.01.
        if (series.PointMarker is SciChart.Charting.Visuals.PointMarkers.EllipsePointMarker e
            && e.Fill == color && Math.Abs(e.Width - size) < 0.01)
            return;
        series.PointMarker = new SciChart.Charting.Visuals.PointMarkers.EllipsePointMarker
        {
            Width = size,
            Height = size,
            Fill = color,
            Stroke = color,
            StrokeThickness = 1,
        };
    }
}
}
