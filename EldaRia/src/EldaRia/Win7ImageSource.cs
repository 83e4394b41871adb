/*
 * Describes an image by file name together with either a file path or encoded bytes, and turns
 * photos into size-limited JPEG bytes. Preparation first reads the EXIF tags and orientation from
 * the original and makes a downscaled or cloned copy. It then rotates and flips that copy to match
 * the orientation and writes the other tags back onto it, before the copy is encoded as JPEG at
 * the given quality. ToPreparedJpegBytes runs this whole path for a file and reports load or
 * memory failures through an out exception with a null result.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace EldaRia
{
    public partial class ImageSource
    {
        /// <summary>
        /// A name is always required, plus either a path or a non-empty byte array; the factories
        /// pass exactly one of the two and leave the other null.
        /// </summary>
        private ImageSource(string fileName, string filePath, byte[] bytes)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("Invalid file name!");
            }

            bool hasFilePath = !String.IsNullOrEmpty(filePath);
            bool hasBytes = (bytes != null) && bytes.Any();
            if (!hasFilePath && !hasBytes)
            {
                throw new ArgumentException("No image source specified!");
            }

            FileName = fileName;
            FilePath = filePath;
            Bytes = bytes;
        }

        public static ImageSource FromFilePath(string filePath)
        {
            // Existence is checked only here; the file is not read, and Bytes stays null.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException();
            }
            return new ImageSource(Path.GetFileName(filePath), filePath, null);
        }

        public static ImageSource FromBytes(string fileName, byte[] bytes)
        {
            if ((bytes == null) || (bytes.Length == 0))
            {
                throw new ArgumentException("Empty array!");
            }
            return new ImageSource(fileName, null, bytes);
        }

        public static ImageSource ToJpegBytes(string fileName, System.Drawing.Image image, int quality)
        {
            byte[] data = GetJpegBytes(image, quality);
            return ImageSource.FromBytes(fileName, data);
        }

        public static System.Drawing.Image PrepareImage(System.Drawing.Image image, int maxSize)
        {
            // Tags and orientation are read from the input, while rotation and tagging act on the
            // copy, so the caller's image is not modified; the caller owns the returned image and
            // must dispose it.
            var tags = GetImageTags(image);
            var orientation = GetImageOrientation(image);
            var prepImg = ResizeIfRequired(image, maxSize);
            ReorientImage(prepImg, orientation);

            CopyTagsExceptOrientationTo(prepImg, tags);

            return prepImg;
        }

        public static ImageSource ToPreparedJpegBytes(string filePath, int maxSize, int quality, out Exception imageTooBigException)
        {
            // Stays null on success; on a caught failure the exception is stored here and null is
            // returned, while a missing file still throws FileNotFoundException.
            imageTooBigException = null;
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException();
            }

            string fileName = Path.GetFileName(filePath);
            System.Drawing.Image img;
            try
            {
                // Only overflow and out-of-memory errors from loading become this result; any
                // other exception propagates.
                img = System.Drawing.Image.FromFile(filePath);
            }
            catch (OverflowException ex)
            {
                imageTooBigException = ex;
                return null;
            }
            catch (OutOfMemoryException ex)
            {
                imageTooBigException = ex;
                return null;
            }

            try
            {
                // Both the loaded image and the prepared copy are disposed when the block exits;
                // the returned ImageSource holds the byte array produced from the stream, so it
                // stays usable afterwards.
                using (img)
                using (var prepImg = PrepareImage(img, maxSize))
                {
                    return ImageSource.ToJpegBytes(fileName, prepImg, quality);
                }
            }
            catch (OutOfMemoryException ex)
            {
                imageTooBigException = ex;
                return null;
            }
        }

        private static System.Drawing.Image ResizeIfRequired(System.Drawing.Image image, int maxSize)
        {
            if (image == null)
            {
                throw new ArgumentNullException("image");
            }

            // Cloning makes the result a separate image in both branches, so PrepareImage can
            // rotate and later dispose it without touching the input.
            if (!NeedsToResize(image.Size, maxSize, out Size newSize))
            {
                return (Image)image.Clone();
            }
            else
            {
                return ResizeImage(image, newSize.Width, newSize.Height);
            }
        }

        /// <summary>
        /// Scales both sides by maxSize divided by the longer side and floors them. For example,
        /// 4000×3000 with maxSize 1600 gives factor 0.4 and 1600×1200, and 1000×333 with maxSize
        /// 500 gives 500×166. An image whose longer side is already at most maxSize is left
        /// unchanged.
        /// </summary>
        private static bool NeedsToResize(Size imageSize, int maxSize, out Size newSize)
        {
            if (maxSize <= 0)
            {
                throw new ArgumentOutOfRangeException("maxSize");
            }

            int maxCurrSize = Math.Max(imageSize.Width, imageSize.Height);
            if (maxCurrSize <= maxSize)
            {
                newSize = default(Size);
                return false;
            }

            double factor = ((double)maxSize) / maxCurrSize;
            newSize = new Size(
                (int)Math.Floor(imageSize.Width * factor),
                (int)Math.Floor(imageSize.Height * factor)
                );
            return true;
        }

        private static System.Drawing.Bitmap ResizeImage(System.Drawing.Image image, int width, int height)
        {
            var destRect = new Rectangle(0, 0, width, height);
            var destImage = new Bitmap(width, height);

            // Keeps the source's DPI, so the smaller bitmap reports the same resolution.
            destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (var graphics = Graphics.FromImage(destImage))
            {
                // SourceCopy writes the source pixels over the blank bitmap without blending; the
                // quality settings select bicubic sampling.
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                using (var wrapMode = new ImageAttributes())
                {
                    // Mirroring at the edges gives the bicubic filter pixels to sample beyond the
                    // image border, which avoids a faint outline along the edges.
                    wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
                }
            }

            return destImage;
        }

        /// <summary>
        /// The encoder parameters are disposed in the finally block even when Save throws.
        /// </summary>
        private static byte[] GetJpegBytes(System.Drawing.Image image, int quality)
        {
            EncoderParameters myEncoderParameters = null;
            ImageCodecInfo myImageCodecInfo;

            try
            {
                myEncoderParameters = GetJpegEncoder(quality, out myImageCodecInfo);
                using (MemoryStream ms = new MemoryStream())
                {
                    image.Save(ms, myImageCodecInfo, myEncoderParameters);
                    ms.Flush();
                    return ms.ToArray();
                }
            }
            finally
            {
                myEncoderParameters?.Dispose();
            }
        }

        /// <summary>
        /// Quality must be 1 to 100. The JPEG codec is returned through codecInfo, and the caller
        /// owns the returned EncoderParameters and must dispose them. First throws
        /// InvalidOperationException if no JPEG codec is listed.
        /// </summary>
        internal static EncoderParameters GetJpegEncoder(int quality, out ImageCodecInfo codecInfo)
        {
            if (quality <= 0 || quality > 100)
            {
                throw new ArgumentOutOfRangeException("quality");
            }

            codecInfo = ImageCodecInfo.GetImageDecoders().First(
                codec => (codec.FormatID == ImageFormat.Jpeg.Guid)
                );

            EncoderParameters encParams = new EncoderParameters(1);
            var qualityParam = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
            encParams.Param[0] = qualityParam;

            return encParams;
        }

        // https://stackoverflow.com/questions/6222053/fix-image-orientation-on-upload-to-server
        private const int ExifOrientationID = 0x0112;

        /// <summary>
        /// Gets the image orientation.
        /// </summary>
        /// <param name="img">Image.</param>
        /// <returns>Returns appropriate RotateFlipType enum.</returns>
        private static RotateFlipType GetImageOrientation(Image img)
        {
            if (img == null)
            {
                throw new ArgumentNullException("img");
            }

            // An image without an Orientation tag needs no correction.
            if (Array.IndexOf(img.PropertyIdList, ExifOrientationID) < 0)
            {
                return RotateFlipType.RotateNoneFlipNone;
            }

            // EXIF orientation runs from 1 to 8; 1 and any value outside that range leave
            // RotateNoneFlipNone.
            int orientation = BitConverter.ToUInt16(img.GetPropertyItem(ExifOrientationID).Value, 0);
            RotateFlipType rotateFlipType = RotateFlipType.RotateNoneFlipNone;

            if (orientation == 3 || orientation == 4)
            {
                rotateFlipType = RotateFlipType.Rotate180FlipNone;
            }
            else if (orientation == 5 || orientation == 6)
            {
                rotateFlipType = RotateFlipType.Rotate90FlipNone;
            }
            else if (orientation == 7 || orientation == 8)
            {
                rotateFlipType = RotateFlipType.Rotate270FlipNone;
            }

            // Each FlipX member of RotateFlipType is the plain rotation plus 4. So OR-ing in
            // RotateNoneFlipX turns orientation 5 from Rotate90FlipNone (1) into Rotate90FlipX
            // (5), and turns orientation 2 into RotateNoneFlipX.
            if ((orientation == 2) || (orientation == 4) || (orientation == 5) || (orientation == 7))
            {
                rotateFlipType |= RotateFlipType.RotateNoneFlipX;
            }

            return rotateFlipType;
        }

        /// <summary>
        /// Reorients the image to be displayed properly.
        /// </summary>
        /// <param name="rot">RotateFlipType</param>
        private static void ReorientImage(Image img, RotateFlipType rot)
        {
            if (img == null)
            {
                throw new ArgumentNullException("img");
            }

            if (rot != RotateFlipType.RotateNoneFlipNone)
            {
                img.RotateFlip(rot);
            }
        }

        private static PropertyItem[] GetImageTags(Image image)
        {
            return image.PropertyItems;
        }

        private static void CopyTagsExceptOrientationTo(Image image, PropertyItem[] tags)
        {
            if ((tags == null) || (tags.Length == 0))
            {
                return;
            }

            foreach (var tag in tags)
            {
                // Skip Orientation.
                if (tag.Id == ExifOrientationID)
                {
                    continue;
                }
                
                // SetPropertyItem adds the tag, or replaces one with the same id, on the prepared
                // image.
                image.SetPropertyItem(tag);
            }
        }

        public string FileName { get; }
        public string FilePath { get; }
        public byte[] Bytes { get; }
    }
}
