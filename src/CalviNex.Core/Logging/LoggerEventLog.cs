using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CalviNex.Core.Logging
{
    public enum LogLevel { Info, Warn, Error }

    // One logger event: when it happened, how severe it is, and what happened.
    public sealed class LogEntry
    {
        public LogEntry(DateTime time, LogLevel level, string message)
        {
            Time = time;
            Level = level;
            Message = message;
        }

        public DateTime Time { get; }
        public LogLevel Level { get; }
        public string Message { get; }

        /// <summary>
        /// The level is padded to five characters ("INFO ", "WARN ", "ERROR") so messages start in
        /// the same column.
        /// </summary>
        public string Line { get { return Time.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + Level.ToString().ToUpperInvariant().PadRight(5) + " " + Message; } }
    }

    // Observable event log: recent messages are kept in memory and every message is appended to a
    // daily text file in the data folder's Events subfolder.
    public sealed class LoggerEventLog
    {
        public event Action<LogEntry> Written;

        private readonly object _gate = new object();
        private readonly Queue<LogEntry> _recent = new Queue<LogEntry>();
        private string _folder;
        private const int RecentCapacity = 500;

        public LoggerEventLog(string dataFolder) { SetFolder(dataFolder); }

        public void SetFolder(string dataFolder)
        {
            // A null dataFolder makes Path.Combine throw here, so the constructor throws too.
            lock (_gate) _folder = Path.Combine(dataFolder, "Events");
        }

        public void Info(string message) { Write(LogLevel.Info, message); }
        public void Warn(string message) { Write(LogLevel.Warn, message); }
        public void Error(string message) { Write(LogLevel.Error, message); }

        public LogEntry[] Recent()
        {
            lock (_gate) return _recent.ToArray();
        }

        private void Write(LogLevel level, string message)
        {
            // Local time decides both the timestamp and which daily file the entry goes to.
            LogEntry entry = new LogEntry(DateTime.Now, level, message);
            lock (_gate)
            {
                _recent.Enqueue(entry);
                while (_recent.Count > RecentCapacity) _recent.Dequeue();
                try
                {
                    // The file write stays inside the lock so lines from concurrent writers never
                    // interleave.
                    Directory.CreateDirectory(_folder);
                    File.AppendAllText(Path.Combine(_folder, "events_" + entry.Time.ToString("yyyyMMdd") + ".log"),
                                       entry.Line + Environment.NewLine, Encoding.UTF8);
                }
                catch
                {
                    // the event log must never be the thing that stops logging; the message is still kept in memory
                }
            }
            // Handlers run outside the lock on a local copy, so a slow subscriber never blocks
            // other writers and an unsubscribe cannot cause a null call. A subscriber's exception
            // is swallowed so it never reaches the caller.
            var h = Written;
            if (h != null)
            {
                try { h(entry); } catch { }
            }
        }
    }
}
