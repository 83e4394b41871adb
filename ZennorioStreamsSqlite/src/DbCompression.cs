using System;
using System.IO;
using System.IO.Compression;
using ZstdSharp;

namespace Zennorio.Streams.Sqlite
{
    /// <summary>
    /// Compresses and decompresses the blobs of <see cref="DbFiles"/> and <see cref="DbByteStreams"/>. Each
    /// row stores the method it was compressed with (the low byte of <see cref="DbCompressionOptions"/>).
    /// </summary>
    internal static class DbCompression
    {
        /// <summary>
        /// The compression method lives in the low byte. Higher bits are flags such as
        /// DeleteUncompressedIfCompressionWins and PurgeUnusedEntries, and are never stored.
        /// </summary>
        internal const DbCompressionOptions MethodMask = (DbCompressionOptions)0xFF;

        internal static DbCompressionOptions GetMethod(DbCompressionOptions options) => options & MethodMask;

        internal static byte[] Compress(byte[] data, DbCompressionOptions method)
        {
            switch (method)
            {
                case DbCompressionOptions.Uncompressed:
                    // This returns the caller's array itself, not a copy.
                    return data;
                case DbCompressionOptions.Zstd_9:
                    using (var compressor = new Compressor(9))
                        return compressor.Wrap(data).ToArray();
                case DbCompressionOptions.ZstandardMax:
                    using (var compressor = new Compressor(Compressor.MaxCompressionLevel))
                        return compressor.Wrap(data).ToArray();
                case DbCompressionOptions.GZIP:
                    using (var output = new MemoryStream())
                    {
                        // leaveOpen keeps output readable after the GZipStream is disposed.
                        // Disposing the GZipStream before ToArray flushes the complete gzip data.
                        using (var gzip = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true))
                        {
                            gzip.Write(data, 0, data.Length);
                        }
                        return output.ToArray();
                    }
                default:
                    // Stored rows carry the method value. Any value this switch does not list
                    // cannot be compressed or read back.
                    throw new NotSupportedException($"Compression method {method} is not supported!");
            }
        }

        internal static byte[] Decompress(byte[] data, DbCompressionOptions method)
        {
            switch (method)
            {
                case DbCompressionOptions.Uncompressed:
                    return data;
                case DbCompressionOptions.Zstd_9:
                // Both Zstandard levels produce the same format, so one decompressor reads either.
                case DbCompressionOptions.ZstandardMax:
                    using (var decompressor = new Decompressor())
                        return decompressor.Unwrap(data).ToArray();
                case DbCompressionOptions.GZIP:
                    using (var output = new MemoryStream())
                    {
                        using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                        {
                            gzip.CopyTo(output);
                        }
                        return output.ToArray();
                    }
                default:
                    throw new NotSupportedException($"Compression method {method} is not supported!");
            }
        }
    }
}
