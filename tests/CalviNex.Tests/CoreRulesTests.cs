/*
 * Exercises the core library's rules without a controller. Settings files are saved with
 * explanatory comments and load back unchanged, and validation reports exactly one message per
 * broken rule. The clock-step detector, summary feed, spectrum, link model and throughput
 * classifier are checked against hand-computed numbers. Each test builds its own inputs, and the
 * file-based tests work inside a TempDir that removes its folder when disposed, so no state is
 * shared between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalviNex.Core.Analysis;
using CalviNex.Core.Diagnostics;
using CalviNex.Core.Logging;
using Xunit;

namespace CalviNex.Tests;

public class CoreRulesTests
{
    [Fact]
    public void Config_saves_with_comments_and_loads_back()
    {
        using var t = new TempDir();
        var cfg = LoggerConfig.CreateDefault();
        cfg.ConnectionType = LoggerConfig.SimulatorConnection;
        cfg.DataFolder = t["data"];
        cfg.AsyncChannels.Add(new ChannelConfig("VEC", "mm") { Type = AsyncKind.Vector, Index1 = 2, Size = 3 });
        // The "cfg/" subfolder does not exist beforehand, because TempDir creates only its top
        // folder, so SaveConfig has to create it.
        var path = t["cfg/" + SettingsStore.ConfigFileName];
        SettingsStore.SaveConfig(path, cfg);
        var text = File.ReadAllText(path);
        Assert.Contains("<!-- ZALTEVEX Logger configuration.", text);
        Assert.Contains("<!-- Sampling period in milliseconds. -->", text);
        Assert.DoesNotContain("!!", text);

        var back = SettingsStore.LoadOrCreateConfig(path);
        Assert.Equal(3, back.AsyncChannels[0].Size);
        // Saving the loaded config again must give byte-identical text. This means every field,
        // including the vector's Index1 and Size, survives the round trip, and the comments are
        // regenerated rather than repeated.
        SettingsStore.SaveConfig(t["again.xml"], back);
        Assert.Equal(text, File.ReadAllText(t["again.xml"]));

        // A path with no file yields the default config and also writes it out; the default's
        // first channel is FPOS(0).
        var created = SettingsStore.LoadOrCreateConfig(t["new.xml"]);
        Assert.True(File.Exists(t["new.xml"]));
        Assert.Equal("FPOS(0)", created.Channels[0].Variable);
    }

    [Fact]
    public void Malformed_config_gives_a_readable_error()
    {
        using var t = new TempDir();
        File.WriteAllText(t["bad.xml"], "<LoggerConfig><PeriodMs>abc</PeriodMs></LoggerConfig>");
        var e = Assert.Throws<InvalidDataException>(() => SettingsStore.LoadOrCreateConfig(t["bad.xml"]));
        // The message names only the file, not its full path, and the parser's own detail follows
        // a fixed prefix.
        Assert.StartsWith("The settings file bad.xml could not be read: ", e.Message);
    }

    /// <summary>
    /// Each entry breaks one rule of the default config. The default holds two channels, so adding
    /// 22 gives 2 + 22 + TIME = 25 columns, one over the limit of 24. Channel index 1 is reported
    /// as column 3 because TIME is column 1.
    /// </summary>
    static readonly Dictionary<string, Action<LoggerConfig>> Breaks = new()
    {
        ["none"] = c => { },
        ["simulator without ip"] = c => { c.ConnectionType = "simulator"; c.ControllerIp = ""; },
        ["connection"] = c => c.ConnectionType = "Serial",
        ["no channels"] = c => c.Channels.Clear(),
        ["too many"] = c => c.Channels.AddRange(Enumerable.Range(0, 22).Select(i => new ChannelConfig("X" + i, ""))),
        ["comma"] = c => c.Channels[1].Variable = "A,B",
        ["rotate"] = c => c.FileRotateMinutes = 7,
        ["poll"] = c => c.PollIntervalMs = 5,
        ["async interval"] = c => { c.AsyncIntervalMs = 150; c.AsyncChannels.Add(new ChannelConfig("S", "")); },
        ["async size"] = c => c.AsyncChannels.Add(new ChannelConfig("V", "") { Type = AsyncKind.Vector, Index1 = 0, Size = 1 }),
        ["async index2"] = c => c.AsyncChannels.Add(new ChannelConfig("S", "") { Index2 = 1 }),
        ["async name"] = c => c.AsyncChannels.Add(new ChannelConfig("A.B", "") { Index1 = 1 }),
        ["header"] = c => c.Channels.AddRange(Enumerable.Range(0, 21).Select(i => new ChannelConfig(new string('X', 200), ""))),
    };

    /// <summary>
    /// "none" and "simulator without ip" must pass, because a simulator connection needs no
    /// address. The header case adds 21 channels with 200-character names; with the 2 defaults and
    /// TIME that makes exactly 24 columns, so only the 4096-byte header limit trips. The async
    /// interval case relies on the default poll interval of 100 ms, as its message shows.
    /// </summary>
    [Theory]
    [InlineData("none", null)]
    [InlineData("simulator without ip", null)]
    [InlineData("connection", "Connection type must be Ethernet or Simulator.")]
    [InlineData("no channels", "No channels are configured")]
    [InlineData("too many", "at most 24 columns including TIME, but 25 are configured")]
    [InlineData("comma", "Column 3: the variable must not contain commas")]
    [InlineData("rotate", "File rotation of 7 minutes")]
    [InlineData("poll", "poll interval must be between 10 and 1000")]
    [InlineData("async interval", "Async interval 150 ms does not fit poll interval 100 ms")]
    [InlineData("async size", "Async channel 1: a vector needs 2 to 256 elements.")]
    [InlineData("async index2", "Async channel 1: a second index needs a first index.")]
    [InlineData("async name", "Async channel 1: an indexed or vector variable must be a plain name")]
    [InlineData("header", "header bytes, but a recording header holds 4096")]
    public void Validate_reports_each_broken_rule(string broken, string message)
    {
        var cfg = LoggerConfig.CreateDefault();
        Breaks[broken](cfg);
        var errors = cfg.Validate();
        // Assert.Single also proves that no other rule fires alongside the broken one.
        if (message == null) Assert.Empty(errors);
        else Assert.Contains(message, Assert.Single(errors));
    }

    [Fact]
    public void Header_size_is_the_bytes_the_channel_list_needs()
    {
        var one = new List<ChannelConfig> { new ChannelConfig("FPOS(0)", "mm") };
        var two = new List<ChannelConfig>(one) { new ChannelConfig("FVEL(0)", "mm/s") };
        // "FVEL(0)" and "mm/s" are 7 and 4 characters; with a one-byte length prefix each, they
        // add 13 bytes.
        Assert.Equal(AvrecHeader.MeasureSize(one) + 13, AvrecHeader.MeasureSize(two));   // two length-prefixed strings
    }

    [Fact]
    public void Clock_step_needs_a_confirming_sample()
    {
        var d = new ClockStepDetector();
        var t0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Feed passes controller time i and a wall time of t0 + i + jumpMs, so jumpMs is that
        // sample's clock offset from the controller.
        ClockStep Feed(int i, double jumpMs) => d.Feed(t0.AddMilliseconds(i + jumpMs), i);
        Assert.Null(Feed(0, 0));
        Assert.Null(Feed(1, 0));
        Assert.Null(Feed(2, 300)); // a single outlier
        Assert.Null(Feed(3, 0));   // back: jitter, not a step
        Assert.Null(Feed(4, 500));
        Assert.Null(Feed(5, 800)); // moved again: still pending
        // Sample 6, at offset 805, confirms sample 5's offset of 800, so the step is dated at
        // sample 5. BeforeUtc is sample 5's time on the old clock (t0 + 5 ms), AfterUtc is its
        // wall time (t0 + 805 ms), and DeltaMs is the 800 ms between them.
        var step = Feed(6, 805);
        Assert.Equal(800, step.DeltaMs, 0.1); // offsets are ticks as doubles: sub-ms rounding
        Assert.Equal(t0.AddMilliseconds(805), step.AfterUtc);
        Assert.Equal(t0.AddMilliseconds(5), step.BeforeUtc, TimeSpan.FromMilliseconds(0.1));
        // Offset 800 is now the baseline, so another sample at that offset reports no new step.
        Assert.Null(Feed(7, 800));
    }

    [Fact]
    public void Summary_feed_keeps_recent_window_totals_and_trend()
    {
        var f = new SummaryFeed();
        var t0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Each Add carries min, max and mean for A and then for B, plus one sample count per
        // channel. B's count is always zero.
        f.BeginSession(new[] { new ChannelConfig("A", ""), new ChannelConfig("B", "") }, t0);
        // One bucket more than the trend can hold forces the trend to halve its resolution.
        int total = SummaryFeed.TrendCapacity + 1;
        for (int i = 1; i <= total; i++)
            f.Add(t0.AddSeconds(i), new[] { i, i + 1, i + 0.5, 0, 0, 0 }, new[] { i == 2 ? 3L : 1L, 0 });

        var recent = new List<SummaryBucket>();
        // CopyRecent returns the last sequence number and appends only the buckets after the one
        // given, here the final three.
        Assert.Equal(total, f.CopyRecent(total - 3, recent));
        Assert.Equal(new long[] { total - 2, total - 1, total }, recent.Select(b => b.Seq));
        recent.Clear();
        // From 0, the recent ring gives back only its capacity of newest buckets, so the oldest
        // returned is total - RecentCapacity + 1.
        f.CopyRecent(0, recent);
        Assert.Equal(SummaryFeed.RecentCapacity, recent.Count);
        Assert.Equal(total - SummaryFeed.RecentCapacity + 1, recent[0].Seq);

        var totals = f.CopyTotals();
        Assert.Equal((1.0, total + 1.0), (totals.Min[0], totals.Max[0]));
        // Totals weight each bucket's mean by its count. Bucket 2 counts 3 and every other bucket
        // counts 1, giving total + 2 samples. B has no samples, so its mean is NaN rather than
        // zero.
        Assert.Equal((1.5 + 2.5 * 3 + Enumerable.Range(3, total - 2).Sum(i => i + 0.5)) / (total + 2), totals.Mean[0], 9);
        Assert.True(double.IsNaN(totals.Mean[1]));

        var trend = new List<SummaryPoint>();
        f.CopyTrend(0, trend);
        // After the overflow each trend point covers two buckets, giving TrendCapacity / 2 + 1
        // points.
        Assert.Equal(2, f.TrendSpan);
        Assert.Equal(SummaryFeed.TrendCapacity / 2 + 1, trend.Count);
        // The first point merges buckets 1 and 2: min 1, max 3, the first bucket's time, and the
        // count-weighted mean (1.5 + 2.5·3) / 4 = 2.25.
        Assert.Equal((1.0, 3.0, t0.AddSeconds(1)), (trend[0].Min, trend[0].Max, trend[0].Utc));
        Assert.Equal((1.5 + 2.5 * 3) / 4, trend[0].Mean, 9);

        f.EndSession();
        // An Add after EndSession is ignored, so the last sequence number stays at total.
        f.Add(t0, new double[6], new long[2]);
        Assert.Equal(total, f.GetInfo().LastSeq);
    }

    [Theory]
    [InlineData(true, 50)]
    [InlineData(false, 0)]
    public void Spectrum_finds_a_sine(bool removeDc, double peakHz)
    {
        // 1024 samples at 1 ms of a 50 Hz sine with amplitude 2, riding on an offset of 3.
        var x = Enumerable.Range(0, 1024).Select(i => 3 + 2 * Math.Sin(2 * Math.PI * 50 * i / 1000.0)).ToArray();
        var r = Spectrum.Compute(x, 0, x.Length, 0.001, FftWindow.Hann, removeDc, false);
        Assert.InRange(r.PeakHz, peakHz - r.BinHz, peakHz + r.BinHz);
        // With DC removed, the peak is the 50 Hz line near amplitude 2; without removal, the 0 Hz
        // bin near 3 wins. Bins are 1000/1024 ≈ 0.98 Hz apart, so 50 Hz falls between two bins,
        // which the lower bounds allow for.
        Assert.InRange(r.PeakValue, removeDc ? 1.7 : 2.9, removeDc ? 2.05 : 3.05);
        x[7] = double.NaN;
        // A single NaN in the range makes Compute return null instead of a spectrum.
        Assert.Null(Spectrum.Compute(x, 0, x.Length, 0.001, FftWindow.Hann, removeDc, false));
    }

    /// <summary>
    /// Builds one row of the given width with a single timing, the shape that LinkModel.Fit takes.
    /// </summary>
    static ReadSizeResult Size(int columns, double ms) => new ReadSizeResult { Rows = 1, Columns = columns, Ms = TimingStat.From(new[] { ms }) };

    [Fact]
    public void Link_model_fits_fixed_cost_and_slope()
    {
        var m = LinkModel.Fit(new[] { Size(125, 2.5), Size(250, 3.0), Size(500, 4.0) }, 1, false);
        Assert.Equal((2.0, 0.5), (Math.Round(m.FixedMs, 9), Math.Round(m.MsPerKb, 9)));
        // Two rows of 250 columns are 4 KB, so the chunk takes 2 + 0.5·4 ms, plus the 1 passed as
        // Fit's second argument.
        Assert.Equal(2 + 0.5 * 4 + 1, m.ChunkMs(2, 250), 9);
        var origin = LinkModel.Fit(new[] { Size(125, 0.5), Size(250, 1.5) }, 0, false); // negative intercept: fit through zero
        // A free line through (1 KB, 0.5 ms) and (2 KB, 1.5 ms) would cross at -0.5 ms, so the
        // slope is refit through zero: (1·0.5 + 2·1.5) / (1 + 4) = 0.7.
        Assert.Equal((0.0, 0.7), (origin.FixedMs, Math.Round(origin.MsPerKb, 9)));
        // A single size gives no slope, so Fit rejects it.
        Assert.Throws<ArgumentException>(() => LinkModel.Fit(new[] { Size(125, 1) }, 0, false));
    }

    [Theory]
    [InlineData(100000, 20, DiagLevel.Ok)]
    [InlineData(100000, 60, DiagLevel.Caution)]
    [InlineData(100000, 80, DiagLevel.Risk)]
    [InlineData(100000, 0, DiagLevel.Note)]
    [InlineData(400, 20, DiagLevel.Risk)] // the ring holds too little to ride out a poll
    public void Throughput_classifies_headroom_and_ring(int xarrSize, double pollReadMs, DiagLevel level)
    {
        // With a 100 ms poll, a 20 ms read rates Ok, 60 ms Caution and 80 ms Risk, while a zero
        // read time rates only a Note.
        Assert.Equal(level, ThroughputModel.Measured(1, 3, xarrSize, 100, pollReadMs).Level);
    }
}
