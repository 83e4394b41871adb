/*
 * Processes the upload queue directory on a background task. It first trims the directory, then
 * handles each file: a file already recorded as uploaded is just deleted; any other file is
 * uploaded, its name recorded, and then deleted. The pass stops at the first failure, leaving the
 * remaining files for the next Start. Start swaps in a new cancellation source and cancels the
 * previous run's, and Abort cancels the current one. Cancellation exceptions are not logged.
 */
using System;
using System.IO;
using Zennorio.Log;
using Zennorio.Utils;

namespace PullingView.ProjectUpload
{
    internal static class UploadTask
    {
        /// <summary>
        /// The current run's source, read and replaced only through Interlocked calls.
        /// </summary>
        private static System.Threading.CancellationTokenSource cts;

        private static void BackgroundWork(System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                if (!System.IO.Directory.Exists(UploadQueue.QueueDirPath))
                {
                    return;
                }

                // Trims the queue before processing, using each file's last write time as its age.
                DirectorySizeLimiter.EnforceQuota(UploadQueue.QueueDirPath, 50, true, DirectorySizeLimiter.FileAgeSource.LastWriteTime);
                foreach (string filePath in System.IO.Directory.GetFiles(UploadQueue.QueueDirPath, "*", System.IO.SearchOption.TopDirectoryOnly))
                {
                    string fileName = System.IO.Path.GetFileName(filePath);

                    // The name was recorded on an earlier pass but the delete failed then, so the
                    // file is deleted now without being uploaded again.
                    if (UploadedFileNamesList.Contains(fileName))
                    {
                        if (!TryDeleteFile(filePath))
                        {
                            break;
                        }
                    }
                    else
                    {
                        Upload(filePath, cancellationToken, out bool error);
                        // Short-circuit order matters: the name is recorded before the delete, so
                        // if the delete fails, the next pass only deletes the file.
                        if (error || !TryMarkFileNameAsProcessed(fileName) || !TryDeleteFile(filePath))
                        {
                            break;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                if (!IsThrownDueToCancellation(ex))
                {
                    FLog.Error("Upload task failed!", ex);
                }
            }
        }

        /// <summary>
        /// Skips the upload when the server already knows the file name, and that still counts as
        /// success. Any exception, including cancellation, sets error, so the caller stops the
        /// pass.
        /// </summary>
        private static void Upload(string filePath, System.Threading.CancellationToken cancellationToken, out bool error)
        {
            error = false;
            try
            {
                if (UploadRequest.IsFileNameKnown(System.IO.Path.GetFileName(filePath), cancellationToken))
                {
                    return;
                }

                UploadRequest.UploadFileAsync(filePath, cancellationToken)
                             .GetAwaiter()
                             .GetResult();
            }
            catch (System.Exception ex)
            {
                error = true;
                if (!IsThrownDueToCancellation(ex))
                {
                    FLog.Error("Queue request failure!", ex);
                }
            }
        }

        private static bool TryMarkFileNameAsProcessed(string fileName)
        {
            try
            {
                UploadedFileNamesList.Add(fileName);
                return true;
            }
            catch (System.Exception ex)
            {
                FLog.Error("Failed to update queue data file!", ex);
                return false;
            }
        }

        /// <summary>
        /// A file that no longer exists counts as deleted.
        /// </summary>
        private static bool TryDeleteFile(string filePath)
        {
            try
            {
                if (System.IO.File.Exists(filePath))
                {
                    System.IO.File.Delete(filePath);
                }

                return true;
            }
            catch (System.Exception ex)
            {
                FLog.Error("Failed to delete from queue!", ex);
                return false;
            }
        }

        /// <summary>
        /// Treats the failure as cancellation when FindFirstException finds an
        /// OperationCanceledException, a TaskCanceledException, or a WebException whose status is
        /// RequestCanceled in ex.
        /// </summary>
        private static bool IsThrownDueToCancellation(System.Exception ex)
        {
            if (ZennorioUtils.FindFirstException<System.OperationCanceledException>(ex) != null)
            {
                return true;
            }

            if (ZennorioUtils.FindFirstException<System.Threading.Tasks.TaskCanceledException>(ex) != null)
            {
                return true;
            }

            // HttpClient.SendAsync() threw a WebException with Status ==
            // WebExceptionStatus.RequestCanceled
            var webEx = ZennorioUtils.FindFirstException<System.Net.WebException>(ex);
            if (webEx?.Status == System.Net.WebExceptionStatus.RequestCanceled)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Does nothing while the queue is disabled. Otherwise the new source is installed and the
        /// previous one cancelled in a single exchange, so only the latest run keeps going. When
        /// the pass ends, the task cancels its own source, so Abort later sees it as finished.
        /// </summary>
        internal static void Start()
        {
            if (!UploadQueue.IsEnabled)
            {
                return;
            }

            var newCts = new System.Threading.CancellationTokenSource();
            System.Threading.Interlocked.Exchange(ref cts, newCts)?.Cancel();
            System.Threading.Tasks.Task.Run(() =>
            {
                BackgroundWork(newCts.Token);
                newCts.Cancel();
            });
        }

        internal static void Abort()
        {
            // CompareExchange with null for both values reads the current source atomically
            // without changing it.
            System.Threading.CancellationTokenSource localCts = System.Threading.Interlocked.CompareExchange(ref cts, null, null);

            // Cancels only when a source exists and has not already been cancelled.
            if (!(localCts?.IsCancellationRequested ?? true))
            {
                localCts.Cancel();
            }
        }
    }
}
