/*
 * Turns a project into gzip-compressed queue files named by content hash, and skips content that
 * is already queued or already recorded as uploaded. SaveToQueueIfNew serializes three things in
 * turn into one reused MemoryStream: the project data, the optional embedded image and then the
 * metadata. Each serialization clears the stream, is hashed with SHA-1, and is written as
 * part.<hash>.gz or main.<hash>.gz. The metadata refers to the part files through "sha1:<hash>"
 * values. A static lock keeps saves in this process one at a time, and nothing is queued while
 * IsEnabled is false.
 */
using Zennorio;
using Zennorio.Log;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PullingView.ProjectUpload
{
    internal class UploadQueue
    {
        /// <summary>
        /// Lets only one save run at a time, so two threads in this process cannot both pass the
        /// File.Exists check in WriteToQueueIfNew and write the same queue file.
        /// </summary>
        private static readonly object syncLock = new object();

        /// <summary>
        /// Evaluated once when the type initializes, so later changes to the environment variables
        /// do not switch queueing on or off.
        /// </summary>
        internal static bool IsEnabled { get; } = !HasZennorioEnvironmentVariables();

        // if any of following env variables are set, return true
        internal static bool HasZennorioEnvironmentVariables() =>
            new[] {
                "ZENNORIO_REPOS",
                "ZENNORIO_SHARED",
            }.Any(varName => System.Environment.GetEnvironmentVariable(varName) != null);

        /// <summary>
        /// Folder holding the pending .gz files; UploadTask scans it and deletes each file once it
        /// is uploaded.
        /// </summary>
        internal static string QueueDirPath => Path.Combine(AppSettings.SettingsDirPath, "queue");
        /// <summary>
        /// Text file with one name per line, where UploadedFileNamesList records the names already
        /// uploaded.
        /// </summary>
        internal static string QueueFilePath => Path.Combine(AppSettings.SettingsDirPath, "queue.dat");

        internal static void SaveToQueueIfNew(ProjectFile project)
        {
            // A null project throws before the try block, so it is the only failure the caller
            // sees; later failures are only logged.
            if (project == null)
                throw new ArgumentNullException(nameof(project));

            if (IsEnabled == false)
                return;

            lock (syncLock) // only allow single threaded
            {
                try
                {
                    // All three serializations reuse this one stream. WriteToStream truncates it
                    // each time, and leaveOpen: true keeps it usable after each write and hash.
                    using (var uncompressedStream = new MemoryStream())
                    {
                        JArray data = CloneDataOnly(project);
                        
                        // Returning here writes nothing at all, neither metadata nor image, when
                        // the project has no data.
                        if (data == null) // Skip empty project
                            return;

                        WriteToStream(data, uncompressedStream, leaveOpen: true);

                        // The hash covers the exact serialized bytes, so any change in JSON
                        // formatting gives new file names and the same content gets queued again.
                        string data_hash = ToSHA1(uncompressedStream);
                        WriteToQueueIfNew($"part.{data_hash}.gz", uncompressedStream, leaveOpen: true);

                        string embedded_image_hash = null;

                        // image can be large, estimated 30-90+ kB!
                        JValue imageToken = CloneEmbeddedImageOnly(project);
                        if (imageToken != null)
                        {
                            WriteToStream(imageToken, uncompressedStream, leaveOpen: true);
                            embedded_image_hash = ToSHA1(uncompressedStream);

                            WriteToQueueIfNew($"part.{embedded_image_hash}.gz", uncompressedStream, leaveOpen: true);
                        }

                        JObject metadataObj = CloneMetadataOnly(project);
                        metadataObj["filename"] = Path.GetFileName(project.FilePath); // use original file name!
                        // The data array is not stored in the metadata; the main file points to it
                        // by its part hash, e.g. "data": "sha1:" followed by 40 hex characters.
                        SetSha1Hash(metadataObj, "data", data_hash);

                        if (string.IsNullOrEmpty(embedded_image_hash) == false)
                            SetSha1Hash((JObject)metadataObj["en1991_biomech"], "imageBase64", embedded_image_hash);

                        metadataObj.Remove("last_save_time"); // not a meta property, but arguably important to detect any project changes?

                        if (CanSortMetaProperties(project))
                            // latest collectors supposedly sort properties themselves
                            metadataObj = SortProperties(metadataObj);

                        WriteToStream(metadataObj, uncompressedStream, leaveOpen: true);

                        // create project hash without any client modifications
                        string meta_hash = ToSHA1(uncompressedStream);

                        // last_save_time and cid are added only after meta_hash is taken. Two
                        // saves that differ only in save time or machine therefore get the same
                        // main file name, and WriteToQueueIfNew skips the second one.
                        if (project.ContainsKey("last_save_time"))
                            metadataObj["last_save_time"] = project.GetString("last_save_time");

                        // adding cid is used for contributed project queries in "connected data science / extra data science" service
                        // service needs to query "collector id" separately because unit tests change the information when running
                        metadataObj["cid"] = Zennorio.Utils.ZennorioUtils.TryGetSystemUUID(AppSettings.SettingsDirPath);

                        // Serializing again replaces the hashed bytes with the version that
                        // includes last_save_time and cid; this version, not the hashed one, is
                        // what gets compressed.
                        WriteToStream(metadataObj, uncompressedStream, leaveOpen: true);

                        WriteToQueueIfNew($"main.{meta_hash}.gz", uncompressedStream, leaveOpen: true);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is logged and not rethrown, such as an InvalidCastException from
                    // an image value that is not a JValue. Part files written before the failure
                    // stay queued without their main file.
                    FLog.Error("Failed to add project to queue!", ex);
                }
            }
        }

        /// <summary>
        /// Skips the write when the name is already in the uploaded list or a file of that name is
        /// already queued; since names are content hashes, an equal name means equal content.
        /// </summary>
        private static void WriteToQueueIfNew(string outputFileName, Stream uncompressedStream, bool leaveOpen)
        {
            if (UploadedFileNamesList.Contains(outputFileName))
                return; // no need to write. Already in file list

            // don't write the file if already written
            string outputFilePath = Path.Combine(QueueDirPath, outputFileName);
            if (File.Exists(outputFilePath))
                return; // no need to write. Already in file system

            // no need to add to file because UploadTask will do that later after processing queue

            try
            {
                // Creates the queue folder on first use and does nothing if it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(outputFilePath));

                using (var compressedStream = File.Create(outputFilePath))
                using (var compressor = new GZipStream(compressedStream, CompressionLevel.Optimal))
                {
                    // Hashing left the position at the end, so the stream must be rewound here;
                    // otherwise nothing would be copied and an empty archive would be written.
                    uncompressedStream.Position = 0;
                    uncompressedStream.CopyTo(compressor);
                }
            }
            finally
            {
                // Closes the stream only for callers passing leaveOpen: false; SaveToQueueIfNew
                // always passes true because it reuses the stream.
                if (leaveOpen == false)
                    uncompressedStream.Close();
            }
        }

        // return new object because JObject.DeepClone() does not allow sort.. it creates new objects anyway, adding property sorts them alphabetically
        private static JObject SortProperties(JObject obj)
        {
            // Null or empty objects are returned as the same instance, not as a copy.
            if (obj == null || obj.Count == 0) // avoid reflection in ordering
                return obj;

            var sortedObj = new JObject();

            // Ordinal order puts uppercase first, so keys b, A, a come out as A, a, b. Nested
            // objects and arrays are rebuilt recursively; other values are added as they are.
            foreach (JProperty prop in obj.Properties().OrderBy(prop => prop.Name, System.StringComparer.Ordinal))
            {
                if (prop.Value is JObject jo)
                    sortedObj.Add(new JProperty(prop.Name, SortProperties(jo)));
                else if (prop.Value is JArray ja)
                    sortedObj.Add(new JProperty(prop.Name, SortProperties(ja)));
                else
                    sortedObj.Add(prop);
            }

            return sortedObj;
        }

        /// <summary>
        /// Keeps the element order, since array order is part of the data; only the objects inside
        /// it, at any depth, get their keys sorted.
        /// </summary>
        private static JArray SortProperties(JArray array)
        {
            if (array == null || array.Count == 0) // avoid reflection in ordering
                return array;

            var sortedArray = new JArray();

            foreach (JToken item in array)
            {
                if (item is JObject jo)
                    sortedArray.Add(SortProperties(jo));
                else if (item is JArray ja)
                    sortedArray.Add(SortProperties(ja));
                else
                    sortedArray.Add(item);
            }

            return sortedArray;
        }

        /// <summary>
        /// Sorting applies only to collector versions above 1.32: a null version or 1.32 gives
        /// false, and 1.33 gives true.
        /// </summary>
        private static bool CanSortMetaProperties(ProjectFile project) // tested 32.0 no
        {
            Version collectorVersion = project.CollectorVersionNumber;
            if (collectorVersion == null || collectorVersion <= new Version(1, 32))
                return false;

            return true;
        }

        /// <summary>
        /// Truncates the stream before writing, so afterwards it holds only obj, serialized in
        /// indented (non-compact) form; every hash depends on this exact layout.
        /// </summary>
        private static void WriteToStream(JToken obj, MemoryStream stream, bool leaveOpen)
        {
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));

            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            if (stream.CanWrite == false)
                throw new ArgumentException("Stream is not writable!");

            stream.SetLength(0);  // clear previously contained data

            Util.SaveJsonToStream(obj, stream, leaveOpen: leaveOpen, compactFormat: false);
        }

        private static string ToSHA1(Stream inputStream)
        {
            if (inputStream == null)
                throw new ArgumentNullException(nameof(inputStream));

            if (inputStream.CanRead == false)
                throw new ArgumentException("Stream not readable!");

            if (inputStream.CanSeek == false)
                throw new ArgumentException("Stream not seekable!");

            // Hashes from the start, whatever position the previous write left, and leaves the
            // position at the end.
            inputStream.Position = 0;

            using (var sha1 = new SHA1Managed())
                return ToHashString(sha1.ComputeHash(inputStream));
        }

        /// <summary>
        /// Lowercase hex with two characters per byte: a 20-byte SHA-1 gives 40 characters, and
        /// byte 0x0A gives "0a".
        /// </summary>
        private static string ToHashString(byte[] bytes)
        {
            StringBuilder builder = new StringBuilder(2 * bytes.Length);
            foreach (byte b in bytes)
                builder.Append(b.ToString("x2", CultureInfo.InvariantCulture));

            return builder.ToString();
        }

        private static JArray CloneDataOnly(ProjectFile project)
        {
            JArray data = project.GetData();

            // A null array and an empty array both yield null, which SaveToQueueIfNew treats as
            // nothing to queue.
            if (data == null || data.Count == 0) // project must not be empty
                return null;

            // Deep clone, so the serialized copy shares no tokens with the live project.
            return (JArray)data.DeepClone();
        }

        private static void SetSha1Hash(JObject obj, string propertyName, string sha1hash)
            => obj[propertyName] = "sha1:" + sha1hash;

        /// <summary>
        /// Returns null when the biomech object or its imageBase64 property is missing; an
        /// imageBase64 that is not a primitive makes the cast throw.
        /// </summary>
        private static JValue CloneEmbeddedImageOnly(ProjectFile project)
        {
            if (project?.GetEN1991Biomech(includeImage: true) is not JObject biometObj)
                return null;

            JToken imageToken = biometObj.GetPropertyValue("imageBase64");
            if (imageToken == null)
                return null;

            return (JValue)imageToken;
        }

        /// <summary>
        /// Takes the exported metadata and attaches the biomech object fetched without its image,
        /// so the image itself never appears in the main file.
        /// </summary>
        private static JObject CloneMetadataOnly(ProjectFile project)
        {
            JObject metadataObj = project.ExportMetadataOnly();

            if (project.GetEN1991Biomech(includeImage: false) is JObject biometObj)
                metadataObj["en1991_biomech"] = biometObj;

            return metadataObj;
        }
    }
}
