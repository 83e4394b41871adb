using System;
using System.Drawing;

namespace EldaRia
{
    /// <summary>
    /// Draws short labels on the picture: dark text on a light, half-transparent box so that it
    /// stays readable on any photo.
    /// </summary>
    internal class StringRenderer
    {
        private static readonly Brush BackgroundBrush = new SolidBrush(Color.FromArgb(191, Color.White));

        internal StringRenderer(int baseFontSizePx)
        {
            BaseFontSizePx = baseFontSizePx;
            FontSizePx = baseFontSizePx;
        }

        internal int BaseFontSizePx { get; }

        /// <summary>
        /// The size used by DrawText; set by DrawnShape.SetupTextRendering for the current zoom.
        /// </summary>
        internal float FontSizePx { get; set; }

        /// <summary>
        /// With alignTopLeft the text box starts at position, otherwise it is centred on it.
        /// Returns the box in the same (client) coordinates.
        /// </summary>
        internal void DrawText(Graphics g, string text, bool alignTopLeft, PointF position, out RectangleF bounds)
        {
            if (g == null) throw new ArgumentNullException(nameof(g));

            using (var font = new Font(FontFamily.GenericSansSerif, Math.Max(FontSizePx, 1), FontStyle.Bold, GraphicsUnit.Pixel))
            {
                var size = g.MeasureString(text ?? string.Empty, font);
                var padding = font.Size * 0.2f;
                var topLeft = alignTopLeft ? position : new PointF(position.X - size.Width / 2, position.Y - size.Height / 2);

                bounds = new RectangleF(topLeft.X - padding, topLeft.Y - padding, size.Width + 2 * padding, size.Height + 2 * padding);
                g.FillRectangle(BackgroundBrush, bounds);
                g.DrawString(text ?? string.Empty, font, Brushes.Black, topLeft);
            }
        }
    }
}
