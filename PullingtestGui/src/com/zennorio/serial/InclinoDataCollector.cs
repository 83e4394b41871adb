/*
 * Reads inclinometer lines starting with "P=" from a serial port. Each match yields two numbers,
 * parsed with the invariant culture into x and y. These are passed with the current time to
 * inclinoDataCallback. The port stays open from construction until Close.
 */
using System;
using System.Text.RegularExpressions;

namespace com.zennorio.serial
{
	public delegate void InclinoDataCallback(DateTime d, double a, double b);
	
	public class InclinoDataCollector
	{
		private SerialPortRegexReader inclinoReader;
		
		public InclinoDataCallback inclinoDataCallback;
		
		public InclinoDataCollector(int inclinoport, InclinoDataCallback cb) {
			inclinoDataCallback = cb;
			
			// Groups 1 and 2 take an optional minus and digits and dots, and a match needs a
			// trailing newline.
			inclinoReader = new SerialPortRegexReader(new Regex(@"P=[^\d-]+?(-?[.\d]+)[^\d-]+?(-?[.\d]+).+?\n"));
			inclinoReader.PortNumber = inclinoport;
			inclinoReader.ReadSerialData = readInclinoData;
			inclinoReader.Open();
		}	
		
		public void Close() {
			inclinoReader.Close();
		}
		private void readInclinoData(Match m, SerialPortRegexReader sr) {
			string xstr = m.Groups[1].ToString();
			string ystr = m.Groups[2].ToString();
			
			double x = double.Parse(xstr, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
			double y = double.Parse(ystr, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);

			inclinoDataCallback(DateTime.Now, x, y);
		}
	}
}
