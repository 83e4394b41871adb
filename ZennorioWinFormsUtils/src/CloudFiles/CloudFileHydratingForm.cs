using System;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Zennorio.WinForms.Utils
{
    /// <summary>
    /// A file kept only in the cloud (OneDrive and other Cloud Files placeholders, Windows 10 1709+)
    /// is downloaded when it is read. This window reads such a file once, with a Cancel button,
    /// so the download happens before the program opens the file.
    /// </summary>
    public class CloudFileHydratingForm : Form
    {
        // FILE_ATTRIBUTE_RECALL_ON_OPEN and FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS
        private const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;
        private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;

        private readonly string filePath;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private Exception hydrationException;
        private bool isDone;

        private CloudFileHydratingForm(string filePath)
        {
            this.filePath = filePath;
            Text = "Downloading file";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(380, 110);

            var label = new Label { Text = "Downloading " + Path.GetFileName(filePath) + " from the cloud…", Location = new Point(12, 12), Size = new Size(356, 20) };
            var progressBar = new ProgressBar { Location = new Point(12, 40), Size = new Size(356, 20), Style = ProgressBarStyle.Marquee };
            var cancelButton = new Button { Text = "Cancel", Location = new Point(273, 72), Size = new Size(95, 26), DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { label, progressBar, cancelButton });
            CancelButton = cancelButton;
            Shown += CloudFileHydratingForm_Shown;
            FormClosing += (s, e) => cancellation.Cancel();
        }

        /// <summary>
        /// The Cloud Files API exists on Windows 10 build 16299 (1709) and later.
        /// </summary>
        public static bool IsSupportedOS(out string os)
        {
            os = Environment.OSVersion.VersionString;
            // The build from the registry: without a manifest OSVersion says 6.2 on Windows 10 and 11.
            return Zennorio.Utils.ZennorioUtils.TryGetOsBuildNumber() >= 16299;
        }

        /// <summary>
        /// Returns at once for a file that is already on the disk. cancelled is true when the user
        /// cancelled the download; a failed download is logged and the caller goes on.
        /// </summary>
        public static void EnsureFileHydrated_CallFromUI(string filePath,
            Action<(string message, Exception ex, string sourceFilePath, string methodName, int lineNumber)> log,
            IWin32Window owner, ref bool cancelled)
        {
            if (!IsPlaceholder(filePath))
                return;

            Log(log, "Hydrating cloud file: " + filePath);
            using (var form = new CloudFileHydratingForm(filePath))
            {
                form.ShowDialog(owner);
                if (!form.isDone)
                {
                    cancelled = true;
                    Log(log, "Cloud file hydration cancelled: " + filePath);
                }
                else if (form.hydrationException != null)
                {
                    Log(log, "Cloud file hydration failed: " + filePath, form.hydrationException);
                }
            }
        }

        private static bool IsPlaceholder(string filePath)
        {
            var attributes = File.GetAttributes(filePath);
            return (attributes & (FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) != 0;
        }

        private async void CloudFileHydratingForm_Shown(object sender, EventArgs e)
        {
            var token = cancellation.Token;
            try
            {
                // Reading every byte makes the cloud provider download the file.
                await Task.Run(() =>
                {
                    var buffer = new byte[1 << 16];
                    using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        while (stream.Read(buffer, 0, buffer.Length) > 0)
                            token.ThrowIfCancellationRequested();
                    }
                }, token);
                isDone = true;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                hydrationException = ex;
                isDone = true;
            }
            if (!IsDisposed && isDone)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private static void Log(Action<(string message, Exception ex, string sourceFilePath, string methodName, int lineNumber)> log,
            string message, Exception ex = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            log?.Invoke((message, ex, file, member, line));
        }
    }
}
