using System;
using System.Windows.Media;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.RenderableSeries;

namespace Chart.SciChartBackend
{
    /// <summary>
    /// 일정한 간격의 샘플 채널 하나.
    /// <see cref="UniformXyDataSeries{TY}"/> 로 X 를 시작값과 간격에서 만들고 Y 만 Append 한다.
    /// </summary>
    public sealed class SciChartSignalChannel
    {
        private readonly SciChartTimeChart _chart;
        private readonly FastLineRenderableSeries _series;
        private readonly UniformXyDataSeries<double> _data;
        private ChartLineStyle _style;
        private double[] _ys;
        private int _count;
        // 표시 여부는 SciChart 시리즈가 들고 있는 IsVisible 로 표현한다
        // (SciChartXyPath 의 같은 부분 주석 참고).
        // ApplyVisibility 로 속성을 설정하는 동안 IsVisibleChanged 가 다시
        // OnSeriesVisibleChanged 로 들어와 VisibilityChanged 가 발생하지 않도록
        // 속성 쓰기 구간을 표시하는 플래그.
        private bool _applying;
        private bool _rightAxis;
        // 첫 샘플의 X.
        private double _start;
        // 생성 직후 true. 이 필드는 의도된 표시 여부이며,
        // 실제 시리즈 표시는 샘플이 있을 때만 함께 켜진다(ApplyVisibility).
        private bool _visible = true;
        // 샘플 간격. 스냅과 점 마커 밀도 판정에 쓴다.
        private double _interval = 1d;

        internal SciChartSignalChannel(SciChartTimeChart chart, FastLineRenderableSeries series, ChartLineStyle style)
        {
            _chart = chart;
            _series = series;
            // Placeholder start 0 and step 1 with no points. SetSamples replaces both.
            _data = new UniformXyDataSeries<double>(0.0, 1.0, 0);
            _series.DataSeries = _data;
            // This is subscribed before ApplyVisibility runs, so the first write already goes
            // through the _applying guard.
            _series.IsVisibleChanged += OnSeriesVisibleChanged;
            SetStyle(style);
            ApplyVisibility();
        }

        /// <summary>
        /// 이 채널을 그릴지 여부. 샘플이 설정되어 있어도 이 값이 거짓이면 그리지 않는다.
        /// </summary>
        public bool IsVisible
        {
            get { return _visible; }
            set
            {
                _visible = value;
                ApplyVisibility();
            }
        }

        /// <summary>
        /// 시리즈 표시 여부가 바뀔 때 알린다.
        /// </summary>
        public event EventHandler VisibilityChanged;

        /// <summary>
        /// 이 채널의 이름. <see cref="BaseRenderableSeries.DataSeries"/> 의 이름으로 들고 있어 따로 두지 않는다.
        /// </summary>
        public string Label
        {
            get { return _data.SeriesName; }
            set { _data.SeriesName = value; }
        }

        public bool UseRightAxis
        {
            get { return _rightAxis; }
            set
            {
                _rightAxis = value;
                // 렌더링 시리즈의 Y축을 바꾸기만 한다.
                _series.YAxisId = value ? SciChartTimeChart.RightAxisId : _chart.LeftAxisId;
            }
        }

        public void SetSamples(double[] ys, int count, double sampleIntervalSeconds, double startSeconds)
        {
            // A null array is treated as empty, and the length check below then only runs when ys
            // is non-null.
            if (ys == null) { count = 0; }
            if (count < 0) { count = 0; }
            if (count > 0 && ys.Length < count)
            {
                throw new ArgumentException("count 가 배열 길이보다 큽니다.", "count");
            }
            if (sampleIntervalSeconds <= 0)
            {
                throw new ArgumentOutOfRangeException("sampleIntervalSeconds", "샘플 간격은 0 보다 커야 합니다.");
            }

            // The caller's array itself is kept, and TryGetSample reads values from it later.
            _ys = ys;
            _count = count;
            _interval = sampleIntervalSeconds;
            _start = startSeconds;
            // Clear, XStart, XStep and Append are batched so the series is not shown
            // half-replaced.
            using (_data.SuspendUpdates())
            {
                _data.Clear();
                _data.XStart = startSeconds;
                _data.XStep = sampleIntervalSeconds;
                // With count 0 the series stays cleared and ApplyVisibility hides it.
                if (count > 0) { _data.Append(SciChartLines.Head(ys, count)); }
            }
            ApplyVisibility();
        }

        public void SetStyle(ChartLineStyle style)
        {
            if (style == null) { return; }
            _style = style;
            SciChartLines.ApplyStyle(_series, style);
            // When the new style has a point marker, the density setting is run again with that
            // marker's current width.
            if (_series.PointMarker != null) { SciChartLines.SetDensityMarker(_series, true, _series.PointMarker.Width); }
        }

        internal Color Color { get { return _style == null ? Colors.Gray : _style.Color; } }
        internal string YAxisId { get { return _series.YAxisId; } }

        /// <summary>
        /// 오른쪽 축을 쓰면서 시리즈가 보이는지.
        /// </summary>
        internal bool IsUsingRightAxis
        {
            // This is false while the series is hidden, even if the right axis is selected.
            get { return _rightAxis && _series.IsVisible; }
        }

        /// <summary>
        /// 시리즈가 화면에 그려지는지. 샘플을 그릴 수 없는 상태에서는 false 다.
        /// </summary>
        internal bool IsShown { get { return _series.IsVisible; } }

        /// <summary>
        /// X 를 가장 가까운 샘플로 스냅해 그 X 와 값을 돌려준다. 범위 밖이면 첫 샘플이나 마지막 샘플로 맞춘다.
        /// 샘플이 없으면 거짓.
        /// </summary>
        internal bool TryGetSample(double x, out double snappedX, out double value)
        {
            snappedX = 0.0;
            value = 0.0;
            if (_ys == null || _count <= 0 || _interval <= 0.0) { return false; }
            // Math.Round rounds a midpoint to the even index, so a cursor exactly halfway between
            // two samples can go either way. Example: start 10, interval 0.5, x 11.3 gives 2.6,
            // index 3 and snappedX 11.5.
            long index = (long)Math.Round((x - _start) / _interval);
            if (index < 0L) { index = 0L; }
            // _count is at least 1 here because of the check above, so the clamp leaves a valid
            // index.
            if (index > _count - 1) { index = _count - 1; }
            snappedX = _start + index * _interval;
            value = _ys[index];
            return true;
        }

        /// <summary>
        /// 보이는 X 범위에서 점 하나에 돌아가는 픽셀 폭이 minPixelsPerPoint 이상일 때만 점 마커를 보인다.
        /// </summary>
        internal void UpdateDensityMarkers(double xMin, double xMax, double widthPx, double minPixelsPerPoint, double markerSize)
        {
            // With no samples or a hidden series, the markers are always turned off.
            if (!_series.IsVisible || _count <= 0 || _interval <= 0.0)
            {
                SciChartLines.SetDensityMarker(_series, false, markerSize);
                return;
            }
            double left = Math.Max(xMin, _start);
            // This is the X of the last sample.
            double right = Math.Min(xMax, _start + (_count - 1) * _interval);
            // Counts only the samples inside both the view and the data. Example: start 0,
            // interval 1, 100 samples, view 10..20 gives 11 points; with widthPx 220 that is 20 px
            // per point.
            double pointsInView = right >= left ? (right - left) / _interval + 1.0 : 0.0;
            SciChartLines.SetDensityMarker(_series, pointsInView > 0.0 && widthPx / pointsInView >= minPixelsPerPoint, markerSize);
        }

        /// <summary>
        /// 점 마커를 숨긴다.
        /// </summary>
        internal void HideDensityMarkers()
        {
            SciChartLines.SetDensityMarker(_series, false, 0.0);
        }

        /// <remarks>
        /// 비표시를 시리즈의 IsVisible 로 표현한다(SciChartXyPath 의
        /// ApplyVisibility 주석 참고).
        /// </remarks>
        private void ApplyVisibility()
        {
            _applying = true;
            try
            {
                // The intended visibility and the presence of samples must both hold, so an empty
                // channel never draws even while IsVisible is true.
                _series.IsVisible = _visible && _count > 0 && _ys != null;
            }
            finally
            {
                _applying = false;
            }
        }

        private void OnSeriesVisibleChanged(object sender, EventArgs e)
        {
            // ApplyVisibility hides the series when there are no samples even though _visible
            // stays true. Without the _applying check, that change would overwrite _visible with
            // false and raise VisibilityChanged.
            if (_applying || _series.IsVisible == _visible) { return; }
            _visible = _series.IsVisible;
            EventHandler handler = VisibilityChanged;
            if (handler != null) { handler(this, EventArgs.Empty); }
        }
    }

    /// <summary>
    /// <see cref="CustomAnnotation"/> 위에 세운 점 마커.
    /// 위치는 AnnotationBase.X1/Y1 의 데이터 좌표다.
    /// </summary>
    public sealed class SciChartPointMarker
    {
        private readonly CustomAnnotation _annotation;
        // 좌표를 한 번이라도 받았는지. 받기 전에는 보이지 않는다.
        private bool _placed;
        // 생성 직후 true. 실제 표시는 좌표를 받은 뒤에만 IsHidden=false 로 켠다.
        private bool _visible = true;

        internal SciChartPointMarker(CustomAnnotation annotation, ChartMarkerStyle style)
        {
            _annotation = annotation;
            _annotation.HorizontalAnchorPoint = HorizontalAnchorPoint.Center;
            _annotation.VerticalAnchorPoint = VerticalAnchorPoint.Center;
            // 사용자가 마커를 옮기거나 누르지 못하게 한다
            _annotation.IsEditable = false;
            _annotation.IsHitTestVisible = false;
            _annotation.X1 = 0.0;
            _annotation.Y1 = 0.0;
            SetStyle(style);
            // 좌표를 받기 전에는 숨긴 채로 시작한다
            _annotation.IsHidden = true;
        }

        public bool IsVisible
        {
            get { return _visible; }
            set
            {
                _visible = value;
                // The marker stays hidden until SetPosition has run at least once, whatever
                // IsVisible says.
                _annotation.IsHidden = !value || !_placed;
            }
        }

        /// <summary>데이터 좌표를 X1/Y1 에 그대로 싣는다.</summary>
        public void SetPosition(double x, double y)
        {
            _annotation.X1 = x;
            _annotation.Y1 = y;
            _placed = true;
            // The first position shows the marker if IsVisible is true.
            _annotation.IsHidden = !_visible;
        }

        /// <summary>
        /// 모양에 맞는 도형을 직접 만들어 어노테이션 내용으로 건다.
        /// </summary>
        public void SetStyle(ChartMarkerStyle style)
        {
            if (style == null) { return; }
            SolidColorBrush brush = new SolidColorBrush(style.Color);
            // A frozen brush cannot change and can be shared across threads.
            brush.Freeze();

            System.Windows.Shapes.Shape shape;
            switch (style.Shape)
            {
                case ChartMarkerShape.Square:
                    shape = new System.Windows.Shapes.Rectangle { Fill = brush };
                    break;
                case ChartMarkerShape.Cross:
                    shape = new System.Windows.Shapes.Path
                    {
                        Stroke = brush,
                        StrokeThickness = 2.0,
                        Data = Geometry.Parse("M0,0 L1,1 M0,1 L1,0"),
                        Stretch = Stretch.Fill
                    };
                    break;
                case ChartMarkerShape.Triangle:
                    shape = new System.Windows.Shapes.Path
                    {
                        Fill = brush,
                        Data = Geometry.Parse("M0.5,0 L1,1 L0,1 Z"),
                        Stretch = Stretch.Fill
                    };
                    break;
                // Circle and any unlisted shape fall back to an ellipse.
                default:
                    shape = new System.Windows.Shapes.Ellipse { Fill = brush };
                    break;
            }
            shape.Width = style.Size;
            shape.Height = style.Size;
            _annotation.Content = shape;
        }
    }
}
