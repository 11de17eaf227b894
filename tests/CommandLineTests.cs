/*
 * Calls Program.Main with the arguments a user would type, then checks the exit code and the files
 * written. Each test works on sample data copied into a TempFolder. The self-test writes a report
 * whose first line is PASS, or FAIL with a count. The screenshot modes write images. KeptTheme
 * wraps the tests that can change the theme settings file and restores that file afterwards.
 */
using System;
using System.IO;
using Xunit;

namespace JsdEditor.Tests
{
    /// <summary>The four checks, started the way a user types them.</summary>
    public class CommandLineTests
    {
        [Fact]
        public void SelfTestPassesOnSampleData()
        {
            using (var temp = new TempFolder())
            {
                string data = Samples.DataFolder(temp.Path), report = temp.File("report.txt");
                Assert.Equal(0, Program.Main(new[] { "--selftest", data, report }));
                Assert.StartsWith("PASS", File.ReadAllText(report));
            }
        }

        [Fact]
        public void SelfTestNamesADamagedFile()
        {
            using (var temp = new TempFolder())
            {
                string data = Samples.DataFolder(temp.Path), report = temp.File("report.txt");
                string broken = Path.Combine(data, "Tilesets", "ZZ_BROKEN.jsd");
                byte[] bytes = Samples.Bbne().Serialize();
                // Cutting 40 bytes off a valid image makes it fail to parse, so the self-test must
                // exit with 1 and list this file.
                Array.Resize(ref bytes, bytes.Length - 40);
                File.WriteAllBytes(broken, bytes);
                Assert.Equal(1, Program.Main(new[] { "--selftest", data, report }));
                string[] lines = File.ReadAllLines(report);
                Assert.Equal("FAIL 1", lines[0]);
                Assert.Contains(lines, l => l.StartsWith("FAIL " + broken));
            }
        }

        [Fact]
        public void UiTestPasses()
        {
            using (var temp = new TempFolder())
            {
                string jsd = Path.Combine(Samples.DataFolder(temp.Path), "Tilesets", "BBNE_ROT.jsd");
                Assert.Equal(0, Program.Main(new[] { "--ui-test", jsd, temp.File("ui.png") }));
            }
        }

        [Fact]
        public void ThemeShotsWritesThreePictures()
        {
            using (var temp = new TempFolder())
            using (new KeptTheme())
            {
                string jsd = Path.Combine(Samples.DataFolder(temp.Path), "Tilesets", "BBNE_ROT.jsd");
                Assert.Equal(0, Program.Main(new[] { "--theme-shots", jsd, temp.File("dark.png"), temp.File("light.png") }));
                // light-aux.png is required even though it is not passed; it must appear in the
                // same folder.
                foreach (string shot in new[] { "dark.png", "light.png", "light-aux.png" }) Assert.True(File.Exists(temp.File(shot)), shot);
            }
        }

        [Fact]
        public void AboutShotWritesTwoPictures()
        {
            using (var temp = new TempFolder())
            using (new KeptTheme())
            {
                Assert.Equal(0, Program.Main(new[] { "--about-shot", temp.File("dark.png"), temp.File("light.png") }));
                Assert.True(File.Exists(temp.File("dark.png")) && File.Exists(temp.File("light.png")));
            }
        }
    }

    /// <summary>Puts the user's theme settings file back as it was found.</summary>
    internal sealed class KeptTheme : IDisposable
    {
        readonly string path = Theme.SettingsPath;
        readonly string kept;
        /// <summary>
        /// Null records that no settings file existed.
        /// </summary>
        internal KeptTheme() { kept = File.Exists(path) ? File.ReadAllText(path) : null; }
        public void Dispose()
        {
            // A file the test created is removed, and an existing one gets its text back.
            // Theme.Load then brings the restored settings into memory.
            if (kept == null) File.Delete(path); else File.WriteAllText(path, kept);
            Theme.Load();
        }
    }
}
