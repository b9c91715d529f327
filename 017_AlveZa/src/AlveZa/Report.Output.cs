using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Printing;
using System.Threading;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Diagnostics;
using Bullzip.PdfWriter;

namespace AlveZa
{
    public partial class Report
    {
        private void ReportDataItemError(string b, ref string c, DataItem e)
        {
            if (c != null)
            {
                try
                {
                    RunScript(c, null);
                }
                catch (ReportException w)
                { throw w; }
                catch (Exception h)
                {
                    var s = e == null ? string.Empty : e.DataItemId;
                    AddError(s, string.Empty, string.Empty, b, c, h.Message);
                    // Clearing the caller's reference through ref means a failing script runs at
                    // most once per field.
                    c = null;
                }
            }
            // For a page template, the visibility of e is passed on, so e must not be null on that
            // path. The report template call passes null and takes the other side of the
            // condition.
            FlushWatermark(b == tExtensionLayoutProperties.ElementTags.PageTemplate && e.IsVisible);
        }

        /// <summary>
        /// Enumerates all datasets and report labels and passes them on to preview
        /// </summary>
        internal bool PrepareReport()
        {
            DataItem f;
            //Error message
            string cg = "Error when initializing report ";
            try
            {
                if (communicator.IsDebugMode)
                {
                    Debug.ShowOutput = true;
                }
                if (Definition == null)
                {
                    throw new Exception(" Report definition cannot be empty.");
                }
                cg = "Error in CheckIfLastRecord method, ";
                CheckLicense();
                Debug.WritePre();
                cg = "Error in Printer.SetDefaults method, ";
                string selectedPrinter;
                if (Printer.ApplyRenderContext(Backend, out selectedPrinter))
                {
                    cg = "Printer Format - ";
                    Backend.IsPreview = Printer.ShowMargins;
                    cg = "Layout Properties - ";
                    Backend.IsCopy = Printer.ShowGrid;
                    cg = "Report Labels - ";
                    Backend.Options = Labels;
                    cg = "Printer Type - ";
                    // A non-Windows client with no layout chosen and left-to-right printing gets
                    // PDF output, because there is nothing local to preview or print to.
                    if (!IsWindowsClient && !Printer.IsRightToLeft && Printer.Layout == OutputFormat.None)
                    {
                        Printer.Layout = OutputFormat.PDF;
                    }
                    cg = "CreateReportObject - ";
                    if (Printer.Layout != OutputFormat.Xml)
                    {
                        cg = "fww._nib_2ce4241007c9f109b9e4112f_21751 - ";
                        Backend.AttachReport(this);
                    }
                    else
                    {
                        // XML output stops here with success and never attaches the backend,
                        // builds pages or writes watermarks.
                        return true;
                    }
                }
                else
                {
                    throw new Exception("Error on GetPrinter:" + selectedPrinter);
                }

                cg = "Pass to preview - ";
                if (OpenDesigner && Printer.Preview)
                {
                    // A printer description containing "previewprepareonly" skips the designer
                    // preview while still preparing the data.
                    if (Printer.PrinterDescription == null || !Printer.PrinterDescription.Contains("previewprepareonly"))
                    {
                        if (ShowDesignerPreview())
                        {
                            // Returning false means the designer preview has handled the run, so
                            // no print output follows.
                            return false;
                        }
                    }
                }
                // Sections are calculated for every data item before any printing path runs,
                // including the direct-print branch that follows.
                for (int i = 0; i < DataItems.Count; i++)
                {
                    DataItems.Values.ElementAt(i).CalculateSections();
                }
                cg = "Pass to print - ";
                if (Printer.ShouldPrintDirectly())
                {
                    if (selectPrinterDelegate != null && IsWindowsClient)
                    {
                        //enable caller to change printer
                        Printer.PageSettings = BuildMarginSettings();
                        selectPrinterDelegate();
                        if (Printer.PageSettings == String.Empty)
                        {
                            //false if user cancelled on selection of printer
                            return false;
                        }
                        Printer.ApplyPageSetup();
                    }
                    else
                    {
                        Printer.ApplySettings();
                    }
                }
                else
                {
                    if (Printer.UsePfdPrinter())
                    {
                        Printer.EnsurePrinterName();
                    }
                    Printer.ApplySettings();
                }
                cg = "Setting Q - ";
                if (!IsPrintingDisabled())
                {
                    OpenMessageWindow();
                    SendMessage(TalraRen.MultiLanguageString.GetResourceML(Resources2.LocalizedString05(), DefaultValue, GetCurrentPageCount(), true));
                }
                // IsInitialized is set before the page writer exists, so code called from
                // InitializeReport and the pre-report script sees the report as started.
                IsInitialized = true;
                pageWriter = new PageWriter(false, Printer, Caption, true, TrialMessage);
                if (pageWatermarks != null && IsWindowsClient)
                {
                    foreach (var i in pageWatermarks)
                    {
                        var watermarkElement = new tPageWatermark(i.Key, i.Value);
                        pageWriter.WriteItem(watermarkElement);
                    }
                    // Watermarks are written once into the page stream and then dropped, so a
                    // second prepare does not write them again.
                    pageWatermarks = null;
                }
                if (dataItems.Count > 0)
                {
                    InitializeReport(this);
                }
                // Runs after InitializeReport so the pre-report script can see initialized data.
                // With a null data item the page-template condition in ReportDataItemError is
                // false.
                ReportDataItemError(tExtensionLayoutProperties.ElementTags.ReportTemplate, ref preReportScript, null);
                cg = "Handle text on pages - ";
                for (int i = 0; i < DataItems.Count; i++)
                {
                    f = DataItems.Values.ElementAt(i);
                    if (f.Pdf.PrependImages != null)
                    {
                        // Any stored or surrounding images force one page per record, so the image
                        // pages can be placed around each record.
                        f.NewPagePerRecord = true;
                        f.Pdf.PrependStoredList = new List<PageOffset2>();
                        foreach (ImageBytes bookWatermark in f.Pdf.PrependImages)
                        {
                            f.Pdf.PrependStoredList.Add(pageWriter.WriteImage(bookWatermark));
                        }
                    }
                    if (f.Pdf.AppendImages != null)
                    {
                        f.NewPagePerRecord = true;
                        f.Pdf.AppendStoredList = new List<PageOffset2>();
                        foreach (ImageBytes breakWatermark in f.Pdf.AppendImages)
                        {
                            f.Pdf.AppendStoredList.Add(pageWriter.WriteImage(breakWatermark));
                        }
                    }
                    if (f.Pdf.StoredImages != null)
                    {
                        f.NewPagePerRecord = true;
                        f.Pdf.StoredPages = new Dictionary<string, PageOffset2>();
                        foreach (KeyValuePair<string, ImageBytes> titleWatermark in f.Pdf.StoredImages)
                        {
                            f.Pdf.StoredPages.Add(titleWatermark.Key, pageWriter.WriteImage(titleWatermark.Value));
                        }
                    }

                    // Marked read-only after the image lists are built, so those lists stay fixed
                    // for the rest of the run.
                    f.Pdf.IsReadOnly = true;
                }

                {
                    cg = "Trial mode - ";
                    if (TrialMode || IsOsUnsupported() || HasExpiryWarning())
                    {
                        var trialModeElement = new tTrialMode(TrialMode,
                                                              IsOsUnsupported(),
                                                              GetOsMessage(),
                                                              HasExpiryWarning(),
                                                              GetExpiryMessage(),
                                                              GetExpiryCaption(),
                                                              GetExpiryDetail());
                        pageWriter.WriteItem(trialModeElement);
                    }
                    cg = "Set selected printer - ";
                    // Flushes pending watermarks after the trial notice, so the notice comes
                    // earlier in the page stream.
                    FlushWatermark(true);
                }
                if (Printer.IsExcelFormat())
                {
                    exportResults = PrinterSettings.CreateReportWriter(Caption, UserId, DataItems, GetCurrentPageCount());
                }
            }
            catch (ReportException r) { throw r; }
            catch (Exception e) { throw new Exception(cg + "failed", e); }
            return true;
        }

        /// <summary>
        /// After Report() CommunicatingReportObject has filled tables this method is used to enumerate tables and
        /// send output to designated printer
        /// </summary>
        internal string GeneratePrintOutput()
        {
            // A watermark whose image is hidden also removes the stamp bytes from the printer, so
            // nothing is stamped.
            if (watermark != null && watermark.Image.Visible == false)
            {
                Printer.StampBytes = null;
            }

            return Printer.PrintPdf2(displayName,
                        new PrintPageEventHandler(this.PrintPage),
                        new PrintEventHandler(this.BeginPrint),
                        appendOutputName ? "NumberOfPages=" + numberOfPages : null);
        }

        /// <summary>
        /// show save as dialog and setup dontprintfine flag
        /// if saveas dialog is cancelled then we also cancel the report run
        /// </summary>
        internal void SaveAs2(OutputFormat b)
        {
            SaveFileDialog c = new SaveFileDialog();
            c.Title = displayName;
            //initialize common dialog with correct properties to match the printer type
            switch (b)
            {
                case OutputFormat.PDF:
                    c.Filter = "Pdf (*.pdf)|*.pdf";
                    c.FileName = displayName + ".pdf";
                    break;
                case OutputFormat.Word:
                    c.Filter = "Word document (*.docx)|*.docx";
                    c.FileName = displayName + ".docx";
                    break;
                case OutputFormat.Excel:
                    c.Filter = "Excel document (*.xlsx)|*.xlsx";
                    c.FileName = displayName + ".xlsx";
                    break;
                case OutputFormat.Html:
                    c.Filter = "Html document (*.htm)|*.htm";
                    c.FileName = displayName + ".htm";
                    break;
            }
            //continue with standard save file dialog
            c.RestoreDirectory = true;
            // Overwrite prompting is off, and FileMode.Create below replaces an existing file
            // without asking.
            c.OverwritePrompt = false;//do not prompt for overwriting
            if (c.ShowDialog() == DialogResult.OK)
            {
                // The cached printer context is cleared before the layout changes, so output is
                // rebuilt for the chosen format.
                Printer.Context = null;//reset cached value
                Printer.Layout = b;
                // The item stream is rewound to its start before writing, because preview may
                // already have read it.
                itemStream.StartPrint(Printer);
                Printer.OutputStream = new FileStream(c.FileName, FileMode.Create);
                GeneratePrintOutput();
                Printer.OutputStream.Close();
                Printer.OutputStream = null;
                // The layout is reset afterwards, so later runs from the preview still send output
                // to the printer and not to a file.
                Printer.Layout = OutputFormat.None;
            }
        }

        /// <summary>
        /// Based on cached values at PrintPreview time we print report to clients
        /// assigned customized printer and page settings
        /// </summary>
        public void Print(string FileName)
        {
            try
            {
                Stream fileStream = File.OpenRead(FileName);
                itemStream = new RecordReader(fileStream, Printer);
                // An empty PageSettings string means no page setup was captured, so the printer's
                // own settings are applied.
                if (Printer.PageSettings != String.Empty)
                {
                    Printer.ApplyPageSetup();
                }
                else
                {
                    Printer.ApplySettings();
                }
                GeneratePrintOutput();
                fileStream.Close();
                // The input file is deleted only after a successful print. On an exception it is
                // kept and the error is logged before rethrowing.
                File.Delete(FileName);
            }
            catch (Exception e)
            {
                WriteEventLog(e.Message, EventLogEntryType.Error, 10);
                throw;
            }
        }

        /// <summary>
        /// Event handler that allows client to implement his own view dialog
        ///</summary>
        public event OnViewEventHandler OnView
        {
            add
            {
                OnViewEventHandler oldHandler, handler = this.viewHandler;
                do
                {
                    oldHandler = handler;
                    OnViewEventHandler newHandler = (OnViewEventHandler)Delegate.Combine(oldHandler, value);
                    // This lock-free add works by retrying until no other thread has swapped the
                    // delegate between the read and the write. The same loop is used by the other
                    // events below.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.viewHandler, newHandler, oldHandler);
                } while (handler != oldHandler);
            }
            remove
            {
                OnViewEventHandler oldHandler, handler = this.viewHandler;
                do
                {
                    oldHandler = handler;
                    OnViewEventHandler newHandler = (OnViewEventHandler)Delegate.Remove(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.viewHandler, newHandler, oldHandler);
                } while (handler != oldHandler);
            }
        }

        /// <summary>
        /// Event handler that allows client to implement his own printing logic
        /// </summary>
        public event OnPrintEventHandler OnPrint
        {
            add
            {
                OnPrintEventHandler oldHandler, handler = this.printHandler;
                do
                {
                    oldHandler = handler;
                    OnPrintEventHandler newHandler = (OnPrintEventHandler)Delegate.Combine(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.printHandler, newHandler, oldHandler);
                } while (handler != oldHandler);
            }
            remove
            {
                OnPrintEventHandler oldHandler, handler = this.printHandler;
                do
                {
                    oldHandler = handler;
                    OnPrintEventHandler newHandler = (OnPrintEventHandler)Delegate.Remove(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.printHandler, newHandler, oldHandler);
                } while (handler != oldHandler);
            }
        }

        /// <summary>
        /// Event handler that allows client to implement his own print preview logic
        /// </summary>
        public event OnPrintPreviewEventHandler OnPrintPreview
        {
            add
            {
                OnPrintPreviewEventHandler oldHandler, handler = this.printPreviewHandler;
                do
                {
                    oldHandler = handler;
                    OnPrintPreviewEventHandler newHandler = (OnPrintPreviewEventHandler)Delegate.Combine(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.printPreviewHandler, newHandler, oldHandler);
                } while (handler != oldHandler);
            }
            remove
            {
                OnPrintPreviewEventHandler oldHandler, handler = this.printPreviewHandler;
                do
                {
                    oldHandler = handler;
                    OnPrintPreviewEventHandler newHandler = (OnPrintPreviewEventHandler)Delegate.Remove(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.printPreviewHandler, newHandler, oldHandler);
                } while (handler != oldHandler);
            }
        }

        /// <summary>
        /// True if given event handler has been defined
        /// </summary>
        private bool CanPreviewInline()
        {
            return IsWindowsClient && printPreviewHandler != null;
        }

        /// <summary>
        /// Makes sure that output has extension required to end user depending on PrinterType
        /// </summary>
        private string BuildOutputFileName(string b)
        {
            // With an OutputName set, only the extension of b is kept. For example, b "Inv.pdf"
            // with OutputName "Order 7" gives "Order 7.pdf".
            string c = string.IsNullOrEmpty(OutputName) ? b : OutputName + System.IO.Path.GetExtension(b);
            //Make it file system save
            foreach (char s in System.IO.Path.GetInvalidFileNameChars())
            {
                // Each character that is not allowed in a file name becomes an underscore, so
                // "A/B.pdf" becomes "A_B.pdf".
                c = c.Replace(s, '_');
            }
            return c;
        }

        /// <summary>
        /// Called after print document has completed printing
        /// </summary>
        private void OnEndPrint(object b, PrintEventArgs c)
        {
            // Rewinds the item stream and resets the copy count after each print from the preview,
            // so a later print starts from page one with fresh settings.
            itemStream?.StartPrint(Printer);
            Printer.CopyCount = 0;
            Printer.ApplySettings();
        }

        /// <summary>
        /// Accepts report as file name and shows preview window of the report
        /// </summary>
        /// <returns> Returns true if print should be aborted due to user action</returns>
        /// <param name="Preview">Preview parameter can be used to allow only a partial preview up to x pages.</param>
        public bool PrintPreviewDialog(string FileName,
                                            string defaultPrinterName,
                                            bool Preview)
        {
            try
            {
                // The first call builds and shows the dialog. Later calls with the same report
                // poll the dialog's Action to close it, raise it, or turn off Save As.
                if (previewDialog == null)
                {
                    Printer.SetPreview(true);
                    previewStream = File.OpenRead(FileName);
                    // An empty preview file leaves the item stream unset, so the caption and trial
                    // text are only set from real content.
                    if (previewStream.Length > 0)
                    {
                        itemStream = new RecordReader(previewStream, Printer, out string layoutFile, out string layoutContent);
                        SetCaption(layoutFile);

                        SetTrialText(layoutContent);
                    }
                    Printer.ApplyPdfSettings();
                    PrintDocument printDocument = new PrintDocument();
                    try
                    {
                        printDocument.DefaultPageSettings.Landscape = Printer.Landscape;
                        printDocument.DefaultPageSettings.PaperSize = Printer.PaperSize;

                        printDocument.BeginPrint += new PrintEventHandler(this.BeginPrint);
                        printDocument.PrintPage += new PrintPageEventHandler(this.PrintPage);
                        printDocument.EndPrint += new PrintEventHandler(this.OnEndPrint);

                        // Set up the native preview dialog.
                        previewDialog = new AlveZaPrintPreviewDialog(Preview, defaultPrinterName, this);
                        previewDialog.Document = printDocument;
                        previewDialog.ReportName = Caption;
                        previewDialog.TrialMessage = TrialMessage;
                        previewDialog.MinimumSize = new System.Drawing.Size(375, 250);
                        previewDialog.PerformAutoScale();
                        previewDialog.ZoomMode = Enum.TryParse(Properties.Settings.Default.PreviewZoomMode, out ZoomMode zoom) ? zoom : ZoomMode.PageWidth;
                        previewDialog.Zoom = Properties.Settings.Default.PreviewZoom;
                        var state = FormWindowState.Maximized;
                        // If TryParse fails, state becomes its default value and not Maximized,
                        // because an out argument is always overwritten.
                        Enum.TryParse(Properties.Settings.Default.PreviewWindowState, out state);
                        if (Properties.Settings.Default.PreviewWidth != 0 && Properties.Settings.Default.PreviewHeight != 0)
                        {
                            // Saved bounds are used only when the window is maximized or its saved
                            // top-left corner is still on a screen. This keeps a restored window
                            // from opening off screen.
                            if (state == FormWindowState.Maximized || ClientHelpers.WindowsFormsHelper.IsOnScreen(Properties.Settings.Default.PreviewTop, Properties.Settings.Default.PreviewLeft))
                            {
                                previewDialog.StartPosition = FormStartPosition.Manual;
                                previewDialog.Top = Properties.Settings.Default.PreviewTop;
                                previewDialog.Left = Properties.Settings.Default.PreviewLeft;
                                previewDialog.Width = Properties.Settings.Default.PreviewWidth;
                                previewDialog.Height = Properties.Settings.Default.PreviewHeight;
                            }
                        }
                        previewDialog.WindowState = state;
                        previewDialog.Show();
                    }
                    finally
                    {
                        // The PrintDocument is disposed as soon as the dialog is shown, while the
                        // dialog still holds it as Document.
                        printDocument.Dispose();
                    }
                }
                else
                {

                    if (previewDialog.Action == Action.Close)
                    {
                        previewDialog = null;
                        // On close the preview stream is released before the temporary report file
                        // is deleted, because the file is still open.
                        previewStream.Close();
                        File.Delete(FileName);
                    }
                    else if (previewDialog.Action == Action.BringToFront)
                    {
                        previewDialog.Activate();
                        previewDialog.BringToFront();
                        System.Windows.Forms.Application.DoEvents();
                        // Action is cleared so the next poll does not bring the window to the
                        // front again.
                        previewDialog.Action = String.Empty;
                    }
                    else
                    {
                        var activeForm = Form.ActiveForm;
                        if (activeForm != null && activeForm != previewDialog)
                        {
                            // While another form is active, Save As is turned off in the preview.
                            previewDialog.EnableSaveAs(false, false, false);
                        }
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                WriteEventLog(e.Message, EventLogEntryType.Error, 13);
                throw;
            }
        }

        /// <summary>
        /// Adds a message to internal error collection
        /// </summary>
        private void AddError(string b, string c, string e, string h, string s, string w)
        {
            if (errors == null)
            {
                errors = new List<tError>();
            }
            errors.Add(new tError(b, c, e, h, s, w));
        }

        /// <summary>
        /// Adds a printer destination to already completed run, additional printing happens after
        /// main printer to PDF/XPS ends.
        /// </summary>
        public void CopyTo(string Destination)
        {
            if (copyDestinations == null)
            {
                copyDestinations = new List<string>();
            }
            // Duplicate destinations are not removed. Each entry prints one more copy after the
            // main output.
            copyDestinations.Add(Destination);
        }

        /// <summary>
        /// Key for the archive
        /// </summary>
        public string ArchiveKey
        {
            get { return archiveKey; }
            set { archiveKey = value; }
        }

        /// <summary>
        /// Value for the archive
        /// </summary>
        public string ArchiveValue
        {
            get { return archiveValue; }
            set { archiveValue = value; }
        }

        /// <summary>
        /// Common code for Flush() and Post() methods
        /// </summary>
        private void WriteOutput()
        {
            var printer = Printer;
            if (Backend is BcReport.PageRows)
            {
                // For PageRows backends the thread culture is switched to the one named by
                // DefaultValue before output, which affects number and date formatting.
                CultureInfo.CurrentCulture = new CultureInfo(DefaultValue);
            }
            // Output is built when the writer has stopped or when errors exist. Errors force
            // output even while writing, so they are always shown.
            if ((!pageWriter.IsWriting) || errors != null)
            {
                SetPaperSources();
                pageWriter.TrimTail();
                if (errors != null)
                {
                    //prepend error to front
                    pageWriter.WriteItem(new tNewPage(errors[0].DataItemId, 0, false, false));
                    foreach (tError i in errors)
                    {
                        pageWriter.WriteItem(i);
                    }
                }
                Stream resultedElements = pageWriter.BuildFinalStream(printer, Caption, TrialMessage);
                Stream outputStream = null;
                string outputFilename = null;
                if (copyDestinations != null)
                {
                    // The result is also copied to a temporary file for the extra printers. This
                    // copy reads resultedElements before the RecordReader below wraps it.
                    outputFilename = Path.GetTempFileName();
                    outputStream = new FileStream(outputFilename, FileMode.OpenOrCreate);
                    resultedElements.CopyTo(outputStream);
                }

                itemStream = new RecordReader(resultedElements, printer);

                if (printer.ShouldPrintDirectly())
                {
                    if (CanPreviewInline() && printer.Layout == OutputFormat.None && printer.Preview)
                    {
                        CloseMessageWindow();
                        // Inline preview hands the stream to the client preview handler instead of
                        // printing. The message window is closed first so it does not cover the
                        // preview.
                        printPreviewHandler(itemStream.GetStream(), Backend.GetPreviewFlag());
                    }
                    else
                    {
                        // printHandler is invoked without a null check, so a client printing
                        // directly must subscribe to OnPrint.
                        printHandler(itemStream.GetStream());
                    }
                }
                else
                {
                    string fn = GeneratePrintOutput();
                    if (fn != null)
                    {
                        if (printer.Layout != OutputFormat.None || printer.Preview)
                        {
                            if (viewHandler != null && !printer.IsPrinterServiceConfigured())
                            {
                                if (printer.DeviceName != null)
                                {
                                    //just execute method
                                    var tempFile = Path.GetTempFileName();
                                    // An empty temporary file is created so the client's "execute"
                                    // call has a real path to work on. It is removed afterwards if
                                    // the client left it.
                                    File.Create(tempFile).Close();
                                    viewHandler("execute", string.Empty, tempFile);
                                    if (File.Exists(tempFile))
                                    {
                                        File.Delete(tempFile);
                                    }
                                }
                                //call client desktop code
                                viewHandler(BuildOutputFileName(printer.PrintToClientFileName), string.Empty, fn);
                            }
                        }
                    }
                    // The generated output file is always deleted here, so viewHandler must finish
                    // with it before returning.
                    if (File.Exists(fn))
                    {
                        File.Delete(fn);
                    }
                }
                if (copyDestinations != null)
                {
                    foreach (string additionalDestination in copyDestinations)
                    {
                        // A new RecordReader over the same temporary stream is created for each
                        // extra printer. Each one is expected to read from the stream's start.
                        itemStream = new RecordReader(outputStream, printer);
                        printer.PrintFile(additionalDestination,
                                    displayName,
                                    new PrintPageEventHandler(this.PrintPage),
                                    new PrintEventHandler(this.BeginPrint));
                    }

                    outputStream.Close();
                    // The temporary copy is closed before deletion because the file is still open.
                    File.Delete(outputFilename);
                }
            }
            else if (printer.ShouldPrintDirectly() && CanPreviewInline() && printer.Layout == OutputFormat.None && printer.Preview)
            {
                CloseMessageWindow();
                // With nothing to write, the inline preview still receives an empty stream so the
                // client can close its waiting state.
                using (Stream emptyMemoruStream = new MemoryStream())
                {
                    printPreviewHandler(emptyMemoruStream, false);
                }
            }
            // Finish always runs, whether or not output was produced.
            pageWriter.Finish();
        }

        /// <summary>
        /// Signifies at debug time that the user wants to view
        /// results before we close the application
        /// set ShowOutput to true to view resulting document
        /// </summary>
        public void FlushOutput()
        {
            EnsureOpen("Flush()");
            // FlushOutput writes early output only while printing is disabled. Otherwise output
            // waits for Post.
            if (IsPrintingDisabled())
            {
                WriteOutput();
            }
        }

        /// <summary>
        /// Event handler that allows client to implement his own simail postprocessing logic
        /// </summary>
        public event OnPostEventHandler OnPost
        {
            add
            {
                OnPostEventHandler oldHandler, handler = this.postHandler;
                do
                {
                    oldHandler = handler;
                    OnPostEventHandler newHandler = (OnPostEventHandler)Delegate.Combine(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.postHandler, newHandler, oldHandler);
                } while (handler != oldHandler);
            }
            remove
            {
                OnPostEventHandler oldHandler, handler = this.postHandler;
                do
                {
                    oldHandler = handler;
                    OnPostEventHandler newHandler = (OnPostEventHandler)Delegate.Remove(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.postHandler, newHandler, oldHandler);
                } while (handler != oldHandler);
            }
        }

        /// <summary>
        /// Output is flushed to disc
        /// </summary>
        public void Post()
        {
            try
            {
                // Post may run only once per report, because a second run would write output again
                // and complete the backend twice.
                if (postStarted) { throw new Exception("You have more than 1 Post statement."); }
                postStarted = true;
                if (Printer.IsExcelFormat())
                {
                    var prqq = exportResults.Finish(0);
                    if (prqq.Item2 != null)
                    {
                        // Excel output that produced a file is passed to the client viewer and
                        // then deleted. An Item2 of null means there is nothing to show.
                        viewHandler?.Invoke(BuildOutputFileName(Name + prqq.Item1), string.Empty, prqq.Item2);
                        File.Delete(prqq.Item2);
                    }
                }
                else if (Printer.Layout != OutputFormat.Xml)
                {
                    FinishOutput();
                }
                Backend.CompleteOutput(Printer.DocumentTitle, Printer.OutputStream);
            }
            catch (Exception e)
            {
                WriteEventLog(e.Message, System.Diagnostics.EventLogEntryType.Error, 14);
                throw;
            }
            finally
            {
                // The synchronization context saved earlier is always restored, even if posting
                // fails.
                SynchronizationContext.SetSynchronizationContext(savedSynchronizationContext);
            }
        }


        /// <summary>
        /// common code for Flush() and Post() methods
        /// that pass information to preview window
        ///</summary>
        internal void FinishOutput()
        {
            Debug.WritePostAndClose();
            // An OutputFileName equal to string.Empty means no debug file was written, so the
            // viewer is not called.
            if (Debug.ShowOutput && viewHandler != null && Debug.OutputFileName != string.Empty)
            {
                viewHandler(Path.GetFileName(Debug.OutputFileName), string.Empty, Debug.OutputFileName);
            }
            // In debug mode, output and post handlers are skipped, and only the debug output above
            // is shown.
            if (!communicator.IsDebugMode)
            {
                WriteOutput();
                postHandler?.Invoke();
            }
            DisposeScript();
        }

        /// <summary>
        /// Get or set the CustomizeLayout property
        /// </summary>
        public bool CustomizeLayout
        {
            get { return this.customizeLayout; }
            set { this.customizeLayout = value; }
        }

        /// <summary>
        /// Returns the PageNo at the time of report execution,
        /// does not provide actual page number when report is done being printed
        /// (PageNo is calculated using html generator )
        /// </summary>
        public int PageNo
        {
            set { pageNoChanged = true; pageNo = value; }
            get { return pageNo; }
        }

        /// <summary>
        /// Returns the TotalCausedBy at the time of report execution
        /// can be used for totals calculation,OnAfterGroup etc
        /// </summary>
        public int TotalsCausedBy()
        {
            return activeGroupTotalField;
        }

        /// <summary>
        /// retreives the name of all distinct totaling fields regardless of DataItem
        /// used for locking html segment when we need to recalculate totals
        /// </summary>
        public string GroupTotalFieldName
        { get { return (activeGroupTotalField == 0) ? string.Empty : groupTotalFieldName; } }

        public bool ShowOutput
        {
            get { return Output; }
            set { Output = value; }
        }

        /// <summary>
        /// getter of page counter
        /// automatically initialized by client after html is loaded
        /// </summary>
        public string PageCount
        {
            // Returns a placeholder token and not a number. The token is replaced by the total
            // page count when the page count is resolved.
            get { return "${TotalPages}"; }
        }

        /// <summary>
        /// Used to set Copy captions during runtime, normally caption is extracted
        /// from ReportLabels table for current language
        /// </summary>
        public void SetCopyCaptions(int LanguageId, string CopyCaptions)
        {
            if (copyCaptions == null)
            {
                copyCaptions = new Dictionary<int, string>();
            }
            // Dictionary.Add throws if the same LanguageId is set twice.
            copyCaptions.Add(LanguageId, CopyCaptions);
        }

        /// <summary>
        /// Returns CopyCaption text for current report labels
        /// </summary>
        public string CopyCaption
        {
            get
            {
                string CopyCaption = Backend?.GetSetting(tExtensionReportLayout.ElementNames.CopyCaption);
                // A copy caption from the backend settings takes priority over the runtime
                // captions and the resource text.
                if (CopyCaption != null)
                {
                    return string.Format("- {0} -", CopyCaption);
                }
                //expensive, we need to get captions for any call
                //We prefer to run ReportLabels if possible
                //else check standard labels
                //if they don't even exist then get standard English
                if (copyCaptions == null
                    || (!copyCaptions.TryGetValue(GetCurrentReportId(), out CopyCaption)
                        && !copyCaptions.TryGetValue(new CultureInfo(GetCurrentReportId()).Parent.LCID, out CopyCaption)
                        && !copyCaptions.TryGetValue(GetCurrentPageCount(), out CopyCaption)
                        && !copyCaptions.TryGetValue(new CultureInfo(GetCurrentPageCount()).Parent.LCID, out CopyCaption)
                        && !copyCaptions.TryGetValue(1033, out CopyCaption)
                       ))
                {
                    CopyCaption = GetResourceText(Resources2.LocalizedString02(), true);
                }
                return string.Format("- {0} -", CopyCaption);
            }
        }

        /// <summary>
        /// Returns Copy caption textr for CaptionML context
        /// </summary>
        public string CopyCaptionML(string CaptionML)
        {
            // ";ENU=" plus the default text adds an English fallback to the caption ML string.
            return string.Format("- {0} -",
                        GetResourceText(CaptionML + ";ENU=" + Resources2.LocalizedString02(), false));
        }

        /// <summary>
        /// Returns a unique user id that processed this report
        /// </summary>
        public string UserId => this.userId;

        /// <summary>
        /// Sets user responsible for this report
        /// </summary>
        internal void SetUserId(string b)
        {
            userId = b;
        }

        /// <summary>
        /// Returns a company name that this report belongs to
        /// </summary>
        public string CompanyName => this.companyName;

        /// <summary>
        /// Specifies the company name for which this report
        /// has been run.
        /// </summary>
        internal void SetCompanyName(string b)
        {
            companyName = b;
        }

        /// <summary>
        /// Returns current system date
        /// </summary>
        public DateTime Today
        {
            get { return Backend.GetToday(); }
        }

        /// <summary>
        /// Returns current system time
        /// </summary>
        public DateTime Time
        {
            get { return Backend.GetCurrentTime(); }
        }

        /// <summary>
        /// Returns the name of Report Object
        /// </summary>
        public string Name
        { get { return Backend.GetObjectName(); } }

        /// <summary>
        /// Returns the Object Id of Report Object
        /// </summary>
        public int No
        {
            get { return Backend.GetDataItemCount(); }
        }

        /// <summary>
        /// Returns the report label Page caption for current language
        /// </summary>
        public string PageCaption
        {
            get
            {
                return Backend?.GetSetting(tExtensionReportLayout.ElementNames.PageCaption) ?? GetResourceText(Resources2.LocalizedString09(), true);
            }
        }

        /// <summary>
        /// Returns PageCaption for current ML context
        /// </summary>
        public string PageCaptionML(string CaptionML)
        {
            return GetResourceText(CaptionML + ";ENU=" + Resources2.LocalizedString09(), false);
        }

        /// <summary>
        /// NAV built-in function
        /// </summary>
        public string FormatAddress(string DataItemPeriodExternalFieldName, String Delimiter = "\n")
        {
            return Backend.FormatRange(DataItemPeriodExternalFieldName, Delimiter, Backend.GetTotalPages(), Backend.GetSectionCount());
        }

        /// <summary>
        /// Join strings ignoring empty, add padding in between
        /// </summary>
        public string JoinStrings(string Delimiter, params object[] parameters)
        {
            var sb = new StringBuilder();
            foreach (var param in parameters)
            {
                // Null values and values that are empty or only white space are skipped, so no
                // double delimiters appear. For example, (", ", "A", null, " ", "B") gives "A, B".
                var value = param?.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(Delimiter);
                    }
                    sb.Append(value);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// NAV built-in function
        /// </summary>
        public string FormatCaptionML(string CaptionML)
        {
            return GetResourceText(CaptionML, false);
        }

        /// <summary>
        /// Get the report printer settings
        /// * Printer.Duplex
        /// * Printer.PaperSource
        /// * Printer.PaperSize
        /// * Printer.Landscape
        ///
        /// </summary>
        public AlveZaPrinterSettings PrinterSettings
        {
            get { return Printer; }
        }

        /// <summary>
        /// Programatically sets he printer settings
        /// all values are optional
        /// Values that are not defined will not be overriden
        /// </summary>
        public string SelectPrinter(string DefaultPrinterName, bool ShowDialog, string PageSettings)
        {
            // The page settings text is applied first, so the printer selection afterwards builds
            // on those options.
            Printer.ApplyOptions(PageSettings);
            return SelectPrinter(DefaultPrinterName, ShowDialog);
        }

        /// <summary>
        /// Gets the page settings of the specified print document as string
        /// </summary>
        /// <param name="b">The print document to get the page settings of</param>
        /// <param name="c">The duplex mode as string</param>
        /// <returns>Returns the page settings of the specified print document as string</returns>
        private string BuildPageSettingsText(PrintDocument b, string c)
        {
            var pageSettings = b.DefaultPageSettings;
            var paperSize = pageSettings.PaperSize;
            string dimensions = String.Format("PaperName={0},Width={1},Height={2},HardMarginX={3},HardMarginY={4}",
                paperSize.PaperName,
                paperSize.Width,
                paperSize.Height,
                pageSettings.HardMarginX,
                pageSettings.HardMarginY
                );

            var ac = pageSettings.PrinterSettings.PrintRange;
            String range = ac.ToString();
            // FromPage and ToPage are added only for the range kinds that are not all pages,
            // current page or selection. For SomePages 2 to 5 this gives
            // "SomePages,FromPage=2,ToPage=5".
            if (ac != PrintRange.AllPages && ac != PrintRange.CurrentPage && ac != PrintRange.Selection)
            {
                range = range + ",FromPage=" + pageSettings.PrinterSettings.FromPage.ToString() + ",ToPage=" + pageSettings.PrinterSettings.ToPage.ToString();
            }

            AlveZaPrinterSettings.GetPrinterResolution(b, out var javaMarginL, out var javaMarginT);
            var sa = String.Format("{0},Landscape={1},MarginLeft={2},MarginTop={3},Duplex={4},Copies={5},PageRange={6},SourceSlot={7}",
                dimensions,
                pageSettings.Landscape,
                javaMarginL,
                javaMarginT,
                c,
                pageSettings.PrinterSettings.Copies,
                range,
                pageSettings.PaperSource.RawKind
                );

            var devModeData = pageSettings.PrinterSettings.GetDevModeData();
            // DevModeData is appended last and only when present, so a parser can read the fixed
            // fields in order and then treat any DevModeData as optional.
            var result = sa + (devModeData == null ? string.Empty : ",DevModeData=" + devModeData);

            return result;
        }

        /// <summary>
        /// Based on Report software of NAV add-on print properties
        /// builds string containing report settings parsable
        /// by Enterprise Printer settings
        /// </summary>
        private string BuildMarginSettings()
        {
            var marginright = Printer.RightMargin.ToString(CultureInfo.InvariantCulture);
            var marginleft = Printer.LeftMargin.ToString(CultureInfo.InvariantCulture);
            var margintop = Printer.TopMargin.ToString(CultureInfo.InvariantCulture);
            var marginbottom = Printer.BottomMargin.ToString(CultureInfo.InvariantCulture);
            // The placeholders are not in argument order: {1} is the right margin and {2} the left
            // margin. The margins are formatted with the invariant culture so a comma decimal
            // separator cannot split a field in this comma-separated list.
            return string.Format(@"printercontrollanguage=OTHER,portraitOrientation={0},emulationUnitsPerInch=385,customHardMarginLeft={2},customHardMarginTop={3},customHardMarginRight={1},customHardMarginBottom={4},resetHardMargins=%false,pageWidthInPixels=180,pageHeightInPixels=180,lineHeight=10,linesPerPage=40.5,pageSetupEscape=[""],pageSetupEscape2=NULL,pageSetupEscape3=NULL,pageSetupCustomCodeModule=,pageSetupCustomCodeFunction=,envFromNAV=%false,statusEscape=[""],statusEscape2=NULL,statusEscape3=NULL,statusCustomCodeModule=,statusCustomCodeFunction=,emptyEscape=[""],emptyEscape2=NULL,emptyEscape3=NULL,emptyCustomCodeModule=,emptyCustomCodeFunction=,overrideEscape=[""],overrideEscape2=NULL,overrideLaterCommandLimit=-1,overrideCustomCodeModule=,overrideCustomCodeFunction=,beginDocEscape=[],beginDocEscape2=NULL,beginDocEscape3=NULL,beginDocCustomCodeModule=,beginDocCustomCodeFunction=",
                !Printer.Landscape,
                marginright,
                marginleft,
                margintop,
                marginbottom
                );
        }

        /// <summary>
        /// method to check if the printer exist in the computer.
        /// </summary>
        /// <param name="b">the printer name to be checked</param>
        /// <returns>true if printer is installed otherwise false</returns>
        internal static bool IsPrinterInstalled(string b)
        {
            try
            {
                foreach (var printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                {
                    // Printer names are compared ignoring case. Any failure to list the installed
                    // printers counts as not installed.
                    if (String.Compare((string)printer, b, true) == 0)
                        return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Because some printer drivers only allow to print jobs one at time
        /// we need to ensure that no more than one report is sent to the same printer at time.
        /// </summary>
        private bool TryRegisterPrinter(PrintDocument b)
        {
            lock (validPrinters)
            {
                if (validPrinters.Contains(b.PrinterSettings.PrinterName))
                {
                    return true;
                }
                // A printer name is cached only after PrinterSettings.IsValid passes, so an
                // invalid name is checked again on every call and never reaches the set.
                var c = b.PrinterSettings.PrinterName != null && b.PrinterSettings.IsValid;
                if (c)
                {
                    validPrinters.Add(b.PrinterSettings.PrinterName);
                }
                return c;
            }
        }

        /// <summary>
        /// This method allows the caller to programatically supply the printername.
        /// </summary>
        /// <param name="defaultPrinterName">Name of the printer. Supply an empty string to use the default printer</param>
        /// <param name="showDialog">If true, a windows printer selection dialog will be shown to the end user.</param>
        /// <returns>the current page settings</returns>
        public string SelectPrinter(string defaultPrinterName, bool showDialog)
        {
            // A null or empty name falls back to the system default printer.
            var defaultPrinter = String.IsNullOrEmpty(defaultPrinterName) ? PrinterHelper.DefaultPrinter : defaultPrinterName;

            if (showDialog)
            {
                //If showDialog = True then show a dialog allowing the user to select a printer.
                using (PrintDocument printDocument = new PrintDocument())
                {
                    printDocument.PrinterSettings.PrinterName = defaultPrinter;

                    // A printer that fails registration is cleared, so the dialog opens with its
                    // own choice instead of an invalid name.
                    if (printDocument.PrinterSettings.PrinterName != null && !TryRegisterPrinter(printDocument))
                    {
                        printDocument.PrinterSettings.PrinterName = null;
                    }

                    PrintDialog printDialog = new PrintDialog();
                    printDialog.Document = printDocument;

                    if (Printer.DefaultPaperSize != null)
                    {
                        printDocument.DefaultPageSettings.PaperSize = Printer.DefaultPaperSize;
                    }

                    printDocument.DefaultPageSettings.Landscape = Printer.Landscape;
                    printDialog.AllowCurrentPage = false;
                    printDialog.AllowSelection = false;
                    printDialog.AllowSomePages = true;
                    // The dialog stays on OK or Cancel only. The next branch treats PageSettings
                    // as String.Empty to mean cancelled, and callers such as PrepareReport stop
                    // the run on that value.
                    printDialog.UseEXDialog = true;
                    //UseEXDialog = true: needed for 64bit printing
                    if (printDialog.ShowDialog() == DialogResult.OK)
                    {
                        Printer.PrinterName = printDialog.PrinterSettings.PrinterName;
                        Printer.PaperSize = printDocument.DefaultPageSettings.PaperSize;
                        // A Duplex value of "default" means "ask the driver", so the printer's own
                        // duplex mode is written in place of the configured text.
                        Printer.PageSettings = BuildPageSettingsText(printDocument, Printer.Duplex == "default" ? printDocument.PrinterSettings.Duplex.ToString() : Printer.Duplex);
                    }
                    else
                    {
                        //Not ok means user decided to abort printing
                        Printer.PageSettings = String.Empty;
                    }
                }
            }
            else
            {
                lock (defaultPrinterCache)
                {
                    // The cache key comes from BuildSettingsKey, not from the raw printer name, so
                    // the same printer can hold different page settings for different keys.
                    if (!defaultPrinterCache.TryGetValue(Printer.BuildSettingsKey(defaultPrinter), out string pageSettings))
                    {
                        using (PrintDocument printDocument = new PrintDocument())
                        {
                            //Verify the printer name supplied
                            printDocument.PrinterSettings.PrinterName = defaultPrinter;

                            // If the requested printer cannot be registered, the system default
                            // printer is used. CheckIfPrinterIsValid then validates that fallback
                            // printer.
                            if (!TryRegisterPrinter(printDocument))
                            {
                                defaultPrinter = PrinterHelper.DefaultPrinter;
                                printDocument.PrinterSettings.PrinterName = defaultPrinter;
                                PrinterHelper.CheckIfPrinterIsValid(printDocument);
                            }
                            printDocument.DefaultPageSettings.Landscape = Printer.Landscape;
                            if (Printer.DefaultPaperSize != null)
                            {
                                printDocument.DefaultPageSettings.PaperSize = Printer.DefaultPaperSize;
                            }
                            else
                            {
                                // With no default paper size configured, the paper size reported
                                // by the printer driver is copied back into the settings, so later
                                // output uses the driver's size.
                                Printer.PaperSize = printDocument.DefaultPageSettings.PaperSize;
                            }
                            pageSettings = BuildPageSettingsText(printDocument, Printer.Duplex == "default" ? printDocument.PrinterSettings.Duplex.ToString() : Printer.Duplex);

                            string SelectedPrinterToCache = Printer.BuildSettingsKey(defaultPrinter);
                            // Checked again before Add because the key is rebuilt from
                            // defaultPrinter, which may have changed to the fallback printer and
                            // may already be cached.
                            if (!defaultPrinterCache.ContainsKey(SelectedPrinterToCache))
                            {
                                defaultPrinterCache.Add(SelectedPrinterToCache, pageSettings);
                            }
                        }
                    }
                    Printer.PrinterName = defaultPrinter;
                    Printer.PageSettings = pageSettings;
                }
            }

            // Returns String.Empty if the user cancelled the dialog.
            return Printer.PageSettings;
        }

        /// <summary>
        /// The title of the report e.g. "Return Receipt"
        /// </summary>
        public string Caption
        {
            get
            {
                // An explicitly set caption is used before the backend's caption, and the result
                // is never null.
                return (caption ?? Backend?.GetReportCaption() ?? string.Empty);
            }
        }

        /// <summary>
        /// Specify title of the report e.g. "Cash Receipt" is sales
        /// reslings
        /// </summary>
        internal void SetCaption(string b)
        {
            caption = b;
        }

        /// <summary>
        /// Returns the FileVersion property of the report assembly
        /// Version property can be set by using AssemblyInformationalVersionAttribute() attribute
        /// </summary>
        public string MyFileVersion
        {
            get { return global::AssemblyInfo.FileVersion(); }
        }

        /// <summary>
        /// Returns the AssemblyVersion property of the report assembly
        /// Version property can be set by using AssemblyVersionAttribute() attribute
        /// </summary>
        public string MyAssemblyVersion
        {
            get { return global::AssemblyInfo.ParseFullNameSecond(); }
        }

        /// <summary>
        /// Returns the name of the report assembly
        /// </summary>
        public string MyAssemblyName
        {
            get { return global::AssemblyInfo.AssemblyName(); }
        }

        /// <summary>
        /// Returns the name of the file containing the report assembly
        /// </summary>
        public string MyFileName
        {
            get { return global::AssemblyInfo.Location(); }
        }
    }
}
