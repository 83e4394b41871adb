/*
 * Starts the application as a single instance. Main first tries to remove a DPI-scaling
 * compatibility flag from the executable; if that succeeds, it relaunches itself with --norestart
 * and exits so the new setting applies without looping. Under the mutex, DoMain starts each module
 * on its own thread over one shared MessageControl and waits until the GUI thread ends. A second
 * instance instead forwards any --dropPort arguments to the running one over inter-process
 * messaging and brings its window to the front.
 */
using System;
using System.Reflection;
using System.Linq;
using System.Threading;
using Zennorio.Log;
using Zennorio.WinForms.Utils;
using Zennorio.Utils;
using PullingView;

namespace PullingCollect
{
    class Program
    {
        private const string PullingCollectSingleProcessOnlyMutex = "7ECBE05D873844FA968A3C89C3B2CE03";


        [System.Runtime.InteropServices.DllImport("USER32.DLL", SetLastError = true)]
        private static extern uint SetForegroundWindow(IntPtr hwnd);


        static Program()   
        {
            // A static constructor runs before Main, so no log files are created from the first
            // log call onward.
            FLog.AllowCreatingLogFiles = false;
        }


        public static void Main(string[] args)
        {
            try
            {
                string exePath = Assembly.GetEntryAssembly().Location;
                if (!Util.HasNorestartFlag() && WinFormsUtils.TryRemoveAppCompatFlag_ApplicationDpiScaling(exePath))
                {
                    // Each argument is wrapped in double quotes, and --norestart is appended so
                    // the relaunched process skips this block. For example, args a and b become
                    // "a" "b" --norestart.
                    string restartArgs = string.Join(" ", args.Select(str => "\"" + str + "\"").Concat(new[] { "--norestart" }));
                    System.Diagnostics.Process.Start(exePath, restartArgs);
                    return;
                }
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to apply registry DPI fix!", ex);
            }


            // DoMain runs only when protectWithMutex returns true; a false result is treated as
            // another instance already running.
            bool mutexProtectedStartup = Util.protectWithMutex(PullingCollectSingleProcessOnlyMutex, 0, () =>
            {
                DoMain(args);
            });
            if (mutexProtectedStartup == false)
            {
                var dropPortArgs = Environment.GetCommandLineArgs().
                                        Where(a => PortCollection.HasCmdLinePrefix(a, "--dropPort")).
                                        ToList();

                if (dropPortArgs.Any())
                {
                    var sender = new InterProcessComm.Sender("zennorio_pullingcollect_8ce77d96f6db47a8ba7948a8fdf9a46a");
                    dropPortArgs.ForEach(arg =>
                    {
                        // Strips exactly the prefix's length. For example, "--dropPort=COM3"
                        // leaves "=COM3", which is sent as "!drop_collector_com_port:=COM3".
                        var portNamesAsString = arg.Substring("--dropPort".Length);
                        sender.Send("!drop_collector_com_port:" + portNamesAsString);
                    });
                }

                TryBringOtherProcessToFront();
            }
        }

        private static void DoMain(string[] args)
        {
            if (ZennorioUtils.TrySetWin11BluetoothDiscoveryModeToAdvanced(out var whyFailed) == false)
            {
                FLog.Warn("Failed to set Bluetooth discovery mode!", whyFailed);
            }

            var mesbus = new MessageControl();

            MessageQueue.StartModule(new SchedulerModule(), mesbus);
            MessageQueue.StartModule(new InclinoReaderModule(""), mesbus);
            MessageQueue.StartModule(new InclinoReaderModule("2"), mesbus);
            MessageQueue.StartModule(new ForceReaderModule(), mesbus);
            MessageQueue.StartModule(new DlenReaderModule(), mesbus);
            MessageQueue.StartModule(new UnifiedReaderModule(), mesbus);
            MessageQueue.StartModule(new ComReaderModule(), mesbus);
            MessageQueue.StartModule(new BleModule(), mesbus);
            MessageQueue.StartModule(new CollectorModule(), mesbus);
            // The GUI module needs an STA thread for WinForms; its Thread object is kept to watch
            // for exit.
            var guiModule = MessageQueue.StartModule(new GuiModule(), mesbus, ApartmentState.STA);
            MessageQueue.StartModule(new SettingsModule(), mesbus);

            // Polls once per second. When the GUI thread ends, DoMain returns after a one-second
            // pause, and the background module threads end with the process.
            while (guiModule.IsAlive)
            {
                System.Threading.Thread.Sleep(1000);
            }
            Console.WriteLine("Exiting");
            System.Threading.Thread.Sleep(1000);
        }


        /// <summary>
        /// Brings forward the first other process with the same name that has a main window. Any
        /// failure is ignored, because this is best effort during a second launch.
        /// </summary>
        private static void TryBringOtherProcessToFront()
        {
            try
            {
                //- Bring other instance to front
                var currProcess = System.Diagnostics.Process.GetCurrentProcess();
                var name = currProcess.ProcessName;
                var otherProcesses = System.Diagnostics.Process.GetProcessesByName(name);

                foreach (var proc in otherProcesses)
                {
                    if (proc.Id != currProcess.Id)
                    {
                        if (proc.MainWindowHandle != IntPtr.Zero)
                        {
                            SetForegroundWindow(proc.MainWindowHandle);
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }
}
