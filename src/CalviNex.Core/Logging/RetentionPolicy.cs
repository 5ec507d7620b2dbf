/*
 * Recursively finds prefixed log files with a .record, .summary or .async extension and groups
 * files that share a path without extension. Groups are deleted whole, oldest first: first those
 * past the age limit, then more until the total fits the size limit. A group is skipped if any of
 * its files is in the active list. Afterwards, empty date-named folders directly under the root
 * are removed. The Result reports the bytes before and after, plus the deleted and failed paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CalviNex.Core.Logging
{
    /// <summary>
    /// 보관 기간/용량 정리. 같은 이름(확장자 제외)의 파일들을 한 그룹으로 묶어 오래된 순으로 지운다.
    /// 녹화 중인 세션은 활성 세션의 경로를 제외 목록으로 받아 건드리지 않는다.
    /// </summary>
    public static class RetentionPolicy
    {
        /// <summary>
        /// The byte totals cover only the matched log files, not everything in the folder.
        /// </summary>
        public sealed class Result
        {
            public long FolderBytesBefore;
            public long FolderBytesAfter;
            public readonly List<string> Deleted = new List<string>();
            public readonly List<string> Failed = new List<string>();
        }

        private sealed class Group
        {
            public string BasePath;
            public readonly List<FileInfo> Files = new List<FileInfo>();
            public long Bytes;
            /// <summary>
            /// The newest write time among the group's files. It starts at DateTime.MinValue, so
            /// the first file always raises it.
            /// </summary>
            public DateTime LastWriteUtc;
        }

        public static Result Run(string root, bool byAge, int maxAgeDays, bool bySize, double maxGb,
            ICollection<string> activePaths, DateTime nowUtc, Action<string> log)
        {
            var result = new Result();
            // A missing root yields zero totals and empty lists.
            if (!Directory.Exists(root)) return result;

            // Paths are normalized to full paths and compared ignoring case, matching the grouping
            // keys. Null entries are dropped.
            var active = new HashSet<string>((activePaths ?? new string[0]).Where(p => p != null).Select(Normalize),
                StringComparer.OrdinalIgnoreCase);

            var groups = new Dictionary<string, Group>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in SafeEnumerate(root))
            {
                var ext = Path.GetExtension(path);
                if (!ext.Equals(".record", StringComparison.OrdinalIgnoreCase)
                    && !ext.Equals(".summary", StringComparison.OrdinalIgnoreCase)
                    && !ext.Equals(".async", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!Path.GetFileName(path).StartsWith("ZaltevexLogData_", StringComparison.OrdinalIgnoreCase)) continue;
                FileInfo fi;
                // Refresh and Exists skip files that vanished since listing. Any exception also
                // skips the file instead of aborting the run.
                try { fi = new FileInfo(path); fi.Refresh(); if (!fi.Exists) continue; }
                catch { continue; }
                // For example, a .record and a .summary file with the same base name in one folder
                // share this key.
                var key = Normalize(Path.ChangeExtension(path, null));
                Group g;
                if (!groups.TryGetValue(key, out g)) { g = new Group { BasePath = key }; groups[key] = g; }
                g.Files.Add(fi);
                g.Bytes += fi.Length;
                if (fi.LastWriteTimeUtc > g.LastWriteUtc) g.LastWriteUtc = fi.LastWriteTimeUtc;
            }

            var used = groups.Values.Sum(g => g.Bytes);
            result.FolderBytesBefore = used;

            // A group is protected if any one of its files is active.
            Func<Group, bool> isActive = g => g.Files.Any(f => active.Contains(Normalize(f.FullName)));
            // Ordered oldest first. The path tiebreak makes the order stable between runs.
            var orderedOld = groups.Values.OrderBy(g => g.LastWriteUtc).ThenBy(g => g.BasePath, StringComparer.OrdinalIgnoreCase).ToList();

            if (byAge && maxAgeDays > 0)
            {
                var cutoff = nowUtc.AddDays(-maxAgeDays);
                // ToList snapshots the candidates because orderedOld is modified inside the loop.
                // A group that fails to delete stays in orderedOld and is tried again by the size
                // pass.
                foreach (var g in orderedOld.Where(g => g.LastWriteUtc < cutoff && !isActive(g)).ToList())
                    if (Delete(g, CoreText.Format("Ret_ReasonAge", maxAgeDays), result, log)) { used -= g.Bytes; orderedOld.Remove(g); }
            }

            if (bySize && maxGb > 0)
            {
                // For example, 100 GB gives 107374182400 bytes.
                var limit = (long)(maxGb * 1024 * 1024 * 1024);
                foreach (var g in orderedOld)
                {
                    // Because the groups are oldest first, only the oldest groups needed to get
                    // under the limit are removed.
                    if (used <= limit) break;
                    if (isActive(g)) continue;
                    // Sizes are logged in GiB, dividing by 2^30.
                    if (Delete(g, CoreText.Format("Ret_ReasonSize", used / 1073741824.0, maxGb), result, log)) used -= g.Bytes;
                }
                // Reached when the remaining groups are active or failed to delete.
                if (used > limit && log != null) log(CoreText.Format("Ret_LimitNotMet", used / 1073741824.0, maxGb));
            }

            // An estimate: scanned sizes minus the sizes of deleted groups, with no rescan.
            result.FolderBytesAfter = used;
            RemoveEmptyDateFolders(root);
            return result;
        }

        private static bool Delete(Group g, string reason, Result result, Action<string> log)
        {
            var ok = true;
            // The key sorts .record files to 0 and every other file to 1, so the record file goes
            // first.
            foreach (var f in g.Files.OrderBy(x => !x.Extension.Equals(".record", StringComparison.OrdinalIgnoreCase) ? 1 : 0))
            {
                // The first failure stops the group and returns false, so the caller keeps the
                // whole group's bytes counted. Files deleted before the failure stay deleted.
                try { f.Delete(); }
                catch (Exception e)
                {
                    ok = false;
                    result.Failed.Add(f.FullName);
                    if (log != null) log(CoreText.Format("Ret_DeleteFailed", f.FullName, e.Message));
                    break;
                }
            }
            if (ok)
            {
                result.Deleted.Add(g.BasePath);
                if (log != null) log(CoreText.Format("Ret_Deleted", g.BasePath, g.Bytes / 1048576.0, reason));
            }
            return ok;
        }

        private static IEnumerable<string> SafeEnumerate(string root)
        {
            // An explicit stack makes this a depth-first walk without recursion. Files are yielded
            // lazily while the caller iterates.
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var dir = stack.Pop();
                string[] files = new string[0], dirs = new string[0];
                // An unreadable directory yields nothing instead of ending the enumeration.
                try { files = Directory.GetFiles(dir, "ZaltevexLogData_*"); } catch { }
                try { dirs = Directory.GetDirectories(dir); } catch { }
                foreach (var f in files) yield return f;
                foreach (var d in dirs) stack.Push(d);
            }
        }

        private static void RemoveEmptyDateFolders(string root)
        {
            try
            {
                // Only top-level folders whose name parses exactly as yyyy-MM-dd are considered,
                // and deeper folders are left alone.
                foreach (var dir in Directory.GetDirectories(root))
                {
                    var name = Path.GetFileName(dir);
                    DateTime parsed;
                    if (DateTime.TryParseExact(name, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                        TryRemoveEmpty(dir);
                }
            }
            catch { }
        }

        private static void TryRemoveEmpty(string dir)
        {
            // A non-recursive delete of a folder that is empty at the moment of checking. A
            // failure, for example a file appearing in between, is ignored.
            try { if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); } catch { }
        }

        /// <summary>
        /// Converts to a full path so relative and absolute spellings of the same file compare
        /// equal.
        /// </summary>
        private static string Normalize(string p) { return Path.GetFullPath(p); }
    }
}
