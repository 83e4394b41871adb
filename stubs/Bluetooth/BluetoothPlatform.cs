// Stand-in for the platform's Bluetooth stack (Windows' WinRT BLE and Bluetooth classic), which doesn't
// exist here. Zennorio.Bluetooth.Reflection.RuntimeAssemblyLoader loads this assembly from beside the
// program and calls BluetoothPlatform's static methods.
// The devices "in range" are the ones declared in the text file named by the environment variable
// ZENNORIO_BLUETOOTH_DEVICES (read again at each search; without it, or with an empty file, nothing
// is found). One device a line, fields separated by ';', '#' starts a comment:
//   ble;<address aa:bb:cc:dd:ee:ff>;<name>;<service GUID>;<characteristic GUIDs, comma-separated>;<bytes file>
//   classic;<address>;<name>;<PIN>;<serial port>
// A BLE connection delivers the bytes of <bytes file> as values (notifications) of the characteristic
// it asks for (which the device must declare), at most 20 bytes each; bytes appended later (e.g. `perl centralunit2.pl > file`)
// are delivered as they come, so the file is the device's live output. A classic device is paired
// when the PIN given matches; pairing registers <serial port> (e.g. a serial-device.sh port) as the
// device's outgoing Bluetooth serial port, as the Windows stack does, in the system registry
// (HKLM\SYSTEM\CurrentControlSet\Enum\BTHENUM, Mono's registry store here; MONO_REGISTRY_PATH moves it).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Zennorio.Bluetooth.Reflection;

namespace Zennorio.Bluetooth.Platform
{
	public static class BluetoothPlatform
	{
		internal const string DevicesFileVariable = "ZENNORIO_BLUETOOTH_DEVICES";

		public static bool IsSupportedOS(out string logMessage)
		{
			var path = Environment.GetEnvironmentVariable(DevicesFileVariable);
			logMessage = "Bluetooth stand-in; devices declared in " + (string.IsNullOrEmpty(path) ? "(none: " + DevicesFileVariable + " not set)" : path);
			return true;
		}

		public static IReliableBleConnectionManager CreateBleConnectionManager(BleConnectionConfig config) =>
			new ReliableBleConnectionManager(config);

		public static IBleValue CopyValueFrom(byte[] bytes) => new BleValue(bytes);

		public static ISimpleBtClassicSearch CreateSimpleBtClassicSearch() => new SimpleBtClassicSearch();

		/// <summary>
		/// The lines of the declaration file whose first field is kind, split into fields.
		/// </summary>
		internal static IEnumerable<string[]> ReadDeclaredDevices(string kind)
		{
			var path = Environment.GetEnvironmentVariable(DevicesFileVariable);
			if (string.IsNullOrEmpty(path) || !File.Exists(path))
				return Enumerable.Empty<string[]>();
			return File.ReadAllLines(path)
				.Select(line => line.Split('#')[0].Trim())
				.Where(line => line.Length > 0)
				.Select(line => line.Split(';').Select(field => field.Trim()).ToArray())
				.Where(fields => string.Equals(fields[0], kind, StringComparison.OrdinalIgnoreCase))
				.ToList();
		}

		/// <summary>
		/// "00:11:22:33:44:55" to 0x001122334455.
		/// </summary>
		internal static ulong ParseAddress(string address) =>
			ulong.Parse(address.Replace(":", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
	}

	internal sealed class BleValue : IBleValue
	{
		private readonly byte[] bytes;

		internal BleValue(byte[] bytes, int start, int count)
		{
			this.bytes = new byte[count];
			Array.Copy(bytes, start, this.bytes, 0, count);
		}

		internal BleValue(byte[] bytes) : this(bytes, 0, bytes.Length)
		{
		}

		public byte[] ToArray() => (byte[])bytes.Clone();
	}
}
