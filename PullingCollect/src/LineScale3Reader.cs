/*
 * Connects to the scale over BLE and republishes each notification payload as a byte array through
 * the static BytesRead event. TryStart checks OS support and wires logging and an advertisement
 * filter into the Bluetooth library. It then builds a connection config whose on-connect callback
 * writes two commands to the device, and creates and starts a connection manager whose
 * notifications pass through ReliableBleConnection_Notify into BytesRead. TryStop tears that
 * manager down. The single static manager field is the shared state: while it is set, further
 * TryStart calls do nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Zennorio.Bluetooth.Reflection;
using Zennorio.Utils;
using Newtonsoft.Json;
using UnitsNet;
using Convert = System.Convert;

namespace PullingCollect
{
    internal static class LineScale3Reader
    {
        /// <summary>
        /// Raised from the connection manager's notification path with the notification timestamp
        /// and the payload converted to a byte array.
        /// </summary>
        internal static event Action<DateTimeOffset, byte[]> BytesRead;

        /// <summary>
        /// The config matches devices on ServiceGuid and reads from ReadCharacteristicGuid;
        /// WriteCharacteristicGuid is looked up inside that service only when commands are sent.
        /// </summary>
        private static readonly Guid ServiceGuid = Guid.Parse("00001000-0000-1000-8000-00805f9b34fb");
        private static readonly Guid WriteCharacteristicGuid = Guid.Parse("00001001-0000-1000-8000-00805f9b34fb");
        private static readonly Guid ReadCharacteristicGuid = Guid.Parse("00001002-0000-1000-8000-00805f9b34fb");

        private static readonly TimeSpan NoDataTimeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Built once at type initialization; ParseBytes turns each space-separated hex pair into
        /// one byte, so each command here is four bytes.
        /// </summary>
        internal static readonly byte[] Select10HzCommand = ParseBytes("53 0D 0A 6A");
        internal static readonly byte[] StartDataStreamCommand = ParseBytes("41 0D 0A 58");

        internal static bool IsBleSupported { get; private set; } = false;

        private static IReliableBleConnectionManager reliableBleConnection = null;

        [SuppressMessage("ReSharper", "All ")]
        private static byte[] ParseBytes(string str)
        {
            // Splitting with an empty separator array splits on whitespace, and each piece is
            // parsed as hexadecimal under the invariant culture, so "0D 0A" yields two bytes.
            return (str ?? string.Empty)
                .Split(Array.Empty<char>())
                .Select(part => byte.Parse(part, NumberStyles.HexNumber, CultureInfo.InvariantCulture))
                .ToArray();
        }

        internal static bool TryStart()
        {
            // A non-null manager means a connection is already set up, so a repeated call returns
            // false without rebuilding anything.
            if (reliableBleConnection != null)
            {
                return false;
            }

            // Without OS support nothing is configured and no manager is created, so
            // reliableBleConnection stays null.
            IsBleSupported = RuntimeAssemblyLoader.IsSupportedOS(out string osInfo);
            if (IsBleSupported)
                MainForm.AddLog("[BLE] BLE is supported. (" + osInfo + ")");
            else
            {
                MainForm.AddLog("[BLE] BLE is NOT supported. (" + osInfo + ")");
                return false;
            }

            BluetoothSettings.UnhandledException += (ex, file, member, line) =>
                MainForm.AddLog("[BLE] Unhandled exception!" + ToShortExc(ex), ex, file, member, line);
            BluetoothSettings.DebugLog += (msg, ex, file, member, line) =>
                MainForm.AddLog("[BLE] " + msg + ToShortExc(ex), ex, file, member, line);
            BluetoothSettings.LogAllAdvertisements = false;

            // Only advertisements whose address the device registry already knows pass this
            // filter.
            BluetoothSettings.IsWhitelistedAdvertisement = (address, name) =>
            {
                if (LineScale3DeviceRegistry.IsKnownAddress(address))
                    return true;
                return false;
            };

            BleConnectionConfig config = new BleConnectionConfig(
                null,
                BleConnectionConfig.ConnectOption.WhenServiceGuidMatch,
                ServiceGuid,
                ReadCharacteristicGuid,
                false,
                true,
                async device =>
                {
                    IBleService service = device.Services.FirstOrDefault(srv => srv.Uuid == ServiceGuid);

                    IBleCharacteristic writeCharacteristic = service
                        ?.Characteristics?.FirstOrDefault(chr => chr.Uuid == WriteCharacteristicGuid);
                    // Both a missing service and a missing characteristic end up here, because the
                    // null-conditional chain yields null in either case; throwing aborts the
                    // on-connect setup.
                    if (writeCharacteristic == null)
                    {
                        throw new Exception("Write characteristic not found!");
                    }

                    // The two commands are written in a fixed order, rate selection before stream
                    // start, and each write is awaited so the second is not sent until the first
                    // completes.
                    IBleValue sel10HzCmd = RuntimeAssemblyLoader.CopyValueFrom(Select10HzCommand);
                    await writeCharacteristic.WriteAsync(sel10HzCmd, true);
                    IBleValue startDataStreamCmd = RuntimeAssemblyLoader.CopyValueFrom(StartDataStreamCommand);
                    await writeCharacteristic.WriteAsync(startDataStreamCmd, true);
                },
                NoDataTimeout
            );

            reliableBleConnection = RuntimeAssemblyLoader.CreateBleConnectionManager(config);

            reliableBleConnection.DebugLog += (msg, ex, file, member, line) =>
                MainForm.AddLog("[CONN DBG] " + msg + ToShortExc(ex), ex, file, member, line);
            reliableBleConnection.ErrorLog += (msg, ex, file, member, line) =>
                MainForm.AddLog("[CONN ERR] " + msg + ToShortExc(ex), ex, file, member, line);
            // Notify is subscribed before Start so the first notifications already reach
            // BytesRead.
            reliableBleConnection.Notify += ReliableBleConnection_Notify;
            reliableBleConnection.Start();
            return true;
        }

        internal static void TryStop()
        {
            if (reliableBleConnection == null)
            {
                return;
            }

            reliableBleConnection.Stop();
            reliableBleConnection.Dispose();
            // Clearing the field after disposing lets a later TryStart create a fresh manager.
            reliableBleConnection = null;
        }

        private static string ToShortExc(Exception ex)
        {
            if (ex == null) return string.Empty;
            return " " + ex.GetType().Name + ": " + ex.Message;
        }

        private static void ReliableBleConnection_Notify(DateTimeOffset timestamp, IBleValue value)
        {
            // Catching here keeps a throwing BytesRead subscriber from propagating out of the
            // manager's notify callback; the failure is only logged.
            try
            {
                byte[] buf = value.ToArray();
                BytesRead?.Invoke(timestamp, buf);
            }
            catch (Exception ex)
            {
                MainForm.AddLog("[BLE] Failed to handle BytesRead!" + ToShortExc(ex), ex);
            }
        }
    }
}
