using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using DevExpress.Drawing;
using DevExpress.Pdf;

namespace AlveZa
{
    /// <summary>
    /// One canvas over a GDI+ Graphics (printer, preview, bitmap) and a PdfGraphics (PDF output).
    /// Callers draw in PageUnit (mostly inches); each call goes to the surfaces that the mode
    /// names. PdfGraphics works in world units of 1/96 inch, the resolution its pages are
    /// rendered with (RenderNewPage(..., 96f, 96f)).
    /// </summary>
    internal sealed class MixedGraphics
    {
        internal enum RenderModes
        {
            Gdi,
            Pdf,
            Both
        }

        private const float PdfDpi = 96f;
        private readonly Stack<GraphicsState> gdiStates = new Stack<GraphicsState>();
        private Graphics measureGraphics;
        private GraphicsUnit pageUnit = GraphicsUnit.Display;
        private TextRenderingHint textRenderingHint;

        internal MixedGraphics(Graphics graphics, PdfGraphics pdfGraphics, RenderModes mode, bool runsOnMetaFile)
        {
            Graphics = graphics;
            PdfGraphics = pdfGraphics;
            Mode = mode;
            RunsOnMetaFile = runsOnMetaFile;
            if (graphics != null)
                pageUnit = graphics.PageUnit;
        }

        internal Graphics Graphics { get; }

        internal PdfGraphics PdfGraphics { get; }

        internal RenderModes Mode { get; }

        internal bool RunsOnMetaFile { get; }

        internal bool HasGraphics => Graphics != null || PdfGraphics != null;

        private bool ToGdi => Graphics != null && Mode != RenderModes.Pdf;

        private bool ToPdf => PdfGraphics != null && Mode != RenderModes.Gdi;

        internal float DpiX => Graphics != null ? Graphics.DpiX : PdfDpi;

        internal float DpiY => Graphics != null ? Graphics.DpiY : PdfDpi;

        internal GraphicsUnit PageUnit
        {
            get => Graphics != null ? Graphics.PageUnit : pageUnit;
            set
            {
                pageUnit = value;
                if (Graphics != null)
                    Graphics.PageUnit = value;
            }
        }

        internal TextRenderingHint TextRenderingHint
        {
            get => Graphics != null ? Graphics.TextRenderingHint : textRenderingHint;
            set
            {
                textRenderingHint = value;
                if (Graphics != null)
                    Graphics.TextRenderingHint = value;
            }
        }

        /// <summary>Inches to PDF world units.</summary>
        internal float ToPdfUnits(float inches) => inches * PdfDpi;

        /// <summary>Page units to PDF world units.</summary>
        private float Pdf(float value)
        {
            switch (pageUnit)
            {
                case GraphicsUnit.Inch: return value * PdfDpi;
                case GraphicsUnit.Point: return value * PdfDpi / 72f;
                case GraphicsUnit.Document: return value * PdfDpi / 300f;
                case GraphicsUnit.Millimeter: return value * PdfDpi / 25.4f;
                default: return value;
            }
        }

        private PointF Pdf(PointF p) => new PointF(Pdf(p.X), Pdf(p.Y));

        private RectangleF Pdf(RectangleF r) => new RectangleF(Pdf(r.X), Pdf(r.Y), Pdf(r.Width), Pdf(r.Height));

        private PointF[] Pdf(PointF[] points) => Array.ConvertAll(points, Pdf);

        private Pen Pdf(Pen pen)
        {
            var copy = (Pen)pen.Clone();
            copy.Width = Pdf(pen.Width);
            return copy;
        }

        private GraphicsPath Pdf(GraphicsPath path)
        {
            var copy = (GraphicsPath)path.Clone();
            var scale = Pdf(1f);
            using (var matrix = new Matrix(scale, 0, 0, scale, 0, 0))
                copy.Transform(matrix);
            return copy;
        }

        /// <summary>
        /// A GDI surface for measuring text when only PDF is drawn. It measures in pixels at the PDF
        /// world unit (1/96 inch), which the callers get back in the page unit: libgdiplus (Mono)
        /// measures in those pixels whatever the page unit is.
        /// </summary>
        private Graphics Measurer
        {
            get
            {
                if (Graphics != null)
                    return Graphics;
                if (measureGraphics == null)
                {
                    var bitmap = new Bitmap(1, 1);
                    bitmap.SetResolution(PdfDpi, PdfDpi);
                    measureGraphics = Graphics.FromImage(bitmap);
                }
                measureGraphics.PageUnit = GraphicsUnit.Pixel;
                measureGraphics.TextRenderingHint = textRenderingHint;
                return measureGraphics;
            }
        }

        /// <summary>Measurer's units per page unit: 1 when a GDI surface measures in its own page unit.</summary>
        private float MeasureScale => Graphics != null ? 1f : Pdf(1f);

        internal void Save()
        {
            if (Graphics != null)
                gdiStates.Push(Graphics.Save());
            if (PdfGraphics != null)
                PdfGraphics.SaveGraphicsState();
        }

        internal void Restore()
        {
            if (Graphics != null && gdiStates.Count > 0)
                Graphics.Restore(gdiStates.Pop());
            if (PdfGraphics != null)
                PdfGraphics.RestoreGraphicsState();
        }

        /// <summary>A PDF clip ends with the graphics state that Restore brings back.</summary>
        internal void ResetClip()
        {
            Graphics?.ResetClip();
        }

        internal void TranslateTransform(float dx, float dy)
        {
            Graphics?.TranslateTransform(dx, dy);
            PdfGraphics?.TranslateTransform(Pdf(dx), Pdf(dy));
        }

        /// <summary>
        /// Turns the canvas so that text drawn at the rectangle's origin comes out rotated by angle
        /// inside the rectangle (GraphicsExtension.RotateTranslate). The PDF side gets the same
        /// turn as one translation and one rotation.
        /// </summary>
        internal void RotateTranslate(RectangleF layoutRectangle, float angle, StringFormat stringFormat)
        {
            Graphics?.RotateTranslate(layoutRectangle, angle, stringFormat);
            if (PdfGraphics != null)
            {
                using (var bitmap = new Bitmap(1, 1))
                using (var scratch = Graphics.FromImage(bitmap))
                {
                    scratch.RotateTranslate(Pdf(layoutRectangle), angle, stringFormat);
                    var m = scratch.Transform.Elements;
                    PdfGraphics.TranslateTransform(m[4], m[5]);
                    PdfGraphics.RotateTransform((float)(Math.Atan2(m[1], m[0]) * 180.0 / Math.PI));
                }
            }
        }

        /// <summary>Blanks the page before a page is drawn again (a PDF page starts blank).</summary>
        internal void ClearPage()
        {
            if (ToGdi)
                Graphics.Clear(Color.White);
        }

        internal SizeF MeasureString(string text, Font font, int width, StringFormat format)
        {
            var scale = MeasureScale;
            var size = Measurer.MeasureString(text, font, (int)Math.Min(int.MaxValue, (double)width * scale), format);
            return new SizeF(size.Width / scale, size.Height / scale);
        }

        internal SizeF MeasureString(string text, DXFont font, int width, StringFormat format)
        {
            return MeasureString(text, (Font)font, width, format);
        }

        internal SizeF MeasureString(string text, Font font, SizeF layoutArea, StringFormat format, out int charactersFitted, out int linesFilled)
        {
            var scale = MeasureScale;
            var size = Measurer.MeasureString(text, font, new SizeF(layoutArea.Width * scale, layoutArea.Height * scale), format, out charactersFitted, out linesFilled);
            return new SizeF(size.Width / scale, size.Height / scale);
        }

        internal SizeF MeasureString(string text, DXFont font, SizeF layoutArea, StringFormat format, out int charactersFitted, out int linesFilled)
        {
            return MeasureString(text, (Font)font, layoutArea, format, out charactersFitted, out linesFilled);
        }

        internal void DrawString(string text, Font font, Brush brush, RectangleF layout, StringFormat format = null)
        {
            if (ToGdi)
                Graphics.DrawString(text, font, brush, layout, format ?? StringFormat.GenericDefault);
            if (ToPdf)
                PdfGraphics.DrawString(text, PdfFont(font), PdfBrush(brush), Pdf(layout), format ?? StringFormat.GenericDefault);
        }

        internal void DrawString(string text, Font font, Brush brush, PointF point, StringFormat format = null)
        {
            if (ToGdi)
                Graphics.DrawString(text, font, brush, point, format ?? StringFormat.GenericDefault);
            if (ToPdf)
                PdfGraphics.DrawString(text, PdfFont(font), PdfBrush(brush), Pdf(point), format ?? StringFormat.GenericDefault);
        }

        internal void DrawString(string text, Font font, DXSolidBrush brush, RectangleF layout, StringFormat format = null)
        {
            using (var gdiBrush = new SolidBrush(brush.Color))
                DrawString(text, font, gdiBrush, layout, format);
        }

        /// <summary>
        /// customFont: the font was loaded from a file (FontHelper.AddPrivateFont); GDI then draws
        /// it as a path, since a printer or preview may not hold the face.
        /// </summary>
        internal void DrawString(string text, DXFont font, DXSolidBrush brush, RectangleF layout, StringFormat format, bool customFont)
        {
            var gdiFont = (Font)font;
            using (var gdiBrush = new SolidBrush(brush.Color))
            {
                if (ToGdi && customFont)
                {
                    using (var path = new GraphicsPath())
                    {
                        var emSize = gdiFont.SizeInPoints / 72f * UnitsPerInch(Graphics.PageUnit, Graphics.DpiY);
                        path.AddString(text, gdiFont.FontFamily, (int)gdiFont.Style, emSize, layout, format);
                        Graphics.FillPath(gdiBrush, path);
                    }
                }
                else if (ToGdi)
                    Graphics.DrawString(text, gdiFont, gdiBrush, layout, format);
                if (ToPdf)
                    PdfGraphics.DrawString(text, font, brush, Pdf(layout), format);
            }
        }

        /// <summary>
        /// A signed field: the text is drawn where the field stands. Its name and value are kept in
        /// fieldValues, which the signature step reads.
        /// </summary>
        internal void InsertField(string text, DXFont font, Color color, RectangleF box, StringFormat format, bool wordWrap, string fieldFormat, string name, Dictionary<string, string> fieldValues)
        {
            var layoutFormat = new StringFormat(format);
            if (!wordWrap)
                layoutFormat.FormatFlags |= StringFormatFlags.NoWrap;
            if (fieldValues != null && !string.IsNullOrEmpty(name))
                fieldValues[name] = text;
            DrawString(text, font, new DXSolidBrush(color), box, layoutFormat, false);
        }

        /// <summary>The signature picture drawn in its box; the box is where the PDF is signed.</summary>
        internal void InsertSignature(Image image, RectangleF destination, RectangleF source, GraphicsUnit unit)
        {
            DrawImage(image, destination, source, unit);
        }

        internal void DrawImage(Image image, RectangleF destination)
        {
            if (ToGdi)
                Graphics.DrawImage(image, destination);
            if (ToPdf)
                PdfGraphics.DrawImage(image, Pdf(destination));
        }

        internal void DrawImage(Image image, float x, float y)
        {
            if (ToGdi)
                Graphics.DrawImage(image, x, y);
            if (ToPdf)
            {
                var width = image.Width / image.HorizontalResolution;
                var height = image.Height / image.VerticalResolution;
                PdfGraphics.DrawImage(image, new RectangleF(Pdf(x), Pdf(y), ToPdfUnits(width), ToPdfUnits(height)));
            }
        }

        /// <summary>Draws the source part of the image (in srcUnit; inches use the image's resolution).</summary>
        internal void DrawImage(Image image, RectangleF destination, RectangleF source, GraphicsUnit srcUnit)
        {
            var pixels = source;
            if (srcUnit == GraphicsUnit.Inch)
                pixels = new RectangleF(source.X * image.HorizontalResolution, source.Y * image.VerticalResolution,
                    source.Width * image.HorizontalResolution, source.Height * image.VerticalResolution);
            if (ToGdi)
                Graphics.DrawImage(image, destination, pixels, GraphicsUnit.Pixel);
            if (ToPdf)
            {
                var crop = Rectangle.Intersect(Rectangle.Round(pixels), new Rectangle(0, 0, image.Width, image.Height));
                if (crop.Width <= 0 || crop.Height <= 0)
                    return;
                if (crop.Size == image.Size)
                {
                    PdfGraphics.DrawImage(image, Pdf(destination));
                    return;
                }
                using (var part = new Bitmap(crop.Width, crop.Height))
                {
                    part.SetResolution(image.HorizontalResolution, image.VerticalResolution);
                    using (var g = Graphics.FromImage(part))
                        g.DrawImage(image, new Rectangle(0, 0, crop.Width, crop.Height), crop, GraphicsUnit.Pixel);
                    PdfGraphics.DrawImage(part, Pdf(destination));
                }
            }
        }

        internal void DrawLine(Pen pen, PointF from, PointF to)
        {
            if (ToGdi)
                Graphics.DrawLine(pen, from, to);
            if (ToPdf)
                using (var pdfPen = Pdf(pen))
                    PdfGraphics.DrawLine(pdfPen, Pdf(from), Pdf(to));
        }

        internal void DrawRectangle(Pen pen, float x, float y, float width, float height)
        {
            if (ToGdi)
                Graphics.DrawRectangle(pen, x, y, width, height);
            if (ToPdf)
                using (var pdfPen = Pdf(pen))
                    PdfGraphics.DrawRectangle(pdfPen, Pdf(new RectangleF(x, y, width, height)));
        }

        internal void FillRectangle(Brush brush, RectangleF rect)
        {
            if (ToGdi)
                Graphics.FillRectangle(brush, rect);
            if (ToPdf)
                PdfGraphics.FillRectangle(PdfBrush(brush), Pdf(rect));
        }

        internal void FillRectangle(Brush brush, float x, float y, float width, float height)
        {
            FillRectangle(brush, new RectangleF(x, y, width, height));
        }

        internal void DrawEllipse(Pen pen, RectangleF rect)
        {
            if (ToGdi)
                Graphics.DrawEllipse(pen, rect);
            if (ToPdf)
                using (var pdfPen = Pdf(pen))
                    PdfGraphics.DrawEllipse(pdfPen, Pdf(rect));
        }

        internal void FillEllipse(Brush brush, RectangleF rect)
        {
            if (ToGdi)
                Graphics.FillEllipse(brush, rect);
            if (ToPdf)
                PdfGraphics.FillEllipse(brush, Pdf(rect));
        }

        internal void DrawPolygon(Pen pen, PointF[] points)
        {
            if (ToGdi)
                Graphics.DrawPolygon(pen, points);
            if (ToPdf)
                using (var pdfPen = Pdf(pen))
                    PdfGraphics.DrawPolygon(pdfPen, Pdf(points));
        }

        internal void FillPolygon(Brush brush, PointF[] points)
        {
            if (ToGdi)
                Graphics.FillPolygon(brush, points);
            if (ToPdf)
                PdfGraphics.FillPolygon(brush, Pdf(points));
        }

        internal void DrawPath(Pen pen, GraphicsPath path)
        {
            if (ToGdi)
                Graphics.DrawPath(pen, path);
            if (ToPdf)
                using (var pdfPen = Pdf(pen))
                using (var pdfPath = Pdf(path))
                    PdfGraphics.DrawPath(pdfPen, pdfPath);
        }

        internal void FillPath(Brush brush, GraphicsPath path)
        {
            if (ToGdi)
                Graphics.FillPath(brush, path);
            if (ToPdf)
                using (var pdfPath = Pdf(path))
                    PdfGraphics.FillPath(brush, pdfPath);
        }

        /// <summary>
        /// Lets code written for a GDI+ Graphics draw a box (in inches): on the GDI surface
        /// directly, and for PDF into a bitmap of the box that is then placed on the page.
        /// </summary>
        internal void DrawWith(RectangleF box, Action<RectangleF, Graphics> draw)
        {
            if (ToGdi)
                draw(box, Graphics);
            if (!ToPdf || box.Width <= 0 || box.Height <= 0)
                return;
            const float dpi = 300f;
            using (var bitmap = new Bitmap(Math.Max(1, (int)(box.Width * dpi)), Math.Max(1, (int)(box.Height * dpi))))
            {
                bitmap.SetResolution(dpi, dpi);
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.PageUnit = GraphicsUnit.Inch;
                    draw(new RectangleF(0, 0, box.Width, box.Height), g);
                }
                var unit = pageUnit;
                pageUnit = GraphicsUnit.Inch;
                PdfGraphics.DrawImage(bitmap, Pdf(box));
                pageUnit = unit;
            }
        }

        private static DXFont PdfFont(Font font) => (DXFont)font;

        private static DXSolidBrush PdfBrush(Brush brush) => new DXSolidBrush(brush is SolidBrush solid ? solid.Color : Color.Black);

        private static float UnitsPerInch(GraphicsUnit unit, float dpi)
        {
            switch (unit)
            {
                case GraphicsUnit.Inch: return 1f;
                case GraphicsUnit.Point: return 72f;
                case GraphicsUnit.Document: return 300f;
                case GraphicsUnit.Millimeter: return 25.4f;
                case GraphicsUnit.Display: return 100f;
                default: return dpi;
            }
        }
    }
}
