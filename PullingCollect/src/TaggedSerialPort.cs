/*
 * Wraps a serial port together with its device info, choosing the baud rate from the hardware IDs
 * at construction and stamping the receive time once OnOpened is called.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Zennorio.Utils;
using PullingCollect;

namespace PullingCollect
{
	class TaggedSerialPort : SerialPort
	{
		public string tag;
		/// <summary>
		/// Stays at DateTime.MaxValue until OnOpened sets it to the current UTC time.
		/// </summary>
		public DateTime lastReceiveTime = DateTime.MaxValue;

		public TaggedSerialPort(SerialPortInfo info)
			: base(info.PortName)
		{
			this.tag = null;
			this.Info = info;
			if (IsEsp32H2) {
				BaudRate = 57600;
			}
			if (IsLineScale3SerialPort) {
				BaudRate = 230400;
			}
		}
		public SerialPortInfo Info { get; }

		private bool IsLineScale3SerialPort {
			get {
				return false;
			}
		}

		private bool IsEsp32H2 {
			get {
				string[] hw = Info?.HardwareIDs;
				if (hw == null) return false;
				// Substring match, so any listed ID that embeds this vendor and product pair
				// counts.
				return hw.Any(e => e.Contains(@"USB\VID_303A&PID_1001"));
			}
		}

		public void OnOpened()
		{
			lastReceiveTime = DateTime.UtcNow;
			if (IsLineScale3SerialPort) {
				Write(BleReader.LineScale3.Select10HzCommand);
				Thread.Sleep(50);
				Write(BleReader.LineScale3.StartDataStreamCommand);
			}
		}

		void Write(byte[] array) { 
			base.Write(array, 0, array.Length);
		}
	}
}
