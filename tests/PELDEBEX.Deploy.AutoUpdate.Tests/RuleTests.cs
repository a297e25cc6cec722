/*
 * Unit tests of how VersionInfo orders versions and how AutoUpdateUtils reads its settings file or
 * falls back to defaults.
 */
using System;
using System.IO;
using System.Reflection;
using PELDEBEX.Library.Version;
using Xunit;

namespace PELDEBEX.Deploy.AutoUpdate.Tests
{
    public class RuleTests
    {
        [Fact]
        public void NewerVersionComparesGreaterByNumbers()
        {
            // Parts compare as integers, so minor 10 beats minor 9 although "1.10.0" sorts before
            // "1.9.0" as text.
            Assert.True(new VersionInfo("Demo", "1.10.0").CompareTo(new VersionInfo("Demo", "1.9.0")) > 0);
            Assert.True(new VersionInfo("Demo", "1.1.1").CompareTo(new VersionInfo("Demo", "1.1.0")) > 0);
            Assert.True(new VersionInfo("Demo", "2.0.0").CompareTo(new VersionInfo("Demo", "1.9.9")) > 0);
            Assert.Equal(0, new VersionInfo("Demo", "1.1.0").CompareTo(new VersionInfo("Demo", "1.1.0")));
        }

        [Fact]
        public void SettingsXmlIsReadElseTheDefaultsAreUsed()
        {
            // The private static field is fetched by reflection so the test can reset it between
            // reads.
            var cache = typeof(AutoUpdateUtils).GetField("_autoUpdateConfiguration", BindingFlags.NonPublic | BindingFlags.Static)!;
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The settings file name is relative, so a new empty current directory ensures no file
            // exists at first.
            Environment.CurrentDirectory = folder;

            // Reset to null so the next call starts with no earlier configuration.
            cache.SetValue(null, null);
            Assert.Null(AutoUpdateUtils.GetAutoUpdateConfiguration().ProductBaseName);
            // Without a file, ProductBaseName stays null and PackageBaseUrl keeps its default.
            Assert.Equal("https://updates.example/DPTY2/Downloads/", AutoUpdateUtils.GetAutoUpdateConfiguration().PackageBaseUrl);

            // Written under the file name held in OLD_SETIUM_SERVER_ADDR, with all three elements
            // set inside an AutoUpdateConfiguration root.
            File.WriteAllText(AutoUpdateUtils.OLD_SETIUM_SERVER_ADDR,
                "<AutoUpdateConfiguration><ProductBaseName>Demo</ProductBaseName><VersionXmlUrl>http://127.0.0.1:1/VersionInfo.xml</VersionXmlUrl>" +
                "<PackageBaseUrl>http://127.0.0.1:1/</PackageBaseUrl></AutoUpdateConfiguration>");
            // Reset again so the call below picks up the file just written.
            cache.SetValue(null, null);
            var configuration = AutoUpdateUtils.GetAutoUpdateConfiguration();
            Assert.Equal("Demo", configuration.ProductBaseName);
            Assert.Equal("http://127.0.0.1:1/VersionInfo.xml", configuration.VersionXmlUrl);
            Assert.Equal("http://127.0.0.1:1/", configuration.PackageBaseUrl);
        }
    }
}
