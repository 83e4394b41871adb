/*
 * Starts the application as a single instance. It may first remove a DPI compatibility flag for
 * its own exe and relaunch itself with --norestart. It then tries to take a global named mutex. If
 * another instance holds the mutex, it forwards the first command-line file path to that instance
 * over IPC and exits.
 */
using Zennorio.Log;
using Zennorio.WinForms.Utils;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace PullingView
{
  internal static class Program
  {
    static Program()
    {
      FLog.AllowCreatingLogFiles = false; // This would cause a lot of unnecessary processing in NLog, since it's the same file, already being used by another process.
    }

    [STAThread]
    static void Main(String[] args)
    {
      {
        try
        {
          var exePath = Assembly.GetEntryAssembly().Location;

          // HasNorestartFlag stops a relaunched process from restarting again. A failure here is
          // logged and startup continues.
          if (!Util.HasNorestartFlag() && WinFormsUtils.TryRemoveAppCompatFlag_ApplicationDpiScaling(exePath))
          {
            String fArgs = String.Join(" ", args.Select((str) => '"' + str + '"').Concat(new String[] { "--norestart" }));
            Process.Start(exePath, fArgs);
            return;
          }
        }
        catch (Exception ex)
        {
          FLog.Error("Failed to apply registry DPI fix!", ex);
        }
      }

      {
        using (var mutexObj = new System.Threading.Mutex(false, "Global\\4zb41688-59d6-419d-8b52-dfd18625a408"))
        {
          // A zero timeout tests ownership without blocking.
          bool result = mutexObj.WaitOne(0, false);
          if (!result)
          {
            var filePath = Util.GetFirstCommandLineArg();
            if (File.Exists(filePath))
            {
              InterProcessComm.Sender sender = new InterProcessComm.Sender("zennorio_pullingview_6430df6874f84e2aa866a8588dfc9256");
              sender.Send(filePath);
            }

            return;
          }

          Application.EnableVisualStyles();
          Application.SetCompatibleTextRenderingDefault(false);

          WinFormsUtils.TryRequestPixelScaling();

          // The using block keeps the mutex open for the whole message loop.
          Application.Run(new MainForm());
        }
      }
    }
  }
}
