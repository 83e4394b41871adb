/*
 * Draws a 16×16 filled circle with a centred "?" in the system highlight colours and attaches a
 * ToolTip to itself, so resting the pointer on it shows the title and text. The constructor and
 * GetPreferredSize both fix the size at SignSize, and the background is cleared in the parent's
 * colour so that only the circle stands out.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Zennorio.Taxonomy2.WinForms
{
    /// <summary>
    /// A small "?" sign beside a property; pointing at it shows ToolTipTitle and ToolTipText.
    /// </summary>
    public class ContextHelpControl : UserControl
    {
        private static readonly Size SignSize = new Size(16, 16);
        /// <summary>
        /// AutoPopDelay 30000 keeps a tip up for as long as 30 seconds, and InitialDelay 200 shows
        /// it 200 ms after the pointer stops.
        /// </summary>
        private readonly ToolTip toolTip = new ToolTip { AutoPopDelay = 30000, InitialDelay = 200 };
        private string toolTipText;

        public ContextHelpControl()
        {
            Size = SignSize;
        }

        public string ToolTipTitle
        {
            get => toolTip.ToolTipTitle;
            // A null title is stored as an empty string.
            set => toolTip.ToolTipTitle = value ?? string.Empty;
        }

        public string ToolTipText
        {
            // The getter returns the stored field and does not ask the ToolTip.
            get => toolTipText;
            set
            {
                toolTipText = value;
                toolTip.SetToolTip(this, value);
            }
        }

        /// <summary>
        /// Layout always gets 16×16, whatever size is proposed, so auto-sizing containers do not
        /// stretch the sign.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize) => SignSize;

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Clearing in the parent's BackColor, or in SystemColors.Control when there is no
            // parent, fills the corners outside the circle.
            e.Graphics.Clear(Parent?.BackColor ?? SystemColors.Control);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The rectangle starts at (1,1) and is 13×13 (16 − 3), so the circle ends at 14 and
            // keeps a margin inside the 16×16 control.
            var circle = new Rectangle(1, 1, SignSize.Width - 3, SignSize.Height - 3);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.FillEllipse(SystemBrushes.Highlight, circle);
            TextRenderer.DrawText(e.Graphics, "?", Font, circle, SystemColors.HighlightText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        protected override void Dispose(bool disposing)
        {
            // The ToolTip is disposed only on an explicit Dispose, when disposing is true.
            if (disposing)
                toolTip.Dispose();
            base.Dispose(disposing);
        }
    }
}
