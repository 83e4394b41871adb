// Stand-in for the DocxTemplater.Images library (images in DocxTemplater templates), which no
// registry here serves. {{path:img}} puts the image bytes (PNG, JPEG, GIF or BMP) of the value
// into word/media and shows it inline, at 96 dpi, scaled down to at most 16 cm wide.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using static DocxTemplater.DocxTemplate;
using static DocxTemplater.DocxTemplate.Output;

namespace DocxTemplater.Images
{
    public class ImageFormatter : IFormatter
    {
        private const long EmuPerPixel = 9525;          // 914400 EMU per inch / 96 dpi
        private const long MaxWidthEmu = 16 * 360000;   // 16 cm

        public string Name => "img";

        public bool CanHandle(object value) => value is byte[] bytes && bytes.Length > 0;

        public IEnumerable<XElement> Format(FormatterContext context, object value)
        {
            var data = (byte[])value;
            var (extension, width, height) = ReadImageHeader(data);
            long cx = width * EmuPerPixel, cy = height * EmuPerPixel;
            if (cx > MaxWidthEmu)
            {
                cy = cy * MaxWidthEmu / cx;
                cx = MaxWidthEmu;
            }
            var relationshipId = context.AddImagePart(data, extension);
            var id = context.NextDrawingId();
            var name = "Picture " + id;

            yield return new XElement(W + "r",
                context.RunProperties == null ? null : new XElement(context.RunProperties),
                new XElement(W + "drawing",
                    new XElement(WP + "inline",
                        new XAttribute("distT", 0), new XAttribute("distB", 0), new XAttribute("distL", 0), new XAttribute("distR", 0),
                        new XElement(WP + "extent", new XAttribute("cx", cx), new XAttribute("cy", cy)),
                        new XElement(WP + "docPr", new XAttribute("id", id), new XAttribute("name", name)),
                        new XElement(A + "graphic",
                            new XElement(A + "graphicData", new XAttribute("uri", PIC.NamespaceName),
                                new XElement(PIC + "pic",
                                    new XElement(PIC + "nvPicPr",
                                        new XElement(PIC + "cNvPr", new XAttribute("id", id), new XAttribute("name", name)),
                                        new XElement(PIC + "cNvPicPr")),
                                    new XElement(PIC + "blipFill",
                                        new XElement(A + "blip", new XAttribute(R + "embed", relationshipId)),
                                        new XElement(A + "stretch", new XElement(A + "fillRect"))),
                                    new XElement(PIC + "spPr",
                                        new XElement(A + "xfrm",
                                            new XElement(A + "off", new XAttribute("x", 0), new XAttribute("y", 0)),
                                            new XElement(A + "ext", new XAttribute("cx", cx), new XAttribute("cy", cy))),
                                        new XElement(A + "prstGeom", new XAttribute("prst", "rect"), new XElement(A + "avLst")))))))));
        }

        /// <summary>The file type and pixel size from the image's header.</summary>
        private static (string extension, long width, long height) ReadImageHeader(byte[] d)
        {
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
                return ("png", BigEndian(d, 16, 4), BigEndian(d, 20, 4));
            if (d.Length >= 10 && d[0] == 'G' && d[1] == 'I' && d[2] == 'F')
                return ("gif", d[6] | d[7] << 8, d[8] | d[9] << 8);
            if (d.Length >= 26 && d[0] == 'B' && d[1] == 'M')
                return ("bmp", BitConverter.ToInt32(d, 18), Math.Abs(BitConverter.ToInt32(d, 22)));
            if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                // The frame header (SOF0-SOF15, except DHT, JPG and DAC) holds the size.
                for (int i = 2; i + 9 < d.Length;)
                {
                    if (d[i] != 0xFF) { i++; continue; }
                    int marker = d[i + 1];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                        return ("jpeg", BigEndian(d, i + 7, 2), BigEndian(d, i + 5, 2));
                    if (marker == 0xD8 || marker == 0x01 || marker >= 0xD0 && marker <= 0xD7)
                        i += 2;
                    else
                        i += 2 + (int)BigEndian(d, i + 2, 2);
                }
            }
            throw new FormatException("Unknown image format; PNG, JPEG, GIF or BMP expected.");
        }

        private static long BigEndian(byte[] d, int offset, int count)
        {
            long value = 0;
            for (int i = 0; i < count; i++)
                value = value << 8 | d[offset + i];
            return value;
        }
    }
}
