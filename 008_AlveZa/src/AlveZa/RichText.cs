using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using DevExpress.Pdf;

namespace AlveZa
{
    /// <summary>
    /// Text of a field may be rich: RTF ("{\rtf...") or HTML ("&lt;html..." or "&lt;!DOCTYPE html").
    /// Rich text carries mail-merge fields between delimiters («Field» in HTML, \'abField\'bb in RTF).
    /// </summary>
    internal static class RichText
    {
        internal enum TextType
        {
            Text,
            Html,
            Rtf
        }

        /// <summary>Rich text is returned without the white space in front of its header.</summary>
        internal static TextType GetTextType(ref string text)
        {
            if (string.IsNullOrEmpty(text))
                return TextType.Text;
            var trimmed = text.TrimStart();
            if (trimmed.StartsWith(@"{\rtf", StringComparison.Ordinal))
            {
                text = trimmed;
                return TextType.Rtf;
            }
            if (trimmed.StartsWith("<html", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase))
            {
                text = trimmed;
                return TextType.Html;
            }
            return TextType.Text;
        }

        internal static void GetMailMergeDelimiters(TextType textType, out string startDelimiter, out string endDelimiter)
        {
            if (textType == TextType.Rtf)
            {
                startDelimiter = @"\'ab";
                endDelimiter = @"\'bb";
            }
            else
            {
                startDelimiter = "\u00ab";
                endDelimiter = "\u00bb";
            }
        }

        /// <summary>The words of rich text with its paragraph breaks, without markup.</summary>
        internal static string ToPlainText(string text, TextType textType)
        {
            switch (textType)
            {
                case TextType.Html:
                    var html = Regex.Replace(text, @"<(head|style|script)[^>]*>.*?</\1>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    html = Regex.Replace(html, @"<br\s*/?>|</p>|</div>|</li>|</tr>|</h[1-6]>", "\n", RegexOptions.IgnoreCase);
                    html = Regex.Replace(html, "<[^>]*>", string.Empty);
                    return System.Net.WebUtility.HtmlDecode(html).Trim();
                case TextType.Rtf:
                    return RtfToPlainText(text);
                default:
                    return text;
            }
        }

        private static string RtfToPlainText(string rtf)
        {
            var result = new StringBuilder();
            var skipDepth = -1;
            var depth = 0;
            for (var i = 0; i < rtf.Length; i++)
            {
                var c = rtf[i];
                if (c == '{')
                {
                    depth++;
                    // Destinations such as {\*\...}, font and colour tables hold no text.
                    if (skipDepth < 0 && Regex.IsMatch(rtf.Substring(i + 1, Math.Min(12, rtf.Length - i - 1)), @"^\\(\*|fonttbl|colortbl|stylesheet|info|pict)"))
                        skipDepth = depth;
                }
                else if (c == '}')
                {
                    if (depth == skipDepth)
                        skipDepth = -1;
                    depth--;
                }
                else if (c == '\\')
                {
                    var match = Regex.Match(rtf.Substring(i), @"^\\('([0-9a-fA-F]{2})|u(-?\d+)\??|([a-zA-Z]+)(-?\d+)? ?|.)");
                    i += match.Length - 1;
                    if (skipDepth >= 0)
                        continue;
                    if (match.Groups[2].Success)
                        result.Append(Encoding.GetEncoding(1252).GetString(new[] { Convert.ToByte(match.Groups[2].Value, 16) }));
                    else if (match.Groups[3].Success)
                        result.Append((char)(short)int.Parse(match.Groups[3].Value));
                    else if (match.Groups[4].Success)
                    {
                        var word = match.Groups[4].Value;
                        if (word == "par" || word == "line")
                            result.Append('\n');
                        else if (word == "tab")
                            result.Append('\t');
                    }
                    else if (match.Length > 1 && "\\{}".IndexOf(match.Value[1]) >= 0)
                        result.Append(match.Value[1]);
                }
                else if (skipDepth < 0 && c != '\r' && c != '\n')
                    result.Append(c);
            }
            return result.ToString().Trim();
        }
    }
}

namespace AlveZa.Controls
{
    /// <summary>
    /// Lays out rich text (RichText.TextType Html or Rtf) in a field's box with the report's default
    /// font. The text is set as plain paragraphs; markup beyond paragraph breaks is not kept.
    /// </summary>
    internal static class RichTextControl
    {
        internal static SizeF RealSize(bool useDevExpress, MixedGraphics graphics, string text, RichText.TextType textType, SizeF available, Font defaultFont, FontHelper fonts)
        {
            return graphics.MeasureString(RichText.ToPlainText(text, textType), defaultFont, available, StringFormat.GenericDefault, out _, out _);
        }

        internal static void DrawText(MixedGraphics graphics, string text, RichText.TextType textType, RectangleF box, bool wordWrap, Font defaultFont, FontHelper fonts)
        {
            var format = new StringFormat(StringFormat.GenericDefault);
            if (!wordWrap)
                format.FormatFlags |= StringFormatFlags.NoWrap;
            graphics.DrawString(RichText.ToPlainText(text, textType), defaultFont, Brushes.Black, box, format);
        }

        /// <summary>One PDF page of the box's size (inches) holding the text; empty text gives no bytes.</summary>
        internal static byte[] PdfFromText(string text, RichText.TextType textType, float width, float height, Font defaultFont, FontHelper fonts, string client)
        {
            var plain = RichText.ToPlainText(text, textType);
            if (plain.Length == 0 || width <= 0 || height <= 0)
                return new byte[0];
            using (var stream = new MemoryStream())
            {
                using (var processor = new PdfDocumentProcessor())
                {
                    processor.CreateEmptyDocument(stream);
                    using (var pdfGraphics = processor.CreateGraphics())
                    {
                        var graphics = new MixedGraphics(null, pdfGraphics, MixedGraphics.RenderModes.Pdf, false);
                        graphics.PageUnit = GraphicsUnit.Inch;
                        DrawText(graphics, text, textType, new RectangleF(0, 0, width, height), true, defaultFont, fonts);
                        processor.RenderNewPage(new PdfRectangle(0, 0, width * 72, height * 72), pdfGraphics, 96f, 96f);
                    }
                    processor.CloseDocument();
                }
                return stream.ToArray();
            }
        }
    }
}
