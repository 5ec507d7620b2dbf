using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;
using CalviNex.Core.Logging;

namespace CalviNex.Core.Reading;

/// <summary>What one folder scan found.</summary>
public sealed class RecordedFile
{
    public string Path;
    public AvrecHeader Header;
    public long Rows;
    public long Bytes;
    public DateTime StartUtc;
    public DateTime EndUtc;
}

/// <summary>Result of scanning a root folder for recorded files.</summary>
public sealed class LogCatalog
{
    /// <summary>The root the user picked.</summary>
    public string Root { get; private set; }

    /// <summary>Grounded files, ordered by StartUtc.</summary>
    public readonly List<RecordedFile> Files = new();

    /// <summary>Per-file problems that did not fail the whole scan.</summary>
    public readonly List<string> Problems = new();

    /// <summary>
    /// Per-file failures go to Problems and the scan carries on. Only an unreadable root ends it
    /// early. Cancellation is checked once per file and throws.
    /// </summary>
    public static LogCatalog Scan(string root, CancellationToken cancel = default)
    {
        var c = new LogCatalog { Root = root };
        // A blank or missing root gives an empty catalog with no Problems entry.
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return c;

        string[] paths;
        // The search is recursive, so one inaccessible subfolder fails the whole listing. That
        // failure is reported against the root.
        try { paths = Directory.GetFiles(root, "ZaltevexLogData_*.record", SearchOption.AllDirectories); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            c.Problems.Add(root + ": " + ex.Message);
            return c;
        }

        foreach (var path in paths)
        {
            cancel.ThrowIfCancellationRequested();
            try
            {
                long len = new FileInfo(path).Length;
                // Files too short to hold a header are skipped silently, not reported.
                if (len < AvrecHeader.Size) continue;
                var h = AvrecHeader.ReadFile(path);
                long rows = h.RowCount(len);
                // A header-only file has no row to time-stamp, so it is left out.
                if (rows == 0) continue;
                var first = h.FirstRowUtc;
                // EndUtc is the last row's time, first + (rows − 1) × period. For example, 1001
                // rows at 0.5 ms end 500 ms (5,000,000 ticks) after StartUtc.
                c.Files.Add(new RecordedFile
                {
                    Path = path, Header = h, Rows = rows, Bytes = len,
                    StartUtc = first,
                    EndUtc = first.AddTicks(
                        (long)Math.Round((rows - 1) * h.ActualPeriodMs * TimeSpan.TicksPerMillisecond)),
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException)
            {
                c.Problems.Add(path + ": " + ex.Message);
            }
        }
        // Sorting here keeps Files in time order whatever the folder layout.
        c.Files.Sort((a, b) => a.StartUtc.CompareTo(b.StartUtc));
        return c;
    }
}

// --------------------------------------------------------------------------
//  .avrec random-access reader (memory-mapped "plot with pointer")
// --------------------------------------------------------------------------

/// <summary>Read-only view over one .record: header decode + row↔offset math.</summary>
internal sealed class AvrecReader : IDisposable
{
    private readonly MemoryMappedFile _map;
    private readonly MemoryMappedViewAccessor _view;
    private readonly int _rowBytes;

    public AvrecHeader Header { get; }
    public long Rows { get; }

    public AvrecReader(string path)
    {
        // ReadWrite sharing lets a writer keep appending while this view is open.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        try
        {
            Header = AvrecHeader.Read(stream);
            long length = stream.Length;
            // Rows is fixed from the length at open, so rows appended later are not visible.
            Rows = Header.RowCount(length);
            _rowBytes = Header.RowBytes;
            _map = MemoryMappedFile.CreateFromFile(
                stream, null, length, MemoryMappedFileAccess.Read, HandleInheritability.None, false);
            _view = _map.CreateViewAccessor(0, length, MemoryMappedFileAccess.Read);
        }
        catch
        {
            // Once the map exists it owns the stream (leaveOpen is false), so disposing the map
            // closes the stream. Before that, the stream is closed directly.
            if (_map != null) _map.Dispose(); else stream.Dispose();
            throw;
        }
    }

    /// <summary>Copy rows [firstRow, firstRow+count) layout-major into dest[].</summary>
    public void ReadRows(long firstRow, int count, double[] dest)
        => _view.ReadArray(AvrecHeader.Size + firstRow * _rowBytes, dest, 0, count * Header.Columns);

    public void Dispose() { _view.Dispose(); _map.Dispose(); }
}

// --------------------------------------------------------------------------
//  .avsum companion reader (precomputed per-channel min–max per record)
// --------------------------------------------------------------------------

/// <summary>Read-only view over one .avsum; null when absent or incompatible.</summary>
internal sealed class AvsumReader : IDisposable
{
    private readonly MemoryMappedFile _map;
    private readonly MemoryMappedViewAccessor _view;
    private readonly int _recordBytes;

    public int RowsPerRecord { get; }
    public long Records { get; }
    public int ChannelCount { get; }

    private AvsumReader(FileStream stream, AvsumHeader header, long records)
    {
        RowsPerRecord = header.RowsPerRecord;
        ChannelCount = header.ChannelCount;
        Records = records;
        _recordBytes = header.RecordBytes;
        // Only whole records are viewed. A trailing partial record is excluded.
        long validLength = AvsumHeader.Size + records * _recordBytes;
        // The map spans the full file, but the view stops at validLength.
        _map = MemoryMappedFile.CreateFromFile(
            stream, null, stream.Length, MemoryMappedFileAccess.Read, HandleInheritability.None, false);
        _view = _map.CreateViewAccessor(0, validLength, MemoryMappedFileAccess.Read);
    }

    /// <summary>Open for a record, or null when absent/incompatible/torn.</summary>
    public static AvsumReader TryOpen(string recordPath, AvrecHeader record)
    {
        string sum = ZaltevexFileNames.SummaryPathFor(recordPath);
        try
        {
            // A file no longer than its header holds no records.
            if (!File.Exists(sum) || new FileInfo(sum).Length <= AvsumHeader.Size) return null;
            var h = AvsumHeader.ReadFile(sum);
            // A summary from another session, sequence or channel layout is rejected. The caller
            // then gets null.
            if (h.SessionId != record.SessionId || h.FileSequence != record.FileSequence
                || h.ChannelCount != record.ChannelCount || h.RowsPerRecord < 1) return null;
            var stream = new FileStream(sum, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Integer division drops a partial trailing record. For example, 100 bytes after the
            // header at 48 bytes per record gives 2 records.
            long safeRecords = (stream.Length - AvsumHeader.Size) / h.RecordBytes;
            // No reader takes this stream, so it is closed here.
            if (safeRecords <= 0) { stream.Dispose(); return null; }
            // From here the reader's map owns and closes the stream.
            return new AvsumReader(stream, h, safeRecords);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Copy records [first, first+count), layout-major [ch][Min|Max|Mean] doubles, into dest[].</summary>
    public void ReadRecords(long first, int count, double[] dest)
        => _view.ReadArray(AvsumHeader.Size + first * _recordBytes, dest, 0, count * ChannelCount * 3);

    public void Dispose() { _view.Dispose(); _map.Dispose(); }
}

// ==========================================================================
//  Range API (browse reader)
// ==========================================================================

/// <summary>One channel the Range dialog can overlay. <see cref="IsAsync"/> rows carry their envelopes in
/// <see cref="RangeWindow.Stats"/> and have no samples.</summary>
public sealed class RangeChannel
{
    public int Index;
    public string Variable;
    public string Unit;

    /// <summary>True for an async channel's envelope row.</summary>
    public bool IsAsync;

    /// <summary>
    /// Periodic keys are the bare Variable, so this prefix keeps async keys apart.
    /// </summary>
    internal const string AsyncKeyPrefix = "async:";

    /// <summary>Overlay key. Async keys carry an <see cref="AsyncKeyPrefix"/> so they can never
    /// collide with a periodic channel of the same name.</summary>
    public string Key => (IsAsync ? AsyncKeyPrefix : "") + Variable;

    /// <summary>Label for tables, axes and the store — an async row is the same acquired data, suffixed so it is
    /// never confused with the periodic value.</summary>
    public string DisplayName => IsAsync ? Variable + " " + CoreText.Get("Rng_AsyncTag") : Variable;

    /// <summary>Index into <see cref="RangeWindow.Stats"/> when this row is async.</summary>
    internal int AsyncIndex = -1;
}

public sealed class RangeWindow
{
    public RangeReadMode Mode;
    public double GridStart;
    public double GridStep;
    public int Count;
    public double[][] Values;
    public ChannelStats[] Stats;
}

/// <summary>Async-sample overlay sample: time + exact analog value, per channel.</summary>
public sealed class RangeSample
{
    public double Seconds;
    public DateTime TimeUtc;
    public double[] Values;
}
