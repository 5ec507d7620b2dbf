/*
 * Stores lines, circles, arcs and polylines by group and draws each group as a single line series,
 * turning curves into point runs at a tolerance taken from the current zoom. The Add, clear,
 * highlight and overlay calls only update the stored data and set dirty flags, and Flush rebuilds
 * the affected series inside one suspended update. Each view change restarts a short background
 * timer. When it fires, shapes and highlight are rebuilt only if the zoom tolerance has drifted
 * too far or the view has left the finely built region. Hit testing runs on the stored geometry,
 * not on the drawn points, so it works before any Flush. Arrows and numbers are painted in pixel
 * space by a custom series, and point markers go to scatter series that are kept and reused per
 * colour, shape and emphasis.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Numerics.CoordinateCalculators;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.PointMarkers;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Numerics;
using SciChart.Drawing.Common;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace Chart.SciChartBackend
{
    // 벡터 그래픽스 레이어.
    //
    // 도형은 처음에 그 반지름에 맞춘 허용 오차로 실제 GPU 선분열로 전개한다.
    // 한 번 만든 열은 GPU 에 올라가 작은 확대 변화에는 그대로 쓴다.
    // 확대가 크게 바뀌면 보이는 영역만 다시 전개해 매끈함을 회복한다.
    // 범위 판정은 도형의 경계 AABB 로 한다.
    // 히트테스트는 도형의 수식으로 정확히 계산한다.
    //
    // 그룹은 색이 같은 시리즈 하나로 그린다. 도형마다 시리즈를 두면 도형 수만큼
    // GPU 버퍼와 드로우 패스가 생겨 무거워진다.
    public sealed class SciChartVectorLayer
    {
        /// <summary>
        /// Line thickness for group series, and the minimum thickness for the overlay after its
        /// width is rounded.
        /// </summary>
        private const int StrokePixels = 1;
        private const int HighlightPixels = 3;
        /// <summary>
        /// Target chord error in screen pixels; TryView divides it by pixels per data unit, so at
        /// 50 pixels per unit the fine tolerance is 0.25 / 50 = 0.005 units.
        /// </summary>
        private const double ChordPixels = 0.25;
        /// <summary>
        /// RebuildShapes inflates the view by (3 - 1) / 2 of its size on each side, so a view 100
        /// units wide gives a fine region 300 units wide.
        /// </summary>
        private const double FineRegionScale = 3.0;
        // 거친 오차는 전체 도형 범위의 대각선에서 구한다. 이 값으로 그 길이를 픽셀 수로 근사한다.
        private const double AssumedPixels = 2000;

        // 방향 화살표 머리 크기와 번호 글자 크기(픽셀).
        private const double ArrowLengthPixels = 14;
        /// <summary>
        /// Full width of the arrow's tail; Arrow uses half of it on each side of the direction
        /// line.
        /// </summary>
        private const double ArrowWidthPixels = 9;
        /// <summary>
        /// Font size passed to DrawText for marker numbers.
        /// </summary>
        private const float LabelSizePixels = 11;

        // 화살표는 이보다 많으면 일정한 간격의 표본만 그리고, 번호는 이보다 많으면 그리지 않는다.
        private const int MaxArrows = 3000;
        /// <summary>
        /// Past this many labelled markers no number is drawn at all, rather than a sample.
        /// </summary>
        private const int MaxLabels = 400;
        private const double DashPixels = 4;
        /// <summary>
        /// When count / 2 exceeds this, RebuildOverlay hides the overlay entirely instead of
        /// drawing part of it.
        /// </summary>
        private const int MaxOverlaySegments = 5000;
        /// <summary>
        /// Above this many point markers the scatter series still receive their data but are all
        /// kept hidden.
        /// </summary>
        private const int MaxPointMarkers = 5000;

        private const double PointMarkerPixels = 9;
        private const double PointMarkerStroke = 1.5;
        private const byte PointMarkerFillAlpha = 64;
        /// <summary>
        /// Also used in DrawArrowsAndNumbers to lift the number label above an emphasized marker.
        /// </summary>
        private const double EmphasizedMarkerPixels = 11;
        private const double EmphasizedMarkerStroke = 1.5;
        private const byte EmphasizedMarkerFillAlpha = 102;

        /// <summary>
        /// Source of pixels-per-unit and view rectangle for hit testing and refinement.
        /// </summary>
        private readonly SciChartXyChart _chart;
        private readonly SciChart.Charting.Visuals.SciChartSurface _surface;
        /// <summary>
        /// Holds paired overlay segments, independent of the group series.
        /// </summary>
        private readonly FastLineRenderableSeries _overlaySeries;
        /// <summary>
        /// Redraws the highlighted shapes in a thicker stroke on top of all group series.
        /// </summary>
        private readonly FastLineRenderableSeries _highlightSeries;
        /// <summary>
        /// Debounce timer that OnViewChanged restarts; its tick decides whether to re-flatten.
        /// </summary>
        private readonly DispatcherTimer _rebuildTimer;

        /// <summary>
        /// The overlay arrays are stored as references, not copied, so changes the caller makes to
        /// them before the next Flush appear in the overlay.
        /// </summary>
        private double[] _overlayXs;
        private double[] _overlayYs;
        private int _overlayCount;
        private ChartLineStyle _overlayStyle;
        /// <summary>
        /// Set when the last SetPointMarkers call passed more than MaxPointMarkers markers; forces
        /// every point series hidden.
        /// </summary>
        private bool _pointsTooMany;
        /// <summary>
        /// When null, DrawArrowsAndNumbers falls back to _markerColor.
        /// </summary>
        private Color? _arrowColor;
        private Color? _numberColor;

        /// <summary>
        /// Union box of all stored shapes; the four values below are meaningful only while this is
        /// true. Add only grows it, and ClearGroup and Clear recompute or reset it.
        /// </summary>
        private bool _hasBounds;
        private double _minX;
        private double _minY;
        private double _maxX;
        private double _maxY;

        /// <summary>
        /// Dirty flags set by the public setters and consumed by Flush; the timer path clears the
        /// first two itself.
        /// </summary>
        private bool _shapesDirty;
        private bool _highlightDirty;
        private bool _overlayDirty;
        /// <summary>
        /// Data area that was flattened at the fine tolerance in the last RebuildShapes; null when
        /// the view was unknown then.
        /// </summary>
        private Rect? _builtRegion;
        private bool _showArrows;
        private bool _showNumbers;

        // 한 그룹의 시리즈 하나로 그린다.
        private readonly List<VectorGroup> _groups = new List<VectorGroup>();
        private readonly List<VectorShape> _shapes = new List<VectorShape>();
        /// <summary>
        /// Maps a shape id to every index in _shapes that carries it, since ids may repeat; the
        /// indices must be rebuilt whenever _shapes is compacted.
        /// </summary>
        private readonly Dictionary<int, List<int>> _byId = new Dictionary<int, List<int>>();
        /// <summary>
        /// Scratch point buffer shared by all rebuilds; each rebuild clears it, fills it and copies
        /// it out before the next one uses it.
        /// </summary>
        private readonly PointBuffer _buffer = new PointBuffer();
        /// <summary>
        /// Custom series whose Draw paints arrows and numbers; its data is only the two corners of
        /// the shape bounds.
        /// </summary>
        private readonly MarkerSeries _markerSeries;
        private int[] _highlightIds = new int[0];
        private ChartVectorMarker[] _markers = new ChartVectorMarker[0];

        // 점 표식은 색·모양·강조가 같은 것끼리 시리즈 하나로 그린다.
        private readonly Dictionary<long, SciChart.Charting.Visuals.RenderableSeries.XyScatterRenderableSeries> _pointSeries
            = new Dictionary<long, SciChart.Charting.Visuals.RenderableSeries.XyScatterRenderableSeries>();

        private Color _markerColor = DefaultMarker;
        /// <summary>
        /// NaN means no flattening has happened yet; NeedsRefine then always asks for a rebuild,
        /// and RebuildHighlight falls back to the coarse tolerance.
        /// </summary>
        private double _builtTolerance = double.NaN;
        private bool _showOverlay = true;
        private bool _showPointMarkers = true;
        /// <summary>
        /// Series order on the surface matters: overlay, then highlight, then the marker series.
        /// Groups are later inserted before highlight and point series are appended after the
        /// marker series, so highlight draws over groups and markers over both.
        /// </summary>
        internal SciChartVectorLayer(SciChartXyChart chart, SciChart.Charting.Visuals.SciChartSurface surface)
        {
            _chart = chart;
            _surface = surface;

            _overlaySeries = NewLineSeries(Colors.Gray, StrokePixels);
            _highlightSeries = NewLineSeries(DefaultHighlight, HighlightPixels);
            _markerSeries = new MarkerSeries(this) { ResamplingMode = ResamplingMode.None };

            _surface.RenderableSeries.Add(_overlaySeries);
            _surface.RenderableSeries.Add(_highlightSeries);
            _surface.RenderableSeries.Add(_markerSeries);

            // Until shapes exist the marker series gets a placeholder range of -1..1 on both axes.
            UpdateMarkerExtent();

            // The timer is only created here and started by OnViewChanged, so no rebuild check
            // runs until the view changes.
            _rebuildTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = RebuildDelay };
            _rebuildTimer.Tick += OnRebuildTimer;
        }

        public bool ShowArrows
        {
            get { return _showArrows; }
            // Only repaints; DrawMarkers reads the flag on the next render pass.
            set
            {
                _showArrows = value;
                _surface.InvalidateElement();
            }
        }

        public bool ShowNumbers
        {
            get { return _showNumbers; }
            set
            {
                _showNumbers = value;
                _surface.InvalidateElement();
            }
        }

        public bool ShowOverlay
        {
            get { return _showOverlay; }
            set
            {
                _showOverlay = value;
                // The overlay becomes visible only if RebuildOverlay has already given it data.
                _overlaySeries.IsVisible = value && _overlaySeries.DataSeries != null;
            }
        }

        // 화살표와 번호의 색을 정한다. null 이면 표식 색을 쓴다.
        public void SetMarkerColors(Color? arrow, Color? number)
        {
            _arrowColor = arrow;
            _numberColor = number;
            _surface.InvalidateElement();
        }

        public bool ShowPointMarkers
        {
            get { return _showPointMarkers; }
            set
            {
                _showPointMarkers = value;
                // A series shows only if markers are enabled, the total count was within the limit
                // and it currently holds data.
                foreach (var series in _pointSeries.Values)
                    series.IsVisible = value && !_pointsTooMany && series.DataSeries != null;
            }
        }

        // 새 그룹을 만들고 그 번호를 돌려준다. 그룹 시리즈는 강조 시리즈 아래에 놓인다.
        public int AddGroup(Color color)
        {
            // NewLineSeries creates the series hidden; it appears once RebuildShapes gives it
            // data.
            var group = new VectorGroup(NewLineSeries(color, StrokePixels));

            // Inserting at the highlight's index puts the group just below it, so the highlight
            // always draws over every group. Group numbers are list positions and stay fixed until
            // Clear restarts them at 0.
            var at = _surface.RenderableSeries.IndexOf(_highlightSeries);
            _surface.RenderableSeries.Insert(at, group.Series);

            _groups.Add(group);
            return _groups.Count - 1;
        }

        public void SetGroupColor(int group, Color color)
        {
            if (!IsGroup(group))
                return;

            // Takes effect at once without a rebuild, because colour lives on the series, not in
            // the flattened points.
            _groups[group].Series.Stroke = color;
        }

        public void SetGroupVisible(int group, bool visible)
        {
            if (!IsGroup(group))
                return;

            // The flag is kept apart from the series so RebuildShapes, HitTest and the marker
            // drawing all respect it, while the series itself shows only when it has data.
            _groups[group].IsVisible = visible;
            _groups[group].Series.IsVisible = visible && _groups[group].Series.DataSeries != null;
        }

        public bool IsGroupVisible(int group)
        {
            return IsGroup(group) && _groups[group].IsVisible;
        }

        // 도형은 아래 Add* 로 만든다. shapeId 는 히트테스트와 강조에 쓴다.
        public void AddLine(int group, int shapeId, double x1, double y1, double x2, double y2)
        {
            // A line's box is simply the min/max of its two endpoints.
            Add(group, new VectorShape
            {
                Kind = ShapeKind.Line,
                Id = shapeId,
                A = x1, B = y1, C = x2, D = y2,
                MinX = Math.Min(x1, x2), MaxX = Math.Max(x1, x2),
                MinY = Math.Min(y1, y2), MaxY = Math.Max(y1, y2),
            });
        }

        public void AddCircle(int group, int shapeId, double cx, double cy, double radius)
        {
            Add(group, new VectorShape
            {
                Kind = ShapeKind.Circle,
                Id = shapeId,
                A = cx, B = cy, C = radius,
                MinX = cx - radius, MaxX = cx + radius,
                MinY = cy - radius, MaxY = cy + radius,
            });
        }

        public void AddArc(int group, int shapeId, double cx, double cy, double radius,
                           double startDeg, double sweepDeg)
        {
            // Sweeps within 0.001 degrees of a full turn in either direction are stored as circles
            // with the same id, e.g. -359.9995 becomes a circle.
            if (Math.Abs(sweepDeg) >= 360d - 0.001d)
            {
                AddCircle(group, shapeId, cx, cy, radius);
                return;
            }

            var shape = new VectorShape
            {
                Kind = ShapeKind.Arc,
                Id = shapeId,
                A = cx, B = cy, C = radius, D = startDeg, E = sweepDeg,
            };
            // The arc's box cannot come from its endpoints alone; ArcBounds also adds the axis
            // points the arc passes through.
            ArcBounds(ref shape);
            Add(group, shape);
        }

        public void AddPolyline(int group, int shapeId, double[] xs, double[] ys, int count, bool closed)
        {
            // Null arrays or a count below 1 are ignored silently; only arrays shorter than count
            // throw.
            if (xs == null || ys == null || count < 1)
                return;
            if (xs.Length < count || ys.Length < count)
                throw new ArgumentException("count 가 배열 길이보다 큽니다.", "count");

            // Bounds start at the extreme opposite values; since count is at least 1, the loop
            // below always replaces all four.
            var shape = new VectorShape
            {
                Kind = ShapeKind.Polyline,
                Id = shapeId,
                Xs = new double[count],
                Ys = new double[count],
                Count = count,
                Closed = closed,
                MinX = double.MaxValue,
                MinY = double.MaxValue,
                MaxX = double.MinValue,
                MaxY = double.MinValue,
            };

            // Coordinates are copied, so the caller may reuse or change its arrays afterwards.
            Array.Copy(xs, shape.Xs, count);
            Array.Copy(ys, shape.Ys, count);
            for (var i = 0; i < count; i++)
            {
                if (xs[i] < shape.MinX) shape.MinX = xs[i];
                if (xs[i] > shape.MaxX) shape.MaxX = xs[i];
                if (ys[i] < shape.MinY) shape.MinY = ys[i];
                if (ys[i] > shape.MaxY) shape.MaxY = ys[i];
            }
            Add(group, shape);
        }

        // 그룹의 모든 도형을 비운다.
        public void ClearGroup(int group)
        {
            // Does nothing for an unknown or already empty group, so no rebuild is scheduled.
            if (!IsGroup(group) || _groups[group].Shapes.Count == 0)
                return;

            // Removing shapes shifts the positions stored in _byId and in every group's index
            // list, so all of them are rebuilt from the surviving shapes in their original order.
            var kept = new List<VectorShape>(_shapes.Count);
            for (var i = 0; i < _shapes.Count; i++)
                if (_shapes[i].Group != group)
                    kept.Add(_shapes[i]);

            _shapes.Clear();
            _byId.Clear();
            _hasBounds = false;
            for (var i = 0; i < _groups.Count; i++)
                _groups[i].Shapes.Clear();
            for (var i = 0; i < kept.Count; i++)
            {
                var shape = kept[i];
                // 경계는 남은 도형으로 다시 구한다.
                if (!_hasBounds || shape.MinX < _minX) _minX = shape.MinX;
                if (!_hasBounds || shape.MaxX > _maxX) _maxX = shape.MaxX;
                if (!_hasBounds || shape.MinY < _minY) _minY = shape.MinY;
                if (!_hasBounds || shape.MaxY > _maxY) _maxY = shape.MaxY;
                _hasBounds = true;
                List<int> positions;
                if (!_byId.TryGetValue(shape.Id, out positions))
                {
                    positions = new List<int>(1);
                    _byId[shape.Id] = positions;
                }
                positions.Add(_shapes.Count);
                _groups[shape.Group].Shapes.Add(_shapes.Count);
                _shapes.Add(shape);
            }

            // Highlight ids are kept; any that no longer have shapes are skipped by
            // RebuildHighlight after the next Flush.
            _shapesDirty = true;
        }

        /// <summary>
        /// Removes every group series, so group numbers start again at 0 after this. Point series
        /// remain on the surface but are emptied and hidden.
        /// </summary>
        public void Clear()
        {
            using (_surface.SuspendUpdates())
            {
                for (var i = 0; i < _groups.Count; i++)
                    _surface.RenderableSeries.Remove(_groups[i].Series);

                _groups.Clear();
                _shapes.Clear();
                _byId.Clear();
                _markers = new ChartVectorMarker[0];

                // These calls only empty the inputs and set dirty flags; the highlight and overlay
                // series are cleared at the next Flush.
                SetPointMarkers(null);
                SetHighlight(null);
                SetOverlaySegments(null, null, 0, null);

                _hasBounds = false;
                // Resetting the built state makes the next RebuildShapes start fresh, and its
                // UpdateMarkerExtent call returns the marker series to the placeholder range.
                _builtTolerance = double.NaN;
                _builtRegion = null;
                _shapesDirty = true;
            }
        }

        // 지정한 ID 의 도형을 그룹별 시리즈와 별도로 강조 시리즈에 겹쳐 그린다.
        public void SetHighlight(IEnumerable<int> shapeIds)
        {
            // The ids are copied, so later changes to the source sequence have no effect; drawing
            // waits for Flush.
            _highlightIds = shapeIds == null ? new int[0] : shapeIds.ToArray();
            _highlightDirty = true;
        }

        // 지정한 색과 굵기로 별도의 시리즈에 그린다.
        // 두 점씩 짝지어 선분으로 본다.
        public void SetOverlaySegments(double[] xs, double[] ys, int count, ChartLineStyle style)
        {
            // Null arrays are accepted and lead to a hidden overlay on rebuild; the length check
            // runs only when both arrays are present.
            if (xs != null && ys != null && (xs.Length < count || ys.Length < count))
                throw new ArgumentException("count 가 배열 길이보다 큽니다.", "count");

            _overlayXs = xs;
            _overlayYs = ys;
            _overlayCount = count;
            _overlayStyle = style;
            _overlayDirty = true;
        }

        // 지정한 색의 각 지점 시리즈에 그린다.
        public void SetPointMarkers(IList<ChartPointMarker> markers)
        {
            // Markers with equal keys are grouped and keep their input order; a null list yields
            // no groups, so every existing series is emptied below.
            var groups = new Dictionary<long, List<ChartPointMarker>>();
            if (markers != null)
                foreach (var marker in markers)
                {
                    var key = PointKey(marker);
                    List<ChartPointMarker> list;
                    if (!groups.TryGetValue(key, out list))
                        groups[key] = list = new List<ChartPointMarker>();
                    list.Add(marker);
                }

            // The limit applies to the total across all kinds, not to each series.
            _pointsTooMany = markers != null && markers.Count > MaxPointMarkers;

            using (_surface.SuspendUpdates())
            {
                // 이번에 없는 종류의 시리즈는 비우고 숨긴다.
                foreach (var series in _pointSeries)
                    if (!groups.ContainsKey(series.Key))
                    {
                        series.Value.DataSeries = null;
                        series.Value.IsVisible = false;
                    }

                foreach (var group in groups)
                {
                    SciChart.Charting.Visuals.RenderableSeries.XyScatterRenderableSeries series;
                    if (!_pointSeries.TryGetValue(group.Key, out series))
                    {
                        // Markers sharing a key have the same colour, shape and emphasis, so the
                        // first one is enough to style the series.
                        series = NewPointSeries(group.Value[0]);
                        _pointSeries[group.Key] = series;
                        _surface.RenderableSeries.Add(series);
                    }

                    var xs = new double[group.Value.Count];
                    var ys = new double[group.Value.Count];
                    for (var i = 0; i < xs.Length; i++)
                    {
                        xs[i] = group.Value[i].X;
                        ys[i] = group.Value[i].Y;
                    }

                    // A fresh data series replaces the old one on every call, so no earlier points
                    // carry over.
                    series.DataSeries = new XyDataSeries<double, double>(xs, ys, true, PointDistribution);
                    series.IsVisible = _showPointMarkers && !_pointsTooMany;
                }

                // 강조한 표식을 맨 위에 그린다.
                foreach (var series in _pointSeries)
                    if ((series.Key & 1L) != 0)
                    {
                        _surface.RenderableSeries.Remove(series.Value);
                        _surface.RenderableSeries.Add(series.Value);
                    }
            }
        }

        // 화살표와 번호를 그릴 표식을 정한다.
        public void SetMarkers(IList<ChartVectorMarker> markers)
        {
            // Copied to an array; markers are read on the next render pass without needing Flush.
            _markers = markers == null ? new ChartVectorMarker[0] : markers.ToArray();
        }

        // 히트테스트 반경은 픽셀이다.
        // 숨긴 그룹과 ID 가 음수인 도형은 건너뛴다.
        public int HitTest(double x, double y, double radiusPixels)
        {
            // The pixel radius is turned into data units, e.g. 5 pixels at 20 pixels per unit
            // gives 0.25 units; -1 means no hit.
            var pixels = _chart.PixelsPerUnit();
            if (pixels <= 0 || _shapes.Count == 0)
                return -1;

            var radius = radiusPixels / pixels;
            var bestId = -1;
            // A shape must be strictly closer than the radius to count, and on equal distances the
            // earlier shape wins.
            var bestDistance = radius;

            for (var i = 0; i < _shapes.Count; i++)
            {
                var shape = _shapes[i];
                // Shapes with negative ids can be drawn and highlighted but are never reported by
                // hit testing.
                if (shape.Id < 0 || !_groups[shape.Group].IsVisible)
                    continue;
                // Cheap box test, widened by the radius, before the exact distance.
                if (x < shape.MinX - radius || x > shape.MaxX + radius ||
                    y < shape.MinY - radius || y > shape.MaxY + radius)
                    continue;

                var distance = Distance(shape, x, y);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestId = shape.Id;
                }
            }

            return bestId;
        }

        internal void ApplyTheme(ChartTheme theme)
        {
            if (theme == null)
                return;

            // A fully transparent theme colour (alpha 0) means use the default. This does not
            // trigger a repaint or a rebuild.
            _highlightSeries.Stroke = theme.Highlight.A != 0 ? theme.Highlight : DefaultHighlight;
            _markerColor = theme.Marker.A != 0 ? theme.Marker : DefaultMarker;
        }

        /// <summary>
        /// Applies all pending changes in one suspended update; nothing shows after the Add or Set
        /// calls until this runs.
        /// </summary>
        internal void Flush()
        {
            if (!_shapesDirty && !_highlightDirty && !_overlayDirty)
                return;

            using (_surface.SuspendUpdates())
            {
                // Shapes come first because RebuildHighlight reuses the tolerance and region that
                // RebuildShapes has just recorded.
                if (_shapesDirty)
                {
                    RebuildShapes();
                    _highlightDirty = true; // 강조선도 같은 도형이다.
                }
                if (_highlightDirty) RebuildHighlight();
                // The overlay is never flattened, so it does not depend on the shape rebuild.
                if (_overlayDirty) RebuildOverlay();
            }
        }

        // 보이는 영역이 바뀌면 잠시 뒤에 다시 전개할지 본다.
        internal void OnViewChanged()
        {
            // Restarting the timer on every change means the check runs only after changes have
            // stopped for RebuildDelay.
            if (_shapes.Count == 0)
                return;
            _rebuildTimer.Stop();
            _rebuildTimer.Start();
        }

        private void OnRebuildTimer(object sender, EventArgs e)
        {
            _rebuildTimer.Stop();
            if (!NeedsRefine())
                return;

            using (_surface.SuspendUpdates())
            {
                // The overlay is left alone because its points do not depend on zoom.
                RebuildShapes();
                RebuildHighlight();
            }
        }

        // 지금 확대에 맞는 오차가 전개할 때의 오차와 크게 다르거나
        // 보이는 영역이 전개한 영역을 벗어났을 때만 다시 그린다.
        private bool NeedsRefine()
        {
            // The built tolerance may stay between a quarter and twice the current one. With built
            // 0.01: current 0.004 gives 0.01 > 0.008 and a rebuild; current 0.05 gives 0.01 <
            // 0.0125 and a rebuild; current 0.006 keeps it.
            double scale;
            Rect view;
            if (!TryView(out scale, out view))
                return false;

            if (double.IsNaN(_builtTolerance))
                return true;
            if (_builtTolerance > scale * 2)
                return true;
            if (_builtTolerance < scale / 4)
                return true;
            // Rect.Contains(Rect) needs the whole view inside the fine region, so panning past its
            // edge triggers a rebuild even at the same zoom.
            if (_builtRegion.HasValue && !_builtRegion.Value.Contains(view))
                return true;

            return false;
        }

        private bool TryView(out double tolerance, out Rect view)
        {
            double left, right, top, bottom, pixels;
            // An unavailable view or a non-positive scale reports failure, and callers then fall
            // back to the coarse tolerance.
            if (!_chart.TryGetView(out left, out right, out top, out bottom, out pixels) || pixels <= 0)
            {
                tolerance = 0;
                view = Rect.Empty;
                return false;
            }

            tolerance = ChordPixels / pixels;
            // Building the Rect from two points orders the corners, whichever way the axes run.
            view = new Rect(new Point(left, top), new Point(right, bottom));
            return true;
        }

        private void RebuildShapes()
        {
            // The flag is cleared first so a rebuild started from the timer also settles a pending
            // Flush request.
            _shapesDirty = false;

            var coarse = CoarseTolerance();
            double fine;
            Rect view;
            Rect? region = null;
            if (TryView(out fine, out view))
            {
                // 보이는 영역의 FineRegionScale 배 영역을 정밀하게 전개한다.
                var band = view;
                // Inflating by the view's own size on each side makes the fine region three times
                // the view's width and height around the same centre.
                band.Inflate(view.Width * (FineRegionScale - 1) * 0.5,
                             view.Height * (FineRegionScale - 1) * 0.5);
                region = band;

                // 거친 오차가 정밀 오차보다 작지 않도록 한다.
                if (fine > coarse)
                    coarse = fine;
            }
            else
            {
                // 보이는 영역을 알 수 없으면 모두 거친 오차로 전개한다.
                fine = coarse;
            }

            // Recorded for NeedsRefine and for RebuildHighlight, so the highlight matches the
            // group lines point for point.
            _builtTolerance = fine;
            _builtRegion = region;

            for (var g = 0; g < _groups.Count; g++)
            {
                var group = _groups[g];

                // The buffer is refilled for each group; the break after every shape keeps
                // separate shapes from being joined into one line.
                _buffer.Clear();
                for (var i = 0; i < group.Shapes.Count; i++)
                {
                    AppendShape(_shapes[group.Shapes[i]], fine, coarse, region);
                    _buffer.Break();
                }

                // ToDataSeries returns null for an empty group, which leaves that series hidden.
                group.Series.DataSeries = ToDataSeries();
                group.Series.IsVisible = group.IsVisible && group.Series.DataSeries != null;
            }

            // The marker series range now follows the union of the current shapes.
            UpdateMarkerExtent();
        }

        // 지정해 둔 도형만 다시 그린다.
        private void RebuildHighlight()
        {
            _highlightDirty = false;

            // With no ids or no shapes, the highlight series is emptied and hidden.
            if (_highlightIds.Length == 0 || _shapes.Count == 0)
            {
                _highlightSeries.DataSeries = null;
                _highlightSeries.IsVisible = false;
                return;
            }

            // Coarse is recomputed from the current bounds, but never below fine, matching the
            // rule in RebuildShapes.
            var fine = double.IsNaN(_builtTolerance) ? CoarseTolerance() : _builtTolerance;
            var coarse = Math.Max(fine, CoarseTolerance());

            _buffer.Clear();
            for (var i = 0; i < _highlightIds.Length; i++)
            {
                List<int> positions;
                // Ids that have no shapes are skipped; an id listed twice has its shapes appended
                // twice.
                if (!_byId.TryGetValue(_highlightIds[i], out positions))
                    continue;
                for (var k = 0; k < positions.Count; k++)
                {
                    AppendShape(_shapes[positions[k]], fine, coarse, _builtRegion);
                    _buffer.Break();
                }
            }

            _highlightSeries.DataSeries = ToDataSeries();
            _highlightSeries.IsVisible = _highlightSeries.DataSeries != null;
        }

        private void RebuildOverlay()
        {
            _overlayDirty = false;

            var count = _overlayCount;
            // Hidden when inputs are missing, when there are fewer than 2 points, or when there
            // are too many pairs: count 10001 gives 5000 segments and draws, while 10002 gives
            // 5001 and hides.
            if (_overlayXs == null || _overlayYs == null || _overlayStyle == null || count < 2
                || count / 2 > MaxOverlaySegments)
            {
                _overlaySeries.DataSeries = null;
                _overlaySeries.IsVisible = false;
                return;
            }

            _buffer.Clear();
            // Points are taken in pairs and a trailing odd point is dropped; count 5 draws pairs
            // (0,1) and (2,3) and ignores point 4.
            for (var i = 0; i + 1 < count; i += 2)
            {
                _buffer.Add(_overlayXs[i], _overlayYs[i]);
                _buffer.Add(_overlayXs[i + 1], _overlayYs[i + 1]);
                _buffer.Break();
            }

            _overlaySeries.Stroke = _overlayStyle.Color;
            // Width is rounded to a whole pixel with at least 1; Math.Round rounds halves to even,
            // so 2.5 becomes 2.
            _overlaySeries.StrokeThickness = Math.Max(StrokePixels, (int)Math.Round(_overlayStyle.Width));
            _overlaySeries.StrokeDashArray = _overlayStyle.Dashed ? new double[] { DashPixels, DashPixels } : null;
            _overlaySeries.DataSeries = ToDataSeries();
            _overlaySeries.IsVisible = _showOverlay && _overlaySeries.DataSeries != null;
        }

        // 거친 오차: 전체 도형 범위의 대각선을 AssumedPixels 픽셀로 보고 ChordPixels 에 맞춘다.
        // 도형이 없거나 범위가 0 이면 1 을 쓴다.
        private double CoarseTolerance()
        {
            // A fixed fallback of 1 data unit when no shapes are stored.
            if (!_hasBounds)
                return 1;

            var extent = Math.Sqrt((_maxX - _minX) * (_maxX - _minX) + (_maxY - _minY) * (_maxY - _minY));
            // The negated test also catches a NaN extent, not only zero.
            if (!(extent > 0))
                return 1;

            // A layout whose diagonal is 1000 units gives 1000 / 2000 * 0.25 = 0.125 units.
            return extent / AssumedPixels * ChordPixels;
        }

        // 영역에 걸리는 도형은 정밀하게, 걸리지 않는 도형은 거칠게 푼다.
        // 선과 폴리라인은 점을 그대로 넣는다.
        private void AppendShape(VectorShape shape, double fine, double coarse, Rect? region)
        {
            // 영역이 없으면 모든 도형을 영역 안으로 본다.
            var inside = !region.HasValue
                || !(shape.MaxX < region.Value.Left || shape.MinX > region.Value.Right
                     || shape.MaxY < region.Value.Top || shape.MinY > region.Value.Bottom);

            switch (shape.Kind)
            {
                case ShapeKind.Line:
                    _buffer.Add(shape.A, shape.B);
                    _buffer.Add(shape.C, shape.D);
                    break;
                case ShapeKind.Circle:
                    // A circle is passed as a 0 to 360 degree arc, with the same inside/outside
                    // choice as arcs.
                    SciChartArcFlattener.Append(_buffer, shape.A, shape.B, shape.C, 0, 360,
                                                inside ? fine : coarse, coarse, inside ? region : null);
                    break;
                case ShapeKind.Arc:
                    SciChartArcFlattener.Append(_buffer, shape.A, shape.B, shape.C, shape.D, shape.E,
                                                inside ? fine : coarse, coarse, inside ? region : null);
                    break;
                // Lines and polylines are never refined, so zoom changes do not alter their
                // points.
                case ShapeKind.Polyline:
                    for (var i = 0; i < shape.Count; i++)
                        _buffer.Add(shape.Xs[i], shape.Ys[i]);
                    // A closed polyline repeats its first point only when it has at least 3
                    // points; a closed 2-point polyline is drawn as a single segment.
                    if (shape.Closed && shape.Count > 2)
                        _buffer.Add(shape.Xs[0], shape.Ys[0]);
                    break;
            }
        }

        /// <summary>
        /// Returns null for an empty buffer, which every caller treats as "hide the series".
        /// </summary>
        private IDataSeries ToDataSeries()
        {
            double[] xs, ys;
            _buffer.CopyOut(out xs, out ys);
            if (xs.Length == 0)
                return null;

            return new XyDataSeries<double, double>(xs, ys, true, LineDistribution);
        }

        private void UpdateMarkerExtent()
        {
            // Only the two extreme corners are given, which is enough to span the full shape
            // range.
            var xs = _hasBounds ? new[] { _minX, _maxX } : new[] { -1d, 1d };
            var ys = _hasBounds ? new[] { _minY, _maxY } : new[] { -1d, 1d };
            _markerSeries.DataSeries = new XyDataSeries<double, double>(xs, ys, true,
                new DataDistributionArgs
                {
                    IsDataSortedAscending = false,
                    IsDataEvenlySpaced = false,
                    DoesDataContainNaN = false,
                    DoesDataContainBoundaryValues = false,
                });
        }

        /// <summary>
        /// Every line series created here starts hidden and has resampling turned off.
        /// </summary>
        private static FastLineRenderableSeries NewLineSeries(Color color, int thickness)
        {
            return new FastLineRenderableSeries
            {
                Stroke = color,
                StrokeThickness = thickness,
                AntiAliasing = true,
                ResamplingMode = ResamplingMode.None,
                // 분리된 도형 사이(NaN)는 끊는다.
                DrawNaNAs = LineDrawMode.Gaps,
                IsVisible = false,
            };
        }

        // 개수에 무관하게 같은 양만 그리고, 번호는 400개 이하일 때만 찍는다.
        private void DrawMarkers(IRenderContext2D context, IRenderPassData pass)
        {
            var xCalc = pass.XCoordinateCalculator;
            var yCalc = pass.YCoordinateCalculator;
            if (xCalc == null || yCalc == null)
                return;

            var x0 = xCalc.GetCoordinate(0);
            var y0 = yCalc.GetCoordinate(0);
            var scaleX = xCalc.GetCoordinate(1) - x0;
            var scaleY = yCalc.GetCoordinate(1) - y0;
            // A zero, NaN or infinite scale leaves no usable mapping, so nothing is drawn in this
            // pass.
            if (scaleX == 0 || scaleY == 0 || double.IsNaN(scaleX) || double.IsNaN(scaleY)
                || double.IsInfinity(scaleX) || double.IsInfinity(scaleY))
                return;

            var size = context.ViewportSize;

            if ((_showArrows || _showNumbers) && _markers.Length > 0)
                DrawArrowsAndNumbers(context, size, x0, y0, scaleX, scaleY);
        }

        private void DrawArrowsAndNumbers(IRenderContext2D context, Size size,
                                          double x0, double y0, double scaleX, double scaleY)
        {
            // 표시 영역의 바깥은 건너뛴다. 표식은 캔버스 픽셀 좌표로 모은다.
            var placed = new List<PlacedMarker>();
            for (var i = 0; i < _markers.Length; i++)
            {
                var marker = _markers[i];
                // A negative group means the marker belongs to no group and is always considered.
                if (marker.Group >= 0 && !IsGroupVisible(marker.Group))
                    continue;

                var sx = x0 + scaleX * marker.X;
                var sy = y0 + scaleY * marker.Y;
                // Only the marker's own point is tested against the viewport; its label position
                // may still fall outside.
                if (sx < 0 || sx > size.Width || sy < 0 || sy > size.Height)
                    continue;

                // The direction is mapped to pixels before normalizing, so the arrow follows the
                // on-screen direction, including any flipped y axis; zero-length directions are
                // skipped.
                var dx = scaleX * marker.DirX;
                var dy = scaleY * marker.DirY;
                var length = Math.Sqrt(dx * dx + dy * dy);
                if (length <= 1e-9)
                    continue;

                placed.Add(new PlacedMarker
                {
                    X = sx, Y = sy,
                    DirX = dx / length, DirY = dy / length,
                    LabelX = x0 + scaleX * marker.LabelX,
                    LabelY = y0 + scaleY * marker.LabelY,
                    Number = marker.Number,
                });
            }

            if (placed.Count == 0)
                return;

            if (_showArrows)
            {
                var brush = context.CreateBrush(_arrowColor ?? _markerColor);
                context.DisposeResourceAfterDraw(brush);

                // The stride is the ceiling of count / 3000, e.g. 7000 placed markers give (7000 +
                // 2999) / 3000 = 3 and draw every third arrow.
                var stride = (placed.Count + MaxArrows - 1) / MaxArrows;
                for (var i = 0; i < placed.Count; i += stride)
                    context.FillPolygon(brush, Arrow(placed[i]));
            }

            // A negative Number means the marker has no label, and it does not count toward the
            // label limit.
            var labels = 0;
            for (var i = 0; i < placed.Count; i++)
                if (placed[i].Number >= 0)
                    labels++;

            // Only on-screen labelled markers are counted, so zooming in can bring the count under
            // the limit and make numbers appear.
            if (_showNumbers && labels > 0 && labels <= MaxLabels)
            {
                for (var i = 0; i < placed.Count; i++)
                {
                    var marker = placed[i];
                    if (marker.Number < 0)
                        continue;
                    // The text is placed 3 pixels right of the label point and 3 plus the
                    // emphasized marker size above it.
                    context.DrawText(new Point(marker.LabelX + 3, marker.LabelY - 3 - EmphasizedMarkerPixels),
                                     marker.Number.ToString(CultureInfo.InvariantCulture),
                                     LabelSizePixels, LabelFont, FontWeights.Normal, FontStyles.Normal,
                                     _numberColor ?? _markerColor);
                }
            }
        }

        /// <summary>
        /// Bit 0 holds the emphasis flag that SetPointMarkers tests; the shape is shifted one bit
        /// up and the ARGB colour three bits up.
        /// </summary>
        private static long PointKey(ChartPointMarker marker)
        {
            return ((long)ToArgb(marker.Color) << 3)
                 | ((long)marker.Shape << 1)
                 | (marker.Emphasized ? 1L : 0L);
        }

        /// <summary>
        /// Square, triangle and cross have their own markers; any other shape value gets an
        /// ellipse.
        /// </summary>
        private static XyScatterRenderableSeries NewPointSeries(ChartPointMarker sample)
        {
            BasePointMarker marker;
            switch (sample.Shape)
            {
                case ChartMarkerShape.Square:
                    marker = new SquarePointMarker();
                    break;
                case ChartMarkerShape.Triangle:
                    marker = new TrianglePointMarker();
                    break;
                case ChartMarkerShape.Cross:
                    marker = new CrossPointMarker();
                    break;
                default:
                    marker = new EllipsePointMarker();
                    break;
            }

            var color = sample.Color;
            var size = sample.Emphasized ? EmphasizedMarkerPixels : PointMarkerPixels;
            marker.Width = size;
            marker.Height = size;
            marker.Stroke = color;
            // The fill reuses the marker colour's RGB with a fixed partial alpha, higher when
            // emphasized; the stroke keeps the full colour.
            marker.Fill = Color.FromArgb(sample.Emphasized ? EmphasizedMarkerFillAlpha : PointMarkerFillAlpha,
                                         color.R, color.G, color.B);
            marker.StrokeThickness = sample.Emphasized ? EmphasizedMarkerStroke : PointMarkerStroke;

            return new XyScatterRenderableSeries
            {
                PointMarker = marker,
                ResamplingMode = ResamplingMode.None,
                IsVisible = false,
            };
        }

        /// <summary>
        /// Packs the colour as A, R, G, B from the high byte down into a 32-bit value.
        /// </summary>
        private static uint ToArgb(Color color)
        {
            return ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;
        }

        /// <summary>
        /// The arrow is centred on the marker point: the tip sits half of the arrow length ahead,
        /// the tail half behind, and (-dy, dx) is the perpendicular for the wings. For direction
        /// (1,0) at (100,100): tip (107,100), wings (93,95.5) and (93,104.5), neck (96.15,100).
        /// </summary>
        private static Point[] Arrow(PlacedMarker marker)
        {
            var dx = marker.DirX;
            var dy = marker.DirY;
            var px = -dy;
            var py = dx;

            const double Length = ArrowLengthPixels * 0.5;
            const double HalfWidth = ArrowWidthPixels * 0.5;

            var tipX = marker.X + dx * Length;
            var tipY = marker.Y + dy * Length;
            var tailX = marker.X - dx * Length;
            var tailY = marker.Y - dy * Length;

            // 꼬리 가운데가 조금 들어간 모양으로 한다.
            var neckX = tailX + dx * Length * 0.45;
            var neckY = tailY + dy * Length * 0.45;

            return new[]
            {
                new Point(tipX, tipY),
                new Point(tailX + px * HalfWidth, tailY + py * HalfWidth),
                new Point(neckX, neckY),
                new Point(tailX - px * HalfWidth, tailY - py * HalfWidth),
                new Point(tipX, tipY), // 닫는 점.
            };
        }

        private bool IsGroup(int group)
        {
            return group >= 0 && group < _groups.Count;
        }

        private void Add(int group, VectorShape shape)
        {
            // Shapes cannot be added before AddGroup has created the group.
            if (!IsGroup(group))
                throw new ArgumentOutOfRangeException("group", "없는 그룹입니다. AddGroup 으로 먼저 만드세요.");

            shape.Group = group;

            // Ids may repeat; each shape adds its index to the id's list, so highlighting an id
            // draws all of its shapes.
            List<int> positions;
            if (!_byId.TryGetValue(shape.Id, out positions))
            {
                positions = new List<int>(1);
                _byId[shape.Id] = positions;
            }
            positions.Add(_shapes.Count);

            _groups[group].Shapes.Add(_shapes.Count);
            _shapes.Add(shape);
            _shapesDirty = true;

            // The bounds only grow here; removal happens in ClearGroup or Clear.
            if (!_hasBounds)
            {
                _minX = shape.MinX;
                _maxX = shape.MaxX;
                _minY = shape.MinY;
                _maxY = shape.MaxY;
                _hasBounds = true;
            }
            else
            {
                if (shape.MinX < _minX) _minX = shape.MinX;
                if (shape.MaxX > _maxX) _maxX = shape.MaxX;
                if (shape.MinY < _minY) _minY = shape.MinY;
                if (shape.MaxY > _maxY) _maxY = shape.MaxY;
            }
        }

        /// <summary>
        /// Starts from the two endpoints, then adds each of the 0, 90, 180 and 270 degree points
        /// the arc passes. Centre (0,0), radius 1, start 45, sweep 90: the endpoints give y =
        /// 0.707, and passing 90 degrees lifts maxY to 1.
        /// </summary>
        private static void ArcBounds(ref VectorShape shape)
        {
            double start, sweep;
            NormalizeArc(shape.D, shape.E, out start, out sweep);

            var startRad = start * Math.PI / 180.0;
            var endRad = (start + sweep) * Math.PI / 180.0;

            var minX = Math.Min(shape.A + shape.C * Math.Cos(startRad), shape.A + shape.C * Math.Cos(endRad));
            var maxX = Math.Max(shape.A + shape.C * Math.Cos(startRad), shape.A + shape.C * Math.Cos(endRad));
            var minY = Math.Min(shape.B + shape.C * Math.Sin(startRad), shape.B + shape.C * Math.Sin(endRad));
            var maxY = Math.Max(shape.B + shape.C * Math.Sin(startRad), shape.B + shape.C * Math.Sin(endRad));

            // 호가 지나는 축 방향의 끝점으로 넓힌다.
            for (var axis = 0; axis < 4; axis++)
            {
                var angle = axis * 90.0;
                if (!ContainsAngle(start, sweep, angle))
                    continue;
                var rad = angle * Math.PI / 180.0;
                var px = shape.A + shape.C * Math.Cos(rad);
                var py = shape.B + shape.C * Math.Sin(rad);
                if (px < minX) minX = px;
                if (px > maxX) maxX = px;
                if (py < minY) minY = py;
                if (py > maxY) maxY = py;
            }

            shape.MinX = minX;
            shape.MaxX = maxX;
            shape.MinY = minY;
            shape.MaxY = maxY;
        }

        // 음수 쓸기는 끝에서 시작하는 양수 쓸기로 바꾼다.
        private static void NormalizeArc(double startDeg, double sweepDeg, out double start, out double sweep)
        {
            // Example: start 30, sweep -60 becomes start -30, sweep 60, covering the same angles.
            start = sweepDeg < 0 ? startDeg + sweepDeg : startDeg;
            sweep = Math.Abs(sweepDeg);
        }

        // 각이 시작에서 쓸기 범위 안에 있는지 본다.
        private static bool ContainsAngle(double start, double sweep, double angleDeg)
        {
            // C# % keeps the sign of the left operand, so negative offsets are moved into 0..360.
            // Start 350, sweep 20, angle 0: -350 becomes 10, which is within the sweep.
            var offset = (angleDeg - start) % 360.0;
            if (offset < 0)
                offset += 360.0;
            return offset <= sweep;
        }

        private static double Distance(VectorShape shape, double x, double y)
        {
            // Each distance is measured to the shape's outline, so a point inside a circle hits
            // only near its edge.
            switch (shape.Kind)
            {
                case ShapeKind.Line:
                    return SegmentDistance(shape.A, shape.B, shape.C, shape.D, x, y);
                case ShapeKind.Circle:
                    return Math.Abs(Hypot(x - shape.A, y - shape.B) - shape.C);
                case ShapeKind.Arc:
                    return ArcDistance(shape, x, y);
                case ShapeKind.Polyline:
                    return PolylineDistance(shape, x, y);
                default:
                    // Unknown kinds return the largest value, so they never win a hit test.
                    return double.MaxValue;
            }
        }

        private static double ArcDistance(VectorShape shape, double x, double y)
        {
            double start, sweep;
            NormalizeArc(shape.D, shape.E, out start, out sweep);

            var dx = x - shape.A;
            var dy = y - shape.B;
            var radius = Hypot(dx, dy);

            // A point at the centre has no usable angle, so it falls through to the endpoint
            // distances.
            if (radius > 1e-12)
            {
                // Atan2 gives -180..180 degrees, which ContainsAngle brings into range.
                var angle = Math.Atan2(dy, dx) * 180.0 / Math.PI;
                if (ContainsAngle(start, sweep, angle))
                    return Math.Abs(radius - shape.C);
            }

            // Outside the swept angles, the nearest point of the arc is one of its two ends.
            var startRad = start * Math.PI / 180.0;
            var endRad = (start + sweep) * Math.PI / 180.0;
            var dStart = Hypot(x - (shape.A + shape.C * Math.Cos(startRad)),
                               y - (shape.B + shape.C * Math.Sin(startRad)));
            var dEnd = Hypot(x - (shape.A + shape.C * Math.Cos(endRad)),
                             y - (shape.B + shape.C * Math.Sin(endRad)));
            return Math.Min(dStart, dEnd);
        }

        private static double PolylineDistance(VectorShape shape, double x, double y)
        {
            // A one-point polyline is measured as a point.
            if (shape.Count == 1)
                return Hypot(x - shape.Xs[0], y - shape.Ys[0]);

            var best = double.MaxValue;
            for (var i = 1; i < shape.Count; i++)
            {
                var d = SegmentDistance(shape.Xs[i - 1], shape.Ys[i - 1], shape.Xs[i], shape.Ys[i], x, y);
                if (d < best)
                    best = d;
            }

            // Closed polylines also measure the closing segment from the last point back to the
            // first.
            if (shape.Closed)
            {
                var last = shape.Count - 1;
                var d = SegmentDistance(shape.Xs[last], shape.Ys[last], shape.Xs[0], shape.Ys[0], x, y);
                if (d < best)
                    best = d;
            }

            return best;
        }

        /// <summary>
        /// Projects the point onto the segment and clamps t to [0,1]. For a=(0,0), b=(10,0),
        /// p=(15,3): t = 1.5 is clamped to 1, giving distance sqrt(25 + 9) ≈ 5.83.
        /// </summary>
        private static double SegmentDistance(double ax, double ay, double bx, double by, double x, double y)
        {
            var dx = bx - ax;
            var dy = by - ay;
            var lengthSq = dx * dx + dy * dy;
            // A near-zero segment length is treated as a single point, so there is no division by
            // a tiny number.
            if (lengthSq <= 1e-24)
                return Hypot(x - ax, y - ay);

            var t = ((x - ax) * dx + (y - ay) * dy) / lengthSq;
            if (t < 0) t = 0;
            if (t > 1) t = 1;

            return Hypot(x - (ax + dx * t), y - (ay + dy * t));
        }

        private static double Hypot(double dx, double dy)
        {
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Pause after the last view change before OnRebuildTimer checks whether to re-flatten.
        /// </summary>
        private static readonly TimeSpan RebuildDelay = TimeSpan.FromMilliseconds(120);
        private static readonly Color DefaultHighlight = Color.FromRgb(0xFF, 0x44, 0x44);
        private static readonly Color DefaultMarker = Color.FromRgb(0xE0, 0x6C, 0x2A);
        private static readonly FontFamily LabelFont = new FontFamily("Segoe UI");
        /// <summary>
        /// Used for flattened shape data, which contains the breaks between shapes.
        /// </summary>
        private static readonly DataDistributionArgs LineDistribution = new DataDistributionArgs
        {
            IsDataSortedAscending = false,
            IsDataEvenlySpaced = false,
            DoesDataContainNaN = true,
            DoesDataContainBoundaryValues = false,
        };
        /// <summary>
        /// Used for point markers, which are plain coordinates with no breaks.
        /// </summary>
        private static readonly DataDistributionArgs PointDistribution = new DataDistributionArgs
        {
            IsDataSortedAscending = false,
            IsDataEvenlySpaced = false,
            DoesDataContainNaN = false,
            DoesDataContainBoundaryValues = false,
        };

        /// <summary>
        /// Shapes holds indices into the layer's shape list and is rebuilt by ClearGroup; IsVisible
        /// is the caller's choice, while the series' own visibility also depends on having data.
        /// </summary>
        private sealed class VectorGroup
        {
            public VectorGroup(FastLineRenderableSeries series)
            {
                Series = series;
                IsVisible = true;
            }

            public FastLineRenderableSeries Series { get; private set; }
            public bool IsVisible { get; set; }
            public List<int> Shapes { get; private set; }
                = new List<int>();
        }

        /// <summary>
        /// Marker values already mapped to canvas pixels, with a unit-length direction.
        /// </summary>
        private struct PlacedMarker
        {
            public double X;
            public double Y;
            public double DirX;
            public double DirY;
            public double LabelX;
            public double LabelY;
            public int Number;
        }

        private enum ShapeKind : byte
        {
            Line = 0,
            Circle = 1,
            Arc = 2,
            Polyline = 3,
        }

        /// <summary>
        /// A value type, so changes only last when it is passed by ref, as in ArcBounds. A..E
        /// depend on Kind: a line uses endpoints A,B and C,D; a circle uses centre A,B and radius
        /// C; an arc adds start D and sweep E in degrees as given.
        /// </summary>
        private struct VectorShape
        {
            public ShapeKind Kind;
            public int Group;
            public int Id;
            public double A, B, C, D, E;
            public double[] Xs, Ys;
            public int Count;
            public bool Closed;
            public double MinX, MinY, MaxX, MaxY;
        }

        /// <summary>
        /// Hooks the layer's arrow and number drawing into the chart's render pass.
        /// </summary>
        private sealed class MarkerSeries : CustomRenderableSeries
        {
            private readonly SciChartVectorLayer _owner;

            public MarkerSeries(SciChartVectorLayer owner)
            {
                _owner = owner;
            }

            protected override void Draw(IRenderContext2D renderContext, IRenderPassData renderPassData)
            {
                // Any exception is caught and written to the trace, so a drawing failure is not
                // raised out of the render pass and the rest of the chart still renders.
                try
                {
                    _owner.DrawMarkers(renderContext, renderPassData);
                }
                catch (Exception e)
                {
                    Trace.WriteLine("벡터 레이어 표식을 그리지 못했습니다: " + e.Message);
                }
            }
        }
    }
}
