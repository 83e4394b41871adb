/*
 * Buffers incoming bytes and looks for CR bytes that end frames. The 20 bytes ending at each CR
 * are read as a LineScale3Frame. The first candidate that passes IsValidFrame is returned, and
 * everything up to its CR is removed from the buffer. The returned byte array is a single reused
 * field, so the next successful parse overwrites it; callers copy it if they keep it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PullingCollect
{
    internal class LineScale3Parser
    {
        private const int MaxBufferSize = 8192;
        private const int MaxGarbageCharactersStored = 19;

        private readonly List<byte> buffer = new List<byte>(capacity: MaxBufferSize);

        private readonly byte[] frameBytes = new byte[LineScale3Frame.FrameLength];

        /// <summary>
        /// If the new bytes would push the buffer past 8192, the oldest half is dropped first; a
        /// very large chunk can still exceed the limit.
        /// </summary>
        internal void Append(byte[] bytes)
        {
            if (buffer.Count + bytes.Length > MaxBufferSize)
            {
                buffer.RemoveRange(0, buffer.Count / 2);
            }

            buffer.AddRange(bytes);
        }

        /// <summary>
        /// Scans CR to CR, starting at the first CR in the buffer. Candidates that fail validation
        /// are skipped by moving past their CR. When no CR remains, only the last 19 bytes are
        /// kept, which is enough to hold a frame missing only its CR.
        /// </summary>
        internal (LineScale3Frame? Frame, byte[] FrameBytes) TryParse()
        {
            int startIndex = 0;
            while (true)
            {
                int frameEndIndex = IndexOfFrameEnd(startIndex);
                if (frameEndIndex == -1)
                {
                    // Unhandled garbage storage is deliberately maintained for debugging purposes.
                    if (buffer.Count > MaxGarbageCharactersStored)
                    {
                        buffer.RemoveRange(0, buffer.Count - MaxGarbageCharactersStored);
                    }

                    return (null, null);
                }

                // With FrameLength 20, a CR at index 25 gives a candidate frame from index 6 to
                // 25.
                int frameStartIndex = frameEndIndex - LineScale3Frame.FrameLength + 1;
                LineScale3Frame? frame = TryParse(frameStartIndex);
                if (frame?.IsValidFrame ?? false)
                {
                    buffer.RemoveRange(0, frameEndIndex + 1);
                    return (frame, frameBytes);
                }

                startIndex = frameEndIndex + 1;
            }
        }

        /// <summary>
        /// Parse LED20 protocol frame.
        /// </summary>
        /// <param name="startIndex">Starting index of the frame.</param>
        /// <returns>Parsed frame or <c>NULL</c> in case of failure.</returns>
        private LineScale3Frame? TryParse(int startIndex)
        {
            // A negative start means the CR came within the first 19 bytes, so there is no full
            // frame before it.
            if (startIndex < 0 || buffer.Count < LineScale3Frame.FrameLength)
            {
                return null;
            }

            return ToStruct(startIndex);
        }

        private int IndexOfFrameEnd(int startIndex)
        {
            for (int i = startIndex; i < buffer.Count; i++)
            {
                if (buffer[i] == '\r')
                {
                    return i;
                }
            }

            return -1;
        }

        private LineScale3Frame ToStruct(int startIndex)
        {
            // Copies into the shared frameBytes array, which is also returned to the caller.
            buffer.CopyTo(startIndex, frameBytes, 0, frameBytes.Length);
            return MemoryMarshal.Read<LineScale3Frame>(frameBytes);
        }

        /// <summary>
        /// Requires exactly 20 bytes and throws ArgumentException otherwise, reporting -1 for a
        /// null array.
        /// </summary>
        internal static LineScale3Frame ToStruct(byte[] bytes)
        {
            if (bytes?.Length != LineScale3Frame.FrameLength)
            {
                throw new ArgumentException($"Invalid array length: {bytes?.Length ?? -1}!");
            }

            return MemoryMarshal.Read<LineScale3Frame>(bytes);
        }
    }
}
