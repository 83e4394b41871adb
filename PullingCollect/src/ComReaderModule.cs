/*
 * Reads bytes from serial ports, works out each port's data format from its contents, and
 * broadcasts the bytes as messages. A background thread checks once a second for ports to close or
 * open. Run waits on a shared event raised by SetDataAvailableFlag, moves each active port's
 * queued bytes into a per-port buffer, and hands all buffers to Dissect. Ports listed in
 * ClosedSerialPorts are dropped from the buffer map before each pass. The static constructor
 * starts compressing and size-limiting older serial recordings on a worker task, and creates the
 * shared recording writer.
 */
using Zennorio.SerialRecorder;
using Zennorio.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PullingCollect
{
    class ComReaderModule : AbstractModule
    {
        private PortCollection portCollection;

        public ComReaderModule()
        {
            portCollection = new PortCollection();
            name = "com_reader";
        }

        /// <summary>
        /// Holds one port's bytes between passes. DataFormat stays null until Dissect detects a
        /// format, and FirstByteTimestamp marks when the current buffer began filling.
        /// </summary>
        private class SerialPortBytes
        {
            internal List<byte> Bytes { get; } = new List<byte>();

            internal SerialPortBytes(PortCollection.KnownSerialPort knownPort)
            {
                KnownPort = knownPort ?? throw new ArgumentNullException(nameof(knownPort));
            }

            internal PortCollection.KnownSerialPort KnownPort { get; }

            internal DateTime FirstByteTimestamp { get; private set; }

            internal string DataFormat { get; set; }

            internal void TakeBytesFrom(PortCollection.SerialPortReader reader)
            {
                // The queue's timestamp is kept only when the list was empty before the take, so
                // it belongs to the first bytes of the current buffer, not the latest ones.
                bool firstTime = Bytes.Count == 0;
                reader.Queue.RemoveAllTo(Bytes, out DateTime timestamp);
                if (firstTime)
                    FirstByteTimestamp = timestamp;
            }
        }

        private void PortConnectorThread()
        {
            while (!IsApplicationExiting)
            {
                Thread.Sleep(1000);
                portCollection.ClosePortsBlockedForTooLong();
                portCollection.SearchAndUpdatePorts();
            }
            // Mono ends no process while a thread still waits in a serial port read, so the ports close at app exit.
            portCollection.GetActivePorts().ToList().ForEach(port => port.Close());
        }

        internal static ConcurrentQueue<SerialPortInfo> ClosedSerialPorts { get; } = new ConcurrentQueue<SerialPortInfo>();

        public override void Run()
        {
            messageQueue.StopReceivingMessages();

            BluetoothClassicDeviceList.LoadAndSend();

            Thread portConnectorThread = new Thread(PortConnectorThread);
            portConnectorThread.Start();

            Dictionary<SerialPortInfo, SerialPortBytes> bytesAvailable = new Dictionary<SerialPortInfo, SerialPortBytes>();

            while (!IsApplicationExiting)
            {
                WaitUntilDataAvailableOrAppExiting(out bool appExiting);
                if(appExiting)
                {
                    return;
                }

                // The flag is reset before the queues are drained, so bytes arriving during this
                // pass set it again and cause another pass instead of waiting unnoticed.
                ClearDataAvailableFlag();

                // Closed ports lose their buffer first, so leftovers are not dissected and a
                // reopened port starts with an empty buffer and no detected format.
                while (ClosedSerialPorts.TryDequeue(out SerialPortInfo serialPortToRemove))
                {
                    bytesAvailable.Remove(serialPortToRemove);
                }

                var ports = portCollection.GetActivePorts();
                foreach (var port in ports)
                {
                    // A port seen for the first time gets its own buffer, keyed by its port info.
                    if (!bytesAvailable.TryGetValue(port.Info, out SerialPortBytes bytes))
                    {
                        bytes = new SerialPortBytes(port.KnownPort);
                        bytesAvailable.Add(port.Info, bytes);
                    }

                    bytes.TakeBytesFrom(port);
                }

                Dissect(this.messageQueue, bytesAvailable);
            }
        }

        /// <summary>
        /// Matches an optional minus, whitespace, a run of digits, dots and signs, one capital
        /// letter, then control characters 0x03 and 0x02 followed by at least one more character;
        /// used only to recognize force_raw data.
        /// </summary>
        private static readonly Regex RinstrumRegex = new Regex(@"((-)?\s+([\d.+-]+)[A-Z]\u0003\u0002)(.+)", RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Static, so every instance shares it: set by SetDataAvailableFlag, waited on in Run and
        /// reset after each wakeup.
        /// </summary>
        private static readonly ManualResetEventSlim dataIsAvailableWaitHandle = new ManualResetEventSlim(false);

        /// <summary>
        /// Undetected data keeps accumulating until a format is recognized or the buffer grows
        /// older than UnknownDataClearInterval. Once a format is known, each pass broadcasts and
        /// empties the buffer.
        /// </summary>
        private static void Dissect(MessageQueue messageQueue, Dictionary<SerialPortInfo, SerialPortBytes> bytesAvailable)
        {
            foreach (var kvp in bytesAvailable)
            {
                var serialPort = kvp.Value.KnownPort;
                var bytes = kvp.Value;

                var bytesArray = bytes.Bytes.ToArray();
                string str = Encoding.ASCII.GetString(bytesArray);

                // Detection runs only while no format is known and more than 100 ASCII characters
                // are buffered. The checks go in priority order: a centralunit2 payload or meta
                // frame, then the *A to *D markers, then the regex.
                if (bytes.DataFormat == null && str.Length > 100)
                {
                    // The frame buffer is created fresh for each undetected port in the loop, so
                    // bytes from different ports never take part in the same frame search.
                    GenericFramebuf centralUnit2Framebuf = new GenericFramebuf();
                    centralUnit2Framebuf.AddBytes(bytesArray);
                    if (centralUnit2Framebuf.TryGetNextFrame(out var payloadBytes)
                        && (GenericFramebuf.IsCentralUnit2PayloadFrame(payloadBytes) || GenericFramebuf.IsCentralUnit2MetaFrame(payloadBytes)))
                    {
                        bytes.DataFormat = "centralunit2";
                    }
                    else if (str.Contains("*A") || str.Contains("*B") || str.Contains("*C") || str.Contains("*D"))
                    {
                        bytes.DataFormat = "unified_raw";
                    }
                    else if (RinstrumRegex.Match(str).Success)
                    {
                        bytes.DataFormat = "force_raw";
                    }


                    // A detected format is recorded together with the sample bytes and the port's
                    // Bluetooth address and name, which are passed as null when unknown.
                    if (bytes.DataFormat != null)
                    {
                        var btSerialPortInfo = serialPort.LatestBluetoothSerialPortInfo;
                        BluetoothClassicDeviceList.TryAdd(bytes.DataFormat, btSerialPortInfo?.BluetoothAddressString, btSerialPortInfo?.BluetoothName, bytesArray);
                    }

                    // A buffer that stays undetected past the interval is emptied;
                    // FirstByteTimestamp is then taken again from the next bytes that arrive.
                    var timeSinceFirstByte = DateTime.UtcNow - bytes.FirstByteTimestamp;
                    if (timeSinceFirstByte > PortCollection.UnknownDataClearInterval)
                    {
                        bytes.Bytes.Clear();
                    }
                }

                // This also runs on the same pass as detection, so the buffer that triggered
                // detection is broadcast at once. Binary formats go out as Base64; the others go
                // out as the ASCII string, in which bytes above 0x7F become '?'.
                if (bytes.DataFormat != null && str.Length > 0)
                {
                    if (bytes.DataFormat == "unified_raw")
                    {
                        messageQueue.Broadcast(new { msg = bytes.DataFormat, val = Convert.ToBase64String(bytesArray) });
                    }
                    else if (bytes.DataFormat == "linescale3")
                    {
                        messageQueue.Broadcast(new { msg = "linescale_raw_com", val = Convert.ToBase64String(bytesArray) });
                    }
                    else if (bytes.DataFormat == "centralunit2")
                    {
                        messageQueue.Broadcast(new { msg = "centralunit2_raw_com", val = Convert.ToBase64String(bytesArray) });
                    }
                    else
                    {
                        messageQueue.Broadcast(new { msg = bytes.DataFormat, val = str });
                    }
                    bytes.Bytes.Clear();
                }
            }
        }

        internal static void SetDataAvailableFlag()
        {
            dataIsAvailableWaitHandle.Set();
        }

        /// <summary>
        /// Cancellation of AppExitToken is turned into appExiting = true instead of an exception.
        /// </summary>
        private static void WaitUntilDataAvailableOrAppExiting(out bool appExiting)
        {
            appExiting = false;

            try
            {
                dataIsAvailableWaitHandle.Wait(AppExitToken);
            }
            catch (OperationCanceledException)
            {
                appExiting = true;
            }
        }

        private static void ClearDataAvailableFlag()
        {
            dataIsAvailableWaitHandle.Reset();
        }

        internal static readonly BackgroundMultiFileWriter SerialMultiWriter;

        /// <summary>
        /// Compression runs before the quota check in the same task, so the size limit is applied
        /// to the already compressed files.
        /// </summary>
        static ComReaderModule()
        {
            Task.Run(() =>
            {
                CompressSerialRecordings();
                EnforceSerialRecordingsDirMaxSize();
            });

            SerialMultiWriter = new BackgroundMultiFileWriter(PullingErrorReport.SerialRecordingsDirPath, true);
            // Exceptions from the background writer are only logged here.
            SerialMultiWriter.UnhandledException += t =>
            {
                Zennorio.Log.FLog.Error("Unhandled exception in serial recorder!", t.Item1, t.Item2, t.Item3, t.Item4);
            };
        }

        private static void EnforceSerialRecordingsDirMaxSize()
        {
            try
            {
                // Passes a limit of 50 and has file age read from the file names instead of file
                // system times.
                PullingView.DirectorySizeLimiter.EnforceQuota(PullingErrorReport.SerialRecordingsDirPath, 50, false, PullingView.DirectorySizeLimiter.FileAgeSource.FileName);
            }
            catch (Exception ex)
            {
                Zennorio.Log.FLog.Warn("Failed to enforce serial recordings directory quota!", ex);
            }
        }

        private static void CompressSerialRecordings()
        {
            try
            {
                bool dirExists = Directory.Exists(PullingErrorReport.SerialRecordingsDirPath);
                if (!dirExists) return;

                // Files whose names start with today's prefix are left as they are, so only
                // recordings from earlier days are compressed.
                string todayPrefix = PullingErrorReport.GetSerialLogPrefixForToday();

                var files = Directory.GetFiles(PullingErrorReport.SerialRecordingsDirPath, "*" + BackgroundMultiFileWriter.OutputFileExtension, SearchOption.TopDirectoryOnly).Where(path =>
                {
                    return !PullingErrorReport.FileNameStartsWith(todayPrefix, path);
                }).ToArray();

                foreach (var path in files)
                {
                    // Each file is written to a .zst beside it, at the library maximum or level 9
                    // if that is lower, then the original is deleted. An exception ends the loop,
                    // and the remaining files are left as they are.
                    Zennorio.Log.Zstd.Compress(path, path + ".zst", out _, Math.Min(Zennorio.Log.Zstd.MaxCompressionLevel, 9));
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                Zennorio.Log.FLog.Warn("Failed to compress serial recordings directory!", ex);
            }
        }
    }
}
