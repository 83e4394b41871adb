/*
 * Manages two BLE connections and turns their notifications into recorded bytes and BytesRead
 * events. TryStart must be called first. It sets IsBleSupported, which both nested TryStart
 * methods check, and hooks the library's logging and UI dispatch. Each nested class filters
 * devices, builds a stream id from the device address when its connection reaches WaitingForData,
 * and clears the id on any other status. Notifications are appended to the serial recording only
 * while an id is set, but they are raised regardless. CentralUnit2 additionally holds back events
 * shortly after serial port data was seen.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Zennorio.Bluetooth.Reflection;
using Zennorio.WinForms.Utils;

namespace PullingCollect
{
    internal static class BleReader
    {
        /// <summary>
        /// Stays false until the outer TryStart confirms OS support. While it is false, both nested
        /// TryStart methods return false.
        /// </summary>
        internal static bool IsBleSupported { get; private set; } = false;

        /// <summary>
        /// event id, timestamp, value bytes
        /// </summary>
        internal static event Action<int, DateTimeOffset, byte[]> BytesRead;

        /// <summary>
        /// Every subscriber receives the same array that was just handed to AppendToSerialRecording
        /// with bytesUsedAfterwards set to true. Subscribers needing their own copy must clone it,
        /// as BleModule does.
        /// </summary>
        private static void RaiseBytesRead(int eventSource, in DateTimeOffset timestamp, byte[] bytes) =>
            BytesRead?.Invoke(eventSource, timestamp, bytes);

        private static readonly TimeSpan NoDataTimeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Used as the CentralUnit2 no-data timeout: 3 s + 8 s = 11 s.
        /// </summary>
        private static readonly TimeSpan CentralUnit2NoDataTimeout = TimeSpan.FromSeconds(3).Add(TimeSpan.FromSeconds(8));

        /// <summary>
        /// CentralUnit2 notifications that arrive within this window after
        /// SetLastReceivedSerialPortData are still recorded but not raised.
        /// </summary>
        private static readonly TimeSpan suppressDurationAfterSerialData = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Holds the service and read characteristic ids that CentralUnit2 reuses.
        /// </summary>
        private static class RN4870
        {
            internal static readonly Guid ServiceGuid = Guid.Parse("49535343-FE7D-4AE5-8FA9-9FAFD205E455");
            internal static readonly Guid ReadCharacteristicGuid = Guid.Parse("49535343-1E4D-4BD9-BA61-23C647249616");
        }

        internal static class LineScale3
        {
            internal const int EventID = 0;
            private const string LogPrefix = "[LS3]";

            /// <summary>
            /// Read once, at type initialization. When the variable is present, IsValidDevice also
            /// accepts devices by name.
            /// </summary>
            private static readonly bool LinescaleSkipcheckEnabled = Environment.GetEnvironmentVariable("PULLINGTEST_SKIPCHECK") is object;

            private static readonly Guid ServiceGuid = Guid.Parse("00001000-0000-1000-8000-00805f9b34fb");
            private static readonly Guid WriteCharacteristicGuid = Guid.Parse("00001001-0000-1000-8000-00805f9b34fb");
            private static readonly Guid ReadCharacteristicGuid = Guid.Parse("00001002-0000-1000-8000-00805f9b34fb");
            /// <summary>
            /// ParseBytes turns each space-separated hex pair into one byte. These two commands are
            /// written in this order after every connect.
            /// </summary>
            internal static readonly byte[] Select10HzCommand = ParseBytes("53 0D 0A 6A");
            internal static readonly byte[] StartDataStreamCommand = ParseBytes("41 0D 0A 58");

            /// <summary>
            /// Non-null exactly while started. It blocks a second TryStart and lets TryStop become
            /// a no-op when nothing is running.
            /// </summary>
            private static IReliableBleConnectionManager reliableBleConnection = null;

            /// <summary>
            /// Returns false if already started or BLE is unsupported. This connection requires a
            /// notify characteristic, does no periodic reads, uses the 3 s no-data timeout, and
            /// writes two commands on each connect.
            /// </summary>
            internal static bool TryStart()
            {
                if (reliableBleConnection is object)
                    return false;

                if (!IsBleSupported)
                    return false;

                BleConnectionConfig connectionConfig = new BleConnectionConfig(
                    customConnectionUri: null,
                    connectOption: BleConnectionConfig.ConnectOption.Connect_GattServicesOnly,
                    servicesOfInterest: ServiceGuid,
                    requestedCharacteristics: ReadCharacteristicGuid,
                    enablePeriodicalAutoRead: false,
                    requireNotifyCharacteristic: true,
                    writeCommandDataOnConnected: async (device) =>
                    {
                        IBleService service =
                            device.Services.FirstOrDefault(srv => srv.Uuid == ServiceGuid);

                        var writeCharacteristic =
                            service?.Characteristics?.FirstOrDefault(chr => chr.Uuid == WriteCharacteristicGuid);

                        // A missing service also ends here, because the null-conditional chain
                        // yields a null characteristic.
                        if (writeCharacteristic is null)
                            throw new Exception("Write characteristic not found!");

                        IBleValue copiedValue = RuntimeAssemblyLoader.CopyValueFrom(Select10HzCommand);
                        // The sample-rate command is written before the start-stream command, and
                        // each write is awaited before the next.
                        await writeCharacteristic.WriteAsync(copiedValue, withoutResponse: true);

                        copiedValue = RuntimeAssemblyLoader.CopyValueFrom(StartDataStreamCommand);
                        await writeCharacteristic.WriteAsync(copiedValue, withoutResponse: true);
                    },
                    requiredNoDataTimeout: NoDataTimeout,
                    requireKnownAddress: false,
                    verify: IsValidDevice,
                    logPrefix: LogPrefix
                    );

                // All handlers are attached before Start, so events raised from Start onward reach
                // them.
                reliableBleConnection = RuntimeAssemblyLoader.CreateBleConnectionManager(connectionConfig);

                reliableBleConnection.DebugLog += (msg, ex, file, member, line) =>
                    MainForm.AddLog("[CONN DBG] " + msg + ToShortExc(ex), ex, file, member, line);
                reliableBleConnection.ErrorLog += (msg, ex, file, member, line) =>
                    MainForm.AddLog("[CONN ERR] " + msg + ToShortExc(ex), ex, file, member, line);

                reliableBleConnection.StatusChanged += ReliableBleConnection_StatusChanged;
                reliableBleConnection.Notify += ReliableBleConnection_Notify;
                reliableBleConnection.Start();

                return true;
            }

            /// <summary>
            /// Stops, disposes and clears the manager so that TryStart can succeed again later.
            /// </summary>
            internal static void TryStop()
            {
                if (reliableBleConnection is null)
                    return;

                reliableBleConnection.Stop();
                reliableBleConnection.Dispose();
                reliableBleConnection = null;
            }

            private static bool IsValidDevice(IBleSearchResultItem device)
            {
                // A registered address is accepted whatever the device's name.
                if (LineScale3DeviceRegistry.IsKnownAddress(device?.BluetoothAddress))
                    return true;

                // Linescale 3 ASCII name is "LineScale 3"
                if (LinescaleSkipcheckEnabled && device?.LastNameSeen?.ToLowerInvariant()?.Contains("linescale 3") == true)
                    return true;

                return false;
            }

            private static void ReliableBleConnection_StatusChanged(BtManagerStatus newStatus)
            {
                // On entering WaitingForData the stream id is taken from the last device address.
                // Because the setter only fills a null id, a repeated WaitingForData keeps the
                // first id. Any other status clears the id, so recording stops until the next
                // WaitingForData.
                if (newStatus == BtManagerStatus.WaitingForData)
                {
                    string bleAddress = reliableBleConnection?.LastDeviceInfo?.Item1;
                    SetSerialRecordingId_IfNull(bleAddress);
                }
                else
                {
                    ClearSerialRecordingId();
                }
            }

            private static void ReliableBleConnection_Notify(DateTimeOffset timestamp, IBleValue value)
            {
                try
                {
                    // The recording is appended before the event is raised. Any exception is
                    // logged here and does not propagate back into the connection manager's
                    // callback.
                    byte[] buffer = value.ToArray();
                    AppendToSerialRecording(streamId: StreamId, timestamp: in timestamp, bytes: buffer, bytesUsedAfterwards: true);
                    RaiseBytesRead(EventID, in timestamp, buffer);
                }
                catch (Exception ex)
                {
                    MainForm.AddLog("[BLE] [LS3] Failed to handle BytesRead!" + ToShortExc(ex), ex);
                }
            }

            private static string _serialRecordingId = null;
            /// <summary>
            /// CompareExchange with null and null never changes the field, so it serves as an
            /// atomic read matching the Interlocked writes below.
            /// </summary>
            private static string StreamId => Interlocked.CompareExchange(ref _serialRecordingId, null, null);

            private static void ClearSerialRecordingId() =>
                Interlocked.Exchange(ref _serialRecordingId, null);

            private static void SetSerialRecordingId_IfNull(string bleAddress)
            {
                // A null or empty address gives a null id, which leaves the field unchanged.
                string streamId = CreateStreamId(LogPrefix, bleAddress);
                if (!String.IsNullOrEmpty(streamId))
                    Interlocked.CompareExchange(ref _serialRecordingId, streamId, null);
            }
        }

        internal static class CentralUnit2
        {
            internal const int EventID = 1;
            private const string LogPrefix = "[CU2]";

            private static readonly Guid ServiceGuid = RN4870.ServiceGuid;
            private static readonly Guid ReadCharacteristicGuid = RN4870.ReadCharacteristicGuid;

            private static IReliableBleConnectionManager reliableBleConnection = null;

            /// <summary>
            /// Records UTC time so that it can be compared with timestamp.UtcDateTime in
            /// ReliableBleConnection_Notify.
            /// </summary>
            public static void SetLastReceivedSerialPortData() =>
                lastReceivedSerialTime = DateTime.UtcNow;

            /// <summary>
            /// Differs from LineScale3: periodic auto-read is on, no notify characteristic is
            /// required, nothing is written on connect, and the no-data timeout is 11 s.
            /// </summary>
            internal static bool TryStart()
            {
                if (reliableBleConnection is object)
                    return false;

                if (!IsBleSupported)
                    return false;

                BleConnectionConfig connectionConfig = new BleConnectionConfig(
                    customConnectionUri: null,
                    connectOption: BleConnectionConfig.ConnectOption.Connect_GattServicesOnly,
                    servicesOfInterest: ServiceGuid,
                    requestedCharacteristics: ReadCharacteristicGuid,
                    enablePeriodicalAutoRead: true,
                    requireNotifyCharacteristic: false,
                    writeCommandDataOnConnected: null,
                    requiredNoDataTimeout: CentralUnit2NoDataTimeout,
                    requireKnownAddress: false,
                    verify: IsValidDevice,
                    logPrefix: LogPrefix
                    );

                reliableBleConnection = RuntimeAssemblyLoader.CreateBleConnectionManager(connectionConfig);

                reliableBleConnection.DebugLog += (msg, ex, file, member, line) =>
                    MainForm.AddLog("[CONN DBG] " + msg + ToShortExc(ex), ex, file, member, line);
                reliableBleConnection.ErrorLog += (msg, ex, file, member, line) =>
                    MainForm.AddLog("[CONN ERR] " + msg + ToShortExc(ex), ex, file, member, line);

                reliableBleConnection.StatusChanged += ReliableBleConnection_StatusChanged;
                reliableBleConnection.Notify += ReliableBleConnection_Notify;
                reliableBleConnection.Start();

                return true;
            }

            internal static void TryStop()
            {
                if (reliableBleConnection is null)
                    return;

                reliableBleConnection.Stop();
                reliableBleConnection.Dispose();
                reliableBleConnection = null;
            }

            private static bool IsValidDevice(IBleSearchResultItem device)
            {
                if (String.IsNullOrEmpty(device?.LastNameSeen))
                    return false;
                // The regex is unanchored and ignores case, so "xpullingcentral_1A2b" matches,
                // while "PullingCentral_" with no hex digit after it does not.
                return BleDeviceNameRegex.IsMatch(device.LastNameSeen);
            }

            private static void ReliableBleConnection_StatusChanged(BtManagerStatus newStatus)
            {
                if (newStatus == BtManagerStatus.WaitingForData)
                {
                    string bleAddress = reliableBleConnection?.LastDeviceInfo?.Item1;
                    SetSerialRecordingId_IfNull(bleAddress);
                }
                else
                {
                    ClearSerialRecordingId();
                }
            }

            /// <summary>
            /// MinValue means no suppression until the first serial data arrives.
            /// </summary>
            private static DateTime lastReceivedSerialTime = DateTime.MinValue;

            private static readonly Regex BleDeviceNameRegex = new Regex("PullingCentral_[0-9a-fA-F]+", RegexOptions.IgnoreCase);

            private static void ReliableBleConnection_Notify(DateTimeOffset timestamp, IBleValue value)
            {
                try
                {
                    byte[] buffer = value.ToArray();
                    AppendToSerialRecording(streamId: StreamId, timestamp: in timestamp, bytes: buffer, bytesUsedAfterwards: true);
                    // Example: with serial data at 10:00:00.000, a notification at 10:00:01.500 is
                    // dropped because 10:00:02 is later than it. One at 10:00:02.500 is raised.
                    // The recording above happens in both cases.
                    if (lastReceivedSerialTime + suppressDurationAfterSerialData > timestamp.UtcDateTime)
                        return;
                    RaiseBytesRead(EventID, in timestamp, buffer);
                }
                catch (Exception ex)
                {
                    MainForm.AddLog("[BLE] [CU2] Failed to handle BytesRead!" + ToShortExc(ex), ex);
                }
            }

            private static string _serialRecordingId = null;
            private static string StreamId => Interlocked.CompareExchange(ref _serialRecordingId, null, null);

            private static void ClearSerialRecordingId() =>
                Interlocked.Exchange(ref _serialRecordingId, null);

            private static void SetSerialRecordingId_IfNull(string bleAddress)
            {
                string streamId = CreateStreamId(LogPrefix, bleAddress);
                if (!String.IsNullOrEmpty(streamId))
                    Interlocked.CompareExchange(ref _serialRecordingId, streamId, null);
            }
        }

        // If name of stream changes, evacuation is not able to move its data!!!
        // This function must return the same value everywhere!
        private static string CreateStreamId(string logPrefix, string bleAddress)
        {
            // A missing prefix is a programming error, so it throws. A missing address just means
            // no stream yet.
            if (String.IsNullOrEmpty(logPrefix))
                throw new ArgumentException("Invalid log prefix!");
            if (String.IsNullOrEmpty(bleAddress))
                return null;
            // Example: prefix "[LS3]" and an address written as aa:bb:cc:dd:ee:ff give "LS3" +
            // "aabbccddeeff" = "LS3aabbccddeeff". Brackets, colons and any invalid file name
            // characters are stripped.
            string usablePrefix = RemoveInvalidFileNameChars(logPrefix).Replace("[", "").Replace("]", "");
            string usableBleAddress = RemoveInvalidFileNameChars(bleAddress).Replace(":", "");
            return usablePrefix + usableBleAddress;
        }

        /// <summary>
        /// Computed once and reused for every call.
        /// </summary>
        private static readonly char[] InvalidFileNameChars = Path.GetInvalidFileNameChars();

        private static string RemoveInvalidFileNameChars(string str)
        {
            if (String.IsNullOrEmpty(str))
                return str;
            // Removes every occurrence of each invalid character. A null or empty input is
            // returned unchanged.
            foreach (char chr in InvalidFileNameChars)
                str = str.Replace(chr.ToString(), String.Empty);
            return str;
        }

        private static void AppendToSerialRecording(string streamId, in DateTimeOffset timestamp, byte[] bytes, bool bytesUsedAfterwards)
        {
            // Without a stream id nothing is written to either sink. This is the case before
            // WaitingForData and after any other status.
            if (String.IsNullOrEmpty(streamId))
                return;

            // The same array goes to both sinks with bytesUsedAfterwards set to true, and both
            // sinks receive the UTC time of the notification.
            ComReaderModule.SerialMultiWriter.BeginWrite(
                streamId: streamId, bytes: bytes, bytesUsedAfterwards: bytesUsedAfterwards, timestamp: timestamp.UtcDateTime);
            // A local variable is needed to pass the UTC time by in-reference.
            DateTime utcTimestamp = timestamp.UtcDateTime;
            CollectorModule.Instance.AppendToDB_IfRecording(
                streamId, in utcTimestamp, bytes, bytesUsedAfterwards);
        }

        /// <summary>
        /// Split with an empty separator array splits on whitespace. A doubled space or a null
        /// input produces an empty part, which makes byte.Parse throw.
        /// </summary>
        private static byte[] ParseBytes(string str) =>
            (str ?? String.Empty).Split(Array.Empty<char>())
                .Select(part => byte.Parse(part, NumberStyles.HexNumber, CultureInfo.InvariantCulture))
                .ToArray();

        internal static bool TryStart()
        {
            // Must run before the nested TryStart calls, because they read IsBleSupported.
            IsBleSupported =
                RuntimeAssemblyLoader.IsSupportedOS(out string logMessage);
            if (IsBleSupported)
                MainForm.AddLog("[BLE] BLE is supported. (" + logMessage + ")");
            else
            {
                MainForm.AddLog("[BLE] BLE is NOT supported. (" + logMessage + ")");
                return false;
            }

            BluetoothSettings.UnhandledException += (ex, file, member, line) =>
                MainForm.AddLog("[BLE] " + "Unhandled exception!" + ToShortExc(ex), ex, file, member, line);

            BluetoothSettings.DebugLog += (msg, ex, file, member, line) =>
                MainForm.AddLog("[BLE] " + msg + ToShortExc(ex), ex, file, member, line);

            BluetoothSettings.LogAllAdvertisements = false;
            // Routes the library's UI callbacks through BeginInvokeOnUI.
            BluetoothSettings.SetRunOnUIAsync(BeginInvokeOnUI);

            // The && short-circuits, so CentralUnit2 is not started when LineScale3 fails. A false
            // result can still leave LineScale3 running, so callers need TryStop.
            return
                LineScale3.TryStart()
                &&
                CentralUnit2.TryStart();
        }

        private static void BeginInvokeOnUI(Action action)
        {
            // Uses the first open form that has a live handle. If there is none, the action runs
            // synchronously on the calling thread.
            var freeForm = Application.OpenForms.Cast<Form>().Where(f => f.IsHandleCreated && !f.IsDisposed).FirstOrDefault();
            if (freeForm is null)
            {
                action?.Invoke();
                return;
            }
            freeForm.TryBeginInvokeIfRequired(() => action?.Invoke(), traceException: false);
        }

        internal static void TryStop()
        {
            // Each stop is a no-op for a connection that was never started.
            LineScale3.TryStop();
            CentralUnit2.TryStop();
        }

        /// <summary>
        /// Example: an InvalidOperationException with message "x" gives "
        /// InvalidOperationException: x". A null exception gives an empty string.
        /// </summary>
        private static string ToShortExc(Exception ex) =>
            ex is null ? String.Empty : " " + ex.GetType().Name + ": " + ex.Message;
    }
}
