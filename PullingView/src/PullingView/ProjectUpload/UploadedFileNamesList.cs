/*
 * Keeps an in-memory, lock-guarded set of uploaded file names, loaded from the queue data file and
 * appended to it. Names are trimmed and lowercased before they are stored or looked up, so
 * differences in case or surrounding whitespace still match.
 */
using System.Collections.Generic;
using System.IO;

namespace PullingView.ProjectUpload
{
    internal class UploadedFileNamesList
    {
        private static readonly object syncLock = new object();

        // ordinal comparisons of normalized (lower case) names
        private static readonly HashSet<string> list = new HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// " Main.ABC.gz " becomes "main.abc.gz"; null stays null.
        /// </summary>
        private static string Normalize(string id) => id?.Trim()?.ToLowerInvariant();

         
        internal static bool Contains(string id)
        {
            if (id == null)
                return false;
            
            lock (syncLock)
                return list.Contains(Normalize(id));
        }

        internal static void Add(string id)
        {
            lock (syncLock)
            {
                string normalized_id = Normalize(id);

                // The file grows only for names that are not already in the set, and only while
                // queueing is enabled.
                if (list.Add(normalized_id) && UploadQueue.IsEnabled)
                    AppendIdToFileEnd_Unlocked(UploadQueue.QueueFilePath, normalized_id);
            }
        }

        // only called when locked!
        private static void AppendIdToFileEnd_Unlocked(string filePath, string id)
        {
            File.AppendAllText(filePath, id + System.Environment.NewLine);
        }

        /// <summary>
        /// Replaces the in-memory set with the file's contents and skips blank lines; when the file
        /// is missing, the set is left as it is.
        /// </summary>
        internal static void Load()
        {
            string filePath = UploadQueue.QueueFilePath;

            if (File.Exists(filePath) == false)
                return;

            using (var sr = new System.IO.StreamReader(filePath))
            {
                lock (syncLock)
                {
                    list.Clear();

                    while (sr.ReadLine() is var line && line != null)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            continue;

                        list.Add(Normalize(line));
                    }
                }
            }
        }
    }
}
