/*
 * Entry point. The static constructor parses the command line once, before Main runs, and turns
 * off log file creation. Main may remove a DPI compatibility flag from the registry and relaunch
 * itself. It then allows only one running instance: a second instance passes its project file to
 * the running one and exits.
 */
using Zennorio.Utils;
using Zennorio.WinForms.Utils;
using static PullingView.InterProcessComm;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PullingView;
using Zennorio.Log;

namespace PullingView
{
    internal static class Program
    {
        #region Globals

        internal static CommandLineOptions CmdLineOptions {
            get;
        }

        static Program()
        {
            FLog.AllowCreatingLogFiles = false;

            CommandLineOptions.Parse(out CommandLineOptions cmd, out CommandLine.Error[] errors);
            if (errors?.Any() ?? false)
                CommandLineOptions.LogErrors(errors);

            CmdLineOptions = cmd;
        }

        #endregion Globals

        #region Entrypoint

        [STAThread]
        private static void Main(string[] args)
        {
            try {
                string exeFilePath = Assembly.GetEntryAssembly().Location;
                if (!(CmdLineOptions?.NoRestart ?? false)
                    && WinFormsUtils.TryRemoveAppCompatFlag_ApplicationDpiScaling(exeFilePath)) // try to remove broken setting caused by built in Microsoft DPI scaling and restart
                {
                    ProcessStartInfo processInfo = new ProcessStartInfo(exeFilePath);
                    // The relaunch adds the no-restart argument, so the new process skips this
                    // step and cannot restart in a loop.
                    processInfo.SetArgumentList(args.Concat(new string[] { CommandLineOptions.NoRestartCmdLineArg }).ToArray());
                    Process.Start(processInfo);
                    return;
                }
            }
            catch (Exception ex) {
                FLog.Error("Failed to apply registry DPI fix!", ex);
            }

            // Both the named mutex and the lock file must be acquired; if either is held
            // elsewhere, this process is not the first instance.
            using (Mutex mutex = new Mutex(false, "Global\\4zb41688-59d6-419d-8b52-dfd18625a408")) // to make the application SingleInstance only
            using (FileStream instanceLock = Util.TryLockFile("4zb41688-59d6-419d-8b52-dfd18625a408"))
            {
                // WaitOne(0) tests the mutex without waiting.
                if (!mutex.WaitOne(0, false) || instanceLock == null) {
                    string projectFile_fromArgs = CmdLineOptions?.ProjectFile;
                    if (File.Exists(projectFile_fromArgs)) {
                        // Only an existing file is sent, over the named channel, and no window is
                        // opened here.
                        Sender sender = new Sender("zennorio_pullingview_6430df6874f84e2aa866a8588dfc9256");
                        sender.Send(projectFile_fromArgs);
                    }

                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                WinFormsUtils.TryRequestPixelScaling();

                Application.Run(new MainForm());
            }
        }

        #endregion Entrypoint
    }
}
