/*
 * Formats decoded values for display, runs control-property scripts, and replays a recorded stream
 * of report items onto pages through the PrintDocument BeginPrint and PrintPage events. BeginPrint
 * resets state and calls ProcessItems, which consumes the leading setup records (attached PDFs,
 * watermarks, paper sources, per-page watermarks) and rewinds to just after the last one.
 * PrintPage is then called once per page and reads records until a page break, an embedded PDF
 * page or the end of the stream, placing each field with the shared currentY, cumulativeOffset and
 * currentSection. RepeatCopy restarts the stream when extra copies must be produced by replay. On
 * the writing side, QueueItem either holds items in resenderCache or sends them to pageWriter, and
 * FinishDataItem decides whether a data item's queued output is discarded or flushed.
 */
namespace AlveZa {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Dynamics.Nav.Runtime;
    using DevExpress.Drawing;

    public partial class Report {

        /// <summary>
        /// Fetched lazily from Backend and cached; when Backend is null or returns null, the getter
        /// yields an empty string but leaves the field null, so the next read asks Backend again.
        /// </summary>
        public string CompanyCountryCode { set { companyCountry = value; } get { if (companyCountry == null) companyCountry = Backend?.FormatCountryCode(); return companyCountry ?? string.Empty; } }


        /// <summary>
        /// Decodes the raw text, then picks both the display string and a format category from the
        /// value's runtime type name; a value that decodes to null becomes an empty string with
        /// category "string". A non-null defaultFormat overrides the per-type default formatting.
        /// </summary>
        internal object FormatValue(string text, out string format, string defaultFormat) {
            var value = DecodeValue(text);
            if (value == null) {
                format = "string";
                return string.Empty;
            }
            var typeName = value.GetType().ToString();
            if (typeName == ResourceStrings.GetString(1812796620)) {
                format = ResourceStrings.GetString(1812795597);
            } else if (typeName == "System.Decimal" || typeName == ResourceStrings.GetString(1812848758) || typeName == ResourceStrings.GetString(1812848746)) {
                // Convert.ToDecimal throws OverflowException for infinite or NaN doubles, so those
                // are printed as 0 instead.
                decimal decimalValue = value is double db && (double.IsInfinity(db) || double.IsNaN(db)) ? 0 : Convert.ToDecimal(value);
                // Both FormatDecimal overloads are virtual and use Backend's format provider, so
                // the number's appearance can be changed in one place.
                if (defaultFormat == null)
                    value = FormatDecimal(decimalValue);
                else
                    value = FormatDecimal(decimalValue, defaultFormat);
                format = "number";
            } else if (typeName == "System.Int32") {
                // A null format becomes "", which gives the general numeric format under Backend's
                // culture.
                value = ((Int32)value).ToString(defaultFormat ?? "", Backend.GetFormatProvider());
                format = "number";
            } else if (typeName == "System.Int64") {
                value = ((Int64)value).ToString(defaultFormat ?? "", Backend.GetFormatProvider());
                format = "number";
            } else if (typeName == "System.DateTime") {
                var date = (DateTime)value;
                // With no explicit format, the raw text marker chooses one: "NAV_DATE" gives short
                // date "d", "NAV_DATETIME" gives general date/time "G", and anything else gives
                // the default ToString format.
                if (defaultFormat == null) {
                    if (text == "NAV_DATE")
                        defaultFormat = "d";
                    else if (text == "NAV_DATETIME")
                        defaultFormat = "G";
                    else
                        defaultFormat = "";
                }
                // The value is converted to local time before formatting, so the printed date/time
                // follows the machine's time zone.
                value = date.ToLocalTime().ToString(defaultFormat, Backend.GetFormatProvider());
                format = "date";
                // When the printer shows a grid, the formatted text is passed through ShortenYear
                // together with the original date.
                if (Printer.ShowGrid || defaultFormat == null)
                    value = ShortenYear(date, (String)value);
            } else if (typeName == ResourceStrings.GetString(1812849584) || typeName == ResourceStrings.GetString(1812849576) || typeName == ResourceStrings.GetString(1812849605)) {
                format = ResourceStrings.GetString(1812795421);
            } else if (typeName == ResourceStrings.GetString(1812849633)) {
                value = value.ToString();
                format = ResourceStrings.GetString(1812849478);
            } else {
                value = value.ToString();
                format = "string";
            }
            return value;
        }

        /// <summary>
        /// Requires the scripting engine to be set up first; a new ControlProperties object is
        /// exposed to the script under the name "ControlProperties", the script fills it while it
        /// runs, and the caller gets back that same object.
        /// </summary>
        internal ControlProperties GetControlProperties(string code) {
            CheckScriptingEngine(this);
            ControlProperties props = new ControlProperties();
            Host.AddHostObject(props, "ControlProperties", false);
            Host.Execute(code);
            return props;
        }

        /// <summary>
        /// Clearing Host after disposal makes a repeated call a no-op.
        /// </summary>
        internal void DisposeScript() {
            if (Host != null) {
                Host.DisposeScriptHost();
                Host = null;
            }
        }

        internal virtual string FormatDecimal(decimal decimalValue) {
            return decimalValue.ToString("R", Backend.GetFormatProvider());
        }

        internal virtual string FormatDecimal(decimal decimalValue, string format) {
            return decimalValue.ToString(format, Backend.GetFormatProvider());
        }

        public string RequestPageCaptions {
            get {
                // Null when no Backend is attached; the true/false argument is the only difference
                // from RequestPageValues.
                return Backend?.DescribeFlag(true);
            }
        }

        public string RequestPageValues {
            get {
                return Backend?.DescribeFlag(false);
            }
        }
        /// <summary>
        /// The backend's current page is switched to 1033 only while the view is applied, and the
        /// finally block restores the earlier value even when ALSetView throws.
        /// </summary>
        private void SetRecordView(NavRecord record, string key) {
            int previous = Backend.GetTotalPages();
            try {
                Backend.SetCurrentPage(1033);
                record.ALSetView(key);
            } finally {
                Backend.SetCurrentPage(previous);
            }
        }
        /// <summary>
        /// Filter evaluation is delegated to Backend, with this report passed as context.
        /// </summary>
        internal object ProcessRequest(DocumentInfo info) {
            return Backend.EvaluateFilter(info, this);
        }

        /// <summary>
        /// Draws one row of the error table at errorY. On the first call (errorY is 0) it first
        /// draws a title and a bold header row; errorY is set to 40 before the recursive header
        /// call so that recursion does not repeat the title. Each row then moves errorY down by 38.
        /// </summary>
        private void DrawError(tError tError, MixedGraphics gr, bool bold) {
            DXSolidBrush brush = new DXSolidBrush(System.Drawing.Color.Black);
            if (this.errorY == 0) {
                gr.DrawString("Code execution errors", Printer.FontHelper.CreateFont("Microsoft Sans Serif", 10 * Printer.LineHeight, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point), brush, Printer.BoxF(240, 0, 225, 25));
                errorY = 40;
                DrawError(new tError("Code ID", "Section ID", "Control ID", "Property", "Value if available", "Error"), gr, true);
            }
            // Font size is scaled by Printer.LineHeight, so rows grow with the printer's line
            // height.
            var f = Printer.FontHelper.CreateFont("Microsoft Sans Serif", 6 * Printer.LineHeight, bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            // Columns are laid out by moving rect.X right of the first column: +0.6, +1.2, +1.9,
            // +2.6 and +5.1; the last column's width is 8 minus its X, so it stretches to 8.
            var rect = Printer.BoxF(0, errorY, 59, 38);
            gr.DrawString(tError.DataItemId == null ? "" : tError.DataItemId, f, brush, rect);
            rect.X = rect.X + 0.6f;
            gr.DrawString(tError.SectionId == null ? "" : tError.SectionId, f, brush, rect);
            rect.X = rect.X + 0.6f;
            rect.Width = 0.69f;
            gr.DrawString(tError.ControlId == null ? "" : tError.ControlId, f, brush, rect);
            rect.X = rect.X + 0.7f;
            // A null property prints as blank, while an empty one prints as "[data]", marking an
            // error on the field's data rather than on a named property.
            gr.DrawString(tError.Property == null ? "" : tError.Property == "" ? "[data]" : tError.Property, f, brush, rect);
            rect.X = rect.X + 0.7f;
            rect.Width = 2.49f;
            gr.DrawString(tError.Value == null ? "" : tError.Value, f, brush, rect);
            rect.X = rect.X + 2.5f;
            rect.Width = 8 - rect.X;
            gr.DrawString(tError.Error == null ? "" : tError.Error, f, brush, rect);
            errorY = errorY + 38;
        }

        /// <summary>
        /// Reads the setup records that come before the first data item and then rewinds to just
        /// after the last one it consumed, so PrintPage re-reads the first data item record itself.
        /// Page count, offsets and cached header/body/background renderers are reset, because this
        /// runs at the start of every printed copy.
        /// </summary>
        private void ProcessItems() {
            long position = itemStream.GetPosition();
            Printer.PageCount2 = 1;
            cumulativeOffset = 0;
            bodyRenderer = null;
            headerItem = null;
            backgroundItem = null;
            isPdfPaging = false;
            // Captions and values are rebuilt from the section definitions so that each copy
            // starts without watermark changes made during the previous pass.
            if (headerSections != null)
                currentValues = new ParameterMap(headerSections);
            if (footerSections != null)
                currentCaptions = new ParameterMap(footerSections);
            tBase item;
            while ((item = (tBase)itemStream.ReadNextRecord()) != null) {
                var kind = item.GetRecordType();
                // Only the paper bin for the first data item's page is chosen here; the loop stops
                // and the data item is left for PrintPage.
                if (kind == ItemKind.StartDataItem) {
                    if (Printer.FontMap != null)
                        Printer.SetPaperBin(Printer.GetPaperSource(((tStartDataItem)item).PageNo, false));
                    break;
                }
                switch (kind) {
                    case ItemKind.AddPdfToCollection:
                        Printer.PendingObjects.Add(ReportElement.LoadPdfState(((tPdf)item).Data.Bytes));
                        // position moves past each setup record as it is consumed; records of
                        // other kinds are passed over without moving it, so the final SetPosition
                        // goes back to just after the last setup record read.
                        position = itemStream.GetPosition();
                        break;
                    case ItemKind.Watermark:
                        SetWatermark(item as tWatermark);
                        position = itemStream.GetPosition();
                        break;
                    case ItemKind.PaperSource:
                        Printer.PaperSource(((tPaperSource)item).PaperBinNo, ((tPaperSource)item).PageNo);
                        position = itemStream.GetPosition();
                        break;
                    case ItemKind.PageWatermark:
                        var pageWatermark = (tPageWatermark)item;
                        if (pageWatermarks == null)
                            pageWatermarks = new Dictionary<int, ImageBytes>();
                        // Keyed by page number; a later record for the same page replaces the
                        // earlier one.
                        pageWatermarks[pageWatermark.PageNo] = pageWatermark.Data;
                        position = itemStream.GetPosition();
                        break;
                }
            }
            itemStream.SetPosition(position);
        }

        /// <summary>
        /// Page links are reset even when there is no item stream, so a run with nothing to print
        /// starts with an empty list.
        /// </summary>
        void BeginPrint(Object sender, System.Drawing.Printing.PrintEventArgs e) {
            Printer.PageLinks2 = new List<PageLink>();
            if (itemStream == null)
                return;
            // The printer chosen in the print dialog replaces the report's printer name when they
            // differ.
            if (sender != null && (sender as System.Drawing.Printing.PrintDocument).PrinterSettings.PrinterName != Printer.PrinterName) {
                Printer.SetPrinterName((sender as System.Drawing.Printing.PrintDocument).PrinterSettings.PrinterName);
            }
            // Copies are produced by replaying the stream when the mode is Repeat, or when the
            // mode is Default and the printer reports it can make only one copy; for example,
            // Copies = 3 gives 2 replays. Otherwise the driver is left to make the copies and
            // nothing is replayed.
            if (sender != null &&
                ((Printer.GetExportOptions() == CopiesMode.Repeat) ||
                    (Printer.GetExportOptions() == CopiesMode.Default && (sender as System.Drawing.Printing.PrintDocument).PrinterSettings.MaximumCopies == 1))) {
                remainingCopies = Printer.Copies - 1;
            } else {
                remainingCopies = 0;
            }
            this.ProcessItems();
        }
        /// <summary>
        /// Used wherever the code decides whether another page follows. A true input is returned
        /// unchanged; at the end of the stream it starts the next replayed copy if one remains and
        /// returns true so that PrintPage is called again.
        /// </summary>
        bool RepeatCopy(bool hasMorePages) {
            if (hasMorePages)
                return hasMorePages;
            if (remainingCopies > 0) {
                itemStream.StartPrint(Printer);
                this.ProcessItems();
                remainingCopies -= 1;
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Watermarks met during printing set watermarkChanged, so PrintPage drops its cached body
        /// and header renderers before the next page.
        /// </summary>
        void ApplyWatermark(tWatermark x) {
            SetWatermark(x);
            watermarkChanged = true;
        }
        /// <summary>
        /// The text watermark is applied to the caption map and the image watermark to the value
        /// map, both passed by ref. The watermark is also stored so copy replays can restore it.
        /// </summary>
        void SetWatermark(tWatermark x) {
            x.ApplyTextWatermark(ref currentCaptions);
            x.ApplyImageWatermark(ref currentValues);

            currentWatermark = x;
        }

        private void PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs e) {
            // Renders into the printer's PDF graphics when one is set, otherwise through GDI; when
            // the event supplies a Graphics, GDI output on it is used instead.
            MixedGraphics mxgr = new MixedGraphics(e.Graphics, Printer.CurrentGraphics, Printer.CurrentGraphics == null ? MixedGraphics.RenderModes.Gdi : MixedGraphics.RenderModes.Pdf, Printer.IsPrintable);
            if (e.Graphics != null)
                mxgr = new MixedGraphics(e.Graphics, null, MixedGraphics.RenderModes.Gdi, Printer.IsPrintable);

            if (itemStream == null) {
                e.HasMorePages = false;
                return;
            }

            if (mxgr.HasGraphics) {
                // Everything on the page is laid out in inches, which the later offsets and
                // rectangle sizes depend on.
                mxgr.PageUnit = System.Drawing.GraphicsUnit.Inch;
                mxgr.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                if (pageWatermarks != null) {
                    // A watermark for the exact page number wins, and key 0 is the fallback for
                    // all pages; with entries {0: A, 3: B}, page 3 gets B and every other page
                    // gets A.
                    if (pageWatermarks.TryGetValue(Printer.PageCount2, out ImageBytes data) || pageWatermarks.TryGetValue(0, out data)) {
                        GetBackgroundItem().SetImage(data.ToImageOrPdf());
                        GetBackgroundItem().RenderControls(Printer, mxgr);
                    }
                }

                if (watermarkChanged) {
                    bodyRenderer = null;
                    headerItem = null;
                    watermarkChanged = false;
                }

                // With _previewAfterPage set, header and footer are drawn at the start of each
                // page; otherwise they are drawn when the NewPage record closes the page.
                if (_previewAfterPage) {
                    GetHeaderItem()?.RenderControls(Printer, mxgr);
                    GetFooterItem()?.RenderControls(Printer, mxgr);
                }
            }
            // Continues a multi-page embedded PDF at one page per call. For a 3-page PDF,
            // SubPdfRef draws page 0 and sets the index to 1; the next calls draw pages 1 and 2,
            // and after page 2 the index is 3, so the next record is peeked to decide whether more
            // pages follow.
            if (pendingPdf != null && pdfPageIndex < pendingPdf.PageCount && mxgr.HasGraphics) {
                hasPendingBreak = true;
                isPdfPaging = true;
                mxgr.ClearPage();
                ReportElement.DrawPdfPage(Printer, pendingPdf, pdfPageIndex++, mxgr, new System.Drawing.PointF(0, 0), null, false);
                if (pdfPageIndex < pendingPdf.PageCount) {
                    e.HasMorePages = true;
                    return;
                } else {
                    long pos = itemStream.GetPosition();
                    // The position is saved and restored around the peek, so the record is not
                    // consumed.
                    e.HasMorePages = RepeatCopy(itemStream.ReadNextRecord() != null);
                    itemStream.SetPosition(pos);
                    return;
                }
            } else {
                // Also reached when there is no graphics target, which drops any unfinished PDF.
                pendingPdf = null;
            }
            tBase xItemStartObj;
            while ((xItemStartObj = (tBase)itemStream.ReadNextRecord()) != null) {
                switch (xItemStartObj.GetRecordType()) {
                    case ItemKind.Watermark:
                        ApplyWatermark(xItemStartObj as tWatermark);
                        break;

                    case ItemKind.HiddenInk:
                        if (mxgr.HasGraphics) {
                            var hiddenInk = xItemStartObj as tHiddenInk;
                            System.Drawing.Brush b = new System.Drawing.SolidBrush(System.Drawing.Color.Transparent);
                            // A transparent brush makes the key=value text invisible while it is
                            // still written into the page output at its origin.
                            mxgr.DrawString(ResourceStrings.GetString(1812849406) + hiddenInk.Key + "=" + hiddenInk.Value, Printer.FontHelper.CreateFont("Microsoft Sans Serif", 12, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point), b, new System.Drawing.PointF(0, 0));
                        }
                        break;
                    case ItemKind.TrialMode:
                        if (mxgr.HasGraphics) {
                            tTrialMode tTrialMode = xItemStartObj as tTrialMode;
                            // Trial mode draws the marker text in red, experimental mode in blue.
                            // The text is measured first so that the rotation rectangle matches
                            // its size, and Save/Restore keeps the -90 degree rotation from
                            // affecting anything drawn later.
                            if (tTrialMode.TrialMode || tTrialMode.ExperimentalMode) {
                                System.Drawing.Brush b = tTrialMode.TrialMode ? new System.Drawing.SolidBrush(System.Drawing.Color.Red) : new System.Drawing.SolidBrush(System.Drawing.Color.Blue);
                                var sf = new System.Drawing.StringFormat(System.Drawing.StringFormat.GenericTypographic);
                                var fm = ResourceStrings.GetString(1812849202);
                                var f = Printer.FontHelper.CreateFont("Microsoft Sans Serif", 20, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
                                var gs = mxgr.MeasureString(fm, f, Int32.MaxValue, sf);
                                mxgr.Save();
                                mxgr.RotateTranslate(new System.Drawing.RectangleF(0, 0, gs.Width, gs.Height), -90, sf);
                                mxgr.DrawString(fm, Printer.FontHelper.CreateFont("Microsoft Sans Serif", 20, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point), b, new System.Drawing.PointF(0.1f, -0.1f), sf);
                                mxgr.Restore();
                            } else if (tTrialMode.NotifyMode && Environment.UserInteractive && !notifyShown) {
                                System.Windows.Forms.NotifyIcon notifyIcon = new System.Windows.Forms.NotifyIcon();
                                // The NotifyIcon value "7" selects the warning icon, "Error" and
                                // "Info" select their own icons, and any other value shows no
                                // icon.
                                switch (tTrialMode.NotifyIcon) {
                                    case "7":
                                        notifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Warning;
                                        break;
                                    case "Error":
                                        notifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Error;
                                        break;
                                    case "Info":
                                        notifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                                        break;
                                    default:
                                        notifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.None;
                                        break;
                                }

                                notifyIcon.BalloonTipText = tTrialMode.NotifyMessage;
                                notifyIcon.BalloonTipTitle = tTrialMode.NotifyTitle;
                                notifyIcon.Icon = AlveZa.Properties.Resources.ProgramIcon;
                                notifyIcon.Visible = true;
                                notifyIcon.ShowBalloonTip(2000);
                                notifyShown = true;
                                notifyIcon.Visible = false;
                            }
                        }
                        break;
                    case ItemKind.StartDataItem:
                        var tStart = (tStartDataItem)xItemStartObj;
                        var dataItem = GetDataItem(tStart.DataItemId);
                        // For a data item with copies, its state is saved: the count, the copy
                        // number in effect before it, the stream position just after this record,
                        // the page number and the current watermark. EndDataItem uses this state
                        // to replay the item, and CopyNo starts at 0 for the first pass.
                        if (tStart.Copies > 0) {
                            _copies[dataItem.DataItemId] = new DataItemCopyState(tStart.Copies, itemStream.CopyNo, itemStream.GetPosition(), tStart.PageNo, currentWatermark);
                            dataItem.Copies = tStart.Copies;
                            itemStream.CopyNo = 0;
                        }
                        // With an export context, a section end is written; the flag is true only
                        // for top-level items that start a new page per record.
                        if (Printer.Context != null)
                            Printer.Context.WriteSectionEnd(dataItem.DataItemId, dataItem.Parent == null && dataItem.NewPagePerRecord);
                        break;

                    case ItemKind.EndDataItem:
                        var item = GetDataItem(((tEndDataItem)xItemStartObj).DataItemId);
                        this.isPdfPaging = false;
                        if (_copies.ContainsKey(item.DataItemId)) {
                            var copyState = _copies[item.DataItemId];
                            // The post-decrement makes cnt the count before decrementing. With
                            // Copies = 2: the first end sees 2 and replays with CopyNo 1, the
                            // second sees 1 and replays with CopyNo 2, and the third sees 0 and
                            // restores the earlier CopyNo and removes the state, giving three
                            // passes in all.
                            var cnt = copyState.Count--;
                            // Restores the watermark saved at the data item's start, so every
                            // replay begins with the same watermark.
                            if (copyState.Watermark != null) {
                                SetWatermark(copyState.Watermark);
                            }
                            if (cnt <= 0) {
                                itemStream.CopyNo = copyState.CopyId;
                                _copies.Remove(item.DataItemId);

                                if (this.hasPendingBreak)
                                    Printer.HasPageLinks = true;
                            } else {
                                itemStream.CopyNo = item.Copies - cnt + 1;
                                if (Printer.Context != null)
                                    Printer.Context.WriteSectionEnd(item.DataItemId, item.Parent == null && item.NewPagePerRecord);
                                itemStream.SetPosition(copyState.Position);
                                Printer.SetPaperBin(Printer.GetPaperSource(copyState.PageNo, false));
                                if (item.HasDataSet)
                                    Printer.PageCount2 = 1;
                                // Looks ahead from the saved start, up to the first section start,
                                // for a page break and takes its page number. isPdfPaging is set
                                // so that when that NewPage is read again it only clears the flag
                                // and does not end a second page.
                                while ((xItemStartObj = (tBase)itemStream.ReadNextRecord()) != null && xItemStartObj.GetRecordType() != ItemKind.StartGroup) {
                                    if (xItemStartObj.GetRecordType() == ItemKind.NewPage) {
                                        isPdfPaging = true;

                                        Printer.PageCount2 = ((tNewPage)xItemStartObj).PageNo;
                                        break;
                                    }
                                }
                                // Rewinds again so the replay reads the data item's records from
                                // the beginning.
                                itemStream.SetPosition(copyState.Position);
                                e.HasMorePages = true;
                                // In export with a finite page height, the height used so far is
                                // added to the running offset so the replayed rows are placed
                                // below the earlier ones.
                                if (Printer.Context != null && Printer.PageHeight != Int32.MaxValue)
                                    this.cumulativeOffset += this.currentY;

                                // If a PDF page was the last output, its page break has already
                                // happened, so the replay continues on the current page; otherwise
                                // the copy counter is bumped and the page ends here.
                                if (hasPendingBreak)
                                    hasPendingBreak = false;
                                else {
                                    Printer.CopyCount++;
                                    return;
                                }
                            }
                        }
                        break;

                    case ItemKind.StartGroup:
                        hasPendingBreak = false;
                        var tStartSection = xItemStartObj as tStartSection;
                        var dataItem1 = GetDataItem(tStartSection.DataItemId);
                        currentSection = dataItem1.FindSection(tStartSection.SectionId);
                        // leftOffset holds the section's maximum height; image rendering uses
                        // leftOffset minus each control's top as its available space.
                        currentSection.leftOffset = tStartSection.MaxHeight;
                        double pageOffset = tStartSection.PageOffset;

                        if (Printer.Context != null) {
                            Printer.Context.BeginText(tStartSection.DataItemId, dataItem1.Parent != null ? dataItem1.Parent.DataItemId : "", tStartSection.SectionId, currentSection.SectionKind);
                            // In export with a finite page height, repeated sections (transport
                            // headers and footers, bodies other than the first and footers other
                            // than the last) are not drawn. The reader skips to the position just
                            // before the section's EndGroup, so that record is read next and sets
                            // currentY, and the running offset is reduced by the skipped height.
                            if (Printer.PageHeight != Int32.MaxValue
                                    && (currentSection.SectionKind == ReportSection.SectionType.TransHeader || currentSection.SectionKind == ReportSection.SectionType.TransFooter
                                        || (currentSection.SectionKind == ReportSection.SectionType.Body && tStartSection.Where != WhereEnum.First)
                                        || (currentSection.SectionKind == ReportSection.SectionType.Footer && tStartSection.Where != WhereEnum.Last))) {
                                long posV5;
                                do {
                                    posV5 = itemStream.GetPosition();
                                    xItemStartObj = (tBase)itemStream.ReadNextRecord();
                                } while ((xItemStartObj != null) && (xItemStartObj.GetRecordType() != ItemKind.EndGroup));

                                if (xItemStartObj.GetRecordType() == ItemKind.EndGroup) {
                                    var offsetX = ((tEndSection)xItemStartObj).PageOffset;
                                    // The reduction is offsetX minus currentY when offsetX is at
                                    // least currentY, otherwise the whole offsetX: with currentY
                                    // 5, an offsetX of 7 removes 2 and an offsetX of 3 removes 3.
                                    cumulativeOffset = cumulativeOffset - (offsetX - (offsetX >= currentY ? currentY : 0));
                                    pageOffset = (currentSection.isPrinted ? currentY : offsetX);
                                }
                                currentSection = null;
                                itemStream.SetPosition(posV5);
                            } else if (currentSection.SectionKind == ReportSection.SectionType.Footer && tStartSection.Where == WhereEnum.Last) {
                                // The final footer is placed at the current position instead of
                                // its recorded page offset.
                                pageOffset = currentY;
                            }

                        }
                        currentY = pageOffset;
                        break;
                    case ItemKind.EndGroup:
                        var tEndSection = xItemStartObj as tEndSection;
                        currentY = tEndSection.PageOffset;
                        currentSection = null;
                        break;
                    case ItemKind.DY:
                        float ddy = ((tRowOffset)xItemStartObj).RowOffset;
                        currentY += ddy;
                        break;

                    // Looks ahead through the wrapped row up to the next DY record. If any text
                    // measures shorter than its box's FontSize3, every text in the row is set to
                    // the smallest measured height; for example, heights 0.3 and 0.2 against a
                    // FontSize3 of 0.25 set both to 0.2. The stream is then rewound, so those
                    // records are drawn normally.
                    case ItemKind.SetLineWrap:
                        var curpos = itemStream.GetPosition();
                        // Starting from float.MaxValue means that a row with no text records
                        // leaves changed false.
                        float minHeight = float.MaxValue;
                        bool changed = false;
                        while ((xItemStartObj = (tBase)itemStream.ReadNextRecord()) != null && (xItemStartObj.GetRecordType() != ItemKind.DY)) {
                            if (xItemStartObj.GetRecordType() == ItemKind.Text) {
                                var tText = xItemStartObj as tText;
                                var text = itemStream.ExpandTokens(tText.Text, Printer.Context != null);
                                var box = currentSection.dataFields[tText.ControlId];
                                var height = box.MeasureTextHeight(Printer, text, mxgr, tText.controlFormat);
                                changed = changed || height < box.FontSize3;
                                minHeight = Math.Min(height, minHeight);
                            }
                        }
                        if (changed) {
                            itemStream.SetPosition(curpos);
                            while ((xItemStartObj = (tBase)itemStream.ReadNextRecord()) != null && (xItemStartObj.GetRecordType() != ItemKind.DY)) {
                                if (xItemStartObj.GetRecordType() == ItemKind.Text) {
                                    var tText = xItemStartObj as tText;
                                    currentSection.dataFields[tText.ControlId].FontSize3 = minHeight;
                                }
                            }
                        }
                        itemStream.SetPosition(curpos);
                        break;

                    case ItemKind.Text:
                        var t = (xItemStartObj as tText);
                        ReportElement control = currentSection.dataFields[t.ControlId];
                        // Auto-height controls take the height recorded when the report was
                        // produced.
                        if (control.AutoHeight)
                            control.Height2 = t.RealHeight;

                        // The barcode text is a base64 image. An empty text draws nothing, and any
                        // failure while decoding or rendering is caught and ignored, so the field
                        // is left blank.
                        if (control.ChartKind == "BarcodePNG") {
                            try {
                                if (t.Text != string.Empty) {
                                    var byts = System.Convert.FromBase64String(t.Text);
                                    ImageBytes imageBytes = new ImageBytes(ImageFactory.GetFormat(byts), byts);
                                    ImageOrPdf io = imageBytes.ToImageOrPdf();
                                    control.RenderImage(Printer, currentY, io.Image, io.Pdf, mxgr, currentSection.leftOffset - control.Top2);
                                }
                            } catch {
                            }

                        }
                        else if (t.DataType == "Variant" && t.Text != string.Empty) {
                            // Variant data decodes to either an image, which is rendered, or a
                            // string, which is drawn as text; any other result draws nothing.
                            object obj = ImageFactory.FromBytes(System.Convert.FromBase64String(t.Text));
                            if (obj is ImageBytes) {
                                ImageOrPdf io = (obj as ImageBytes).ToImageOrPdf();
                                control.RenderImage(Printer, currentY, io.Image, io.Pdf, mxgr, currentSection.leftOffset - control.Top2);
                            }
                            else if (obj is string) {
                                string text = itemStream.ExpandTokens(obj as string, Printer.Context != null);
                                control.DrawField(Printer, currentY + cumulativeOffset, text, t.DataType, mxgr, t.controlFormat, true, currentSection.leftOffset);
                            }
                        } else {
                            // Export uses the record's ExcelText instead of its display text.
                            // Field text is placed at currentY plus the cumulative export offset.
                            string text = itemStream.ExpandTokens(Printer.Context == null ? t.Text : t.ExcelText, Printer.Context != null);
                            control.DrawField(Printer, currentY + cumulativeOffset, text, t.DataType, mxgr, t.controlFormat, true, currentSection.leftOffset);
                        }
                        break;

                    case ItemKind.DataSet:
                        var dataset = (xItemStartObj as tDataSet);
                        currentSection.dataFields[dataset.ControlId].DrawChart(Printer, System.Convert.ToSingle(currentY), dataset.XmlSchema, dataset.XmlDataSet, mxgr);
                        break;

                    case ItemKind.AddPdfToCollection:
                        Printer.PendingObjects.Add(ReportElement.LoadPdfState(((tPdf)xItemStartObj).Data.Bytes));
                        break;
                    // Draws one page of a PDF loaded earlier into PendingObjects as a full page
                    // and ends this PrintPage call. The next record is peeked first, with the
                    // position restored, to decide whether more pages or another copy follow.
                    case ItemKind.PdfRef:
                        if (mxgr.HasGraphics) {
                            isPdfPaging = true;
                            hasPendingBreak = true;
                            var pdfRef = xItemStartObj as tPdfRef;
                            long posV0 = itemStream.GetPosition();
                            e.HasMorePages = RepeatCopy(itemStream.ReadNextRecord() != null);
                            itemStream.SetPosition(posV0);
                            mxgr.ClearPage();
                            ReportElement.DrawPdfPage(Printer, (DevExpress.Pdf.Drawing.PdfDocumentState)Printer.PendingObjects[pdfRef.PdfNo], pdfRef.PdfPageNo, mxgr, new System.Drawing.PointF(0, 0), null, true);
                            return;
                        }
                        break;
                    case ItemKind.SubPdfRef:
                        if (mxgr.HasGraphics) {
                            isPdfPaging = true;
                            hasPendingBreak = true;
                            // Page 0 of the embedded PDF is drawn now; for a PDF with more pages,
                            // the remaining pages come from the pendingPdf block at the top of
                            // later calls.
                            var curDocState = ReportElement.LoadPdfState(((tSubPdf)xItemStartObj).Data.Bytes);
                            mxgr.ClearPage();
                            ReportElement.DrawPdfPage(Printer, curDocState, 0, mxgr, new System.Drawing.PointF(0, 0), null, true);

                            if (curDocState.PageCount > 1) {
                                pendingPdf = curDocState;

                                pdfPageIndex = 1;
                                e.HasMorePages = true;
                                return;
                            }
                            else {
                                long posV1 = itemStream.GetPosition();
                                e.HasMorePages = RepeatCopy(itemStream.ReadNextRecord() != null);
                                itemStream.SetPosition(posV1);
                                return;
                            }
                        }
                        break;

                    case ItemKind.PictureInt64:
                        var tImg = xItemStartObj as tImage;
                        var imgbs = tImg.Image2.ToImageOrPdf();
                        // Cached images are appended in stream order, and PictureRef records refer
                        // to them by that index.
                        if (tImg.Cache)
                            printedImages.Add(imgbs);
                        var img64 = currentSection.dataFields[tImg.ControlId];
                        if (img64.AutoHeight)
                            img64.Height2 = tImg.RealHeight;
                        img64.RenderImage(Printer, currentY, imgbs.Image, imgbs.Pdf, mxgr, currentSection.leftOffset - img64.Top2);
                        break;

                    case ItemKind.PictureSString:
                        var imgs = xItemStartObj as tEmbeddedImage;
                        var imgs1 = currentSection.dataFields[imgs.ControlId];
                        if (imgs1.AutoHeight)
                            imgs1.Height2 = imgs.RealHeight;
                        // The image stored on the control itself is rendered, so the record
                        // carries only the control id and height.
                        imgs1.RenderImage(Printer, currentY, imgs1.GetImage().Image, imgs1.GetImage().Pdf, mxgr, currentSection.leftOffset - imgs1.Top2);
                        break;
                    case ItemKind.PictureRef:
                        var img = xItemStartObj as tImageRef;
                        var img2 = currentSection.dataFields[img.ControlId];
                        if (img2.AutoHeight)
                            img2.Height2 = img.RealHeight;
                        var iop = printedImages[img.ImageNo];
                        img2.RenderImage(Printer, currentY, iop.Image, iop.Pdf, mxgr, currentSection.leftOffset - img2.Top2);
                        break;

                    case ItemKind.Shape:
                        var shp = (tShape)xItemStartObj;
                        var control1 = currentSection.dataFields[shp.ControlId];
                        // Unlike images, a shape always takes its recorded height, whether or not
                        // the control is auto-height.
                        control1.Height2 = shp.RealHeight;
                        control1.DrawBox(Printer, System.Convert.ToSingle(currentY), shp.ExtraSpace, mxgr);
                        break;

                    case ItemKind.Error:
                        // Errors are drawn only when there is a GDI or PDF surface.
                        if ((mxgr.Graphics != null) || (mxgr.PdfGraphics != null))
                            DrawError((tError)xItemStartObj, mxgr, false);
                        break;
                    case ItemKind.NewPage:
                        // A PDF page has already made the page break, so a NewPage that follows
                        // one only clears isPdfPaging.
                        if (!isPdfPaging) {
                            e.HasMorePages = true;
                            if (e.PageSettings != null) {
                                if (!_previewAfterPage) {
                                    GetHeaderItem()?.RenderControls(Printer, mxgr);
                                    GetFooterItem()?.RenderControls(Printer, mxgr);
                                }
                                e.PageSettings.Landscape = (xItemStartObj as tNewPage).Landscape;
                                // Orientation and paper source are applied to the page that comes
                                // next; CopyCount counts the pages emitted and PageCount2 takes
                                // the recorded page number.
                                Printer.ApplyPaperSourceForPage(((tNewPage)xItemStartObj).PageNo, ((tNewPage)xItemStartObj).LastPage);
                                Printer.CopyCount++;
                                Printer.PageCount2 = ((tNewPage)xItemStartObj).PageNo;

                                // For a page range, once CopyCount - 1 reaches ToPage, printing
                                // stops or moves to the next replayed copy. Pages before FromPage
                                // are cleared and the loop keeps filling the same sheet; for
                                // example, with FromPage 2, a CopyCount of 2 gives 1 < 2, so that
                                // page's content is drawn over a cleared page.
                                if (e.PageSettings.PrinterSettings.PrintRange == System.Drawing.Printing.PrintRange.SomePages || e.PageSettings.PrinterSettings.PrintRange == System.Drawing.Printing.PrintRange.CurrentPage) {
                                    if (Printer.CopyCount - 1 >= e.PageSettings.PrinterSettings.ToPage)
                                        e.HasMorePages = RepeatCopy(false);
                                    if (Printer.CopyCount - 1 < e.PageSettings.PrinterSettings.FromPage) {
                                        mxgr.ClearPage();
                                        if (!_previewAfterPage)
                                            break;
                                        GetHeaderItem()?.RenderControls(Printer, mxgr);
                                        GetFooterItem()?.RenderControls(Printer, mxgr);
                                        break;

                                    }
                                }
                            }
                            if (Printer.Context != null && Printer.PageHeight != Int32.MaxValue)
                                this.cumulativeOffset += this.currentY;

                            return;
                        } else
                            isPdfPaging = false;
                        break;

                    default:
                        break;
                }
            }

            // The stream is exhausted, so only a remaining replayed copy can produce another page.
            e.HasMorePages = RepeatCopy(false);
            return;

        }

        private void ClearDataItem(string dataItemId) {
        }

        /// <summary>
        /// GroupTotalFieldNo defaults to 0 when only a total number is given.
        /// </summary>
        public decimal RestoreTotal(string DataItemId, int TotalNo, int GroupTotalFieldNo = 0) {

            var dataItem = GetDataItem(DataItemId);
            return dataItem.GetTotal(TotalNo, GroupTotalFieldNo);
        }

        /// <summary>
        /// Once anything is queued, every later item is queued too, which keeps the output in
        /// order. Page breaks are counted only when written directly; queued ones are counted when
        /// FlushQueuedItems writes them.
        /// </summary>
        private void QueueItem(tBase tBase) {
            if (HasQueuedItems()) {
                resenderCache.Add(tBase);
                return;
            }

            if (tBase is tNewPage) {
                currentPartPageCounter++;
            }

            pageWriter.WriteItem(tBase);
        }

        private bool HasQueuedItems() {
            return resenderCache.Count() > 0;
        }

        /// <summary>
        /// Finds the first queued start of the given data item, restores the page number and Y
        /// position recorded there, and drops that record and everything queued after it. If no
        /// such start is queued, nothing changes.
        /// </summary>
        private void RewindToDataItem(string DataItemId) {
            int pos = 0;
            foreach (var x in resenderCache) {
                if (x.GetRecordType() == ItemKind.StartDataItem && ((tStartDataItem)x).DataItemId == DataItemId) {
                    newPageStartNo = ((tStartDataItem)x).PageNo;
                    currentY = ((tStartDataItem)x).PageOffset;

                    resenderCache.RemoveRange(pos, resenderCache.Count() - pos);
                    // One column less is counted for the data item whose output was dropped.
                    DataItems[DataItemId].ColumnCount--;
                    return;
                }
                pos++;
            }
        }
        /// <summary>
        /// TotalsCausers must be non-null. If it is shorter than TotalFieldNos, it becomes a copy
        /// of TotalFieldNos (for example [1] with [1, 2] gives [1, 2]); otherwise TotalFieldNos
        /// becomes a copy of TotalsCausers, or null when that list is empty. The copies keep the
        /// two lists from being shared.
        /// </summary>
        private void SyncDataItemState(DataItem item) {
            if (item.TotalFieldNos != null && item.TotalsCausers.Count < item.TotalFieldNos.Count) {
                item.TotalsCausers = new List<int>(item.TotalFieldNos);
                return;
            }

            item.TotalFieldNos = item.TotalsCausers.Count == 0 ? null : new List<int>(item.TotalsCausers);
        }


        internal void FinishDataItem(DataItem item, bool processRemainingGroups) {
            // A data item printed only when it has detail first discards its own queued output.
            // Without total fields its group is ended, and the rest of the queue can be written
            // out. With total fields the list is moved, as the same reference, into TotalsCausers
            // and TotalFieldNos is cleared.
            if (item.PrintOnlyIfDetail) {
                RewindToDataItem(item.DataItemId);

                if (item.TotalFieldNos == null) {
                    EndGroup(item, false);

                    if (processRemainingGroups) {
                        FlushQueuedItems(item);
                    }
                } else {
                    item.TotalsCausers = item.TotalFieldNos;
                    item.TotalFieldNos = null;
                }
            } else {
                EndGroup(item, false);
            }
        }

        /// <summary>
        /// Writes the queued items in their original order, clears TotalFieldNos for each data item
        /// whose start is written, counts queued page breaks, and empties the queue, so that
        /// QueueItem writes directly again.
        /// </summary>
        private void FlushQueuedItems(DataItem item) {
            if (HasQueuedItems()) {
                foreach (var x in resenderCache) {
                    if (x is tStartDataItem) {
                        DataItems[(x as tStartDataItem).DataItemId].TotalFieldNos = null;
                    } else if (x is tNewPage) {
                        currentPartPageCounter++;
                    }
                    pageWriter.WriteItem(x);
                }
                resenderCache.Clear();
            }
        }
    }
}
