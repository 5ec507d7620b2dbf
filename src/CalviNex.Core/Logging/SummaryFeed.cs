/*
 * Holds, under one lock, the per-interval summaries the logger adds and hands out copies to
 * readers. Each Add stores its bucket in a 600-slot ring indexed by sequence number, folds it into
 * a trend series that halves its resolution when full, and adds it to the session totals.
 * BeginSession must come before Add: it bumps the generation and reallocates every array.
 * EndSession makes later Adds no-ops while the data stays readable.
 */
using System;
using System.Collections.Generic;

namespace CalviNex.Core.Logging
{
    /// <summary>로거가 내보는 요약 한 건.</summary>
    public sealed class SummaryBucket
    {
        public long Seq;
        public DateTime Utc;
        public double[] Min;
        public double[] Max;
        public double[] Mean;
        public long[] Count;
    }

    /// <summary>세션 전체 구간의 채널별 통계.</summary>
    public sealed class SummaryTotals
    {
        public double[] Min;
        public double[] Max;
        public double[] Mean;
    }

    /// <summary>요약 자료의 세대와 채널 구성.</summary>
    public sealed class SummaryFeedInfo
    {
        /// <summary>
        /// Changes with every BeginSession. A reader that sees a new value knows the sequence
        /// numbers and arrays were reset.
        /// </summary>
        public long Generation;
        public IList<ChannelConfig> Channels;
        public DateTime StartedUtc;
        public bool Ended;
        /// <summary>
        /// The highest sequence number added so far, or 0 before any Add.
        /// </summary>
        public long LastSeq;
    }

    /// <summary>
    /// 로거가 요약에 채워 넘기는 자료.
    ///
    /// 최근 창은 <see cref="CopyRecent"/>가 SEQ 순으로 묶음(시각·구간 최솟값·최댓값·평균)을 복사해서 돌려준다.
    /// 묶음은 복사본으로만 노출하므로 보기는 보고 있는 순간에 값이 바뀌는 일이 없다.
    /// </summary>
    public sealed class SummaryFeed
    {
        public const int RecentCapacity = 600;

        /// <summary>
        /// The trend holds at most this many points. When full, pairs of points are merged.
        /// </summary>
        public const int TrendCapacity = 4096;

        private readonly object _gate = new object();

        private ChannelConfig[] _channels = new ChannelConfig[0];
        private long _generation;
        private DateTime _startedUtc;
        private bool _ended;
        /// <summary>
        /// The channel count. Every per-channel array is flattened as [point or slot * _n +
        /// channel].
        /// </summary>
        private int _n;

        private long _seq;
        private DateTime[] _rUtc;
        private double[] _rMin, _rMax, _rMean;
        /// <summary>
        /// Ring storage: slot seq % RecentCapacity, with each slot holding _n entries.
        /// </summary>
        private long[] _rCnt;

        private int _tCount;    // 채워진 점 수 (TrendCapacity 이하)
        private int _tFill;     // 마지막 점에 합쳐진 버킷 수
        private int _tSpan = 1; // 점 하나가 합친 버킷 수 (재압축으로 2배씩 늘어난다)
        private DateTime[] _tUtc;
        private double[] _tMin, _tMax, _tSum;
        private long[] _tCnt;

        /// <summary>
        /// Session totals keep sums rather than means, so the mean is _sSum / _sCnt.
        /// </summary>
        private double[] _sMin, _sMax, _sSum;
        private long[] _sCnt;

        /// <summary>
        /// The channel list is copied, so the caller can change its own list afterwards. For 3
        /// channels, each ring array has 1800 entries and each trend array 12288.
        /// </summary>
        public void BeginSession(IList<ChannelConfig> channels, DateTime startedUtc)
        {
            var n = channels.Count;
            lock (_gate)
            {
                _generation++;
                _channels = new ChannelConfig[n];
                for (int i = 0; i < n; i++) _channels[i] = channels[i];
                _startedUtc = startedUtc;
                _ended = false;

                _n = n;
                _seq = 0;
                _rUtc = new DateTime[RecentCapacity];
                _rMin = new double[RecentCapacity * n];
                _rMax = new double[RecentCapacity * n];
                _rMean = new double[RecentCapacity * n];
                _rCnt = new long[RecentCapacity * n];

                _tCount = 0;
                _tFill = 0;
                _tSpan = 1;
                _tUtc = new DateTime[TrendCapacity];
                _tMin = new double[TrendCapacity * n];
                _tMax = new double[TrendCapacity * n];
                _tSum = new double[TrendCapacity * n];
                _tCnt = new long[TrendCapacity * n];

                _sMin = new double[n];
                _sMax = new double[n];
                _sSum = new double[n];
                _sCnt = new long[n];
                // The infinity sentinels are replaced by the first real min and max.
                for (int i = 0; i < n; i++) { _sMin[i] = double.PositiveInfinity; _sMax[i] = double.NegativeInfinity; }
            }
        }

        public void EndSession()
        {
            lock (_gate) _ended = true;
        }

        /// <summary>
        /// minMaxMean is laid out as triples per channel: min0, max0, mean0, min1, and so on. Data
        /// that comes before a session, after it ended, or with arrays that are too short is
        /// dropped silently.
        /// </summary>
        public void Add(DateTime utc, double[] minMaxMean, long[] counts)
        {
            lock (_gate)
            {
                var n = _n;
                if (_ended || _rUtc == null || minMaxMean.Length < n * 3 || counts.Length < n) return;

                // Pre-incremented, so the first bucket is seq 1 in slot 1. Seq 600 goes to slot 0,
                // and seq 601 overwrites slot 1.
                var slot = (int)(++_seq % RecentCapacity);
                _rUtc[slot] = utc;
                for (int i = 0; i < n; i++)
                {
                    var at = slot * n + i;
                    _rMin[at] = minMaxMean[i * 3 + 0];
                    _rMax[at] = minMaxMean[i * 3 + 1];
                    _rMean[at] = minMaxMean[i * 3 + 2];
                    _rCnt[at] = counts[i];
                }

                // A new trend point starts when there is none yet or when the last one already
                // holds _tSpan buckets.
                if (_tCount == 0 || _tFill == _tSpan)
                {
                    // Halving happens only when the array is full and the last point is complete,
                    // so 4096 points become 2048 and the span doubles.
                    if (_tCount == TrendCapacity) HalveTrend();
                    var p = _tCount++;
                    _tUtc[p] = utc;
                    for (int i = 0; i < n; i++) ClearPoint(p * n + i);
                    _tFill = 0;
                }

                var last = _tCount - 1;
                for (int i = 0; i < n; i++)
                {
                    var c = counts[i];
                    // A zero count leaves the trend and totals untouched for that channel,
                    // although the ring above still stored the bucket.
                    if (c <= 0) continue;
                    var lo = minMaxMean[i * 3 + 0];
                    var hi = minMaxMean[i * 3 + 1];
                    // For example, a mean of 2 over 10 samples and a mean of 5 over 30 samples
                    // give (20 + 150) / 40 = 4.25, rather than the plain average of 3.5.
                    var sum = minMaxMean[i * 3 + 2] * c; // 평균이 아니라 합으로 더한다

                    var pt = last * n + i;
                    if (lo < _tMin[pt]) _tMin[pt] = lo;
                    if (hi > _tMax[pt]) _tMax[pt] = hi;
                    _tSum[pt] += sum;
                    _tCnt[pt] += c;

                    if (lo < _sMin[i]) _sMin[i] = lo;
                    if (hi > _sMax[i]) _sMax[i] = hi;
                    _sSum[i] += sum;
                    _sCnt[i] += c;
                }
                // Counts buckets, not samples, so a bucket where every count is zero still uses up
                // a place in the point.
                _tFill++;
            }
        }

        public SummaryFeedInfo GetInfo()
        {
            lock (_gate)
                return new SummaryFeedInfo
                {
                    Generation = _generation,
                    Channels = (ChannelConfig[])_channels.Clone(),
                    StartedUtc = _startedUtc,
                    Ended = _ended,
                    LastSeq = _seq,
                };
        }

        /// <summary>
        /// SEQ 순으로 복사해서 돌려준다. <paramref name="afterSeq"/>보다 뒤이고 창 안에 남아 있는 것만.
        /// 창은 링 슬롯에 덮어쓰므로 덮인 것은 없는 것과 같다.
        /// </summary>
        public long CopyRecent(long afterSeq, List<SummaryBucket> into)
        {
            lock (_gate)
            {
                var n = _n;
                // Starts after afterSeq but never before the oldest slot still in the ring. With
                // seq 1000 and afterSeq 100, copying starts at 401.
                var from = Math.Max(Math.Max(afterSeq + 1, _seq - RecentCapacity + 1), 1);
                for (var seq = from; seq <= _seq; seq++)
                {
                    var slot = (int)(seq % RecentCapacity);
                    var b = new SummaryBucket
                    {
                        Seq = seq,
                        Utc = _rUtc[slot],
                        Min = new double[n],
                        Max = new double[n],
                        Mean = new double[n],
                        Count = new long[n],
                    };
                    Array.Copy(_rMin, slot * n, b.Min, 0, n);
                    Array.Copy(_rMax, slot * n, b.Max, 0, n);
                    Array.Copy(_rMean, slot * n, b.Mean, 0, n);
                    Array.Copy(_rCnt, slot * n, b.Count, 0, n);
                    into.Add(b);
                }
                // The caller passes this back as afterSeq next time. It should also compare
                // Generation, since a new session restarts seq at 0.
                return _seq;
            }
        }

        public SummaryTotals CopyTotals()
        {
            lock (_gate)
            {
                var n = _n;
                var t = new SummaryTotals { Min = new double[n], Max = new double[n], Mean = new double[n] };
                for (int i = 0; i < n; i++)
                {
                    // A channel with no samples reports NaN rather than the infinity sentinels or
                    // 0 / 0.
                    var has = _sCnt[i] > 0;
                    t.Min[i] = has ? _sMin[i] : double.NaN;
                    t.Max[i] = has ? _sMax[i] : double.NaN;
                    t.Mean[i] = has ? _sSum[i] / _sCnt[i] : double.NaN;
                }
                return t;
            }
        }

        /// <summary>추세 점 중 채널 하나만 복사한다.</summary>
        public void CopyTrend(int channel, List<SummaryPoint> into)
        {
            lock (_gate)
            {
                // An out-of-range channel adds nothing to the list.
                if (channel < 0 || channel >= _n) return;
                for (int p = 0; p < _tCount; p++) into.Add(Point(p, channel));
            }
        }

        public double[][] TrendMeans(int maxPoints)
        {
            lock (_gate)
            {
                var n = _n;
                // step is ceil(_tCount / maxPoints), and maxPoints must be positive. With 1000
                // points and maxPoints 300, step is 4, giving 250 means.
                var step = Math.Max(1, (_tCount + maxPoints - 1) / maxPoints);
                var m = (_tCount + step - 1) / step;
                var means = new double[n][];
                for (int i = 0; i < n; i++) means[i] = new double[m];
                for (int g = 0; g < m; g++)
                    for (int i = 0; i < n; i++)
                    {
                        double sum = 0;
                        long cnt = 0;
                        // The last group may hold fewer than step points. Sums and counts are
                        // pooled, so the mean is weighted by sample count.
                        for (int p = g * step; p < Math.Min(_tCount, (g + 1) * step); p++)
                        {
                            sum += _tSum[p * n + i];
                            cnt += _tCnt[p * n + i];
                        }
                        means[i][g] = cnt > 0 ? sum / cnt : double.NaN;
                    }
                return means;
            }
        }

        public int TrendSpan { get { lock (_gate) return _tSpan; } }

        private SummaryPoint Point(int p, int c)
        {
            // Called with _gate already held by CopyTrend.
            var at = p * _n + c;
            var has = _tCnt[at] > 0;
            return new SummaryPoint
            {
                Utc = _tUtc[p],
                Min = has ? _tMin[at] : double.NaN,
                Max = has ? _tMax[at] : double.NaN,
                Mean = has ? _tSum[at] / _tCnt[at] : double.NaN,
            };
        }

        private void ClearPoint(int i)
        {
            // Resets a point to the same sentinels that BeginSession gives the totals, so the
            // first merge sets real values.
            _tMin[i] = double.PositiveInfinity; _tMax[i] = double.NegativeInfinity; _tSum[i] = 0; _tCnt[i] = 0;
        }

        /// <summary>점 두 개를 하나로 합쳐 점 수를 절반으로 줄인다(같은 간격 유지). 이미 추출된 복사본은 영향이 없다.</summary>
        private void HalveTrend()
        {
            var n = _n;
            // Merges pairs 0 and 1 into 0, 2 and 3 into 1, and so on. TrendCapacity is even, so no
            // point is left over. Each merged point keeps the earlier point's time.
            var half = _tCount / 2;
            for (int p = 0; p < half; p++)
            {
                var a = 2 * p;
                var b = 2 * p + 1;
                _tUtc[p] = _tUtc[a];
                for (int i = 0; i < n; i++)
                {
                    var ia = a * n + i;
                    var ib = b * n + i;
                    var ip = p * n + i;
                    var min = Math.Min(_tMin[ia], _tMin[ib]);
                    var max = Math.Max(_tMax[ia], _tMax[ib]);
                    var sum = _tSum[ia] + _tSum[ib];
                    var cnt = _tCnt[ia] + _tCnt[ib];
                    _tMin[ip] = min; _tMax[ip] = max; _tSum[ip] = sum; _tCnt[ip] = cnt;
                }
            }
            _tCount = half;
            // After the first halving each point spans 2 buckets, after the second 4, and so on.
            _tSpan *= 2;
        }
    }
}
