using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace EldaRia.EN1991
{
    /// <summary>
    /// Turns the small HTML subset written by HtmlFormulaBuilder (br, b, i, u, sub, sup and
    /// font size) into RTF for a RichTextBox. Other tags are dropped, their text is kept.
    /// </summary>
    internal class RtfBuilder
    {
        private const float BaseFontSizePt = 10;
        private static readonly Regex TagRegex = new Regex(@"<(/?)(\w+)([^>]*)>", RegexOptions.Compiled);
        private static readonly Regex SizeRegex = new Regex(@"size\s*=\s*""?(\d+(?:\.\d+)?)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private readonly StringBuilder body = new StringBuilder();

        /// <summary>
        /// Multiplies every font size; 1 gives 10 pt text and font size="14" as 14 pt.
        /// </summary>
        public float FontSizeScaleFactor { get; set; } = 1;

        public RtfBuilder AppendHtml(string html)
        {
            if (string.IsNullOrEmpty(html)) return this;

            int pos = 0;
            foreach (Match tag in TagRegex.Matches(html))
            {
                AppendText(html.Substring(pos, tag.Index - pos));
                pos = tag.Index + tag.Length;

                bool isClosing = tag.Groups[1].Value == "/";
                switch (tag.Groups[2].Value.ToLowerInvariant())
                {
                    case "br": body.Append("\\line "); break;
                    case "b": body.Append(isClosing ? "\\b0 " : "\\b "); break;
                    case "i": body.Append(isClosing ? "\\i0 " : "\\i "); break;
                    case "u": body.Append(isClosing ? "\\ulnone " : "\\ul "); break;
                    case "sub": body.Append(isClosing ? "\\nosupersub " : "\\sub "); break;
                    case "sup": body.Append(isClosing ? "\\nosupersub " : "\\super "); break;
                    case "font":
                        if (isClosing)
                        {
                            body.Append('}');
                        }
                        else
                        {
                            var size = SizeRegex.Match(tag.Groups[3].Value);
                            var points = size.Success ? float.Parse(size.Groups[1].Value, CultureInfo.InvariantCulture) : BaseFontSizePt;
                            body.Append("{\\fs").Append(ToHalfPoints(points)).Append(' ');
                        }
                        break;
                }
            }
            AppendText(html.Substring(pos));
            return this;
        }

        private int ToHalfPoints(float points) => Math.Max(1, (int)Math.Round(points * FontSizeScaleFactor * 2));

        /// <summary>
        /// RTF control characters are escaped and everything outside ASCII is written as \uN
        /// (UTF-16 units, signed), with "?" for readers without Unicode.
        /// </summary>
        private void AppendText(string text)
        {
            foreach (char c in text)
            {
                if (c == '\\' || c == '{' || c == '}')
                {
                    body.Append('\\').Append(c);
                }
                else if (c == '\n')
                {
                    body.Append("\\line ");
                }
                else if (c == '\r')
                {
                }
                else if (c > 127)
                {
                    body.Append("\\u").Append((short)c).Append('?');
                }
                else
                {
                    body.Append(c);
                }
            }
        }

        public override string ToString()
        {
            return "{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0\\fswiss Arial;}}\\f0\\fs" + ToHalfPoints(BaseFontSizePt) + " " + body + "}";
        }
    }
}
