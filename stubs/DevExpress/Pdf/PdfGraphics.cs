// Stand-in for DevExpress.Pdf.PdfGraphics: a canvas whose drawing calls are recorded and then played onto
// a PDFsharp XGraphics when the processor renders a new page or adds them to an existing page.
// World units are 1/dpi inch, where the dpi is the one given when the graphics are put on a page.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using DevExpress.Drawing;
using PdfSharp.Drawing;

namespace DevExpress.Pdf
{
    public class PdfGraphics : IDisposable
    {
        /// <summary>Measuring is done at this many world units per inch, the dpi pages are rendered at by default.</summary>
        internal const float MeasureDpi = 96f;

        private readonly List<Action<Canvas>> operations = new List<Action<Canvas>>();

        internal PdfGraphics() { Fonts.Ensure(); }

        internal sealed class Canvas
        {
            public XGraphics G;
            public PdfPage Page;
            public float DpiX, DpiY;
            public Stack<XGraphicsState> States = new Stack<XGraphicsState>();
        }

        // ---- state -------------------------------------------------------------------------------------

        public void SaveGraphicsState() => operations.Add(c => c.States.Push(c.G.Save()));

        public void RestoreGraphicsState() => operations.Add(c => { if (c.States.Count > 0) c.G.Restore(c.States.Pop()); });

        public void TranslateTransform(float dx, float dy) => operations.Add(c => c.G.TranslateTransform(dx, dy));

        public void RotateTransform(float degree) => operations.Add(c => c.G.RotateTransform(degree));

        public void ScaleTransform(float sx, float sy) => operations.Add(c => c.G.ScaleTransform(sx, sy));

        public void IntersectClip(RectangleF rect) => operations.Add(c => c.G.IntersectClip(ToX(rect)));

        // ---- shapes ------------------------------------------------------------------------------------

        public void DrawLine(Pen pen, PointF p1, PointF p2) => DrawLine(pen, p1.X, p1.Y, p2.X, p2.Y);

        public void DrawLine(Pen pen, float x1, float y1, float x2, float y2)
        {
            var xpen = ToX(pen);
            operations.Add(c => c.G.DrawLine(xpen, x1, y1, x2, y2));
        }

        public void DrawLines(Pen pen, PointF[] points)
        {
            var xpen = ToX(pen);
            var xpoints = ToX(points);
            operations.Add(c => c.G.DrawLines(xpen, xpoints));
        }

        public void DrawRectangle(Pen pen, RectangleF rect)
        {
            var xpen = ToX(pen);
            operations.Add(c => c.G.DrawRectangle(xpen, ToX(rect)));
        }

        public void FillRectangle(Brush brush, RectangleF rect) => FillRectangle(ToX(brush), rect);

        public void FillRectangle(DXBrush brush, RectangleF rect) => FillRectangle(ToX(brush), rect);

        private void FillRectangle(XBrush brush, RectangleF rect) => operations.Add(c => c.G.DrawRectangle(brush, ToX(rect)));

        public void DrawEllipse(Pen pen, RectangleF rect)
        {
            var xpen = ToX(pen);
            operations.Add(c => c.G.DrawEllipse(xpen, ToX(rect)));
        }

        public void FillEllipse(Brush brush, RectangleF rect)
        {
            var xbrush = ToX(brush);
            operations.Add(c => c.G.DrawEllipse(xbrush, ToX(rect)));
        }

        public void DrawPolygon(Pen pen, PointF[] points)
        {
            var xpen = ToX(pen);
            var xpoints = ToX(points);
            operations.Add(c => c.G.DrawPolygon(xpen, xpoints));
        }

        public void FillPolygon(Brush brush, PointF[] points)
        {
            var xbrush = ToX(brush);
            var xpoints = ToX(points);
            operations.Add(c => c.G.DrawPolygon(xbrush, xpoints, XFillMode.Alternate));
        }

        public void DrawPath(Pen pen, GraphicsPath path)
        {
            var xpen = ToX(pen);
            var xpath = ToX(path);
            operations.Add(c => c.G.DrawPath(xpen, xpath));
        }

        public void FillPath(Brush brush, GraphicsPath path)
        {
            var xbrush = ToX(brush);
            var xpath = ToX(path);
            operations.Add(c => c.G.DrawPath(xbrush, xpath));
        }

        // ---- images ------------------------------------------------------------------------------------

        public void DrawImage(Image image, PointF location)
        {
            // Natural size: the image's own resolution turned into world units when drawn.
            float w = image.Width / Math.Max(1f, image.HorizontalResolution), h = image.Height / Math.Max(1f, image.VerticalResolution);
            var bytes = ToPng(image);
            operations.Add(c => DrawPng(c, bytes, new RectangleF(location.X, location.Y, w * c.DpiX, h * c.DpiY)));
        }

        public void DrawImage(Image image, RectangleF destination)
        {
            var bytes = ToPng(image);
            operations.Add(c => DrawPng(c, bytes, destination));
        }

        public void DrawImage(Image image, RectangleF destination, RectangleF source, GraphicsUnit unit)
        {
            using (var part = new Bitmap(Math.Max(1, (int)Math.Round(ToPixels(source.Width, unit, image.HorizontalResolution))),
                       Math.Max(1, (int)Math.Round(ToPixels(source.Height, unit, image.VerticalResolution)))))
            {
                using (var g = Graphics.FromImage(part))
                {
                    g.DrawImage(image, new RectangleF(0, 0, part.Width, part.Height),
                        new RectangleF(ToPixels(source.X, unit, image.HorizontalResolution), ToPixels(source.Y, unit, image.VerticalResolution), part.Width, part.Height),
                        GraphicsUnit.Pixel);
                }
                DrawImage(part, destination);
            }
        }

        public void DrawImage(byte[] data, RectangleF destination)
        {
            using (var image = Image.FromStream(new MemoryStream(data)))
                DrawImage(image, destination);
        }

        private static void DrawPng(Canvas c, byte[] png, RectangleF rect)
        {
            using (var ximage = XImage.FromStream(new MemoryStream(png)))
                c.G.DrawImage(ximage, ToX(rect));
        }

        // ---- text --------------------------------------------------------------------------------------

        public void DrawString(string text, Font font, Brush brush, float x, float y) => DrawString(text, (DXFont)font, ToX(brush), new PointF(x, y), null);

        public void DrawString(string text, Font font, Brush brush, PointF location) => DrawString(text, (DXFont)font, ToX(brush), location, null);

        public void DrawString(string text, Font font, Brush brush, PointF location, StringFormat format) => DrawString(text, (DXFont)font, ToX(brush), location, format);

        public void DrawString(string text, Font font, Brush brush, RectangleF layout) => DrawString(text, (DXFont)font, ToX(brush), layout, null);

        public void DrawString(string text, Font font, Brush brush, RectangleF layout, StringFormat format) => DrawString(text, (DXFont)font, ToX(brush), layout, format);

        public void DrawString(string text, DXFont font, DXBrush brush, PointF location) => DrawString(text, font, ToX(brush), location, null);

        public void DrawString(string text, DXFont font, DXBrush brush, PointF location, StringFormat format) => DrawString(text, font, ToX(brush), location, format);

        public void DrawString(string text, DXFont font, DXBrush brush, RectangleF layout) => DrawString(text, font, ToX(brush), layout, null);

        public void DrawString(string text, DXFont font, DXBrush brush, RectangleF layout, StringFormat format) => DrawString(text, font, ToX(brush), layout, format);

        private void DrawString(string text, DXFont font, XBrush brush, PointF location, StringFormat format)
        {
            if (string.IsNullOrEmpty(text))
                return;
            var sf = format == null ? null : (StringFormat)format.Clone();
            operations.Add(c =>
            {
                var xfont = Fonts.Create(font, c.DpiY);
                var lines = TextLayout.Lines(text, xfont, float.MaxValue, float.MaxValue, sf, s => c.G.MeasureString(s, xfont).Width, out _, out _);
                double lineHeight = xfont.GetHeight();
                double y = location.Y;
                if (sf != null && sf.LineAlignment != StringAlignment.Near)
                    y -= lines.Count * lineHeight * (sf.LineAlignment == StringAlignment.Center ? 0.5 : 1.0);
                foreach (var line in lines)
                {
                    double x = location.X;
                    if (sf != null && sf.Alignment != StringAlignment.Near)
                        x -= line.Width * (sf.Alignment == StringAlignment.Center ? 0.5 : 1.0);
                    c.G.DrawString(line.Text, xfont, brush, x, y, XStringFormats.TopLeft);
                    y += lineHeight;
                }
            });
        }

        /// <summary>Draws the text wrapped into the rectangle, aligned by the format and clipped to the rectangle.</summary>
        private void DrawString(string text, DXFont font, XBrush brush, RectangleF layout, StringFormat format)
        {
            if (string.IsNullOrEmpty(text))
                return;
            var sf = format == null ? null : (StringFormat)format.Clone();
            operations.Add(c =>
            {
                var xfont = Fonts.Create(font, c.DpiY);
                float width = layout.Width <= 0 ? float.MaxValue : layout.Width;
                float height = layout.Height <= 0 ? float.MaxValue : layout.Height;
                var lines = TextLayout.Lines(text, xfont, width, height, sf, s => c.G.MeasureString(s, xfont).Width, out _, out _);
                double lineHeight = xfont.GetHeight();
                double total = lines.Count * lineHeight;
                double y = layout.Y;
                if (sf != null && height != float.MaxValue)
                {
                    if (sf.LineAlignment == StringAlignment.Center) y += (height - total) / 2;
                    else if (sf.LineAlignment == StringAlignment.Far) y += height - total;
                }
                var state = c.G.Save();
                if (sf == null || (sf.FormatFlags & StringFormatFlags.NoClip) == 0)
                {
                    if (layout.Width > 0 && layout.Height > 0)
                        c.G.IntersectClip(ToX(layout));
                }
                foreach (var line in lines)
                {
                    double x = layout.X;
                    if (sf != null && width != float.MaxValue)
                    {
                        if (sf.Alignment == StringAlignment.Center) x += (width - line.Width) / 2;
                        else if (sf.Alignment == StringAlignment.Far) x += width - line.Width;
                    }
                    c.G.DrawString(line.Text, xfont, brush, x, y, XStringFormats.TopLeft);
                    y += lineHeight;
                }
                c.G.Restore(state);
            });
        }

        public SizeF MeasureString(string text, Font font) => MeasureString(text, (DXFont)font, new SizeF(float.MaxValue, float.MaxValue), null, out _, out _);

        public SizeF MeasureString(string text, DXFont font) => MeasureString(text, font, new SizeF(float.MaxValue, float.MaxValue), null, out _, out _);

        public SizeF MeasureString(string text, Font font, float width, StringFormat format) => MeasureString(text, (DXFont)font, new SizeF(width, float.MaxValue), format, out _, out _);

        public SizeF MeasureString(string text, DXFont font, float width, StringFormat format) => MeasureString(text, font, new SizeF(width, float.MaxValue), format, out _, out _);

        public SizeF MeasureString(string text, DXFont font, SizeF layoutArea, StringFormat format) => MeasureString(text, font, layoutArea, format, out _, out _);

        /// <summary>Lays the text out as DrawString would, in world units at 96 per inch.</summary>
        public SizeF MeasureString(string text, DXFont font, SizeF layoutArea, StringFormat format, out int charactersFitted, out int linesFilled)
        {
            return TextLayout.Measure(text, font, layoutArea, format, out charactersFitted, out linesFilled);
        }

        public SizeF MeasureString(string text, Font font, SizeF layoutArea, StringFormat format, out int charactersFitted, out int linesFilled)
            => MeasureString(text, (DXFont)font, layoutArea, format, out charactersFitted, out linesFilled);

        // ---- pages and links ---------------------------------------------------------------------------

        /// <summary>Draws another document's page at its natural size with its top left corner at the world origin.</summary>
        public void DrawPageContent(PdfPage page)
        {
            var document = page.Document;
            int index = page.Index;
            operations.Add(c =>
            {
                var form = document.Form();
                form.PageNumber = index + 1;
                var box = document.Pages[index].BleedBox;
                c.G.DrawImage(form, 0, 0, box.Width / 72.0 * c.DpiX, box.Height / 72.0 * c.DpiY);
            });
        }

        /// <summary>Makes the rectangle (in world units) a link to the address.</summary>
        public void AddLinkToUri(RectangleF rect, Uri uri)
        {
            operations.Add(c =>
            {
                var m = c.G.Transform;
                var p1 = m.Transform(new XPoint(rect.Left, rect.Top));
                var p2 = m.Transform(new XPoint(rect.Right, rect.Bottom));
                var media = c.Page.Native.MediaBox;
                double x1 = media.X1 + Math.Min(p1.X, p2.X), x2 = media.X1 + Math.Max(p1.X, p2.X);
                double y1 = media.Y2 - Math.Max(p1.Y, p2.Y), y2 = media.Y2 - Math.Min(p1.Y, p2.Y);
                c.Page.Native.AddWebLink(new PdfSharp.Pdf.PdfRectangle(new XPoint(x1, y1), new XPoint(x2, y2)), uri.OriginalString);
            });
        }

        /// <summary>Draws what was recorded on top of an existing page.</summary>
        public void AddToPageForeground(PdfPage page, float dpiX, float dpiY) => Render(page, dpiX, dpiY);

        public void AddToPageForeground(PdfPage page) => Render(page, 96f, 96f);

        internal void Render(PdfPage page, float dpiX, float dpiY)
        {
            using (var g = XGraphics.FromPdfPage(page.Native, XGraphicsPdfPageOptions.Append))
            {
                g.ScaleTransform(72.0 / dpiX, 72.0 / dpiY);
                var canvas = new Canvas { G = g, Page = page, DpiX = dpiX, DpiY = dpiY };
                foreach (var op in operations)
                    op(canvas);
                while (canvas.States.Count > 0)
                    g.Restore(canvas.States.Pop());
            }
            page.Document.Touch();
        }

        public void Dispose() { }

        // ---- conversions -------------------------------------------------------------------------------

        internal static XRect ToX(RectangleF r) => new XRect(r.X, r.Y, r.Width, r.Height);

        private static XPoint[] ToX(PointF[] points)
        {
            var result = new XPoint[points.Length];
            for (int i = 0; i < points.Length; i++)
                result[i] = new XPoint(points[i].X, points[i].Y);
            return result;
        }

        private static XColor ToX(Color color) => XColor.FromArgb(color.A, color.R, color.G, color.B);

        private static XPen ToX(Pen pen)
        {
            var xpen = new XPen(ToX(pen.Color), pen.Width);
            switch (pen.DashStyle)
            {
                case DashStyle.Dash: xpen.DashStyle = XDashStyle.Dash; break;
                case DashStyle.Dot: xpen.DashStyle = XDashStyle.Dot; break;
                case DashStyle.DashDot: xpen.DashStyle = XDashStyle.DashDot; break;
                case DashStyle.DashDotDot: xpen.DashStyle = XDashStyle.DashDotDot; break;
            }
            return xpen;
        }

        internal static XBrush ToX(Brush brush)
        {
            switch (brush)
            {
                case SolidBrush solid: return new XSolidBrush(ToX(solid.Color));
                case HatchBrush hatch: return new XSolidBrush(ToX(hatch.ForegroundColor));
                case LinearGradientBrush gradient: return new XSolidBrush(ToX(gradient.LinearColors[0]));
                default: return XBrushes.Black;
            }
        }

        internal static XBrush ToX(DXBrush brush) => brush is DXSolidBrush solid ? new XSolidBrush(ToX(solid.Color)) : XBrushes.Black;

        private static XGraphicsPath ToX(GraphicsPath path)
        {
            var result = new XGraphicsPath { FillMode = path.FillMode == FillMode.Winding ? XFillMode.Winding : XFillMode.Alternate };
            using (var flat = (GraphicsPath)path.Clone())
            {
                flat.Flatten();
                var points = flat.PathPoints;
                var types = flat.PathTypes;
                var figure = new List<XPoint>();
                for (int i = 0; i < points.Length; i++)
                {
                    if ((types[i] & 0x07) == 0 && figure.Count > 0)
                    {
                        result.AddLines(figure.ToArray());
                        result.StartFigure();
                        figure.Clear();
                    }
                    figure.Add(new XPoint(points[i].X, points[i].Y));
                    if ((types[i] & 0x80) != 0)
                    {
                        result.AddLines(figure.ToArray());
                        result.CloseFigure();
                        figure.Clear();
                    }
                }
                if (figure.Count > 1)
                    result.AddLines(figure.ToArray());
            }
            return result;
        }

        private static byte[] ToPng(Image image)
        {
            var ms = new MemoryStream();
            if (image is Metafile)
            {
                using (var bitmap = new Bitmap(image))
                    bitmap.Save(ms, ImageFormat.Png);
            }
            else
                image.Save(ms, ImageFormat.Png);
            return ms.ToArray();
        }

        private static float ToPixels(float value, GraphicsUnit unit, float dpi)
        {
            switch (unit)
            {
                case GraphicsUnit.Inch: return value * dpi;
                case GraphicsUnit.Point: return value * dpi / 72f;
                case GraphicsUnit.Millimeter: return value * dpi / 25.4f;
                case GraphicsUnit.Document: return value * dpi / 300f;
                default: return value;
            }
        }
    }
}
