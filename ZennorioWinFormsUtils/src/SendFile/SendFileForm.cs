using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Zennorio.WinForms.Utils
{
    /// <summary>
    /// A small modal window with a progress bar and Cancel while a sending job runs; it closes when
    /// the job ends. ShowAsync passes the job's exception on.
    /// </summary>
    public class SendFileForm : Form
    {
        private readonly Func<CancellationToken, IProgress<int>, Task> work;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly ProgressBar progressBar;
        private readonly Button cancelButton;
        private Exception workException;
        private bool isWorkDone;

        private SendFileForm(Func<CancellationToken, IProgress<int>, Task> work)
        {
            this.work = work;
            Text = "Sending files";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(360, 110);

            var label = new Label { Text = "Packing and sending the files, please wait…", Location = new Point(12, 12), Size = new Size(336, 20) };
            progressBar = new ProgressBar { Location = new Point(12, 40), Size = new Size(336, 20), Style = ProgressBarStyle.Marquee };
            cancelButton = new Button { Text = "Cancel", Location = new Point(253, 72), Size = new Size(95, 26) };
            cancelButton.Click += (s, e) =>
            {
                cancelButton.Enabled = false;
                cancellation.Cancel();
            };
            Controls.AddRange(new Control[] { label, progressBar, cancelButton });
            CancelButton = cancelButton;

            Shown += SendFileForm_Shown;
            // The window stays until the job has ended, also when the user closes it.
            FormClosing += (s, e) =>
            {
                if (!isWorkDone)
                {
                    e.Cancel = true;
                    cancellation.Cancel();
                }
            };
        }

        private async void SendFileForm_Shown(object sender, EventArgs e)
        {
            var progress = new Progress<int>(percent =>
            {
                progressBar.Style = ProgressBarStyle.Continuous;
                progressBar.Value = Math.Max(0, Math.Min(100, percent));
            });
            try
            {
                await work(cancellation.Token, progress);
            }
            catch (Exception ex)
            {
                workException = ex;
            }
            isWorkDone = true;
            Close();
        }

        public static Task ShowAsync(Func<CancellationToken, IProgress<int>, Task> work, Form owner)
        {
            using (var form = new SendFileForm(work))
            {
                form.ShowDialog(owner);
                return form.workException == null ? Task.CompletedTask : Task.FromException(form.workException);
            }
        }
    }
}
