using System;
using System.Globalization;
using System.IO;

namespace CalviNex.Core.Logging
{
    /// <summary>Path scheme: <c>&lt;root&gt;/YYYY-MM-DD/ZaltevexLogData_MM-dd_HH[-mm[-ss]]&lt;.record|.summary|.async&gt;</c>
    /// Time precision is trimmed to whole
    /// rotate periods; a name already taken by any file of the set gets a numeric suffix.</summary>
    public static class ZaltevexFileNames
    {
        public const string Prefix = "ZaltevexLogData_";
        public const string RecordExtension = ".record";
        public const string SummaryExtension = ".summary";
        public const string AsyncExtension = ".async";
        public const string DateFolderFormat = "yyyy-MM-dd";

        /// <summary>First 8 hex digits of a session id — the label used to tell two
        /// sessions apart.</summary>
        public static string ShortSessionId(Guid id)
        {
            // Format "N" gives 32 hex digits with no hyphens, so this is always 8 characters.
            return id.ToString("N").Substring(0, 8);
        }

        public static string RecordPath(string root, DateTime firstRowLocal, TimeSpan rotatePeriod)
        {
            DateTime stamp = firstRowLocal;
            if (rotatePeriod > TimeSpan.Zero)
            {
                DateTime dayStart = firstRowLocal.Date;
                // Rounds down to a whole number of periods counted from local midnight. Example: a
                // 15-minute period and a first row at 10:37:20 give 10:30:00. A period that does
                // not divide the day restarts at midnight.
                stamp = dayStart.AddTicks((firstRowLocal - dayStart).Ticks / rotatePeriod.Ticks * rotatePeriod.Ticks);
            }
            string timeFormat = "MM-dd_HH";
            // Minutes are named only when the period is not whole hours, and seconds only when it
            // is not whole minutes. Example: 90 s gives "MM-dd_HH-mm-ss". A zero period keeps the
            // exact time but names it to the hour.
            if (rotatePeriod.Ticks % TimeSpan.TicksPerHour != 0) timeFormat += "-mm";
            if (rotatePeriod.Ticks % TimeSpan.TicksPerMinute != 0) timeFormat += "-ss";

            string dir = Path.Combine(root, stamp.ToString(DateFolderFormat, CultureInfo.InvariantCulture));
            string name = Prefix + stamp.ToString(timeFormat, CultureInfo.InvariantCulture);
            string recordPath = Path.Combine(dir, name + RecordExtension);
            int n = 1;
            // All three extensions are checked so a new set never shares a base name with any file
            // of an older set. The suffixes run _1, _2, and so on.
            while (File.Exists(recordPath) || File.Exists(Path.ChangeExtension(recordPath, SummaryExtension))
                || File.Exists(Path.ChangeExtension(recordPath, AsyncExtension)))
                recordPath = Path.Combine(dir, name + "_" + n++ + RecordExtension);
            return recordPath;
        }

        public static string SummaryPathFor(string recordPath)
        {
            return Path.ChangeExtension(recordPath, SummaryExtension);
        }

        public static string AsyncPathFor(string recordPath)
        {
            return Path.ChangeExtension(recordPath, AsyncExtension);
        }
    }
}
