using System;
using System.IO.Ports;
using System.Linq;

namespace Zennorio.Utils
{
	/// <summary>
	/// A serial port as the system lists it. Equal when all fields are equal, so the same port found
	/// by two searches is the same key.
	/// </summary>
	public sealed class SerialPortInfo : IEquatable<SerialPortInfo>
	{
		public SerialPortInfo(string portName, bool isBluetoothOutgoing, string[] hardwareIDs)
		{
			PortName = portName ?? throw new ArgumentNullException(nameof(portName));
			IsBluetoothOutgoing = isBluetoothOutgoing;
			HardwareIDs = hardwareIDs;
		}

		public string PortName { get; }

		/// <summary>
		/// A Bluetooth serial port on which this computer connects out to the device.
		/// </summary>
		public bool IsBluetoothOutgoing { get; }

		/// <summary>
		/// The device's hardware ids (e.g. "USB\VID_303A&amp;PID_1001"), or null when unknown.
		/// </summary>
		public string[] HardwareIDs { get; }

		/// <summary>
		/// The port names the serial port class lists, without hardware ids.
		/// </summary>
		public static SerialPortInfo[] FindQuick()
		{
			return SerialPort.GetPortNames()
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.Select(name => new SerialPortInfo(name, false, null))
				.ToArray();
		}

		/// <summary>
		/// Marks the ports the Bluetooth list knows as outgoing.
		/// </summary>
		public static SerialPortInfo[] Merge(SerialPortInfo[] ports, BluetoothSerialPortInfo[] bluetoothPorts)
		{
			return ports.Select(port =>
			{
				var btPort = bluetoothPorts?.FirstOrDefault(bt => string.Equals(bt.PortName, port.PortName, StringComparison.OrdinalIgnoreCase));
				return btPort == null ? port : new SerialPortInfo(port.PortName, btPort.IsOutgoing, port.HardwareIDs);
			}).ToArray();
		}

		public bool Equals(SerialPortInfo other)
		{
			return other != null
				&& string.Equals(PortName, other.PortName, StringComparison.OrdinalIgnoreCase)
				&& IsBluetoothOutgoing == other.IsBluetoothOutgoing
				&& (HardwareIDs ?? Array.Empty<string>()).SequenceEqual(other.HardwareIDs ?? Array.Empty<string>());
		}

		public override bool Equals(object obj) => Equals(obj as SerialPortInfo);

		public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(PortName);

		public override string ToString() => PortName;
	}
}
