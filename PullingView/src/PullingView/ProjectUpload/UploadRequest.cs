/*
 * Talks to the upload service over HTTP: one call asks whether a file name is already stored, and
 * one posts a file as multipart form data. The existence check runs synchronously for use on a
 * worker thread. It is bounded by a 10 second timeout and by an abort that fires when that delay
 * ends or cancellation is requested. Uploads have no timeout and stop only through cancellation.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PullingView.ProjectUpload
{
    // this could be converted to .NET Standard 2.0 library for future use..
    internal class UploadRequest // this could be static class too
    {
        /// <summary>
        /// Resolved once at type initialization; endpoint names are concatenated onto it as they
        /// are.
        /// </summary>
        private static readonly string UrlBase = Zennorio.Utils.ServiceUrl.Resolve("https://uploads.example/pullingtest/v1/");
        /// <summary>
        /// Infinite, so large uploads are not cut off by HttpClient's default timeout; only the
        /// cancellation token ends them.
        /// </summary>
        private static readonly TimeSpan FileUploadTimeout = Timeout.InfiniteTimeSpan;
        private static readonly TimeSpan StringResponseTimeout = TimeSpan.FromSeconds(10);

        internal static bool IsFileNameKnown(string fileNameAndExt, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(fileNameAndExt))
                throw new ArgumentException("Invalid file name!");

            // The server's true or false body decides the result; any other body throws
            // FormatException.
            return GetBooleanResponse($"{UrlBase}pexists?filename={fileNameAndExt}", cancellationToken);
        }

        internal static async Task UploadFileAsync(string filePath, CancellationToken cancellationToken)
        {
            // A missing file throws before any network call; the opened stream is disposed once
            // the post completes or fails.
            if (File.Exists(filePath) == false)
                throw new FileNotFoundException();

            using (var fileStream = File.OpenRead(filePath))
                await PostFileAsync($"{UrlBase}pupload", fileStream, Path.GetFileName(filePath), cancellationToken);
        }

        // not async because executed within a worker thread
        private static bool GetBooleanResponse(string url, CancellationToken cancellationToken)
            => ParseBooleanResponse(GetStringResponse(url, in cancellationToken));

        private static bool ParseBooleanResponse(string raw)
        {
            // Trims the text and ignores case, so " TRUE\n" gives true; null or any other text
            // falls through to the FormatException.
            if (string.Equals(raw?.Trim(), "true", StringComparison.OrdinalIgnoreCase))
                return true;

            if (string.Equals(raw?.Trim(), "false", StringComparison.OrdinalIgnoreCase))
                return false;

            throw new FormatException($"Unable to parse response: \"{raw}\"!");
        }

        /// <param name="fileStream">can be e.g. File.OpenRead(path)</param>
        private static async Task PostFileAsync(string url, Stream fileStream, string fileName, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(url))
                throw new ArgumentException("Invalid url!");

            if (fileStream == null)
                throw new ArgumentNullException(nameof(fileStream));

            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentException("Invalid file name!");

            // Checked before the client is created, so a cancelled token sends nothing.
            cancellationToken.ThrowIfCancellationRequested();

            // Creates a new client for each upload and disposes it together with the form.
            using (var client = new HttpClient())
            using (var form = new MultipartFormDataContent())
            {
                // Must explicitly set timeout long enough to allow file transfer
                client.Timeout = FileUploadTimeout;

                HttpContent fileContent = new StreamContent(fileStream);
                form.Add(fileContent, name: "file", fileName);

                using (HttpResponseMessage response = await client.PostAsync(url, form, cancellationToken))
                {
                    // Only 200 counts as success; any other status, even another 2xx, throws a
                    // WebException carrying the response body.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        string responseMessage = await response.Content.ReadAsStringAsync();
                        throw new WebException($"File upload did not respond with OK: \"{responseMessage}\" ({nameof(HttpStatusCode)}.{response.StatusCode})");
                    }
                }
            }
        }

        private static string GetStringResponse(string url, in CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = WebRequestMethods.Http.Get;
            request.Timeout = (int)StringResponseTimeout.TotalMilliseconds;
            request.ReadWriteTimeout = (int)StringResponseTimeout.TotalMilliseconds;
            request.AllowAutoRedirect = true;

            // The continuation runs whether the delay completes or is cancelled. The request is
            // therefore aborted either after 10 seconds or as soon as the token is cancelled. An
            // abort makes GetResponse or ReadToEnd throw a WebException with status
            // RequestCanceled, which UploadTask treats as cancellation.
            Task.Delay(StringResponseTimeout, cancellationToken).ContinueWith(_ => 
            {
                try { request?.Abort(); }
                catch { /* ignore disposal issues */ }
            });

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // Checked again after the blocking call, so a cancellation during the wait
                // surfaces as OperationCanceledException.
                cancellationToken.ThrowIfCancellationRequested();
                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        return reader.ReadToEnd(); // may throw if closed midway!
                    }
                }
            }
        }
    }
}
