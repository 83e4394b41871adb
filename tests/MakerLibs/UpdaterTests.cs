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

        /// <summary>
        /// The start-up check as MainForm.RunUpdater makes it, with the code's own addresses
        /// pointed at the stand-in server by the setting.
        /// </summary>
        [Fact]
        public void LatestInfoIsReadAndComparedWithTheCurrentVersion()
        {
            using (var server = new StandInServer())
            {
                var dir = Path.Combine(server.DataDirPath, "updates.example", "pullingtest");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "latest.json"), "{\"version\":\"2.5.0\",\"installer_url\":\"setup_2.5.0.exe\",\"offer_downgrade\":true}");
                File.WriteAllText(Path.Combine(dir, "changelog.csv"),
                    "version,date,en,de\n2.5.0,2026-12-01,\"New plot, faster\",\"Neuer Plot, schneller\"\n2.4.1,2026-10-01,Fixes,Fehlerbehebungen\n");
                var integration = new Integration();
                var current = new Version(2, 4, 1);
                var appDataDir = ErrorReportTests.TempDir();

                var clientInfo = LatestAppInstaller.MetadataFileUrl.GetClientInfoDict(current, appDataDir);
                var latest = LatestAppInstaller.DownloadLatestInfo(LatestAppInstaller.MetadataFileUrl.GetLegacyPullingTest(clientInfo),
                    clientInfo, integration, appDataDir, null);

                Assert.NotNull(latest);
                Assert.True(latest.Version > current);
                Assert.Equal("https://updates.example/pullingtest/setup_2.5.0.exe", latest.InstallerUrl);
                Assert.False(latest.OfferDowngrade(current));
                Assert.True(latest.OfferDowngrade(new Version(2, 6)));

                Assert.True(Changelog.TryDownloadFrom("https://updates.example/pullingtest/changelog.csv", integration, out var changelog));
                var text = changelog.GetText(current, latest.Version, integration.CurrentLanguage);
                Assert.Contains("Neuer Plot, schneller", text);
                Assert.DoesNotContain("Fehlerbehebungen", text);
            }
        }

        [Fact]
        public void UnreachableMetadataGivesNullAndAWarning()
        {
            var integration = new Integration();
            var latest = LatestAppInstaller.DownloadLatestInfo(new Uri(Path.Combine(ErrorReportTests.TempDir(), "missing.json")).AbsoluteUri,
                null, integration, null, TimeSpan.FromSeconds(2));
            Assert.Null(latest);
            Assert.Contains("Failed to download the latest version info", integration.Warnings);
        }
    }
}
