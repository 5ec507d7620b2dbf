using System;
using System.Collections.Generic;
using System.Globalization;
using SciChart.Charting.Numerics.TickProviders;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Axes.LabelProviders;
using SciChart.Data.Model;

namespace Chart.SciChartBackend
{
    /// <summary>
    /// Clock time of an X axis whose values are seconds since <see cref="Origin"/>. The tick
    /// provider records the step of the ticks it placed; the label provider writes as many
    /// decimals as that step needs, and the cursor labels <see cref="CursorDecimals"/>.
    /// </summary>
    internal sealed class ClockAxis
    {
        // Tick steps in seconds, from a millisecond to a day.
        private static readonly double[] Steps =
        {
            0.001, 0.002, 0.005, 0.01, 0.02, 0.05, 0.1, 0.2, 0.5,
            1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800,
            3600, 7200, 10800, 21600, 43200, 86400,
        };

        internal ClockAxis(DateTime origin, int cursorDecimals)
        {
            Origin = origin;
            CursorDecimals = cursorDecimals;
        }

        internal DateTime Origin { get; }

        internal int CursorDecimals { get; }

        /// <summary>Step of the ticks last placed, in seconds.</summary>
        internal double Step { get; set; } = 1;

        internal int StepDecimals
        {
            // Decimals just fine enough for the step: 0.005 gives ceil(2.301) = 3, and 0.1 gives
            // 1. The 1e-9 stops a log that lands a hair above a whole number from adding a
            // decimal. Steps of a second or more give 0.
            get { return Step >= 1 ? 0 : (int)Math.Ceiling(-Math.Log10(Step) - 1e-9); }
        }

        /// <summary>The smallest step of at least <paramref name="seconds"/>; whole days beyond a day.</summary>
        internal static double StepFor(double seconds)
        {
            foreach (double step in Steps)
            {
                if (step >= seconds)
                    return step;
            }
            // Beyond a day, round up to whole days. For example, 100000 s gives 2 days, which is
            // 172800 s.
            return Math.Ceiling(seconds / 86400) * 86400;
        }

        /// <summary>The clock time <paramref name="seconds"/> after the origin, as HH:mm:ss with up to 7 decimals.</summary>
        internal string Format(double seconds, int decimals)
        {
            // A DateTime tick is 100 ns, so 7 decimals is the finest the "f" specifiers can show.
            decimals = Math.Max(0, Math.Min(7, decimals));
            // Rounded to whole ticks. For example, 1.5 s is 15,000,000 ticks after Origin.
            DateTime time = Origin.AddTicks((long)Math.Round(seconds * TimeSpan.TicksPerSecond));
            return time.ToString(decimals == 0 ? "HH:mm:ss" : "HH:mm:ss." + new string('f', decimals), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Ticks on whole steps of the wall clock, about one per <see cref="PixelsPerTick"/> of the axis.</summary>
    internal sealed class ClockTickProvider : NumericTickProvider
    {
        private const double PixelsPerTick = 100;

        private readonly ClockAxis _clock;
        private readonly NumericAxis _axis;

        internal ClockTickProvider(ClockAxis clock, NumericAxis axis)
        {
            _clock = clock;
            _axis = axis;
        }

        public override double[] GetMajorTicks(IAxisParams axis)
        {
            var range = axis.VisibleRange as DoubleRange;
            var calculator = _axis.GetCurrentCoordinateCalculator();
            // An axis not yet measured, or an empty or reversed range, gets no ticks at all.
            if (range == null || calculator == null || !(calculator.Size > 0) || !(range.Max > range.Min))
                return Array.Empty<double>();

            // The step covers the seconds shown in 100 pixels. For example, 60 s over 600 px is 10
            // s per 100 px, so the step is 10.
            double step = ClockAxis.StepFor((range.Max - range.Min) * PixelsPerTick / calculator.Size);
            // Recorded here so that the labels of these ticks take their decimals from this step.
            _clock.Step = step;

            // Seconds of the day at the origin, so that ticks fall on whole clock steps.
            double offset = _clock.Origin.TimeOfDay.TotalSeconds;
            // Ticks sit on multiples of the step in time of day. With origin 10:00:07 and step 5,
            // offset is 36007 and range.Min 0 gives n = 7202. The first tick is then 3 s, which is
            // 10:00:10.
            double first = Math.Ceiling((range.Min + offset) / step);
            var ticks = new List<double>();
            for (double n = first; n * step - offset <= range.Max; n++)
                ticks.Add(n * step - offset);
            return ticks.ToArray();
        }
    }

    /// <summary>Axis and cursor labels as clock time.</summary>
    internal sealed class ClockLabelProvider : NumericLabelProvider
    {
        private readonly ClockAxis _clock;

        internal ClockLabelProvider(ClockAxis clock)
        {
            _clock = clock;
        }

        public override string FormatLabel(IComparable dataValue)
        {
            // Decimals follow the step recorded by the last GetMajorTicks.
            return _clock.Format(Convert.ToDouble(dataValue, CultureInfo.InvariantCulture), _clock.StepDecimals);
        }

        public override string FormatCursorLabel(IComparable dataValue)
        {
            // Cursor labels keep the fixed CursorDecimals, whatever the zoom.
            return _clock.Format(Convert.ToDouble(dataValue, CultureInfo.InvariantCulture), _clock.CursorDecimals);
        }
    }
}
