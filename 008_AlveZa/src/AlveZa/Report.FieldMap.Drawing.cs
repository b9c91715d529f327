/*
 * Draws a field-map element's fill, outline and side borders onto a MixedGraphics surface, renders
 * chart-style data, and measures text and locked content so the element can be sized. DrawElement
 * computes the box through settings.BoxF and passes it to DrawShape, using FormatMask as the shape
 * name. It then falls back to DrawBorderSides, which issues one zero-height "Horiz" or zero-width
 * "Vert" DrawShape call per side letter. MeasureTextHeight builds a font and a StringFormat, and
 * FitFontSize then lowers the size until TextFits passes. MeasureContentHeight returns how far a
 * locked string or image extends beyond BoxHeight.
 */
using DevExpress.Drawing;
using DevExpress.Pdf;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;

namespace AlveZa
{
    public partial class Report
    {
        internal sealed partial class FieldMap
        {
            /// <summary>
            /// Returns without drawing when the element is hidden or the surface has no graphics. A
            /// null shape is drawn as "Rect", and unrecognised shape names draw nothing.
            /// </summary>
            public void DrawShape(AlveZaPrinterSettings settings, float currentPrintTop, MixedGraphics g, RectangleF rect, Color fillColor, string shape)
            {
                Pen p;
                float[] pattern;
                int i;
                if (!IsVisible)
                    return;

                if (g.HasGraphics)
                {
                    var BorderColor = Options.GetOrDefault("Frame.BorderColor", StringLookup.gp(1335165058));
                    Options.GetOrDefault("BorderStyle", StringLookup.gp(1335173478));
                    // The setting is stored in hundredths, so 50 gives a pen width of 0.5. A zero
                    // result falls back to defaultLineWidth.
                    float pen = ReadFloatSetting() / 100f;
                    if (pen == 0f)
                        pen = defaultLineWidth;
                    // A null BorderColor option falls back to DefaultForeColor. Otherwise
                    // ColorHelper converts the option text, given the option name and the element
                    // id.
                    p = new Pen((BorderColor != null) ? ColorHelper.GetColor("Frame.BorderColor", BorderColor, GetIdString()) : DefaultForeColor, pen);
                    // Inset alignment keeps the stroke inside the outline rather than centred on
                    // it.
                    p.Alignment = PenAlignment.Inset;
                    if (borderDashStyle != DashStyle.Solid)
                    {
                        p.DashStyle = borderDashStyle;
                        // GDI+ scales dash lengths by the pen width, so this floor keeps a dashed
                        // pattern from collapsing on very thin pens.
                        p.Width = Math.Max(p.Width, 0.002f);
                        if (settings.UseDevExpress)
                        {
                            // For the DevExpress output every dash and gap entry is halved, so the
                            // built-in Dash pattern {3,1} becomes {1.5,0.5}.
                            pattern = new float[p.DashPattern.Length];
                            for (i = 0; i < pattern.Length; ++i)
                            {
                                pattern[i] = p.DashPattern[i] / 2f;
                            }
                            p.DashPattern = pattern;
                        }
                    }

                    switch (shape)
                    {
                            case null:
                            case "Rect":
                                // A new brush is created for each fill, and a Transparent fill
                                // colour skips filling entirely.
                                if (fillColor != Color.Transparent)
                                    g.FillRectangle(new SolidBrush(fillColor), rect.X, rect.Y, rect.Width, rect.Height);
                                // The outline is drawn here only when Borders equals this
                                // looked-up value. Other Borders values are left to
                                // DrawBorderSides.
                                if (Borders == StringLookup.gp(1335180450))
                                    g.DrawRectangle(p, rect.X, rect.Y, rect.Width, rect.Height);
                                break;
                            case "RndRect":
                                // Each arc's bounding square has side r, so corners curve with
                                // radius r/2. For a 2 by 1 box, r is 0.2 and each corner radius is
                                // 0.1.
                                var r = Math.Min(rect.Height, rect.Width) * .2f;
                                var gp1 = new GraphicsPath();
                                var s = new SizeF(r, r);
                                var rect1 = new RectangleF(rect.Location, s);
                                // The arcs go clockwise from top-left (180°) through top-right,
                                // bottom-right and bottom-left, and the path joins consecutive
                                // arcs with straight edges. CloseFigure adds the final left edge.
                                gp1.AddArc(rect1, 180, 90);
                                rect1.X = rect.Right - r;
                                gp1.AddArc(rect1, 270, 90);
                                rect1.Y = rect.Bottom - r;
                                gp1.AddArc(rect1, 0, 90);
                                rect1.X = rect.Left;
                                gp1.AddArc(rect1, 90, 90);
                                gp1.CloseFigure();
                                if (fillColor != Color.Transparent)
                                    g.FillPath(new SolidBrush(fillColor), gp1);
                                if (Borders == StringLookup.gp(1335180450))
                                    g.DrawPath(p, gp1);
                                break;
                            case "Ellipse":
                                if (fillColor != Color.Transparent)
                                    g.FillEllipse(new SolidBrush(fillColor), rect);
                                if (Borders == StringLookup.gp(1335180450))
                                    g.DrawEllipse(p, rect);
                                break;
                            case "Triangle":
                                // The apex sits at the top centre and the base runs along the
                                // bottom edge.
                                var pts = new PointF[] {
                                    new PointF(rect.X + rect.Width / 2, rect.Y),
                                    new PointF(rect.X, rect.Y + rect.Height),
                                    new PointF(rect.X + rect.Width, rect.Y + rect.Height)
                                };
                                if (fillColor != Color.Transparent)
                                    g.FillPolygon(new SolidBrush(fillColor), pts);
                                if (Borders == StringLookup.gp(1335180450))
                                    g.DrawPolygon(p, pts);
                                break;
                            // "Cross" draws only the diagonal from top-right to bottom-left, while
                            // "DBlSlash" draws the opposite diagonal from top-left to
                            // bottom-right.
                            case "Cross":
                                g.DrawLine(p, new PointF(rect.X + rect.Width, rect.Y), new PointF(rect.X, rect.Y + rect.Height));
                                break;
                            case "DBlSlash":
                                g.DrawLine(p, new PointF(rect.X, rect.Y), new PointF(rect.X + rect.Width, rect.Y + rect.Height));
                                break;
                            // The line runs through the horizontal centre. With the zero-width
                            // rectangles DrawBorderSides passes, that centre is exactly rect.X.
                            case "Vert":
                            g.DrawLine(p, new PointF(rect.X + rect.Width / 2, rect.Y), new PointF(rect.X + rect.Width / 2, rect.Y + rect.Height));
                                    break;
                            case "Horiz":
                                g.DrawLine(p, new PointF(rect.X, rect.Y + rect.Height / 2), new PointF(rect.X + rect.Width, rect.Y + rect.Height / 2));
                                break;
                            default:
                                break;
                    }
                }
                
            }
            /// <summary>
            /// The box grows upward by padding while its bottom stays put. With Top 1,
            /// currentPrintTop 2, padding 0.1 and BoxHeight 0.5, BoxF receives y 2.9 and height
            /// 0.6, so the bottom remains at 3.5.
            /// </summary>
            public void DrawElement(AlveZaPrinterSettings settings, float currentPrintTop, float padding, MixedGraphics g)
            {
                RectangleF r;
                r = settings.BoxF(Left, Top + currentPrintTop - padding, BoxWidth, BoxHeight + padding);
                DrawShape(settings, currentPrintTop, g, r, BackColor2, this.FormatMask);

                // When FormatMask contains this looked-up marker, per-side borders are skipped and
                // only the shape drawn above appears.
                if (Borders != StringLookup.gp(1335180450))
                {
                    if ((FormatMask == null) || !(FormatMask.Contains(StringLookup.gp(1335175086))))
                    {
                        DrawBorderSides(settings, currentPrintTop, g, r);
                    }
                }
                
            }


            /// <summary>
            /// Each of the letters T, B, L and R found anywhere in Borders adds one line, so "TB"
            /// draws the top and bottom. "None" draws nothing, and the looked-up value outlines the
            /// whole shape without a fill.
            /// </summary>
            private void DrawBorderSides(AlveZaPrinterSettings settings, float currentPrintTop, MixedGraphics g, RectangleF r)
            {
                float pen;
                string borders = Borders;
                if (borders == StringLookup.gp(1335180450))
                {
                    DrawShape(settings, currentPrintTop, g, r, Color.Transparent, FormatMask);
                    return;
                }
                if (borders == "None")
                    return;
                // Unlike DrawShape, a zero value here is not replaced by defaultLineWidth, so a
                // zero setting gives the lines no extension.
                pen = ReadFloatSetting() / 100;
                if (Borders.Contains("T"))
                    DrawShape(settings, currentPrintTop, g, new RectangleF(r.X - pen / 2, r.Y, r.Width + pen, 0), Color.Transparent, "Horiz");
                if (Borders.Contains("B"))
                    DrawShape(settings, currentPrintTop, g, new RectangleF(r.X - pen / 2, r.Y + r.Height, r.Width + pen, 0), Color.Transparent, "Horiz");
                if (Borders.Contains("L"))
                    DrawShape(settings, currentPrintTop, g, new RectangleF(r.X, r.Y - pen / 2, 0, r.Height + pen), Color.Transparent, "Vert");
                if (Borders.Contains("R"))
                    DrawShape(settings, currentPrintTop, g, new RectangleF(r.X + r.Width, r.Y - pen / 2, 0, r.Height + pen), Color.Transparent, "Vert");
            }

            /// <summary>
            /// Each call builds a fresh DataSet, reading the schema before the data so columns get
            /// their declared types. An unknown DisplayMode draws no data, but the border sides are
            /// still drawn.
            /// </summary>
            public void DrawData(AlveZaPrinterSettings settings, float currentPrintTop, string schemaXml, string dataXml, MixedGraphics g)
            {
                if (!IsVisible || !g.HasGraphics)
                    return;

                DataSet ds = new DataSet();
                StringReader sr = new StringReader(schemaXml);
                ds.ReadXmlSchema(sr);
                StringReader sr1 = new StringReader(dataXml);
                ds.ReadXml(sr1);

                // This box has no padding extension, unlike the one built in DrawElement.
                RectangleF r = settings.BoxF(Left, Top + currentPrintTop, BoxWidth, BoxHeight);
                switch (DisplayMode)
                {
                    case "Sparkline":
                        // The cast requires Options to be a Dictionary<string, string> at runtime.
                        Sparkline.Draw(r, ds, (Dictionary<string, string>)Options, g, settings.scaleFactor, settings.fontHelper);
                        break;
                    case "BusinessChart":
                        Chart.Draw(r, ds, (Dictionary<string, string>)Options, g, settings.scaleFactor, settings.fontHelper);
                        break;

                }

                DrawBorderSides(settings, currentPrintTop, g, r);
            }

            /// <summary>
            /// Draws only the border sides, with v as the vertical print offset added to Top.
            /// </summary>
            public void Draw(AlveZaPrinterSettings settings, float v, MixedGraphics g)
            {
                DrawBorderSides(settings, v, g, settings.BoxF(Left, Top + v, BoxWidth, BoxHeight));
            }

            /// <summary>
            /// When the format has NoWrap, text is measured on one unbounded line and its width is
            /// compared. Otherwise it is wrapped at the box width and its height is compared.
            /// </summary>
            private bool TextFits(RectangleF r, string value, MixedGraphics g, DXFont font, StringFormat sf) {

                if ((sf.FormatFlags & StringFormatFlags.NoWrap) == StringFormatFlags.NoWrap)
                {
                    var maxWidth = new SizeF(int.MaxValue, r.Height);
                    var size = g.MeasureString(value, font, maxWidth, sf, out var charactersFitted, out var linesFilled);
                    return size.Width <= r.Width;
                }
                else
                {
                    var maxSize = new SizeF(r.Width, int.MaxValue);
                    return g.MeasureString(value, font, maxSize, sf, out var linesFilled, out var charactersFitted).Height <= r.Height;
                }
            }

            /// <summary>
            /// Returns the original size when there is no graphics surface or the text is empty.
            /// The same size comes back when nothing above 1 point fits.
            /// </summary>
            internal float FitFontSize(AlveZaPrinterSettings settings, string controlname, MixedGraphics g, DXFont font, StringFormat sf)
            {
                if (!g.HasGraphics || (controlname == string.Empty))
                    return font.Size;
                RectangleF r = settings.BoxF(Left + PaddingLeft, Top + PaddingTop, BoxWidth - this.LeftPadding - PaddingLeft, this.BoxHeight - PaddingTop - BottomPadding);

                if (TextFits(r, controlname, g, font, sf))
                    return font.Size;
                var result = font.Size;
                // Steps down one point at a time. On the first whole size that fits, the inner
                // loop rescans from one point above it in 0.1 steps and returns the first fitting
                // size. For example, with 12 and 11 failing and 10 fitting, it tries 11.0, 10.9
                // and so on.
                for (float f = font.Size - 1F; f > 1F; f--)
                {
                    // Each new font reuses the previous font's name, so the family carries through
                    // every step.
                    font = (DXFont)settings.fontHelper.CreateFont(font.Name, f, this.FontStyle, GraphicsUnit.Point);
                    if (TextFits(r, controlname, g, font, sf))
                    {
                        for (float i = f + 1; i >= f; i -= 0.1f)
                        {
                            font = (DXFont)settings.fontHelper.CreateFont(font.Name, i, this.FontStyle, GraphicsUnit.Point);
                            if (TextFits(r, controlname, g, font, sf)) 
                                return font.Size;
                        }
                    }
                }
                return result;
            }

            /// <summary>
            /// Starts from GenericTypographic with character trimming and clears NoClip so text may
            /// draw past its box. TextFits later chooses its measuring mode from the NoWrap flag
            /// set here.
            /// </summary>
            private StringFormat CreateStringFormat()
            {
                var sf = new StringFormat(StringFormat.GenericTypographic)
                {
                    Trimming = StringTrimming.Character,
                };
                sf.FormatFlags &= ~StringFormatFlags.NoClip;
                if (!UseWordWrap)
                {
                    sf.FormatFlags |= StringFormatFlags.NoWrap;
                    // Without word wrap the text stays on one line and LineLimit is cleared. With
                    // wrapping, LineLimit shows only whole lines.
                    sf.FormatFlags &= ~StringFormatFlags.LineLimit;
                }
                else
                {
                    sf.FormatFlags |= StringFormatFlags.LineLimit;
                }

                return sf;
            }


            internal float MeasureTextHeight(AlveZaPrinterSettings settings, string controlname, MixedGraphics g, ControlProperties cp)
            {
                // Empty text yields float.MaxValue rather than a measurement.
                if (controlname == string.Empty)
                    return float.MaxValue;


                string newFont = null;
                // The ControlProperties font is used when cp is present and returns a font.
                // Otherwise fontHelper creates one from the element's own family, size and style.
                // The newFont output is not read afterwards.
                var font = (DXFont)(cp?.GetFont(this.FontFamilyName, this.FontSize, this.FontStyle, ref newFont, settings.fontHelper) ??
                     settings.fontHelper.CreateFont(this.FontFamilyName, this.FontSize, this.FontStyle, GraphicsUnit.Point)) ;

                if (UseWordWrap)
                {
                    // Backslashes become line breaks only when wrapping, so single-line text is
                    // measured with them as literal characters.
                    controlname = ConvertLineBreaks(controlname);
                }

                // The value returned is FitFontSize's result, which is a font size in points.
                return FitFontSize(settings, controlname, g, font, CreateStringFormat());
            }

            /// <summary>
            /// Only locked elements are measured. Strings are rendered onto a measuring surface at
            /// offset 0 with an unbounded limit, and images report their overflow past BoxHeight.
            /// </summary>
            internal float MeasureContentHeight(AlveZaPrinterSettings settings, object value, string format, ControlProperties cp)
            {
                MixedGraphics g;
                float extra;
                if (IsLocked)
                {
                    if (value is string)
                    {
                        if (settings.UseDevExpress)
                        {
                            // The PDF processor and its graphics are created on first use and kept
                            // in fields, so later calls reuse the same empty document.
                            if (pdfGraphics == null)
                            {
                                pdfProcessor = new PdfDocumentProcessor();
                                pdfProcessor.CreateEmptyDocument();
                                pdfGraphics = pdfProcessor.CreateGraphics();
                            }
                            g = new MixedGraphics(null, pdfGraphics, MixedGraphics.RenderModes.Pdf, settings.isPreviewOnly);
                            g.PageUnit = GraphicsUnit.Inch;
                            return Render(settings, 0d, value as string, format, g, cp, false, int.MaxValue);
                        }
                        // A 1×1 bitmap is enough to obtain a Graphics for measuring. Its
                        // resolution comes from the printable width and height, and the Graphics
                        // is disposed after rendering.
                        var bitmap = new Bitmap(1, 1);
                        bitmap.SetResolution(settings.GetPrintableWidth(), settings.GetPrintableHeight());
                        using (var graphics = Graphics.FromImage(bitmap))
                        {
                            graphics.PageUnit = GraphicsUnit.Inch;
                            graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                            g = new MixedGraphics(graphics, null, MixedGraphics.RenderModes.Gdi, settings.isPreviewOnly);
                            g.PageUnit = GraphicsUnit.Inch;
                            return Render(settings, 0d, value as string, format, g, cp, false, int.MaxValue);
                        }
                    }
                    if (value is ImageBytes)
                    {
                        var image = value as ImageBytes;
                        if (image.ImageKind == FileSignatures.ContentKind.Pdf)
                        {
                            // PDF page sizes are in points (1/72 inch), so dividing by 0.72 gives
                            // hundredths of an inch. A 792-point first page becomes 1100, and
                            // against a BoxHeight of 1000 the extra is 100.
                            float pdfHeight = (float)(LoadDocumentState(image.ImageData).Document.Pages[0].BleedBox.Height / 0.72);
                            extra = pdfHeight > BoxHeight ? pdfHeight - BoxHeight : 0f;
                        }
                        else
                        {
                            var picture = image.ToImage();
                            // The pixel height is scaled by 100 over the printable height. A
                            // 600-pixel picture with a printable height of 300 gives 200, so a
                            // BoxHeight of 150 yields an extra of 50.
                            extra = BoxHeight < picture.Height * 100f / settings.GetPrintableHeight() ? picture.Height * 100f / settings.GetPrintableHeight() - BoxHeight : 0f;
                        }
                        if (extra != 0f)
                        {
                            if (IsTableCell)
                                return extra;
                            // CreateStringFormat never sets LineAlignment, so this is whatever
                            // GenericTypographic carries. A Far alignment would fall through to
                            // return 0.
                            var alignment = CreateStringFormat().LineAlignment;
                            if (alignment == StringAlignment.Near)
                                return extra;
                            if (alignment == StringAlignment.Center)
                                return extra / 2f;
                        }
                    }
                }
                // Also reached for unlocked elements, for values that are neither strings nor
                // ImageBytes, and when nothing overflows.
                return 0f;
            }


            /// <summary>
            /// When multiline, turns each backslash into a line break for StringFormat.
            /// </summary>
            private static string ConvertLineBreaks(string str)
            {
                return str.Replace('\\','\n');
            }

            /// <summary>
            /// Only 1 to 9 count as significant digits, so "0.00" is treated as zero. A hyphen
            /// anywhere counts as a minus, so "1-2" is treated as negative.
            /// </summary>
            private static string FormatNumber(string value, string option)
            {
                bool hasDigit = false;
                bool hasMinus = false;
                bool hasZero = false;

                foreach (var ch in value)
                {
                    if (ch >= '1' && ch <= '9')
                        hasDigit = true;
                    else if (ch == '-')
                        hasMinus = true;
                    else if (ch == '0')
                        hasZero = true;
                }

                // If there's no numbers, it doesn't matter anyway
                if (!hasZero && !hasDigit)
                    return value;

                // HideIfNegative blanks any value containing a minus. ShowWhenPositive keeps any
                // nonzero value, including negative ones.
                if (option == ControlProperties.HideIfNegative)
                    return hasMinus ? string.Empty : value;
                // This option keeps only nonzero values without a minus. The one checked below
                // keeps only nonzero values with a minus.
                if (option == StringLookup.gp(1335175136))
                    return !hasMinus && hasDigit ? value : string.Empty;
                if (option == ControlProperties.ShowWhenPositive)
                    return hasDigit ? value : string.Empty;
                if (option == StringLookup.gp(1335175130))
                    return hasMinus && hasDigit ? value : string.Empty;
                // ShowWhenNegative blanks only nonzero values without a minus, so zero and
                // negative values stay visible. Unrecognised options return the value unchanged.
                if (option == ControlProperties.ShowWhenNegative)
                {
                    if (!hasMinus && hasDigit)
                        return string.Empty;
                    else
                        return value;
                }
                return value;
            }

            /// <summary>
            /// The two replacements run in sequence, so the second one also sees any text produced
            /// by the first.
            /// </summary>
            internal static string NormalizeText(string text)
            {
                return text.Replace(StringLookup.gp(1335174973), StringLookup.gp(1335174952)).Replace(StringLookup.gp(1335174928), StringLookup.gp(1335174915));
            }
        }
    }
}
