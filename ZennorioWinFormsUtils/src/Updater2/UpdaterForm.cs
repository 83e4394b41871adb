using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Zennorio.Updater2.Gui
{
    /// <summary>
    /// Offers the newer (or, when the metadata asks so, older) version with its changelog,
    /// downloads its installer with a progress bar and starts it. "Skip this version" is kept in
    /// the app's data folder, and that version is not offered again.
    /// </summary>
    public class UpdaterForm : Form
    {
        private const string SkippedVersionFileName = "updater_skipped_version.txt";

        private readonly LatestAppInstaller latestInstaller;
        private readonly string downloadDirPath;
        private readonly IUpdaterIntegration integration;
        private readonly string skippedVersionFilePath;
        private readonly Label titleLabel;
        private readonly TextBox changelogTextBox;
        private readonly ProgressBar progressBar;
        private readonly Button installButton;
        private readonly Button skipButton;
        private readonly Button laterButton;
        private CancellationTokenSource downloadCancellation;

        private UpdaterForm(LatestAppInstaller latestInstaller, string downloadDirPath, IUpdaterIntegration integration,
            Changelog changelog, Version currentVersion, string skippedVersionFilePath)
        {
            this.latestInstaller = latestInstaller;
            this.downloadDirPath = downloadDirPath;
            this.integration = integration;
            this.skippedVersionFilePath = skippedVersionFilePath;

            Text = "Update";
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(480, 340);
            MinimumSize = new Size(360, 260);

            titleLabel = new Label
            {
                Text = string.Format("Version {0} is available. You have version {1}.", latestInstaller.Version, currentVersion),
                Location = new Point(12, 12),
                Size = new Size(456, 20),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            };
            var changes = latestInstaller.Version > currentVersion
                ? changelog?.GetText(currentVersion, latestInstaller.Version, integration?.CurrentLanguage)
                : changelog?.GetText(new Version(), latestInstaller.Version, integration?.CurrentLanguage);
            changelogTextBox = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Text = (changes ?? string.Empty).Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
                Location = new Point(12, 38),
                Size = new Size(456, 220),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            };
            progressBar = new ProgressBar
            {
                Location = new Point(12, 266),
                Size = new Size(456, 18),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Visible = false,
            };
            installButton = new Button { Text = "Download and install", Location = new Point(12, 300), Size = new Size(150, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            skipButton = new Button { Text = "Skip this version", Location = new Point(232, 300), Size = new Size(120, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            laterButton = new Button { Text = "Later", Location = new Point(358, 300), Size = new Size(110, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            installButton.Click += installButton_Click;
            skipButton.Click += skipButton_Click;
            laterButton.Click += (s, e) => Close();
            FormClosing += (s, e) => downloadCancellation?.Cancel();

            Controls.AddRange(new Control[] { titleLabel, changelogTextBox, progressBar, installButton, skipButton, laterButton });
            AcceptButton = installButton;
            CancelButton = laterButton;
            ActiveControl = installButton;
        }

        public UpdateResult Result { get; private set; } = UpdateResult.Cancelled;

        /// <summary>
        /// Shows the dialog unless the user skipped this version before (then Silent). Started
        /// means the installer runs and the caller should exit.
        /// </summary>
        public static UpdateResult ShowUpdateDownloader(LatestAppInstaller latestInstaller, string downloadDirPath, IUpdaterIntegration integration,
            Changelog changelog, Version currentVersion, string appDataDirPath, IWin32Window owner)
        {
            var skippedVersionFilePath = Path.Combine(appDataDirPath, SkippedVersionFileName);
            try
            {
                if (File.Exists(skippedVersionFilePath)
                    && Version.TryParse(File.ReadAllText(skippedVersionFilePath).Trim(), out var skipped)
                    && skipped == latestInstaller.Version)
                    return UpdateResult.Silent;
            }
            catch (Exception ex)
            {
                integration?.LogWarning("Failed to read the skipped version!", ex);
            }

            using (var form = new UpdaterForm(latestInstaller, downloadDirPath, integration, changelog, currentVersion, skippedVersionFilePath))
            {
                form.ShowDialog(owner);
                return form.Result;
            }
        }

        private async void installButton_Click(object sender, EventArgs e)
        {
            installButton.Enabled = false;
            skipButton.Enabled = false;
            progressBar.Visible = true;
            downloadCancellation = new CancellationTokenSource();
            try
            {
                var progress = new Progress<int>(percent => progressBar.Value = Math.Max(0, Math.Min(100, percent)));
                var installerFilePath = await latestInstaller.DownloadInstallerAsync(downloadDirPath, progress, downloadCancellation.Token);
                LatestAppInstaller.StartInstaller(installerFilePath);
                Result = UpdateResult.Started;
                Close();
            }
            catch (Exception ex)
            {
                if (IsDisposed || downloadCancellation.IsCancellationRequested)
                    return;
                integration?.LogError("Failed to download or start the installer!", ex);
                MessageBox.Show(this, "The update could not be downloaded or started:" + Environment.NewLine + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                installButton.Enabled = true;
                skipButton.Enabled = true;
                progressBar.Visible = false;
            }
        }

        private void skipButton_Click(object sender, EventArgs e)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(skippedVersionFilePath));
                File.WriteAllText(skippedVersionFilePath, latestInstaller.Version.ToString());
            }
            catch (Exception ex)
            {
                integration?.LogWarning("Failed to save the skipped version!", ex);
            }
            Close();
        }
    }
}
