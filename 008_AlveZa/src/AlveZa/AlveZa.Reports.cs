/*
 * Runs a report from setup to delivered output. PrepareReport checks the definition and licence,
 * loads printer settings, picks the output type and page setup, and creates the DataSource. It
 * then flushes buffered watermarks, registers per-item images and renders the trial and watermark
 * items; a running `message` names the step reached if it fails. Post and FlushOutput lead to
 * SendOutput, which builds a print stream, wraps it in a DataEngine cursor and passes it to the
 * print or preview handlers, or renders a file for the view handler. SelectPrinter turns printer
 * choices into page-settings summary strings, caching them in sharedLabels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace AlveZa
{
    #region Report
    public partial class Report
    {
        /// <summary>
        /// Once a DataSource exists on a Windows client, the watermark is rendered at once as a
        /// tPageWatermark. Otherwise it is buffered in PageImages by page number, and a later call
        /// for the same page replaces the earlier image. PrepareReport renders the buffer after it
        /// creates the DataSource. When buffering, a non-ImageBytes object is not stored, although
        /// the dictionary is still created.
        /// </summary>
        public void AddWatermark(int pageNo, object image)
        {
            if (dataSource != null && IsWindowsClient)
            {
                dataSource.RenderItem(new Report.tPageWatermark(pageNo, image as ImageBytes));
                return;
            }
            if (PageImages == null)
                PageImages = new Dictionary<int, ImageBytes>();
            if (image is ImageBytes)
                PageImages[pageNo] = image as ImageBytes;
        }

        /// <summary>
        /// Runs one trigger script, then writes the watermark. `script` is passed by ref so that a
        /// script that fails is set to null in the caller's own field, and it is not run again on
        /// later calls. ReportException passes through unchanged. Any other exception is recorded
        /// through AddError, with the data item id (or empty) as the part id, and the run goes on.
        /// </summary>
        private void RunDataItemStep(string triggerType, ref string script, Report.DataItem dataItem)
        {
            if (script != null)
            {
                try
                {
                    ExecuteScript(script, null);
                }
                catch (global::ReportException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    string dataItemId = (dataItem == null) ? string.Empty : dataItem.DataItemId;
                    AddError(dataItemId, string.Empty, string.Empty, triggerType, script, ex.Message);
                    script = null;
                }
            }
            // The && short-circuits, so dataItem.ShowDetail is read only when triggerType equals
            // the constant. The watermark call gets true only in that case and when the item shows
            // detail.
            WriteWatermark(triggerType == StringLookup.gp(1335204404) && dataItem.ShowDetail);
        }

        /// <summary>
        /// Returns true when the report is ready to render, or at once for Xml output. Returns
        /// false when the run should stop: a designer connection took over, or the select-printer
        /// callback cancelled. Before each stage `message` is reassigned, so the wrapping exception
        /// at the end names the last stage reached.
        /// </summary>
        internal bool PrepareReport()
        {
            string message = StringLookup.gp(1335199654);
            try
            {
                if (clientLink.IsDebugMode)
                    Debug.ShowOutput = true;

                if (Definition == null)
                    throw new Exception(StringLookup.gp(1335199634));

                message = StringLookup.gp(1335199702);
                CheckLicense();
                Debug.WritePre();
                message = StringLookup.gp(1335199692);
                if (!Printer.LoadFromRequest(Env, out var message2))
                    throw new Exception(StringLookup.gp(1335199463) + message2);

                message = StringLookup.gp(1335199535);
                Env.IsPrintable = Printer.useNativeLayout;
                message = StringLookup.gp(1335199601);
                Env.IsPreview = Printer.allowOverflow;
                message = StringLookup.gp(1335199572);
                Env.Options = Labels;
                message = StringLookup.gp(1335199561);

                // Only on a non-Windows client that has no output type and does not suppress
                // output does the output type default to PDF.
                if (!IsWindowsClient && !Printer.suppressOutput && Printer.OutputType == Report.OutputFormat.None)
                    Printer.OutputType = Report.OutputFormat.PDF;

                message = StringLookup.gp(1335199402);
                // Xml output returns before AttachReport, the page setup and the DataSource, so
                // none of the later state exists for an Xml run.
                if (Printer.OutputType == Report.OutputFormat.Xml)
                    return true;

                message = StringLookup.gp(1335199371);
                Env.AttachReport(this);

                message = StringLookup.gp(1335199242);
                // The designer is tried only for preview runs whose sourceName does not contain
                // the constant (or is null). A successful ConnectDesigner ends preparation with
                // false.
                if (OpenDesigner && Printer.Preview)
                {
                    if (Printer.sourceName == null || !Printer.sourceName.Contains(StringLookup.gp(1335227620)))
                    {
                        if (ConnectDesigner())
                        {
                            return false;
                        }
                    }
                }

                // Sections are computed for every data item before page setup and before any data
                // item image is registered.
                for (int i = 0; i < DataItems.Count; i++)
                {
                    DataItems.Values.ElementAt(i).ComputeSections();
                }

                message = StringLookup.gp(1335199312);
                if (Printer.IsDirectPrint())
                {
                    // The margin summary seeds PageSettings for the select-printer handler. An empty string
                    // afterwards means the callback cancelled, and the run stops.
                    if (selectPrinterHandler != null && IsWindowsClient)
                    {
                        Printer.PageSettings = BuildMarginSettings();
                        selectPrinterHandler();
                        if (Printer.PageSettings == string.Empty)
                        {
                            return false;
                        }
                        // The default page setup is applied only after the callback has confirmed
                        // a selection. Direct printing without a callback, or off a Windows
                        // client, goes straight to ApplyPageSetup.
                        Printer.ApplyDefaultPageSetup();
                    }
                    else
                    {
                        Printer.ApplyPageSetup();
                    }
                }
                else
                {
                    // Non-direct output may first switch to the default printer when UsePfdPrinter
                    // says so; page setup always follows.
                    if (Printer.UsePfdPrinter())
                    {
                        Printer.SelectDefaultPrinter();
                    }
                    Printer.ApplyPageSetup();
                }

                message = StringLookup.gp(1335199154);
                // The progress window opens only when rendering is not skipped. FlushOutput uses
                // the same ShouldSkipRender test the other way round, to decide whether to send
                // output.
                if (!ShouldSkipRender())
                {
                    OpenMessageWindow();
                    SendMessage(TalraRen.MultiLanguageString.GetResourceML(ReportMessages.GetLocalizedString05(), sessionNo, GetRowCount(), true));
                }
                groupBreak = true;
                // From here on dataSource is non-null, so later AddWatermark calls on a Windows
                // client render directly and do not buffer.
                dataSource = new Report.DataSource(false, Printer, Caption, true, TrialMessage);
                // Buffered watermarks go to the new DataSource and the buffer is dropped. On a
                // non-Windows client PageImages is kept.
                if (PageImages != null && IsWindowsClient)
                {
                    foreach (KeyValuePair<int, ImageBytes> keyValuePair in PageImages)
                    {
                        dataSource.RenderItem(new tPageWatermark(keyValuePair.Key, keyValuePair.Value));
                    }
                    PageImages = null;
                }

                // The script host is set up only when there are script objects.
                if (scriptObjects.Count > 0)
                {
                    InitScriptHost(this);
                }

                // Runs the script held in layoutName with no data item. Because of the ref
                // parameter, a failing script leaves layoutName null.
                RunDataItemStep(StringLookup.gp(1335203985), ref layoutName, null);
                message = StringLookup.gp(1335199149);
                // Each image in a data item's prepend, append or stored lists is added to the
                // DataSource, and the returned ImageRef is kept in the matching ref collection.
                // storedRefs uses the same keys as storedImages. Any of the three lists forces
                // NewPagePerRecord. Every data item is sealed, including those with no images.
                for (int i = 0; i < DataItems.Count; i++)
                {
                    Report.DataItem dataItem2 = DataItems.Values.ElementAt(i);
                    if (dataItem2.Pdf.prependImages != null)
                    {
                        dataItem2.NewPagePerRecord = true;
                        dataItem2.Pdf.prependRefs = new List<Report.ImageRef>();
                        foreach (ImageBytes image in dataItem2.Pdf.prependImages)
                        {
                            dataItem2.Pdf.prependRefs.Add(dataSource.AddImage(image));
                        }
                    }

                    if (dataItem2.Pdf.appendImages != null)
                    {
                        dataItem2.NewPagePerRecord = true;
                        dataItem2.Pdf.appendRefs = new List<Report.ImageRef>();
                        foreach (ImageBytes image in dataItem2.Pdf.appendImages)
                        {
                            dataItem2.Pdf.appendRefs.Add(dataSource.AddImage(image));
                        }
                    }

                    if (dataItem2.Pdf.storedImages != null)
                    {
                        dataItem2.NewPagePerRecord = true;
                        dataItem2.Pdf.storedRefs = new Dictionary<string, Report.ImageRef>();
                        foreach (KeyValuePair<string, ImageBytes> keyValuePair2 in dataItem2.Pdf.storedImages)
                        {
                            dataItem2.Pdf.storedRefs.Add(keyValuePair2.Key, dataSource.AddImage(keyValuePair2.Value));
                        }
                    }

                    dataItem2.Pdf.IsSealed = true;
                }

                message = StringLookup.gp(1335199114);
                // One tTrialMode item carries the trial, version and expiry flags and texts. It is
                // rendered when any of the three conditions holds.
                if (TrialMode || IsVersionWarned() || IsExpiringSoonFlag())
                {
                    dataSource.RenderItem(new tTrialMode(TrialMode, IsVersionWarned(), GetVersionWarningText(), IsExpiringSoonFlag(), GetExpiryWarningText(), GetExpiryActionText(), GetExpiryNoteText()));
                }

                message = StringLookup.gp(1335199186);
                WriteWatermark(true);
                // Excel dataset output creates printContext here. Post later calls
                // printContext.Finish to get the file.
                if (Printer.IsExcelDataset())
                {
                    printContext = PrinterSettings.CreateReportWriter(Caption, UserId, DataItems, GetRowCount());
                }

                return true;
            }
            catch (global::ReportException)
            {
                throw;
            }
            catch (Exception innerException)
            {
                throw new Exception(StringLookup.gp(1335199174) + message + StringLookup.gp(1335217589), innerException);
            }
        }

        /// <summary>
        /// A watermark whose image is hidden clears the printer's TemplateBytes before rendering.
        /// The label argument is passed only when licensed, and null otherwise. SendOutput treats
        /// the returned string as the path of a rendered file.
        /// </summary>
        internal string RenderToFile()
        {
            if (watermarkProps != null && !watermarkProps.Image.Visible)
                Printer.TemplateBytes = null;

            return Printer.RenderReport(sessionKey, OnPrintPage, OnBeginPrint, isLicensed ? StringLookup.gp(1335199012) + sessionUser : null);
        }

        /// <summary>
        /// Asks for a file and renders the current cursor's content to it in the chosen format.
        /// PDF, Word, Excel and Html set their own filter and default name; any other format leaves
        /// them unset.
        /// </summary>
        internal void SaveReportAs(Report.OutputFormat eFileType)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Title = sessionKey;
            switch (eFileType)
            {
                case Report.OutputFormat.PDF:
                    saveFileDialog.Filter = StringLookup.gp(1335199006);
                    saveFileDialog.FileName = (sessionKey + StringLookup.gp(1335176748));
                    break;
                case Report.OutputFormat.Word:
                    saveFileDialog.Filter = StringLookup.gp(1335199096);
                    saveFileDialog.FileName = (sessionKey + StringLookup.gp(1335176756));
                    break;
                case Report.OutputFormat.Excel:
                    saveFileDialog.Filter = StringLookup.gp(1335199071);
                    saveFileDialog.FileName = (sessionKey + StringLookup.gp(1335177218));
                    break;
                case Report.OutputFormat.Html:
                    saveFileDialog.Filter = StringLookup.gp(1335198909);
                    saveFileDialog.FileName = (sessionKey + StringLookup.gp(1335176736));
                    break;
            }
            saveFileDialog.RestoreDirectory = true;
            // With the overwrite prompt off, choosing an existing file replaces it without asking,
            // because FileMode.Create truncates it.
            saveFileDialog.OverwritePrompt = false;
            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                // RenderContext is cleared and cursor.Begin is called before rendering, the same
                // call HandleEndPrint makes after a print pass. cursor must already be set.
                Printer.RenderContext = null;
                Printer.OutputType = eFileType;
                cursor.Begin(Printer);

                Printer.OutputStream = new FileStream(saveFileDialog.FileName, FileMode.Create);
                RenderToFile();
                Printer.OutputStream.Close();
                Printer.OutputStream = null;
                // The output type goes back to None after the save, so later previews and prints
                // are not sent to a file.
                Printer.OutputType = Report.OutputFormat.None;
            }
        }

        /// <summary>
        /// Prints a stored report file, then deletes it, so the file is used up by the call.
        /// Non-empty PageSettings, such as a summary left by SelectPrinter, selects the default
        /// page setup; an empty string applies the report's own setup. Errors are logged with event
        /// id 10 and rethrown.
        /// </summary>
        public void Print(string FileName)
        {
            try
            {
                Stream stream = File.OpenRead(FileName);
                cursor = new Report.DataEngine(stream, Printer);
                if (Printer.PageSettings != string.Empty)
                    Printer.ApplyDefaultPageSetup();
                else
                    Printer.ApplyPageSetup();

                RenderToFile();
                stream.Close();
                File.Delete(FileName);
            }
            catch (Exception exception)
            {
                WriteEventLog(exception.Message, EventLogEntryType.Error, 10);
                throw;
            }
        }

        /// <summary>
        /// The three events keep their handlers in viewHandler, printHandler and
        /// printPreviewHandler, which SendOutput and Post invoke directly.
        /// </summary>
        public event Report.OnViewEventHandler OnView
        {
            add { viewHandler += value; }
            remove { viewHandler -= value; }
        }

        public event Report.OnPrintEventHandler OnPrint
        {
            add { printHandler += value; }
            remove { printHandler -= value; }
        }

        public event Report.OnPrintPreviewEventHandler OnPrintPreview
        {
            add { printPreviewHandler += value; }
            remove { printPreviewHandler -= value; }
        }

        /// <summary>
        /// Preview through the handler is possible only on a Windows client with a subscriber.
        /// </summary>
        private bool HasPrintPreviewHandler()
        {
            return IsWindowsClient && printPreviewHandler != null;
        }

        /// <summary>
        /// Builds the file name shown to the view handler. When OutputName is set, it replaces the
        /// base name and keeps partName's extension. Invalid file name characters then become '_'.
        /// Example: OutputName "Sales/Q1" and partName "report.pdf" give "Sales/Q1.pdf", then
        /// "Sales_Q1.pdf".
        /// </summary>
        private string BuildOutputFileName(string partName)
        {
            string text = string.IsNullOrEmpty(OutputName) ? partName : string.Concat(OutputName, Path.GetExtension(partName));
            char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
            foreach (char oldValue in invalidFileNameChars)
            {
                text = text.Replace(oldValue, '_');
            }

            return text;
        }

        /// <summary>
        /// After each print pass of the preview document, the cursor is reset with Begin,
        /// PageCount2 goes back to 0 and the page setup is applied again, so the next pass starts
        /// clean.
        /// </summary>
        private void HandleEndPrint(object sender, PrintEventArgs e)
        {
            cursor?.Begin(Printer);
            Printer.PageCount2 = 0;
            Printer.ApplyPageSetup();
        }

        /// <summary>
        /// Called again and again while a preview is open; it returns false every time. The first
        /// call opens the file, builds the cursor and shows a modeless dialog. Later calls act on
        /// the dialog's Action string: one value closes out and deletes the file, another brings
        /// the dialog forward, and anything else disables Save As while another form is active.
        /// </summary>
        public bool PrintPreviewDialog(string FileName, string defaultPrinterName, bool Preview)
        {
            try
            {
                if (previewDialog == null)
                {
                    Printer.SetPreview(true);
                    outputStream = File.OpenRead(FileName);
                    // An empty file creates no cursor, and the caption and trial message overrides
                    // are not set.
                    if (outputStream.Length > 0)
                    {
                        cursor = new Report.DataEngine(outputStream, Printer, out var message, out var message2);
                        SetCaptionOverride(message);
                        SetTrialMessage(message2);
                    }

                    Printer.ApplyPageSetupForPreview();
                    using (PrintDocument printDocument = new PrintDocument())
                    {
                        printDocument.DefaultPageSettings.Landscape = Printer.Landscape;
                        printDocument.DefaultPageSettings.PaperSize = Printer.PaperSize;
                        // The PrintDocument's print events go to the same handlers RenderToFile
                        // passes to the printer, plus HandleEndPrint to reset between passes.
                        printDocument.BeginPrint += OnBeginPrint;
                        printDocument.PrintPage += OnPrintPage;
                        printDocument.EndPrint += HandleEndPrint;
                        previewDialog = new AlveZaPrintPreviewDialog(Preview, defaultPrinterName, this);
                        previewDialog.Document = printDocument;
                        previewDialog.ReportName = Caption;
                        previewDialog.TrialMessage = TrialMessage;
                        previewDialog.MinimumSize = new System.Drawing.Size(375, 250);
                        previewDialog.PerformAutoScale();
                        ZoomMode result2 = default(ZoomMode);
                        // A stored zoom mode that does not parse falls back to PageWidth.
                        previewDialog.ZoomMode = (Enum.TryParse<ZoomMode>(AlveZa.Properties.Settings.Default.PreviewZoomMode, out result2) ? result2 : ZoomMode.PageWidth);
                        // The dialog's zoom and window layout are restored from the stored user
                        // settings.
                        previewDialog.Zoom = AlveZa.Properties.Settings.Default.PreviewZoom;
                        FormWindowState result3 = FormWindowState.Maximized;
                        Enum.TryParse<FormWindowState>(AlveZa.Properties.Settings.Default.PreviewWindowState, out result3);
                        // Saved bounds are applied only when a width and height were stored. The
                        // window must also be maximized, or its saved top-left point must be on
                        // screen, so it cannot open out of view.
                        if (AlveZa.Properties.Settings.Default.PreviewWidth != 0 && AlveZa.Properties.Settings.Default.PreviewHeight != 0 && (result3 == FormWindowState.Maximized || AlveZa.ClientHelpers.WindowsFormsHelper.IsOnScreen(AlveZa.Properties.Settings.Default.PreviewTop, AlveZa.Properties.Settings.Default.PreviewLeft)))
                        {
                            previewDialog.StartPosition = FormStartPosition.Manual;
                            previewDialog.Top = AlveZa.Properties.Settings.Default.PreviewTop;
                            previewDialog.Left = AlveZa.Properties.Settings.Default.PreviewLeft;
                            previewDialog.Width = AlveZa.Properties.Settings.Default.PreviewWidth;
                            previewDialog.Height = AlveZa.Properties.Settings.Default.PreviewHeight;
                        }

                        previewDialog.WindowState = result3;
                        previewDialog.Show();
                    }
                }
                else if (previewDialog.Action == StringLookup.gp(1335179041))
                {
                    // Clearing previewDialog makes the next call open a fresh preview. The stream
                    // is closed before the file is deleted.
                    previewDialog = null;
                    outputStream.Close();
                    File.Delete(FileName);
                }
                else if (previewDialog.Action == StringLookup.gp(1335198876))
                {
                    previewDialog.Activate();
                    previewDialog.BringToFront();
                    // Pending messages are processed so the activation takes effect. Action is
                    // then cleared so the next call does not activate again.
                    Application.DoEvents();
                    previewDialog.Action = string.Empty;
                }
                else
                {
                    Form activeForm = Form.ActiveForm;
                    if (activeForm != null && activeForm != previewDialog)
                    {
                        previewDialog.EnableSaveAs(false, false, false);
                    }
                }
            }
            catch (Exception exception)
            {
                WriteEventLog(exception.Message, EventLogEntryType.Error, 13);
                throw;
            }

            return false;
        }

        /// <summary>
        /// Creates errorList on first use. A non-null errorList tells SendOutput to skip the cached
        /// path and to print the collected errors after a new page.
        /// </summary>
        private void AddError(string partId, string dataItemId, string recId, string triggerType, string triggerName, string errorMessage)
        {
            if (errorList == null)
            {
                errorList = new List<Report.tError>();
            }

            errorList.Add(new Report.tError(partId, dataItemId, recId, triggerType, triggerName, errorMessage));
        }

        /// <summary>
        /// Queues a destination for another copy of the output. SendOutput prints to each one in
        /// order, and a duplicate destination is printed twice.
        /// </summary>
        public void CopyTo(string Destination)
        {
            if (messageList == null)
            {
                messageList = new List<string>();
            }

            messageList.Add(Destination);
        }

        public string ArchiveKey
        {
            get
            {
                return firstMessage;
            }
            set
            {
                firstMessage = value;
            }
        }

        public string ArchiveValue
        {
            get
            {
                return lastMessage;
            }
            set
            {
                lastMessage = value;
            }
        }

        /// <summary>
        /// Sends the rendered output to its destination and disposes dataSource. There are two
        /// paths: a cacheable source with no errors, or a full print stream that goes to the print,
        /// preview or view handlers and then to each CopyTo destination.
        /// </summary>
        private void SendOutput()
        {
            // For this Env type the current culture is set from sessionNo before formatting.
            if (Env is BcReport.LookupCollection)
            {
                System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo(sessionNo);
            }

            // A cacheable result with no errors skips stream building. The preview handler is
            // shown an empty MemoryStream with false only for direct preview with no output type;
            // then the source is disposed.
            if (dataSource.IsCacheable && errorList == null)
            {
                if (Printer.IsDirectPrint() && HasPrintPreviewHandler() && Printer.OutputType == Report.OutputFormat.None && Printer.Preview)
                {
                    CloseMessageWindow();
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        printPreviewHandler(memoryStream, false);
                    }
                }

                dataSource.Dispose2();
                return;
            }

            FinishReport();
            dataSource.TrimPendingOutput();
            if (errorList != null)
            {
                // The errors start on a new page tied to the first error's data item. AddError
                // never leaves errorList empty, so index 0 exists.
                dataSource.RenderItem(new tNewPage(errorList[0].DataItemId, 0, false, false));
                foreach (tError item in errorList)
                {
                    dataSource.RenderItem(item);
                }
            }

            Stream stream = dataSource.BuildPrintStream(Printer, Caption, TrialMessage);
            Stream stream2 = null;
            string text = null;
            // When copies were requested, the print stream is also written to a temporary file,
            // which each CopyTo destination later reads.
            if (messageList != null)
            {
                text = Path.GetTempFileName();
                stream2 = new FileStream(text, FileMode.OpenOrCreate);
                stream.CopyTo(stream2);
            }

            cursor = new Report.DataEngine(stream, Printer);
            if (Printer.IsDirectPrint())
            {
                // Direct printing uses the preview handler only for a preview with no output type
                // on a Windows client. Every other direct print goes to the print handler.
                if (HasPrintPreviewHandler() && Printer.OutputType == Report.OutputFormat.None && Printer.Preview)
                {
                    CloseMessageWindow();
                    printPreviewHandler(cursor.GetStream(), Printer.Preview);
                }
                else
                {
                    printHandler(cursor.GetStream());
                }
            }
            else
            {
                string text2 = RenderToFile();
                // The rendered file is shown only when rendering returned a path, when there is an
                // output type or a preview, when a view handler exists and when no printer service
                // handles it.
                if (text2 != null && (Printer.OutputType != Report.OutputFormat.None || Printer.Preview) && viewHandler != null && !Printer.HasPrinterService())
                {
                    // With a ReportName set, the view handler first gets an empty temporary file
                    // under a fixed name. That file is deleted afterwards if it still exists.
                    if (Printer.ReportName != null)
                    {
                        string text3 = Path.GetTempFileName();
                        File.Create(text3).Close();
                        viewHandler(StringLookup.gp(1335198861), string.Empty, text3);
                        if (File.Exists(text3))
                        {
                            File.Delete(text3);
                        }
                    }

                    viewHandler(BuildOutputFileName(Printer.PrintToClientFileName), string.Empty, text2);
                }

                if (File.Exists(text2))
                {
                    File.Delete(text2);
                }
            }

            if (messageList != null)
            {
                // Each destination gets a new DataEngine over the copied stream, and PrintFile
                // sends it. The temp file is closed and deleted only after the last destination.
                foreach (string item2 in messageList)
                {
                    cursor = new Report.DataEngine(stream2, Printer);
                    Printer.PrintFile(item2, sessionKey, OnPrintPage, OnBeginPrint);
                }

                stream2.Close();
                File.Delete(text);
            }

            dataSource.Dispose2();
        }

        /// <summary>
        /// Sends the output here only when rendering is skipped. In that case PrepareReport opened
        /// no progress window.
        /// </summary>
        public void FlushOutput()
        {
            EnsureLoaded(StringLookup.gp(1335198972));
            if (ShouldSkipRender())
            {
                SendOutput();
            }
        }

        public event Report.OnPostEventHandler OnPost
        {
            add { postHandler += value; }
            remove { postHandler -= value; }
        }

        /// <summary>
        /// postInProgress makes a second call throw before any work is done. Excel datasets take
        /// their result from printContext: the returned value is appended to Name to form the file
        /// name, and the temporary file is deleted after the view handler runs. Every other type
        /// except Xml goes through CompleteOutput. CompleteExport runs in every case that does not
        /// throw. The synchronization context is restored even when an exception is rethrown.
        /// </summary>
        public void Post()
        {
            try
            {
                if (postInProgress)
                    throw new Exception(StringLookup.gp(1335198930));

                postInProgress = true;
                if (Printer.IsExcelDataset())
                {
                    var (value, text) = printContext.Finish(0);

                    if (text != null)
                    {
                        viewHandler?.Invoke(
                            BuildOutputFileName(Name + value),
                            string.Empty,
                            text
                        );
                        File.Delete(text);
                    }
                }
                else if (Printer.OutputType != Report.OutputFormat.Xml)
                {
                    CompleteOutput();
                }
                Env.CompleteExport(Printer.exportTarget, Printer.OutputStream);
            }
            catch (Exception exception)
            {
                WriteEventLog(exception.Message, EventLogEntryType.Error, 14);
                throw;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(syncContext);
            }
        }

        /// <summary>
        /// The debug output is closed first and shown if requested. In debug mode nothing is sent
        /// and the post handler is not called, but the script is disposed either way.
        /// </summary>
        internal void CompleteOutput()
        {
            Debug.WritePostAndClose();
            if (Debug.ShowOutput && viewHandler != null && Debug.OutputFileName != string.Empty)
            {
                viewHandler(Path.GetFileName(Debug.OutputFileName), string.Empty, Debug.OutputFileName);
            }

            if (!clientLink.IsDebugMode)
            {
                SendOutput();
                postHandler?.Invoke();
            }

            DisposeScript();
        }

        public bool CustomizeLayout
        {
            get
            {
                return isBusy;
            }
            set
            {
                isBusy = value;
            }
        }

        /// <summary>
        /// Reads exitCode. Assigning a page number also sets skipPageIncrement.
        /// </summary>
        public int PageNo
        {
            get
            {
                return exitCode;
            }
            set
            {
                skipPageIncrement = true;
                exitCode = value;
            }
        }

        public int TotalsCausedBy()
        {
            return currentGroupIndex;
        }

        /// <summary>
        /// Returns outputPath only while currentGroupIndex (the value TotalsCausedBy reports) is
        /// nonzero; otherwise it returns empty.
        /// </summary>
        public string GroupTotalFieldName
        {
            get
            {
                if (currentGroupIndex != 0)
                {
                    return outputPath;
                }

                return string.Empty;
            }
        }

        public bool ShowOutput
        {
            get
            {
                return Output;
            }
            set
            {
                Output = value;
            }
        }

        /// <summary>
        /// Returns a fixed constant string, not a counted number of pages.
        /// </summary>
        public string PageCount
        {
            get
            {
                return StringLookup.gp(1335180891);
            }
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the same LanguageId is given twice.
        /// </summary>
        public void SetCopyCaptions(int LanguageId, string CopyCaptions)
        {
            if (pageNames == null)
                pageNames = new Dictionary<int, string>();

            pageNames.Add(LanguageId, CopyCaptions);
        }

        /// <summary>
        /// Env's resolved text wins when present. Otherwise pageNames is searched in a fixed order:
        /// GetPageCount() as a language id, then its parent culture's LCID, then GetRowCount() and
        /// its parent, then 1033. The multi-language default is used last. Example: with
        /// GetPageCount() at 2057, whose parent culture has LCID 9, a caption stored under 9 is
        /// found at the second step.
        /// </summary>
        public string CopyCaption
        {
            get
            {
                string value = Env?.ResolveText(StringLookup.gp(1335198800));
                if (value != null)
                {
                    return string.Format(StringLookup.gp(1335198813), value);
                }

                // The CultureInfo constructors run only when the earlier lookups miss, because of
                // the short-circuit. CultureInfo throws for an id it does not know.
                if (pageNames == null || (!pageNames.TryGetValue(GetPageCount(), out value) && !pageNames.TryGetValue(new System.Globalization.CultureInfo(GetPageCount()).Parent.LCID, out value) && !pageNames.TryGetValue(GetRowCount(), out value) && !pageNames.TryGetValue(new System.Globalization.CultureInfo(GetRowCount()).Parent.LCID, out value) && !pageNames.TryGetValue(1033, out value)))
                {
                    value = GetMultiLanguageCaption(ReportMessages.GetLocalizedString02(), true);
                }

                return string.Format(StringLookup.gp(1335198813), value);
            }
        }

        public string CopyCaptionML(string CaptionML)
        {
            // CaptionML and the default copy caption are joined with the separator constant before
            // resolution, so the localized default follows the caller's captions.
            return string.Format(StringLookup.gp(1335198813), GetMultiLanguageCaption(CaptionML + StringLookup.gp(1335221491) + ReportMessages.GetLocalizedString02(), false));
        }

        /// <summary>
        /// UserId and CompanyName only read reportKey and reportLabel, which the internal setters
        /// assign.
        /// </summary>
        public string UserId
        {
            get
            {
                return reportKey;
            }
        }

        internal void SetUserId(string userId)
        {
            reportKey = userId;
        }

        public string CompanyName
        {
            get
            {
                return reportLabel;
            }
        }

        internal void SetCompanyName(string companyName)
        {
            reportLabel = companyName;
        }

        /// <summary>
        /// These properties call Env without a null check, so Env must be set before they are read.
        /// </summary>
        public DateTime Today => Env.GetToday();

        public DateTime Time => Env.GetTime();

        public string Name => Env.GetReportName();

        public int No => Env.GetCopyCount();

        /// <summary>
        /// Falls back to the localized default caption when Env is null or resolves no text.
        /// </summary>
        public string PageCaption => Env?.ResolveText(StringLookup.gp(1335200670)) ?? GetMultiLanguageCaption(ReportMessages.GetLocalizedString09(), true);

        public string PageCaptionML(string CaptionML)
        {
            return GetMultiLanguageCaption(CaptionML + StringLookup.gp(1335221491) + ReportMessages.GetLocalizedString09(), false);
        }

        /// <summary>
        /// The field's value is formatted with the delimiter and the page height and width from
        /// Env.
        /// </summary>
        public string FormatAddress(string DataItemPeriodExternalFieldName, string Delimiter = "\n")
        {
            return Env.FormatRange(DataItemPeriodExternalFieldName, Delimiter, Env.GetPageHeight(), Env.GetPageWidth());
        }

        /// <summary>
        /// Null, empty and whitespace-only values are skipped. The delimiter goes only between kept
        /// values. Example: JoinStrings(", ", "A", null, " ", 5) gives "A, 5".
        /// </summary>
        public string JoinStrings(string Delimiter, params object[] parameters)
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            foreach (object obj in parameters)
            {
                string value = obj?.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    if (stringBuilder.Length > 0)
                    {
                        stringBuilder.Append(Delimiter);
                    }

                    stringBuilder.Append(value);
                }
            }

            return stringBuilder.ToString();
        }

        public string FormatCaptionML(string CaptionML)
        {
            return GetMultiLanguageCaption(CaptionML, false);
        }

        public Report.AlveZaPrinterSettings PrinterSettings
        {
            get
            {
                return Printer;
            }
        }

        /// <summary>
        /// Page settings are parsed into Printer first, so the dialog or cache path below sees
        /// them.
        /// </summary>
        public string SelectPrinter(string DefaultPrinterName, bool ShowDialog, string PageSettings)
        {
            Printer.ParseSettings(PageSettings);
            return SelectPrinter(DefaultPrinterName, ShowDialog);
        }

        /// <summary>
        /// Builds one summary string from the paper name and size, hard margins, orientation,
        /// resolution, duplex, copies, print range and paper source kind. A SomePages range adds
        /// the from and to pages after the separator constant. The printer's DEVMODE data is
        /// appended after another separator when the printer returns any.
        /// </summary>
        private string BuildPageSettingsSummary(PrintDocument printDocument, string DuplexDefault)
        {
            PageSettings defaultPageSettings = printDocument.DefaultPageSettings;
            PaperSize paperSize = defaultPageSettings.PaperSize;
            string stringToEscape = string.Format(StringLookup.gp(1335200651), paperSize.PaperName, paperSize.Width, paperSize.Height, defaultPageSettings.HardMarginX, defaultPageSettings.HardMarginY);
            PrintRange printRange = defaultPageSettings.PrinterSettings.PrintRange;
            string text = printRange.ToString();
            printRange = defaultPageSettings.PrinterSettings.PrintRange;
            if (printRange == PrintRange.SomePages)
            {
                text = text + StringLookup.gp(1335167837) + defaultPageSettings.PrinterSettings.FromPage + StringLookup.gp(1335167837) + defaultPageSettings.PrinterSettings.ToPage;
            }

            AlveZaPrinterSettings.ResolveResolution(printDocument, out var resolutionX, out var resolutionY);
            string initialSettingAsString = string.Format(StringLookup.gp(1335200737), stringToEscape, defaultPageSettings.Landscape, resolutionX, resolutionY, DuplexDefault, defaultPageSettings.PrinterSettings.Copies, text, defaultPageSettings.PaperSource.RawKind);
            string devModeData = defaultPageSettings.PrinterSettings.GetDevModeData();
            return initialSettingAsString + ((devModeData == null) ? string.Empty : (StringLookup.gp(1335200527) + devModeData));
        }

        /// <summary>
        /// Margins are written in the invariant culture, so 12.5 stays "12.5" and does not become
        /// "12,5" on a comma-decimal locale.
        /// </summary>
        private string BuildMarginSettings()
        {
            string value = Printer.RightMargin.ToString(CultureInfo.InvariantCulture);
            string value2 = Printer.LeftMargin.ToString(CultureInfo.InvariantCulture);
            string value3 = Printer.TopMargin.ToString(CultureInfo.InvariantCulture);
            string value4 = Printer.BottomMargin.ToString(CultureInfo.InvariantCulture);

            return string.Format(StringLookup.gp(1335200611), Printer.Landscape, value, value2, value3, value4);
        }

        /// <summary>
        /// Compares names without case. Any exception while listing printers gives false.
        /// </summary>
        internal static bool IsInstalledPrinter(string printerNameToLookFor)
        {
            try
            {
                foreach (string installedPrinter in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                {
                    if (string.Compare(installedPrinter, printerNameToLookFor, true) == 0)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Names that pass validation are cached in sharedNames under the lock, so later checks
        /// skip IsValid. Invalid names are never cached and are checked again on every call.
        /// </summary>
        private bool ValidatePrinter(PrintDocument printDocument)
        {
            string printerName = printDocument.PrinterSettings.PrinterName;
            lock (sharedNames)
            {
                if (sharedNames.Contains(printerName))
                {
                    return true;
                }

                bool isValid = printDocument.PrinterSettings.PrinterName != null && printDocument.PrinterSettings.IsValid;

                if (isValid)
                {
                    sharedNames.Add(printDocument.PrinterSettings.PrinterName);
                }

                return isValid;
            }
        }

        /// <summary>
        /// Resolves the printer and returns the new page-settings summary. An empty
        /// defaultPrinterName means the default printer. With a dialog, cancelling sets
        /// PageSettings to empty, which PrepareReport treats as a stop. Without a dialog, summaries
        /// are cached in sharedLabels by printer key.
        /// </summary>
        public string SelectPrinter(string defaultPrinterName, bool showDialog)
        {
            string text = ((!string.IsNullOrEmpty(defaultPrinterName)) ? defaultPrinterName : PrinterHelper.DefaultPrinter);
            if (showDialog)
            {
                using (PrintDocument printDocument = new PrintDocument())
                {
                    printDocument.PrinterSettings.PrinterName = text;
                    // A name that fails validation is cleared, so the dialog opens on its own
                    // default printer.
                    if (printDocument.PrinterSettings.PrinterName != null && !ValidatePrinter(printDocument))
                    {
                        printDocument.PrinterSettings.PrinterName = null;
                    }

                    PrintDialog printDialog = new PrintDialog();
                    printDialog.Document = printDocument;

                    if (Printer.defaultPaperSize != null)
                        printDocument.DefaultPageSettings.PaperSize = Printer.defaultPaperSize;

                    printDocument.DefaultPageSettings.Landscape = Printer.Landscape;

                    printDialog.AllowCurrentPage = false;
                    printDialog.AllowSelection = false;
                    printDialog.AllowSomePages = true;
                    printDialog.UseEXDialog = true;
                    if (printDialog.ShowDialog() == DialogResult.OK)
                    {
                        Printer.PrinterName = printDialog.PrinterSettings.PrinterName;
                        Printer.PaperSize = printDocument.DefaultPageSettings.PaperSize;
                        // When Printer.Duplex equals the constant, the printer's own duplex
                        // setting goes into the summary; otherwise the configured value does.
                        Printer.PageSettings = BuildPageSettingsSummary(printDocument, (Printer.Duplex == StringLookup.gp(1335176985)) ? printDocument.PrinterSettings.Duplex.ToString() : Printer.Duplex);
                    }
                    else
                    {
                        Printer.PageSettings = string.Empty;
                    }
                }
            }
            else
            {
                lock (sharedLabels)
                {
                    // A cache hit sets the name and summary but leaves Printer.PaperSize
                    // unchanged.
                    if (!sharedLabels.TryGetValue(Printer.BuildPrinterKey(text), out var value))
                    {
                        using (PrintDocument printDocument2 = new PrintDocument())
                        {
                            printDocument2.PrinterSettings.PrinterName = text;
                            // An invalid printer falls back to the default printer, and that
                            // printer is checked through PrinterHelper.
                            if (!ValidatePrinter(printDocument2))
                            {
                                text = PrinterHelper.DefaultPrinter;
                                printDocument2.PrinterSettings.PrinterName = text;
                                PrinterHelper.CheckIfPrinterIsValid(printDocument2);
                            }

                            printDocument2.DefaultPageSettings.Landscape = Printer.Landscape;
                            if (Printer.defaultPaperSize != null)
                            {
                                printDocument2.DefaultPageSettings.PaperSize = Printer.defaultPaperSize;
                            }
                            else
                            {
                                // With no configured default paper size, Printer.PaperSize takes
                                // the printer's own default.
                                Printer.PaperSize = printDocument2.DefaultPageSettings.PaperSize;
                            }

                            value = BuildPageSettingsSummary(printDocument2, (Printer.Duplex == StringLookup.gp(1335176985)) ? printDocument2.PrinterSettings.Duplex.ToString() : Printer.Duplex);
                            string item = Printer.BuildPrinterKey(text);
                            // The key is built from the final name, which may be the fallback
                            // printer, so it can already exist. The check avoids a duplicate-key
                            // exception. A request for a name that fell back misses the cache each
                            // time and repeats this lookup.
                            if (!sharedLabels.ContainsKey(item))
                            {
                                sharedLabels.Add(item, value);
                            }
                        }
                    }

                    Printer.PrinterName = text;
                    Printer.PageSettings = value;
                }
            }

            // After a cancelled dialog this is the empty string.
            return Printer.PageSettings;
        }
    }
    #endregion
}
