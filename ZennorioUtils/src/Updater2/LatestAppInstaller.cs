using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Zennorio.Utils;

namespace Zennorio.Updater2
{
    /// <summary>
    /// The newest installer of an app as its metadata file describes it. The metadata file is a
    /// small JSON object, e.g.
    /// {"version":"2.5.0","installer_url":"https://updates.example/pullingtest/setup_2.5.0.exe","sha256":"…","offer_downgrade":false}.
    /// Any URL WebRequest accepts works, so a file:// URL reads a local metadata file.
    /// </summary>
    public class LatestAppInstaller
    {
        [DataContract]
        private class Metadata
        {
            [DataMember(Name = "version")] public string Version;
            [DataMember(Name = "installer_url")] public string InstallerUrl;
            [DataMember(Name = "sha256")] public string Sha256;
            [DataMember(Name = "offer_downgrade")] public bool OfferDowngrade;
        }

        /// <summary>
        /// Builds the metadata file's address and the client details sent with it.
        /// </summary>
        public static class MetadataFileUrl
        {
            public const string LegacyPullingTestUrl = "https://updates.example/pullingtest/latest.json";

            public static Dictionary<string, string> GetClientInfoDict(Version currentVersion, string appDataDirPath)
            {
                return new Dictionary<string, string>
                {
                    ["version"] = currentVersion?.ToString() ?? string.Empty,
                    ["os"] = ZennorioUtils.TryGetOSFriendlyVersion(),
                    ["mid"] = ZennorioUtils.TryGetSystemUUID(appDataDirPath),
                };
            }

            /// <summary>
            /// The client details go into the query string, e.g. "…/latest.json?version=2.4.1&amp;os=…&amp;mid=…".
            /// </summary>
            public static string GetLegacyPullingTest(Dictionary<string, string> clientInfoDict)
            {
                if (clientInfoDict == null || clientInfoDict.Count == 0)
                    return LegacyPullingTestUrl;
                return LegacyPullingTestUrl + "?" + string.Join("&", clientInfoDict.Select(kv =>
                    Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? string.Empty)));
            }
        }

        public Version Version { get; }
        public string InstallerUrl { get; }
        /// <summary>Hex SHA-256 of the installer; empty when the metadata gives none.</summary>
        public string Sha256 { get; }
        private readonly bool offerDowngrade;

        private LatestAppInstaller(Version version, string installerUrl, string sha256, bool offerDowngrade)
        {
            Version = version;
            InstallerUrl = installerUrl;
            Sha256 = sha256 ?? string.Empty;
            this.offerDowngrade = offerDowngrade;
        }

        /// <summary>
        /// True when the metadata asks to offer its (older) version to a newer installed one, e.g.
        /// after a release was withdrawn.
        /// </summary>
        public bool OfferDowngrade(Version currentVersion)
        {
            return offerDowngrade && currentVersion != null && Version < currentVersion;
        }

        public string InstallerFileName
        {
            get
            {
                var name = Path.GetFileName(new Uri(InstallerUrl).LocalPath);
                return string.IsNullOrEmpty(name) ? "setup_" + Version + ".exe" : name;
            }
        }

        /// <summary>
        /// Returns null when the metadata can't be downloaded or read; the reason goes to
        /// integration.LogWarning. Installers left in appDataDirPath\download by earlier updates
        /// are deleted, except the one of this version.
        /// </summary>
        public static LatestAppInstaller DownloadLatestInfo(string metadataUrl, Dictionary<string, string> clientInfoDict,
            IUpdaterIntegration integration, string appDataDirPath, TimeSpan? timeout = null)
        {
            LatestAppInstaller latest;
            try
            {
                var request = WebRequest.Create(ServiceUrl.Resolve(metadataUrl));
                request.Timeout = (int)(timeout ?? TimeSpan.FromSeconds(10)).TotalMilliseconds;
                if (request is HttpWebRequest httpRequest && clientInfoDict != null && clientInfoDict.TryGetValue("version", out var version))
                    httpRequest.UserAgent = "Zennorio.Updater2/" + version;

                Metadata metadata;
                using (var response = request.GetResponse())
                using (var stream = response.GetResponseStream())
                    metadata = (Metadata)new DataContractJsonSerializer(typeof(Metadata)).ReadObject(stream);

                if (metadata == null || string.IsNullOrWhiteSpace(metadata.Version) || string.IsNullOrWhiteSpace(metadata.InstallerUrl))
                    throw new InvalidDataException("The update metadata has no version or installer URL: " + metadataUrl);

                // A relative installer address is taken relative to the metadata file.
                var installerUrl = new Uri(new Uri(metadataUrl), metadata.InstallerUrl).AbsoluteUri;
                latest = new LatestAppInstaller(Version.Parse(metadata.Version.Trim()), installerUrl, metadata.Sha256?.Trim(), metadata.OfferDowngrade);
            }
            catch (Exception ex)
            {
                integration?.LogWarning("Failed to download the latest version info!", ex);
                return null;
            }

            try
            {
                var downloadDirPath = string.IsNullOrEmpty(appDataDirPath) ? null : Path.Combine(appDataDirPath, "download");
                if (downloadDirPath != null && Directory.Exists(downloadDirPath))
                {
                    foreach (var filePath in Directory.GetFiles(downloadDirPath))
                    {
                        if (!string.Equals(Path.GetFileName(filePath), latest.InstallerFileName, StringComparison.OrdinalIgnoreCase))
                            File.Delete(filePath);
                    }
                }
            }
            catch (Exception ex)
            {
                integration?.LogWarning("Failed to delete old downloaded installers!", ex);
            }

            return latest;
        }

        /// <summary>
        /// Downloads the installer into downloadDirPath (reusing a complete earlier download),
        /// checks its SHA-256 when the metadata gives one and returns its path. progress gets 0-100.
        /// </summary>
        public async Task<string> DownloadInstallerAsync(string downloadDirPath, IProgress<int> progress, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(downloadDirPath);
            var filePath = Path.Combine(downloadDirPath, InstallerFileName);
            if (Sha256.Length > 0 && File.Exists(filePath) && HasExpectedHash(filePath))
            {
                progress?.Report(100);
                return filePath;
            }

            var partFilePath = filePath + ".part";
            var request = WebRequest.Create(ServiceUrl.Resolve(InstallerUrl));
            using (cancellationToken.Register(() => request.Abort()))
            using (var response = await request.GetResponseAsync().ConfigureAwait(false))
            using (var input = response.GetResponseStream())
            using (var output = new FileStream(partFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var total = response.ContentLength;
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                    done += read;
                    if (total > 0)
                        progress?.Report((int)(done * 100 / total));
                }
            }
            cancellationToken.ThrowIfCancellationRequested();

            if (!HasExpectedHash(partFilePath))
            {
                File.Delete(partFilePath);
                throw new InvalidDataException("The downloaded installer's SHA-256 doesn't match the update metadata!");
            }
            if (File.Exists(filePath))
                File.Delete(filePath);
            File.Move(partFilePath, filePath);
            progress?.Report(100);
            return filePath;
        }

        private bool HasExpectedHash(string filePath)
        {
            if (Sha256.Length == 0)
                return true;
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                var hash = string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
                return string.Equals(hash, Sha256, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Starts the downloaded installer; the caller exits so it can replace the program.
        /// </summary>
        public static void StartInstaller(string installerFilePath)
        {
            Process.Start(new ProcessStartInfo(installerFilePath) { UseShellExecute = true });
        }
    }
}
