/*
 * Starts the application; the static constructor parses the command line before Main runs. Main
 * may first clear a DPI compatibility flag and relaunch itself with the no-restart argument, then
 * runs DoMain under a named mutex. When the call reports the work was not handled, Main forwards
 * the ports to drop to the running instance and brings that instance's window to the front. DoMain
 * starts each module on its own thread, all sharing one MessageControl, and waits for the GUI
 * thread to end.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Linq;
using Zennorio.Log;
using Zennorio.Utils;
using Zennorio.WinForms.Utils;

namespace PullingCollect
{
	internal static class Program
	{
		/// <summary>
		/// Name of the mutex that keeps a second process from running DoMain.
		/// </summary>
		private const string PullingCollectSingleProcessOnlyMutex = "7ECBE05D873844FA968A3C89C3B2CE03";

		[DllImport("USER32.DLL", SetLastError = true)]
		private static extern uint SetForegroundWindow(System.IntPtr hwnd);

		internal static CommandLineOptions CmdLineOptions { get; }

		//============

		static Program()
		{
			FLog.AllowCreatingLogFiles = false; // We enable log creation only as soon as log contents becomes necessary (e.g.: collection start)

			CommandLineOptions.Parse(out var cmd,
			                         out var parserErrors);

			// Parser errors are only logged; startup continues, and Main reads the options with
			// null checks.
			if (parserErrors != null &&
			    parserErrors.Any()) {
				CommandLineOptions.LogErrors(parserErrors);
			}

			CmdLineOptions = cmd;
		}

		//============

		public static void Main(string[] args)
		{
			try {
				var pullingCollectAssemblyFilePath = Assembly.GetEntryAssembly().Location;

				bool disableRestarting = CmdLineOptions?.NoRestart ?? false;
				// The relaunch happens only when removing the flag returns true. The NoRestart
				// argument added to the new command line keeps the relaunched process from doing
				// it again.
				if (!disableRestarting &&
				    WinFormsUtils.TryRemoveAppCompatFlag_ApplicationDpiScaling(pullingCollectAssemblyFilePath /* FULL/ PATH TO EXECUTABLE! */)) { // Need to reboot for this to work, because it's the very first thing we do.
					var restartInfo = new ProcessStartInfo(pullingCollectAssemblyFilePath);
					restartInfo.SetArgumentList(args.Concat(new string[] { CommandLineOptions.NoRestartCmdLineArg }).ToArray());
					Process.Start(restartInfo);

					return;
				}
			}
			catch (Exception ex) {
				// Swallow exceptions from this functionality:
				FLog.Error("Failed to apply registry DPI fix!",
				           ex);
			}

			// A false result sends control to the branch below, which hands the work to the
			// running instance instead of starting a GUI here.
			bool handled = Util.protectWithMutex(PullingCollectSingleProcessOnlyMutex, 0, DoMain);
			if (!handled) {
				if (PortCollection.PortNamesToDrop.Any()) {
					var sender = new InterProcessComm.Sender("zennorio_pullingcollect_8ce77d96f6db47a8ba7948a8fdf9a46a");
					PortCollection.PortNamesToDrop.ToList().ForEach(portName =>
					{
						// Each port goes out as a separate "!drop_collector_com_port:<port>"
						// message.
						sender.Send("!" + "drop_collector_com_port" + ":" + portName);
					});
				}

				TryBringOtherProcessToFront();
			}
		}

		//================
		
		private static void DoMain()
		{
			if (!ZennorioUtils.TrySetWin11BluetoothDiscoveryModeToAdvanced(out Exception ex)) {
				FLog.Warn("Failed to set Bluetooth discovery mode!",
				          ex);
			}

			MessageControl mb = new MessageControl();
			MessageQueue.StartModule(new SchedulerModule(), mb, ApartmentState.Unknown);
			MessageQueue.StartModule(new InclinoReaderModule(""), mb, ApartmentState.Unknown);
			MessageQueue.StartModule(new InclinoReaderModule("2"), mb, ApartmentState.Unknown);
			MessageQueue.StartModule(new ForceReaderModule(), mb, ApartmentState.Unknown);
			MessageQueue.StartModule(new DlenReaderModule(), mb, ApartmentState.Unknown);
			MessageQueue.StartModule(new UnifiedReaderModule(), mb, ApartmentState.Unknown);
			MessageQueue.StartModule(new ComReaderModule(), mb, ApartmentState.Unknown);
			MessageQueue.StartModule(new BleModule(), mb, ApartmentState.Unknown);
			MessageQueue.StartModule(new CollectorModule(), mb, ApartmentState.Unknown);

			// Only the GUI thread is kept. It runs as STA, as WinForms requires, and its end
			// decides when DoMain returns.
			var ev_StartGui = MessageQueue.StartModule(new GuiModule(), mb, ApartmentState.STA);
			MessageQueue.StartModule(new SettingsModule(), mb, ApartmentState.Unknown);

			// Polls once a second; the other module threads are background threads and end with
			// the process.
			while (ev_StartGui.IsAlive) {
				Thread.Sleep(1000);
			}

			Console.WriteLine("Exiting");
			Thread.Sleep(1000);
		}

		private static void TryBringOtherProcessToFront()
		{
			try {
				var currentProcess = Process.GetCurrentProcess();
				var name = currentProcess.ProcessName;
				var processes = Process.GetProcessesByName(name);
				foreach (var process in processes) {
					// Skips this process and any process without a main window, and stops at the
					// first match.
					if (process.Id != currentProcess.Id && process.MainWindowHandle != IntPtr.Zero) {
						SetForegroundWindow(process.MainWindowHandle);
						break;
					}
				}
			}
			catch { }
		}
	}
}
