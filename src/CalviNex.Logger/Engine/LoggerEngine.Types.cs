using System;
using System.Runtime.InteropServices;
using System.Threading;
using CalviNex.Core;
using CalviNex.Core.Logging;

namespace CalviNex.Logger.Engine
{
    // UTC wall-clock time read through GetSystemTimePreciseAsFileTime, which
    // has a much finer resolution than the default system tick.
    internal static class PreciseClock
    {
        [DllImport("kernel32.dll")]
        private static extern void GetSystemTimePreciseAsFileTime(out long fileTime);

        public static DateTime UtcNow
        {
            get
            {
                long ft;
                GetSystemTimePreciseAsFileTime(out ft);
                // FILETIME counts 100 ns ticks since 1601 UTC; the result has DateTimeKind.Utc.
                return DateTime.FromFileTimeUtc(ft);
            }
        }
    }

    // Higher-resolution wait between polls.
    //
    // Windows only wakes a normal thread at the system tick resolution, so a
    // plain wait can overshoot by part of a tick. A high-resolution waitable
    // timer (CREATE_WAITABLE_TIMER_HIGH_RESOLUTION) wakes more precisely.
    // Where the timer cannot be created, a plain wait is used instead.
    internal sealed class PrecisionWait : IDisposable
    {
        private const uint CreateWaitableTimerHighResolution = 0x00000002;
        private const uint TimerAllAccess = 0x001F0003;

        private readonly ManualResetEventSlim _stop;
        private readonly TimerHandle _timer;
        private readonly WaitHandle[] _handles;

        public PrecisionWait(ManualResetEventSlim stop)
        {
            _stop = stop;
            Microsoft.Win32.SafeHandles.SafeWaitHandle timer =
                CreateWaitableTimerExW(IntPtr.Zero, null, CreateWaitableTimerHighResolution,
                                       TimerAllAccess);
            // When the high-resolution timer cannot be created, _timer and _handles stay null, so
            // HighResolution is false and Wait always uses the stop event alone.
            if (timer.IsInvalid)
            {
                timer.Dispose();
                return;
            }
            _timer = new TimerHandle(timer);
            _handles = new WaitHandle[] { _stop.WaitHandle, _timer };
        }

        public bool HighResolution { get { return _timer != null; } }

        // Waits about `ms` milliseconds, or until the stop event is set.
        public void Wait(double ms)
        {
            // Zero or negative durations return at once without checking the stop event.
            if (ms <= 0) return;
            if (_timer != null)
            {
                // For example, 2.5 ms gives -25000; a negative due time makes the timer relative
                // to now rather than absolute.
                long due = -(long)(ms * 10000.0);   // relative, 100 ns units
                if (SetWaitableTimer(_timer.SafeWaitHandle, ref due, 0,
                                     IntPtr.Zero, IntPtr.Zero, false))
                {
                    // The stop event sits first, so setting it ends the wait early. The extra 1000
                    // ms bounds the wait if the timer never signals, e.g. 2.5 ms allows up to 1002
                    // ms.
                    WaitHandle.WaitAny(_handles, (int)ms + 1000);
                    return;
                }
            }
            // Rounding up keeps the plain wait from returning before `ms`; 0.3 ms becomes a 1 ms
            // wait.
            _stop.Wait((int)Math.Ceiling(ms));
        }

        public void Dispose()
        {
            // Only the timer is released here; the stop event is passed in by the caller and is
            // not disposed.
            if (_timer != null) _timer.Dispose();
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Microsoft.Win32.SafeHandles.SafeWaitHandle
            CreateWaitableTimerExW(IntPtr attributes, string name, uint flags,
                                   uint access);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetWaitableTimer(
            Microsoft.Win32.SafeHandles.SafeWaitHandle timer, ref long dueTime,
            int period, IntPtr completion, IntPtr arg, bool resume);

        private sealed class TimerHandle : WaitHandle
        {
            public TimerHandle(Microsoft.Win32.SafeHandles.SafeWaitHandle h)
            {
                // Wrapping the timer in a WaitHandle lets it go into WaitAny next to the stop
                // event, and disposing it closes the timer handle.
                SafeWaitHandle = h;
            }
        }
    }

    // Command-line options understood by the logger.
    public sealed class LoggerOptions
    {
        // Optional configuration path.
        public string ConfigPath;

        // Test hooks (0 = disabled)
        public int RotateSeconds = 0;        // rotate files every N seconds
        public int StallEverySeconds = 0;    // stall the poll thread every N seconds
        public int StallMs = 0;              // ...for N ms
    }

    // Snapshot of everything the UI may display.
    public sealed class LoggerStatus
    {
        public LoggerState State;
        public string Controller;
        public double PeriodMs;
        public int RingColumns;

        public long SamplesRead;
        public long LostSamples;
        public long GuardedSamples;
        public long DroppedSamples;
        public long Gaps;
        public long PaddedRows;
        public long RowsWritten;
        public long FilesOpened;
        public long WriteErrors;
        public int QueueCount;
        public int PoolFree;
        public int PoolSize;

        public double LastPollMs;
        public double MaxPollMs;
        public double MaxLatenessMs;

        public CurrentFileInfo CurrentFileInfo;

        public double PollIntervalMs;       // configured poll period
        public int FileRotateMinutes;       // configured rotation
        public long ReadBytes;
        public long ReadTicks;
        public long ReadCalls;
        public int AsyncChannels;
        public int AsyncIntervalMs;
        public long AsyncRows;
        public long AsyncRowsWritten;
        public long AsyncRowsDropped;
        public long AsyncReadErrors;
        public double LastAsyncMs;          // duration of the last async read
        public double MaxAsyncMs;
        public double LastAsyncSkewMs;
        public double MaxAsyncSkewMs;

        public string LastError;
        public DateTime? StartedLocal;
        public int Sessions;
    }

    // Latest batch of asynchronously read channel values, for the Signals page.
    public sealed class AsyncLatest
    {
        public long Seq;
        public ChannelConfig[] Channels;
        public int IntervalMs;
        public double[] Values;
        public double[] Min;
        public double[] Max;
        public double[] Mean;
        public DateTime Utc;
        public double ReadMs;
    }
}
