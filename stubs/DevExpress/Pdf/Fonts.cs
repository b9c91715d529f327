// Stand-in support for DevExpress.Pdf: fonts for PDFsharp and the text layout PdfGraphics draws and measures with.
// PDFsharp needs a font resolver off Windows; this one asks fontconfig (fc-match) for the system's TrueType files.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using DevExpress.Drawing;
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace DevExpress.Pdf
{
    internal static class Fonts
    {
        private static readonly object Lock = new object();
        private static XGraphics measureContext;

        static Fonts()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                GlobalFontSettings.UseWindowsFontsUnderWindows = true;
            else if (GlobalFontSettings.FontResolver == null)
                GlobalFontSettings.FontResolver = new SystemFontResolver();
        }

        internal static void Ensure() { }

        /// <summary>The font sized in world units of 1/dpi inch.</summary>
        internal static XFont Create(DXFont font, float dpi)
        {
            var style = XFontStyleEx.Regular;
            if (font.Bold) style |= XFontStyleEx.Bold;
            if (font.Italic) style |= XFontStyleEx.Italic;
            if (font.Underline) style |= XFontStyleEx.Underline;
            if (font.Strikeout) style |= XFontStyleEx.Strikeout;
            return new XFont(font.Name, font.SizeInPoints * dpi / 72.0, style, new XPdfFontOptions(PdfSharp.Pdf.PdfFontEncoding.Unicode));
        }

        internal static T Measure<T>(Func<XGraphics, T> measure)
        {
            lock (Lock)
            {
                if (measureContext == null)
                    measureContext = XGraphics.CreateMeasureContext(new XSize(10000, 10000), XGraphicsUnit.Point, XPageDirection.Downwards, new PdfSharp.Pdf.PdfDocument().RenderEvents);
                return measure(measureContext);
            }
        }

        private sealed class SystemFontResolver : IFontResolver
        {
            private readonly Dictionary<string, FontResolverInfo> resolved = new Dictionary<string, FontResolverInfo>(StringComparer.OrdinalIgnoreCase);

            public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
            {
                var key = familyName + (bold ? ":b" : "") + (italic ? ":i" : "");
                lock (resolved)
                {
                    if (!resolved.TryGetValue(key, out var info))
                        resolved[key] = info = Find(familyName, bold, italic) ?? Find("DejaVu Sans", bold, italic);
                    return info;
                }
            }

            public byte[] GetFont(string faceName) => File.ReadAllBytes(faceName);

            /// <summary>The best TrueType file fontconfig names for the face; bold or italic is simulated where the file lacks it.</summary>
            private static FontResolverInfo Find(string familyName, bool bold, bool italic)
            {
                var pattern = familyName.Replace(":", "\\:") + (bold ? ":weight=bold" : "") + (italic ? ":slant=italic" : "");
                try
                {
                    var start = new ProcessStartInfo("fc-match", "-s -f \"%{file}|%{weight}|%{slant}\\n\" \"" + pattern.Replace("\"", "") + "\"")
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true
                    };
                    using (var p = Process.Start(start))
                    {
                        string line;
                        while ((line = p.StandardOutput.ReadLine()) != null)
                        {
                            var parts = line.Split('|');
                            if (parts.Length < 3 || !parts[0].EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || !File.Exists(parts[0]))
                                continue;
                            int.TryParse(parts[1], out int weight);
                            int.TryParse(parts[2], out int slant);
                            p.StandardOutput.ReadToEnd();
                            return new FontResolverInfo(parts[0], bold && weight < 200, italic && slant == 0);
                        }
                        p.WaitForExit();
                    }
                }
                catch (Exception)
                {
                }
                foreach (var dir in new[] { "/usr/share/fonts", "/usr/local/share/fonts" })
                {
                    if (!Directory.Exists(dir))
                        continue;
                    foreach (var file in Directory.EnumerateFiles(dir, "*.ttf", SearchOption.AllDirectories))
                        if (Path.GetFileNameWithoutExtension(file).Replace("-", "").Replace(" ", "").Equals(familyName.Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
                            return new FontResolverInfo(file, bold, italic);
                }
                return null;
            }
        }
    }

    /// <summary>Line breaking shared by drawing and measuring, so both agree.</summary>
    internal static class TextLayout
    {
        internal struct Line
        {
            public string Text;
            public double Width;
            public int Characters;
        }

        internal static SizeF Measure(string text, DXFont font, SizeF area, StringFormat format, out int charactersFitted, out int linesFilled)
        {
            if (string.IsNullOrEmpty(text))
            {
                charactersFitted = 0;
                linesFilled = 0;
                return SizeF.Empty;
            }
            int chars = 0, count = 0;
            var size = Fonts.Measure(g =>
            {
                var xfont = Fonts.Create(font, PdfGraphics.MeasureDpi);
                var lines = Lines(text, xfont, area.Width <= 0 ? float.MaxValue : area.Width, area.Height <= 0 ? float.MaxValue : area.Height,
                    format, s => g.MeasureString(s, xfont).Width, out chars, out count);
                double width = 0;
                for (int i = 0; i < count; i++)
                    width = Math.Max(width, lines[i].Width);
                return new SizeF((float)width, (float)(count * xfont.GetHeight()));
            });
            charactersFitted = chars;
            linesFilled = count;
            return size;
        }

        /// <summary>
        /// Breaks the text into lines no wider than the width (at spaces, or inside a word too long for a line),
        /// unless the format says NoWrap. The lines that fit the height are counted as filled; with LineLimit
        /// only they are returned.
        /// </summary>
        internal static List<Line> Lines(string text, XFont font, double width, double height, StringFormat format,
            Func<string, double> measure, out int charactersFitted, out int linesFilled)
        {
            bool noWrap = format != null && (format.FormatFlags & StringFormatFlags.NoWrap) != 0 || width >= float.MaxValue;
            bool lineLimit = format != null && (format.FormatFlags & StringFormatFlags.LineLimit) != 0;
            var lines = new List<Line>();
            var paragraphs = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int p = 0; p < paragraphs.Length; p++)
            {
                var paragraph = paragraphs[p];
                int extra = p < paragraphs.Length - 1 ? 1 : 0;
                if (noWrap || measure(paragraph.TrimEnd()) <= width)
                {
                    lines.Add(new Line { Text = paragraph.TrimEnd(), Width = measure(paragraph.TrimEnd()), Characters = paragraph.Length + extra });
                    continue;
                }
                int start = 0;
                while (start < paragraph.Length)
                {
                    int end = start, lastFit = -1;
                    // Widen the line a word at a time while it still fits.
                    while (end < paragraph.Length)
                    {
                        int next = paragraph.IndexOf(' ', end);
                        next = next < 0 ? paragraph.Length : next + 1;
                        if (measure(paragraph.Substring(start, next - start).TrimEnd()) > width)
                            break;
                        lastFit = next;
                        end = next;
                    }
                    if (lastFit < 0)
                    {
                        // A word wider than the line is cut between characters (at least one per line).
                        lastFit = start + 1;
                        while (lastFit < paragraph.Length && paragraph[lastFit] != ' ' && measure(paragraph.Substring(start, lastFit + 1 - start)) <= width)
                            lastFit++;
                    }
                    var lineText = paragraph.Substring(start, lastFit - start);
                    int characters = lineText.Length + (lastFit >= paragraph.Length ? extra : 0);
                    lines.Add(new Line { Text = lineText.TrimEnd(), Width = measure(lineText.TrimEnd()), Characters = characters });
                    start = lastFit;
                }
            }
            double lineHeight = font.GetHeight();
            linesFilled = 0;
            charactersFitted = 0;
            foreach (var line in lines)
            {
                double top = linesFilled * lineHeight;
                bool fits = height >= float.MaxValue || (lineLimit ? top + lineHeight <= height + 0.001 : top < height || linesFilled == 0);
                if (!fits)
                    break;
                linesFilled++;
                charactersFitted += line.Characters;
            }
            if (lineLimit && linesFilled < lines.Count)
                lines.RemoveRange(linesFilled, lines.Count - linesFilled);
            return lines;
        }
    }
}
