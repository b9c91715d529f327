/*
 * Renders one report field and reports how far it grew vertically. The method first handles
 * visibility and cleans up the text. It then picks the alignment, font, colours and hyperlink.
 * When a graphics surface exists, it measures the text, may enlarge the box for locked fields, and
 * draws the background, the text and the borders. For PDF output it also records link areas and
 * accessibility tag regions. The static helpers at the end load PDF bytes into a document state,
 * which `RenderPage` then draws at a given location. Rich text is rendered through this path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DevExpress.Drawing;
using DevExpress.Pdf;
using DevExpress.Pdf.Drawing;
using DevExpress.Pdf.Native;
using AlveZa.Controls;
using AlveZa.ReportDesignLibrary;

namespace AlveZa {
    public partial class Report {

        internal sealed partial class FieldMap {

            /// <summary>
            /// Returns the extra height needed below the field, scaled by 100. It returns 0 when
            /// the field is hidden, when it is drawn as a barcode or gauge, or when there is no
            /// graphics surface. With `draw` false, the text is only measured, so the growth can be
            /// known before anything is painted.
            /// </summary>
            public float Render(AlveZaPrinterSettings settings, double offsetY, string text, string format, MixedGraphics graphics,
                     ControlProperties properties, bool draw, float maxHeight) {
                // The height limit can never extend past the value from `settings.End()`, even if
                // the caller passes something larger.
                maxHeight = Math.Min(maxHeight, settings.End());

                // A hidden field stops here, before any measuring or drawing, and reports no
                // growth. When `properties` is null, only the field's own `IsVisible` flag
                // decides.
                if (!IsVisible || properties != null && !properties.GetVisible()) {
                    return 0f;
                }

                // One marker string is stripped before the text type is detected, so it cannot
                // affect plain versus rich classification.
                text = text.Replace(StringLookup.Get(1335174923), string.Empty);
                // `GetTextType` takes the text by ref and may change it. The type it returns
                // decides, throughout the method, whether the rich-text or plain-text path is
                // used.
                var textType = RichText.GetTextType(ref text);
                var stringFormat = CreateStringFormat();
                // Line breaks are converted only for plain text with word wrap; rich text keeps
                // its own line structure.
                if (UseWordWrap && textType == RichText.TextType.Text) {
                    text = ConvertLineBreaks(text);
                }

                // Without an explicit vertical alignment the text is centred vertically.
                var lineAlignment = UseVerticalAlign
                    ? VerticalAlign
                      : StringAlignment.Center;
                stringFormat.LineAlignment = lineAlignment;
                stringFormat.Alignment = HorizontalAlign;

                // A non-null format overrides `HorizontalAlign` unless `IgnoreAlignment` is set.
                // The first group of formats always right-aligns, the second group decides from
                // the content, and any other format left-aligns.
                if (format != null && !IgnoreAlignment) {
                    if (format == StringLookup.Get(1335172696) || format == StringLookup.Get(1335175039)
                        || format == StringLookup.Get(1335172677) || format == StringLookup.Get(1335175016)
                        || format == StringLookup.Get(1335172530) || format == StringLookup.Get(1335172540)) {
                        stringFormat.Alignment = StringAlignment.Far;
                    } else if (format == StringLookup.Get(1335175026) || format == StringLookup.Get(1335175007)) {
                        // Right-aligns only when the text is made up entirely of digits, signs,
                        // separators and spaces. For example, "-1,234.50" trims to empty and goes
                        // Far, while "12 kg" leaves "kg" and goes Near. Empty text also trims to
                        // empty, so it is right-aligned.
                        stringFormat.Alignment = text.TrimStart('0', '1', '2', '3', '4', '5', '6', '7', '8', '9', '+', '-', '.', ',', ' ') == string.Empty
                            ? StringAlignment.Far
                            : StringAlignment.Near;
                    } else {
                        stringFormat.Alignment = StringAlignment.Near;
                    }
                }

                // Applies the prefix first and the suffix after it. Both go through
                // `FormatNumber`, so the order determines the final text.
                if (ApplyPrefix) {
                    text = FormatNumber(text, StringLookup.Get(1335173854));
                }

                if (Suffix != StringLookup.Get(1335180746)) {
                    text = FormatNumber(text, Suffix);
                }

                // `GetFont` receives `FontKey` by ref and may set it. A non-null `FontKey` later
                // sends plain text to `FontRenderer` instead of the usual drawing paths. Without
                // properties, a point-sized font is created from the field's own settings.
                var font = (DXFont) (properties?.GetFont(FontFamilyName, FontSize, FontStyle, ref FontKey, settings.fontHelper) ?? settings.fontHelper.CreateFont(FontFamilyName, FontSize, FontStyle, GraphicsUnit.Point));
                // Colours from the per-row properties win when present; otherwise the field
                // defaults are used.
                var foreColor = properties != null && properties.ForeColor != null ? ColorHelper.GetColor(StringLookup.Get(1335173886), properties.ForeColor, ControlName) : this.DefaultForeColor;
                var backColor = properties != null && properties.BackColor != null ? ColorHelper.GetColor(StringLookup.Get(1335173870), properties.BackColor, ControlName) : this.BackColor2;
                // An empty hyperlink is left as is and later produces no PDF link.
                var hyperlink = properties?.Hyperlink ?? this.DefaultHyperlink;
                if (!string.IsNullOrEmpty(hyperlink)) {
                    hyperlink = NormalizeText(hyperlink);
                }

                // Growth stays 0 unless a locked field measures taller than its box.
                var growth = 0f;

                // All measuring and drawing needs a graphics surface. Without one, only the
                // render-context step below runs, and the method returns 0.
                if (graphics.HasGraphics) {
                    // Characters the font cannot measure are removed before any measurement, so
                    // the sizes computed below match what is drawn.
                    RemoveUnmeasurableChars(ref text, font, graphics);
                    var top = Convert.ToSingle(offsetY);

                    // Inner text box: shifted right and down by the padding and shrunk by it.
                    // Width and height are clamped at 0 so that heavy padding cannot produce a
                    // negative box.
                    var box = settings.BoxF(this.Left + this.PaddingLeft, this.Top + top + this.PaddingTop,
                        Math.Max(this.BoxWidth - this.LeftPadding - this.PaddingLeft, 0), Math.Max(this.BoxHeight - this.PaddingTop - this.BottomPadding, 0));

                    // Barcode and gauge modes draw themselves and return no growth. If either
                    // throws, the exception message replaces the text and is drawn as ordinary
                    // text below.
                    try {
                        if (this.DisplayMode == StringLookup.Get(1335180562)) {
                            this.DrawBarCode(settings, top, text, graphics, font);
                            return 0;
                        }

                        if (this.DisplayMode == StringLookup.Get(1335174985)) {
                            this.DrawGauge(settings, top, text, graphics);
                            return 0;
                        }
                    } catch (Exception ex) {
                        text = ex.Message;
                    }

                    // For these control types the font is shrunk to fit the box. `float.MaxValue`
                    // from `FitFontSize` means the current font is kept.
                    if (this.ControlType == StringLookup.Get(1335174837) || this.ControlType == StringLookup.Get(1335180466)) {
                        if (text != string.Empty && textType == RichText.TextType.Text) {
                            var fittedSize = this.FitFontSize(settings, text, graphics, font, stringFormat);
                            if (fittedSize != float.MaxValue) {
                                font = (DXFont) settings.fontHelper.CreateFont(((Font) font).FontFamily.Name, fittedSize, ((Font) font).Style, GraphicsUnit.Point);
                            }
                        }
                    }

                    // account for spaces at the right end of text measureString does not return the space size or we get a wrapping line being left out
                    var slack = this.FontSize / 432f;
                    // Bullet fill applies only to plain text without word wrap. The text is padded
                    // with `Bullet` until its measured width reaches the box width plus slack. An
                    // empty `Bullet` is first replaced by a default string, and the choice is
                    // stored back on the field.
                    if (Bullet != null && !UseWordWrap && textType == RichText.TextType.Text) {
                        var padded = text;
                        if (Bullet == string.Empty) {
                            Bullet = StringLookup.Get(1335174822);
                        }

                        // When the text is left-aligned with this particular bullet, no padding is
                        // added at all.
                        if (stringFormat.Alignment != StringAlignment.Near || Bullet != StringLookup.Get(1335171269)) {
                            // Caps the loop at 1000 iterations in case the measured width never
                            // reaches the limit.
                            var guard = 1000;
                            // safeguard for infinite loop
                            while (graphics.MeasureString(padded, font, int.MaxValue, stringFormat).Width < box.Width + slack && guard-- > 0) {
                                // `text` takes the previous candidate before the next one is
                                // built. When the loop exits, `text` therefore holds the last
                                // version that still fitted, and the overflowing one is discarded.
                                // Centre pads both sides, Far pads the left, and Near pads the
                                // right.
                                text = padded;
                                switch (stringFormat.Alignment) {
                                case StringAlignment.Center:
                                    padded = Bullet + text + Bullet;
                                    break;
                                case StringAlignment.Far:
                                    padded = Bullet + text;
                                    break;
                                case StringAlignment.Near:
                                    if (Bullet != StringLookup.Get(1335171269)) {
                                        padded = text + Bullet;
                                    }
                                    break;
                                }
                            }
                        }
                    }

                    // Locked fields are measured and may grow. `maxHeight` becomes the space
                    // available relative to the field's top. For Near and Far, `Top` is
                    // subtracted. For Center, the limit is twice the smaller distance from the box
                    // centre to either end. Example: `maxHeight` 1000, `Top` 200, `BoxHeight` 100
                    // gives centre 250 and 2·min(750, 250) = 500, then 5 after dividing by 100 to
                    // match box units. A negative result is clamped to 0.
                    if (this.IsLocked) {
                        switch (stringFormat.LineAlignment) {
                        case StringAlignment.Near:
                        case StringAlignment.Far:
                            maxHeight -= this.Top;
                            break;
                        case StringAlignment.Center:
                            maxHeight = 2 * Math.Min(maxHeight - (this.Top + this.BoxHeight / 2), this.Top + this.BoxHeight / 2);
                            break;
                        }

                        maxHeight /= 100;
                        if (maxHeight < 0) {
                            maxHeight = 0;
                        }

                        SizeF needed;

                        // A table cell is measured within its own width plus slack, so it can only
                        // grow downward. Rich text is measured by `RichTextControl.RealSize`.
                        if (this.IsTableCell) {
                            var available = new SizeF(box.Width + slack, maxHeight);
                            if (textType != RichText.TextType.Text) {
                                needed = RichTextControl.RealSize(settings.UseDevExpress, graphics, text, textType, available, settings.GetRichTextDefaults(), settings.fontHelper);
                            } else {
                                needed = graphics.MeasureString(text, font, available, stringFormat, out _, out _);
                            }

                            // Adding slack to the height keeps a partially measured last line from
                            // being dropped.
                            needed.Height += slack;
                        } else {
                            // Outside tables, the available width extends toward the page margin
                            // in the direction the text grows. Near reaches the right margin and
                            // Far reaches the left margin. Center uses twice the distance from the
                            // box centre to the nearer margin. Page values are divided by 100 to
                            // match box units.
                            SizeF available;
                            switch (stringFormat.Alignment) {
                            case StringAlignment.Near:
                                available = new SizeF((settings.PageWidth - settings.RightMargin) / 100f - box.X + slack, maxHeight);
                                break;
                            case StringAlignment.Far:
                                available = new SizeF(box.X + box.Width + slack - settings.LeftMargin / 100f, maxHeight);
                                break;
                            default:
                                var center = box.X + box.Width / 2;
                                var halfWidth = Math.Min(center - settings.LeftMargin / 100f, (settings.PageWidth - settings.RightMargin) / 100f - center);
                                available = new SizeF(2 * halfWidth + slack, maxHeight);
                                break;
                            }

                            needed = textType != RichText.TextType.Text
                                ? RichTextControl.RealSize(settings.UseDevExpress, graphics, text, textType, available, settings.GetRichTextDefaults(), settings.fontHelper)
                                : graphics.MeasureString(text, font, available, stringFormat, out _, out _);

                            needed.Height += slack;
                            // Text wider than the box widens it. Centre shifts the box left by
                            // half the overflow, Far shifts it by the whole overflow, and Near
                            // grows only to the right. X is clamped at 0.
                            if (needed.Width > box.Width) {
                                switch (stringFormat.Alignment) {
                                case StringAlignment.Center:
                                    box.X -= (needed.Width - box.Width) / 2;
                                    if (box.X < 0) {
                                        box.X = 0;
                                    }

                                    break;
                                case StringAlignment.Far:
                                    box.X -= needed.Width - box.Width;
                                    if (box.X < 0) {
                                        box.X = 0;
                                    }

                                    break;
                                }

                                box.Width = needed.Width;
                            }
                        }

                        // A taller result enlarges the box. Table cells and Near alignment grow
                        // downward by the whole difference. Far moves the box up without reporting
                        // growth. Center does half of each. Example: needed 1.5 against box 1.0
                        // with Center gives growth 0.25 and Y raised by 0.25, so the method
                        // returns 25.
                        if (needed.Height > box.Height) {
                            if (this.IsTableCell) {
                                growth = needed.Height - box.Height;
                            } else {
                                switch (stringFormat.LineAlignment) {
                                case StringAlignment.Near:
                                    growth = needed.Height - box.Height;
                                    break;
                                case StringAlignment.Far:
                                    box.Y -= needed.Height - box.Height;
                                    if (box.Y < 0) {
                                        box.Y = 0;
                                    }

                                    break;
                                case StringAlignment.Center:
                                    growth = (needed.Height - box.Height) / 2;
                                    box.Y -= (needed.Height - box.Height) / 2;
                                    if (box.Y < 0) {
                                        box.Y = 0;
                                    }

                                    break;
                                }
                            }

                            // The box takes the full needed height whatever the alignment, so the
                            // background and borders cover the enlarged area.
                            box.Height = needed.Height;
                        }
                    }

                    // With `draw` false, the measuring above has already taken place and nothing
                    // is painted.
                    if (draw) {
                        // Rotation wraps all drawing in `Save`/`Restore`. The `Restore` below must
                        // stay paired with this `Save`.
                        if (this.Rotation != 0) {
                            graphics.Save();
                            graphics.RotateTranslate(box, this.Rotation, stringFormat);
                        }

                        // Transparent backgrounds are skipped. Locked fields fill the possibly
                        // enlarged box, expanded back out by the padding (scaled by 1/100).
                        // Unlocked fields fill their original bounds.
                        if (backColor != Color.Transparent) {
                            if (this.IsLocked) {
                                graphics.FillRectangle(new SolidBrush(backColor),
                                    new RectangleF(
                                        box.X - this.PaddingLeft / 100, box.Y - this.PaddingTop / 100,
                                        box.Width + this.LeftPadding / 100 + this.PaddingLeft / 100,
                                        box.Height + this.PaddingTop / 100 + this.BottomPadding / 100));
                            } else {
                                graphics.FillRectangle(new SolidBrush(backColor), settings.BoxF(this.Left, this.Top + top, this.BoxWidth, this.BoxHeight));
                            }
                        }

                        // The text rectangle is widened by slack so trailing spaces still fit. For
                        // Far alignment it is also shifted left by the slack, or by less when that
                        // would cross the left edge.
                        var drawBox = new RectangleF(
                            stringFormat.Alignment == StringAlignment.Far
                                ? box.X - (box.X + settings.LeftMargin > slack ? slack : box.X + settings.LeftMargin)
                                : box.X, box.Y, box.Width + slack, box.Height);

                        // When wrapped plain text fits within whole lines, `LineLimit` is cleared.
                        // This lets GDI+ draw a final line even if only part of it falls inside
                        // the rectangle.
                        if (textType == RichText.TextType.Text) {
                            if (this.UseWordWrap) {
                                if (TextLayout.TextFitsWithinLines(text, stringFormat, (Font) font, drawBox, graphics)) {
                                    stringFormat.FormatFlags &= ~StringFormatFlags.LineLimit;
                                }
                            }
                        }

                        // Rich text is drawn directly only for one output target on a metafile.
                        // Otherwise two marker strings are removed, the text is converted to PDF
                        // bytes sized to the box, and the PDF is drawn at the box location. An
                        // empty PDF draws nothing.
                        if (textType != RichText.TextType.Text) {
                            if (settings.PrintTo == StringLookup.Get(1335174830) && graphics.RunsOnMetaFile) {
                                RichTextControl.DrawText(graphics, text, textType, box, true, settings.GetRichTextDefaults(), settings.fontHelper);
                            } else {
                                var pdf = RichTextControl.PdfFromText(
                                    text.Replace(StringLookup.Get(1335174808), string.Empty).Replace(StringLookup.Get(1335174784), string.Empty), textType, box.Width, box.Height, settings.GetRichTextDefaults(), settings.fontHelper, settings.FontOptions.Client);
                                if (pdf.Length != 0) {
                                    DrawPdf(settings, graphics, box.Location, pdf);
                                }
                            }
                        } else {
                            // Fonts with a `FontKey` go through `FontRenderer`, which needs a real
                            // `Graphics`; without one, nothing is drawn on this path.
                            if (FontKey != null) {
                                if (graphics.Graphics != null) {
                                    FontRenderer.DrawText(graphics.Graphics, text, FontKey, FontSize, box, stringFormat, foreColor, backColor);
                                }
                            } else {
                                // GDI `TextRenderer` is used when the field targets GDI, or when
                                // it uses the default target and the page layout is GDI. If no
                                // `Graphics` is available, the `DrawString` fallback below is used
                                // instead.
                                var drawnWithGdi = false;
                                if (this.Target == RenderTarget.Gdi ||
                                    settings.GetPageLayout() == RenderTarget.Gdi && this.Target == RenderTarget.Default) {
                                    if (graphics.Graphics != null) {
                                        var textFormatFlags = TextLayout.ToTextFormatFlags(stringFormat);
                                        // Scales the font by device DPI over screen DPI. For
                                        // example, a 10-point font on a 600 DPI device, with 96
                                        // screen DPI, becomes 62.5. The box is then converted from
                                        // inches to device pixels by multiplying by DPI.
                                        var gdiSize = font.Size * graphics.DpiX / GraphicsHelper.ScreenDpiX;
                                        var gdiFont = (DXFont)(properties?.GetFont(((Font)font).FontFamily.Name, gdiSize, ((Font)font).Style, ref FontKey, settings.fontHelper) ?? settings.fontHelper.CreateFont(((Font)font).FontFamily.Name, gdiSize, ((Font)font).Style, GraphicsUnit.Point));
                                        var pixelBox = new Rectangle((int)(drawBox.X * graphics.DpiX), (int)(drawBox.Y * graphics.DpiY), (int)(drawBox.Width * graphics.DpiX),
                                                (int)(drawBox.Height * graphics.DpiY));

                                        // The background colour passed is transparent because any
                                        // background was already filled above.
                                        TextRenderer.DrawText(graphics.Graphics, text, (Font)gdiFont, pixelBox, foreColor, Color.Transparent, textFormatFlags);
                                        drawnWithGdi = true;
                                    }
                                }

                                // Fallback path. Signature fields become fields inserted through
                                // `InsertField` carrying the field values; all other text is drawn
                                // with `DrawString`.
                                if (!drawnWithGdi) {
                                    var useCustomFont = false;
                                    // The custom-font check is made only in preview; otherwise
                                    // `useCustomFont` stays false.
                                    if (settings.Preview) {
                                        useCustomFont = settings.fontHelper.IsCustomFont(font);
                                    }

                                    if (HasSignature) {
                                        graphics.InsertField(text, font, foreColor, drawBox, stringFormat, UseWordWrap, format, ControlName, settings.FieldValues);
                                    } else {
                                        graphics.DrawString(text, font, new DXSolidBrush(foreColor), drawBox, stringFormat, useCustomFont);
                                    }

                                    var underline = false;

                                    var strikeout = false;

                                    // For PDF output, a hyperlink becomes a page link. An invalid
                                    // URI throws inside the `try`, and that link is silently
                                    // skipped. The link bounds are in points, with Y flipped so it
                                    // counts from the bottom of the visible page area. Without a
                                    // `Graphics`, an empty rectangle is recorded.
                                    if (settings.OutputType == OutputFormat.PDF && !string.IsNullOrEmpty(hyperlink)) {
                                        try {
                                            var uri = new Uri(hyperlink);
                                            Rectangle linkBounds;
                                            if (graphics.Graphics != null)
                                            {
                                                var area = graphics.Graphics.VisibleClipBounds;
                                                linkBounds = new Rectangle(ToPoints(drawBox.X),
                                                    ToPoints(area.Height - drawBox.Y - drawBox.Height),
                                                    ToPoints(drawBox.Width), ToPoints(drawBox.Height));
                                            }
                                            else
                                            {
                                                linkBounds = new Rectangle(0, 0, 0, 0);
                                            }

                                            settings.PageLinks.Add(new ReportImageInfo(settings.PageCount2, drawBox, linkBounds,
                                                uri));
                                        } catch {
                                        }
                                    }

                                    // Accessibility tag regions are recorded only for PDF output
                                    // with a default printer, and only when a `Graphics` provides
                                    // the page height.
                                    var tagged = settings.HasDefaultPrinter() &&
                                        settings.OutputType == OutputFormat.PDF;


                                    if (tagged && graphics.Graphics != null) {
                                        var clipBounds = graphics.Graphics.VisibleClipBounds;
                                        // Multiplying by 72 turns inch values into PDF points. Y
                                        // is flipped because PDF coordinates start at the page
                                        // bottom.
                                        var pageHeight = clipBounds.Height * 72;
                                        var pdfBounds = new RectangleF((drawBox.X * 72),
                                            pageHeight - (drawBox.Y + drawBox.Height) * 72,
                                            drawBox.Width * 72,
                                            drawBox.Height * 72);
                                        // Decorations come from the field's own `FontStyle`, not
                                        // from the font resolved through properties.
                                        underline = ((this.FontStyle & FontStyle.Underline) != 0);
                                        strikeout = ((this.FontStyle & FontStyle.Strikeout) != 0);

                                        // For a table cell, the parent is treated as the row and
                                        // the grandparent as the table. The row is first when it
                                        // is the table's first child, and the region is tagged as
                                        // a table cell. Other fields get a region only when the
                                        // tag name is recognised or a decoration is present. An
                                        // unrecognised tag with a decoration uses the default tag
                                        // kind.
                                        if (this.IsTableCell && this.Parent2 != null && this.Parent2.Parent2 != null) {
                                            var table = this.Parent2.Parent2;
                                            var isFirstRow = table.Children != null && table.Children.Count > 0 &&
                                                    (object) table.Children[0] == this.Parent2;
                                            var region = PdfUaTagging.PdfUaTagRegion.ForTableCell(settings.PageCount2,
                                                pdfBounds, table.ControlName, this.Parent2.ControlName, isFirstRow);
                                            region.HasUnderline = underline;
                                            region.HasStrikeout = strikeout;
                                            settings.TagRegions.Add(region);
                                        } else {
                                            var tagKind = ParseTagKind(this.TagName);
                                            if (tagKind.HasValue || underline || strikeout) {
                                                var region =
                                                    new PdfUaTagging.PdfUaTagRegion(settings.PageCount2, pdfBounds, tagKind.GetValueOrDefault(), null);
                                                region.HasUnderline = underline;
                                                region.HasStrikeout = strikeout;
                                                settings.TagRegions.Add(region);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Locked fields draw their borders around the enlarged box plus padding;
                        // others draw at their original position.
                        if (this.IsLocked) {
                            this.DrawBorderSides(settings, top, graphics, new RectangleF(
                                box.X - this.PaddingLeft / 100, box.Y - this.PaddingTop / 100,
                                box.Width + this.LeftPadding / 100 + this.PaddingLeft / 100,
                                box.Height + this.PaddingTop / 100 + this.BottomPadding / 100));
                        } else {
                            this.Draw(settings, top, graphics);
                        }

                        // Undoes the rotation transform applied by `RotateTranslate` above.
                        if (this.Rotation != 0) {
                            graphics.Restore();
                        }
                    }
                }

                // The render context receives plain text always, and HTML rich text only when
                // printing to HTML. This runs even without a graphics surface and is given the
                // original `offsetY`, not the adjusted box.
                if (draw && settings.RenderContext != null) {
                    if (textType == RichText.TextType.Text ||
                        settings.PrintTo == OutputFormat.Html.ToString() && textType == RichText.TextType.Html)
                        settings.RenderContext.WriteTextItem(this, text, format, stringFormat, offsetY, (Font)font, foreColor, backColor);
                }

                // Growth is multiplied by 100, undoing the earlier division of `maxHeight` by 100,
                // so the caller gets the same units it passed in.
                return growth * 100;
            }

            /// <summary>
            /// Multiplies by 72 and rounds to the nearest integer. For example, 1.5 becomes 108.
            /// </summary>
            private int ToPoints(double value) {
                return (int) Math.Round(value * 72d);
            }

            /// <summary>
            /// Maps the field's tag name to a paragraph or H1–H6 by exact string match. Any other
            /// name returns null, which callers treat as no tag.
            /// </summary>
            private static PdfUaTagging.PdfUaTagKind? ParseTagKind(string tagName) {
                if (tagName == StringLookup.Get(1335174799)) {
                    return PdfUaTagging.PdfUaTagKind.Paragraph;
                }

                if (tagName == StringLookup.Get(1335174911)) {
                    return PdfUaTagging.PdfUaTagKind.H1;
                }

                if (tagName == StringLookup.Get(1335174886)) {
                    return PdfUaTagging.PdfUaTagKind.H2;
                }

                if (tagName == StringLookup.Get(1335174893)) {
                    return PdfUaTagging.PdfUaTagKind.H3;
                }

                if (tagName == StringLookup.Get(1335174868)) {
                    return PdfUaTagging.PdfUaTagKind.H4;
                }

                if (tagName == StringLookup.Get(1335174851)) {
                    return PdfUaTagging.PdfUaTagKind.H5;
                }

                if (tagName == StringLookup.Get(1335174858)) {
                    return PdfUaTagging.PdfUaTagKind.H6;
                }

                return null;
            }

            /// <summary>
            /// Parses the whole PDF from the stream with the fixed reader options used here.
            /// </summary>
            private static PdfDocument ReadPdf(MemoryStream stream) { return PdfDocumentReader.Read(stream, true, null); }

            /// <summary>
            /// The stream is disposed when this method returns, so the document is read while it is
            /// still open and only the resulting state leaves the method.
            /// </summary>
            internal static PdfDocumentState LoadDocumentState(byte[] pdf) {
                using (var memoryStream = new MemoryStream(pdf)) {
                    return new PdfDocumentState(
                        ReadPdf(memoryStream),
                        new PdfProcessingBackend(null));
                }
            }

            /// <summary>
            /// Draws the first page of PDF bytes at `location`. The rectangle has zero size and is
            /// passed with no clip and no fitting. The bytes are parsed on every call.
            /// </summary>
            internal static void DrawPdf(AlveZaPrinterSettings settings, MixedGraphics graphics, PointF location, byte[] pdf) {
                var state = LoadDocumentState(pdf);
                RenderPage(settings, state, 0, graphics, new RectangleF(location, new SizeF(0, 0)), default, false, pdf);
            }
            /// <summary>
            /// Same as `DrawPdf`, but for any page of an already loaded state, with the clip and
            /// fit options passed through, so several pages can share one load.
            /// </summary>
            internal static void DrawPdfPage(AlveZaPrinterSettings settings, PdfDocumentState state, int pageIndex, MixedGraphics graphics, PointF location,
                     RectangleF? clipBounds, bool fit, byte[] pdf) {
                RenderPage(settings, state, pageIndex, graphics, new RectangleF(location, new SizeF(0, 0)), clipBounds, fit, pdf);
            }
        }


    }
}
