using PullingCollect;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PullingView
{
    public class AboutForm : Form
    {
        private System.ComponentModel.IContainer components;
        private PictureBox logoPictureBox;
        private Label versionLabel;
        private Label copyrightLabel;

        public AboutForm()
        {
            InitializeComponent();
        }

        private void AboutForm_Load(object sender, EventArgs e)
        {
            this.Text = Translations.Get("aboutToolStripMenuItem");
            copyrightLabel.Text = string.Format(
                $"Copyright © 2009-{Math.Max(DateTime.Now.Year, 2024)}" +
                "\r\n" +
                "Zennorio Kft." +
                "\r\n" +
                "All rights reserved.");
            // A space before an opening parenthesis is removed and a line break is put in its
            // place, so "1.2 (x)" becomes "1.2\n(x)" and the suffix shows on a second line.
            string rawVersion = PullingErrorReport.GetRawVersionString().Replace(" (", "(").Replace("(", "\n(");
            versionLabel.Text = "PullingView v" + rawVersion;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AboutForm));
            logoPictureBox = new PictureBox();
            versionLabel = new Label();
            copyrightLabel = new Label();
            ((System.ComponentModel.ISupportInitialize)logoPictureBox).BeginInit();
            this.SuspendLayout();
            // 
            // logoPictureBox
            // 
            logoPictureBox.Image = (Image)resources.GetObject("logoPictureBox.Image");
            logoPictureBox.Location = new Point(12, 62);
            logoPictureBox.Name = "logoPictureBox";
            logoPictureBox.Size = new Size(125, 125);
            logoPictureBox.SizeMode = PictureBoxSizeMode.StretchImage;
            logoPictureBox.TabIndex = 0;
            logoPictureBox.TabStop = false;
            // 
            // versionLabel
            // 
            versionLabel.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
            | AnchorStyles.Right)));
            versionLabel.Font = new Font("Tahoma", 15.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
            versionLabel.Location = new Point(12, 9);
            versionLabel.Name = "versionLabel";
            versionLabel.Size = new Size(310, 50);
            versionLabel.TabIndex = 1;
            versionLabel.Text = "PullingView v1.x";
            versionLabel.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // copyrightLabel
            // 
            copyrightLabel.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
            | AnchorStyles.Right)));
            copyrightLabel.Font = new Font("Tahoma", 11.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            copyrightLabel.Location = new Point(143, 62);
            copyrightLabel.Name = "copyrightLabel";
            copyrightLabel.Size = new Size(179, 125);
            copyrightLabel.TabIndex = 2;
            copyrightLabel.Tag = "Copyright";
            copyrightLabel.Text = "label2";
            copyrightLabel.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // AboutForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.ClientSize = new Size(334, 199);
            this.Controls.Add(copyrightLabel);
            this.Controls.Add(versionLabel);
            this.Controls.Add(logoPictureBox);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "About...";
            this.Load += new EventHandler(this.AboutForm_Load);
            ((System.ComponentModel.ISupportInitialize)logoPictureBox).EndInit();
            this.ResumeLayout(false);
        }
    }
}
