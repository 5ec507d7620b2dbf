/*
 * Exercises the viewer through string formatting, a save-and-load round trip of analysis settings,
 * and an FFT of a sine that is written to a record file and read back through the catalog. Each
 * test gets its own temporary directory, and xUnit disposes it after the test.
 */
using System;
using System.IO;
using System.Linq;
using CalviNex.Core.Analysis;
using CalviNex.Core.Logging;
using CalviNex.Core.Reading;
using CalviNex.Viewer;
using Xunit;

namespace CalviNex.Tests;

public sealed class ViewerTests : IDisposable
{
    readonly TempDir _temp = new TempDir();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void TextsComeFromTheViewerStringTable()
    {
        Assert.Equal("Chart 2", Loc.Format("Signals_Group", 2));
        Assert.Equal("2 file(s), 1.5 s, read in 30 ms", Loc.Format("State_Ready", 2, 1.5, 30L));
    }

    [Fact]
    public void AnalysisTabsAreKeptBetweenRuns()
    {
        var settings = new ViewerSettings { ValueDecimals = 3 };
        var fft = settings.NewChannel();
        fft.Type = AnalysisType.FFT;
        fft.Files.Add(Path.Combine("2026-01-02", "ZaltevexLogData_01-02_10.record"));
        fft.Signals.Add(new SignalSetting { Chart = 2, ChannelKey = "FPOS(0)", Preprocess = Preprocess.Derivative });
        fft.Signals.Add(new SignalSetting { ChannelKey = "FVEL(0)" });
        fft.FftSpans.Add(new FftSpanSetting { Start = new DateTime(2026, 1, 2, 10, 0, 1), End = new DateTime(2026, 1, 2, 10, 0, 3) });
        settings.Channels.Add(fft);
        settings.OpenChannels.Add(fft.Id);
        settings.ActiveChannel = fft.Id;
        // Indexing the temporary directory by file name gives a path inside it, so the save uses
        // the real settings file name.
        var path = _temp[ViewerSettings.FileName];

        SettingsStore.Save(path, settings);
        var back = SettingsStore.Load<ViewerSettings>(path);

        Assert.Equal(3, back.ValueDecimals);
        Assert.Equal(new[] { fft.Id }, back.OpenChannels);
        var channel = back.Find(back.ActiveChannel);
        // FftWindow is never set, so Hann here is the default, and it must also come back after
        // loading.
        Assert.Equal((fft.Name, AnalysisType.FFT, FftWindow.Hann), (channel.Name, channel.Type, channel.FftWindow));
        Assert.Equal(fft.Files, channel.Files);
        // The second signal sets no preprocessing, and it must load back as null rather than as
        // some default step.
        Assert.Equal(new Preprocess?[] { Preprocess.Derivative, null }, channel.Signals.Select(s => s.Preprocess));
        Assert.Equal(2, channel.Signals[0].Chart);
        Assert.Equal(fft.FftSpans[0].End, channel.FftSpans.Single().End);
    }

    [Fact]
    public void FftOfARecordedSineFindsItsFrequency()
    {
        // A 1 ms period gives 1000 rows per second, so 2000 rows span 2 s.
        var header = new AvrecHeader
        {
            RequestedPeriodMs = 1, ActualPeriodMs = 1, SessionId = Guid.NewGuid(),
            FirstRowUtc = new DateTime(2026, 1, 2, 10, 0, 0, DateTimeKind.Utc),
        };
        header.Channels.Add(new ChannelConfig("FPOS(0)", "mm"));
        const int rows = 2000;
        // Each row holds two doubles: the row index, then the value of the single channel.
        var data = new double[rows * 2];
        for (int i = 0; i < rows; i++)
        {
            data[i * 2] = i;
            data[i * 2 + 1] = 5 + Math.Sin(2 * Math.PI * 50 * i / 1000.0);
        }
        var file = ZaltevexFileNames.RecordPath(_temp.Dir, header.FirstRowUtc.ToLocalTime(), TimeSpan.FromHours(1));
        // The using block closes the writer before the directory is scanned and read.
        using (var writer = new AvrecWriter(file, header)) writer.WriteRows(data, 0, rows);

        var channel = new AnalysisChannel();
        var signal = new SignalSetting { ChannelKey = "FPOS(0)", Preprocess = Preprocess.Derivative };
        using var range = LogRange.Open(LogCatalog.Scan(_temp.Dir).Files);
        int[] channels = { range.Channels.Single(c => c.Key == signal.ChannelKey).Index };
        var samples = range.ReadSamples(0, range.DurationSeconds, channels, 1);
        // The derivative of 5 + sin(2π·50·t) is 2π·50·cos(2π·50·t). The constant 5 drops out and
        // the amplitude becomes about 314.
        var values = Spectrum.Apply(signal.Preprocess.Value, samples.Values[0], samples.GridStep);
        var result = Spectrum.Compute(values, 0, samples.Count, samples.GridStep,
            channel.FftWindow, channel.FftRemoveDc, channel.FftDecibel);

        Assert.Equal(rows, samples.Count);
        // At 1000 samples/s over 2000 samples the bins are 0.5 Hz apart, so 50 Hz falls exactly on
        // bin 100.
        Assert.Equal(50, result.PeakHz, 1);
        Assert.InRange(result.PeakValue, 300, 320); // the derivative's amplitude, 2π·50 per unit
    }
}
