// Stand-in support for DevExpress.Pdf page rendering: draws a PDF page onto GDI+ graphics from what PdfPig
// reads of it (filled and stroked paths, images and text), so previews and printouts of embedded PDFs show
// their content. It is no full renderer: shadings, patterns, clipping and embedded glyph shapes are left out.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics.Colors;

namespace DevExpress.Pdf
{
    internal static class PageRenderer
    {
        /// <summary>Draws page pageIndex (from 0); scale is pixels per point, location the page's top left in pixels.</summary>
        internal static void Draw(byte[] pdf, int pageIndex, Graphics g, float scale, PointF location)
        {
            using (var document = UglyToad.PdfPig.PdfDocument.Open(pdf))
            {
                var page = document.GetPage(pageIndex + 1);
                var box = page.MediaBox.Bounds;
                PointF Map(double x, double y) => new PointF(location.X + (float)((x - box.Left) * scale), location.Y + (float)((box.Top - y) * scale));

                var state = g.Save();
                g.SmoothingMode = SmoothingMode.AntiAlias;
                foreach (var path in page.Paths)
                {
                    if (path.IsClipping || (!path.IsFilled && !path.IsStroked))
                        continue;
                    using (var gp = new GraphicsPath(path.FillingRule == FillingRule.NonZeroWinding ? FillMode.Winding : FillMode.Alternate))
                    {
                        foreach (var sub in path)
                        {
                            gp.StartFigure();
                            PointF current = PointF.Empty;
                            foreach (var command in sub.Commands)
                            {
                                switch (command)
                                {
                                    case PdfSubpath.Move move:
                                        current = Map(move.Location.X, move.Location.Y);
                                        break;
                                    case PdfSubpath.Line line:
                                        var to = Map(line.To.X, line.To.Y);
                                        gp.AddLine(Map(line.From.X, line.From.Y), to);
                                        current = to;
                                        break;
                                    case PdfSubpath.CubicBezierCurve curve:
                                        var end = Map(curve.EndPoint.X, curve.EndPoint.Y);
                                        gp.AddBezier(Map(curve.StartPoint.X, curve.StartPoint.Y), Map(curve.FirstControlPoint.X, curve.FirstControlPoint.Y),
                                            Map(curve.SecondControlPoint.X, curve.SecondControlPoint.Y), end);
                                        current = end;
                                        break;
                                    case PdfSubpath.Close _:
                                        gp.CloseFigure();
                                        break;
                                }
                            }
                        }
                        if (path.IsFilled)
                            using (var brush = new SolidBrush(ToColor(path.FillColor, Color.Black)))
                                g.FillPath(brush, gp);
                        if (path.IsStroked)
                            using (var pen = new Pen(ToColor(path.StrokeColor, Color.Black), Math.Max(1f, (float)path.LineWidth * scale)))
                                g.DrawPath(pen, gp);
                    }
                }

                foreach (var image in page.GetImages())
                {
                    if (!image.TryGetPng(out var png))
                        continue;
                    var b = image.Bounds;
                    using (var bitmap = Image.FromStream(new MemoryStream(png)))
                    {
                        var topLeft = Map(b.Left, b.Top);
                        g.DrawImage(bitmap, new RectangleF(topLeft.X, topLeft.Y, (float)(b.Width * scale), (float)(b.Height * scale)));
                    }
                }

                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                foreach (var letter in page.Letters)
                {
                    if (string.IsNullOrWhiteSpace(letter.Value) || letter.PointSize <= 0)
                        continue;
                    var name = letter.FontName ?? string.Empty;
                    var style = FontStyle.Regular;
                    if (name.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0) style |= FontStyle.Bold;
                    if (name.IndexOf("Italic", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Oblique", StringComparison.OrdinalIgnoreCase) >= 0) style |= FontStyle.Italic;
                    var family = name.IndexOf("Courier", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Mono", StringComparison.OrdinalIgnoreCase) >= 0 ? "Courier New"
                        : name.IndexOf("Times", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Serif", StringComparison.OrdinalIgnoreCase) >= 0 && name.IndexOf("Sans", StringComparison.OrdinalIgnoreCase) < 0 ? "Times New Roman"
                        : "Arial";
                    float size = (float)letter.PointSize * scale;
                    using (var font = new Font(family, size, style, GraphicsUnit.Pixel))
                    using (var brush = new SolidBrush(ToColor(letter.Color, Color.Black)))
                    {
                        // GDI+ places text by the top of its line; the PDF gives the baseline.
                        var baseline = Map(letter.StartBaseLine.X, letter.StartBaseLine.Y);
                        float ascent = size * font.FontFamily.GetCellAscent(style) / font.FontFamily.GetEmHeight(style);
                        g.DrawString(letter.Value, font, brush, baseline.X, baseline.Y - ascent, StringFormat.GenericTypographic);
                    }
                }
                g.Restore(state);
            }
        }

        private static Color ToColor(IColor color, Color fallback)
        {
            if (color == null)
                return fallback;
            try
            {
                var (r, g, b) = color.ToRGBValues();
                return Color.FromArgb((int)(r * 255), (int)(g * 255), (int)(b * 255));
            }
            catch (Exception)
            {
                return fallback;
            }
        }
    }
}
