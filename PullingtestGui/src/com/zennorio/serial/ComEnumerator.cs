using System.IO.Ports;

namespace com.zennorio.serial
{
	/// <summary>
	/// Called once for each serial port name found; returning false ends the enumeration.
	/// </summary>
	public delegate bool ComEnumCallback(string portName);

	/// <summary>
	/// Lists the serial port names of this machine.
	/// </summary>
	static class ComEnumerator
	{
		public static void Enumerate(ComEnumCallback callback)
		{
			foreach (string portName in SerialPort.GetPortNames())
			{
				if (!callback(portName))
					break;
			}
		}
	}
}
