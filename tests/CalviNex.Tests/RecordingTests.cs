/*
 * Writes small recordings by hand and reads them back through the catalog, range reader, exporter
 * and verifier, and also checks file naming and retention. WriteRecording produces one .record
 * file with predictable values, optionally with a run of NaN rows, so every expected reading can
 * be computed from the row index. Async files are written with AsyncWriter, either beside a
 * recording or alone. The verifier and retention tests alter files on disk to check what gets
 * flagged or deleted.
 */
using System;
using System.IO;
using System.Linq;
using CalviNex.Core.Logging;
using CalviNex.Core.Reading;
using Xunit;

namespace CalviNex.Tests;

/// <summary>A folder of its own below the temp path, deleted afterwards.</summary>
sealed class TempDir : IDisposable
{
    /// <summary>
    /// A GUID in the name keeps tests that run in parallel from sharing a folder.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "CalviNexTests_" + Guid.NewGuid().ToString("N"));
    public TempDir() => Directory.CreateDirectory(Dir);
    public string this[string name] => Path.Combine(Dir, name);
    /// <summary>
    /// Cleanup swallows IOException, so a file still held open does not fail the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
}

public class RecordingTests
{
    /// <summary>
    /// A fixed start keeps the expected times exact. The shared Session id ties recordings and
    /// async files together.
    /// </summary>
    static readonly DateTime Start = new DateTime(2026, 1, 2, 3, 0, 0, DateTimeKind.Utc);
    static readonly Guid Session = Guid.NewGuid();

    // Rows every 10 ms from controller time 1000, the file starting at row from; column c holds row * c, or the time for a TIME channel.
    static string WriteRecording(string root, int from, int rows, int gapFrom, int gapRows, params string[] vars)
    {
        var first = Start.AddMilliseconds(10 * from);
        // Both the first-row time and the controller time advance 10 ms per row of from, so a
        // continuing file lands on the same grid.
        var h = new AvrecHeader { RequestedPeriodMs = 10, ActualPeriodMs = 10, SessionId = Session, FirstRowUtc = first, FirstRowControllerTime = 1000 + 10 * from };
        foreach (var v in vars) h.Channels.Add(new ChannelConfig(v, "mm"));
        var path = ZaltevexFileNames.RecordPath(root, first.ToLocalTime(), TimeSpan.FromHours(1));
        using var w = new AvrecWriter(path, h);
        var row = new double[h.Columns];
        for (int i = from; i < from + rows; i++)
        {
            double t = 1000 + 10 * i;
            // A gap writes gapRows NaN rows from time t at 10 ms steps in one call, then moves the
            // loop past them.
            if (i == gapFrom) { w.WriteNanRows(t, 10, gapRows); i += gapRows - 1; continue; }
            row[0] = t;
            // Column 0 is controller time; for example, row 5 with channels A and B holds 1050, 5
            // and 10.
            for (int c = 1; c < row.Length; c++) row[c] = vars[c - 1] == "TIME" ? t : i * c;
            w.WriteRows(row, 0, 1);
        }
        return path;
    }

    [Fact]
    public void Viewer_reads_and_exports_a_recording()
    {
        using var t = new TempDir();
        // 200 rows from controller time 1000, with rows 110 to 129 NaN.
        var path = WriteRecording(t.Dir, 0, 200, 110, 20, "A", "B");
        // DcT0 of 1000 ties the async times to the recording: 1500 and 1600 fall at 0.5 s and 0.6
        // s, which are rows 50 and 60.
        var ah = new AsyncHeader { AsyncIntervalMs = 100, DcPeriodMs = 10, DcT0 = 1000, SessionId = Session };
        ah.Channels.Add(new ChannelConfig("S", "V"));
        using (var aw = new AsyncWriter(ZaltevexFileNames.AsyncPathFor(path), ah))
        {
            aw.WriteRow(1500, 1501, 0, 1, new[] { 7.0 }, 0);
            aw.WriteRow(1600, 1601, 0, 1, new[] { 8.0 }, 0);
        }

        var foreign = t["ZaltevexLogData_foreign.record"];
        // A file matching the recording name pattern but with a zeroed header is reported as a
        // problem and kept out of the catalog.
        File.WriteAllBytes(foreign, new byte[AvrecHeader.Size + 100]);

        var cat = LogCatalog.Scan(t.Dir);
        var file = Assert.Single(cat.Files);
        Assert.StartsWith(foreign + ": ", Assert.Single(cat.Problems));
        Assert.Equal(200, file.Rows);
        // The last row, 199, lies 1990 ms after the start.
        Assert.Equal(Start.AddMilliseconds(1990), file.EndUtc);

        using var range = LogRange.Open(cat.Files);
        Assert.Empty(range.Problems);
        Assert.Equal(new[] { "A", "B", "S (async)" }, range.Channels.Select(c => c.DisplayName));
        Assert.Equal(1.99, range.DurationSeconds, 9);

        var w = range.Read(0, 1.99, 1000, new[] { 0, 2 });
        Assert.Equal(RangeReadMode.Raw, w.Mode);
        Assert.Equal(5, w.Values[0][5]);
        Assert.True(double.IsNaN(w.Values[0][115]));
        // The count is 180 because the 20 NaN rows are left out of the statistics.
        Assert.Equal((0.0, 199.0, 180L), (w.Stats[0].Min, w.Stats[0].Max, w.Stats[0].Count));
        // The async channel holds its last value: row 55 shows 7 from 1500, and row 70 shows 8
        // from 1600. Row 90, 300 ms after the last async row, is past the hold window and reads
        // NaN.
        Assert.Equal(7, w.Values[1][55]);
        Assert.Equal(8, w.Values[1][70]);
        Assert.True(double.IsNaN(w.Values[1][90])); // past the hold window
        var wide = range.Read(0, 1.99, 1, new[] { 0 }); // one pixel: min/max taken from the summary file
        Assert.Equal(RangeReadMode.MinMaxFromSummary, wide.Mode);
        Assert.Equal(new[] { 0.0, 199 }, wide.Values[0]);

        // Reading every 10th row gives 20 samples; sample 3 is row 30, and sample 11 is row 110,
        // inside the gap.
        var s = range.ReadSamples(0, 1.99, new[] { 0 }, 10);
        Assert.Equal(20, s.Count);
        Assert.Equal(30, s.Values[0][3]);
        Assert.True(double.IsNaN(s.Values[0][11]));

        var stats = range.Statistics(0, 1.99, new[] { 0, 1 });
        // B holds row·2, so its max is 398.
        Assert.Equal((0.0, 199.0, 398.0), (stats[0].Min, stats[0].Max, stats[1].Max));
        // Rows 0 to 99 average 49.5.
        Assert.Equal(49.5, range.Statistics(0, 0.99, new[] { 0 })[0].Mean, 9);

        // At 0.5 s, which is row 50, A is 50, B is 100 and S is the 7 written at exactly 1500.
        var at = range.SampleAt(0.5, new[] { 0, 1, 2 });
        Assert.Equal(new[] { 50.0, 100, 7 }, at.Values);
        Assert.Equal(Start.AddMilliseconds(500), at.TimeUtc);

        var csv = t["out.csv"];
        // Export returns the 200 data rows; the file gets one header line on top.
        Assert.Equal(200, CsvExporter.Export(range, 0, range.DurationSeconds, new[] { 0, 1, 2 }, csv));
        var lines = File.ReadAllLines(csv);
        Assert.Equal(201, lines.Length);
        Assert.Equal("LocalTime,TIME,A (mm),B (mm),S (async) (V)", lines[0]);
        // Row 50 carries the async 7, but row 51 leaves that column empty, so the export does not
        // hold async values forward as Read does. Gap row 110 keeps its TIME and leaves the rest
        // blank.
        Assert.EndsWith(",1500,50,100,7", lines[51]);
        Assert.EndsWith(",1510,51,102,", lines[52]);
        Assert.EndsWith(",2100,,,", lines[111]);

        // A continuing file read at one slot per row; its 120 rows end on a time that truncation would lose.
        WriteRecording(t.Dir, 200, 120, -1, 0, "A", "B");
        using var both = LogRange.Open(LogCatalog.Scan(t.Dir).Files);
        var all = both.ReadSamples(0, both.DurationSeconds, new[] { 0 }, 1);
        Assert.Equal(320, all.Count);
        // Across both files, every row's A equals its index everywhere outside the NaN run.
        Assert.All(Enumerable.Range(0, 320).Where(k => k < 110 || k >= 130), k => Assert.Equal(k, all.Values[0][k]));
    }

    [Fact]
    public void Async_file_round_trips_scalar_and_vector_columns()
    {
        using var t = new TempDir();
        var h = new AsyncHeader { AsyncIntervalMs = 50, DcPeriodMs = 1, DcT0 = 5, SessionId = Session, FileSequence = 3 };
        h.Channels.Add(new ChannelConfig("S", "V"));
        h.Channels.Add(new ChannelConfig("VEC", "mm") { Type = AsyncKind.Vector, Index1 = 2, Size = 3 });
        using (var w = new AsyncWriter(t["a.async"], h))
        {
            // The last argument is where the row's values start, so the second row skips its
            // leading 0 and stores 5 to 8.
            w.WriteRow(10, 11, 123456789L, 0.5, new[] { 1.0, 2, 3, 4 }, 0);
            w.WriteRow(60, 62, 987654321L, 0.7, new[] { 0, 5.0, 6, 7, 8 }, 1);
        }
        var d = AsyncReader.ReadFile(t["a.async"]);
        Assert.Equal(2, d.Rows);
        Assert.Equal((3, Session, 50.0), (d.Header.FileSequence, d.Header.SessionId, d.Header.AsyncIntervalMs));
        // A vector of Size 3 starting at Index1 2 expands to three columns, VEC(2) through VEC(4).
        Assert.Equal(new[] { "S", "VEC(2)", "VEC(3)", "VEC(4)" }, d.Header.Columns.Select(c => c.Variable));
        Assert.Equal(new[] { 10.0, 60 }, d.TimeStart);
        Assert.Equal(new[] { 11.0, 62 }, d.TimeEnd);
        Assert.Equal(new[] { 123456789L, 987654321L }, d.UtcTicks);
        Assert.Equal(new[] { 0.5, 0.7 }, d.ReadMs);
        // Column 3 is VEC(4), holding 4 and then 8.
        Assert.Equal(new[] { 4.0, 8 }, d.Values[3]);
    }

    [Fact]
    public void Verifier_passes_a_good_recording_and_flags_a_damaged_one()
    {
        using var t = new TempDir();
        // 50 rows with columns A and TIME, with rows 10 to 14 NaN.
        var path = WriteRecording(t.Dir, 0, 50, 10, 5, "A", "TIME");
        var good = AvrecVerifier.VerifyFolder(t.Dir);
        Assert.Equal((0, 50L, 5L), (good.Problems, good.TotalRows, good.TotalNanRows));

        using (var fs = new FileStream(path, FileMode.Open))
        {
            // Each row is 24 bytes (controller time, A, TIME), so offset +16 is row 20's TIME
            // value; zeroing it breaks its match with the row time.
            fs.Position = AvrecHeader.Size + 20 * 24 + 16; // row 20's TIME check column
            fs.Write(BitConverter.GetBytes(0.0));
            fs.Position = fs.Length;
            // Three bytes past the last whole row are counted as trailing bytes.
            fs.Write(new byte[3]);
        }
        var f = AvrecVerifier.VerifyFile(path);
        // The altered TIME shows up as a torn row, not as a bad step.
        Assert.Equal((1L, 3L, 0L), (f.TornRows, f.TrailingBytes, f.BadSteps));
        Assert.Equal(1, AvrecVerifier.VerifyFolder(t.Dir).Problems);
    }

    [Theory]
    [InlineData(true, false, "01-01")]
    [InlineData(false, true, "01-01,01-02")]
    public void Retention_deletes_oldest_groups_by_age_or_size(bool byAge, bool bySize, string expected)
    {
        using var t = new TempDir();
        var now = DateTime.UtcNow;
        string Put(string day, string ext, int ageDays)
        {
            // Writes one 1000-byte file per call in a day folder, with its write time set ageDays
            // back.
            var p = Path.Combine(t.Dir, "2026-" + day, "ZaltevexLogData_" + day + "_00" + ext);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllBytes(p, new byte[1000]);
            File.SetLastWriteTimeUtc(p, now.AddDays(-ageDays));
            return p;
        }
        Put("01-01", ".record", 40);
        Put("01-01", ".summary", 40);
        Put("01-02", ".record", 10);
        // The active file is the oldest of all, yet it is passed as protected below.
        var active = Put("01-03", ".record", 50);
        var log = new System.Collections.Generic.List<string>();

        // The size limit is 1500 bytes expressed in GB. From 4000 bytes, deleting the 40-day group
        // (2000 bytes) leaves 2000, still over the limit, so the 10-day group goes too. By age
        // with a 30-day limit, only the 40-day group is old enough.
        var r = RetentionPolicy.Run(t.Dir, byAge, 30, bySize, 1500 / 1073741824.0, new[] { active }, now, log.Add);

        // Characters 16 to 20 of the name identify the group. The 40-day group's two files yield a
        // single entry.
        Assert.Equal(expected.Split(','), r.Deleted.Select(p => Path.GetFileName(p).Substring(16, 5)));
        Assert.Equal(4000, r.FolderBytesBefore);
        Assert.True(File.Exists(active));
        // The emptied day folder is removed along with its files.
        Assert.False(Directory.Exists(t["2026-01-01"]));
        Assert.All(log, m => Assert.StartsWith("Retention: deleted", m));
    }

    [Theory]
    [InlineData(60, "ZaltevexLogData_03-04_10")]
    [InlineData(15, "ZaltevexLogData_03-04_10-45")]
    [InlineData(0.5, "ZaltevexLogData_03-04_10-47-00")]
    public void Record_path_is_trimmed_to_the_rotate_period(double minutes, string name)
    {
        using var t = new TempDir();
        var at = new DateTime(2026, 3, 4, 10, 47, 12);
        // 10:47:12 is trimmed down to the rotation period: 60 minutes keeps only the hour, 15
        // minutes rounds down to 45, and half a minute keeps whole seconds, 47-00.
        var p = ZaltevexFileNames.RecordPath(t.Dir, at, TimeSpan.FromMinutes(minutes));
        Assert.Equal(Path.Combine(t.Dir, "2026-03-04", name + ".record"), p);

        Directory.CreateDirectory(Path.GetDirectoryName(p));
        File.WriteAllText(p, "");
        // An async companion alone is enough to make the _1 name taken, so the next path gets _2.
        File.WriteAllText(ZaltevexFileNames.AsyncPathFor(p.Replace(".record", "_1.record")), "");
        Assert.EndsWith(name + "_2.record", ZaltevexFileNames.RecordPath(t.Dir, at, TimeSpan.FromMinutes(minutes)));
    }
}
