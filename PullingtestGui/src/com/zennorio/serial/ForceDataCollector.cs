/*
 * Reads force values from a serial port: each regex match becomes a signed double passed with the
 * current time to forceDataCallback. The port stays open from construction until Close.
 */
using System;
using System.Text.RegularExpressions;

namespace com.zennorio.serial
{
	public delegate void ForceDataCallback(DateTime d, double a);
	
	public class ForceDataCollector
	{
		private SerialPortRegexReader forceReader;
		public ForceDataCallback forceDataCallback;
		
		public ForceDataCollector(int foreceport, ForceDataCallback cb) {
			forceDataCallback = cb;

			forceReader = new SerialPortRegexReader(new Regex(@"(?:-\s+)?([\d.]+)[M|N|G]"));
			forceReader.PortNumber = foreceport;
			forceReader.ReadSerialData = readForceData;
			forceReader.Open();
		}
		public void Close() {
			forceReader.Close();
		}
		private void readForceData(Match m, SerialPortRegexReader sr) {
			string foundstring = m.ToString().Trim();
			string forcestr = m.Groups[1].ToString();

			double force = double.Parse(forcestr, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);

			// Group 1 holds only digits and dots, so the sign comes from a leading '-' in the
			// trimmed match, e.g. "- 3.0N" gives -3.0.
			if (foundstring[0] == '-')
				force *= -1;
			forceDataCallback(DateTime.Now, force);
		}
	}
}
