using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace PullingView
{
    partial class MainForm
    {
        #region Copy to clipboard
        /// <summary>
        /// Copies the project name and the shown results (one "label, value, unit" row each,
        /// tab-separated, so they paste into a spreadsheet) to the clipboard. Hidden results are
        /// left out.
        /// </summary>
        private void copyToClipboardButton_Click(object sender, EventArgs e)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append(lbName.Text).Append('\t').Append(tbName.Text).AppendLine();

                var rows = new List<(Label label, Label value, Label unit)>
                {
                    (lbAlpha, lbAlphaValue, lbAlphaUnit),
                    (lbFmax, lbFmaxValue, lbFmaxUnit),
                    (lbMmax, lbMmaxValue, lbMmaxUnit),
                    (lbMwind, lbMwindValue, lbMwindUnit),
                    (lbSF, lbSFValue, null),
                };
                foreach (var (label, value, unit) in rows)
                {
                    if (!value.Visible)
                        continue;
                    sb.Append(label.Text).Append('\t').Append(value.Text).Append('\t').Append(unit?.Text).AppendLine();
                }

                Clipboard.SetText(sb.ToString());
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }
        #endregion

        #region Biomechanics
        /// <summary>
        /// The uniform model can be recalculated from the stored drawing, without opening the
        /// dialog, when there is a drawing whose shapes are all valid.
        /// </summary>
        private bool CanRecalculateUniformPhotoBiomech()
        {
            return lastBiomechOutput?.ImageSource != null
                && lastBiomechOutput.AreAllShapesValid();
        }
        #endregion
    }
}
