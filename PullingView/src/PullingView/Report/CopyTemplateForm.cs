using System;
using System.Drawing;
using System.Windows.Forms;

namespace PullingView.Report {
	/// <summary>
	/// Asks which template to copy into the user's template folder and the copy's name (without
	/// extension). The form is built in code.
	/// </summary>
	internal class CopyTemplateForm : Form {
		private readonly Label sourceLabel = new Label { AutoSize = true, Location = new Point(12, 12) };
		private readonly ComboBox sourceComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(12, 30), Width = 260 };
		private readonly Label nameLabel = new Label { AutoSize = true, Location = new Point(12, 62) };
		private readonly TextBox nameTextBox = new TextBox { Location = new Point(12, 80), Width = 260 };
		private readonly Button okButton = new Button { DialogResult = DialogResult.OK, Location = new Point(116, 114), Width = 75 };
		private readonly Button cancelButton = new Button { DialogResult = DialogResult.Cancel, Location = new Point(197, 114), Width = 75 };

		public CopyTemplateForm() {
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(284, 149);
			AcceptButton = okButton;
			CancelButton = cancelButton;
			Controls.AddRange(new Control[] { sourceLabel, sourceComboBox, nameLabel, nameTextBox, okButton, cancelButton });

			Text = Translations.Get("copyTemplate_FormTitle");
			sourceLabel.Text = Translations.Get("copyTemplate_SourceLabel");
			nameLabel.Text = Translations.Get("copyTemplate_NameLabel");
			okButton.Text = "OK";
			cancelButton.Text = Translations.Get("cancelBiomechanicsMenuItem");
			nameTextBox.TextChanged += (s, e) => okButton.Enabled = NewTemplateName.Length > 0;
		}

		/// <summary>
		/// names: the templates offered as the source, selIdx: the one selected first, untitled:
		/// the name proposed for the copy.
		/// </summary>
		internal void Initialize(string[] names, int selIdx, string untitled) {
			sourceComboBox.Items.Clear();
			sourceComboBox.Items.AddRange(names);
			sourceComboBox.SelectedIndex = selIdx < names.Length ? selIdx : -1;
			nameTextBox.Text = untitled;
		}

		internal int SelectedTemplateIndex => sourceComboBox.SelectedIndex;

		internal string NewTemplateName => nameTextBox.Text.Trim();
	}
}
