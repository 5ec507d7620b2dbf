/*
 * Adds up the byte lengths of files matching "ZaltevexLogData_*" anywhere under a folder,
 * returning 0 for a blank or missing folder. BytesPerGb is the divisor for expressing that total
 * in gigabytes.
 */
using System.IO;

namespace CalviNex.Logger.Services
{
    internal static class DataFolderUsage
    {
        public const double BytesPerGb = 1024.0 * 1024 * 1024;

        public static long Bytes(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return 0;
            long total = 0;
            foreach (string path in Directory.EnumerateFiles(
                         folder, "ZaltevexLogData_*", SearchOption.AllDirectories))
            {
                // An exception while reading one file's length skips only that file and keeps the
                // running total.
                try { total += new FileInfo(path).Length; }
                catch { /* file vanished mid-scan */ }
            }
            return total;
        }
    }
}
