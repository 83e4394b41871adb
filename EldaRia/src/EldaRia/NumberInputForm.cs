/*
 * Builds a fixed-size modal dialog in code, fills its text box from Value when it loads, and
 * writes the parsed entry back into Value when it closes. Parsing is shared with the parameter
 * panels through TryParseNumber and TryParsePositive. These strip spaces, then try the program
 * culture before the invariant one.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Zennorio.WinForms.Utils;

namespace EldaRia
{
    /// <summary>
    /// Small modal dialog asking for one positive number. Value holds the number shown when the
    /// dialog opens and, after it closes, the number entered, or null when it was cancelled or
    /// nothing valid was entered.
    /// </summary>
    internal class NumberInputForm : Form
    {
        private readonly Label promptLabel;
        private readonly TextBox valueTextBox;
        private readonly Button okButton;
        private readonly Button cancelButton;

        public NumberInputForm()
        {
            promptLabel = new Label { AutoSize = true, Location = new Point(10, 12) };
            valueTextBox = new TextBox { Location = new Point(10, 35), Width = 200, Name = "valueTextBox" };
            // A button's DialogResult closes the modal form with that result, and OnFormClosing
            // reads it to decide whether the entry is kept.
            okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(54, 70), Name = "okButton" };
            cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(135, 70), Name = "cancelButton" };

            this.SuspendLayout();
            this.Controls.AddRange(new Control[] { promptLabel, valueTextBox, okButton, cancelButton });
            // Enter presses OK and Escape presses Cancel.
            this.AcceptButton = okButton;
            this.CancelButton = cancelButton;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(222, 105);
            this.Name = "NumberInputForm";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public string Prompt
        {
            get => promptLabel.Text;
            set => promptLabel.Text = value;
        }

        public string OkText
        {
            get => okButton.Text;
            set => okButton.Text = value;
        }

        public string CancelText
        {
            get => cancelButton.Text;
            set => cancelButton.Text = value;
        }

        public decimal? Value { get; set; }

        protected override void OnLoad(EventArgs e)
        {
            try
            {
                base.OnLoad(e);
                // A null Value shows an empty box.
                valueTextBox.Text = Value == null ? string.Empty : EN1991.NumberFormatter.Format((double)Value.Value, 2);
            }
            catch (Exception exc)
            {
                // Errors here are handed to BiomechForm.RaiseUnhandledException and do not
                // propagate out of the form's event.
                BiomechForm.RaiseUnhandledException(exc);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            try
            {
                base.OnFormClosing(e);
                // This runs on every close, so it replaces the starting number. Any result other
                // than OK gives null, and so does an entry such as "-3", "0" or "abc".
                Value = DialogResult == DialogResult.OK && TryParsePositive(valueTextBox.Text, out var value) ? (decimal?)value : null;
            }
            catch (Exception exc)
            {
                BiomechForm.RaiseUnhandledException(exc);
            }
        }

        /// <summary>
        /// Reads a number written in the program's number culture (as NumberFormatter writes it,
        /// spaces as group separators allowed) or with a decimal point; only values above zero
        /// count.
        /// </summary>
        internal static bool TryParsePositive(string text, out decimal value)
        {
            return TryParseNumber(text, out value) && value > 0;
        }

        internal static bool TryParseNumber(string text, out decimal value)
        {
            // The out value is 0 on every failing path.
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Removes normal and non-breaking spaces, so "1 234" becomes "1234". Group separators
            // must go here because NumberStyles.Float doesn't allow them.
            var compact = text.Replace(" ", string.Empty).Replace("\u00A0", string.Empty);
            // The invariant culture is tried only if the program culture rejects the text. Where
            // the program culture uses a decimal comma, "2.5" fails the first parse and then reads
            // as 2.5. NumberStyles.Float also accepts an exponent, so "1e3" gives 1000.
            var parsed = decimal.TryParse(compact, NumberStyles.Float, WinFormsUtils.NumberCulture, out value)
                         || decimal.TryParse(compact, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            return parsed;
        }
    }
}
