/*
 * Checks that ExportImageForm works out the export size from the source size and its limits, and
 * that SaveAsJpegAndDispose writes a JPEG of that size. A panel is drawn into a bitmap of the
 * computed size, saved, then read back.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using Xunit;
using Zennorio.WinForms.Utils;

namespace Tests.WinFormsUtils
{
    public class ExportImageFormTests
    {
        [Fact]
        public void ExportImageFormWritesAnImageFileOfTheChosenSize()
        {
            string path = Path.Combine(Path.GetTempPath(), "export-" + Path.GetRandomFileName() + ".jpg");
            using (var chart = new Panel { BackColor = Color.SteelBlue, Size = new Size(400, 300) })
            using (var form = new ExportImageForm())
            {
                form.OriginalImageSizePx = chart.Size;
                form.IsFixedAspectRatio = true;
                form.UseCustomImageSize = true;
                form.SetCustomSizeLimits(150, 240);
                form.Show();
                // Lets the shown form handle its messages before its size is read.
                Application.DoEvents();

                var (width, height, dpi) = form.FinalImageDimensions;
                // With the aspect ratio fixed, the 400 × 300 source becomes 240 high, so 240 * 400
                // / 300 = 320 wide.
                Assert.Equal((320, 240, ExportImageForm.DefaultDPI_CustomSize), (width, height, dpi));

                var bitmap = new Bitmap(width, height);
                chart.DrawToBitmap(bitmap, new Rectangle(0, 0, width, height));
                ExportImageForm.SaveAsJpegAndDispose(ref bitmap, path, dpi);
                // The bitmap is disposed and the reference set to null.
                Assert.Null(bitmap);
            }

            using (var image = Image.FromFile(path))
            {
                // The file is read back to check both its format and its pixel size.
                Assert.Equal(ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
                Assert.Equal(new Size(320, 240), image.Size);
            }
        }
    }
}
