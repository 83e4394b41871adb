using System;
using System.Globalization;
using System.IO;
using Xunit;
using Zennorio.Updater2;

namespace Tests.MakerLibs
{
    public class UpdaterTests
    {
        private class Integration : IUpdaterIntegration
        {
            public string Warnings = "";
            public void LogWarning(string message, Exception exception) => Warnings += message + " " + exception?.Message + "\n";
            public void LogError(string message, Exception exception) => Warnings += message + "\n";
            public CultureInfo CurrentLanguage => CultureInfo.GetCultureInfo("de-DE");
        }

        private static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "updatertest-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The start-up check as MainForm.RunUpdater makes it, on a metadata file given by a file:// address.</summary>
        [Fact]
        public void LatestInfoIsReadAndComparedWithTheCurrentVersion()
        {
            var dir = TempDir();
            var metadataPath = Path.Combine(dir, "latest.json");
            File.WriteAllText(metadataPath, "{\"version\":\"2.5.0\",\"installer_url\":\"setup_2.5.0.exe\",\"offer_downgrade\":true}");
            File.WriteAllText(Path.Combine(dir, "changelog.csv"),
                "version,date,en,de\n2.5.0,2026-12-01,\"New plot, faster\",\"Neuer Plot, schneller\"\n2.4.1,2026-10-01,Fixes,Fehlerbehebungen\n2.4.0,2026-09-01,Old,Alt\n");
            var integration = new Integration();
            var current = new Version(2, 4, 1);

            var clientInfo = LatestAppInstaller.MetadataFileUrl.GetClientInfoDict(current, dir);
            var latest = LatestAppInstaller.DownloadLatestInfo(new Uri(metadataPath).AbsoluteUri, clientInfo, integration, dir, null);

            Assert.NotNull(latest);
            Assert.True(latest.Version > current);
            Assert.Equal(new Uri(Path.Combine(dir, "setup_2.5.0.exe")).AbsoluteUri, latest.InstallerUrl);
            Assert.False(latest.OfferDowngrade(current));
            Assert.True(latest.OfferDowngrade(new Version(2, 6)));
            Assert.Equal("2.4.1", clientInfo["version"]);

            Assert.True(Changelog.TryDownloadFrom(new Uri(Path.Combine(dir, "changelog.csv")).AbsoluteUri, integration, out var changelog));
            var text = changelog.GetText(current, latest.Version, integration.CurrentLanguage);
            Assert.Contains("Neuer Plot, schneller", text);
            Assert.DoesNotContain("Fehlerbehebungen", text);
        }

        [Fact]
        public void UnreachableMetadataGivesNullAndAWarning()
        {
            var integration = new Integration();
            var latest = LatestAppInstaller.DownloadLatestInfo(new Uri(Path.Combine(TempDir(), "missing.json")).AbsoluteUri,
                null, integration, null, TimeSpan.FromSeconds(2));
            Assert.Null(latest);
            Assert.Contains("Failed to download the latest version info", integration.Warnings);
        }
    }
}
