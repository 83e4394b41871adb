/*
 * Checks that asking for the latest version info at an address where nothing can exist returns
 * null and logs a warning rather than throwing. The small integration class gathers every warning
 * and error message into one string, and the test searches that string.
 */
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

        [Fact]
        public void UnreachableMetadataGivesNullAndAWarning()
        {
            var integration = new Integration();
            // The random folder name under the temp path is never created, so this file URI cannot
            // resolve. The two-second timeout keeps the failed download short.
            var latest = LatestAppInstaller.DownloadLatestInfo(new Uri(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "missing.json")).AbsoluteUri,
                null, integration, null, TimeSpan.FromSeconds(2));
            Assert.Null(latest);
            Assert.Contains("Failed to download the latest version info", integration.Warnings);
        }
    }
}
