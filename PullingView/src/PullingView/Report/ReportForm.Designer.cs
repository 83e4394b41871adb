using System.ComponentModel;
using System.Windows.Forms;

namespace PullingView.Report {
	partial class ReportForm {
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		void InitializeComponent() {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ReportForm));
			this.templateFilesLabel = new System.Windows.Forms.Label();
			this.templateFilesListBox = new System.Windows.Forms.ListBox();
			this.saveReportButton = new System.Windows.Forms.Button();
			this.showTemplateDirButton = new System.Windows.Forms.Button();
			this.addPlotImagesCheckBox = new System.Windows.Forms.CheckBox();
			this.addBiomechImageCheckBox = new System.Windows.Forms.CheckBox();
			this.cancelButton = new System.Windows.Forms.Button();
			this.saveCancelFlowLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
			this.addTemplateButton = new System.Windows.Forms.Button();
			this.tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
			this.partialBiomechWarningLabel = new System.Windows.Forms.Label();
			this.addBiomechImageLabel = new System.Windows.Forms.Label();
			this.saveCancelFlowLayoutPanel.SuspendLayout();
			this.tableLayoutPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// templateFilesLabel
			// 
			this.templateFilesLabel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
			this.templateFilesLabel.AutoSize = true;
			this.templateFilesLabel.Location = new System.Drawing.Point(9, 74);
			this.templateFilesLabel.Name = "templateFilesLabel";
			this.templateFilesLabel.Size = new System.Drawing.Size(75, 13);
			this.templateFilesLabel.TabIndex = 0;
			this.templateFilesLabel.Text = "Template files:";
			// 
			// templateFilesListBox
			// 
			this.templateFilesListBox.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left) 
            | AnchorStyles.Right)));
			this.templateFilesListBox.FormattingEnabled = true;
			this.templateFilesListBox.Location = new System.Drawing.Point(12, 95);
			this.templateFilesListBox.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
			this.templateFilesListBox.Name = "templateFilesListBox";
			this.templateFilesListBox.Size = new System.Drawing.Size(217, 186);
			this.templateFilesListBox.TabIndex = 4;
			this.templateFilesListBox.SelectedIndexChanged += new System.EventHandler(this.templateFilesListBox_SelectedIndexChanged);
			this.templateFilesListBox.DoubleClick += new System.EventHandler(this.templateFilesListBox_DoubleClick);
			// 
			// saveReportButton
			// 
			this.saveReportButton.Anchor = ((AnchorStyles)((AnchorStyles.Right)));
			this.saveReportButton.AutoSize = true;
			this.saveReportButton.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.saveReportButton.Location = new System.Drawing.Point(0, 0);
			this.saveReportButton.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
			this.saveReportButton.MinimumSize = new System.Drawing.Size(75, 0);
			this.saveReportButton.Name = "saveReportButton";
			this.saveReportButton.Padding = new System.Windows.Forms.Padding(10, 2, 10, 2);
			this.saveReportButton.Size = new System.Drawing.Size(75, 27);
			this.saveReportButton.TabIndex = 0;
			this.saveReportButton.Text = "Save";
			this.saveReportButton.UseVisualStyleBackColor = true;
			this.saveReportButton.Click += new System.EventHandler(this.saveReportButton_Click);
			// 
			// showTemplateDirButton
			// 
			this.showTemplateDirButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
			this.showTemplateDirButton.Image = ((System.Drawing.Image)(resources.GetObject("showTemplateDirButton.Image")));
			this.showTemplateDirButton.Location = new System.Drawing.Point(197, 58);
			this.showTemplateDirButton.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
			this.showTemplateDirButton.Name = "showTemplateDirButton";
			this.showTemplateDirButton.Size = new System.Drawing.Size(32, 32);
			this.showTemplateDirButton.TabIndex = 3;
			this.showTemplateDirButton.UseVisualStyleBackColor = true;
			this.showTemplateDirButton.Click += new System.EventHandler(this.showTemplateDirButton_Click);
			// 
			// addPlotImagesCheckBox
			// 
			this.addPlotImagesCheckBox.Anchor = ((AnchorStyles)((AnchorStyles.Left)));
			this.addPlotImagesCheckBox.AutoSize = true;
			this.addPlotImagesCheckBox.Checked = true;
			this.addPlotImagesCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
			this.tableLayoutPanel.SetColumnSpan(this.addPlotImagesCheckBox, 3);
			this.addPlotImagesCheckBox.Location = new System.Drawing.Point(13, 10);
			this.addPlotImagesCheckBox.Margin = new System.Windows.Forms.Padding(3, 0, 3, 6);
			this.addPlotImagesCheckBox.Name = "addPlotImagesCheckBox";
			this.addPlotImagesCheckBox.Size = new System.Drawing.Size(86, 17);
			this.addPlotImagesCheckBox.TabIndex = 0;
			this.addPlotImagesCheckBox.Text = "Include plots";
			this.addPlotImagesCheckBox.UseVisualStyleBackColor = true;
			// 
			// addBiomechImageCheckBox
			// 
			this.addBiomechImageCheckBox.Anchor = ((AnchorStyles)((AnchorStyles.Left)));
			this.addBiomechImageCheckBox.AutoSize = true;
			this.addBiomechImageCheckBox.Checked = true;
			this.addBiomechImageCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
			this.addBiomechImageCheckBox.Location = new System.Drawing.Point(13, 33);
			this.addBiomechImageCheckBox.Margin = new System.Windows.Forms.Padding(3, 0, 1, 0);
			this.addBiomechImageCheckBox.Name = "addBiomechImageCheckBox";
			this.addBiomechImageCheckBox.Size = new System.Drawing.Size(15, 14);
			this.addBiomechImageCheckBox.TabIndex = 1;
			this.addBiomechImageCheckBox.UseVisualStyleBackColor = true;
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((AnchorStyles)((AnchorStyles.Right)));
			this.cancelButton.AutoSize = true;
			this.cancelButton.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(81, 0);
			this.cancelButton.Margin = new System.Windows.Forms.Padding(3, 0, 0, 0);
			this.cancelButton.MinimumSize = new System.Drawing.Size(75, 0);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Padding = new System.Windows.Forms.Padding(10, 2, 10, 2);
			this.cancelButton.Size = new System.Drawing.Size(75, 27);
			this.cancelButton.TabIndex = 1;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			// 
			// saveCancelFlowLayoutPanel
			// 
			this.saveCancelFlowLayoutPanel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
			this.saveCancelFlowLayoutPanel.AutoSize = true;
			this.saveCancelFlowLayoutPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.saveCancelFlowLayoutPanel.Controls.Add(this.saveReportButton);
			this.saveCancelFlowLayoutPanel.Controls.Add(this.cancelButton);
			this.saveCancelFlowLayoutPanel.Location = new System.Drawing.Point(73, 294);
			this.saveCancelFlowLayoutPanel.Name = "saveCancelFlowLayoutPanel";
			this.saveCancelFlowLayoutPanel.Size = new System.Drawing.Size(156, 27);
			this.saveCancelFlowLayoutPanel.TabIndex = 10;
			// 
			// addTemplateButton
			// 
			this.addTemplateButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
			this.addTemplateButton.Image = ((System.Drawing.Image)(resources.GetObject("addTemplateButton.Image")));
			this.addTemplateButton.Location = new System.Drawing.Point(159, 58);
			this.addTemplateButton.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
			this.addTemplateButton.Name = "addTemplateButton";
			this.addTemplateButton.Size = new System.Drawing.Size(32, 32);
			this.addTemplateButton.TabIndex = 2;
			this.addTemplateButton.UseVisualStyleBackColor = true;
			this.addTemplateButton.Click += new System.EventHandler(this.addTemplateButton_Click);
			// 
			// tableLayoutPanel
			// 
			this.tableLayoutPanel.AutoSize = true;
			this.tableLayoutPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.tableLayoutPanel.ColumnCount = 3;
			this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tableLayoutPanel.Controls.Add(this.addPlotImagesCheckBox, 0, 0);
			this.tableLayoutPanel.Controls.Add(this.addBiomechImageCheckBox, 0, 1);
			this.tableLayoutPanel.Controls.Add(this.partialBiomechWarningLabel, 2, 1);
			this.tableLayoutPanel.Controls.Add(this.addBiomechImageLabel, 1, 1);
			this.tableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.tableLayoutPanel.Location = new System.Drawing.Point(0, 0);
			this.tableLayoutPanel.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
			this.tableLayoutPanel.Name = "tableLayoutPanel";
			this.tableLayoutPanel.Padding = new System.Windows.Forms.Padding(10, 10, 10, 0);
			this.tableLayoutPanel.RowCount = 2;
			this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel.Size = new System.Drawing.Size(241, 47);
			this.tableLayoutPanel.TabIndex = 11;
			this.tableLayoutPanel.SizeChanged += new System.EventHandler(this.tableLayoutPanel_SizeChanged);
			this.tableLayoutPanel.Layout += new System.Windows.Forms.LayoutEventHandler(this.tableLayoutPanel_Layout);
			// 
			// partialBiomechWarningLabel
			// 
			this.partialBiomechWarningLabel.Anchor = ((AnchorStyles)((AnchorStyles.Left)));
			this.partialBiomechWarningLabel.AutoSize = true;
			this.partialBiomechWarningLabel.ForeColor = System.Drawing.Color.Red;
			this.partialBiomechWarningLabel.Location = new System.Drawing.Point(196, 33);
			this.partialBiomechWarningLabel.Margin = new System.Windows.Forms.Padding(3, 0, 0, 1);
			this.partialBiomechWarningLabel.Name = "partialBiomechWarningLabel";
			this.partialBiomechWarningLabel.Size = new System.Drawing.Size(35, 13);
			this.partialBiomechWarningLabel.TabIndex = 2;
			this.partialBiomechWarningLabel.Text = "partial";
			this.partialBiomechWarningLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.partialBiomechWarningLabel.Visible = false;
			// 
			// addBiomechImageLabel
			// 
			this.addBiomechImageLabel.Anchor = ((AnchorStyles)((AnchorStyles.Left)));
			this.addBiomechImageLabel.AutoSize = true;
			this.addBiomechImageLabel.Location = new System.Drawing.Point(29, 33);
			this.addBiomechImageLabel.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
			this.addBiomechImageLabel.Name = "addBiomechImageLabel";
			this.addBiomechImageLabel.Size = new System.Drawing.Size(119, 13);
			this.addBiomechImageLabel.TabIndex = 3;
			this.addBiomechImageLabel.Text = "Include Biomech. photo";
			this.addBiomechImageLabel.Click += new System.EventHandler(this.addBiomechImageLabel_Click);
			// 
			// ReportForm
			// 
			this.AcceptButton = this.saveReportButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(241, 333);
			this.Controls.Add(this.tableLayoutPanel);
			this.Controls.Add(this.addTemplateButton);
			this.Controls.Add(this.saveCancelFlowLayoutPanel);
			this.Controls.Add(this.showTemplateDirButton);
			this.Controls.Add(this.templateFilesListBox);
			this.Controls.Add(this.templateFilesLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ReportForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "ReportForm";
			this.Activated += new System.EventHandler(this.ReportForm_Activated);
			this.Load += new System.EventHandler(this.ReportForm_Load);
			this.saveCancelFlowLayoutPanel.ResumeLayout(false);
			this.saveCancelFlowLayoutPanel.PerformLayout();
			this.tableLayoutPanel.ResumeLayout(false);
			this.tableLayoutPanel.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private System.Windows.Forms.Label templateFilesLabel;
		private ListBox templateFilesListBox;
		private System.Windows.Forms.Button saveReportButton;
		private System.Windows.Forms.Button showTemplateDirButton;
		private System.Windows.Forms.CheckBox addPlotImagesCheckBox;
		private System.Windows.Forms.CheckBox addBiomechImageCheckBox;
		private FlowLayoutPanel saveCancelFlowLayoutPanel;
		private System.Windows.Forms.Button addTemplateButton;
		private System.Windows.Forms.TableLayoutPanel tableLayoutPanel;
		private System.Windows.Forms.Label partialBiomechWarningLabel;
		private Label addBiomechImageLabel;
		private System.Windows.Forms.Button cancelButton;
	}
}
