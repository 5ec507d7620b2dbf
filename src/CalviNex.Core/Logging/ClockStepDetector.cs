using System;

namespace CalviNex.Core.Logging
{
    /// <summary>A system-clock step: <see cref="DeltaMs"/> is the jump (positive =
    /// forward); <see cref="AfterUtc"/> is the first stamp taken after the step, and
    /// <see cref="BeforeUtc"/> is that stamp moved back by the jump.</summary>
    public sealed class ClockStep
    {
        public ClockStep(double deltaMs, DateTime afterUtc) { DeltaMs = deltaMs; AfterUtc = afterUtc; }
        public double DeltaMs { get; }
        public DateTime AfterUtc { get; }
        /// <summary>
        /// Ticks are rounded from milliseconds: DeltaMs 250 subtracts 2,500,000 ticks, and a
        /// backward (negative) step puts BeforeUtc later than AfterUtc.
        /// </summary>
        public DateTime BeforeUtc { get { return AfterUtc.AddTicks(-(long)Math.Round(DeltaMs * TimeSpan.TicksPerMillisecond)); } }
    }

    /// <summary>Step detection compares (UTC clock) − (controller time): while both
    /// advance the difference is a constant offset, and a clock step is an offset jump
    /// of at least <see cref="MinStepMs"/>, confirmed by a second sample within
    /// <see cref="ConfirmMs"/> of the first.</summary>
    public sealed class ClockStepDetector
    {
        public const double MinStepMs = 100;
        // A real step stays within this of the offset it produced.
        public const double ConfirmMs = 20;

        private double _offsetMs = double.NaN;
        private double _pendingMs = double.NaN;
        private DateTime _pendingUtc;

        public void Reset() { _offsetMs = double.NaN; _pendingMs = double.NaN; }

        /// <summary>Feed one row's WriteTime (UTC) and controller clock (ms).</summary>
        public ClockStep Feed(DateTime stampUtc, double controllerTimeMs)
        {
            // This is milliseconds since the DateTime epoch minus controller milliseconds. Only
            // differences between offsets are used, so the epoch cancels out.
            double offset = stampUtc.Ticks / (double)TimeSpan.TicksPerMillisecond - controllerTimeMs;
            // Any comparison with NaN is false, so the first sample needs this explicit check to
            // seed the offset. Changes under MinStepMs just follow slow drift.
            if (double.IsNaN(_offsetMs) || Math.Abs(offset - _offsetMs) < MinStepMs)
            {
                _offsetMs = offset;
                // A second confirming sample that does not follow the pending jump
                // means the change was jitter, not a step.
                _pendingMs = double.NaN;
                return null;
            }
            // Without the NaN check, the first outlier would fall through and build a step from a
            // NaN pending value.
            if (double.IsNaN(_pendingMs) || Math.Abs(offset - _pendingMs) > ConfirmMs)
            {
                // First outlier (or one that moved again): wait for the next sample.
                // Never step the offset from a single reading.
                _pendingMs = offset;
                _pendingUtc = stampUtc;
                return null;
            }
            // The jump is measured at the first outlier, and that outlier's stamp marks where the
            // step took effect.
            var step = new ClockStep(_pendingMs - _offsetMs, _pendingUtc);
            _offsetMs = offset;
            _pendingMs = double.NaN;
            return step;
        }
    }
}
