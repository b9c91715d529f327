/*
 * Draws PDF pages and bitmaps into report boxes through MixedGraphics. For a PDF target the page
 * content is drawn as vectors, and for other targets it is rasterized to a bitmap first.
 * RenderContent turns its input into either a loaded PDF page or an image and works out the box
 * rectangle in inches. It then picks a layout mode from lookup strings and hands off to RenderPage
 * or DrawImage. When a render context is present, drawing goes to an offscreen bitmap that is
 * written out as base64 PNG. RenderSections applies a copy-number filter first, NavKeyAccessor
 * reads key field numbers through reflection, and two classes at the end hold report state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Text;
using DevExpress.Drawing;
using DevExpress.Drawing.Extensions;
using DevExpress.Pdf;
using DevExpress.Pdf.Drawing;
using AlveZa.PdfUaTagging;
using Microsoft.Dynamics.Nav.Runtime;

namespace AlveZa
{
    public partial class Report
    {
        internal sealed partial class FieldMap
        {
            /// <summary>
            /// Draws page pageIndex of the loaded document into destination (inches), showing the
            /// source region (inches, default the whole page). The PDF page object is changed in
            /// place (rotation, scaling, offset), so a caller that draws the same page twice needs
            /// a fresh document state. A zero-sized destination means the page is drawn at its
            /// natural size.
            /// </summary>
            internal static void RenderPage(AlveZaPrinterSettings settings, PdfDocumentState pdfDocumentState, int pageIndex,
                MixedGraphics mixedGraphics, RectangleF destination, RectangleF? sourceArea, bool rotateContent, byte[] bytesStream)
            {
                // Paired with the Restore at the end, so PageUnit, clip and transform changes made
                // here do not leak to the caller.
                mixedGraphics.Save();

                // The flatten filter delegate is created once and kept in a static field.
                // ShouldFlatten returns true, so every annotation is merged into the page content
                // before drawing.
                pdfDocumentState.DocumentFacade.FlattenAnnotations(AnnotationFilterHolder.AnnotationFilter ??
                    (AnnotationFilterHolder.AnnotationFilter = AnnotationFilterHolder.Instance.ShouldFlatten));

                var page = pdfDocumentState.Document.Pages[pageIndex];
                if (rotateContent)
                {
                    // The original rotation is stored in settings before it is cleared. After
                    // this, IsRotated sees 0 and the page is treated as upright.
                    settings.PageRotation = page.Rotate;
                    page.Rotate = 0;
                }

                // A 90 or 270 rotation swaps the visible sides. For example, a 612 x 792 point
                // bleed box rotated 90 gives pageWidth 792 and pageHeight 612.
                var isRotated = IsRotated(page);
                var pageWidth = (float)(isRotated ? page.BleedBox.Height : page.BleedBox.Width);
                var pageHeight = (float)(isRotated ? page.BleedBox.Width : page.BleedBox.Height);

                if (rotateContent)
                {
                    // Converts points to hundredths of an inch: 792 / 72 * 100 = 1100.
                    settings.PageSizeOverride = new SizeF(pageWidth / 72f * 100f, pageHeight / 72f * 100f);
                }

                // Both sides zero asks for natural size in inches; 612 points becomes 8.5 inches.
                if (destination.Width == 0f && destination.Height == 0f)
                {
                    destination.Width = pageWidth / 72f;
                    destination.Height = pageHeight / 72f;
                }

                var source = sourceArea.HasValue
                    ? sourceArea.Value
                    : new RectangleF(0f, 0f, pageWidth / 72f, pageHeight / 72f);

                // The caller's unit is kept so it can be put back before images are drawn in
                // inches and again at the end.
                var pageUnit = mixedGraphics.PageUnit;
                mixedGraphics.PageUnit = GraphicsUnit.Pixel;

                // With an inch page unit the transform offsets are in inches. Multiplying by DPI
                // turns them into pixels for the Pixel unit set above, for example 0.5 inch at 96
                // DPI becomes 48 pixels. Any scale or rotation in the old transform is dropped and
                // only the translation survives.
                if (pageUnit == GraphicsUnit.Inch && mixedGraphics.Graphics != null)
                {
                    var offsetX = mixedGraphics.Graphics.Transform.OffsetX * mixedGraphics.DpiX;
                    var offsetY = mixedGraphics.Graphics.Transform.OffsetY * mixedGraphics.DpiY;
                    mixedGraphics.Graphics.ResetTransform();
                    mixedGraphics.Graphics.TranslateTransform(offsetX, offsetY);
                }

                // Equal destination and source sizes give 1 on both axes, which selects the direct
                // rotated path below.
                var scaleX = destination.Width / source.Width;
                var scaleY = destination.Height / source.Height;

                if (mixedGraphics.Mode == MixedGraphics.RenderModes.Pdf)
                {
                    mixedGraphics.Save();
                    mixedGraphics.PageUnit = GraphicsUnit.Inch;

                    // A rotated page at unscaled size is drawn by clipping to the destination and
                    // moving to its corner. The canvas is then rotated, with a pre-translation so
                    // the turned content lands back inside the box.
                    if (isRotated && scaleX == 1f && scaleY == 1f)
                    {
                        var pdfWidth = mixedGraphics.ToPdfUnits((float)(page.BleedBox.Width / 72.0));
                        var pdfHeight = mixedGraphics.ToPdfUnits((float)(page.BleedBox.Height / 72.0));
                        var pdfX = mixedGraphics.ToPdfUnits(destination.X);
                        var pdfY = mixedGraphics.ToPdfUnits(destination.Y);
                        mixedGraphics.PdfGraphics.IntersectClip(new RectangleF(pdfX, pdfY,
                            mixedGraphics.ToPdfUnits(destination.Width), mixedGraphics.ToPdfUnits(destination.Height)));
                        mixedGraphics.PdfGraphics.TranslateTransform(pdfX, pdfY);
                        // Rotation values other than the listed ones add no extra transform.
                        switch (page.Rotate)
                        {
                            case 90:
                                // After a 90 degree turn the content would extend to negative X,
                                // so it is shifted right by the page height first.
                                mixedGraphics.PdfGraphics.TranslateTransform(pdfHeight, 0f);
                                mixedGraphics.PdfGraphics.RotateTransform(90f);
                                break;
                            case 180:
                                mixedGraphics.PdfGraphics.TranslateTransform(pdfWidth, pdfHeight);
                                mixedGraphics.PdfGraphics.RotateTransform(180f);
                                break;
                            case 270:
                                mixedGraphics.PdfGraphics.TranslateTransform(0f, pdfWidth);
                                mixedGraphics.PdfGraphics.RotateTransform(270f);
                                break;
                        }

                        mixedGraphics.PdfGraphics.DrawPageContent(page);
                    }
                    else
                    {
                        if (isRotated)
                        {
                            // Ratio of the long side to the short side, for example 792 / 612 ≈
                            // 1.294. It compensates for the size change caused by rotating the
                            // content into an upright box.
                            var ratio = Math.Max(page.BleedBox.Width, page.BleedBox.Height) /
                                        Math.Min(page.BleedBox.Width, page.BleedBox.Height);
                            scaleX *= (float)ratio;
                            scaleY *= (float)ratio;
                            // The content is moved so its centre is at the origin, rotated back by
                            // the page rotation, and moved out again using the swapped half-sides.
                            // It is then resized to an upright box anchored bottom-left. All of
                            // this changes the page itself.
                            page.OffsetContent(-page.BleedBox.Width / 2.0, -page.BleedBox.Height / 2.0);
                            page.RotateContent(0.0, 0.0, -page.Rotate);
                            page.OffsetContent(page.BleedBox.Height / 2.0, page.BleedBox.Width / 2.0);
                            page.Resize(new PdfRectangle(0.0, 0.0, pageWidth, pageHeight),
                                PdfContentHorizontalAlignment.Left, PdfContentVerticalAlignment.Bottom);
                        }

                        // The scale is applied to the page content rather than the graphics, so
                        // the clip and translation below stay in unscaled PDF units.
                        page.ScaleContent(scaleX, scaleY);
                        mixedGraphics.PdfGraphics.IntersectClip(new RectangleF(
                            mixedGraphics.ToPdfUnits(destination.X), mixedGraphics.ToPdfUnits(destination.Y),
                            mixedGraphics.ToPdfUnits(destination.Width), mixedGraphics.ToPdfUnits(destination.Height)));
                        // The vertical translation turns PDF's bottom-up origin into the top-down
                        // destination. With an 11 inch page, destination Y 1, height 11 and source
                        // Y 0, it is 1 + 0 - 11 + 11 = 1.
                        var translateX = mixedGraphics.ToPdfUnits(destination.X - source.X);
                        var translateY =
                            mixedGraphics.ToPdfUnits(destination.Y + source.Y - (float)page.BleedBox.Height / 72f +
                                                     destination.Height);
                        mixedGraphics.PdfGraphics.TranslateTransform(translateX, translateY);
                        mixedGraphics.PdfGraphics.DrawPageContent(page);
                    }

                    // The clip and inner transform are dropped before links are added, so link
                    // regions are placed in untransformed page space.
                    mixedGraphics.ResetClip();
                    mixedGraphics.Restore();

                    if (page.Annotations != null)
                    {
                        foreach (var annotation in page.Annotations)
                        {
                            if (annotation is PdfLinkAnnotation pdfLinkAnnotation)
                            {
                                if (pdfLinkAnnotation.Action is PdfUriAction pdfUriAction)
                                {
                                    var uri = pdfUriAction.Uri;
                                    // Empty URIs and strings that Uri cannot parse are skipped, so
                                    // no link is added for them.
                                    if (!string.IsNullOrEmpty(uri) && Uri.TryCreate(uri, UriKind.RelativeOrAbsolute, out var result))
                                    {
                                        // Link rectangles are converted from points to 96 DPI
                                        // units and offset by the destination corner. For example,
                                        // Rect.Left 72 with destination.Left 1 gives 96 + 96 =
                                        // 192. The top edge is measured down from the scaled
                                        // bleed-box height.
                                        var region = new RectangleF(
                                            (float)(pdfLinkAnnotation.Rect.Left / 72.0 * 96.0 +
                                                    destination.Left * 96f),
                                            (float)((page.BleedBox.Height * scaleY - pdfLinkAnnotation.Rect.Top) /
                                                72.0 *
                                                96.0 + destination.Top * 96f),
                                            (float)(pdfLinkAnnotation.Rect.Width / 72.0 * 96.0),
                                            (float)(pdfLinkAnnotation.Rect.Height / 72.0 * 96.0));

                                        mixedGraphics.PdfGraphics.AddLinkToUri(region, result);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Rasterizing uses 250 DPI for one PrintTo value and the graphics' horizontal
                    // DPI otherwise.
                    var dpiCount = settings.PrintTo == StringLookup.Get(1335174830) ? 250 : (int)mixedGraphics.DpiX;
                    // When raw bytes are present, the document is reloaded into its own processor
                    // and rasterized there. CreateDXBitmap takes 1-based page numbers, hence
                    // pageIndex + 1.
                    if (bytesStream != null)
                    {
                        var pdfViewerCommandInterpreterParameters = PdfPageRenderingParameters.CreateWithResolution(dpiCount);
                        using (var pdfDocumentProcessor = new PdfDocumentProcessor())
                        {
                            using (var memoryStreamDoc = new MemoryStream(bytesStream))
                            {
                                pdfDocumentProcessor.LoadDocument(memoryStreamDoc);
                                using var image = pdfDocumentProcessor.CreateDXBitmap(pageIndex + 1, pdfViewerCommandInterpreterParameters).ConvertToGdiPlusImage();

                                // The caller's unit is put back because the destination and the
                                // DrawImage unit are in inches.
                                mixedGraphics.PageUnit = pageUnit;

                                var rectangleF = new RectangleF(0f, 0f, destination.Width, destination.Height);
                                mixedGraphics.DrawImage(image, destination, rectangleF, GraphicsUnit.Inch);
                            }
                        }
                    }
                    else
                    {
                        // The bitmap size is the destination size in inches times DPI, for example
                        // 8.5 x 11 inches at 250 DPI gives 2125 x 2750 pixels.
                        using var pdfBox = new Bitmap((int)(destination.Width * dpiCount),
                            (int)(destination.Height * dpiCount));
                        pdfBox.SetResolution(dpiCount, dpiCount);

                        using (var graphics = System.Drawing.Graphics.FromImage(pdfBox))
                        {
                            // Page content is in points, so scaleX picks up DPI / 72 (about 3.47
                            // at 250 DPI). Only scaleX is passed to the interpreter as the drawing
                            // scale.
                            scaleX *= graphics.DpiX / 72f;
                            var pointF = new PointF(0f, 0f);
                            using (var pdfViewerCommandInterpreter = new PdfViewerCommandInterpreter(
                                new PdfGDIRenderingContext(100 * 1024 * 1024), page, 0,
                                graphics, scaleX, pointF, false, null))
                            {
                                pdfViewerCommandInterpreter.DrawContent();
                            }
                        }

                        mixedGraphics.PageUnit = pageUnit;
                        var realLocation2 = new RectangleF(0f, 0f, destination.Width, destination.Height);
                        mixedGraphics.DrawImage(pdfBox, destination, realLocation2, GraphicsUnit.Inch);
                    }
                }

                // Final cleanup for every branch; matches the Save at the top.
                mixedGraphics.PageUnit = pageUnit;
                mixedGraphics.ResetClip();
                mixedGraphics.Restore();
            }

            /// <summary>
            /// Counts pages by parsing the whole byte array as a PDF.
            /// </summary>
            internal static int GetPageCount(byte[] stream)
            {
                using var memoryStream = new MemoryStream(stream);
                return ReadPdf(memoryStream).Pages.Count;
            }

            /// <summary>
            /// Creates an empty bitmap the size of the first page at the graphics' DPI, for example
            /// 612 points at 96 DPI gives 816 pixels. portraitImage swaps width and height. Only
            /// the size and resolution matter, because they set imageWidth and imageHeight in
            /// RenderContent.
            /// </summary>
            private Bitmap CreateBitmap(PdfDocumentState pdfDocumentState, MixedGraphics mixedGraphics, bool portraitImage)
            {
                var page = pdfDocumentState.Document.Pages[0];
                var width = (int)(page.BleedBox.Width / 72.0 * mixedGraphics.DpiX);
                var height = (int)(page.BleedBox.Height / 72.0 * mixedGraphics.DpiY);
                var bitmap = portraitImage
                    ? new Bitmap(height, width)
                    : new Bitmap(width, height);
                bitmap.SetResolution(mixedGraphics.DpiX, mixedGraphics.DpiY);
                return bitmap;
            }

            /// <summary>
            /// True for rotations that swap page sides, such as 90, 270 and -90; false for 0 and
            /// 180.
            /// </summary>
            private static bool IsRotated(PdfPage page)
            {
                return page.Rotate % 180 != 0;
            }

            /// <summary>
            /// Draws this field's image or PDF page inside its box at yOffset. The layout mode
            /// comes from ControlType, or from a default lookup value when DisplayMode does not
            /// match or the field is locked. Border drawing and an optional accessibility tag
            /// follow. With a render context, the result becomes a base64 PNG text item instead of
            /// being drawn on the caller's graphics.
            /// </summary>
            public void RenderContent(AlveZaPrinterSettings settings, double yOffset, Image InputImage, byte[] bytesStream,
                MixedGraphics mixedGraphics, float maxHeight)
            {
                if (!IsVisible)
                    return;
                var text = (DisplayMode == StringLookup.Get(1335180660) || DisplayMode == StringLookup.Get(1335180552)) && !IsLocked
                    ? ControlType
                    : StringLookup.Get(1335180466);

                bool blockRedirect;
                float imageWidth;
                float imageHeight;
                PdfDocumentState pdfDocumentState;
                var hasRenderContext = settings.RenderContext != null;
                RectangleF rectF;
                int index2;
                int index3;
                PdfPage firstPage = null;
                PdfPage inputPage = null;
                Bitmap bitmapImg = null;

                // PDF input is rasterized to a plain image right away when there is a render
                // context or a GDI graphics target. Clearing bytesStream then routes the rest of
                // the method down the bitmap path.
                if (bytesStream != null || Utils.TryGetPdf(InputImage, out bytesStream))
                {
                    var inputPDFProcessor = new PdfDocumentProcessor();
                    using (var pdfStream = new MemoryStream(bytesStream))
                    {
                        inputPDFProcessor.LoadDocument(pdfStream);
                        if (inputPDFProcessor.Document.Pages.Count > 0)
                            firstPage = inputPDFProcessor.Document.Pages[0];
                        if ((hasRenderContext || mixedGraphics.Graphics != null) && firstPage != null)
                        {
                            var renderingParameters = PdfPageRenderingParameters.CreateWithResolution(
                                hasRenderContext ? settings.GetResolution() : mixedGraphics.Graphics.DpiX);
                            InputImage = inputPDFProcessor.CreateDXBitmap(1, renderingParameters).ConvertToGdiPlusImage();
                            bytesStream = null;
                        }
                    }
                }

                // Nothing to draw: the input was neither a readable PDF page nor an image.
                if (firstPage == null && InputImage == null)
                    return;

                if (bytesStream != null || InputImage.Width != 0 && InputImage.Height != 0)
                {
                    var offset = Convert.ToSingle(yOffset);
                    // The box is converted from layout units to inches by BoxF, with padding taken
                    // off each side.
                    rectF = settings.BoxF(Left + LeftPadding, Top + offset + PaddingTop, BoxWidth - LeftPadding - PaddingLeft,
                        BoxHeight - PaddingTop - BottomPadding);
                    // With a render context, drawing goes to an offscreen bitmap sized to the box
                    // at the settings' resolution, for example 2 inches at 300 DPI gives 600
                    // pixels. The translation puts the box's top-left corner at the bitmap origin.
                    if (hasRenderContext)
                    {
                        var resolution = settings.GetResolution();
                        if (resolution > 0f)
                        {
                            bitmapImg = new Bitmap((int)(rectF.Width * resolution),
                                (int)(rectF.Height * resolution));
                            bitmapImg.SetResolution(resolution, resolution);
                            var graphics = System.Drawing.Graphics.FromImage(bitmapImg);
                            mixedGraphics = new MixedGraphics(graphics, null, MixedGraphics.RenderModes.Gdi, false);
                            mixedGraphics.PageUnit = GraphicsUnit.Inch;
                            mixedGraphics.TranslateTransform(-rectF.X, -rectF.Y);
                        }
                    }

                    if (mixedGraphics.HasGraphics)
                    {
                        pdfDocumentState = null;
                        // blockRedirect marks that the input is still a PDF, so it is drawn as
                        // vector content through RenderPage. InputImage is swapped for an empty
                        // bitmap of the page's size so the inch arithmetic below has sizes to work
                        // with.
                        if (bytesStream != null || Utils.TryGetPdf(InputImage, out bytesStream))
                        {
                            blockRedirect = true;
                            pdfDocumentState = LoadDocumentState(bytesStream);
                            inputPage = pdfDocumentState.Document.Pages[0];
                            // AutoRotate clears the stored rotation and turns portrait pages
                            // (narrower than tall) by 90 so they are laid out landscape.
                            if (AutoRotate)
                            {
                                inputPage.Rotate = 0;
                                if (inputPage.BleedBox.Width < inputPage.BleedBox.Height)
                                {
                                    inputPage.Rotate += 90;
                                    InputImage = CreateBitmap(pdfDocumentState, mixedGraphics, true);
                                }
                                else
                                {
                                    InputImage = CreateBitmap(pdfDocumentState, mixedGraphics, false);
                                }
                            }
                            else
                            {
                                InputImage = CreateBitmap(pdfDocumentState, mixedGraphics, IsRotated(inputPage));
                            }
                        }
                        else
                        {
                            blockRedirect = false;
                        }

                        // Image size in inches is pixels divided by resolution, for example 816 /
                        // 96 = 8.5.
                        imageWidth = InputImage.Width / InputImage.HorizontalResolution;
                        imageHeight = InputImage.Height / InputImage.VerticalResolution;
                        // rectangleF keeps a separate rectangle for the border call in the
                        // natural-size mode below.
                        var rectangleF = rectF;
                        var text2 = text;
                        // In this mode the box takes the image's own size in inches. The border
                        // rectangle is built in hundredths of an inch plus padding, for example
                        // 192 pixels at 96 DPI gives 200.
                        if (text2 == StringLookup.Get(1335174837))
                        {
                            rectF.Width = InputImage.Width / mixedGraphics.DpiX;
                            rectF.Height = InputImage.Height / mixedGraphics.DpiY;
                            rectangleF = settings.BoxF(Left, Top + offset,
                                InputImage.Width / mixedGraphics.DpiY * 100f + PaddingLeft + LeftPadding,
                                InputImage.Height / mixedGraphics.DpiY * 100f + PaddingTop + BottomPadding);
                        }
                        else if (text2 == StringLookup.Get(1335174705))
                        {
                            // This mode is resolved to one of two others, depending on whether the
                            // image overflows the box on either axis.
                            if (rectF.Width < imageWidth || rectF.Height < imageHeight)
                                text2 = StringLookup.Get(1335174691);
                            else
                                text2 = StringLookup.Get(1335180583);
                        }

                        // The background is filled before the image so the image draws over it.
                        if (BackColor2 != Color.Transparent)
                            mixedGraphics.FillRectangle(new SolidBrush(BackColor2), rectF);

                        // In these modes the image is stretched to fill the whole box.
                        if (text2 == StringLookup.Get(1335174696) || text2 == StringLookup.Get(1335174682))
                        {
                            if (blockRedirect)
                                RenderPage(settings, pdfDocumentState, 0, mixedGraphics, rectF, null, false, bytesStream);
                            else
                                mixedGraphics.DrawImage(InputImage, rectF);
                            if (!hasRenderContext)
                                Draw(settings, offset, mixedGraphics);
                        }
                        else if (text2 == StringLookup.Get(1335174837))
                        {
                            // In natural-size mode only the box's top-left position is used for a
                            // bitmap; its size comes from the image.
                            if (blockRedirect)
                                RenderPage(settings, pdfDocumentState, 0, mixedGraphics, rectF, null, false,
                                    bytesStream);
                            else
                                mixedGraphics.DrawImage(InputImage, rectF.X, rectF.Y);
                            if (!hasRenderContext)
                                DrawBorderSides(settings, offset, mixedGraphics, rectangleF);
                        }
                        else if (text2 == StringLookup.Get(1335180466) || text2 == StringLookup.Get(1335174691))
                        {
                            // Proportional fit: a 4 x 2 inch box and an 8 x 2 inch image give
                            // scale min(0.5, 1) = 0.5, so the image is drawn 4 x 1. Centered, its
                            // Y moves down by (2 - 1) / 2 = 0.5.
                            var scale = Math.Min(rectF.Width / imageWidth, rectF.Height / imageHeight);
                            var fitWidth = imageWidth * scale;
                            var fitHeight = imageHeight * scale;
                            float x;
                            switch (HorizontalAlign)
                            {
                                case StringAlignment.Near:
                                    x = rectF.X;
                                    break;
                                case StringAlignment.Far:
                                    x = rectF.X + rectF.Width - fitWidth;
                                    break;
                                default:
                                    x = rectF.X + (rectF.Width - fitWidth) / 2f;
                                    break;
                            }

                            switch (VerticalAlign)
                            {
                                case StringAlignment.Near:
                                    rectF.Y = rectF.Y;
                                    break;
                                case StringAlignment.Far:
                                    rectF.Y = rectF.Y + rectF.Height - fitHeight;
                                    break;
                                default:
                                    rectF.Y = rectF.Y + (rectF.Height - fitHeight) / 2f;
                                    break;
                            }

                            rectF = new RectangleF(x, rectF.Y, fitWidth, fitHeight);
                            if (blockRedirect)
                                RenderPage(settings, pdfDocumentState, 0, mixedGraphics, rectF, null, false,
                                    bytesStream);
                            else
                                mixedGraphics.DrawImage(InputImage, rectF);
                            if (!hasRenderContext)
                                Draw(settings, offset, mixedGraphics);
                        }
                        else if (text2 == StringLookup.Get(1335180289))
                        {
                            // Tiles repeat across and down the box, with the count rounded up. The
                            // last tile on each axis is cut to what remains. For a 5 inch box and
                            // 2 inch tiles, indices 0 to 2 run, and tile 2 is 5 - 4 = 1 inch wide.
                            for (index2 = 0; index2 < rectF.Width / imageWidth; index2++)
                            {
                                for (index3 = 0; index3 < rectF.Height / imageHeight; index3++)
                                {
                                    var rectangle4 = new RectangleF(rectF.X + index2 * imageWidth, rectF.Y + index3 * imageHeight,
                                        index2 == (int)(rectF.Width / imageWidth) ? rectF.Width - imageWidth * index2 : imageWidth,
                                        index3 == (int)(rectF.Height / imageHeight) ? rectF.Height - imageHeight * index3 : imageHeight);
                                    var rectangle = new RectangleF(0f, 0f, rectangle4.Width, rectangle4.Height);
                                    if (blockRedirect)
                                    {
                                        // Each tile is drawn from a fresh copy of the page, because RenderPage changes the page it draws.
                                        var tileState = LoadDocumentState(bytesStream);
                                        // The reloaded copy takes on the rotation that AutoRotate
                                        // may have set on the original page.
                                        tileState.Document.Pages[0].Rotate = inputPage.Rotate;
                                        RenderPage(settings, tileState, 0, mixedGraphics, rectangle4, null,
                                            false, bytesStream);
                                    }
                                    else
                                        mixedGraphics.DrawImage(InputImage, rectangle4, rectangle,
                                            mixedGraphics.PageUnit);
                                }
                            }

                            if (!hasRenderContext)
                                Draw(settings, offset, mixedGraphics);
                        }
                        else if (text2 == StringLookup.Get(1335174772) || text2 == StringLookup.Get(1335180583) ||
                                 text2 == StringLookup.Get(1335174671))
                        {
                            RectangleF rectangle5;
                            RectangleF rect;
                            // The first of these modes forces centering on both axes; the others
                            // use the field's own alignment.
                            var stringAlignment = text2 == StringLookup.Get(1335174772) ? StringAlignment.Center : HorizontalAlign;
                            var verticalAlignment = text2 == StringLookup.Get(1335174772) ? StringAlignment.Center : VerticalAlign;

                            // An image that overflows in this mode is drawn whole, scaled into the
                            // box.
                            if (text2 == StringLookup.Get(1335174705) &&
                                (rectF.Width < imageWidth || rectF.Height < imageHeight))
                            {
                                if (blockRedirect)
                                    RenderPage(settings, pdfDocumentState, 0, mixedGraphics, rectF,
                                        new RectangleF(0f, 0f, imageWidth, imageHeight), false, bytesStream);
                                else
                                    mixedGraphics.DrawImage(InputImage, rectF);
                            }
                            else
                            {
                                rectangle5 = new RectangleF(rectF.X, rectF.Y, rectF.Width, rectF.Height);
                                rect = new RectangleF(0f, 0f, imageWidth, imageHeight);
                                // If the box is wider than the image, the box shrinks to the image
                                // width and moves by the alignment. Otherwise the source is cut to
                                // the box width and moves within the image. For example, a 3 inch
                                // box with a 2 inch image, centered, gives X += 0.5 and width 2.
                                if (rectangle5.Width > rect.Width)
                                {
                                    switch (stringAlignment)
                                    {
                                        case StringAlignment.Center:
                                            rectangle5.X += (rectangle5.Width - rect.Width) / 2f;
                                            break;
                                        case StringAlignment.Far:
                                            rectangle5.X += rectangle5.Width - rect.Width;
                                            break;
                                    }

                                    rectangle5.Width = rect.Width;
                                }
                                else
                                {
                                    switch (stringAlignment)
                                    {
                                        case StringAlignment.Center:
                                            rect.X += (rect.Width - rectangle5.Width) / 2f;
                                            break;
                                        case StringAlignment.Far:
                                            rect.X += rect.Width - rectangle5.Width;
                                            break;
                                    }

                                    rect.Width = rectangle5.Width;
                                }

                                if (rectangle5.Height > rect.Height)
                                {
                                    switch (verticalAlignment)
                                    {
                                        case StringAlignment.Center:
                                            rectangle5.Y += (rectangle5.Height - rect.Height) / 2f;
                                            break;
                                        case StringAlignment.Far:
                                            // For PDF pages the vertical shift is applied for Near
                                            // and skipped for Far, the reverse of the bitmap path.
                                            // This matches how RenderPage combines source.Y with
                                            // the page height when translating.
                                            if (!blockRedirect)
                                                rectangle5.Y += rectangle5.Height - rect.Height;
                                            break;
                                        case StringAlignment.Near:
                                            if (blockRedirect)
                                                rectangle5.Y += rectangle5.Height - rect.Height;
                                            break;
                                    }

                                    rectangle5.Height = rect.Height;
                                }
                                else
                                {
                                    switch (verticalAlignment)
                                    {
                                        case StringAlignment.Center:
                                            rect.Y += (rect.Height - rectangle5.Height) / 2f;
                                            break;
                                        case StringAlignment.Far:
                                            if (!blockRedirect)
                                                rect.Y += rect.Height - rectangle5.Height;
                                            break;
                                        case StringAlignment.Near:
                                            if (blockRedirect)
                                                rect.Y += rect.Height - rectangle5.Height;
                                            break;
                                    }

                                    rect.Height = rectangle5.Height;
                                }

                                if (blockRedirect)
                                    RenderPage(settings, pdfDocumentState, 0, mixedGraphics, rectangle5, rect, false,
                                        bytesStream);
                                else
                                    mixedGraphics.DrawImage(InputImage, rectangle5, rect, GraphicsUnit.Inch);
                            }

                            if (!hasRenderContext)
                                Draw(settings, offset, mixedGraphics);
                        }

                        // The signature is given the box and the full image extent in inches.
                        if (HasSignature)
                            mixedGraphics.InsertSignature(InputImage, rectF, new RectangleF(0f, 0f, imageWidth, imageHeight),
                                GraphicsUnit.Inch);

                        // A figure tag region is recorded only for PDF output through the default
                        // printer, bitmap input, and a non-empty description.
                        if (settings.HasDefaultPrinter() && settings.OutputType == OutputFormat.PDF && !blockRedirect &&
                            !string.IsNullOrEmpty(TagDescription) && mixedGraphics.Graphics != null)
                        {
                            // Inches become points, and Y is flipped to PDF's bottom-left origin.
                            // With an 11 inch visible height the page is 792 points, and a box at
                            // Y 1 with height 2 gets bottom 792 - 216 = 576.
                            var pageHeight = mixedGraphics.Graphics.VisibleClipBounds.Height * 72f;
                            var tagRegion = new RectangleF(rectF.X * 72f, pageHeight - (rectF.Y + rectF.Height) * 72f, rectF.Width * 72f,
                                rectF.Height * 72f);

                            settings.TagRegions.Add(new PdfUaTagRegion(settings.PageCount2, tagRegion, PdfUaTagKind.Figure, TagDescription));
                        }
                    }
                }

                // Here mixedGraphics is the offscreen wrapper created above. Its graphics and
                // bitmap are disposed after the PNG has been written out.
                if (hasRenderContext && settings.GetResolution() > 0f && bitmapImg != null)
                {
                    using var memoryStream = new MemoryStream();
                    bitmapImg.Save(memoryStream, ImageFormat.Png);
                    var base64 = Convert.ToBase64String(memoryStream.ToArray());
                    settings.RenderContext.WriteTextItem(this, base64, StringLookup.Get(1335173445), null, yOffset, null, DefaultForeColor,
                        BackColor2);
                    mixedGraphics.Graphics.Dispose();
                    bitmapImg.Dispose();
                }
            }

            /// <summary>
            /// Renders this section only when the copy-number filter option is absent or matches
            /// settings.CopyNumber. A PDF page is then drawn from a fresh document state, or the
            /// image is laid out through RenderContent. An optional text option is rendered
            /// afterwards.
            /// </summary>
            internal void RenderSections(AlveZaPrinterSettings settings, MixedGraphics mixedGraphics)
            {
                // The option is a comma list of ranges. "n" matches only n, "a-" matches a and up,
                // "a-b" matches a through b, and "-b" sets min to b so it matches only b. An empty
                // entry matches copy 0. For example, with "1,3-" copy 4 matches the second entry.
                var text = Options.GetOrDefault(StringLookup.Get(1335174762), null);
                if (text != null)
                {
                    var inRange = false;
                    var array = text.Split(',');
                    foreach (var text2 in array)
                    {
                        var min = 0;
                        var max = int.MaxValue;
                        var array2 = text2.Split('-');
                        array2[0] = array2[0].Trim(' ');
                        // Any side that is not blank and not an integer aborts rendering with an
                        // exception whose message is formatted with all the entries.
                        if ((array2[0] != string.Empty && !int.TryParse(array2[0], out min)) ||
                            (array2.Length > 1 && array2[1].Trim(' ') != string.Empty &&
                             !int.TryParse(array2[1], out max)))
                        {
                            object[] args = array;
                            throw new Exception(string.Format(StringLookup.Get(1335174746), args));
                        }

                        if (array2.Length == 1)
                        {
                            max = min;
                        }
                        else if (array2[0] == string.Empty)
                        {
                            min = max;
                        }

                        if (settings.CopyNumber >= min && settings.CopyNumber <= max)
                        {
                            inRange = true;
                            break;
                        }
                    }

                    if (!inRange)
                        return;
                }

                if (IsVisible)
                {
                    if (GetImage() != null)
                    {
                        if (Content.Pdf != null)
                        {
                            DrawPdfPage(settings, LoadDocumentState(GetImage().Pdf), 0, mixedGraphics, new PointF(0f, 0f),
                                null, false, GetImage().Pdf);
                        }
                        else
                        {
                            // int.MaxValue as the height limit makes the height
                            // effectively unlimited.
                            RenderContent(settings, 0.0, GetImage().Image, null, mixedGraphics, int.MaxValue);
                        }
                    }

                    if (Options.TryGetValue(StringLookup.Get(1335172691), out var text3))
                    {
                        Render(settings, 0.0, text3, StringLookup.Get(1335172691), mixedGraphics, null, true, int.MaxValue);
                    }
                }
            }

            /// <summary>
            /// Removes from decodedText every character of a lookup string that measures wider than
            /// 0.001 in the given font. The set of such characters is measured once per font name
            /// and cached.
            /// </summary>
            public static void RemoveUnmeasurableChars(ref string decodedText, DXFont font, MixedGraphics mixedGraphics)
            {
                if (!MeasuredCharCache.TryGetValue(font.Name, out var text))
                {
                    var text2 = StringLookup.Get(1335174560);
                    for (var i = 0; i < text2.Length; i++)
                    {
                        var ch = text2[i];
                        // Each character is measured on its own with no width limit, so wrapping
                        // cannot affect the width.
                        var sizeF = mixedGraphics.MeasureString(ch.ToString(), font, int.MaxValue, new StringFormat());
                        if (!(sizeF.Width <= 0.001))
                        {
                            text += ch;
                        }
                    }

                    // Measuring happens outside the lock, so two threads may compute the same font
                    // at the same time. The key check inside the lock makes the first result
                    // stored the one that stays.
                    lock (MeasuredCharCache)
                    {
                        if (!MeasuredCharCache.ContainsKey(font.Name))
                        {
                            MeasuredCharCache.Add(font.Name, text);
                        }
                    }
                }

                // If no character measured any width, the string stays null and decodedText is
                // unchanged.
                if (!string.IsNullOrEmpty(text))
                {
                    var text3 = text;
                    for (var j = 0; j < text3.Length; j++)
                    {
                        var ch2 = text3[j];
                        decodedText = decodedText.Replace(ch2.ToString(), string.Empty);
                    }
                }
            }

            [Serializable]
            internal sealed partial class AnnotationFilterHolder
            {
                /// <summary>
                /// Cached delegate for the flatten filter, set on first use by RenderPage.
                /// </summary>
                public static Func<PdfAnnotationFacade, bool> AnnotationFilter;
                public static readonly AnnotationFilterHolder Instance = new AnnotationFilterHolder();

                /// <summary>Every annotation is flattened, so form fields and stamps print with the page.</summary>
                internal bool ShouldFlatten(PdfAnnotationFacade annotation)
                {
                    return true;
                }
            }
        }

        internal partial class NavKeyAccessor : NavRecordBase
        {
            /// <summary>
            /// Holds the property found by the most recent GetKeyFields call; it is looked up again
            /// on every call.
            /// </summary>
            private PropertyInfo keyProperty;

            internal NavKeyAccessor(NavReportContext targetReport_, NavRecord currentRecord_, string key)
                : base(targetReport_, currentRecord_, key)
            {
            }

            internal string GetKeyFilter()
            {
                return KeyPostFix;
            }

            internal void SetKeyFilter(string string1)
            {
                KeyPostFix = string1;
            }

            /// <summary>
            /// Reads key field numbers from a property on the table view, trying two property names
            /// in turn. If neither yields an array, it builds one from the metadata key at
            /// CurrentKeyIndex - 1, since the key index is 1-based.
            /// </summary>
            private int[] ReadKeyFields()
            {
                int[] array = null;
                var navTable = CurrentRecord.GetTableView();
                PropertyInfo? propertyInfo = navTable.GetType().GetProperty(StringLookup.Get(1335214499));
                if (propertyInfo == null)
                {
                    propertyInfo = navTable.GetType().GetProperty(StringLookup.Get(1335214494));
                }

                array = (int[])propertyInfo?.GetValue(navTable);

                if (array == null)
                {
                    var key = CurrentRecord.MetaTable.GetKeyByIndex(CurrentRecord.GetTableView().CurrentKeyIndex - 1);
                    array = new int[key.KeyFieldCount];
                    var num = 0;
                    foreach (var navmetaField in key.KeyFieldsList)
                    {
                        array[num++] = navmetaField.FieldNo;
                    }
                }

                return array;
            }

            /// <summary>
            /// Joins "name/value" entries for each key field, with a separator between entries but
            /// not before the first.
            /// </summary>
            internal string BuildKeyDescription()
            {
                var stringBuilder = new StringBuilder();

                foreach (var num in GetKeyFields())
                {
                    if (stringBuilder.Length > 0)
                        stringBuilder.Append(StringLookup.Get(1335171138));

                    stringBuilder.Append(string.Format(StringLookup.Get(1335214581), CurrentRecord.ALFieldName(num),
                        CurrentRecord.GetFieldValue(num)));
                }

                return stringBuilder.ToString();
            }

            /// <summary>
            /// A key-field property on the record itself is checked first, including non-public and
            /// inherited members. The table view is used only when no such property exists.
            /// </summary>
            private int[] GetKeyFields()
            {
                keyProperty = CurrentRecord.GetType()
                    .GetProperty(StringLookup.Get(1335214499), BindingFlags.Instance | BindingFlags.Static |
                                                               BindingFlags.Public | BindingFlags.NonPublic |
                                                               BindingFlags.FlattenHierarchy);

                if (keyProperty != null) return (int[])keyProperty.GetValue(CurrentRecord);

                return ReadKeyFields();
            }

            /// <summary>
            /// Delegates to GetChangedKeyFields with the same arguments.
            /// </summary>
            internal IEnumerable<int> EnumerateOrderedKeys(int[] record_, bool forward_)
            {
                return GetChangedKeyFields(record_, forward_);
            }

            /// <summary>
            /// Delegates to GetSortKeyFields with the same record.
            /// </summary>
            internal IEnumerable<int> EnumerateKeys(int[] record_)
            {
                return GetSortKeyFields(record_);
            }
        }

        /// <summary>
        /// Report-level state: groups and lookup tables by name, with header and footer shown by
        /// default. The flag table is supplied by the caller and shared with it; the other tables
        /// start empty.
        /// </summary>
        private sealed class ReportDefinition : ReportProperties
        {
            public List<ReportGroup> Groups = new List<ReportGroup>();
            public Dictionary<string, PrinterDevice> OptionsByName = new Dictionary<string, PrinterDevice>();
            public Dictionary<string, string> ValuesByName = new Dictionary<string, string>();
            public Dictionary<string, bool> FlagsByName;
            public Dictionary<string, List<string>> ListsByName = new Dictionary<string, List<string>>();
            public Report.PrinterDevice DefaultOptions;
            public Report.PrinterDevice CurrentOptions;
            public bool ShowHeader = true;
            public bool ShowFooter = true;
            public bool IsDirty;
            public ReportDefinition(Dictionary<string, bool> dictionary)
            {
                FlagsByName = dictionary;
            }
        }

        internal sealed partial class NavReportContext : GroupDataProvider
        {
            /// <summary>
            /// Field and method reflection caches are keyed by member name.
            /// </summary>
            private Dictionary<string, FieldInfo> fieldCache;
            private NavDotNet dotNet;
            private NavDialog dialog;
            private Dictionary<string, MethodInfo> methodCache;
            private ReportDataContext dataContext;
            internal object Owner;
            private Type NavHostType;
            private Type MetadataType;
            private Type DataSetType;
            private Type DataItemType;
            private Type SectionType;
            private Type ColumnType;
            private Type TriggerType;
            private Type EventType;
            private Type PrinterType;
            private Type SettingsType;
            private Type LabelType;
            internal object Target;
            private Type FilterType;
            private Type ReportRecordType;
            private Type HeaderType;
            private Type FooterType;
            private Type ImageType;
            private Type TextType;
            private object ServerSession;
            internal NCLMetadata Metadata;
            internal MethodInfo Handler;
            internal string Caption3;
            internal string Title;
            internal Dictionary<string, string> Labels3;
            private int? RecordLimit;
            private bool? HasLimit;
            private object Current;
            private Dictionary<NavText, NavText> TextMap;
            private string Author;
            private string Subject;
            private string Keywords;
        }
    }
}
