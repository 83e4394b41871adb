/*
 * Runs the main window's startup and handles messages forwarded by other launches. MainForm_Load
 * applies environment fixes and loads settings, may run the updater and close, then sets up
 * translations, graph axes, biomechanics and layout, opens any file named on the command line and
 * starts the upload queue. Its finally block completes hasMainFormLoadFinished.
 * InterProcessReceiver_MessageReceived awaits that task, so forwarded messages are handled only
 * after loading ends, whether or not it succeeded.
 */
using Zennorio.Log;
using Zennorio.Utils;
using Zennorio.WinForms.Utils;
using PullingCollect;
using PullingView.ProjectUpload;
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ErrorReportLib = PullingCollect.PullingErrorReport;
namespace PullingView
{

  public partial class MainForm : Form
  {
    private static readonly object exceptionHandlerLock = new object();

    private static readonly string ProjectBackupDirPath = Path.Combine(AppSettings.SettingsDirPath, "backup");

    /// <summary>
    /// Returns null for a hidden control, so callers can tell a hidden field apart from empty text.
    /// </summary>
    internal static string? GetVisibleText(Control ctrl) => ctrl.Visible ? ctrl.Text : null;

    private async void MainForm_Load(object? sender, EventArgs e)
    {
      try
      {
        Exception? tlsFixException = null;
        if (!ZennorioUtils.TryApplyWin7TlsFix(ref tlsFixException))
          FLog.Error("Failed to apply Win7 TLS fix!", tlsFixException);

        this.LoadVersionText();

        AppSettings.TryLoadSettings(showErrorOnFail: true);
        // Exceptions reported by WinFormsUtils are logged, then sent to the form's common
        // HandleException path with no sender.
        WinFormsUtils.UnhandledException += (t) =>
        {
          FLog.Error("Unhandled exception! (WinFormsUtils)", t.ex, t.file, t.member, t.line);
          HandleException(t.ex, sender: null, t.file, t.member, t.line);
        };

        AppSettings.EnableFileLogging();

        try
        {
          // Asynchronous start is requested only when IsPullingCollectRunning returns false. If
          // the updater requires closing, Load returns early, but the finally block still signals
          // completion.
          this.RunUpdater(settingsDirPath: AppSettings.SettingsDirPath, isStartAsync: !IsPullingCollectRunning(), out bool closeRequired);
          if (closeRequired != false)
          {
            this.Close();
            return;
          }
        }
        catch (Exception ex)
        {
          // Updater failures are only logged, and the form keeps loading.
          FLog.Error("Failed to run updater!", ex);
        }

        this.SetTranslations();
        this.FillLanguagesComboBox();

        this.gbRecent.Location = new Point(0, 0);

        this.ShowInclino2Controls(false);
        this.ShowElastoControls(false);
        this.SetResultLabelVisibility(false);
        this.SetPlotAndAxisTitles(false);

        this.zedGraph.GraphPane.XAxis.ScaleFormatEvent += this.GraphAxis_ScaleFormatEvent;
        this.zedGraph.GraphPane.YAxis.ScaleFormatEvent += this.GraphAxis_ScaleFormatEvent;
        this.zedGraph.GraphPane.X2Axis.ScaleFormatEvent += this.GraphAxis_ScaleFormatEvent;
        this.zedGraph.GraphPane.Y2Axis.ScaleFormatEvent += this.GraphAxis_ScaleFormatEvent;
        this.InitializeDrawnBiomech();
        this.UpdateEN1991Labels(null);
        this.biomechTabControl.SelectedTab = this.en1991BiomechTabPage;

        this.deleteBiomechanicsMenuItem.Enabled = false;

        this.InitializeTreeSpecies();

        AppSettings.PullingView_MainWindowStatus?.ApplyTo(this, (System.Windows.Forms.Screen)null);

        this.AdjustMeasurementsGroupBoxForVerticalScrollBar();

        ErrorReportLib.BeginSendUnsentReports();

        this.document.ClearHasChanged();

        this.SetFormEnabled(false);

        // File.Exists returns false for null, so when there is no argument, no file is opened.
        String? filePath = Util.GetFirstCommandLineArg();
        if (File.Exists(filePath))
        {
          await this.doOpenAsync(filePath, false);
        }

        this.btOpen.Focus();

        try
        {
          UploadedFileNamesList.Load();
          UploadTask.Start();
        }
        catch (Exception exx)
        {
          FLog.Error("Failed to start queue!", exx);
        }

        // Kiiras, torzs:
        {
          // When the panel is shorter than the table needs, tcResults grows upward by the
          // shortfall and its bottom edge stays put. For example, needing 300 against 260 gives
          // diff 40: Top moves up 40 and Height grows by 40.
          var reqSize = this.resultsTableLayoutPanel.Size;
          var clientSize = this.pnResults.ClientSize;

          if (clientSize.Height < reqSize.Height)
          {
            int diff = reqSize.Height - clientSize.Height;
            this.tcResults.Top -= diff;
            this.tcResults.Height += diff;
          }
        }

        // Biometria: kiertekeles
        {
          // The required height is the table's bottom plus its bottom margin plus the tab page's
          // bottom padding. Any shortfall is added to the tab control's height.
          var reqSize = new Size(this.tableLayoutPanel1.Width, this.tableLayoutPanel1.Bottom + this.tableLayoutPanel1.Margin.Bottom + this.en1991BiomechTabPage.Padding.Bottom);
          var clientSize = this.en1991BiomechTabPage.ClientSize;

          if (clientSize.Height < reqSize.Height)
          {
            int diff = reqSize.Height - clientSize.Height;
            this.biomechTabControl.Height += diff;
          }
        }

        // Not awaited, so Load does not wait for this work.
        Task.Run(() =>
        {
          BluetoothClassicDeviceList.LoadAndSend();
        });

        FLog.Debug("MainForm_Load finished.");
      }
      catch (Exception ex)
      {
        HandleException(ex);
      }
      finally
      {
        // TrySetResult does not throw if the task is already completed. Waiting IPC handlers
        // resume from here.
        this.hasMainFormLoadFinished.TrySetResult(null);
      }
    }

    private async void InterProcessReceiver_MessageReceived(string message)
    {
      try
      {
        await this.hasMainFormLoadFinished.Task;

        if (Instance == null)
          return; // In case of App closing when called via async

        if (!this.IsHandleCreated || this.IsDisposed)
          return;

        if (message?.StartsWith("?" + IpcCommand.GetCollectorRecordingPath + ":", StringComparison.Ordinal) ?? false)
        {
          // Interlocked.Exchange takes the pending request and clears the field in one step, so
          // only one reply completes it. The payload is the text after "?", the command name and
          // ":".
          Interlocked.Exchange(ref collectorRecordingPathCommand, null)?.TrySetResult(message!.Substring(("?" + IpcCommand.GetCollectorRecordingPath).Length + 1));
        }
        else if (File.Exists(message))
        {
          ClosableFileDialog.ForceClose(ref lastOpenFileDialog);
          await this.doOpenAsync(message!, closePopups: true);
        }
        else
        {
          // A null message also lands here, because the StartsWith test yields false and
          // File.Exists(null) is false.
          FLog.Warn("Unknown IPC command: " + message);
        }
      }
      catch (Exception ex)
      {
        HandleException(ex);
      }
    }
  }
}
