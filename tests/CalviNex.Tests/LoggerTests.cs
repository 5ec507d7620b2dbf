/*
 * Checks the logger's small services without a controller: command-line parsing and its error
 * messages, the UI options file kept beside the config, the data-folder usage count, and the
 * grading and tuning of network adapter settings. The file-based tests work in a fresh temp folder
 * that is deleted in finally.
 */
using System;
using System.IO;
using CalviNex.Core.Diagnostics;
using CalviNex.Logger;
using CalviNex.Logger.Services;
using Xunit;

namespace CalviNex.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void CommandLineReadsTheConsoleOptions()
        {
            // Option names match regardless of case, and each option that takes a value consumes
            // the next argument.
            var c = CommandLine.Parse(new[] { "--HEADLESS", "--config", "a.xml", "--seconds", "30", "--takeover",
                "--rotate-seconds", "5", "--stall-every", "7", "--stall-ms", "250" });
            Assert.True(c.Headless && c.Takeover && !c.NetDiag);
            Assert.Equal(("a.xml", 30, 5, 7, 250), (c.ConfigPath, c.Seconds, c.RotateSeconds, c.StallEverySeconds, c.StallMs));

            var d = CommandLine.Parse(new[] { "--netdiag" });
            // --netdiag on its own also sets Headless.
            Assert.True(d.NetDiag && d.Headless);
        }

        [Theory]
        [InlineData("--bogus", "Unknown option: --bogus")]
        [InlineData("--config", "The option --config needs a value.")]
        public void CommandLineErrorsComeFromTheStringTable(string arg, string message)
        {
            // The error text becomes the exception message, with the offending option named in it.
            var ex = Assert.Throws<ArgumentException>(() => CommandLine.Parse(new[] { "--headless", arg }));
            Assert.Equal(message, ex.Message);
        }

        [Fact]
        public void UiOptionsAreSavedBesideTheConfigAndFallBackToDefaults()
        {
            string dir = Path.Combine(Path.GetTempPath(), "LoggerTests-" + Guid.NewGuid().ToString("N"));
            try
            {
                // PathFor puts logger-ui.xml in the config's folder, as the load by that explicit
                // name below shows. Loading the file before anything is saved gives defaults,
                // which have tray notifications on.
                string path = LoggerUiOptions.PathFor(Path.Combine(dir, "logger-config.xml"));
                Assert.True(LoggerUiOptions.Load(path, out string error).TrayNotifications);

                // The folder does not exist yet, so Save has to create it.
                new LoggerUiOptions { TrayNotifications = false }.Save(path);
                Assert.False(LoggerUiOptions.Load(Path.Combine(dir, "logger-ui.xml"), out error).TrayNotifications);
                Assert.Null(error);

                File.WriteAllText(path, "<LoggerUiOptions>");
                // A truncated file falls back to defaults but still reports the parse error
                // through out.
                Assert.True(LoggerUiOptions.Load(path, out error).TrayNotifications);
                Assert.NotNull(error);
            }
            finally
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void DataFolderUsageCountsOnlyRecordings()
        {
            string dir = Path.Combine(Path.GetTempPath(), "LoggerTests-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(Path.Combine(dir, "2026-03-04"));
                File.WriteAllBytes(Path.Combine(dir, "2026-03-04", "ZaltevexLogData_03-04_10.record"), new byte[10]);
                File.WriteAllBytes(Path.Combine(dir, "ZaltevexLogData_03-04_10.async"), new byte[5]);
                File.WriteAllBytes(Path.Combine(dir, "notes.txt"), new byte[100]);
                // Only .record and .async files count, whether they sit in the top folder or in a
                // day folder: 10 + 5 = 15, and the 100-byte text file is ignored.
                Assert.Equal(15, DataFolderUsage.Bytes(dir));
                // A missing folder counts as zero rather than throwing.
                Assert.Equal(0, DataFolderUsage.Bytes(Path.Combine(dir, "missing")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Theory]
        [InlineData("*SpeedDuplex", "0", DiagLevel.Ok)]
        [InlineData("*SpeedDuplex", "3", DiagLevel.Risk)]
        [InlineData("*SpeedDuplex", "6", DiagLevel.Note)]
        [InlineData("*InterruptModeration", "1", DiagLevel.Caution)]
        [InlineData("EnablePowerSaving", "1", DiagLevel.Note)]
        [InlineData("*JumboPacket", "1", null)]
        public void NicSettingsAreJudgedBySeverity(string keyword, string value, DiagLevel? level)
        {
            // Assess grades one setting by keyword and value; null means the keyword is not graded
            // at all, as for *JumboPacket.
            Assert.Equal(level, NicInspector.Assess(new NicSetting { Keyword = keyword, RegistryValue = value }));
        }

        [Fact]
        public void TuningPlansOnlyRecommendedValuesTheAdapterAccepts()
        {
            var info = new NicInfo { Found = true };
            info.Settings.Add(new NicSetting { Keyword = "*InterruptModeration", RegistryValue = "1", ValidRegistryValues = new[] { "0", "1" } });
            info.Settings.Add(new NicSetting { Keyword = "*EEE", RegistryValue = "0" });
            info.Settings.Add(new NicSetting { Keyword = "EnablePowerSaving", RegistryValue = "1", ValidRegistryValues = new[] { "1", "2" } });
            info.Settings.Add(new NicSetting { Keyword = "*FlowControl", RegistryValue = "3" });

            // Of four settings, only one change is planned: interrupt moderation to "0", shown as
            // "Off", a value its accepted list includes. *EEE and *FlowControl list no accepted
            // values, and EnablePowerSaving accepts only 1 and 2.
            var change = Assert.Single(NicTuner.PlanRecommended(info));
            Assert.Equal(("*InterruptModeration", "0", "Off"), (change.Keyword, change.ToValue, change.ToDisplay));
        }
    }
}
