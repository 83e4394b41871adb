/*
 * Lists the serial ports the Windows Bluetooth stack has registered by walking the device registry
 * two levels down: first the service keys, then the device instance keys under each one. An
 * instance counts as a port only when its "Device Parameters" subkey holds a string PortName. The
 * remote address comes from the end of the instance key name, and the name comes from its
 * FriendlyName value. Every opened key is disposed by its using block, and each call reads the
 * registry anew into a new array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Zennorio.Utils
{
	/// <summary>
	/// A serial port of the Windows Bluetooth stack, read from the device registry
	/// (HKLM\SYSTEM\CurrentControlSet\Enum\BTHENUM). Elsewhere the list is empty.
	/// </summary>
	public sealed class BluetoothSerialPortInfo
	{
		const string BthEnumKeyPath = @"SYSTEM\CurrentControlSet\Enum\BTHENUM";

		// The device instance id ends in the remote address: "...&0&001122334455_C00000000"; an
		// incoming port has address 0.
		static readonly Regex InstanceAddressRegex = new Regex(@"&([0-9A-F]{12})_[0-9A-F]+$", RegexOptions.IgnoreCase);

		BluetoothSerialPortInfo(string portName, ulong? address, string bluetoothName)
		{
			PortName = portName;
			BluetoothAddress64 = address;
			BluetoothName = bluetoothName;
		}

		public string PortName { get; }

		public ulong? BluetoothAddress64 { get; }

		/// <summary>
		/// A port whose address is unknown (null) counts as incoming, the same as address 0.
		/// </summary>
		public bool IsOutgoing => BluetoothAddress64.GetValueOrDefault() != 0;

		/// <summary>
		/// "00:11:22:33:44:55", or null when unknown.
		/// </summary>
		public string BluetoothAddressString => BluetoothAddress64 is ulong address
			? string.Join(":", Enumerable.Range(0, 6).Select(i => ((address >> (8 * (5 - i))) & 0xFF).ToString("X2", CultureInfo.InvariantCulture)))
			: null;

		public string BluetoothName { get; }

		public static BluetoothSerialPortInfo[] FindPorts()
		{
			var result = new List<BluetoothSerialPortInfo>();
			using (RegistryKey bthEnum = Registry.LocalMachine.OpenSubKey(BthEnumKeyPath))
			{
				if (bthEnum == null)
					return result.ToArray();
				foreach (string serviceKeyName in bthEnum.GetSubKeyNames())
				{
					using (RegistryKey serviceKey = bthEnum.OpenSubKey(serviceKeyName))
					{
						// A service key that is missing when opened gives null and is passed over
						// instead of throwing.
						foreach (string instanceKeyName in serviceKey?.GetSubKeyNames() ?? Array.Empty<string>())
						{
							using (RegistryKey instanceKey = serviceKey.OpenSubKey(instanceKeyName))
							using (RegistryKey parametersKey = instanceKey?.OpenSubKey("Device Parameters"))
							{
								// Instances without a string PortName value are not taken as
								// serial ports and are skipped.
								if (!(parametersKey?.GetValue("PortName") is string portName))
									continue;
								Match match = InstanceAddressRegex.Match(instanceKeyName);
								// Twelve hex digits fit in 48 bits, so the parse cannot overflow;
								// "…&001122334455_C00000000" gives 0x001122334455, which
								// BluetoothAddressString prints as "00:11:22:33:44:55".
								ulong? address = match.Success ? ulong.Parse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture) : (ulong?)null;
								result.Add(new BluetoothSerialPortInfo(portName, address, instanceKey.GetValue("FriendlyName") as string));
							}
						}
					}
				}
			}
			return result.ToArray();
		}
	}
}
