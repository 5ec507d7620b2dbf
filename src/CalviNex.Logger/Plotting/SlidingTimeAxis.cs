using System;
using System.Windows;
using DevExpress.Xpf.Charts;
using Range = DevExpress.Xpf.Charts.Range;

namespace CalviNex.Logger.Plotting
{
    /// <summary>
    /// Cyclogram time-axis window/grid manager:
    ///
    ///   • Applies the window [min, max] to the axis' whole range, only
    ///     when either end has changed.
    ///   • Grid spacing chosen to the window length, and reapplied only
    ///     when the chosen step changes (10s / 30s / 1min / 2min / ... / 1day).
    /// </summary>
    internal sealed class SlidingTimeAxis
    {
        /// <summary>
        /// Fit picks the finest step with span / step ≤ 6. A 300 s span skips 10 s (30 labels) and
        /// 30 s (10 labels) and settles on 1 min (5 labels).
        /// </summary>
        private const int MaxTimeLabels = 6;

        public SlidingTimeAxis(AxisX2D axis)
        {
            _axis = axis;
        }

        /// <summary>
        /// Applies the window [min, max] with a step auto-sized to the
        /// range length.
        /// </summary>
        public void Fit(DateTime min, DateTime max, int rangeSeconds)
        {
            // Keep at least a one-minute span.
            if ((max - min).TotalSeconds < 60)
                min = max.AddSeconds(-60);

            // The 1-minute range uses the 10 s step, the 10-minute range the
            // 1 min step; any other span takes the finest step that keeps
            // the label count within budget.
            int want;
            if (rangeSeconds == 60)
                want = 0;
            else if (rangeSeconds == 600)
                want = 2;
            else
            {
                double span = (max - min).TotalSeconds;
                want = 0;
                // Stops at the last entry, so spans longer than six days still get the 1-day step
                // instead of running off the table.
                while (want < TimeSteps.Length - 1
                       && span / TimeSteps[want].seconds > MaxTimeLabels)
                    want++;
            }

            // _step starts at -1, which matches no index, so the first call always installs scale
            // options and a label pattern.
            if (want != _step)
            {
                _step = want;
                _axis.DateTimeScaleOptions = new ContinuousDateTimeScaleOptions
                {
                    AutoGrid = false,
                    GridAlignment = TimeSteps[want].alignment,
                    GridSpacing = TimeSteps[want].spacing
                };
                // Day-aligned ticks all fall on 00:00, so the date is added to tell them apart.
                _axis.Label.TextPattern = TimeSteps[want].alignment
                    == DateTimeGridAlignment.Day
                    ? "{A:MM-dd HH:mm}"
                    : "{A:HH:mm:ss}";
            }

            if (min != _min || max != _max)
            {
                _min = min;
                _max = max;
                // A side margin of 0 lets the plotted line reach both axis edges.
                _axis.WholeRange = new Range
                {
                    MinValue = min,
                    MaxValue = max,
                    SideMarginsValue = 0d
                };
            }
        }

        // Increasing granularity → increasing reach, from 10 seconds up to
        // one day.
        private static readonly (DateTimeGridAlignment alignment, int spacing, double seconds)[] TimeSteps =
        {
            (DateTimeGridAlignment.Second, 10, 10),
            (DateTimeGridAlignment.Second, 30, 30),
            (DateTimeGridAlignment.Minute, 1, 60),
            (DateTimeGridAlignment.Minute, 2, 120),
            (DateTimeGridAlignment.Minute, 5, 300),
            (DateTimeGridAlignment.Minute, 10, 600),
            (DateTimeGridAlignment.Minute, 15, 900),
            (DateTimeGridAlignment.Minute, 30, 1800),
            (DateTimeGridAlignment.Hour, 1, 3600),
            (DateTimeGridAlignment.Hour, 2, 7200),
            (DateTimeGridAlignment.Hour, 3, 10800),
            (DateTimeGridAlignment.Hour, 6, 21600),
            (DateTimeGridAlignment.Hour, 12, 43200),
            (DateTimeGridAlignment.Day, 1, 86400),
        };

        private readonly AxisX2D _axis;
        private DateTime _min;
        private DateTime _max;
        private int _step = -1;
    }
}
