/*
 * Reads a two-channel displacement sensor from raw serial bytes, which come in two forms: binary
 * frames checked by a CRC and reassembled by GenericFramebuf, and ASCII text lines. Binary
 * readings are stored under a lock as they arrive and are published by a 100 ms timer, which drops
 * values older than 500 ms. Text readings are published as soon as they are parsed. Both paths
 * subtract a tara, compare the result with a per mille limit and broadcast data, alert and tara
 * messages. Run registers the timer first and then handles queue messages until the application
 * exits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PullingCollect
{
    public class DlenReaderModule : AbstractModule
    {

        private static readonly int MaxFrameSize = 100;
        /// <summary>
        /// Keeps at most 99 unmatched bytes between reads, one less than the largest frame, so a
        /// partly received text line survives while older bytes are dropped.
        /// </summary>
        private static readonly int MaxGarbageCharactersStored = MaxFrameSize - 1;

        public DlenReaderModule() : base()
        {
            this.name = "dlenreader";
        }

        /// <summary>
        /// Set by a "dlen_set_tara" message and cleared once a tara has been stored, so the next
        /// reading becomes the new zero.
        /// </summary>
        private bool setnexttara = false;
        /// <summary>
        /// Tara offsets in micrometres. They are null until the first reading, which is then taken
        /// as the tara automatically.
        /// </summary>
        private float? tara1 = null;
        private float? tara2 = null;
        private readonly DeviceStatusTracker statusTracker = new DeviceStatusTracker();
        /// <summary>
        /// Alert threshold in per mille; zero turns limit alerts off.
        /// </summary>
        float limit_permille = 0;
        /// <summary>
        /// Scale factors applied only to readings from the A=/B= text form, after tara subtraction.
        /// </summary>
        float dlen_v1_corr = 1;
        float dlen_v2_corr = 1;

        /// <summary>
        /// Accumulates raw bytes for the text parsers, including the bytes already handled by the
        /// binary path.
        /// </summary>
        private readonly List<byte> buffer = new List<byte>();

        /// <summary>
        /// Matches lines like "A=120  B=80" ending in CR LF, with exactly two spaces between the
        /// fields. Group 1 is the line without CR LF, and groups 2 and 3 are the two values.
        /// </summary>
        private readonly Regex abRegex = new Regex(@"(A=(\d+)  B=(\d+))\r\n", RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Matches lines like "[120,80]" ending in CR LF, with the same group layout as the A=/B=
        /// pattern.
        /// </summary>
        private readonly Regex bracketsRegex = new Regex(@"(\[(\d+),(\d+)\])\r\n", RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Reassembles binary frames from the same byte stream; it keeps partial frames between
        /// calls.
        /// </summary>
        private GenericFramebuf ldcFramebuf = new GenericFramebuf();

        // Access to this block of variables MUST be locked by last_ldc_data_lock
        private readonly object last_ldc_data_lock = new object();
        /// <summary>
        /// Latest meta frame. It is forwarded once with the next data broadcast and then emptied.
        /// </summary>
        private List<byte> ldcLastMetaFrame = new List<byte>();
        private List<byte> ldcLastDataFrame0 = new List<byte>();
        private List<byte> ldcLastDataFrame1 = new List<byte>();
        /// <summary>
        /// Latest raw channel readings in tenths of a micrometre, with the tick count at which each
        /// one arrived, used to drop stale values.
        /// </summary>
        private short last_deci_um0 = 0;
        private short last_deci_um1 = 0;
        private long last_deci_um0_tick = 0;
        private long last_deci_um1_tick = 0;
        // We store the LDC data for a brief period in case the SharedTimers is lagging behind,
        // and we need some time between two scheduled callback runs.
        private const long PRESERVE_LAST_LDC_DATA_DURATION_MS = 500;

        /// <summary>
        /// Converts each present channel to per mille. When either value exceeds the limit in
        /// absolute value, it marks the device as alerting and broadcasts an alert. A null channel
        /// is skipped, and with the limit at zero nothing is checked.
        /// </summary>
        public void SetDataAlert(float? val1_um, float? val2_um)
        {
            if(limit_permille == 0)
            {
                return;
            }
            double? val1_permille = val1_um.HasValue ? Util.FromMicrometersToPerMille(val1_um.Value) : (double?)null;
            double? val2_permille = val2_um.HasValue ? Util.FromMicrometersToPerMille(val2_um.Value) : (double?)null;
            if (val1_permille.HasValue && Math.Abs(val1_permille.Value) > limit_permille
                || val2_permille.HasValue && Math.Abs(val2_permille.Value) > limit_permille)
            {
                // device "alerting" state is an approximation -- it doesn't take into account any tara values.

                statusTracker.MarkDataAlert();

                messageQueue.Broadcast(new
                {
                    msg = "elasto_limit_alert",
                    val = true
                }, this.messageQueue.threadId);
            }
        }
        /// <summary>
        /// Stores a channel's reading as its tara when a tara was requested or the channel has none
        /// yet; a channel passed as null keeps its old tara. Any change broadcasts both taras, with
        /// a missing one sent as 0, and clears the request even if only one channel was updated.
        /// </summary>
        public void SetTaraIfRequested(float? v1, float? v2)
        {
            bool setTara1 = v1.HasValue && (setnexttara || !tara1.HasValue);
            bool setTara2 = v2.HasValue && (setnexttara || !tara2.HasValue);
            if (setTara1)
            {
                tara1 = v1;
            }
            if (setTara2)
            {
                tara2 = v2;
            }
            if (setTara1 || setTara2)
            {
                messageQueue.Broadcast(new
                {
                    msg = "dlen_tara",
                    val1 = tara1.GetValueOrDefault(),
                    val2 = tara2.GetValueOrDefault()
                }, this.messageQueue.threadId);
                setnexttara = false;
            }
        }

        /// <summary>
        /// Feeds incoming bytes to the frame buffer and drains every complete frame. Meta frames
        /// replace the stored meta frame, and data frames from device 0 or 1 update that channel;
        /// other frames and device ids are ignored.
        /// </summary>
        public void ReadIterBinary(byte[] serialData)
        {
            ldcFramebuf.AddBytes(serialData);

            // A frame split across two reads is returned only once its last byte arrives.
            for (List<byte> frame; ldcFramebuf.TryGetNextFrame(out frame);)
            {
                if (GenericFramebuf.IsCentralUnit2MetaFrame(frame))
                {
                    lock (last_ldc_data_lock)
                    {
                        ldcLastMetaFrame = frame;
                    }
                } else if (GenericFramebuf.IsLdcDataFrame(frame))
                {
                    if (GenericFramebuf.TryGetPayloadAndId(frame, out byte[] payload, out byte device_id))
                    {
                        if (device_id <= 1)
                        {
                            SetLastLdcData(device_id, frame, payload);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Records the frame, its reading and the arrival tick together under the lock, so the
        /// timer never sees a value paired with another reading's frame.
        /// </summary>
        private void SetLastLdcData(byte device_id, List<byte> ldcCompleteFrame, byte[] payload)
        {
            long currentTick = Util.TickCount;
            lock (last_ldc_data_lock)
            {
                if (device_id == 0)
                {
                    ldcLastDataFrame0 = ldcCompleteFrame;
                    // The reading is a 16-bit value at payload bytes 8 and 9 (frame bytes 12 and
                    // 13), so the payload must hold at least 10 bytes. BitConverter reads it in
                    // the machine's byte order.
                    last_deci_um0 = BitConverter.ToInt16(payload, 8);
                    last_deci_um0_tick = currentTick;
                }
                if (device_id == 1)
                {
                    ldcLastDataFrame1 = ldcCompleteFrame;
                    last_deci_um1 = BitConverter.ToInt16(payload, 8);
                    last_deci_um1_tick = currentTick;
                }
            }
        }
        /// <summary>
        /// Runs from the 100 ms timer. It takes readings no older than 500 ms, converts them to
        /// micrometres, subtracts the tara and broadcasts them with the raw frames in Base64, then
        /// updates alert and tara state. Nothing is sent when both channels are stale.
        /// </summary>
        private void SendLastLdcData()
        {
            long currentTick = Util.TickCount;
            short? deci_um0 = null;
            short? deci_um1 = null;
            lock (last_ldc_data_lock)
            {
                // A stale channel becomes null and its frame is emptied, so it drops out of both
                // the values and the raw data.
                if (currentTick - last_deci_um0_tick <= PRESERVE_LAST_LDC_DATA_DURATION_MS) // within 500 ms
                {
                    deci_um0 = last_deci_um0;
                } else // too old
                {
                    ldcLastDataFrame0.Clear();
                }
                if (currentTick - last_deci_um1_tick <= PRESERVE_LAST_LDC_DATA_DURATION_MS) // within 500 ms
                {
                    deci_um1 = last_deci_um1;
                } else // too old
                {
                    ldcLastDataFrame1.Clear();
                }
            }
            if (!deci_um0.HasValue && !deci_um1.HasValue)
            {
                return;
            }
            // Converts tenths of a micrometre to micrometres: 1234 gives 123.4 μm.
            float? ch1_um = deci_um0.HasValue ? (float?)(deci_um0 / 10f) : null;
            float? ch2_um = deci_um1.HasValue ? (float?)(deci_um1 / 10f) : null;
            // Lifted arithmetic keeps a missing channel null, and a missing tara counts as 0. For
            // example, 123.4 μm with a tara of 100 gives 23.4.
            float? val1_um = ch1_um - tara1.GetValueOrDefault();
            float? val2_um = ch2_um - tara2.GetValueOrDefault();
            string dlen_1_2_message;
            bool overflow_ch1_um = false;
            bool overflow_ch2_um = false;
            // The text lists only the channels that have data and shows raw values before tara.
            if (deci_um0.HasValue && !deci_um1.HasValue)
            {
                dlen_1_2_message = $"ch1={ch1_um:F1} μm";
                // A raw reading of 32000 or more in magnitude (3200 μm) is flagged as overflow.
                overflow_ch1_um = IsLdcOutOfRange_deciUM(deci_um0.Value);
            }
            else if (!deci_um0.HasValue && deci_um1.HasValue)
            {
                dlen_1_2_message = $"ch2={ch2_um:F1} μm";
                overflow_ch2_um = IsLdcOutOfRange_deciUM(deci_um1.Value);
            }
            else
            {
                dlen_1_2_message = $"ch1={ch1_um:F1} μm\r\nch2={ch2_um:F1} μm";
                overflow_ch1_um = IsLdcOutOfRange_deciUM(deci_um0.Value);
                overflow_ch2_um = IsLdcOutOfRange_deciUM(deci_um1.Value);
            }
            string b64LDC;
            lock (last_ldc_data_lock)
            {
                // Frames are joined in the order channel 0, channel 1, meta, and empty lists add
                // nothing. The meta frame is cleared so it is sent only once.
                b64LDC = Convert.ToBase64String(ldcLastDataFrame0.Concat(ldcLastDataFrame1).Concat(ldcLastMetaFrame).ToArray());
                ldcLastMetaFrame.Clear();
            }
            messageQueue.Broadcast(new
            {
                msg = "dlen_data",
                val1_um = val1_um,
                val2_um = val2_um,
                dlen_1_2 = dlen_1_2_message,
                ch1_um_overflow = overflow_ch1_um,
                ch2_um_overflow = overflow_ch2_um,
                extraLDC = b64LDC
            }, this.messageQueue.threadId);

            statusTracker.MarkDataRead();
            // Limit checks run unless both channels overflow.
            if (!overflow_ch1_um || !overflow_ch2_um)
            {
                SetDataAlert(val1_um, val2_um);
            }
            // A tara is taken only when neither channel overflows, and it uses the raw values
            // rather than the tared ones.
            if (!overflow_ch1_um && !overflow_ch2_um)
            {
                SetTaraIfRequested(ch1_um, ch2_um);
            }
        }

        /// <summary>
        /// True when the raw value is at least 32000 in magnitude.
        /// </summary>
        private static bool IsLdcOutOfRange_deciUM(short deci_um)
        {
            // A quick, dirty implementation.
            return deci_um >= 32000 || deci_um <= -32000; // out of range!
        }

        /// <summary>
        /// Handles each chunk twice: first as binary frames, then as ASCII text. A text reading is
        /// searched for in the whole accumulated buffer; the A=/B= form is tried first, and the
        /// bracket form only if that fails.
        /// </summary>
        public void ReadIter(byte[] serialData)
        {
            /* Parse metadata and data segments. */
            ReadIterBinary(serialData);

            /* Parse data segments. */
            buffer.AddRange(serialData);

            // Bytes above 127 decode as '?', which neither pattern accepts in a value.
            var targetString = Encoding.ASCII.GetString(buffer.ToArray());
            var abMatch = abRegex.Match(targetString);
            if (abMatch.Success)
            {
                statusTracker.MarkDataRead();

                var data = abMatch.Groups[1].ToString();
                var v1_um = Util.safeParseFloat(abMatch.Groups[2].ToString());
                var v2_um = Util.safeParseFloat(abMatch.Groups[3].ToString());
                // For example, A=120 and B=80 with taras of 100 and 50 and both factors at 1 give
                // 20 and 30.
                var adjusted_1_um = (v1_um - tara1.GetValueOrDefault()) * dlen_v1_corr;
                var adjusted_2_um = (v2_um - tara2.GetValueOrDefault()) * dlen_v2_corr;

                // The whole buffer is emptied, including any bytes after the matched line.
                buffer.Clear();

                // Unlike the timer path, this broadcast passes no sender thread id and carries the
                // matched line as Base64 in "extra".
                messageQueue.Broadcast(new
                {
                    msg = "dlen_data",
                    val1_um = adjusted_1_um,
                    val2_um = adjusted_2_um,
                    extra = Convert.ToBase64String(Encoding.ASCII.GetBytes(data))
                });

                var elastic_val_1_permille = Util.FromMicrometersToPerMille(adjusted_1_um);
                var elastic_val_2_permille = Util.FromMicrometersToPerMille(adjusted_2_um);

                // Applies the same per mille test as SetDataAlert, here to the corrected values.
                if ((limit_permille != 0) && (Math.Abs(elastic_val_1_permille) > limit_permille || Math.Abs(elastic_val_2_permille) > limit_permille))
                {
                    // device "alerting" state is an approximation -- it doesn't take into account any tara values.

                    statusTracker.MarkDataAlert();

                    messageQueue.Broadcast(new
                    {
                        msg = "elasto_limit_alert",
                        val = true
                    });
                }

                // Both taras are replaced when a tara was requested or either is missing. The raw
                // values are used, without the correction factor.
                if (setnexttara || tara1 == null || tara2 == null)
                {
                    tara1 = v1_um;
                    tara2 = v2_um;
                    messageQueue.Broadcast(new
                    {
                        msg = "dlen_tara",
                        val1 = v1_um,
                        val2 = v2_um
                    });
                    setnexttara = false;
                }
            }
            else
            {

                // Bracket readings get the tara subtracted but no correction factor.
                var bracketsMatch = bracketsRegex.Match(targetString);
                if (bracketsMatch.Success)
                {
                    statusTracker.MarkDataRead();

                    var data = bracketsMatch.Groups[1].ToString();
                    var v1 = Util.safeParseFloat(bracketsMatch.Groups[2].ToString());
                    var v2 = Util.safeParseFloat(bracketsMatch.Groups[3].ToString());
                    var v1_um = v1 - tara1.GetValueOrDefault();
                    var v2_um = v2 - tara2.GetValueOrDefault();

                    buffer.Clear();

                    messageQueue.Broadcast(new
                    {
                        msg = "dlen_data",
                        val1_um = v1_um,
                        val2_um = v2_um,
                        extra = Convert.ToBase64String(Encoding.ASCII.GetBytes(data))
                    });

                    var elastic_val_1_permille = Util.FromMicrometersToPerMille(v1_um);
                    var elastic_val_2_permille = Util.FromMicrometersToPerMille(v2_um);

                    if ((limit_permille!=0) && (Math.Abs(elastic_val_1_permille)>limit_permille || Math.Abs(elastic_val_2_permille) > limit_permille))
                    {
                        // device "alerting" state is an approximation -- it doesn't take into account any tara values.

                        statusTracker.MarkDataAlert();

                        messageQueue.Broadcast(new
                        {
                            msg = "elasto_limit_alert",
                            val = true
                        });
                    }

                    // The raw bracket values become the new taras.
                    if (setnexttara || tara1 == null || tara2 == null)
                    {
                        tara1 = v1;
                        tara2 = v2;
                        messageQueue.Broadcast(new
                        {
                            msg = "dlen_tara",
                            val1 = v1,
                            val2 = v2
                        });
                        setnexttara = false;
                    }
                }
                else
                {
                    // The purpose of the buffer is to ensure we don't lose any data when we get only part of a frame
                    // (or even part of a multi-limb frame).
                    if (buffer.Count > MaxGarbageCharactersStored)
                    {
                        // Drops the oldest bytes so that at most 99 remain; for example, 150
                        // buffered bytes lose the first 51.
                        buffer.RemoveRange(0, buffer.Count - MaxGarbageCharactersStored);
                    }
                }
            }
        }

        /// <summary>
        /// Registers the 100 ms publisher and status reporter, then handles queue messages until
        /// the queue returns null at application exit.
        /// </summary>
        public override void Run()
        {
            SharedTimers.AddTickHandler(SharedTimers.INTERVAL_100MS, () =>
            {

                SendLastLdcData();

                // Each status change is broadcast once.
                if (statusTracker.HasStatusChanged(out var newStatus))
                {
                    messageQueue.Broadcast(new
                    {
                        msg = "dlen_status_change",
                        val = DeviceStatusTracker.ToString(newStatus)
                    }, this.messageQueue.threadId);
                }
            });
            while (true)
            {
                var msg = this.messageQueue.Get_BlockUntilMessageOrAppExit();
                if (msg is null)
                {
                    break;
                }
                msg.whenString("msg", val =>
                {
                    switch (val)
                    {
                        case "dlen_raw":
                            {
                                // The payload is Base64-encoded raw serial bytes.
                                var obj = Convert.FromBase64String((string)msg.message["val"]);
                                ReadIter(obj);
                                return;
                            }

                        case "dlen_set_tara":
                            {
                                // This only flags the request; the next reading that is stored as
                                // a tara clears it.
                                setnexttara = true;
                                return;
                            }

                        case "user_sets_dlen_v1_corr":
                            {
                                // The new factor applies to later A=/B= readings and is echoed as
                                // a setting.
                                dlen_v1_corr = (float)msg.message["val"];

                                messageQueue.Broadcast(new
                                {
                                    msg = "settings_set",
                                    key = "dlen_v1_corr",
                                    val = dlen_v1_corr
                                });
                                return;
                            }

                        case "user_sets_dlen_v2_corr":
                            {
                                dlen_v2_corr = (float)msg.message["val"];

                                messageQueue.Broadcast(new
                                {
                                    msg = "settings_set",
                                    key = "dlen_v2_corr",
                                    val = dlen_v2_corr
                                });
                                return;
                            }

                        case "user_sets_elasticwarning":
                            {
                                // Zero turns limit alerts off. Unlike the correction factors, this
                                // value is not echoed as a setting.
                                limit_permille = (float)msg.message["val"];
                                return;
                            }
                    }
                });
            }
        }
    }
}
