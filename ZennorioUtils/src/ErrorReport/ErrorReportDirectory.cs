using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Zennorio.Utils;

namespace Zennorio.ErrorReport
{
    /// <summary>
    /// Keeps error reports as zips in a folder until they are sent. A sent report is deleted and
    /// its name appended to sent.txt; what stays in the folder is unsent and goes out with
    /// BeginSendUnsentReports.
    /// </summary>
    public static class ErrorReportDirectory
    {
        /// <summary>The reports are POSTed here as application/zip (see ServiceUrl).</summary>
        public const string UploadUrl = "https://errorreports.example/v1/upload";

        private const string SentListFileName = "sent.txt";
        private static readonly HashSet<string> filesBeingSent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Writes the report into dirPath (created when missing) as "&lt;app&gt;_&lt;time&gt;.zip".
        /// </summary>
        public static bool TrySave(ErrorReportBuilder builder, string dirPath, out string filePath, out Exception exception)
        {
            filePath = null;
            exception = null;
            try
            {
                Directory.CreateDirectory(dirPath);
                var path = Path.Combine(dirPath, builder.RootFolderName + ".zip");
                for (int i = 2; File.Exists(path); i++)
                    path = Path.Combine(dirPath, builder.RootFolderName + "_" + i.ToString(CultureInfo.InvariantCulture) + ".zip");

                // Written under another name first, so a half-written report is never sent.
                var tempPath = path + ".tmp";
                using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    builder.WriteZip(stream);
                File.Move(tempPath, path);
                filePath = path;
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        /// <summary>
        /// Saves the report, then sends it. On success the saved file is deleted; the returned
        /// exception is then that of a failed delete (or null). When sending fails the report
        /// stays in the folder and the exception says why.
        /// </summary>
        public static async Task<(bool success, Exception exception)> TrySaveAndSendAsync(ErrorReportBuilder builder, string dirPath,
            CancellationToken cancellationToken, IProgress<int> progress = null)
        {
            if (!TrySave(builder, dirPath, out var filePath, out var saveException))
                return (false, saveException);
            try
            {
                return await Task.Run(() => TrySendAndDelete(filePath, cancellationToken, progress), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return (false, ex);
            }
        }

        /// <summary>
        /// Sends, on a background thread, the reports left in dirPath by earlier runs. Failures are
        /// reported through ZennorioUtils.SilentErrorLog; the reports then wait for the next call.
        /// </summary>
        public static void BeginSendUnsentReports(string dirPath)
        {
            if (string.IsNullOrEmpty(dirPath))
                return;
            Task.Run(() =>
            {
                try
                {
                    if (!Directory.Exists(dirPath))
                        return;
                    foreach (var filePath in Directory.GetFiles(dirPath, "*.zip").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                    {
                        var (success, exception) = TrySendAndDelete(filePath, CancellationToken.None, null);
                        if (exception != null)
                            ZennorioUtils.RaiseSilentErrorLog("Failed to send unsent error report " + Path.GetFileName(filePath), exception);
                        if (!success)
                            break;
                    }
                }
                catch (Exception ex)
                {
                    ZennorioUtils.RaiseSilentErrorLog("Failed to send unsent error reports!", ex);
                }
            });
        }

        /// <summary>
        /// The zips waiting in dirPath, plus the ones listed in sent.txt unless onlyUnsent.
        /// </summary>
        internal static int CountReports(string dirPath, bool onlyUnsent)
        {
            try
            {
                if (!Directory.Exists(dirPath))
                    return 0;
                var count = Directory.GetFiles(dirPath, "*.zip").Length;
                var sentListPath = Path.Combine(dirPath, SentListFileName);
                if (!onlyUnsent && File.Exists(sentListPath))
                    count += File.ReadAllLines(sentListPath).Count(l => l.Trim().Length > 0);
                return count;
            }
            catch (Exception ex)
            {
                ZennorioUtils.RaiseSilentErrorLog("Failed to count error reports!", ex);
                return 0;
            }
        }

        private static (bool success, Exception exception) TrySendAndDelete(string filePath, CancellationToken cancellationToken, IProgress<int> progress)
        {
            // A report already going out (e.g. by BeginSendUnsentReports) isn't sent twice.
            lock (filesBeingSent)
            {
                if (!filesBeingSent.Add(filePath))
                    return (false, null);
            }
            try
            {
                try
                {
                    Send(filePath, cancellationToken, progress);
                }
                catch (Exception ex)
                {
                    return (false, ex);
                }

                try
                {
                    File.Delete(filePath);
                    File.AppendAllText(Path.Combine(Path.GetDirectoryName(filePath), SentListFileName), Path.GetFileName(filePath) + Environment.NewLine);
                    return (true, null);
                }
                catch (Exception ex)
                {
                    return (true, ex);
                }
            }
            finally
            {
                lock (filesBeingSent)
                    filesBeingSent.Remove(filePath);
            }
        }

        private static void Send(string filePath, CancellationToken cancellationToken, IProgress<int> progress)
        {
            var request = (HttpWebRequest)WebRequest.Create(ServiceUrl.Resolve(UploadUrl));
            request.Method = "POST";
            request.ContentType = "application/zip";
            request.Headers["X-File-Name"] = Uri.EscapeDataString(Path.GetFileName(filePath));
            request.Timeout = 30000;
            using (cancellationToken.Register(() => request.Abort()))
            {
                using (var input = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    request.ContentLength = input.Length;
                    using (var output = request.GetRequestStream())
                    {
                        var buffer = new byte[65536];
                        long done = 0;
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, read);
                            done += read;
                            progress?.Report(input.Length == 0 ? 100 : (int)(done * 100 / input.Length));
                        }
                    }
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if ((int)response.StatusCode / 100 != 2)
                        throw new WebException("Error report upload failed: HTTP " + (int)response.StatusCode);
                }
            }
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(100);
        }
    }
}
