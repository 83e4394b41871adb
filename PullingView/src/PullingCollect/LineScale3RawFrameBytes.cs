/*
 * Turns frame bytes into ASCII text with an "LS3:" prefix, and parses such text back into a
 * LineScale3Frame. Bytes above 127 become '?' in ASCII, so they do not round-trip.
 */
using System;
using System.Text;

namespace PullingCollect
{
    internal static class LineScale3RawFrameBytes
    {
        private const string Prefix = "LS3:";

        internal static string ToRawString(byte[] frameBytes)
        {
            return Prefix + Encoding.ASCII.GetString(frameBytes);
        }

        internal static bool IsRawString(string str)
        {
            return !string.IsNullOrEmpty(str) && str.StartsWith(Prefix, StringComparison.Ordinal);
        }

        internal static string RemovePrefix(string str)
        {
            // Assumes the prefix is present; call IsRawString first, as shorter strings throw.
            return str.Substring(Prefix.Length);
        }

        internal static LineScale3Frame ParseRawString(string raw)
        {
            string bytesString = RemovePrefix(raw);

            return LineScale3Parser.ToStruct(Encoding.ASCII.GetBytes(bytesString));
        }
    }
}
