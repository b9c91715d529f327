/*
 * Lays out and paints one report element's field on a MixedGraphics surface, and renders PDF pages
 * that carry rich text or embedded documents. DrawField resolves colours, font and alignment,
 * hands barcode and gauge kinds to their own drawers, and optionally fits the font and pads the
 * text with a filler string. For locked elements it measures the text, widens, shifts or grows the
 * box, then paints the background, text, borders and PDF hyperlinks. It returns the extra height
 * the caller must allow for. The PDF helpers load bytes into a document state, and
 * DrawPdfPageInRect draws one page by rasterising it, writing it as PDF content, or interpreting
 * it onto GDI.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using AlveZa;
namespace AlveZa
{
    public partial class Report
    {
        internal sealed partial class ReportElement
        {
            /// <summary>
            /// Returns the vertical growth the field needs, multiplied by 100 at the end. It is
            /// zero when the element is hidden, is a barcode or gauge, is not locked, or when no
            /// Graphics surface exists. With draw false, the layout still runs but nothing is
            /// painted, so callers can use it purely to measure. Example: a measured height of 1.5
            /// in a 1.2-high box with Near line alignment gives growth 0.3, returned as 30.
            /// </summary>
            public float DrawField(AlveZaPrinterSettings settings, double offset, string text, string dataType, MixedGraphics graphics, ControlProperties properties, bool draw, float maxHeight)
            {
                // Caps the available height at the page's effective height, so the space computed
                // for locked elements never exceeds the page.
                maxHeight = Math.Min(maxHeight, settings.GetEffectiveHeight());
                // A hidden element returns before any work, so it paints nothing, adds no height
                // and writes nothing to settings.Context.
                if (!Visible2 || (properties != null && !properties.GetVisible())) return 0;
                text = text.Replace(ResourceStrings.gp(1812805135), string.Empty);
                // text is passed by ref, so from here on the code works with whatever string
                // GetTextType leaves; the detected type chooses between the rich-text and plain
                // paths below.
                RichText.TextType textType = RichText.GetTextType(ref text);
                StringFormat stringFormat;
                DevExpress.Drawing.DXFont font;
                float extraWidth, offsetY;
                // Colours from properties override the element defaults; without an override,
                // BorderColor is the text colour and age is the background.
                Color foreColor = (properties?.ForeColor != null ? ColorHelper.GetColor(ResourceStrings.gp(1812805087), properties.ForeColor, Id) : BorderColor);
                Color backColor = (properties?.BackColor != null ? ColorHelper.GetColor(ResourceStrings.gp(1812805071), properties.BackColor, Id) : age);
                var hyperlink = properties?.Hyperlink;
                if (!string.IsNullOrEmpty(hyperlink))
                {
                    hyperlink = NormalizeText(hyperlink);
                }
                // properties.GetFont may set FontPath through its ref argument. A non-null
                // FontPath later routes plain text to bb.lj instead of the normal drawing paths.
                // If properties is null or returns null, FontHelper builds the font from the
                // element's own name, size and style.
                font = (DevExpress.Drawing.DXFont) (properties?.GetFont(FontName2, FontSize3, FontStyle, ref FontPath, settings.FontHelper) ?? (Font)settings.FontHelper.CreateFont(FontName2, FontSize3, FontStyle, GraphicsUnit.Point));
                stringFormat = CreateStringFormat();
                if (Condensed && textType == RichText.TextType.Plain) text = ReplaceBackslashes(text);
                // Vertical alignment defaults to Center unless the element asks to use its own
                // VerticalAlignment.
                stringFormat.LineAlignment = UseVerticalAlignment ? VerticalAlignment : StringAlignment.Center;
                stringFormat.Alignment = HorizontalAlignment;
                // A data type, unless SkipAlignment is set, replaces the element's horizontal
                // alignment: one group of types is right-aligned, a second group depends on the
                // text, and every other type is left-aligned.
                if (dataType != null && !SkipAlignment)
                {
                    if (dataType == ResourceStrings.gp(1812795583) ||
                        dataType == ResourceStrings.gp(1812795556) ||
                        dataType == ResourceStrings.gp(1812805155) ||
                        dataType == ResourceStrings.gp(1812805164) ||
                        dataType == ResourceStrings.gp(1812795601) ||
                        dataType == ResourceStrings.gp(1812795587))
                    {
                        stringFormat.Alignment = StringAlignment.Far;
                    }
                    else if (dataType == ResourceStrings.gp(1812805174) ||
                             dataType == ResourceStrings.gp(1812805187))
                    {
                        // Right-aligns only when nothing is left after trimming digits, signs,
                        // separators and spaces. "-1,234.5" trims to empty and gets Far, while "12
                        // kg" leaves "kg" and gets Near. Empty text also trims to empty, so it
                        // gets Far.
                        stringFormat.Alignment = (text.TrimStart(new[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', '+', '-', '.', ',', ' ' }) == string.Empty ? StringAlignment.Far : StringAlignment.Near);
                    }
                    else
                    {
                        stringFormat.Alignment = StringAlignment.Near;
                    }
                }
                
                if (AddPrefix) text = ApplyNumberFormat(text, ResourceStrings.gp(1812805119));
                // Prefix is compared with a fixed resource string, and any other value is applied
                // through ApplyNumberFormat after the optional AddPrefix formatting.
                if (Prefix != ResourceStrings.gp(1812803585)) text = ApplyNumberFormat(text, Prefix);
                string padded;
                float growth = 0;
                // All measuring and painting need a graphics surface. Without one, growth stays
                // zero and only the Context write at the end can run.
                if (graphics.HasGraphics)
                {
                    // StripGlyphs may rewrite text before any measurement, so the widths below are
                    // for the stripped string.
                    StripGlyphs(ref text, font, graphics);
                    offsetY = Convert.ToSingle(offset);
                    // The content box is the element box minus padding, clamped to zero width and
                    // height, and shifted down by the band offset.
                    RectangleF rect = settings.BoxF(Left2 + PaddingLeft2, Top2 + offsetY + PaddingTop, Math.Max(Width2 - PaddingRight - PaddingLeft2, 0), Math.Max(Height2 - PaddingTop - PaddingBottom, 0));
                    SizeF realSize;
                    SizeF layoutSize;
                    float halfWidth;
                    // Barcode and gauge kinds draw themselves and return zero growth. If either
                    // throws, the exception message becomes the field text and is drawn as
                    // ordinary text.
                    try
                    {
                        string kind = ChartKind;
                        if (kind == ResourceStrings.gp(1812803644))
                        {
                            DrawBarCode(settings, offsetY, text, graphics, font);
                            return 0;
                        }
                        if (kind == ResourceStrings.gp(1812805197))
                        {
                            DrawGauge(settings, offsetY, text, graphics);
                            return 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        text = ex.Message;
                    }
                    // For these two Condition values, non-empty plain text gets a fitted font
                    // size. FitFontSize returning Single.MaxValue means there is no replacement
                    // size, so the current font is kept.
                    if (Condition == ResourceStrings.gp(1812805241) || Condition == ResourceStrings.gp(1812804508))
                    {
                        if (text != string.Empty && textType == RichText.TextType.Plain)
                        {
                            var fittedSize = FitFontSize(settings, text, graphics, font, stringFormat);
                            if (fittedSize != Single.MaxValue)
                            {
                                font = settings.FontHelper.CreateFont(((Font)font).FontFamily.Name, fittedSize,
                                    ((Font)font).Style, GraphicsUnit.Point);
                            }
                        }
                    }
                    // A small allowance proportional to the font size, added to widths and heights
                    // so that measured text is not clipped by rounding. A size of 10 gives 10/432
                    // ≈ 0.023.
                    extraWidth = FontSize3 / 432F;
                    // Filler padding applies only to plain, non-condensed text. An empty Filler is
                    // replaced by a default and written back to the field, so the default persists
                    // for later calls.
                    if (Filler != null && !Condensed && textType == RichText.TextType.Plain)
                    {
                        padded = text;
                        if (Filler == string.Empty) Filler = ResourceStrings.gp(1812805226);
                        if (stringFormat.Alignment != StringAlignment.Near || Filler != ResourceStrings.gp(1812819748))
                        {
                            // The counter caps the loop at 1000 rounds, in case appending the
                            // filler never makes the string wider.
                            var iterations = 1000;
                            // Each round first accepts the previous candidate into text and then
                            // builds a longer one. text therefore ends as the longest candidate
                            // whose width was still below the box width plus extraWidth. Center
                            // pads both sides and Far pads on the left.
                            while (graphics.MeasureString(padded, font, int.MaxValue, stringFormat).Width < rect.Width + extraWidth && iterations-- > 0)
                            {
                                text = padded;
                                switch (stringFormat.Alignment)
                                {
                                    case StringAlignment.Center:
                                        padded = Filler + text + Filler;
                                        break;
                                    case StringAlignment.Far:
                                        padded = Filler + text;
                                        break;
                                    case StringAlignment.Near:
                                        if (Filler != ResourceStrings.gp(1812819748))
                                        {
                                            padded = text + Filler;
                                        }

                                        break;
                                }
                            }
                        }
                    }
                    // Only locked elements are measured and may grow or move. Unlocked ones are
                    // drawn in their designed box with zero growth.
                    if (IsLocked)
                    {
                        // Turns maxHeight into the space available. Near and Far subtract the top.
                        // Center takes twice the smaller of the space above and below the box
                        // centre, so the box can grow evenly. Example: maxHeight 1000, Top2 200,
                        // Height2 100 gives a centre of 250, min(750, 250) = 250, and 500, which
                        // becomes 5 after the division by 100.
                        switch (stringFormat.LineAlignment)
                        {
                            case StringAlignment.Near:
                            case StringAlignment.Far:
                                maxHeight -= Top2;
                                break;
                            case StringAlignment.Center:
                                maxHeight = 2 * (float)Math.Min(maxHeight - (Top2 + Height2 / 2), Top2 + Height2 / 2);
                                break;
                        }

                        maxHeight /= 100F;
                        if (maxHeight < 0)
                            maxHeight = 0;

                        // AutoHeight keeps the box width (plus extraWidth) and lets the text wrap
                        // down into the available height.
                        if (AutoHeight)
                        {
                            var size = new SizeF(rect.Width + extraWidth, maxHeight);
                            if (textType != RichText.TextType.Plain)
                            {
                                realSize = RichTextControl.RealSize(settings.UseDevExpress, graphics, text, textType, size, settings.GetPageCount(), settings.FontHelper);
                            }
                            else
                            {
                                int charsFitted, linesFilled;
                                realSize = graphics.MeasureString(text, font, size, stringFormat, out charsFitted, out linesFilled);
                            }
                            
                            // The same allowance is added to the measured height as to the width.
                            realSize.Height += extraWidth;
                        }
                        else
                        {                           
                            // Without AutoHeight the text may extend sideways to the page margins.
                            // Near reaches from rect.X to the right margin, Far from the left
                            // margin to the box's right edge, and Center extends equally around
                            // the middle as far as the nearer margin. Example for Center: middle
                            // 4, left margin 0.5, right limit 8 gives halfWidth 3.5 and a width of
                            // 7 plus extraWidth.
                            switch (stringFormat.Alignment)
                            {
                                case StringAlignment.Near:
                                    layoutSize = new SizeF((settings.GetEffectiveWidth() - settings.RightMargin) / 100F - rect.X + extraWidth, maxHeight);
                                    break;
                                case StringAlignment.Far:
                                    layoutSize = new SizeF(rect.X + rect.Width + extraWidth - settings.LeftMargin / 100F, maxHeight);
                                    
                                    break;
                                default:
                                    var middle = rect.X + rect.Width / 2F;
                                    halfWidth = Math.Min(middle - settings.LeftMargin / 100F,
                                        (settings.GetEffectiveWidth() - settings.RightMargin) / 100F - middle);
                                    layoutSize = new SizeF(2 * halfWidth + extraWidth, maxHeight);
                                    break;
                            }
                            
                            if (textType != RichText.TextType.Plain)
                            {
                                realSize = RichTextControl.RealSize(settings.UseDevExpress, graphics, text, textType, layoutSize, settings.GetPageCount(), settings.FontHelper);
                            }
                            else
                            {
                                int charsFitted, linesFilled;
                                realSize = graphics.MeasureString(text, font, layoutSize, stringFormat, out charsFitted, out linesFilled);
                            }
                            
                            realSize.Height += extraWidth;
                            // Text wider than the box widens it. Center moves X left by half the
                            // excess, Far by the whole excess, and Near keeps X; X is clamped at
                            // 0.
                            if (realSize.Width > rect.Width)
                            {
                                switch (stringFormat.Alignment)
                                {
                                    case StringAlignment.Center:
                                        rect.X -= (realSize.Width - rect.Width) / 2F;
                                        if (rect.X < 0)
                                            rect.X = 0;

                                        break;
                                    case StringAlignment.Far:
                                        rect.X -= realSize.Width - rect.Width;
                                        if (rect.X < 0)
                                            rect.X = 0;

                                        break;
                                }

                                rect.Width = realSize.Width;
                            }
                        }
                        
                        // Text taller than the box: AutoHeight and Near grow downward by the full
                        // excess. Far moves the box up without growth. Center grows by half the
                        // excess and moves up by the other half. Y is clamped at 0, and the box
                        // takes the measured height.
                        if (realSize.Height > rect.Height)
                        {
                            if (AutoHeight)
                            {
                                growth = realSize.Height - rect.Height;
                            }
                            else
                            {
                                switch (stringFormat.LineAlignment)
                                {
                                    case StringAlignment.Near:
                                        growth = realSize.Height - rect.Height;
                                        break;
                                    case StringAlignment.Far:
                                        rect.Y -= realSize.Height - rect.Height;
                                        if (rect.Y < 0)
                                            rect.Y = 0;

                                        break;
                                    case StringAlignment.Center:
                                        growth = (realSize.Height - rect.Height) / 2F;
                                        rect.Y -= (realSize.Height - rect.Height) / 2f;
                                        if (rect.Y < 0)
                                            rect.Y = 0;

                                        break;
                                }
                            }
                            
                            rect.Height = realSize.Height;
                        }
                    }
                    if (draw)
                    {
                        // A non-zero Index rotates the drawing around the box; the matching
                        // Restore at the end undoes it.
                        if (Index != 0)
                        {
                            graphics.Save();
                            graphics.RotateTranslate(rect, Index, stringFormat);
                        }
                        
                        // A locked element fills its measured box expanded by the padding (padding
                        // divided by 100); an unlocked one fills its designed box.
                        if (backColor != Color.Transparent)
                        {
                            if (IsLocked)
                            {
                                graphics.FillRectangle(new SolidBrush(backColor),
                                    new RectangleF(rect.X - PaddingLeft2 / 100f, rect.Y - PaddingTop / 100f,
                                        rect.Width + PaddingRight / 100f + PaddingLeft2 / 100f, rect.Height + PaddingTop / 100f + PaddingBottom / 100f));
                            }
                            else
                                graphics.FillRectangle(new SolidBrush(backColor), settings.BoxF(Left2, Top2 + offsetY, Width2, Height2));
                        }

                        // The drawing box gains extraWidth. For Far alignment it also moves left
                        // by the same amount, which keeps the right edge fixed. When rect.X plus
                        // the left margin is not larger than extraWidth, it moves left by rect.X
                        // plus the left margin instead.
                        var drawRectangle = new RectangleF(stringFormat.Alignment == StringAlignment.Far ? rect.X - (rect.X + settings.LeftMargin > extraWidth ? extraWidth : rect.X + settings.LeftMargin) : rect.X, rect.Y, rect.Width + extraWidth, rect.Height);
                        // Clearing LineLimit lets GDI+ also draw lines only partly inside the box.
                        // This is done only for condensed plain text that MeasureFits accepts.
                        if (textType == RichText.TextType.Plain && Condensed && TextMeasurement.MeasureFits(text, stringFormat, (Font)font, drawRectangle, graphics))
                        {
                            stringFormat.FormatFlags &= ~ StringFormatFlags.LineLimit;
                        }
                        
                        // Rich text is drawn directly only for one PrintTo value on a metafile
                        // surface. Otherwise it is converted to PDF bytes with two markers
                        // removed, and drawn at the box's top-left corner; an empty byte array
                        // draws nothing.
                        if (textType != RichText.TextType.Plain)
                        {
                            if (settings.PrintTo == ResourceStrings.gp(1812806034) && graphics.RunsOnMetaFile)
                            {
                                RichTextControl.DrawText(graphics, text, textType, rect, true, settings.GetPageCount(), settings.FontHelper);    
                            }
                            else
                            {
                                var pdfByteArray = RichTextControl.PdfFromText(
                                    text.Replace(ResourceStrings.gp(1812806044), string.Empty)
                                        .Replace(ResourceStrings.gp(1812806020), string.Empty), textType, rect.Width, rect.Height, settings.GetPageCount(),
                                    settings.FontHelper);
                                if (pdfByteArray.Length != 0)
                                {
                                    DrawPdf(settings, graphics, rect.Location, pdfByteArray);
                                }
                            }
                            
                        }
                        else
                        { 
                            // A font loaded from a file path is drawn through bb.lj. Without a
                            // Graphics object, nothing is drawn in this case.
                            if (FontPath != null)
                            {
                                if (graphics.Graphics != null)
                                {
                                    bb.lj(graphics.Graphics, text, FontPath, FontSize3, rect, stringFormat, foreColor, backColor);
                                }
                            }
                            else if ((RenderMode == RenderEngine.Gdi || (settings.GetPrintJob() == RenderEngine.Gdi && RenderMode == RenderEngine.Default)) && graphics.Graphics != null)
                            {
                                // The GDI TextRenderer path runs when the element asks for Gdi, or
                                // uses Default while the print job is Gdi. The font size is scaled
                                // by DpiX / ScreenDpiX; for example 10 at 600 DPI with a 96 DPI
                                // screen becomes 62.5. The box is multiplied by the DPI,
                                // truncating to whole device pixels.
                                var TextFormatFlags = TextMeasurement.ToTextFormatFlags(stringFormat);
                                var fSize = ((Font)font).Size * graphics.DpiX / GraphicsHelper.ScreenDpiX;
                                var fontNew = properties?.GetFont(((Font)font).FontFamily.Name, fSize, ((Font)font).Style, ref FontPath, settings.FontHelper) ?? (Font)settings.FontHelper.CreateFont(((Font)font).FontFamily.Name, fSize, ((Font)font).Style, GraphicsUnit.Point);
                                var layoutRectangle = new Rectangle((int)(drawRectangle.X * graphics.DpiX), (int)(drawRectangle.Y * graphics.DpiY), (int)(drawRectangle.Width * graphics.DpiX), (int)(drawRectangle.Height * graphics.DpiY));
                                TextRenderer.DrawText(graphics.Graphics, text, fontNew, layoutRectangle, foreColor,
                                    Color.Transparent, TextFormatFlags);
                            }
                            else
                            {
                                // Only preview output checks for a custom font, and passes the
                                // result to DrawString.
                                bool customFont = false;
                                if (settings.Preview)
                                {
                                    customFont = settings.FontHelper.IsCustomFont(font);
                                }

                                // Elements with a signature are inserted as a field carrying the
                                // data type and Id instead of being drawn as a plain string.
                                if (HasSignature) graphics.InsertField(text, font, foreColor, drawRectangle, stringFormat, Condensed, dataType, Id, settings.aum);
                                else graphics.DrawString(text, font, new DevExpress.Drawing.DXSolidBrush(foreColor), drawRectangle, stringFormat, customFont);
                    
                                // Registers a link rectangle for PDF output, in points, with Y
                                // measured up from the bottom of the visible clip. Example: Y 1
                                // and height 0.5 on an 11-high clip give round(9.5 × 72) = 684.
                                // Any exception, including a hyperlink that Uri cannot parse,
                                // skips the link without affecting the drawn text.
                                if (settings.Layout == OutputFormat.PDF && !string.IsNullOrEmpty(hyperlink))
                                {
                                    try
                                    {
                                        var uri = new Uri(hyperlink);
                                        Rectangle link;
                                        if (graphics.Graphics != null)
                                        {
                                            var left = ToPoints(drawRectangle.X);
                                            var vr = graphics.Graphics.VisibleClipBounds;
                                            var y2 = ToPoints(vr.Height - drawRectangle.Y - drawRectangle.Height);
                                            link = new Rectangle(left, y2, ToPoints(drawRectangle.Width),
                                                ToPoints(drawRectangle.Height));
                                        }
                                        else
                                        {
                                            link = new Rectangle(0, 0, 0, 0);
                                        }    

                                        settings.PageLinks2.Add(new PageLink(settings.CopyCount, drawRectangle, link, uri));
                                    }
                                    catch { }
                                }
                            }
                        }

                        // Locked elements get borders around the measured box plus padding;
                        // unlocked ones are finished by DrawItem using their designed geometry.
                        if (IsLocked)
                        {
                            DrawBorders(settings, offsetY, graphics, new RectangleF(rect.X - PaddingLeft2 / 100f, rect.Y - PaddingTop / 100f,
                                rect.Width + PaddingRight / 100f + PaddingLeft2 / 100f, rect.Height + PaddingTop / 100f + PaddingBottom / 100f));
                        }
                        else
                            DrawItem(settings, offsetY, graphics);
                        if (Index != 0)
                        {
                            graphics.Restore();
                        }
                    }
                }
                // The text box is reported after drawing, with the possibly padded or stripped
                // text and the fitted font. Rich text is reported only as Html into Html output.
                if (draw && settings.Context != null)
                {
                    if (textType == RichText.TextType.Plain || (settings.PrintTo == OutputFormat.Html.ToString() && textType == RichText.TextType.Html))
                    {
                        settings.Context.WriteTextBox(this, text, dataType, stringFormat, offset, (Font)font, foreColor, backColor);
                    }
                }

                // Converts growth back by multiplying by 100, matching the earlier division of
                // maxHeight.
                growth *= 100;
                return growth;
            }
            
            /// <summary>
            /// Converts inches to whole points, rounding: 1.25 becomes 90.
            /// </summary>
            private int ToPoints(double value)
            {
                return (int)Math.Round(value * 72d);
            }
            
            private static DevExpress.Pdf.PdfDocument ReadPdf(MemoryStream stream)
            {
                return DevExpress.Pdf.Native.PdfDocumentReader.Read(stream, true, null);
            }
            
            /// <summary>
            /// Divides by 100; for example 250 becomes 2.5.
            /// </summary>
            private static float FromHundredths(float value)
            {
                return value / 100;
            }
            
            /// <summary>
            /// The memory stream lives only while the document is read and the state is built. It
            /// is disposed in the finally block even when reading throws.
            /// </summary>
            internal static DevExpress.Pdf.Drawing.PdfDocumentState LoadPdfState(byte[] data)
            {
                MemoryStream memoryStream = new MemoryStream(data);
                try
                {
                    DevExpress.Pdf.PdfDocument document = ReadPdf(memoryStream);
                    DevExpress.Pdf.Drawing.PdfProcessingBackend processingBackend = new DevExpress.Pdf.Drawing.PdfProcessingBackend(null);
                    return new DevExpress.Pdf.Drawing.PdfDocumentState(document, processingBackend);
                }
                finally
                {
                    memoryStream.Dispose();
                }
            }
            
            /// <summary>
            /// Draws the first page at its natural size in inches, because zero-size bounds select
            /// it, with the top-left corner at location. No clip is used, and page settings are
            /// left unchanged.
            /// </summary>
            internal static void DrawPdf(AlveZaPrinterSettings settings, MixedGraphics graphics, PointF location, byte[] data)
            {
                DevExpress.Pdf.Drawing.PdfDocumentState state = LoadPdfState(data);
                DrawPdfPageInRect(settings, state, 0, graphics, new RectangleF(location, new SizeF(0f, 0f)), null, false);
            }
            
            /// <summary>
            /// Same as DrawPdf but with a chosen page, optional clip and optional page-setting
            /// update, still at the page's natural size.
            /// </summary>
            internal static void DrawPdfPage(AlveZaPrinterSettings settings, DevExpress.Pdf.Drawing.PdfDocumentState state, int pageIndex, MixedGraphics output, PointF location, RectangleF? clip, bool applyPageSettings)
            {
                DrawPdfPageInRect(settings, state, pageIndex, output, new RectangleF(location, new SizeF(0f, 0f)), clip, applyPageSettings);
            }
            
            /// <summary>
            /// Draws one page into bounds, in inches. The page is rasterised for the metafile case,
            /// written as content into PDF output, or interpreted onto the GDI device. The Save
            /// here pairs with the Restore at the end, and the page unit is put back afterwards.
            /// </summary>
            internal static void DrawPdfPageInRect(AlveZaPrinterSettings settings, DevExpress.Pdf.Drawing.PdfDocumentState state, int pageIndex, MixedGraphics output, RectangleF bounds, RectangleF? clip, bool applyPageSettings)
            {
                output.Save();
                var documentState = state;
                // The annotation filter is created once and cached, then reused. Each call
                // flattens annotations on the shared document state.
                state.DocumentFacade.FlattenAnnotations(ImageFilterCache.AnnotationFilter ?? (ImageFilterCache.AnnotationFilter = ImageFilterCache.Default2.ahw));
                DevExpress.Pdf.PdfPage pdfPage = documentState.Document.Pages[pageIndex];
                // Copies the page rotation into settings.PageIndex and sets Rotate to 0 on the
                // page object. IsRotated is then false for this page from now on, including later
                // calls on the same state.
                if (applyPageSettings)
                {
                    settings.PageIndex = pdfPage.Rotate;
                    pdfPage.Rotate = 0;
                }

                bool rotated = IsRotated(pdfPage);
                // The bleed box is in points, and a 90- or 270-degree rotation swaps width and
                // height. The page size in settings is in hundredths of an inch: 612 × 792 points
                // becomes 850 × 1100.
                float pageWidth = (float)(rotated ? pdfPage.BleedBox.Height : pdfPage.BleedBox.Width);
                float pageHeight = (float)(rotated ? pdfPage.BleedBox.Width : pdfPage.BleedBox.Height);
                if (applyPageSettings)
                {
                    settings.PageSize = new SizeF(pageWidth / 72f * 100f, pageHeight / 72f * 100f);
                }

                if (bounds.Width == 0f && bounds.Height == 0f)
                {
                    bounds.Width = pageWidth / 72f;
                    bounds.Height = pageHeight / 72f;
                }

                // The clip is in inches and defaults to the whole page, so scale is bounds size
                // divided by clip size. Example: bounds width 4 and clip 8.5 give about 0.47.
                RectangleF pageClip;
                if (clip != null)
                {
                    pageClip = (RectangleF)clip;
                }
                else
                {
                    pageClip = new RectangleF(0f, 0f, pageWidth / 72f, pageHeight / 72f);
                }

                // Drawing works in pixels. If the surface was in inches, its translation is
                // converted to pixels, for example 0.5 at 300 DPI becomes 150. Resetting the
                // transform drops any scale or rotation it had.
                GraphicsUnit pageUnit = output.PageUnit;
                output.PageUnit = GraphicsUnit.Pixel;
                if (pageUnit == GraphicsUnit.Inch && output.Graphics != null)
                {
                    float translateX = (float)output.Graphics.Transform.OffsetX * output.DpiX;
                    float translateY = (float)output.Graphics.Transform.OffsetY * output.DpiY;
                    output.Graphics.ResetTransform();
                    output.Graphics.TranslateTransform(translateX, translateY);
                }

                float originX = 0.0f;
                float originY = 0.0f;
                float clipX = originX - pageClip.X * output.DpiX;
                float clipY = originY - pageClip.Y * output.DpiY;
                float posX = clipX + bounds.X * output.DpiX;
                float posY = clipY + bounds.Y * output.DpiY;
                float scaleX = bounds.Width / pageClip.Width;
                float scaleY = bounds.Height / pageClip.Height;
                // The metafile case rasterises at 300 DPI into a bitmap sized from bounds, for
                // example 2 × 1 inches gives 600 × 300 pixels. The scale is converted from points
                // to bitmap pixels by DpiX / 72. The bitmap is then drawn into bounds with the
                // original page unit.
                if (settings.PrintTo == ResourceStrings.gp(1812806034) && output.RunsOnMetaFile)
                {
                    int resolution = 300;
                    Bitmap bitmap = new Bitmap((int)(bounds.Width * (float)resolution), (int)(bounds.Height * (float)resolution));
                    bitmap.SetResolution((float)resolution, (float)resolution);
                    Graphics graphics = Graphics.FromImage(bitmap);
                    try
                    {
                        scaleX *= graphics.DpiX / 72f;
                        PointF origin = new PointF(0f, 0f);
                        DevExpress.Pdf.Drawing.PdfViewerCommandInterpreter pdfViewerCommandInterpreter = new DevExpress.Pdf.Drawing.PdfViewerCommandInterpreter(new DevExpress.Pdf.Drawing.PdfGDIRenderingContext(104857600L), pdfPage, 0, graphics, scaleX, origin, false, null);
                        try
                        {
                            pdfViewerCommandInterpreter.DrawContent();
                        }
                        finally
                        {
                            ((IDisposable)pdfViewerCommandInterpreter).Dispose();
                        }
                    }
                    finally
                    {
                        ((IDisposable)graphics)?.Dispose();
                    }

                    output.PageUnit = pageUnit;
                    RectangleF sourceRect = new RectangleF(0f, 0f, bounds.Width, bounds.Height);
                    output.DrawImage(bitmap, bounds, sourceRect, GraphicsUnit.Inch);
                    bitmap.Dispose();
                }
                else if (output.Mode == MixedGraphics.RenderModes.Pdf)
                {
                    // PDF output draws the page as vector content inside its own Save and Restore,
                    // in inches.
                    output.Save();
                    output.PageUnit = GraphicsUnit.Inch;
                    // A rotated page has its content turned about its centre back upright and
                    // resized to the swapped size. Both scales grow by the long-to-short side
                    // ratio, for example 792 / 612 ≈ 1.29. This changes the page object itself.
                    if (rotated)
                    {
                        double ratio = Math.Max(pdfPage.BleedBox.Width, pdfPage.BleedBox.Height) /
                                       Math.Min(pdfPage.BleedBox.Width, pdfPage.BleedBox.Height);
                        scaleX *= (float)ratio;
                        scaleY *= (float)ratio;
                        pdfPage.OffsetContent(-pdfPage.BleedBox.Width / 2.0, -pdfPage.BleedBox.Height / 2.0);
                        pdfPage.RotateContent(0.0, 0.0, -((double)pdfPage.Rotate));
                        pdfPage.OffsetContent(pdfPage.BleedBox.Height / 2.0, pdfPage.BleedBox.Width / 2.0);
                        pdfPage.Resize(
                            new DevExpress.Pdf.PdfRectangle(0.0, 0.0,
                                pageWidth, pageHeight),
                            DevExpress.Pdf.PdfContentHorizontalAlignment.Left,
                            DevExpress.Pdf.PdfContentVerticalAlignment.Bottom);
                    }

                    pdfPage.ScaleContent(scaleX, scaleY);

                    // Clips to bounds, then translates. The Y offset subtracts the page height in
                    // inches and adds the bounds height, which accounts for PDF content being
                    // measured from the bottom.
                    output.PdfGraphics.IntersectClip(new RectangleF(output.ToPdfUnits(bounds.X), output.ToPdfUnits(bounds.Y),
                        output.ToPdfUnits(bounds.Width), output.ToPdfUnits(bounds.Height)));
                    float offsetX = output.ToPdfUnits(bounds.X - pageClip.X);
                    float offsetY = output.ToPdfUnits(bounds.Y + pageClip.Y - (float)pdfPage.BleedBox.Height / 72f + bounds.Height);
                    output.PdfGraphics.TranslateTransform(offsetX, offsetY);
                    output.PdfGraphics.DrawPageContent(pdfPage);

                    output.ResetClip();
                    output.Restore();

                    // Link annotations with URI actions are added again as links, because
                    // flattening leaves them out of the drawn content. Rectangles go from points
                    // to 96 units per inch plus bounds, with Y flipped against the scaled bleed
                    // height; Rect.Left 72 with bounds.Left 1 gives 192.
                    if (pdfPage.Annotations != null)
                    {
                        foreach (DevExpress.Pdf.PdfAnnotation pdfAnnotation in pdfPage.Annotations)
                        {
                            if (pdfAnnotation is DevExpress.Pdf.PdfLinkAnnotation)
                            {
                                var pdfLinkAnnotation = (DevExpress.Pdf.PdfLinkAnnotation) pdfAnnotation;
                                if (pdfLinkAnnotation.Action is DevExpress.Pdf.PdfUriAction)
                                {
                                    string uri = ((DevExpress.Pdf.PdfUriAction) pdfLinkAnnotation.Action).Uri;
                                    Uri result;
                                    if (!string.IsNullOrEmpty(uri) && Uri.TryCreate(uri, UriKind.RelativeOrAbsolute, out result))
                                    {
                                        var linkRect = new RectangleF(
                                            (float)(pdfLinkAnnotation.Rect.Left / 72.0 * 96.0 + bounds.Left * 96f),
                                            (float)((pdfPage.BleedBox.Height * scaleY - pdfLinkAnnotation.Rect.Top) /
                                                    72.0 * 96.0 + bounds.Top * 96f),
                                            (float)(pdfLinkAnnotation.Rect.Width / 72.0 * 96.0),
                                            (float)(pdfLinkAnnotation.Rect.Height / 72.0 * 96.0));
                                        output.PdfGraphics.AddLinkToUri(linkRect, result);
                                    }
                                }
                            }
                        }
                    }
                }
                else //gdi
                {
                    // GDI case: the scale is in device pixels, and both offset axes are divided by
                    // scaleX. When a bounds coordinate is zero, the settings offset, in hundredths
                    // of an inch, is subtracted in pixels; at 600 DPI an offset of 25 gives -150.
                    Graphics deviceGraphics = output.Graphics;
                    scaleX *= deviceGraphics.DpiX / 72f;
                    PointF offset = new PointF((((bounds.X != 0f) ? 0f : (-output.DpiX * settings.GetOffsetX() / 100f)) + posX) / scaleX,
                        (((bounds.Y != 0f) ? 0f : (-output.DpiY * settings.GetOffsetY() / 100f)) + posY) / scaleX);

                    DevExpress.Pdf.Drawing.PdfViewerCommandInterpreter pdfViewerCommandInterpreter2 =
                        new DevExpress.Pdf.Drawing.PdfViewerCommandInterpreter(
                            new DevExpress.Pdf.Drawing.PdfGDIRenderingContext(104857600L), pdfPage, 0, deviceGraphics,
                            scaleX, offset, false, null);
                    try
                    {
                        pdfViewerCommandInterpreter2.DrawContent();
                    }
                    finally
                    {
                        ((IDisposable)pdfViewerCommandInterpreter2).Dispose();
                    }
                }

                // Restores the page unit changed above, clears the clip and undoes the opening
                // Save.
                output.PageUnit = pageUnit;
                output.ResetClip();
                output.Restore();
            }

            /// <summary>
            /// Reads the whole document only to count its pages; the stream is disposed even if
            /// reading fails.
            /// </summary>
            internal static int CountPdfPages(byte[] data)
            {
                MemoryStream memoryStream = new MemoryStream(data);
                try
                {
                    return ReadPdf(memoryStream).Pages.Count;
                }
                finally
                {
                    memoryStream.Dispose();
                }
            }

            /// <summary>
            /// Sizes a bitmap from the first page's bleed box at the surface DPI; 612 points at 300
            /// DPI gives 2550 pixels. swap exchanges the dimensions, and the bitmap is returned
            /// blank.
            /// </summary>
            private Bitmap CreatePdfBitmap(DevExpress.Pdf.Drawing.PdfDocumentState state, MixedGraphics graphics, bool swap)
            {
                DevExpress.Pdf.PdfPage pdfPage = state.Document.Pages[0];
                int width = (int)(pdfPage.BleedBox.Width / 72.0 * graphics.DpiX);
                int height = (int)(pdfPage.BleedBox.Height / 72.0 * graphics.DpiY);
                Bitmap bitmap = swap ? new Bitmap(height, width) : new Bitmap(width, height);
                bitmap.SetResolution(graphics.DpiX, graphics.DpiY);
                return bitmap;
            }

            /// <summary>
            /// True for rotations of 90 and 270 (and -90), false for 0 and 180, because only odd
            /// quarter turns leave a remainder modulo 180.
            /// </summary>
            private static bool IsRotated(DevExpress.Pdf.PdfPage page)
            {
                return page.Rotate%( 2*90) != 0;
            }
            
}
    }
}
