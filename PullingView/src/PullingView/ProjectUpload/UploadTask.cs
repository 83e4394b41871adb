/*
 * Runs one background pass over the queue folder: each queued file that is not already recorded is
 * uploaded, its name is recorded, and the file is deleted. Start cancels any earlier pass through
 * the shared CancellationTokenSource before launching a new one, and Abort cancels the current
 * pass. A pass stops at the first failed upload, record or delete and leaves the remaining files
 * for the next Start.
 */
using Zennorio.Log;
using Zennorio.Utils;
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace PullingView.ProjectUpload
{
    internal static class UploadTask
    {
        /// <summary>
        /// Token source of the latest pass; Start swaps it atomically and Abort reads it.
        /// </summary>
        private static CancellationTokenSource cts;

        private static void BackgroundWork(CancellationToken cancellationToken)
        {
            try
            {
                if (Directory.Exists(UploadQueue.QueueDirPath) == false)
                    return;

                // Runs before the scan, so a large backlog is trimmed to 50 files before any
                // upload starts.
                DirectorySizeLimiter.EnforceQuota(UploadQueue.QueueDirPath, 50 /* 50 files, deleting oldest ones */, true, DirectorySizeLimiter.FileAgeSource.LastWriteTime);

                foreach (string filePath in Directory.GetFiles(UploadQueue.QueueDirPath, "*", SearchOption.TopDirectoryOnly))
                {
                    string fileName = Path.GetFileName(filePath);

                    // A file whose name is already recorded only needs its local copy removed; no
                    // network call is made.
                    if (UploadedFileNamesList.Contains(fileName))
                    {
                        if (TryDeleteFile(filePath) == false)
                            return;

                        continue;
                    }

                    Upload(filePath, cancellationToken, out bool error);

                    if (error) // mark only non-error files as DONE, then delete
                        return;

                    // The name is recorded before the file is deleted, so a crash in between
                    // leaves a file that the next pass deletes without uploading it.
                    if (TryMarkFileNameAsProcessed(fileName) == false)
                        return;

                    if (TryDeleteFile(filePath) == false)
                        return;
                }
            }
            catch (Exception ex)
            {
                // Cancellation ends the pass silently; any other exception is logged and not
                // rethrown from the background task.
                if (IsThrownDueToCancellation(ex) == false)
                    FLog.Error("Upload task failed!", ex);
            }
        }

        private static void Upload(string filePath, CancellationToken cancellationToken, out bool error)
        {
            error = false;

            // A file the server already knows counts as success, so the caller still records and
            // deletes it. GetResult blocks this worker thread and rethrows the original exception
            // rather than an AggregateException.
            try
            {
                // 1) Previously uploaded, skip
                if (UploadRequest.IsFileNameKnown(Path.GetFileName(filePath), cancellationToken))
                    return; // no need to re-upload as this file exists already.

                // 2) Upload file to server
                UploadRequest.UploadFileAsync(filePath, cancellationToken)
                    .GetAwaiter()
                    .GetResult();
            }
            catch (Exception ex)
            {
                // Any failure, cancellation included, sets error, so BackgroundWork stops instead
                // of recording the file.
                error = true;
                if (IsThrownDueToCancellation(ex) == false)
                    FLog.Error("Queue request failure!", ex);
            }
        }

        private static bool TryMarkFileNameAsProcessed(string fileName)
        {
            try
            {
                // Add appends newly seen names to the queue data file; an IO error there makes
                // this method return false.
                UploadedFileNamesList.Add(fileName);
                return true;
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to update queue data file!", ex);
                return false;
            }
        }

        private static bool TryDeleteFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                    File.Delete(filePath);

                return true;
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to delete from queue!", ex);
                return false;
            }
        }

        /// <summary>
        /// True when FindFirstException finds a cancellation exception, or a WebException with
        /// status RequestCanceled, which is what an aborted request reports.
        /// </summary>
        private static bool IsThrownDueToCancellation(Exception ex)
        {
            // Give OperationCanceledException immediately!
            if (ex.FindFirstException<OperationCanceledException>() != null)
                return true;

            // Just in case treat this too
            if (ex.FindFirstException<TaskCanceledException>() != null)
                return true;

            // aborted web request
            if (ex.FindFirstException<WebException>()?.Status == WebExceptionStatus.RequestCanceled)
                return true;

            return false;
        }

        #region Static interface

        internal static void Start()
        {
            if (UploadQueue.IsEnabled == false)
                return;

            // make sure running only once at a time
            var newCts = new CancellationTokenSource();
            // Atomically installs the new source and cancels the previous pass; the older pass
            // stops at its next check while the new one runs.
            Interlocked.Exchange(ref cts, newCts)?.Cancel();

            Task.Run(() =>
            {
                BackgroundWork(newCts.Token);
                // Cancelling its own token when done marks this pass as finished, so a later Abort
                // sees IsCancellationRequested and does nothing.
                newCts.Cancel();
            });
        }

        internal static void Abort()
        {
            // CompareExchange with null and null only reads the field atomically; it never changes
            // it.
            CancellationTokenSource current = Interlocked.CompareExchange(ref cts, null, null);

            // Returns when there is no source (null) or it is already cancelled, so only a running
            // pass gets cancelled.
            if (current?.IsCancellationRequested != false)
                return;

            current.Cancel();
        }

        #endregion
    }
}
