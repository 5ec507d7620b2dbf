using System;
using System.Windows;
using System.Windows.Media;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.PaletteProviders;
using SciChart.Charting.Visuals.RenderableSeries;

namespace Chart.SciChartBackend
{
    /// <summary>
    /// X-Y 경로 한 개. 정렬되지 않은 X 를 받는 <see cref="XyDataSeries{TX,TY}"/> 에 그리고,
    /// 강조 구간 밖의 점은 팔레트로 색을 바꾼다. 왼쪽 축 또는 오른쪽 축에 묶인다.
    /// </summary>
    public sealed class SciChartXyPath
    {
        private readonly FastLineRenderableSeries _series;
        private readonly XyDataSeries<double, double> _data;
        private ChartLineStyle _style;
        private double[] _xs;
        private double[] _ys;
        private int _count;
        // 표시 여부는 SciChart 시리즈가 들고 있는 IsVisible 로 표현한다.
        // ApplyVisibility 로 속성을 설정하는 동안 IsVisibleChanged 가 다시
        // OnSeriesVisibleChanged 로 들어와 VisibilityChanged 가 발생하지 않도록
        // 속성 쓰기 구간을 표시하는 플래그.
        private bool _applying;
        private readonly string _leftAxisId;
        private bool _right;
        // 생성 직후 true. 이 필드는 이 경로의 의도된 표시 여부이며,
        // 실제 시리즈 표시는 포인트가 있을 때만 함께 켜진다(ApplyVisibility).
        private bool _visible = true;
        private readonly PathPalette _palette = new PathPalette();

        internal SciChartXyPath(FastLineRenderableSeries series, ChartLineStyle style, string leftAxisId)
        {
            _series = series;
            _leftAxisId = leftAxisId;
            _data = new XyDataSeries<double, double> { AcceptsUnsortedData = true };
            _series.DataSeries = _data;
            // 리샘플링하지 않고 모든 포인트를 그린다.
            _series.ResamplingMode = global::SciChart.Data.Numerics.ResamplingMode.None;
            _series.IsVisibleChanged += OnSeriesVisibleChanged;
            SetStyle(style);
            ApplyVisibility();
        }

        /// <summary>
        /// 이 경로를 그릴지 여부. 포인트가 설정되어 있어도 이 값이 거짓이면 그리지 않는다.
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

        public bool UseRightAxis
        {
            get { return _right; }
            set
            {
                _right = value;
                // 렌더링 시리즈의 Y축을 바꾸기만 한다.
                _series.YAxisId = value ? SciChartXyChart.RightAxisId : _leftAxisId;
            }
        }

        /// <summary>이 경로가 묶인 Y축 ID.</summary>
        internal string YAxisId { get { return _series.YAxisId; } }

        /// <summary>
        /// 오른쪽 축을 쓰면서 실제로 그려지는 포인트가 있는지.
        /// </summary>
        internal bool IsUsingRightAxis
        {
            get { return _right && _visible && _count > 0; }
        }

        /// <summary>
        /// 이 경로의 이름. <see cref="BaseRenderableSeries.DataSeries"/> 의 이름으로
        /// 들고 있어 따로 두지 않는다.
        /// </summary>
        public string Label
        {
            get { return _data.SeriesName; }
            set { _data.SeriesName = value; }
        }

        public Func<int, string> PointLabel { get; set; }

        /// <summary>
        /// 범례에 넣을지 여부. 시리즈 태그로 표현한다.
        /// </summary>
        public bool InLegend
        {
            get { return _series.Tag != SciChartSurfaceBase.NoLegendTag; }
            set { _series.Tag = value ? null : SciChartSurfaceBase.NoLegendTag; }
        }

        /// <remarks>
        /// <see cref="XyDataSeries{TX,TY}"/> 는 포인트마다 X 와 Y 를 따로 들고 있어 X 가 단조일
        /// 필요가 없다.
        /// 들어온 배열을 그대로 참조한다. 호출자는 반환되면 내용을 바꾸지 않는다.
        /// </remarks>
        public void SetPoints(double[] xs, double[] ys, int count)
        {
            // Null arrays are treated as an empty path rather than an error.
            if (xs == null || ys == null) { count = 0; }
            if (count < 0) { count = 0; }
            // Lengths are only checked when points are kept, so with a count of 0 the arrays may
            // be short or null.
            if (count > 0 && (xs.Length < count || ys.Length < count))
            {
                throw new ArgumentException("count 가 배열 길이보다 큽니다.", "count");
            }

            // The arrays are kept by reference, and Xs and Ys hand out these same arrays.
            _xs = xs;
            _ys = ys;
            _count = count;
            // Clear and Append run inside one suspended update, so the surface redraws once and
            // never shows the empty state.
            using (_data.SuspendUpdates())
            {
                _data.Clear();
                if (count > 0) { _data.Append(SciChartLines.Head(xs, count), SciChartLines.Head(ys, count)); }
            }
            // This runs after the count is stored, so the series only shows when there are points.
            ApplyVisibility();
        }

        /// <summary>
        /// from 부터 count 개의 포인트를 덧붙인다. 지금 가진 포인트에 이어지지 않으면 처음부터 다시 설정한다.
        /// </summary>
        public void AppendPoints(double[] xs, double[] ys, int from, int count)
        {
            if (xs == null || ys == null || from < 0 || count <= 0) { return; }
            // Appending is only valid when from continues exactly where the data series ends. For
            // example, with 100 points held, from 100 and count 20 appends 20 points to reach 120.
            // With from 80 and count 20, the whole path is rebuilt from the first 100 points of
            // the new arrays.
            if (from != _count || _data.Count != _count)
            {
                // SetPoints does the length check for the rebuild case.
                SetPoints(xs, ys, from + count);
                return;
            }
            if (xs.Length < from + count || ys.Length < from + count)
            {
                throw new ArgumentException("from + count 가 배열 길이보다 큽니다.", "count");
            }

            _xs = xs;
            _ys = ys;
            _count = from + count;
            using (_data.SuspendUpdates())
            {
                // Only the new tail goes to the data series; the points already there are left
                // alone.
                _data.Append(new ArraySegment<double>(xs, from, count), new ArraySegment<double>(ys, from, count));
            }
            ApplyVisibility();
        }

        public void SetStyle(ChartLineStyle style)
        {
            // A null style is ignored and the previous style stays in effect.
            if (style == null) { return; }
            _style = style;
            SciChartLines.ApplyStyle(_series, style);
        }

        /// <summary>
        /// from~to 구간 밖의 점을 outside 색으로 그린다.
        /// </summary>
        public void SetEmphasis(int from, int to, Color outside)
        {
            // From and To are inclusive point indices. With From 10 and To 20, points 0 to 9 and
            // 21 onward are drawn in the outside colour.
            _palette.HasEmphasis = true;
            _palette.From = from;
            _palette.To = to;
            _palette.Outside = outside;
            ApplyPalette();
        }

        public void ClearEmphasis()
        {
            _palette.HasEmphasis = false;
            ApplyPalette();
        }

        /// <summary>
        /// Gray is used while no style has been set, which happens when the constructor got a null
        /// style.
        /// </summary>
        internal Color Color { get { return _style == null ? Colors.Gray : _style.Color; } }

        /// <summary>
        /// 지금 그려지는 포인트가 있는지. <see cref="IsVisible"/> 이 거짓이면 포인트가 설정되어 있어도 거짓이다.
        /// </summary>
        internal bool HasPoints { get { return _visible && _count > 0 && _xs != null && _ys != null; } }
        internal double[] Xs { get { return _xs; } }
        internal double[] Ys { get { return _ys; } }
        internal int Count { get { return _count; } }

        /// <remarks>
        /// 비표시를 시리즈의 IsVisible 로 표현한다. 포인트가 없으면 시리즈도 숨긴다.
        /// </remarks>
        private void ApplyVisibility()
        {
            _applying = true;
            try
            {
                // Hiding a path with no points leaves _visible unchanged, so the path shows again
                // once points arrive.
                _series.IsVisible = _visible && _count > 0;
            }
            finally
            {
                _applying = false;
            }
        }

        private void OnSeriesVisibleChanged(object sender, EventArgs e)
        {
            // Only changes made from outside this class, such as the legend toggling the series,
            // reach past this check. They become the new intended visibility and are reported.
            if (_applying || _series.IsVisible == _visible) { return; }
            _visible = _series.IsVisible;
            EventHandler handler = VisibilityChanged;
            if (handler != null) { handler(this, EventArgs.Empty); }
        }

        private void ApplyPalette()
        {
            // A null provider makes the series draw with its own stroke colour again.
            _series.PaletteProvider = _palette.HasEmphasis ? _palette : null;
            // Only the colours changed, so the surface is redrawn without recomputing axis ranges.
            _data.InvalidateParentSurface(RangeMode.None, false);
        }

        private sealed class PathPalette : IStrokePaletteProvider, IPaletteProvider
        {
            internal bool HasEmphasis;
            internal int From;
            internal int To;
            internal Color Outside;

            public void OnBeginSeriesDraw(IRenderableSeries rSeries)
            {
            }

            public Color? OverrideStrokeColor(IRenderableSeries rSeries, int index, IPointMetadata metadata)
            {
                // Null keeps the series' own stroke colour for that point.
                if (!HasEmphasis || (index >= From && index <= To)) { return null; }
                return Outside;
            }
        }
    }
}
