using System;
using System.Runtime.InteropServices;

namespace EldaRia
{
    /// <summary>
    /// The image of a dialog session (see Win7ImageSource.cs for loading, resizing and encoding).
    /// </summary>
    public partial class ImageSource
    {
        /// <summary>
        /// The picture is too large for GDI+ to load or prepare.
        /// </summary>
        public class ImageTooBigException : Exception
        {
            public ImageTooBigException(Exception innerException)
                : base("Image too big!", innerException)
            {
            }
        }

        /// <summary>
        /// Loads the file, turns it upright, shrinks its longer side to maxImageSide and encodes it
        /// as JPEG. Throws ImageTooBigException when the picture is too large.
        /// </summary>
        public static ImageSource ToPreparedJpegBytes(string filePath, int maxImageSide, int quality)
        {
            var result = ToPreparedJpegBytes(filePath, maxImageSide, quality, out Exception imageTooBigException);
            if (imageTooBigException != null)
            {
                throw new ImageTooBigException(imageTooBigException);
            }
            return result;
        }

        /// <summary>
        /// GDI+ reports a failure to encode or write an image as ExternalException ("A generic error
        /// occurred in GDI+").
        /// </summary>
        public static bool IsImageSaveException(Exception exception)
        {
            return exception is ExternalException;
        }
    }
}
