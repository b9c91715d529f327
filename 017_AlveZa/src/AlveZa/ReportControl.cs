/*
 * Draws a report element's background shapes, borders and charts, and picks the font size that
 * lets text fit its box. All drawing goes through a MixedGraphics, which can target GDI+ or a
 * DevExpress PDF surface, and every routine does nothing when that object has no graphics. DrawBox
 * and DrawChart feed DrawShape and DrawBorders. DrawBorders draws each side as a thin line, again
 * through DrawShape. MeasureTextHeight, FitFontSize and FitsWithin shrink the font step by step,
 * while MeasureContentHeight works out how much a locked text or image field overflows its set
 * height.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Xml;
using Newtonsoft.Json;
using DevExpress.Pdf;
using System.Data;
using System.Linq;

namespace AlveZa
{
    public partial class Report
    {
        internal sealed partial class ReportElement
        {
            /// <summary>
            /// Fills and outlines one shape in boxRectangle, chosen by borderStyle, or draws a
            /// single line for the line styles. The shape styles draw an outline only when
            /// BorderSides equals the value checked before each outline; for any other BorderSides
            /// value they draw only the fill. The line styles ignore backgroundColor and
            /// BorderSides. A borderStyle that matches none of the branches draws nothing. The top
            /// parameter is not read here.
            /// </summary>
            public void DrawShape(AlveZaPrinterSettings printerSettings, float top, MixedGraphics mixedGraphics, RectangleF boxRectangle, Color backgroundColor, string borderStyle)
            {
                if (!Visible2) { return; }

                if (mixedGraphics.HasGraphics)
                {
                    var colorAttribute = Attributes.GetOrDefault(ResourceStrings.gp(1812805600), ResourceStrings.gp(1812797409));
                    Attributes.GetOrDefault(ResourceStrings.gp(1812804660), ResourceStrings.gp(1812804650));

                    // The width attribute is in hundredths, so a stored 50 gives a pen 0.5 units
                    // wide; a zero width falls back to defaultBorderWidth.
                    var thickness = ReadWidthAttribute() / 100f;
                    if (thickness == 0)
                    {
                        thickness = defaultBorderWidth;
                    }
                    var penColor = colorAttribute == null
                        ? BorderColor
                        : ColorHelper.GetColor(ResourceStrings.gp(1812805600), colorAttribute, GetFormattedValue());
                    // Inset alignment keeps the stroke inside the shape's edge, so a box's outline
                    // does not spill into neighbouring elements.
                    var borderPen = new Pen(penColor, thickness)
                    {
                        Alignment = PenAlignment.Inset
                    };

                    if (borderDash != DashStyle.Solid)
                    {
                        borderPen.DashStyle = borderDash;
                        // Dashed pens are given a floor width so that near-zero widths still
                        // produce a visible dash pattern.
                        borderPen.Width = Math.Max(borderPen.Width, 0.002f);

                        if (printerSettings.UseDevExpress)
                        {
                            // Dash lengths are scaled by pen width, and in DevExpress mode each
                            // dash and gap is halved; for example, a pattern of 3 and 1 becomes
                            // 1.5 and 0.5.
                            var dashPattern = new float[borderPen.DashPattern.Length];
                            for (int i = 0; i < dashPattern.Length; i++)
                                dashPattern[i] = borderPen.DashPattern[i] / 2;
                            borderPen.DashPattern = dashPattern;
                        }
                    }

                    // A null borderStyle is handled the same as this style, so elements with no
                    // style still get a plain rectangle.
                    if (borderStyle == null || borderStyle == ResourceStrings.gp(1812805398))
                    {
                        if (backgroundColor != Color.Transparent)
                        {
                            mixedGraphics.FillRectangle(new SolidBrush(backgroundColor), 
                                boxRectangle.X, boxRectangle.Y, boxRectangle.Width, boxRectangle.Height);
                        }

                        if (BorderSides != ResourceStrings.gp(1812804492)) return;
                        mixedGraphics.DrawRectangle(borderPen,
                            boxRectangle.X, boxRectangle.Y,
                            boxRectangle.Width, boxRectangle.Height);
                    }
                    else if (borderStyle == ResourceStrings.gp(1812805382))
                    {
                        // The corner size is 20% of the shorter side; for a 100 by 50 box that
                        // gives 10, and each corner arc is drawn inside a 10 by 10 square.
                        var radius = Math.Min(boxRectangle.Height, boxRectangle.Width) * 0.2F;

                        var gp = new GraphicsPath();
                        var size = new SizeF(radius, radius);
                        var arcRectangle = new RectangleF(boxRectangle.Location, size);
                        // The arcs run clockwise from top-left through top-right, bottom-right and
                        // bottom-left, moving the same square each time, and CloseFigure adds the
                        // straight edges that join them.
                        gp.AddArc(arcRectangle, 180, 90);
                        arcRectangle.X = boxRectangle.Right - radius;
                        gp.AddArc(arcRectangle, 270, 90);
                        arcRectangle.Y = boxRectangle.Bottom - radius;
                        gp.AddArc(arcRectangle, 0, 90);
                        arcRectangle.X = boxRectangle.Left;
                        gp.AddArc(arcRectangle, 90, 90);
                        gp.CloseFigure();

                        if (backgroundColor != Color.Transparent)
                        {
                            mixedGraphics.FillPath(new SolidBrush(backgroundColor), gp);
                        }

                        if (BorderSides != ResourceStrings.gp(1812804492)) return;
                        mixedGraphics.DrawPath(borderPen, gp);
                    }
                    else if (borderStyle == ResourceStrings.gp(1812805438))
                    {
                        if (backgroundColor != Color.Transparent)
                        {
                            mixedGraphics.FillEllipse(
                                new SolidBrush(backgroundColor), boxRectangle);
                        }

                        if (BorderSides != ResourceStrings.gp(1812804492)) return;
                        mixedGraphics.DrawEllipse(borderPen, boxRectangle);
                    }
                    else if (borderStyle == ResourceStrings.gp(1812805419))
                    {
                        // Triangle with its apex at the middle of the top edge and its base along
                        // the bottom edge.
                        var points = new[]
                        {
                            new PointF(boxRectangle.X + boxRectangle.Width / 2, boxRectangle.Y),
                            new PointF(boxRectangle.X, boxRectangle.Y + boxRectangle.Height),
                            new PointF(boxRectangle.X + boxRectangle.Width, boxRectangle.Y + boxRectangle.Height)
                        };

                        if (backgroundColor != Color.Transparent)
                        {
                            mixedGraphics.FillPolygon(new SolidBrush(backgroundColor), points);
                        }

                        if (BorderSides != ResourceStrings.gp(1812804492)) return;
                        mixedGraphics.DrawPolygon(borderPen, points);
                    }
                    else if (borderStyle == ResourceStrings.gp(1812805494))
                    {
                        // Diagonal from the top-right corner to the bottom-left corner.
                        mixedGraphics.DrawLine(borderPen,
                            new PointF(boxRectangle.X + boxRectangle.Width, boxRectangle.Y),
                            new PointF(boxRectangle.X, boxRectangle.Y + boxRectangle.Height));
                    }
                    else if (borderStyle == ResourceStrings.gp(1812805472))
                    {
                        // Diagonal from the top-left corner to the bottom-right corner.
                        mixedGraphics.DrawLine(borderPen,
                            new PointF(boxRectangle.X, boxRectangle.Y),
                            new PointF(boxRectangle.X + boxRectangle.Width, boxRectangle.Y + boxRectangle.Height));
                    }
                    else if (borderStyle == ResourceStrings.gp(1812805460))
                    {
                        // Vertical line through the horizontal centre; with a zero-width rectangle
                        // it lies exactly on X, which DrawBorders relies on.
                        mixedGraphics.DrawLine(borderPen,
                            new PointF(boxRectangle.X + boxRectangle.Width / 2, boxRectangle.Y),
                            new PointF(boxRectangle.X + boxRectangle.Width / 2, boxRectangle.Y + boxRectangle.Height));
                    }
                    else if (borderStyle == ResourceStrings.gp(1812805445))
                    {
                        // Horizontal line through the vertical centre; with a zero-height
                        // rectangle it lies exactly on Y, which DrawBorders relies on.
                        mixedGraphics.DrawLine(borderPen,
                            new PointF(boxRectangle.X, boxRectangle.Y + boxRectangle.Height / 2),
                            new PointF(boxRectangle.X + boxRectangle.Width, boxRectangle.Y + boxRectangle.Height / 2));
                    }
                }
            }

            public void DrawBox(AlveZaPrinterSettings printerSettings, float top, float height, MixedGraphics mixedGraphics)
            {
                // The box starts height above the element's top and grows by the same amount, so
                // its bottom stays where it was. For example, Top2 100, top 0, height 20 and
                // Height2 50 give a box from 80 with height 70, still ending at 150.
                var boxRectangle = printerSettings.BoxF(Left2, Top2 + top - height, Width2, Height2 + height);

                // The fill uses the element's age colour and FormatString2 as the shape style; the
                // outline is drawn there only when BorderSides has the value tested just below.
                DrawShape(printerSettings, top, mixedGraphics, boxRectangle, age, FormatString2);

                // That value means DrawShape has already outlined the whole shape, so adding side
                // lines would draw it twice.
                if (BorderSides == ResourceStrings.gp(1812804492)) return;
                // If FormatString2 contains this value, no side borders are drawn either.
                if (FormatString2?.Contains(ResourceStrings.gp(1812805266)) == true) return;
                DrawBorders(printerSettings, top, mixedGraphics, boxRectangle);
            }

            /// <summary>
            /// Draws the borders named in BorderSides. One value outlines the whole shape with no
            /// fill, another draws nothing, and any other value is searched for side markers, each
            /// of which adds one straight line.
            /// </summary>
            private void DrawBorders(AlveZaPrinterSettings printerSettings, float top, MixedGraphics mixedGraphics, RectangleF boxRectangle)
            {
                var borderSides = BorderSides;
                if (borderSides == ResourceStrings.gp(1812804492))
                {
                    DrawShape(printerSettings, top, mixedGraphics, boxRectangle, Color.Transparent, FormatString2);
                    return;
                }
                if (borderSides == ResourceStrings.gp(1812803604)) return;

                //Draw each selected side as a separate line
                var areaThickness = ReadWidthAttribute() / 100f;
                if (BorderSides.Contains(ResourceStrings.gp(1812804774)))
                {
                    // The top edge is drawn with a zero-height rectangle and the horizontal line
                    // style, which puts the line exactly on boxRectangle.Y.
                    DrawShape(printerSettings, top, mixedGraphics, 
                        new RectangleF(boxRectangle.X - areaThickness / 2, boxRectangle.Y, 
                                        boxRectangle.Width + areaThickness, 0), 
                        Color.Transparent, ResourceStrings.gp(1812805445));
                }

                if (BorderSides.Contains(ResourceStrings.gp(1812804780)))
                {
                    // The bottom edge uses the same zero-height trick at Y plus Height.
                    DrawShape(printerSettings, top, mixedGraphics, 
                        new RectangleF(boxRectangle.X - areaThickness / 2, boxRectangle.Y + boxRectangle.Height,
                                        boxRectangle.Width + areaThickness, 0), 
                        Color.Transparent, ResourceStrings.gp(1812805445));
                }
                if (BorderSides.Contains(ResourceStrings.gp(1812804752)))
                {
                    // Vertical sides use a zero-width rectangle with the vertical line style, so
                    // the line falls on the given X.
                    DrawShape(printerSettings, top, mixedGraphics,
                                    new RectangleF(boxRectangle.X, boxRectangle.Y - areaThickness / 2,
                                                    0, boxRectangle.Height + areaThickness),
                                    Color.Transparent, ResourceStrings.gp(1812805460));
                }
                if (BorderSides.Contains(ResourceStrings.gp(1812804744)))
                {
                    DrawShape(printerSettings, top, mixedGraphics,
                        new RectangleF(boxRectangle.X + boxRectangle.Width, boxRectangle.Y - areaThickness / 2,
                                            0, boxRectangle.Height + areaThickness), 
                        Color.Transparent, ResourceStrings.gp(1812805460));
                }
            }

            public void DrawChart(AlveZaPrinterSettings printerSettings, float top, string schema, string chartData, MixedGraphics mixedGraphics)
            {
                if (!Visible2 || !mixedGraphics.HasGraphics) { return; }

                // The schema is read before the data so that column types come from the schema
                // rather than being guessed from the XML text. The reader settings reject DTDs and
                // resolve no external resources.
                var xmlDataSet = new DataSet();
                var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                var sr = new StringReader(schema);
                xmlDataSet.ReadXmlSchema(XmlReader.Create(sr, readerSettings));
                var srData = new StringReader(chartData);
                xmlDataSet.ReadXml(XmlReader.Create(srData, readerSettings));
                var rec = printerSettings.BoxF(Left2, Top2 + top, Width2, Height2);

                var chartKind = ChartKind;
                // ChartKind picks the sparkline or full chart renderer; any other kind draws no
                // chart but still gets its borders below.
                if (chartKind == ResourceStrings.gp(1812805279))
                {
                    Sparkline.Draw(rec, xmlDataSet, Attributes, mixedGraphics, printerSettings.LineHeight, printerSettings.FontHelper);
                }
                else if (chartKind == ResourceStrings.gp(1812805263))
                {
                    Chart.Draw(rec, xmlDataSet, Attributes, mixedGraphics, printerSettings.LineHeight, printerSettings.FontHelper);
                }

                DrawBorders(printerSettings, top, mixedGraphics, rec);
            }

            public void DrawItem(AlveZaPrinterSettings printerSettings, float top,  MixedGraphics mixedGraphics)
            {
                // Draws only the borders of a plain item, at its position shifted by the section's
                // top.
                DrawBorders(printerSettings, top, mixedGraphics, printerSettings.BoxF(Left2, Top2 + top, Width2, Height2));
            }

            /// <summary>
            /// With NoWrap set, text stays on one line, so the test is its width against the box
            /// width; otherwise the width is fixed and the wrapped height is compared with the box
            /// height.
            /// </summary>
            private bool FitsWithin(RectangleF rec, string value, MixedGraphics mixedGraphics,
                DevExpress.Drawing.DXFont font, StringFormat stringFormat)
            {
                if ((stringFormat.FormatFlags & StringFormatFlags.NoWrap)
                    == StringFormatFlags.NoWrap)
                {
                    var size = mixedGraphics.MeasureString(value, font,
                        new SizeF(int.MaxValue, rec.Height), stringFormat, out _, out _);

                    return size.Width <= rec.Width;
                }

                var size2 = mixedGraphics.MeasureString(value, font,
                    new SizeF(rec.Width, int.MaxValue), stringFormat, out _, out _);

                return size2.Height <= rec.Height;
            }

            /// <summary>
            /// Returns the largest font size at which value fits the element's padded box. It tries
            /// the current size first, then whole points downward, and then tenths of a point
            /// between a fitting size and one point above it.
            /// </summary>
            internal float FitFontSize(AlveZaPrinterSettings printerSettings, 
                string value, MixedGraphics mixedGraphics, DevExpress.Drawing.DXFont font,
                StringFormat stringFormat)
            {
                // With no graphics or empty text nothing can be measured, so the given size is
                // kept.
                if (!mixedGraphics.HasGraphics || value == string.Empty) { return font.Size; }

                var rec = printerSettings.BoxF(Left2 + PaddingLeft2,
                    Top2 + PaddingTop, Width2 - PaddingRight - PaddingLeft2,
                    Height2 - PaddingTop - PaddingBottom);
                
                if (FitsWithin(rec, value, mixedGraphics, font, stringFormat))
                {
                    return font.Size;
                }

                var maxSize = font.Size;
                // Sizes from one below the original down to 2 are tried; if none fits, the
                // original size is returned rather than an unreadable one.
                for (var newFontSize = font.Size - 1; newFontSize > 1; newFontSize--)
                {
                    font = printerSettings.FontHelper.CreateFont(font.Name, newFontSize, FontStyle, GraphicsUnit.Point);
                    if (FitsWithin(rec, value, mixedGraphics, font, stringFormat))
                    {
                        //Try the sizes up to one point larger, in 0.1 steps
                        for (var fineFontSize = newFontSize + 1; fineFontSize >= newFontSize; fineFontSize -= 0.1f)
                        {
                            font = printerSettings.FontHelper.CreateFont(font.Name, fineFontSize, FontStyle, GraphicsUnit.Point);
                            if (FitsWithin(rec, value, mixedGraphics, font, stringFormat))
                            {
                                return font.Size;
                            }
                        }
                    }
                }

                return maxSize;
            }

            private StringFormat CreateStringFormat()
            {
                // Starts from a copy of the typographic format so that the shared
                // GenericTypographic instance is never changed.
                var stringFormat = new StringFormat(StringFormat.GenericTypographic)
                {
                    Trimming = StringTrimming.Character
                };
                // Clearing NoClip makes text that overflows its box be clipped at the edge.
                stringFormat.FormatFlags &= ~StringFormatFlags.NoClip;

                // Non-condensed text stays on a single line, so FitsWithin checks its width.
                // Condensed text may wrap, and LineLimit shows only whole lines, so FitsWithin
                // checks its height.
                if (!Condensed)
                {
                    stringFormat.FormatFlags |= StringFormatFlags.NoWrap;
                    stringFormat.FormatFlags &= ~StringFormatFlags.LineLimit;
                }
                else
                {
                    stringFormat.FormatFlags |= StringFormatFlags.LineLimit;
                }
                return stringFormat;
            }

            /// <summary>
            /// Despite the name, this returns a font size: the one chosen by FitFontSize for this
            /// element's font and format, or float.MaxValue for empty text.
            /// </summary>
            internal float MeasureTextHeight(AlveZaPrinterSettings printerSettings,
                string value, MixedGraphics mixedGraphics, ControlProperties control)
            {
                if (value == string.Empty) return float.MaxValue;

                string areaStyle = null;
                // The control's font is used when the control supplies one; otherwise the
                // element's own font name, size and style are used to build it.
                var font = (DevExpress.Drawing.DXFont)(control?.GetFont(FontName2, FontSize3, FontStyle, ref areaStyle, printerSettings.FontHelper)
                    ?? (System.Drawing.Font)printerSettings.FontHelper.CreateFont(FontName2, FontSize3, FontStyle, GraphicsUnit.Point));
                if (Condensed)
                {
                    // In condensed mode, backslashes act as line breaks, so they must be converted
                    // before the wrapped height is measured.
                    value = ReplaceBackslashes(value);
                }
                return FitFontSize(printerSettings, value, mixedGraphics, font, CreateStringFormat());
            }

            /// <summary>
            /// For locked fields, returns how far the content overflows: a text measurement from
            /// DrawField, or the extra height of an image or PDF. Unlocked fields and other value
            /// types return 0.
            /// </summary>
            internal float MeasureContentHeight(AlveZaPrinterSettings printerSettings,
                object value, string dataType, ControlProperties control)
            {
                if (IsLocked)
                {
                    if (value is string)
                    {
                        if (printerSettings.UseDevExpress)
                        {
                            // The PDF graphics is created once from an empty document and kept in
                            // pdfGraphicsCache, so later measurements reuse it instead of building
                            // a new processor each time.
                            if (pdfGraphicsCache == null)
                            {
                                var processor = new PdfDocumentProcessor();
                                processor.CreateEmptyDocument();
                                pdfGraphicsCache = processor.CreateGraphics();
                            }

                            var pdfGraphics = new MixedGraphics(null, pdfGraphicsCache, MixedGraphics.RenderModes.Pdf, printerSettings.IsPrintable);
                            pdfGraphics.PageUnit = GraphicsUnit.Inch;
                            return DrawField(printerSettings, 0d, value as string, dataType, pdfGraphics, control, false, int.MaxValue);
                        }

                        // A 1 by 1 bitmap is used only as a measuring surface. Its resolution is
                        // taken from the printer offsets so that inch-based measurements match the
                        // output device.
                        var bm = new Bitmap(1, 1);
                        bm.SetResolution(printerSettings.GetWidthOffset(), printerSettings.GetHeightOffset());
                        using (var g = System.Drawing.Graphics.FromImage(bm))
                        {
                            g.PageUnit = GraphicsUnit.Inch;
                            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

                            var mixedGraphics = new MixedGraphics(g, null, MixedGraphics.RenderModes.Gdi, printerSettings.IsPrintable);
                            mixedGraphics.PageUnit = GraphicsUnit.Inch;
                            return DrawField(printerSettings, 0d, value as string, dataType, mixedGraphics, control, false, int.MaxValue);
                        }
                    }

                    if (value is ImageBytes imageBytes)
                    {
                        float extraHeight;
                        if (imageBytes.xx == ImageCodec.ImageFormat2.Pdf)
                        {
                            // PDF page heights are in points, 1/72 inch; dividing by 0.72 gives
                            // hundredths of an inch, so a 792-point page becomes 1100.
                            var pdfHeight = (float)(LoadPdfState(imageBytes.xw).Document.Pages[0].BleedBox.Height / 0.72);
                            extraHeight = pdfHeight > Height2 ? pdfHeight - Height2 : 0f;
                        }
                        else
                        {
                            var image = imageBytes.ToImage();
                            // Pixels times 100 divided by resolution gives hundredths of an inch.
                            // For example, 300 px at 150 dpi gives 200.
                            extraHeight = Height2 < image.Height * 100f / printerSettings.GetHeightOffset()
                                ? image.Height * 100 / printerSettings.GetHeightOffset() - Height2
                                : 0f;
                        }

                        if (extraHeight != 0f)
                        {
                            // An auto-height field grows by the whole overflow.
                            if (AutoHeight)
                            {
                                return extraHeight;
                            }

                            // For a fixed-height field, overflow counts in full for top-aligned
                            // content and by half for centred content; any other alignment leaves
                            // 0.
                            var lineAlignment = CreateStringFormat().LineAlignment;
                            if (lineAlignment == StringAlignment.Near)
                            {
                                return extraHeight;
                            }
                            if (lineAlignment == StringAlignment.Center)
                            {
                                return extraHeight / 2f;
                            }
                        }
                    }
                }

                return 0f;
            }

            private static string ReplaceBackslashes(string value)
            {
                // Each backslash becomes a newline, so "a\b" measures as two lines.
                return value.Replace('\\', '\n');
            }

            /// <summary>
            /// Blanks a numeric string by sign or zero-ness, depending on the format. A minus
            /// anywhere in the string counts as negative. Text with no digits at all is returned
            /// unchanged. For example, "-0.00" has a minus and zeros but no non-zero digit.
            /// </summary>
            private static string ApplyNumberFormat(string value, string format)
            {
                var hasNonZeroDigit = false;
                var hasMinus = false;
                var hasZero = false;
                foreach (var c in value)
                {
                    if (c >= '1' && c <= '9')
                    {
                        hasNonZeroDigit = true;
                    }
                    else if (c == '-')
                    {
                        hasMinus = true;
                    }
                    else if (c == '0')
                    {
                        hasZero = true;
                    }
                }

                if (!hasZero && !hasNonZeroDigit)
                {
                    return value;
                }

                // This format blanks any value containing a minus.
                if (format == ResourceStrings.gp(1812805307))
                {
                    return hasMinus ? string.Empty : value;
                }
                // Keeps only positive non-zero values; "-0.00" and "0" are both blanked.
                if (format == ResourceStrings.gp(1812805284))
                {
                    return !hasMinus && hasNonZeroDigit ? value : string.Empty;
                }
                // Keeps any value with a non-zero digit, whatever its sign, so "0.00" is blanked.
                if (format == ResourceStrings.gp(1812805119))
                {
                    return hasNonZeroDigit ? value : string.Empty;
                }
                // Keeps only negative non-zero values.
                if (format == ResourceStrings.gp(1812805342))
                {
                    return hasMinus && hasNonZeroDigit ? value : string.Empty;
                }
                // The reverse of the positive-only case: it blanks positive non-zero values and
                // keeps zeros and negatives.
                if (format == ResourceStrings.gp(1812805360))
                {
                    return !hasMinus && hasNonZeroDigit ? string.Empty : value;
                }

                return value;
            }

            internal static string NormalizeText(string text)
            {
                // The two replacements run in order, so the second also sees any text produced by
                // the first.
                return text.Replace(ResourceStrings.gp(1812805345), ResourceStrings.gp(1812805356))
                    .Replace(ResourceStrings.gp(1812805140), ResourceStrings.gp(1812805127));
            }
        }
    }
}
