/*
 * Probes serial ports for a device whose output matches a regex, entirely inside the constructor.
 * Each port name that ComEnumerator.Enumerate hands to ComFound gets a SerialPortRegexReader at
 * the given baud rate. The constructor then blocks for timeout milliseconds and closes every
 * opened reader. Ports whose data matched before then end up in foundList as "COMn".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Text.RegularExpressions;
using System.IO.Ports;

namespace com.zennorio.serial
{
	class ComAutodetect
	{
		private List<SerialPortRegexReader> readerList;
		public List<string> foundList;
		private int serialBaud;
		private Regex searchforRegex;
		
		private BackgroundWorker bgw;
		
		private void SerialCallback(Match m, SerialPortRegexReader reader) {
			
			// A port can match more than once, and this check keeps each name in foundList only
			// once.
			if (foundList.IndexOf("COM" + reader.PortNumber) == -1)
				foundList.Add("COM" + reader.PortNumber);
			
			reader.Close();
		}
		
		private bool ComFound(string comport) {
			
			SerialPortRegexReader serialReader = new SerialPortRegexReader(searchforRegex);
			// The name must be "COM" followed by a number, e.g. "COM7" gives 7; anything else
			// makes Convert throw.
			serialReader.PortNumber = Convert.ToInt32(comport.Substring(3));
			serialReader.BaudRate = serialBaud;
			serialReader.ReadSerialData = SerialCallback;
			
			try {
				bgw.ReportProgress(0, "Probing " + comport + "...");
				serialReader.Open();
				readerList.Add(serialReader);
			} catch(Exception)
			{
				// A port that fails to open is closed and left out of readerList.
				serialReader.Close();
			}
			return true;
		}
		
		public ComAutodetect(Regex rx, int baud, int timeout, BackgroundWorker bgw)
		{
			this.bgw = bgw;
			
			readerList = new List<SerialPortRegexReader>();
			foundList = new List<string>();
			
			this.searchforRegex = rx;
			this.serialBaud = baud;
			
			ComEnumerator.Enumerate(ComFound);

			// Gives the open readers this long to receive matching data before they are closed.
			Thread.Sleep(timeout);
			
			foreach (SerialPortRegexReader serialReader in readerList)
				serialReader.Close();
		}
	}
}
