using System.IO;
using ZstdSharp;

namespace Zennorio.Log
{
    /// <summary>
    /// Zstandard file compression (ZstdSharp.Port), used for finished log and recording files (".zst").
    /// </summary>
    public static class Zstd
    {
        public static int MaxCompressionLevel => Compressor.MaxCompressionLevel;

        /// <summary>
        /// Compresses sourceFilePath into destinationFilePath (replaced if it exists) at level;
        /// compressedLength is the size of the result.
        /// </summary>
        public static void Compress(string sourceFilePath, string destinationFilePath, out long compressedLength, int level)
        {
            using (var input = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write))
            {
                using (var zstd = new CompressionStream(output, level, leaveOpen: true))
                    input.CopyTo(zstd);
                compressedLength = output.Length;
            }
        }
    }
}
