using System;
using System.Windows.Forms;

namespace Zennorio.WinForms.Utils
{
    public partial class ExportImageForm
    {
        /// <summary>
        /// The form sizes itself (AutoSize), never below MinimumSize. Mono's WinForms leaves MinimumSize
        /// out when it sizes the form to its contents, which shrank the dialog to its title bar.
        /// </summary>
        protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
        {
            base.SetBoundsCore(x, y, Math.Max(width, this.MinimumSize.Width), Math.Max(height, this.MinimumSize.Height), specified);
        }

        /// <summary>
        /// True when the chosen size can be exported: the original size always; a custom size only while
        /// width, height and DPI each hold a valid number (one in range, see ZennorioNumericUpDown).
        /// </summary>
        private bool HasValidState
            => !this.UseCustomImageSize
               || (this.widthNumericUpDown.CurrentSnapshot.ValidNumber.HasValue
                   && this.heightNumericUpDown.CurrentSnapshot.ValidNumber.HasValue
                   && this.dpiNumericUpDown.CurrentSnapshot.ValidNumber.HasValue);
    }
}
