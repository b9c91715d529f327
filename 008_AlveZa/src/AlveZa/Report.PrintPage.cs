/*
 * Formats script results for display and prints a report by replaying a recorded stream of layout
 * blocks through the PrintDocument events. OnBeginPrint decides whether copies are replayed, then
 * ResetPageState consumes the setup blocks that come before the first data item and seeks back.
 * Each OnPrintPage call reads blocks from the cursor, moves currentY and rowOffsetTotal through
 * sections and rows, and draws text, images, shapes and PDF pages through MixedGraphics until a
 * NewPage or a PDF page ends the page. Copies are repeated per data item through namedSources,
 * which seeks back to a saved position, and for the whole stream through copiesRemaining and
 * TryAdvanceCopy, which restarts the cursor. Fields such as isPrinting, hasPendingOutput, pdfState
 * and copyCount carry state from one OnPrintPage call to the next.
 */
using DevExpress.Pdf.Drawing;
using AlveZa.PdfUaTagging;
using AlveZa.Properties;
using Microsoft.Dynamics.Nav.Runtime;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;

namespace AlveZa
{
    public partial class Report
    {
        /// <summary>
        /// Evaluates name through the script host and turns the result into display text chosen by
        /// its runtime type, reporting a kind tag of "Int", "Decimal", "Date", "Boolean" or empty
        /// through kind. A null result gives an empty string and an empty kind. A Boolean is
        /// returned as the bool itself, not as text.
        /// </summary>
        internal object FormatValue(string name, out string kind, string format)
        {
            object value = EvaluateScript(name);
            if (value == null)
            {
                kind = "";
                return string.Empty;
            }

            // Exact type names are compared, so only these types get formatting. Types such as
            // Int16 or Single go to the default branch and ignore format.
            switch (value.GetType().ToString())
            {
                case "System.Int32":
                    int intValue = (int)value;
                    // A null format becomes the empty string, which is the general format: 1234
                    // gives "1234", with no group separators.
                    value = intValue.ToString(format ?? string.Empty, Env.GetCulture());
                    kind = "Int";
                    break;

                case "System.Int64":
                    long longValue = (long)value;
                    value = longValue.ToString(format ?? string.Empty, Env.GetCulture());
                    kind = "Int";
                    break;

                case "System.Double":
                case "System.Decimal":
                    // Convert.ToDecimal throws OverflowException for infinity and NaN, so those
                    // doubles are turned into zero first.
                    decimal number = value is double && (double.IsInfinity((double)value) || double.IsNaN((double)value)) ? decimal.Zero : Convert.ToDecimal(value);
                    if (format == null)
                    {
                        // With no format, FormatDecimal is used. In a culture with comma grouping
                        // and a period decimal point, 1234.5 prints as "1,234.5".
                        value = FormatDecimal(number);
                    }
                    else
                    {
                        value = FormatDecimalWithFormat(number, format);
                    }
                    kind = "Decimal";
                    break;

                case "System.DateTime":
                    DateTime dt = (DateTime)value;
                    // Default formats depend on the name. With "Time", 5 March at 14:07:09 prints
                    // as "0503140709". With "Date" it prints as "05032024" for that year. Any
                    // other name gets the empty format, which DateTime treats as general.
                    if (format == null) format = name == "Time" ? "ddMMHHmmss" : name == "Date" ? "ddMMyyyy" : string.Empty;
                    // The value goes to local time before formatting. ToLocalTime treats a
                    // DateTime of unspecified kind as UTC and leaves a local one unchanged.
                    value = dt.ToLocalTime().ToString(format, Env.GetCulture());
                    kind = "Date";
                    // Because format is never null at this point, ToShortYearFormat is reached only when
                    // Printer.LocalizeDates is set.
                    if (!Printer.LocalizeDates && format != null) break;
                    // ToShortYearFormat receives both the original date and the text already
                    // formatted from it.
                    value = ToShortYearFormat(dt, (string)value);
                    break;

                case "System.Boolean":
                    kind = "Boolean";
                    break;

                default:
                    // Other types fall back to their own ToString, and kind stays empty.
                    value = value.ToString();
                    kind = string.Empty;
                    break;
            }
            return value;
        }

        /// <summary>
        /// The host must be initialised for this report before the Page object is added. Each call
        /// exposes a fresh ControlProperties under the name "Page", so values the script sets on
        /// Page are returned to the caller, and nothing is kept from an earlier run.
        /// </summary>
        internal ControlProperties RunScript(string script)
        {
            InitScriptHost(this);
            ControlProperties page = new ControlProperties();
            Script.AddHostObject(page, "Page", false);
            Script.Execute(script);
            return page;
        }

        /// <summary>
        /// Script is set back to null after disposal, so a second call does nothing and a later
        /// RunScript starts a new host.
        /// </summary>
        internal void DisposeScript()
        {
            if (Script != null)
            {
                Script.DisposeScriptHost();
                Script = null;
            }
        }

        /// <summary>
        /// The pattern "#,##0.##" keeps at least one integer digit and at most two decimals, and
        /// drops trailing zeros. 0.5 gives "0.5" and 1234.567 gives "1,234.57" with comma grouping.
        /// The separators come from Env.GetCulture(). The method is virtual, so a derived report
        /// can replace the default look.
        /// </summary>
        internal virtual string FormatDecimal(decimal value)
        {
            return value.ToString("#,##0.##", Env.GetCulture());
        }

        /// <summary>
        /// The format string is passed through unchanged, with the same culture as FormatDecimal.
        /// </summary>
        internal virtual string FormatDecimalWithFormat(decimal value, string format)
        {
            return value.ToString(format, Env.GetCulture());
        }

        /// <summary>
        /// Keeps the value from GetLanguageId, passes 1033 to SetCopyCount while ALSetView applies
        /// the view, then passes the kept value back. The finally block makes sure it is handed
        /// back even when ALSetView throws.
        /// </summary>
        private void SetRecordView(NavRecord record, string view)
        {
            int language = Env.GetLanguageId();
            try
            {
                Env.SetCopyCount(1033);
                record.ALSetView(view);
            }
            finally
            {
                Env.SetCopyCount(language);
            }
        }

        /// <summary>
        /// The getter caches Env.GetInfoText() on first use. A null Env or a null result leaves the
        /// cache null, so the next get tries again, and callers get an empty string instead of
        /// null. Setting the property overrides the lookup, and setting it to null enables the
        /// lookup again.
        /// </summary>
        public string CompanyCountryCode
        {
            set { companyCode = value; }
            get
            {
                if (companyCode == null)
                {
                    companyCode = Env?.GetInfoText();
                }
                return companyCode ?? string.Empty;
            }
        }

        /// <summary>
        /// Both properties return null when Env is null. Captions ask Env.FormatBoolean for true
        /// and values ask for false.
        /// </summary>
        public string RequestPageCaptions { get { return Env?.FormatBoolean(true); } }

        public string RequestPageValues { get { return Env?.FormatBoolean(false); } }

        internal object RenderRequest(Descriptor request)
        {
            // The descriptor and this report are handed to Env.ApplyMetaItem, and its result is
            // returned unchanged.
            return Env.ApplyMetaItem(request, this);
        }

        /// <summary>
        /// Draws one row of the designer error table at drawY, then moves drawY down by 38. The
        /// first call, when drawY is still 0, draws the title, sets drawY to 40 and draws a bold
        /// header row first. That nested call sees 40, so it does not repeat the title.
        /// </summary>
        private void DrawErrorRow(tError error, MixedGraphics graphics, bool bold)
        {
            DevExpress.Drawing.DXSolidBrush color1 = new DevExpress.Drawing.DXSolidBrush(Color.Black);
            if (drawY == 0)
            {
                graphics.DrawString("Table Designer Errors", Printer.fontHelper.CreateFont("Arial", 10 * Printer.scaleFactor, FontStyle.Regular, GraphicsUnit.Point), color1, Printer.BoxF(240, 0, 225, 25));
                drawY = 40;
                DrawErrorRow(new tError("DataItemId", "SectionId", "Control/ColumnId", "Property", "Value ", "Error"), graphics, true);
            }

            // The font size and the title size both scale with Printer.scaleFactor, so the table
            // follows the printer's scaling.
            Font font = (Font)Printer.fontHelper.CreateFont("Arial", 6 * Printer.scaleFactor, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
            RectangleF boxF = Printer.BoxF(0, drawY, 59, 38);
            graphics.DrawString(error.DataItemId == null ? string.Empty : error.DataItemId, font, color1, boxF);
            // Column offsets are added directly to the rectangle returned by BoxF, so they are in
            // that rectangle's units. Starting from X 0, the columns begin at 0, 0.6, 1.2, 1.9,
            // 2.6 and 5.1. The last column is 2.9 wide, which brings it to 8.
            boxF.X += 0.6f;
            graphics.DrawString(error.SectionId == null ? string.Empty : error.SectionId, font, color1, boxF);
            boxF.X += 0.6f;
            boxF.Width = 0.69f;
            graphics.DrawString(error.ControlId == null ? string.Empty : error.ControlId, font, color1, boxF);
            boxF.X += 0.7f;
            // This one exact property text is shown as "Print line". Every other property is
            // printed as it is.
            graphics.DrawString(error.Property == null ? string.Empty : (error.Property == "TableData AlveZa.AlveZaPDF.Given" ? "Print line" : error.Property), font, color1, boxF);
            boxF.X += 0.7f;
            boxF.Width = 2.49f;
            graphics.DrawString(error.Value == null ? string.Empty : error.Value, font, color1, boxF);
            boxF.X += 2.5f;
            // The last column's width is whatever remains up to X = 8, whatever X was reached.
            boxF.Width = 8 - boxF.X;
            graphics.DrawString(error.Error == null ? string.Empty : error.Error, font, color1, boxF);
            drawY += 38;
        }

        /// <summary>
        /// Clears per-pass page state, rebuilds the watermark devices from their saved sources, and
        /// consumes the setup blocks at the head of the stream. It stops at the first StartDataItem
        /// or at the end of the stream. The cursor is then put back just after the last setup block
        /// it handled, so OnPrintPage reads the StartDataItem and any other blocks from there.
        /// </summary>
        private void ResetPageState()
        {
            // The starting point is the position before anything is read here, so the seek at the
            // end returns there when no setup block is handled.
            long position = cursor.GetBlockEndPosition();
            Printer.CurrentPage = 1;
            rowOffsetTotal = 0;
            footerRenderer = null;
            fieldMap = null;
            pageRenderer = null;
            isPrinting = false;
            if (captionSource != null)
            {
                // StoreWatermark replaces these devices through ref. Building new ones from
                // captionSource and fallbackDevice lets each pass start from the unwatermarked
                // devices.
                captionMap = new PrinterDevice(captionSource);
            }
            if (fallbackDevice != null)
            {
                exportDevice = new PrinterDevice(fallbackDevice);
            }
            tBase item;
            bool stop = false;
            while (!stop && (item = (tBase)cursor.ReadBlock()) != null)
            {
                switch (item.GetKind())
                {
                    case ElementKind.Pdf:
                        {
                            byte[] pdfData = ((tPdf)item).Image2.ImageData;
                            // Each entry is a (state, bytes) tuple. Later PdfRef blocks pick one
                            // by its index, PdfNo, in pendingObjects.
                            Printer.pendingObjects.Add((FieldMap.LoadDocumentState(pdfData), pdfData));
                            position = cursor.GetBlockEndPosition();
                            break;
                        }
                    case ElementKind.Watermark:
                        {
                            StoreWatermark(item as tWatermark);
                            position = cursor.GetBlockEndPosition();
                            break;
                        }
                    case ElementKind.PaperSource:
                        {
                            // Sets the paper bin for the given page number ahead of printing.
                            Printer.PaperSource(((tPaperSource)item).PaperBinNo, ((tPaperSource)item).PageNo);
                            position = cursor.GetBlockEndPosition();
                            break;
                        }
                    case ElementKind.PageWatermark:
                        {
                            tPageWatermark pageWatermark = (tPageWatermark)item;
                            if (PageImages == null)
                            {
                                PageImages = new Dictionary<int, ImageBytes>();
                            }

                            // A later image for the same page replaces the earlier one. Key 0
                            // serves as the fallback for every page in OnPrintPage.
                            PageImages[pageWatermark.PageNo] = pageWatermark.Image2;
                            position = cursor.GetBlockEndPosition();
                            break;
                        }
                    case ElementKind.StartDataItem:
                        // The paper bin for the first data item's start page is queued before the
                        // first page prints. Reaching this block ends the setup scan.
                        if (Printer.PaperSourceMap != null)
                        {
                            int paperSource = Printer.GetPaperSource(((tStartDataItem)item).PageNo, false);
                            Printer.AddPaperBin(paperSource);
                        }
                        stop = true;
                        break;
                }
            }
            cursor.SeekTo(position);
        }

        private void OnBeginPrint(
          object sender,
          PrintEventArgs e)
        {
            // New link and tag lists are made for every print run, even when there is no cursor
            // and nothing will print.
            Printer.PageLinks = new List<ReportImageInfo>();
            Printer.TagRegions = new List<PdfUaTagRegion>();
            if (cursor == null)
                return;

            // When printing through a PrintDocument whose selected printer differs from the
            // current one, the report switches to it before any page is laid out.
            if (sender != null && (sender as PrintDocument).PrinterSettings.PrinterName != Printer.PrinterName)
            {
                Printer.ChangePrinter((sender as PrintDocument).PrinterSettings.PrinterName);
            }

            bool repeatCopies = false;
            if (sender != null)
            {
                // Repeat always replays the stream for each copy. Default does so only when the
                // printer cannot make copies itself (MaximumCopies == 1). Without a sender, as in
                // preview or export, copies are never repeated.
                if (Printer.GetPrintOptions() != CopiesSource.Repeat)
                    repeatCopies = Printer.GetPrintOptions() == CopiesSource.Default && (sender as PrintDocument).PrinterSettings.MaximumCopies == 1;
                else repeatCopies = true;
            }

            // The first pass counts as copy 1, so Copies 3 leaves 2 replays for TryAdvanceCopy.
            if (repeatCopies)
                copiesRemaining = Printer.Copies - 1;
            else
                copiesRemaining = 0;
            // The copy number and page state are reset here for every print run, so a second Print
            // call starts from copy 1 again.
            Printer.CopyNumber = 1;
            ResetPageState();
        }

        /// <summary>
        /// Produces the value for e.HasMorePages. If more blocks remain, it returns true unchanged.
        /// At the end of the stream it restarts the cursor for another whole copy while
        /// copiesRemaining is positive. With Copies 3 and replay on, CopyNumber goes 1, 2, 3, and
        /// the third end of the stream returns false.
        /// </summary>
        private bool TryAdvanceCopy(bool hasMore)
        {
            if (!hasMore)
            {
                if (copiesRemaining > 0)
                {
                    // The cursor must restart before ResetPageState, because ResetPageState reads
                    // the setup blocks from the cursor's current position.
                    cursor.Begin(Printer);
                    ResetPageState();
                    --copiesRemaining;
                    Printer.CopyNumber++;
                    return true;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike StoreWatermark, this also sets isInitialized. The next OnPrintPage call that has
        /// graphics then clears footerRenderer and fieldMap.
        /// </summary>
        private void ApplyWatermark(tWatermark watermark)
        {
            StoreWatermark(watermark);
            isInitialized = true;
        }

        /// <summary>
        /// Both devices are passed by ref, so the watermark can replace exportDevice and
        /// captionMap. activeWatermark is what StartDataItem saves for its replays.
        /// </summary>
        private void StoreWatermark(tWatermark watermark)
        {
            watermark.ApplyTextWatermark(ref exportDevice);
            watermark.ApplyImageWatermark(ref captionMap);
            activeWatermark = watermark;
        }

        /// <summary>
        /// Draws one printed page per call. It either continues a multi-page sub-PDF started on an
        /// earlier call, or reads blocks until a NewPage, PdfRef, SubPdf or a data item replay ends
        /// the page by returning. If the stream runs out, the page ends and TryAdvanceCopy decides
        /// whether another copy follows.
        /// </summary>
        private void OnPrintPage(
          object sender,
          PrintPageEventArgs e)
        {
            System.Drawing.Graphics graphics = e.Graphics;
            DevExpress.Pdf.PdfGraphics pdfGraphics = Printer.CurrentGraphics;
            // The wrapper draws to both GDI and PDF only when e.Graphics is null. Whenever
            // e.Graphics is present, it is replaced below by a GDI-only wrapper.
            MixedGraphics mixedGraphics = new MixedGraphics(graphics, pdfGraphics, pdfGraphics == null ? MixedGraphics.RenderModes.Gdi : MixedGraphics.RenderModes.Both, Printer.isPreviewOnly);
            if (e.Graphics != null)
                mixedGraphics = new MixedGraphics(e.Graphics, null, MixedGraphics.RenderModes.Gdi, Printer.isPreviewOnly);

            if (cursor == null)
            {
                e.HasMorePages = false;
            }
            else
            {
                tBase item;
                // The cells of a fitted row with their own font sizes, which they get back at the
                // row's end.
                var fittedFontSizes = new Dictionary<FieldMap, float>();
                if (mixedGraphics.HasGraphics)
                {
                    // Every later position and size on this page is in inches.
                    mixedGraphics.PageUnit = GraphicsUnit.Inch;
                    mixedGraphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                    if (PageImages != null)
                    {
                        ImageBytes pageImage;
                        // A background image stored for the current page comes first, then the one
                        // stored under page 0, which serves every page.
                        if (PageImages.TryGetValue(Printer.CurrentPage, out pageImage) || PageImages.TryGetValue(0, out pageImage))
                        {
                            (CreateBackgroundBand()).SetImage(pageImage.ToImageOrPdf());
                            (CreateBackgroundBand()).RenderSections(Printer, mixedGraphics);
                        }
                    }

                    // A watermark applied on an earlier call sets isInitialized. The cached footer
                    // renderer and field map are then dropped at the start of the next page that
                    // has graphics.
                    if (isInitialized)
                    {
                        footerRenderer = null;
                        fieldMap = null;
                        isInitialized = false;
                    }

                    // With designer errors, header and footer bands are drawn at the top of each
                    // page. Otherwise they are drawn when a NewPage block closes the page. The ?.
                    // skips a band that does not exist.
                    if (hasErrors)
                    {
                        CreateHeaderBand()?.RenderSections(Printer, mixedGraphics);
                        CreateFooterBand()?.RenderSections(Printer, mixedGraphics);
                    }
                }

                // Continues a sub-PDF with more than one page. copyCount is the index of the next
                // page to draw. For a 3-page PDF, SubPdf draws page 0 and sets copyCount to 1. The
                // next two calls draw pages 1 and 2, and the second of them ends with copyCount at
                // 3.
                if (pdfState != null && this.copyCount < pdfState.PageCount && mixedGraphics.HasGraphics)
                {
                    hasPendingOutput = true;
                    isPrinting = true;
                    mixedGraphics.ClearPage();
                    FieldMap.DrawPdfPage(this.Printer, this.pdfState, this.copyCount++, mixedGraphics, new PointF(0, 0), null, false, pdfBytes);
                    if (this.copyCount < pdfState.PageCount)
                    {
                        e.HasMorePages = true;
                        return;
                    }
                    // Reads one block only to learn whether the stream has more, then seeks back
                    // so that block is handled on the next call.
                    long savedPosition = cursor.GetBlockEndPosition();
                    e.HasMorePages = this.TryAdvanceCopy(cursor.ReadBlock() != null);
                    cursor.SeekTo(savedPosition);
                    return;
                }
                else
                {
                    // The stored PDF is released once all its pages are drawn, or when there is no
                    // graphics surface to draw on.
                    this.pdfState = null;
                    this.pdfBytes = null;
                }
                // Blocks are handled in stream order. A case that ends the page returns from the
                // method, and a break moves on to the next block.
                while ((item = (tBase)cursor.ReadBlock()) != null)
                {
                    switch (item.GetKind())
                    {
                        case ElementKind.Watermark:
                            {
                                this.ApplyWatermark(item as tWatermark);
                                break;
                            }
                        case ElementKind.HiddenInk:
                            {
                                if (mixedGraphics.HasGraphics)
                                {
                                    tHiddenInk tHiddenInk = item as tHiddenInk;
                                    SolidBrush solidBrush1 = new SolidBrush(Color.Transparent);
                                    // The key and value are drawn in a transparent brush at the
                                    // page origin, so the text is part of the output without being
                                    // visible.
                                    mixedGraphics.DrawString("Key: " + tHiddenInk.Key + ", Value: " + tHiddenInk.Value, Printer.fontHelper.CreateFont("Arial", 12, FontStyle.Regular, GraphicsUnit.Point), solidBrush1, new PointF(0, 0));
                                }
                                break;
                            }
                        case ElementKind.TrialMode:
                            {
                                if (mixedGraphics.HasGraphics)
                                {
                                    tTrialMode tTrialMode = item as tTrialMode;
                                    // The red or blue text is measured first, so RotateTranslate
                                    // can turn the space it fills by -90 degrees. Save and Restore
                                    // keep that rotation from affecting anything drawn later on
                                    // the page.
                                    if (tTrialMode.TrialMode || tTrialMode.ExperimentalMode)
                                    {
                                        SolidBrush solidBrush1 = new SolidBrush(tTrialMode.TrialMode ? Color.Red : Color.Blue);
                                        var stringFormat = new StringFormat(StringFormat.GenericTypographic);
                                        string str = "POC Mode";
                                        Font font = (Font)Printer.fontHelper.CreateFont("Arial", 20, FontStyle.Regular, GraphicsUnit.Point);
                                        SizeF sizeF = mixedGraphics.MeasureString(str, font, int.MaxValue, stringFormat);
                                        mixedGraphics.Save();
                                        mixedGraphics.RotateTranslate(new RectangleF(0, 0, sizeF.Width, sizeF.Height), -90, stringFormat);
                                        mixedGraphics.DrawString("POC Mode", Printer.fontHelper.CreateFont("Arial", 20, FontStyle.Regular, GraphicsUnit.Point), solidBrush1, new PointF(0.1f, -0.1f), stringFormat);
                                        mixedGraphics.Restore();
                                    }
                                    else if (tTrialMode.NotifyMode && Environment.UserInteractive && !isClosed)
                                    {
                                        var notificationIcon = new NotifyIcon();
                                        // An unknown or null icon name shows the balloon with no
                                        // icon.
                                        switch (tTrialMode.NotifyIcon)
                                        {
                                            case "Warning":
                                                notificationIcon.BalloonTipIcon = ToolTipIcon.Warning;
                                                break;
                                            case "Info":
                                                notificationIcon.BalloonTipIcon = ToolTipIcon.Info;
                                                break;
                                            case "Error":
                                                notificationIcon.BalloonTipIcon = ToolTipIcon.Error;
                                                break;
                                            default:
                                                notificationIcon.BalloonTipIcon = ToolTipIcon.None;
                                                break;
                                        }
                                        notificationIcon.BalloonTipText = tTrialMode.NotifyMessage;
                                        notificationIcon.BalloonTipTitle = tTrialMode.NotifyTitle;
                                        notificationIcon.Icon = Resources.ProgramIcon;
                                        notificationIcon.Visible = true;
                                        notificationIcon.ShowBalloonTip(2000);
                                        isClosed = true;
                                        notificationIcon.Visible =
                                            false; // When you set NotifyIcon.Visible to false, Windows removes the icon and releases the icon's resources. 
                                    }
                                }
                                break;
                            }
                        case ElementKind.StartDataItem:
                            {
                                // Blocks that ask for Copies above 0 save a replay point, which
                                // EndDataItem uses later. Because namedSources is keyed by data
                                // item id, a second start with the same id before its end replaces
                                // the saved state.
                                tStartDataItem tStartDataItem = (tStartDataItem)item;
                                DataItem dataItem1 = GetDataItem(tStartDataItem.DataItemId);
                                if (tStartDataItem.Copies > 0)
                                {
                                    // The copy state is kept per data item: copies left, the
                                    // caller's copy number, the stream position just after this
                                    // item (the replay point), the start page and the current
                                    // watermark. copyIndex is then reset so the first pass counts from
                                    // zero.
                                    this.namedSources[dataItem1.DataItemId] = new DataItemState(tStartDataItem.Copies, cursor.copyIndex,
                                        cursor.GetBlockEndPosition(), tStartDataItem.PageNo, activeWatermark);
                                    dataItem1.Copies = tStartDataItem.Copies;
                                    cursor.copyIndex = 0;
                                }

                                if (Printer.RenderContext != null)
                                {
                                    // The block-break flag is true only for a top-level data item
                                    // that starts a new page per record.
                                    Printer.RenderContext.WriteBlockBreak(dataItem1.DataItemId, dataItem1.Parent == null && dataItem1.NewPagePerRecord);
                                }
                                break;
                            }
                        case ElementKind.EndDataItem:
                            {
                                // Closes a data item. If it saved copy state, it either replays
                                // the item from its saved position or, after the last pass,
                                // restores the caller's copy index and removes the state.
                                DataItem dataItem1 = GetDataItem(((tEndDataItem)item).DataItemId);
                                isPrinting = false;
                                if (namedSources.ContainsKey(dataItem1.DataItemId))
                                {
                                    // The post-decrement gives the count before this pass. With
                                    // Copies 3, the block runs with copyIndex 0 and is then
                                    // replayed with copyIndex 1, 2 and 3. It is closed on the
                                    // fourth end, when copiesLeft is 0.
                                    int copiesLeft = namedSources[dataItem1.DataItemId].SectionIndex--;
                                    // Every end reapplies the watermark that was active when the
                                    // data item began, so both replays and the output that follows
                                    // start under it.
                                    if (namedSources[dataItem1.DataItemId].Watermark2 != null)
                                    {
                                        this.ApplyWatermark(namedSources[dataItem1.DataItemId].Watermark2);
                                    }
                                    // This was the last copy. The caller's copy number (copyIndex) is
                                    // restored, and the saved state is dropped so a later block
                                    // with the same id starts fresh.
                                    if (copiesLeft <= 0)
                                    {
                                        cursor.copyIndex = namedSources[dataItem1.DataItemId].CopyIndex;
                                        // hasPendingOutput is set when a PDF page was drawn after
                                        // the last section started. In that case the printer is
                                        // told to drop its last page.
                                        if (hasPendingOutput)
                                        {
                                            Printer.RemoveLastPage = true;
                                        }
                                        long savedPosition = cursor.GetBlockEndPosition();
                                        cursor.SeekTo(namedSources[dataItem1.DataItemId].Timestamp);
                                        // Scans from the replay point to the first section. If a
                                        // SubPdf comes first, isPrinting is set, so the next
                                        // NewPage is passed over instead of ending another page.
                                        while ((item = (tBase)cursor.ReadBlock()) != null && item.GetKind() != ElementKind.StartSection)
                                        {
                                            if (item.GetKind() == ElementKind.SubPdf)
                                            {
                                                isPrinting = true;
                                                break;
                                            }
                                        }
                                        // Reading then carries on after this end block, where it
                                        // stood before the scan.
                                        cursor.SeekTo(savedPosition);
                                        namedSources.Remove(dataItem1.DataItemId);
                                    }
                                    else
                                    {
                                        // The replay's copy number counts up from 1. With Copies 3
                                        // and copiesLeft 3, it is 3 - 3 + 1 = 1.
                                        cursor.copyIndex = dataItem1.Copies - copiesLeft + 1;
                                        if (Printer.RenderContext != null)
                                        {
                                            Printer.RenderContext.WriteBlockBreak(dataItem1.DataItemId,
                                                dataItem1.Parent == null && dataItem1.NewPagePerRecord);
                                        }
                                        // Rewinds to the block after the StartDataItem and selects
                                        // the paper bin for the page the data item began on. A
                                        // data item with a data set also restarts its page
                                        // numbering at 1.
                                        cursor.SeekTo(namedSources[dataItem1.DataItemId].Timestamp);
                                        Printer.AddPaperBin(Printer.GetPaperSource(namedSources[dataItem1.DataItemId].PageNo2, false));
                                        if (dataItem1.hasDataSet)
                                        {
                                            Printer.CurrentPage = 1;
                                        }

                                        // Looks ahead for a NewPage before the first section. If
                                        // one is found, its page number becomes current and
                                        // isPrinting is set, so that NewPage is passed over when
                                        // the replay reads it, because the page ends here.
                                        while ((item = (tBase)cursor.ReadBlock()) != null && item.GetKind() != ElementKind.StartSection)
                                        {
                                            if (item.GetKind() == ElementKind.NewPage)
                                            {
                                                isPrinting = true;
                                                Printer.CurrentPage = ((tNewPage)item).PageNo;
                                                break;
                                            }
                                        }
                                        // Seeks back again, because the look-ahead moved the
                                        // cursor, and the replay must read every block from the
                                        // saved point.
                                        cursor.SeekTo(namedSources[dataItem1.DataItemId].Timestamp);
                                        e.HasMorePages = true;
                                        if (Printer.RenderContext != null && Printer.PageHeight != int.MaxValue)
                                        {
                                            // For output through a render context with a finite
                                            // page height, the height used so far is added to
                                            // rowOffsetTotal, so text in the replay continues
                                            // below it instead of overlapping it.
                                            rowOffsetTotal += currentY;
                                        }
                                        // If a PDF page has already filled this page, the replay
                                        // continues in this same call. Otherwise PageCount2 is
                                        // raised and returning ends the page, so each replay
                                        // begins on a new page.
                                        if (hasPendingOutput)
                                        {
                                            hasPendingOutput = false;
                                        }
                                        else
                                        {
                                            Printer.PageCount2 += 1;
                                            return;
                                        }
                                    }
                                }
                                break;
                            }
                        case ElementKind.StartSection:
                            {
                                // A new section means any PDF page drawn before it no longer
                                // counts as the last output for EndDataItem.
                                hasPendingOutput = false;
                                tStartSection tStartSection = (tStartSection)item;
                                DataItem dataItem1 = GetDataItem(tStartSection.DataItemId);
                                currentSection = dataItem1.FindSection(tStartSection.SectionId);
                                // The section's height for this instance comes from the block.
                                // Images subtract each field's Top from it, and text receives it
                                // as is.
                                currentSection.TopMargin2 = tStartSection.MaxHeight;
                                double offset = tStartSection.PageOffset;
                                if (Printer.RenderContext != null)
                                {
                                    Printer.RenderContext.SetContext(tStartSection.DataItemId,
                                        dataItem1.Parent == null ? string.Empty : dataItem1.Parent.DataItemId,
                                        tStartSection.SectionId, currentSection.Kind);
                                    // For a render context with a finite page height, repeated
                                    // sections are passed over instead of drawn. These are
                                    // transport headers and footers, headers not marked First, and
                                    // footers not marked Last.
                                    if (Printer.PageHeight != int.MaxValue &&
                                        (currentSection.Kind == DataSection.SectionKind.TransHeader || currentSection.Kind == DataSection.SectionKind.TransFooter ||
                                         (currentSection.Kind == DataSection.SectionKind.Header && tStartSection.Where != WhereEnum.First ||
                                          currentSection.Kind == DataSection.SectionKind.Footer &&
                                          tStartSection.Where != WhereEnum.Last)))
                                    {
                                        long sectionStart;
                                        do
                                        {
                                            // sectionStart stays at the position just before the
                                            // block last read. After the loop it points at the
                                            // EndSection, so seeking there lets the main loop read
                                            // and apply that EndSection next.
                                            sectionStart = cursor.GetBlockEndPosition();
                                            item = (tBase)cursor.ReadBlock();
                                        } while (item != null && item.GetKind() != ElementKind.EndSection);

                                        if (item.GetKind() == ElementKind.EndSection)
                                        {
                                            double pageOffset = ((tEndSection)item).PageOffset;
                                            // Removes from rowOffsetTotal the space the skipped
                                            // section would have taken. With currentY 2.0 and an
                                            // end offset of 3.5, 1.5 is removed. With an end
                                            // offset of 1.0, which is below currentY, all 1.0 is
                                            // removed.
                                            rowOffsetTotal = rowOffsetTotal - (pageOffset - (pageOffset >= currentY ? currentY : 0.0));
                                            offset = currentSection.IsPrintable ? currentY : pageOffset;
                                        }
                                        currentSection = null;
                                        cursor.SeekTo(sectionStart);
                                    }
                                    else
                                    {
                                        // The final footer is placed right after the content above
                                        // it, at currentY, instead of at its recorded offset.
                                        if (currentSection.Kind == DataSection.SectionKind.Footer &&
                                            tStartSection.Where == WhereEnum.Last)
                                        {
                                            offset = currentY;
                                        }
                                    }
                                }
                                currentY = offset;
                                break;
                            }
                        case ElementKind.EndSection:
                            {
                                tEndSection tEndSection = (tEndSection)item;
                                // After a section, the vertical position jumps to the offset
                                // recorded for its end.
                                currentY = tEndSection.PageOffset;
                                currentSection = null;
                                break;
                            }
                        case ElementKind.RowOffset:
                            {
                                double rowOffset = ((tRowOffset)item).RowOffset;
                                // The row's height moves currentY down. Fonts shrunk by FitRow get
                                // their saved sizes back here, so the next row starts from the
                                // designed sizes.
                                currentY += rowOffset;
                                foreach (var fitted in fittedFontSizes)
                                    fitted.Key.FontSize = fitted.Value;
                                fittedFontSizes.Clear();
                                break;
                            }
                        case ElementKind.FitRow:
                            {
                                // Reads the row's Text blocks up to its RowOffset twice, then
                                // rewinds so the main loop draws them. The first pass measures the
                                // size each text needs to fit. If any is smaller than its field's
                                // size, the second pass gives every text field in the row the
                                // smallest size. Fields at 10 points that need 8 and 10 are both
                                // drawn at 8.
                                long rowStart = cursor.GetBlockEndPosition();
                                float minFontSize = float.MaxValue;
                                double maxFontSize = 0;
                                bool shrink = false;
                                while ((item = (tBase)cursor.ReadBlock()) != null &&
                                       item.GetKind() != ElementKind.RowOffset)
                                {
                                    if (item.GetKind() == ElementKind.Text)
                                    {
                                        tText tText = (tText)item;
                                        string str = cursor.ExpandPlaceholders(tText.Text, Printer.RenderContext != null);
                                        FieldMap field = currentSection.Properties[tText.ControlId];
                                        float fittedSize = field.MeasureTextHeight(Printer, str, mixedGraphics, tText.controlFormat);
                                        shrink |= fittedSize < field.FontSize;
                                        minFontSize = Math.Min(fittedSize, minFontSize);
                                        maxFontSize = Math.Max(field.FontSize, maxFontSize);
                                    }
                                }

                                if (shrink)
                                {
                                    cursor.SeekTo(rowStart);
                                    while ((item = (tBase)cursor.ReadBlock()) != null &&
                                           item.GetKind() != ElementKind.RowOffset)
                                    {
                                        if (item.GetKind() == ElementKind.Text)
                                        {
                                            tText tText = (tText)item;
                                            FieldMap fittedField = currentSection.Properties[tText.ControlId];
                                            // The original size is saved only the first time a
                                            // field appears, so a field listed twice never has its
                                            // shrunk size saved as the original.
                                            if (!fittedFontSizes.ContainsKey(fittedField))
                                                fittedFontSizes.Add(fittedField, fittedField.FontSize);
                                            fittedField.FontSize = minFontSize;
                                        }
                                    }
                                }

                                // Rewinds to the block after FitRow in both cases, so the row's
                                // blocks are drawn by the normal cases with the adjusted sizes.
                                cursor.SeekTo(rowStart);
                                break;
                            }
                        case ElementKind.Text:
                            {
                                tText tText1 = (tText)item;
                                FieldMap field = currentSection.Properties[tText1.ControlId];
                                if (field.IsTableCell)
                                {
                                    // A table cell takes its height from the block, so cells in
                                    // one row can be drawn to the row's real height.
                                    field.BoxHeight = tText1.RealHeight;
                                }

                                // Barcode text holds base64 image data. A decoding or drawing
                                // failure is swallowed, which leaves the field empty, and empty
                                // text draws nothing.
                                if (field.DisplayMode == "Barcode")
                                {
                                    try
                                    {
                                        if (tText1.Text != string.Empty)
                                        {
                                            byte[] barcodeData = Convert.FromBase64String(tText1.Text);
                                            ImageBytes imageBytes = new ImageBytes(FileSignatures.Detect(barcodeData), barcodeData);
                                            ImageOrPdf imageOrPdf = imageBytes.ToImageOrPdf();
                                            field.RenderContent(Printer, currentY, imageOrPdf.Image, imageOrPdf.Pdf, mixedGraphics,
                                                currentSection.TopMargin2 - field.Top);
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    break;
                                }
                                else if (tText1.DataType == "Blob" && tText1.Text != string.Empty)
                                {
                                    // Blob data may decode to image bytes or to a string. Images
                                    // are drawn like barcodes, strings are expanded and drawn as
                                    // text, and any other result draws nothing.
                                    object obj = FileSignatures.FromByteArray(Convert.FromBase64String(tText1.Text));
                                    if (obj is ImageBytes)
                                    {
                                        ImageOrPdf imageOrPdf = (obj as ImageBytes).ToImageOrPdf();
                                        field.RenderContent(Printer, currentY, imageOrPdf.Image, imageOrPdf.Pdf, mixedGraphics,
                                            currentSection.TopMargin2 - field.Top);
                                    }
                                    else if (obj is string)
                                    {
                                        string str = cursor.ExpandPlaceholders(obj as string, Printer.RenderContext != null);
                                        field.Render(Printer, currentY + rowOffsetTotal, str, tText1.DataType, mixedGraphics,
                                            tText1.controlFormat, true, currentSection.TopMargin2);
                                    }
                                    break;
                                }
                                else
                                {
                                    // With a render context, the ExcelText variant is drawn
                                    // instead of Text. Text is offset by rowOffsetTotal, while
                                    // images and shapes use currentY alone.
                                    string str2 = cursor.ExpandPlaceholders(Printer.RenderContext == null ? tText1.Text : tText1.ExcelText,
                                        Printer.RenderContext != null);
                                    field.Render(Printer, currentY + rowOffsetTotal, str2, tText1.DataType, mixedGraphics,
                                        tText1.controlFormat, true, currentSection.TopMargin2);
                                    break;
                                }
                            }
                        case ElementKind.DataSet:
                            {
                                tDataSet tDataSet = (tDataSet)item;
                                // The data set is drawn from the block's XML schema and data at
                                // currentY.
                                currentSection.Properties[tDataSet.ControlId].DrawData(Printer, Convert.ToSingle(currentY), tDataSet.XmlSchema,
                                    tDataSet.XmlDataSet, mixedGraphics);
                                break;
                            }
                        case ElementKind.Pdf:
                            {
                                byte[] pdfData = ((tPdf)item).Image2.ImageData;
                                // Works as in ResetPageState: the PDF is loaded and stored so
                                // later PdfRef blocks can draw its pages by index.
                                Printer.pendingObjects.Add((FieldMap.LoadDocumentState(pdfData), pdfData));
                                break;
                            }
                        case ElementKind.PdfRef:
                            {
                                // Draws one page of a stored PDF as a full page, and returning
                                // ends the page. Without graphics, the block is passed over.
                                if (mixedGraphics.HasGraphics)
                                {
                                    this.isPrinting = true;
                                    this.hasPendingOutput = true;
                                    tPdfRef tPdfRef = (tPdfRef)item;
                                    long savedPosition = cursor.GetBlockEndPosition();
                                    // Checks for more blocks before drawing, then seeks back so
                                    // that block is handled on the next page.
                                    e.HasMorePages = this.TryAdvanceCopy(cursor.ReadBlock() != null);
                                    cursor.SeekTo(savedPosition);
                                    mixedGraphics.ClearPage();
                                    var pdfEntry = ((PdfDocumentState, byte[]))Printer.pendingObjects[tPdfRef.PdfNo];
                                    FieldMap.DrawPdfPage(this.Printer, pdfEntry.Item1, tPdfRef.PdfPageNo, mixedGraphics, new PointF(0, 0), null, true, pdfEntry.Item2);
                                    return;
                                }
                                break;
                            }
                        case ElementKind.SubPdf:
                            {
                                if (mixedGraphics.HasGraphics)
                                {
                                    this.isPrinting = true;
                                    this.hasPendingOutput = true;
                                    // Draws the first page of an inline PDF as a full page. If the
                                    // PDF has more pages, it is stored and copyCount is set to 1,
                                    // so later calls draw the remaining pages at the top of
                                    // OnPrintPage.
                                    byte[] subPdfData = ((tSubPdf)item).Image2.ImageData;
                                    PdfDocumentState pdfDocumentState = FieldMap.LoadDocumentState(subPdfData);
                                    mixedGraphics.ClearPage();
                                    FieldMap.DrawPdfPage(this.Printer, pdfDocumentState, 0, mixedGraphics, new PointF(0, 0), null, true, subPdfData);
                                    if (pdfDocumentState.PageCount > 1)
                                    {
                                        this.pdfState = pdfDocumentState;
                                        this.pdfBytes = subPdfData;
                                        copyCount = 1;
                                        e.HasMorePages = true;
                                        return;
                                    }
                                    long savedPosition = cursor.GetBlockEndPosition();
                                    e.HasMorePages = this.TryAdvanceCopy(cursor.ReadBlock() != null);
                                    cursor.SeekTo(savedPosition);
                                    return;
                                }
                                break;
                            }
                        case ElementKind.Image:
                            {
                                tImage tImage = (tImage)item;
                                ImageOrPdf imageOrPdf = tImage.Image2.ToImageOrPdf();
                                // A cached image is appended to pages. Later ImageRef blocks
                                // select it by its index there, ImageNo.
                                if (tImage.Cache)
                                {
                                    this.pages.Add(imageOrPdf);
                                }
                                FieldMap field = currentSection.Properties[tImage.ControlId];
                                if (field.IsTableCell)
                                {
                                    field.BoxHeight = tImage.RealHeight;
                                }
                                field.RenderContent(Printer, currentY, imageOrPdf.Image, imageOrPdf.Pdf, mixedGraphics, currentSection.TopMargin2 - field.Top);
                                break;
                            }
                        case ElementKind.EmbeddedImage:
                            {
                                tEmbeddedImage tEmbeddedImage = (tEmbeddedImage)item;
                                FieldMap field = currentSection.Properties[tEmbeddedImage.ControlId];
                                if (field.IsTableCell)
                                {
                                    field.BoxHeight = tEmbeddedImage.RealHeight;
                                }
                                // The image comes from the field's own design, not from the
                                // stream.
                                field.RenderContent(Printer, currentY, field.GetImage().Image, field.GetImage().Pdf, mixedGraphics, currentSection.TopMargin2 - field.Top);
                                break;
                            }
                        case ElementKind.ImageRef:
                            {
                                tImageRef tImageRef = (tImageRef)item;
                                FieldMap field = currentSection.Properties[tImageRef.ControlId];
                                if (field.IsTableCell)
                                {
                                    field.BoxHeight = tImageRef.RealHeight;
                                }
                                ImageOrPdf imageOrPdf = pages[tImageRef.ImageNo];
                                field.RenderContent(Printer, currentY, imageOrPdf.Image, imageOrPdf.Pdf, mixedGraphics, currentSection.TopMargin2 - field.Top);
                                break;
                            }
                        case ElementKind.Shape:
                            {
                                tShape tShape = (tShape)item;
                                FieldMap field = currentSection.Properties[tShape.ControlId];
                                // Unlike text and image fields, a shape always takes its height
                                // from the block, whether or not it is a table cell.
                                field.BoxHeight = tShape.RealHeight;
                                field.DrawElement(Printer, Convert.ToSingle(currentY), tShape.ExtraSpace, mixedGraphics);
                                break;
                            }
                        case ElementKind.Error:
                            {
                                // Error rows are drawn only when there is a GDI or PDF surface.
                                if (mixedGraphics.Graphics != null || mixedGraphics.PdfGraphics != null)
                                {
                                    this.DrawErrorRow((tError)item, mixedGraphics, false);
                                }
                                break;
                            }
                        case ElementKind.NewPage:
                            {
                                // When isPrinting is false, this block ends the page: page bands
                                // are drawn, the next page's orientation, paper source and number
                                // are set, and returning ends the page. When isPrinting is true, a
                                // PDF page or a data item replay has already ended it, so the
                                // block is only consumed.
                                if (!this.isPrinting)
                                {
                                    e.HasMorePages = true;
                                    if (e.PageSettings != null)
                                    {
                                        if (!hasErrors)
                                        {
                                            CreateHeaderBand()?.RenderSections(Printer, mixedGraphics);
                                            CreateFooterBand()?.RenderSections(Printer, mixedGraphics);
                                        }
                                        e.PageSettings.Landscape = ((tNewPage)item).Landscape;
                                        Printer.ApplyPaperSource(((tNewPage)item).PageNo, ((tNewPage)item).LastPage);
                                        Printer.PageCount2 += 1;
                                        Printer.CurrentPage = ((tNewPage)item).PageNo;
                                        // For a page range, once PageCount2 - 1 reaches ToPage,
                                        // TryAdvanceCopy(false) ends this copy or starts the next
                                        // one. Pages before FromPage are cleared, and reading
                                        // continues in the same call, so the next page is drawn
                                        // over the cleared surface. With designer errors, the
                                        // header and footer bands are drawn on it again.
                                        if (e.PageSettings.PrinterSettings.PrintRange == PrintRange.SomePages ||
                                            e.PageSettings.PrinterSettings.PrintRange == PrintRange.CurrentPage)
                                        {
                                            if (Printer.PageCount2 - 1 >= e.PageSettings.PrinterSettings.ToPage)
                                            {
                                                e.HasMorePages = this.TryAdvanceCopy(false);
                                            }
                                            if (Printer.PageCount2 - 1 < e.PageSettings.PrinterSettings.FromPage)
                                            {
                                                mixedGraphics.ClearPage();
                                                if (!hasErrors)
                                                    break;
                                                CreateHeaderBand()?.RenderSections(Printer, mixedGraphics);
                                                var pageFooter = CreateFooterBand();
                                                if (pageFooter == null)
                                                    break;
                                                pageFooter.RenderSections(Printer, mixedGraphics);
                                                break;
                                            }
                                        }
                                    }
                                    // As in the replay, the height used so far is added to
                                    // rowOffsetTotal for render-context output with a finite page
                                    // height.
                                    if (Printer.RenderContext != null && Printer.PageHeight != int.MaxValue)
                                    {
                                        rowOffsetTotal += currentY;
                                    }
                                    return;
                                }
                                else
                                {
                                    // This NewPage is consumed, and isPrinting is cleared so the
                                    // next NewPage ends a page again.
                                    isPrinting = false;
                                    break;
                                }
                            }
                    }
                }
                // The stream is exhausted, so this page is the last of the copy unless
                // TryAdvanceCopy starts another one.
                e.HasMorePages = this.TryAdvanceCopy(false);
            }
        }

        private void ReservedHook(string value)
        {
        }

        /// <summary>
        /// Delegates to the data item's TakeTotal. GroupTotalFieldNo defaults to 0.
        /// </summary>
        public decimal RestoreTotal(string DataItemId, int TotalNo, int GroupTotalFieldNo = 0)
        {
            return GetDataItem(DataItemId).TakeTotal(TotalNo, GroupTotalFieldNo);
        }

        /// <summary>
        /// Once any record is queued, every later record is queued too, so they keep their order. A
        /// record is rendered directly only when the queue is empty, and only then does a NewPage
        /// raise pageCounter.
        /// </summary>
        private void QueueRecord(tBase record)
        {
            if (this.HasQueuedRecords())
            {
                this.baseItems.Add(record);
                return;
            }

            if (record is tNewPage)
                ++this.pageCounter;
            this.dataSource.RenderItem(record);
        }

        private bool HasQueuedRecords()
        {
            // Reports whether baseItems holds any record. The LINQ Count<tBase>() counts every
            // element to find out.
            return this.baseItems.Count<tBase>() > 0;
        }
    }
}
