/*
 * Lets the user pick a .docx report template from the list supplied by AppSettings, choose where
 * to save the report, and then prepares locks on the template and target files and a parsed
 * DocxTemplate. On Load and on every Activated the list is rebuilt and the earlier choice is
 * reselected by file path, not by index. The Save click runs in stages: save dialog, template
 * lock, output lock, parse and validation. Any failing stage calls ReleaseResourcesOnError. Only
 * when every stage succeeds does it set DialogResult to OK, leaving the locks, the template and
 * OutputFilePath in the public properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DocxTemplater;
using Zennorio.Log;
using Zennorio.Utils;
using static PullingView.Report.TemplateList;
using Zennorio.WinForms.Utils;
using DocxTemplater.Images;

namespace PullingView.Report {
	public partial class ReportForm : Form {
		/// <summary>
		/// Holds the same entries as templateFilesListBox.Items in the same order, so a list box
		/// index also indexes this array; Activated rebuilds both together.
		/// </summary>
		private TemplateFile[] templateFiles;
		/// <summary>
		/// Makes IndicateDrawnBiomechImageIsNotAvailable run once, so the form is not shrunk twice.
		/// </summary>
		private bool drawnBiomechCheckboxHidden;

		public ReportForm() {
			InitializeComponent();
		}

		private void ReportForm_Load(object sender, EventArgs e) {
			Text = Translations.Get(nameof(Translations.report_FormTitle));
			addPlotImagesCheckBox.Text = Translations.Get(nameof(addPlotImagesCheckBox));
			addBiomechImageLabel.Text = Translations.Get(nameof(addBiomechImageCheckBox));
			partialBiomechWarningLabel.Text = Translations.Get(nameof(partialBiomechWarningLabel));
			templateFilesLabel.Text = Translations.Get(nameof(templateFilesLabel));
			saveReportButton.Text = Translations.Get("saveToolStripMenuItem");
			cancelButton.Text = Translations.Get("cancelBiomechanicsMenuItem");

			// Load runs before the first Activated, so the list is filled here; otherwise the
			// selection attempts below would find no entries.
			ReportForm_Activated(this, EventArgs.Empty);

			// Tries the last used template, then the default one; if neither is in the list,
			// nothing is selected.
			if (!TrySelectTemplateFromFilePath(AppSettings.LastReportTemplateFilePath)
					&& !TrySelectTemplateFromFilePath(TemplateList.DefaultTemplateFilePath)) {
				templateFilesListBox.SelectedIndex = -1;
			}
		}

		/// <summary>
		/// Trailing separators are trimmed from both directories so that "C:\T\" and "C:\T" do not
		/// compare as different.
		/// </summary>
		static readonly char[] DirSeparatorChars = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

		private void saveReportButton_Click(object sender, EventArgs e) {
			string? templateFilePath = SelectedTemplate?.FilePath;
			if (string.IsNullOrEmpty(templateFilePath)) {
				return;
			}

			string reportFilePath;
			string? templateDirPath;
			// Shows the save dialog again until the chosen folder differs from the template
			// directory; Cancel leaves the method with nothing locked or changed.
			while (true) {
				using (SaveFileDialog saveFileDialog = new SaveFileDialog()) {
					saveFileDialog.Title = Translations.Get(nameof(Translations.report_saveDialogTitle));
					saveFileDialog.Filter = "Microsoft Word (*.docx)|*.docx";
					if (!string.IsNullOrEmpty(this.InitialReportNameWithoutExt)) {
						saveFileDialog.FileName = this.InitialReportNameWithoutExt + ".docx";
					}

					if (saveFileDialog.ShowDialog(this) != DialogResult.OK) {
						return;
					}

					reportFilePath = saveFileDialog.FileName;
				}

				string? reportDirPath = Path.GetDirectoryName(reportFilePath)?.TrimEnd(DirSeparatorChars);
				templateDirPath = TemplateList.TemplateDirPath?.TrimEnd(DirSeparatorChars);
				if (!FileLocker.IsSamePath(reportDirPath, templateDirPath)) {
					break;
				}

				MessageBox.Show(
					this,
					Translations.Get(nameof(Translations.report_invalidTargetDir_MsgBoxText)),
					Translations.Get(nameof(Translations.Warning)),
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
			}

			// A lock already held on this same template is kept; a lock on a different file is
			// released before the new template is locked.
			if (!FileLocker.IsSamePath(LockedInputFile?.FullPath, templateFilePath)) {
				LockedInputFile?.Dispose(false);
				LockedInputFile = LockFileOrShowErrorMessageBox(templateFilePath, true);
				if (LockedInputFile == null) {
					ReleaseResourcesOnError();
					return;
				}
			}

			// The target is locked only if it already exists, because the lock opens with
			// FileMode.Open; a new report file gets no lock here.
			if (File.Exists(reportFilePath)) {
				LockedOutputFile = LockFileOrShowErrorMessageBox(reportFilePath, false);
				if (LockedOutputFile == null) {
					ReleaseResourcesOnError();
					return;
				}
			}

			try {
				using (var inputStream = LockedInputFile!.SimulateOpen(true)) {
					// Disposes a template parsed by an earlier attempt before it is replaced.
					Template?.Dispose();
					var processSettings = new ProcessSettings {
						BindingErrorHandling = BindingErrorHandling.Strict,
						Culture = WinFormsUtils.NumberCulture,
						UiCulture = AppSettings.GuiLanguage,
					};
					processSettings.RegisterFormatter(new ImageFormatter());
					Template = new DocxTemplate(inputStream, processSettings);
					// A document with no template roots is rejected as not being a template.
					if (Template.GetTemplateSchema().Roots.Count == 0) {
						MessageBox.Show(
							this,
							string.Format(Translations.Get(nameof(Translations.report_notATemplateFile_MsgBoxText)),
								Path.GetFileNameWithoutExtension(LockedInputFile.FullPath)),
							Translations.Get(nameof(Translations.Error)),
							MessageBoxButtons.OK,
							MessageBoxIcon.Error);
						ReleaseResourcesOnError();
						return;
					}

					// If there are issues, the message shows the total count and one issue, the
					// first error if any exists, or else the first warning. For example, two
					// warnings and one error give the Error title and icon and show that error.
					// Yes continues despite the issues; No releases everything.
					var templateErrors = Template.ValidateTemplateSyntax();
					if (templateErrors.Count > 0) {
						int errorCount = templateErrors.Count(err => err.Severity == TemplateSyntaxErrorSeverity.Error);
						int warningCount = templateErrors.Count(err => err.Severity == TemplateSyntaxErrorSeverity.Warning);
						var firstError = errorCount > 0
							? templateErrors.First(err => err.Severity == TemplateSyntaxErrorSeverity.Error)
							: templateErrors.First();
						var msgBoxRes = MessageBox.Show(
							this,
							string.Format(CultureInfo.InvariantCulture,
									Translations.Get(nameof(Translations.report_templateIssuesDetected1_MsgBoxText)),
									templateErrors.Count,
									Path.GetFileNameWithoutExtension(LockedInputFile.FullPath))
								+ Environment.NewLine
								+ firstError
								+ Environment.NewLine + Environment.NewLine
								+ Translations.Get(nameof(Translations.report_templateIssuesDetected2_MsgBoxText)),
							errorCount > 0
								? Translations.Get(nameof(Translations.Error))
								: Translations.Get(nameof(Translations.Warning)),
							MessageBoxButtons.YesNo,
							errorCount > 0
								? MessageBoxIcon.Error
								: MessageBoxIcon.Warning,
							MessageBoxDefaultButton.Button1);

						if (msgBoxRes != DialogResult.Yes) {
							ReleaseResourcesOnError();
							return;
						}
					}
				}
			} catch (Exception ex) {
				// Any exception while opening or parsing ends here; LockedInputFile is still set
				// at this point, so its name can be shown.
				FLog.Warn("Failed to load .docx template!", ex);
				MessageBox.Show(
					this,
					string.Format(Translations.Get(nameof(Translations.report_templateLoadFailed_MsgBoxText)),
						Path.GetFileNameWithoutExtension(LockedInputFile.FullPath)),
					Translations.Get(nameof(Translations.Error)),
					MessageBoxButtons.OK,
					MessageBoxIcon.Error);
				ReleaseResourcesOnError();
				return;
			}

			// Settings are updated only after the template loaded, so a failed attempt never
			// becomes the remembered choice.
			AppSettings.LastReportTemplateFilePath = templateFilePath;
			AppSettings.MoveReportTemplateToTop(templateFilePath);
			OutputFilePath = reportFilePath;

			// Setting DialogResult closes the modal form with OK.
			this.DialogResult = DialogResult.OK;
		}

		/// <summary>
		/// After success these stay open and hold their locks; the form releases them only in
		/// ReleaseResourcesOnError.
		/// </summary>
		public FileLocker? LockedInputFile { get; private set; }
		internal string? OutputFilePath { get; private set; }
		public FileLocker? LockedOutputFile { get; private set; }
		public DocxTemplate? Template { get; private set; }
		internal bool AddPlotImages => this.addPlotImagesCheckBox.Checked;
		internal bool AddDrawnBiomechImage => this.addBiomechImageCheckBox.Checked;

		/// <summary>
		/// Clears all three so a later Save attempt starts without stale locks or a stale template.
		/// </summary>
		private void ReleaseResourcesOnError() {
			LockedInputFile?.Dispose(false);
			LockedInputFile = null;
			Template?.Dispose();
			Template = null;
			LockedOutputFile?.Dispose(false);
			LockedOutputFile = null;
		}

		/// <summary>
		/// The template is opened read-only and others may still read it; the target is opened
		/// read-write and others may still read or delete it. User-facing IO failures show a
		/// message and return null, and any other exception is rethrown.
		/// </summary>
		private FileLocker? LockFileOrShowErrorMessageBox(string filePath, bool isInputFile) {
			try {
				return FileLocker.Lock(filePath, FileMode.Open, isInputFile, isInputFile, false, isInputFile,
					isInputFile
						? FileShare.Read
						: FileShare.Read | FileShare.Delete,
					isInputFile
						? FileAccess.Read
						: FileAccess.ReadWrite);
			} catch (Exception ex) {
				ex.Data.SafeAdd("isInputFile", isInputFile.ToString());
				FLog.Error("Failed to lock file!", ex);
				var ioEx = ex.FindFirstException<FileLocker.UserFacingIOException>();
				if (ioEx == null) {
					// With no UserFacingIOException in the chain, the error is rethrown unchanged.
					throw;
				}

				if (ioEx.InnerException.HResult == -2147024864) { // ERROR_SHARING_VIOLATION
					var msgBoxTxt = string.Format(
						Translations.Get(isInputFile
							? nameof(Translations.report_templateLocked_MsgBoxText)
							: nameof(Translations.report_targetLocked_MsgBoxText)),
						Path.GetFileName(filePath));
					MessageBox.Show(this, msgBoxTxt, Translations.Get(nameof(Translations.Error)),
						MessageBoxButtons.OK, MessageBoxIcon.Error);
					return null;
				}

				// Any other user-facing IO error shows the operating system's own message text.
				MessageBox.Show(this, ioEx.OsErrorMessage, Translations.Get(nameof(Translations.Error)),
					MessageBoxButtons.OK, MessageBoxIcon.Error);
				return null;
			}
		}

		private void ReportForm_Activated(object sender, EventArgs e) {
			// Re-reads the templates each time the form is activated, so files added in the
			// template folder meanwhile appear in the list. The path is captured before the list
			// is cleared, and the same template is then reselected even if its position changed.
			templateFiles = AppSettings.GetOrderedReportTemplateFiles();
			var displayNames = templateFiles.Select(template => template.DisplayName).ToArray();
			var tmplPath = SelectedTemplate?.FilePath;

			templateFilesListBox.SuspendLayout();
			templateFilesListBox.SelectedIndex = -1;
			templateFilesListBox.Items.Clear();
			templateFilesListBox.Items.AddRange(displayNames);
			templateFilesListBox.ResumeLayout();

			TrySelectTemplateFromFilePath(tmplPath);
			// Called directly so the Save button's enabled state matches the restored selection.
			templateFilesListBox_SelectedIndexChanged(templateFilesListBox, EventArgs.Empty);
		}

		/// <summary>
		/// Yields null for no selection and for an index beyond templateFiles, so callers never
		/// index past the array.
		/// </summary>
		private TemplateFile? SelectedTemplate => templateFilesListBox.SelectedIndex < 0
			 || templateFiles.Length <= templateFilesListBox.SelectedIndex
			? null
			: templateFiles[templateFilesListBox.SelectedIndex];

		/// <summary>
		/// A report can be saved only with a template selected.
		/// </summary>
		private void templateFilesListBox_SelectedIndexChanged(object sender, EventArgs e) {
			this.saveReportButton.Enabled = SelectedTemplate != null;
		}

		private void templateFilesListBox_DoubleClick(object sender, EventArgs e) {
			if (this.saveReportButton.Enabled) {
				this.saveReportButton.PerformClick();
			}
		}

		/// <summary>
		/// Pairs each template with a nullable index, so FirstOrDefault's default has a null idx,
		/// which becomes -1. For example, with [A, B] and B's path, index is 1. A null or unknown
		/// path returns false and leaves the current selection as it is.
		/// </summary>
		private bool TrySelectTemplateFromFilePath(string? templateFilePath) {
			int index = templateFiles
				.Select((TemplateFile template, int idx) => (template, idx: (int?)idx))
				.FirstOrDefault(t => FileLocker.IsSamePath(t.template.FilePath, templateFilePath))
				.idx ?? -1;
			if (index == -1) {
				return false;
			}

			templateFilesListBox.SelectedIndex = index;
			return true;
		}

		private void showTemplateDirButton_Click(object sender, EventArgs e) {
			try {
				// Creates the folder first so it can be opened even before any template was added.
				Directory.CreateDirectory(TemplateList.TemplateDirPath);
				Process.Start(TemplateList.TemplateDirPath);
			} catch (Exception ex) {
				FLog.Error("Failed to show user's template directory!", ex);
				MessageBox.Show(this, ex.Message, Translations.Get(nameof(Translations.Error)),
					MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void addTemplateButton_Click(object sender, EventArgs e) {
			try {
				using (var copyTemplateForm = new CopyTemplateForm()) {
					copyTemplateForm.Owner = this;
					// Math.Max preselects the first template when nothing is selected.
					copyTemplateForm.Initialize(
						templateFiles.Select((t) => t.DisplayName).ToArray(),
						Math.Max(0, templateFilesListBox.SelectedIndex),
						Translations.Get(nameof(Translations.Untitled)));
					if (copyTemplateForm.ShowDialog(this) != DialogResult.OK) {
						return;
					}

					string templateFilePath = templateFiles[copyTemplateForm.SelectedTemplateIndex].FilePath;
					// The copy keeps the source file's extension and is named after the name the
					// user entered.
					var newTemplateFilePath =
						Path.Combine(TemplateList.TemplateDirPath, copyTemplateForm.NewTemplateName)
						+ Path.GetExtension(templateFilePath);

					Directory.CreateDirectory(TemplateList.TemplateDirPath);
					// With overwrite false, an existing file of that name throws, and
					// MainForm.HandleException deals with it.
					File.Copy(templateFilePath, newTemplateFilePath, false);
					// Reloads the list so the copy appears, then selects it.
					ReportForm_Activated(this, EventArgs.Empty);
					TrySelectTemplateFromFilePath(newTemplateFilePath);
				}
			} catch (Exception ex) {
				MainForm.HandleException(ex);
			}
		}

		/// <summary>
		/// The name without extension; the save dialog appends ".docx".
		/// </summary>
		internal string InitialReportNameWithoutExt { get; set; }

		/// <summary>
		/// Hides the whole biomechanics row, unchecks it so AddDrawnBiomechImage is false, and
		/// shrinks the form by 25 pixels, once at most.
		/// </summary>
		internal void IndicateDrawnBiomechImageIsNotAvailable() {
			if (drawnBiomechCheckboxHidden) {
				return;
			}

			drawnBiomechCheckboxHidden = true;
			this.addBiomechImageLabel.Visible = false;
			this.addBiomechImageCheckBox.Checked = false;
			this.addBiomechImageCheckBox.Visible = false;
			this.partialBiomechWarningLabel.Visible = false;
			this.Height -= 25;
		}

		/// <summary>
		/// Unchecks the option and shows the warning, but the user may still check it again.
		/// </summary>
		internal void IndicateDrawnBiomechImageIsPartial() {
			this.addBiomechImageCheckBox.Checked = false;
			this.partialBiomechWarningLabel.Visible = true;
		}

		/// <summary>
		/// The text is a separate label, so clicking it toggles the checkbox by hand.
		/// </summary>
		private void addBiomechImageLabel_Click(object sender, EventArgs e) {
			this.addBiomechImageCheckBox.Checked = !this.addBiomechImageCheckBox.Checked;
		}

		private void tableLayoutPanel_Layout(object sender, LayoutEventArgs e) {
			UpdateBiomechLabelWidth();
		}

		private void tableLayoutPanel_SizeChanged(object sender, EventArgs e) {
			UpdateBiomechLabelWidth();
		}

		/// <summary>
		/// Caps the label width at the middle column's width so long translated text wraps instead
		/// of widening the panel. For example, a column 150 wide minus margins 0 + 3 gives a
		/// maximum of 147. A height of 0 means no height limit. MaximumSize is assigned only when
		/// it changes, because this runs from the panel's own Layout event.
		/// </summary>
		private void UpdateBiomechLabelWidth() {
			var columnWidths = this.tableLayoutPanel.GetColumnWidths();
			if (columnWidths.Length < 2) {
				return;
			}

			int maxWidth = Math.Max(1, columnWidths[1] - addBiomechImageLabel.Margin.Horizontal);

			if (addBiomechImageLabel.MaximumSize.Width != maxWidth
				|| addBiomechImageLabel.MaximumSize.Height != 0)
			{
				addBiomechImageLabel.MaximumSize = new System.Drawing.Size(maxWidth, 0);
			}
		}
	}
}
