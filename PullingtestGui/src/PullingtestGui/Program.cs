/*
 * Entry point: it sets the invariant culture on the UI thread, then runs MainForm with visual
 * styles.
 */
using System;
using System.Windows.Forms;

namespace PullingtestGui
{
    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [STAThread]
        static void Main()
        {
			// Parsing and formatting on this thread then use '.' as the decimal separator whatever
			// the system locale is.
			System.Threading.Thread.CurrentThread.CurrentCulture =
				System.Globalization.CultureInfo.InvariantCulture;
			
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
