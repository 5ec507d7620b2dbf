/*
 * Declares the logger's lifecycle states and a per-poll record of sequence, time, interval and
 * read duration.
 */
using System;

namespace CalviNex.Logger.Engine {
    public enum LoggerState { Stopped, Connecting, Starting, Running, Reconnecting, Stopping, Faulted }

    /// <summary>一次轮询的记录：序号、时间、间隔与读取耗时。</summary>
    public struct PollRecord { public long Seq; public DateTime Time; public double IntervalMs, ReadMs; }
}
