/*
 * Turns raw serial bytes from an inclinometer into tilt readings that are broadcast on the
 * module's message queue. Queue messages either add bytes to a rolling buffer, ask for a new zero
 * reference (tara), or set an alert limit. ReadIter looks in the buffer first for a text frame in
 * X/Y or P form, then for an 18-byte binary frame in either of two binary formats. It hands the
 * first frame found to sendInclinoMessages, which subtracts the tara, broadcasts the data and any
 * limit alert, and stores a requested tara. A 100 ms tick handler reports status changes recorded
 * by the status tracker.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Collections.Generic;

namespace PullingCollect
{
    public class InclinoReaderModule : AbstractModule
    {
        readonly DeviceStatusTracker statusTracker = new DeviceStatusTracker();
        List<byte> buffer = new List<byte>();
        /// <summary>
        /// Group 1 is the frame text, groups 2 and 3 are X and Y, and group 4 is everything after
        /// the closing CRLF. Singleline lets group 4 span line breaks, and it needs at least one
        /// further character before a frame matches.
        /// </summary>
        readonly Regex xyRegex = new Regex(@"(X=([\d.+-]+)\r\nY=([\d.+-]+))\r\n(.+)", RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Uses the same group layout as the X/Y pattern, so ReadIter reads both in one way;
        /// leading whitespace before X is accepted by float.Parse.
        /// </summary>
        readonly Regex pRegex = new Regex(@"(P=(\s+[\d.+-]+),\s+([\d.+-]+))\r\n(.+)", RegexOptions.Compiled | RegexOptions.Singleline);

        bool setnexttara = false;
        /// <summary>
        /// Null until a tara is captured; until then readings are taken relative to zero.
        /// </summary>
        float? tarax;
        float? taray;
        /// <summary>
        /// Zero disables the limit alert.
        /// </summary>
        float limit = 0;

        /// <summary>
        /// Shortest suffix the text scan tries; a buffer with fewer bytes skips the text search.
        /// </summary>
        const int MEAS_MIN_FRAME_SIZE = 20;

        // size of one binary inclinometer frame
        const int BIN_FRAME_SIZE = 18;

        static readonly int MaxFrameSize = Math.Max(100, BIN_FRAME_SIZE);
        /// <summary>
        /// MaxFrameSize is 100, so 99 bytes are kept, which is enough to hold a frame that has only
        /// partly arrived.
        /// </summary>
        static readonly int MaxGarbageCharactersStored = MaxFrameSize - 1;

        public InclinoReaderModule(string postfix = "")
        {
            this.name = "inclino" + postfix;
        }

        /// <summary>
        /// Any unparsable text gives 0, e.g. an out-of-range "++++++" value; ReadIter flags that
        /// case separately.
        /// </summary>
        private float parseFloatSafe(string s)
        {
            float f = 0;

            try
            {
                f = float.Parse(s, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            { }

            return f;
        }

        void sendInclinoMessages(float valx, float valy, byte[] raw, bool oor, string formatcode)
        {
            // The first reading after start has no tara, so it requests one and becomes the tara
            // if it is in range.
            if (!tarax.HasValue) setnexttara = true;

            double cx = valx - tarax.GetValueOrDefault();
            double cy = valy - taray.GetValueOrDefault();

            // Example: x=1.5, y=2.0 with tara (0.5, 0) gives cx=1, cy=2 and distance √5 ≈ 2.236; x
            // and y are still broadcast without the tara.
            double m = Math.Sqrt(cx * cx + cy * cy);

            messageQueue.Broadcast(new
            {
                msg = "inclino_data",
                distance = m,
                x = valx,
                y = valy,
                raw = Convert.ToBase64String(raw),
                outofrange = oor,
                version = formatcode
            });

            // limit exceeded notification
            if (limit != 0 && m > limit && !oor)
            {
                // Raised again for every in-range reading above the limit.
                statusTracker.MarkDataAlert();
                messageQueue.Broadcast(new
                {
                    msg = "inclino_limit_alert",
                    status = true
                });
            }

            if (setnexttara)
            {
                // A reading that is out of range is never stored as tara, but the request is still
                // cleared below.
                if (!oor)
                {
                    tarax = valx;
                    taray = valy;

                    messageQueue.Broadcast(new
                    {
                        msg = "inclino_tara",
                        x = valx,
                        y = valy
                    });
                }

                setnexttara = false;
            }
        }

        public void ReadIter(byte[] serialData)
        {
            buffer.AddRange(serialData);

            // Walks start positions from the end backwards and stops at the first match, so the
            // newest complete frame wins.
            for (int pos = buffer.Count - MEAS_MIN_FRAME_SIZE; pos >= 0; pos--)
            {
                string spliceStr = Encoding.ASCII.GetString(buffer.Skip(pos).ToArray());

                Match match = xyRegex.Match(spliceStr);

                if (!match.Success)
                {
                    match = pRegex.Match(spliceStr);
                }

                if (match.Success)
                {
                    statusTracker.MarkDataRead();

                    string raw = match.Groups[1].ToString();

                    string strX = match.Groups[2].ToString();
                    float valX = parseFloatSafe(strX);

                    string strY = match.Groups[3].ToString();
                    float valY = parseFloatSafe(strY);

                    // test for out of range bubbles
                    bool isOutOfRange = false;
                    // Six signs in a row or a magnitude above 6 on either axis mark the reading
                    // out of range.
                    if (raw.Contains("++++++") || raw.Contains("------") || Math.Abs(valX) > 6 || Math.Abs(valY) > 6)
                    {
                        isOutOfRange = true;
                    }

                    string rest = match.Groups[4].ToString();
                    // Only the text after the frame is kept, so older frames and garbage before it
                    // are dropped.
                    buffer.Clear();
                    buffer.AddRange(Encoding.ASCII.GetBytes(rest));

                    sendInclinoMessages(valX, valY, Encoding.ASCII.GetBytes(raw), isOutOfRange, "INC");

                    return;
                }
            }

            // a binary frame could be in any of the supported formats
            for (int pos = buffer.Count - BIN_FRAME_SIZE; pos >= 0; pos--)
            {
                // pos never exceeds Count-18, so this window is always a full 18 bytes.
                var frameBuffer = buffer.Skip(pos).Take(BIN_FRAME_SIZE).ToList();

                // Murata is tried before FI3 at each position; Murata frames are always sent as in
                // range.
                if (MurataInclinoFrame.TryParse(frameBuffer, out MurataInclinoFrame murataInclinoFrame))
                {
                    statusTracker.MarkDataRead();

                    sendInclinoMessages(murataInclinoFrame.Deg_X, murataInclinoFrame.Deg_Y, frameBuffer.ToArray(), false, "MI");

                    // Drops everything up to the end of the frame and keeps bytes received after
                    // it.
                    buffer.RemoveRange(0, pos + BIN_FRAME_SIZE);

                    return;
                }

                if (FI3InclinoPayload.TryParse(frameBuffer, out FI3InclinoPayload fI3InclinoPayload))
                {
                    statusTracker.MarkDataRead();

                    sendInclinoMessages(fI3InclinoPayload.A_deg, fI3InclinoPayload.B_deg, frameBuffer.ToArray(), fI3InclinoPayload.isOutOfRange, "FI3");

                    buffer.RemoveRange(0, pos + BIN_FRAME_SIZE);

                    return;
                }
            }

            // limit the total length of the reader's buffer
            if (buffer.Count > MaxGarbageCharactersStored)
            {
                // Keeps only the last 99 bytes when no frame was found.
                buffer.RemoveRange(0, buffer.Count - MaxGarbageCharactersStored);
            }
        }

        public override void Run()
        {
            SharedTimers.AddTickHandler(SharedTimers.INTERVAL_100MS, () =>
            {
                if (statusTracker.HasStatusChanged(out DeviceStatusTracker.Status status))
                {
                    messageQueue.Broadcast(new { msg = "inclino_status_change", status = DeviceStatusTracker.ToString(status) }, messageQueue.threadId);
                }
            });

            while (true)
            {
                Message msg = messageQueue.Get_BlockUntilMessageOrAppExit();

                // Null means the application is exiting.
                if (msg == null)
                {
                    return;
                }

                msg.whenString("msg", (val) =>
                {
                    switch (val)
                    {
                        case "inclino_raw":
                            byte[] raw = Convert.FromBase64String((string)msg.message["val"]);
                            ReadIter(raw);
                            break;

                        case "inclino_set_tara":
                            setnexttara = true;
                            break;

                        case "user_sets_inclinolimit":
                            // The value must be a boxed float; a cast from another boxed numeric
                            // type throws.
                            limit = (float)msg.message["val"];

                            // Echoes the new limit so other modules can store the setting.
                            messageQueue.Broadcast(new
                            {
                                msg = "settings_set",
                                key = "inclino_limit",
                                val = limit,
                            });
                            break;
                    }
                });
            }
        }
    }
}
