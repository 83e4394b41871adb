/*
 * Parses two kinds of sensor input. FI3InclinoPayload decodes an 18-byte inclinometer frame into
 * packed 12-bit readings, calibration factors and a checksum, and derives angles from them.
 * ForceReaderModule reads force either from a text stream framed by STX and ETX or from LineScale3
 * binary frames arriving over COM or BLE. It converts the force to kilograms force, subtracts a
 * tara, checks a limit and broadcasts the result. Its Run registers a 100 ms status reporter,
 * requests a port scan and then handles queue messages until the application exits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PullingCollect
{
    /// <summary>
    /// Frame layout: bytes 0–1 are the header, 2–4 the A group, 5–7 the B group, 8–10 the F group,
    /// 12–13 CAL_A, 14–15 CAL_B and 16–17 the checksum. Multi-byte integers are read with
    /// BitConverter in the machine's byte order.
    /// </summary>
    public class FI3InclinoPayload
    {
        public const int FRAME_SIZE = 18;
        // byte[] 
        private readonly byte[] bytes;
        // uint16 
        public readonly ushort header;
        // 24 bit A group (bytes 2 to 4)
        public readonly ushort A0L;
        public readonly ushort A0H;
        // 24 bit B group (bytes 5 to 7)
        public readonly ushort B0L;
        public readonly ushort B0H;
        // 24 bit F group (bytes 8 to 10)
        public readonly ushort FL;
        public readonly ushort FH;
        // uint16      
        public readonly ushort CAL_A;
        public readonly ushort CAL_B;
        // uint16
        public readonly ushort frameChecksum;

        public ushort CalculatedChecksum
        {
            get
            {
                // The checksum covers the 14 bytes from index 2 to 15, so it includes byte 11,
                // which is not otherwise parsed.
                const int CHECKSUM_LENGTH = 16 - 2;
                const int CHECKSUM_START = 2; // 0 is header start, 1 is header end, 2 is first byte to checksum
                return CRC16.ComputeChecksum(bytes, CHECKSUM_START, CHECKSUM_LENGTH);
            }
        }
        public bool IsValidChecksum => CalculatedChecksum == frameChecksum;
        /// <summary>
        /// Both header bytes must be 0xFF.
        /// </summary>
        public bool IsValidHeader => bytes[0] == 0xFF && bytes[1] == 0xFF;

        /// <summary>
        /// The subtraction is done in int, so the difference can be negative. For example, B0L
        /// 2100, B0H 2000 and CAL_B 5000 give 100 × 5000 / 10,000,000 = 0.05 degrees.
        /// </summary>
        public float B_deg => (float)(((double)(B0L - B0H) * CAL_B) / 10000 / 1000);
        public float A_deg => (float)(((double)(A0L - A0H) * CAL_A) / 10000 / 1000);
        /// <summary>
        /// A value within 10 of either end of the 12-bit range 0 to 4095 counts as out of range.
        /// </summary>
        private static bool isChannelOutOfRange(ushort x0L, ushort x0H)
        {
            return x0L <= 10 || x0L >= 4085 || x0H <= 10 || x0H >= 4085;
        }
        public bool isOutOfRange => isChannelOutOfRange(A0L, A0H) || isChannelOutOfRange(B0L, B0H);

        /// <summary>
        /// Reads three bytes, low byte first, into a 24-bit value and splits it into two 12-bit
        /// halves: 0x34, 0x12, 0xAB form 0xAB1234, which gives 0x234 and 0xAB1.
        /// </summary>
        private static void Unpack24BitsFrom3Bytes(byte[] array, int startIndex, out ushort low_12bits, out ushort high_12bits)
        {
            var lsb = array[startIndex];
            var mid = array[startIndex + 1];
            var msb = array[startIndex + 2];
            uint res = (uint)lsb | (uint)mid << 8 | (uint)msb << 16;
            low_12bits = (ushort)(res & (0xFFFu));
            high_12bits = (ushort)(res >> 12);
        }

        /// <summary>
        /// Needs at least 18 bytes; TryParse checks the count before calling this.
        /// </summary>
        public FI3InclinoPayload(List<byte> byteList)
        {
            bytes = byteList.ToArray();
            header = BitConverter.ToUInt16(bytes, 0);
            // A0L
            // Offset 2 with 3 bytes for A group
            Unpack24BitsFrom3Bytes(bytes, 2, out A0L, out A0H);
            // B0L
            // Offset 5 with 3 bytes for B group
            Unpack24BitsFrom3Bytes(bytes, 5, out B0L, out B0H);
            // FL
            // offset 8 with 3 bytes to the F group
            Unpack24BitsFrom3Bytes(bytes, 8, out FL, out FH);
            CAL_A = BitConverter.ToUInt16(bytes, 12);
            CAL_B = BitConverter.ToUInt16(bytes, 14);
            frameChecksum = BitConverter.ToUInt16(bytes, 16);
        }

        /// <summary>
        /// Returns false with a null result for a null list or any list not exactly 18 bytes long.
        /// Otherwise the result is always built, even when the checksum or header fails and false
        /// is returned.
        /// </summary>
        public static bool TryParse(List<byte> byteList, out FI3InclinoPayload result)
        {
            if (byteList?.Count != FI3InclinoPayload.FRAME_SIZE)
            {
                result = null;
                return false;
            }

            result = new FI3InclinoPayload(byteList);
            return result.IsValidChecksum && result.IsValidHeader;
        }
    }

    /// <summary>
    /// Reads force from two sources, which share one tara, one limit and one status tracker.
    /// </summary>
    public class ForceReaderModule: AbstractModule
    {
        private const int RINSTRUM_MIN_FRAME_SIZE = 11;
        private const int RINSTRUM_MAX_FRAME_SIZE = 50;
        // we DO care about the frame size because the buffer is small enough for the this limit to be reached during serial read time!
        // and the buffer will lock up forcing only spot readings until it doesn't, if we don't cut off the buffer!
        private const int MaxRinstrumGarbageCharactersStored = RINSTRUM_MAX_FRAME_SIZE - 1;

        public ForceReaderModule(): base()
        {
            name = "forcereader";
        }

        /// <summary>
        /// Set by a "force_set_tara" message, or automatically before the first reading, and
        /// cleared once a tara is stored.
        /// </summary>
        private bool setnexttara = false;
        private float? tara = null;
        private readonly DeviceStatusTracker statusTracker = new DeviceStatusTracker();
        /// <summary>
        /// The limit in kilograms force above the tared value; zero turns the limit check off.
        /// </summary>
        float limit = 0;

        /// <summary>
        /// Group 1 is a frame: STX, an optional minus, whitespace, number characters, one uppercase
        /// letter and ETX. Group 5 is everything after it and must hold at least one character, so
        /// a frame is taken only once more data follows it.
        /// </summary>
        private readonly Regex rinstrumRegex = new Regex(@"(\u0002(-)?\s+([\d.+-]+)([A-Z])\u0003)(.+)", RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Matches values with two decimals, such as 1.25 or 123.45, which autodetect treats as
        /// kilonewtons.
        /// </summary>
        private readonly Regex kilonewtonRegex = new Regex(@"^\d{1,3}\.\d\d$", RegexOptions.Compiled);

        private string buffer = "";

        private readonly LineScale3Parser parser = new LineScale3Parser();
        


        // Last receive time over the "linescale_raw_com" message
        private DateTime LineScaleComLastReceive = DateTime.MinValue;
        /// <summary>
        /// After each COM message, BLE data is held off for this long.
        /// </summary>
        private static readonly TimeSpan LineScaleComReadTimeout = TimeSpan.FromSeconds(5.0);

        /// <summary>
        /// Appends the chunk and tries start positions from 11 characters before the end down to 0.
        /// Regex.Match searches forward from each start, so the latest frame that has data after it
        /// is found first, and older frames in the buffer are skipped. After a match, the buffer
        /// keeps only the text after the frame.
        /// </summary>
        public void ReadIter(string serialData)
        {
            buffer += serialData;

            for (int greedyScanIndex = buffer.Length - RINSTRUM_MIN_FRAME_SIZE; greedyScanIndex >= 0; greedyScanIndex--)
            {
                Match rinstrumMatch = rinstrumRegex.Match(buffer, greedyScanIndex);
                if (rinstrumMatch.Success)
                {
                    statusTracker.MarkDataRead();

                    // If we're still waiting for the first measurement, set tara even if the user didn't explicitly request it.
                    // We usually want a tara anyway (a safety reset on sensor drift) and we don't have a tara to set to
                    // per-reading for sensor drift. And it's better to display the relative force than the absolute force.
                    if (!tara.HasValue)
                    {
                        // The first reading becomes the tara, so values are reported relative to
                        // it.
                        setnexttara = true;
                    }

                    var data = rinstrumMatch.Groups[1].ToString();
                    var sign = rinstrumMatch.Groups[2].ToString();
                    var rawValue = rinstrumMatch.Groups[3].ToString();
                    var unit = rinstrumMatch.Groups[4].ToString();
                    var extraAhead = rinstrumMatch.Groups[5].ToString();
                    var kg_force = Util.safeParseFloat(rawValue);
                    // The sign is captured outside the number group, so it is applied here.
                    if (sign == "-")
                    {
                        kg_force = -kg_force;
                    }


                    buffer = extraAhead;

                    // Autodetect scales by MainForm.force_multiplier and then converts two-decimal
                    // values from kilonewtons. For example, "1.25" with a multiplier of 1 gives
                    // 1.25 × 1000 / 9.8084 ≈ 127.4 kgf.
                    if (PullingView.AppSettings.RinstrumForceUnit == RinstrumUnits.Units.Autodetect)
                    {
                        kg_force *= MainForm.force_multiplier;
                        var mKillonewton = this.kilonewtonRegex.Match(rawValue);
                        if (mKillonewton.Success)
                        {
                            kg_force = kg_force * 1000f / 9.8084f;
                        }
                    }
                    else
                    {
                        // User, or requested-but-not-yet-saved or restored settings are used
                        float forReturnKgForce;
                        // A fixed unit is converted to kilograms force with the factor 9.8084, and
                        // an unknown unit passes through unchanged.
                        switch (PullingView.AppSettings.RinstrumForceUnit)
                        {
                            case RinstrumUnits.Units.KilogramForce:
                                forReturnKgForce = kg_force;
                                break;
                            case RinstrumUnits.Units.Kilonewton:
                                forReturnKgForce = (kg_force * 1000f / 9.8084f);
                                break;
                            case RinstrumUnits.Units.Newton:
                                forReturnKgForce = (kg_force / 9.8084f);
                                break;
                            default:
                                forReturnKgForce = kg_force;
                                break;
                        }
                        kg_force = forReturnKgForce;
                    }

                    // The broadcast value is tared. An automatic first tara is set only after this
                    // broadcast, so the first reading shows its full value.
                    messageQueue.Broadcast(new
                    {
                        msg = "force_data",
                        val = kg_force - tara.GetValueOrDefault(),
                        extra = data
                    });

                    // Only forces above the limit raise an alert; negative tared values never do.
                    if ((limit != 0) && (kg_force - tara.GetValueOrDefault()) > limit)
                    {
                        // device "alerting" state is an approximation -- it doesn't take into account any tara values.

                        statusTracker.MarkDataAlert();

                        messageQueue.Broadcast(new
                        {
                            msg = "force_limit_alert",
                            val = true
                        });
                    }

                    if(setnexttara)
                    {
                        // The tara is stored after unit conversion, in kilograms force.
                        tara = kg_force;
                        messageQueue.Broadcast(new
                        {
                            msg = "force_tara",
                            val = kg_force
                        });
                        setnexttara = false;
                    }

                    return;
                }
            }

            // When no frame is found, only the newest 49 characters are kept, so an unfinished
            // frame survives and the buffer stays bounded.
            if (buffer.Length > MaxRinstrumGarbageCharactersStored)
            {
                buffer = buffer.Substring(buffer.Length - MaxRinstrumGarbageCharactersStored);
            }
        }
        /// <summary>
        /// Null or empty input is ignored. The decoded bytes are appended to the parser, and frames
        /// are handled for as long as the parser returns a valid one; the first missing or invalid
        /// frame ends the loop.
        /// </summary>
        private void ReadLineScale(string base64String)
        {
            if (string.IsNullOrEmpty(base64String))
            {
                // discard
                return;
            }
            var data = Convert.FromBase64String(base64String);
            parser.Append(data);

            for ((LineScale3Frame? frame, byte[] frameBytes) parsingResult;
                (parsingResult = parser.TryParse()).frame is LineScale3Frame sometimesFrame && sometimesFrame.IsValidFrame;)
            {
                ReadLineScale(sometimesFrame, parsingResult.frameBytes);
            }
        }

        /// <summary>
        /// Follows the same tara, limit and alert steps as the text path, using UnitsNet Force
        /// values built from the tara and limit in kilograms force.
        /// </summary>
        private void ReadLineScale(in LineScale3Frame frame, byte[] frameBytes)
        {
            statusTracker.MarkDataRead();

            // If we're still waiting for the first measurement, set tara even if the user didn't explicitly request it.
            // We usually want a tara anyway (a safety reset on sensor drift) and we don't have a tara to set to
            // per-reading for sensor drift. And it's better to display the relative force than the absolute force.
            if (!tara.HasValue)
            {
                setnexttara = true;
            }

            var raw = frame.Value;
            var forTara = UnitsNet.Force.FromKilogramsForce(tara.GetValueOrDefault());
            var forLimit = UnitsNet.Force.FromKilogramsForce(limit);
            var forDisplay = raw - forTara;
            // Any working mode other than real time is flagged to receivers and raises an alert.
            bool isNotRTF = (frame.WorkingMode != LineScale3Frame.WorkOption.RealTime);
            // val = is the tared value in kilograms only!
            messageQueue.Broadcast(new
            {
                msg = "force_data",
                val = (float)forDisplay.KilogramsForce,
                extra = LineScale3RawFrameBytes.ToRawString(frameBytes),
                not_RTF = isNotRTF
            });

            // && binds tighter than ||, so this alerts when the limit is set and exceeded, or
            // whenever the frame is not in real-time mode, whatever the limit.
            if (limit != 0 && (forDisplay > forLimit) || isNotRTF)
            {
                // device "alerting" state is an approximation -- it doesn't take into account any tara values.

                statusTracker.MarkDataAlert();

                messageQueue.Broadcast(new
                {
                    msg = "force_limit_alert",
                    val = true
                });
            }

            if (setnexttara)
            {
                // The tara is taken from the untared value.
                tara = (float)raw.KilogramsForce;
                messageQueue.Broadcast(new
                {
                    msg = "force_tara",
                    val = tara
                });
                setnexttara = false;
            }
        }

        /// <summary>
        /// Registers the 100 ms status reporter, asks for a port scan, then handles messages until
        /// the queue returns null at application exit.
        /// </summary>
        public override void Run()
        {
            SharedTimers.AddTickHandler(SharedTimers.INTERVAL_100MS, () =>
            {
                if (statusTracker.HasStatusChanged(out var newStatus))
                {
                    messageQueue.Broadcast(new
                    {
                        msg = "force_status_change",
                        val = DeviceStatusTracker.ToString(newStatus)
                    }, this.messageQueue.threadId);
                }
            });
            messageQueue.Broadcast(new
            {
                msg = "start_port_scan"
            });

            while (true)
            {
                var msg = messageQueue.Get_BlockUntilMessageOrAppExit();
                if (msg is null)
                {
                    break;
                }
                msg.whenString("msg", val =>
                {

                    switch (val)
                    {
                        case "force_raw":
                        {
                            var rinstrumData = (string)msg.message["val"];
                            ReadIter(rinstrumData);
                            return;
                        }

                        case "linescale_raw_com":
                        {
                            // The time is recorded before parsing, so BLE data is held off even if
                            // this payload is empty.
                            LineScaleComLastReceive = DateTime.UtcNow;

                            var lineScaleBase64 = (string)msg.message["val"];
                            ReadLineScale(lineScaleBase64);
                            return;
                        }

                        case "linescale_raw_ble":
                        { 
                            // BLE data is used only when no COM data has come for 5 seconds or
                            // more: COM data at 0 s blocks BLE data at 3 s but not at 6 s. With no
                            // COM data yet, the last time is DateTime.MinValue, so BLE data is
                            // accepted.
                            if (DateTime.UtcNow-LineScaleComLastReceive >= LineScaleComReadTimeout)
                            {
                                var lineScaleBase64 = (string)msg.message["val"];
                                ReadLineScale(lineScaleBase64);
                            }
                            return;
                        }


                        case "force_set_tara":
                        {
                            // The next parsed reading from either source becomes the tara.
                            setnexttara = true;
                            return;
                        }

                        case "user_sets_forcelimit":
                        {
                            // The limit applies to both sources and is echoed as the "force_limit"
                            // setting.
                            limit = (float)msg.message["val"];

                            messageQueue.Broadcast(new
                            {
                                msg = "settings_set",
                                key = "force_limit",
                                val = limit
                            });
                            return;
                        }
                    }
                });
            }
        }
    }
}
