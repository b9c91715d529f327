/*
 * Renders a report in one of three ways: as a spreadsheet built from text the page callback
 * writes, as a PDF drawn page by page with the DevExpress processor (optionally converted to Word
 * or HTML), or as a print job sent through System.Drawing.Printing. RenderReport picks the path.
 * It checks spreadsheet output first, then UseDevExpress, then a printer when a name is set or
 * UsePfdPrinter is true. In the first two paths the caller's printBegin runs once, and printPage
 * is called repeatedly until it clears HasMorePages; it draws through the RenderContext or
 * CurrentGraphics set before the loop. The PDF path then inserts added documents, attaches
 * metadata and invoice data, and applies tagging, signing or encryption on save, handing copies to
 * PostProcessor through temp files. Page size and orientation come from fields that
 * CreatePageSettings may overwrite from LocalSettings, while OnQueryPageSettings chooses a paper
 * source for each printed page.
 */
using DevExpress.Pdf;
using DevExpress.Pdf.Native;
using AlveZa.PdfUaTagging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace AlveZa
{
    public partial class Report
    {
        /// <summary>
        /// Handles the printing of the report
        /// </summary>
        public partial class AlveZaPrinterSettings
        {
            /// <summary>
            /// PrintDocument raises this before each page. It does nothing unless PaperSourceMap is
            /// set. The first call caches the printer's sources and its default source. Each page
            /// then asks GetPaperBinNo for a bin number and matches it against the RawKind of each
            /// source.
            /// </summary>
            private void OnQueryPageSettings(object sender, QueryPageSettingsEventArgs e)
            {
                if (PaperSourceMap != null)
                {
                    // The null check makes this a one-time capture. The default is read from the
                    // first page's settings before any source is assigned, and later pages reuse
                    // the cached list and default.
                    if (PaperSources == null)
                    {
                        PaperSources = e.PageSettings.PrinterSettings.PaperSources;
                        DefaultPaperSourceKind = e.PageSettings.PaperSource.RawKind;
                        defaultPaperSource = e.PageSettings.PaperSource;
                    }
                    // A bin number of -1 skips the lookup and falls straight through to the
                    // default source below.
                    if (GetPaperBinNo() != -1)
                    {
                        foreach (PaperSource ps in PaperSources)
                        {
                            // The first source whose RawKind equals the requested bin wins.
                            // Returning here bypasses both the default fallback and AddPaperBin.
                            if (ps.RawKind == GetPaperBinNo())
                            {
                                e.PageSettings.PaperSource = ps;
                                return;
                            }
                        }

                        // An unknown bin throws only when validation is on and the output is
                        // neither XML, spreadsheet nor PDF. In those other cases the page falls
                        // back to the default source without an error.
                        if (ValidatePaperSource && OutputType != OutputFormat.Xml && !IsSpreadsheetOutput() && OutputType != OutputFormat.PDF)
                        {
                            // Builds the text appended to the message. With sources named Upper
                            // (kind 1) and Manual (kind 4) it becomes "; Available paper sources
                            // are:Upper (1), Manual (4), ", keeping the trailing separator. If the
                            // printer reports no sources the string stays null and String.Format
                            // renders it as nothing.
                            string availableSources = null;
                            foreach (PaperSource ps in PaperSources)
                            {
                                if (availableSources == null)
                                    availableSources = "; Available paper sources are:";
                                availableSources += String.Format("{0} ({1}), ", ps.SourceName, ps.RawKind);
                            }
                            throw new Exception(String.Format("Paper source {0} does not exist on printer {1}. Contact the printer administrator and ask to add this paper tray to the printer and make it available for Dynamics 365 Business Central (error code EXCELREP0012){2}", GetPaperBinNo(), PrinterName, availableSources));
                        }
                    }
                    // Reached both for bin -1 and for an unmatched bin that was not validated. The
                    // default kind is passed to AddPaperBin before the default source is applied
                    // to the page.
                    AddPaperBin(DefaultPaperSourceKind);
                    e.PageSettings.PaperSource = defaultPaperSource;
                }
            }

            /// <summary>
            /// UseDevExpress
            /// </summary>
            public bool UseDevExpress
            {
                get
                {
                    // The comparison is with "advanced" after ToLower, so any casing of the
                    // advanced export format leaves PDF output off the DevExpress path.
                    return
                        (OutputType == OutputFormat.PDF && !PrintAfterExport && ExportFormat?.ToLower() != "advanced") ||
                        OutputType == OutputFormat.Word ||
                        OutputType == OutputFormat.Html;
                }
            }

            /// <summary>
            /// HasPrinterService
            /// </summary>
            /// <returns></returns>
            internal bool HasPrinterService()
            {
                // True only when a report name exists and LocalSettings marks the run as a printer
                // service. The checks short-circuit, so LocalSettings is not dereferenced when it
                // is null.
                return ReportName != null && LocalSettings != null && LocalSettings.IsPrinterService;
            }

            /// <summary>
            /// Looks the kind up in the Printing.StandardPaperSizes table. A kind missing from the
            /// table ends in an exception rather than a fallback size.
            /// </summary>
            public static PaperSize GetPaperSize(PaperKind paperKind)
            {
                if (Printing.StandardPaperSizes.TryGetValue(paperKind, out var size))
                {
                    return size;
                }

                throw new Exception(string.Format("Size of standard paper kind {0} is unknown", paperKind));
            }

            /// <summary>
            /// CreatePageSettings
            /// </summary>
            /// <returns></returns>
            private PageSettings CreatePageSettings()
            {
                // Starts from the instance's PaperSize and IsLandscape. When LocalSettings is
                // present it overrides both, and the result is written back to those fields at the
                // end, so RenderReport reads the same size and orientation afterwards.
                var ps = new PageSettings();
                ps.PaperSize = PaperSize;
                ps.Landscape = IsLandscape;
                if (LocalSettings != null)
                {
                    // Only explicit Portrait or Landscape values change the orientation; any other
                    // value keeps IsLandscape as it was.
                    switch (LocalSettings.Landscape)
                    {
                        case LandscapeEnum.Portrait: ps.Landscape = false; break;
                        case LandscapeEnum.Landscape: ps.Landscape = true; break;
                    }

                    // Custom paper builds a size from the LocalSettings dimensions. Any other kind
                    // takes its standard size from GetPaperSize, which throws if the table lacks
                    // that kind.
                    if (LocalSettings.PaperKind == PaperKind.Custom)
                    {
                        // A zero width means no custom size was given, so ps keeps the instance
                        // PaperSize. Height is not checked on its own.
                        if (LocalSettings.Width != 0)
                        {
                            var w = LocalSettings.Width;
                            var h = LocalSettings.Height;
                            // Converts the dimensions to hundredths of an inch, the unit PaperSize
                            // uses, with integer truncation. For example, 21 CM and 210 MM both
                            // give (int)(2100 / 2.54) = 826, 8 IN gives 800, 51 PC gives 850, 72
                            // PT gives 100 and 1000 TI gives 100. HI values, and any unit not
                            // listed, pass through unchanged.
                            switch (LocalSettings.Unit)
                            {
                                case UnitEnum.CM:
                                    w = (int)(w * 100 / 2.54);
                                    h = (int)(h * 100 / 2.54);
                                    break;
                                case UnitEnum.IN:
                                    w = w * 100;
                                    h = h * 100;
                                    break;
                                case UnitEnum.MM:
                                    w = (int)(w * 10 / 2.54);
                                    h = (int)(h * 10 / 2.54);
                                    break;
                                case UnitEnum.PC:
                                    w = (w * 100) / 6;
                                    h = (h * 100) / 6;
                                    break;
                                case UnitEnum.PT:
                                    w = (w * 100) / 72;
                                    h = (h * 100) / 72;
                                    break;
                                case UnitEnum.TI:
                                    w = w / 10;
                                    h = h / 10;
                                    break;
                                case UnitEnum.HI:
                                    break;
                            }
                            // RawKind is set after construction so the new PaperSize reports the
                            // Custom kind.
                            ps.PaperSize = new PaperSize("Custom", w, h);
                            ps.PaperSize.RawKind = (int)PaperKind.Custom;
                        }
                    }
                    else
                    {
                        ps.PaperSize = GetPaperSize(LocalSettings.PaperKind);
                    }
                    // Writing back makes the LocalSettings choice stick for this instance. This
                    // includes the landscape flag, which RenderReport reads right after this call
                    // to decide whether width and height swap.
                    IsLandscape = ps.Landscape;
                    PaperSize = ps.PaperSize;
                }
                return ps;
            }

            /// <summary>
            /// Passes a null filename. Within this method's body that argument only reaches
            /// PdfDocument.ApplyTo in the PDF path.
            /// </summary>
            internal string RenderReport(string jobName, System.Drawing.Printing.PrintPageEventHandler printPage, PrintEventHandler printBegin)
            {
                return RenderReport(jobName, printPage, printBegin, null);
            }

            /// <summary>
            /// Saves the finished PDF once without options and runs the bytes through
            /// PdfUaTagger.ApplyBaseline with the title, language and tag regions. It then reloads
            /// the tagged bytes into a new processor and saves that with saveOptions. Because the
            /// parameter is ref, the caller's variable ends up pointing at the new processor, so
            /// the caller's later CloseDocument and Dispose act on the reloaded document.
            /// </summary>
            private void SaveWithBaseline(ref PdfDocumentProcessor processor, PdfSaveOptions saveOptions, string fileName)
            {
                byte[] pdfBytes;
                using (var pdfTaggedStream = new MemoryStream())
                {
                    // This first save carries no signature or encryption. Tagging therefore works
                    // on plain bytes, and saveOptions only take effect in the final save below.
                    processor.SaveDocument(pdfTaggedStream);
                    pdfBytes = PdfUaTagger.ApplyBaseline(pdfTaggedStream.ToArray(), DocumentTitle, DocumentLanguage, TagRegions);
                }

                // The original processor is closed and disposed here, so the caller must not keep
                // any other reference to it.
                processor.CloseDocument();
                processor.Dispose();

                processor = new PdfDocumentProcessor();
                // The tagged document now exists only in memory; it reaches its destination
                // through the SaveDocument calls below.
                processor.LoadDocument(new MemoryStream(pdfBytes));

                // OutputStream takes precedence. fileName is used only when no stream was given,
                // and a failed file save is rethrown with the path in its message.
                if (OutputStream != null)
                {
                    processor.SaveDocument(OutputStream, saveOptions);
                }
                else
                {
                    try
                    {
                        processor.SaveDocument(fileName, saveOptions);
                    }
                    catch (Exception e)
                    {
                        throw new Exception("Failed to save pdf: " + fileName + " " + e.Message);
                    }
                }
            }

            /// <summary>
            /// Does nothing without a PostProcessor. Otherwise the callback writes the PDF into a
            /// uniquely named temp file, and the stream, still open, is handed to PostProcessor.
            /// The finally block deletes the temp file whether or not either call throws.
            /// </summary>
            private void InvokeWithTempFile(StreamWriterAction printCallback)
            {
                if (PostProcessor != null)
                {
                    var fileName = Path.Combine(Path.GetTempPath(), "printing_file_" + Guid.NewGuid().ToString("N") + ".pdf");
                    try
                    {
                        using (var fileStream = File.Create(fileName))
                        {
                            printCallback(fileStream);
                            // The stream is still open and positioned after the written PDF.
                            // PdfPreview replaces the output type when Preview is set.
                            PostProcessor.Invoke(Preview ? OutputFormat.PdfPreview : OutputType, fileStream, ExportFlags, clientFileName);
                        }
                    }
                    catch { throw; }
                    finally
                    {
                        // The existence check covers the case where File.Create itself failed.
                        if (File.Exists(fileName))
                            File.Delete(fileName);
                    }
                }
            }

            /// <summary>
            /// Converts the PDF in s in place. Only Word output selects the Word conversion; every
            /// other output type is converted as HTML.
            /// </summary>
            private void ConvertStream(Stream s)
            {
                ConvertStreamWithTemp(s, OutputType == OutputFormat.Word ? ConversionKind.Word : ConversionKind.Html, ConverterArguments);
            }

            /// <summary>
            /// Round-trips a PDF stream through a temp file. s is copied out from position 0 and
            /// ConvertPdf runs on the file path. Then s is truncated and refilled with the
            /// converted result. s must therefore be seekable and writable, and it ends positioned
            /// after the converted content. The third argument is passed to ConvertPdf unchanged.
            /// </summary>
            internal static void ConvertStreamWithTemp(Stream s, ConversionKind ff, string password)
            {
                // The conversion kind and a GUID in the name keep concurrent conversions from
                // sharing a file.
                var fileName = Path.Combine(Path.GetTempPath(), string.Format("printing_file_{0}_{1}.pdf", ff, Guid.NewGuid().ToString("N")));
                try
                {
                    // Rewinds first so that content already written before the call is copied in
                    // full.
                    s.Position = 0;
                    using (var fileStream = File.Create(fileName))
                    {
                        s.CopyTo(fileStream);
                    }

                    // The same path is given as source and target, so the converted output
                    // replaces the copy in the temp file.
                    ConvertPdf(fileName, fileName, ff, password);
                    using (var fileStream = File.Open(fileName, FileMode.Open))
                    {
                        s.Position = 0;
                        // SetLength(0) drops the old PDF bytes, so a shorter converted result
                        // leaves no stale remainder at the end of s.
                        s.SetLength(0);
                        fileStream.CopyTo(s);
                    }
                }
                catch { throw; }
                finally
                {
                    if (File.Exists(fileName))
                        File.Delete(fileName);
                }
            }

            public static string Producer
            {
                get
                {
                    string description;

                    // Read the AssemblyDescription attribute
                    object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyDescriptionAttribute), false);
                    if (attributes.Length == 0)
                    {
                        description = "ReportsV2.App";
                    }
                    else
                    {
                        // Only the first description attribute is used, and the lookup passes
                        // false for inherit.
                        description = ((System.Reflection.AssemblyDescriptionAttribute)attributes[0]).Description;
                    }
                    // Return the formatted name
                    return description + " " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() + " powered by DevExpress";
                }
            }
            /// <summary>
            /// Used for Word and HTML output. The current PDF is saved into a temp file and
            /// converted in place by ConvertStream, so PostProcessor receives the converted content
            /// rather than the PDF. Without a PostProcessor nothing is saved or converted here. The
            /// temp file is removed in finally.
            /// </summary>
            private void InvokeWithDocument(DevExpress.Pdf.PdfDocumentProcessor documentProcessor)
            {
                if (PostProcessor != null)
                {
                    var fileName = Path.Combine(Path.GetTempPath(), "printing_file_" + Guid.NewGuid().ToString("N") + ".pdf");
                    try
                    {
                        using (var stream = File.Create(fileName))
                        {
                            documentProcessor.SaveDocument(stream);
                            ConvertStream(stream);
                            PostProcessor.Invoke(OutputType, stream, ExportFlags, clientFileName);
                        }
                    }
                    catch { throw; }
                    finally
                    {
                        if (File.Exists(fileName))
                            File.Delete(fileName);
                    }
                }
            }

            /// <summary>
            /// The spreadsheet and PDF paths drive printPage themselves, with a null sender and
            /// empty rectangles, and return null when OutputPath is set. Otherwise they return the
            /// produced file name, which is null when OutputStream received the output. The printer
            /// path lets PrintDocument raise the events. In every path printPage must eventually
            /// set HasMorePages to false, or the page loop never ends.
            /// </summary>
            internal string RenderReport(string jobName, System.Drawing.Printing.PrintPageEventHandler printPage, PrintEventHandler printBegin, string filename)
            {
                PdfCompatibility compatibility = new PdfCompatibility();

                // Outside spreadsheet output, a page at or above the height threshold is clamped
                // to MaxPaperHeight while its width is kept. The threshold is compared in the
                // hundredths of an inch PaperSize uses.
                if (!IsSpreadsheetOutput() && PaperSize.Height >= 393700)
                    PaperSize = new PaperSize("Custom", PaperSize.Width, (int)MaxPaperHeight);

                // Clears the graphics and page count left by any earlier render on this instance
                // before a new page loop starts.
                this.CurrentGraphics = null;

                this.PageCount2 = 0;

                if (IsSpreadsheetOutput())
                {
                    string fileName = null;
                    UpdateClientFileName();
                    // The renderer writes its intermediate text into this UTF-8 buffer. AutoFlush
                    // keeps BaseStream.Length current, so the emptiness check below sees every
                    // write.
                    var output = new StreamWriter(new MemoryStream(), Encoding.UTF8);
                    output.AutoFlush = true;
                    RenderContext = new ReportRenderer(this, output, null);
                    // Invoked directly with null arguments, so the begin handler must not rely on
                    // a sender or event args.
                    printBegin.Invoke(null, null);
                    // Placeholder args. The loop only reads HasMorePages back after each printPage
                    // call, and printPage must clear it after the last page.
                    var ev = new PrintPageEventArgs(null, new System.Drawing.Rectangle(0, 0, 0, 0), new System.Drawing.Rectangle(0, 0, 0, 0), null);
                    ev.HasMorePages = true;
                    while (ev.HasMorePages)
                    {
                        printPage(null, ev);
                    }
                    // An empty buffer produces no workbook; fileName stays null and is returned as
                    // such.
                    if (output.BaseStream.Length > 0)
                    {
                        // In debug mode a copy of the intermediate text is written to the temp
                        // folder, and this code does not delete it.
                        if (ReportsUtil.DebugMode)
                        {
                            string path = Path.Combine(
                                        Path.GetTempPath(),
                                        "printing_file_" + Guid.NewGuid().ToString("N") + "_ppage.txt");
                            output.BaseStream.Position = 0;
                            using (var fileStream = File.Create(path))
                            {
                                output.BaseStream.Seek(0, SeekOrigin.Begin);
                                output.BaseStream.CopyTo(fileStream);
                            }
                        }
                        var e = new ExcelReport();
                        output.BaseStream.Position = 0;
                        // With OutputStream set, the workbook goes straight into it and
                        // PostProcessor sees that stream. Otherwise it goes to OutputPath or a new
                        // temp file, whose stream is passed to PostProcessor before being closed.
                        if (OutputStream != null)
                        {
                            ConvertToExcel(e, output.BaseStream, OutputStream);
                            PostProcessor?.Invoke(OutputType, OutputStream, ExportFlags, clientFileName);
                        }
                        else
                        {
                            fileName = OutputPath == null ? Path.GetTempFileName() : OutputPath;
                            var fileStream = File.Create(fileName);
                            ConvertToExcel(e, output.BaseStream, fileStream);
                            PostProcessor?.Invoke(OutputType, fileStream, ExportFlags, clientFileName);
                            fileStream.Close();
                        }
                    }
                    output.Close();
                    // When the caller chose OutputPath the location is already known, so null is
                    // returned. Otherwise the temp file name is returned, or null if nothing was
                    // written.
                    if (OutputPath != null)
                        return null;
                    return fileName;
                }
                if (UseDevExpress)
                {
                    UpdateClientFileName();
                    // fileName is null whenever OutputStream is set; otherwise OutputPath, or a
                    // fresh temp file, receives the PDF.
                    var fileName = OutputStream == null ? (OutputPath == null ? Path.GetTempFileName() : OutputPath) : null;
                    var pageSettings = CreatePageSettings();
                    // Landscape swaps the exact width and height. A portrait size of 850 by 1100
                    // renders as a page 1100 wide and 850 high.
                    var paperWidth = IsLandscape ? PaperSizeExtension.GetExactHeight(pageSettings.PaperSize) : PaperSizeExtension.GetExactWidth(pageSettings.PaperSize);
                    var paperHeight = IsLandscape ? PaperSizeExtension.GetExactWidth(pageSettings.PaperSize) : PaperSizeExtension.GetExactHeight(pageSettings.PaperSize);
                    PdfDocumentProcessor documentProcessor = new PdfDocumentProcessor();
                    try
                    {
                        PdfCreationOptions pdfDocOptions = new PdfCreationOptions();

                        // Font embedding is turned off only when FontOptions exists and EmbedFonts
                        // returns false. With no FontOptions the creation default applies.
                        if (FontOptions != null)
                        {
                            pdfDocOptions.DisableEmbeddingAllFonts = !FontOptions.EmbedFonts();
                        }

                        // When invoice data is present, PDF/A-3b is forced regardless of
                        // CompatibilityName. Otherwise the name is parsed ignoring case, so
                        // "pdfa2b" selects PdfA2b, and a name that does not parse falls back to
                        // plain Pdf.
                        if (ZugferdSettings?.Document != null)
                            pdfDocOptions.Compatibility = PdfCompatibility.PdfA3b;
                        else if (Enum.TryParse<PdfCompatibility>(CompatibilityName, true, out compatibility))
                            pdfDocOptions.Compatibility = compatibility;
                        else
                            pdfDocOptions.Compatibility = PdfCompatibility.Pdf;

                        var pdfSaveOptions = new PdfSaveOptions();

                        // step records how far the import got and certificateLength holds the byte
                        // count. Both go into the wrapped error, so a failure names the stage
                        // where it occurred.
                        if (SignatureSettings != null)
                        {
                            var step = "";
                            long certificateLength = 0;
                            try
                            {
                                // The checks run in order: missing certificate, wrong holder type,
                                // then missing password. Each throws before any bytes are read, so
                                // the catch below wraps them with step still empty.
                                if (SignatureSettings.Certificate == null || SignatureSettings.Certificate as string == string.Empty)
                                {
                                    throw new Exception("Certificate is missing");
                                }
                                if (!(SignatureSettings.Certificate is FileSignatures.SignatureHolder))
                                {
                                    throw new Exception("Certificate does not support a valid certificate type {Package}");
                                }
                                if (SignatureSettings.Password == null)
                                {
                                    throw new Exception("Certificate Password is missing");
                                }
                                step = "creating certificate stream";
                                using (var ms = new MemoryStream((SignatureSettings.Certificate as FileSignatures.SignatureHolder).Bytes))
                                {
                                    certificateLength = ms.Length;
                                    step = "importing X509Certificate2";
                                    X509Certificate2 x5092Certificate = new X509Certificate2();
                                    // MachineKeySet keeps the private key in the machine store,
                                    // which matters when this runs as a service with no user
                                    // profile. The key is not persisted, so it goes with the certificate.
                                    x5092Certificate.Import(ms.ToArray(), SignatureSettings.Password, X509KeyStorageFlags.MachineKeySet);
                                    // The signer is attached only to pdfSaveOptions, so a
                                    // signature is produced only by saves that pass these options,
                                    // not by the plain save inside SaveWithBaseline's tagging
                                    // step.
                                    var pkcs7Signer = new Pkcs7Signer(x5092Certificate);
                                    step = "setting PDF signature";
                                    pdfSaveOptions.Signature = new PdfSignature(pkcs7Signer);
                                }
                            }
                            catch (Exception e)
                            {
                                throw new Exception(string.Format("Error {0}. Certificate byte[] length: {1}. Exception: {2}", step, certificateLength, e.Message));
                            }
                        }
                        // Encryption options are copied only when at least one password string is
                        // set. With both null the document is saved unencrypted even though
                        // EncryptionSettings exists.
                        if (EncryptionSettings != null)
                        {
                            if (EncryptionSettings.Options.OwnerPasswordString != null || EncryptionSettings.Options.UserPasswordString != null)
                            {
                                pdfSaveOptions.EncryptionOptions = EncryptionSettings.Options;
                            }
                        }

                        // With a template, the empty document is created through a non-public
                        // CreateEmptyDocument overload that takes a PdfDocument built from the
                        // compatibility options. That document has no output target, so it must be
                        // saved explicitly later.
                        if (TemplateBytes != null)
                        {
                            var internalOptions = new PdfCompatibilityOptions(pdfDocOptions);
                            MethodInfo mi = documentProcessor.GetType().GetMethod("CreateEmptyDocument",
                bindingAttr: BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { typeof(DevExpress.Pdf.PdfDocument), typeof(bool) }, null);
                            System.Object doc = typeof(DevExpress.Pdf.PdfDocument).GetConstructor(bindingAttr: BindingFlags.NonPublic | BindingFlags.Instance,
                                null, new[] { typeof(PdfCompatibilityOptions) }, null).Invoke(new object[] { internalOptions });
                            mi.Invoke(documentProcessor, new[] { doc, true });
                        }
                        else if (HasDefaultPrinter())
                        {
                             // With a default printer, the document is bound to a throwaway memory
                             // stream with default options; the real output is written later by
                             // SaveWithBaseline.
                             documentProcessor.CreateEmptyDocument(new MemoryStream(), new PdfSaveOptions(), pdfDocOptions);
                        }
                        else if (OutputStream != null)
                        {
                            // In the remaining two cases the document is bound at creation to
                            // OutputStream or fileName, with pdfSaveOptions. None of the save
                            // branches further down saves it explicitly.
                            documentProcessor.CreateEmptyDocument(OutputStream, pdfSaveOptions, pdfDocOptions);
                        }
                        else
                        {
                            try
                            {
                                documentProcessor.CreateEmptyDocument(fileName, pdfSaveOptions, pdfDocOptions);
                            }
                            catch (Exception e)
                            {
                                throw new Exception("Failed to save as pdf: " + fileName + " " + e.Message);
                            }
                        }
                        // Receives the job name and the filename argument, which is null when the
                        // shorter overload is used.
                        PdfDocument.ApplyTo(documentProcessor.Document, jobName, filename);
                        printBegin.Invoke(null, null);
                        var ev = new PrintPageEventArgs(null, new System.Drawing.Rectangle(0, 0, 0, 0), new System.Drawing.Rectangle(0, 0, 0, 0), pageSettings);
                        ev.HasMorePages = true;
                        int rotation = 0;
                        PdfPage background;
                        // Only the first template page is used, and it is drawn under every
                        // rendered page. Its Rotate is normalized into 0–359, so -90 becomes (-90
                        // % 360 + 360) % 360 = 270.
                        if (TemplateBytes != null)
                        {
                            var pd = new PdfDocumentProcessor();
                            var ms = new MemoryStream(TemplateBytes);
                            pd.LoadDocument(ms);
                            background = pd.Document.Pages[0];
                            rotation = (background.Rotate % 360 + 360) % 360;
                        }
                        else
                        {
                            background = null;
                        }
                        int count = 0;
                        DateTime s1 = DateTime.Now;

                        while (ev.HasMorePages)
                        {
                            // The time limit applies only when FontOptions is a
                            // BcReport.LookupCollection. It is checked before each page starts, so
                            // a page already being drawn runs to completion.
                            if (this.FontOptions is BcReport.LookupCollection)
                            {
                                if (DateTime.Now.Subtract(s1).Minutes > 5)
                                {
                                    throw new Exception("Report processing timeout");
                                }
                            }

                            ++count;
                            // Each page gets fresh graphics. Resetting scaleFactor and publishing
                            // the graphics as CurrentGraphics is how printPage finds where to
                            // draw.
                            using (PdfGraphics graphics = documentProcessor.CreateGraphics())
                            {
                                scaleFactor = 1;
                                CurrentGraphics = graphics;
                                // The background is drawn first, so the report content printPage
                                // paints afterwards lies on top of it.
                                if (background != null)
                                {
                                    // For a rotated template the canvas is translated and then
                                    // rotated so the drawn page lands back in view. For 90 it
                                    // shifts right by the scaled height, for 180 by both scaled
                                    // dimensions, and for 270 down by the scaled width. Other
                                    // nonzero values draw without a transform. Saving and
                                    // restoring the state keeps the transform from reaching the
                                    // report content.
                                    if (rotation != 0)
                                    {
                                        // q scales the bleed box dimensions before they serve as
                                        // translation offsets.
                                        float q = 1.333333329f;
                                        float width = (float)background.BleedBox.Width * q;
                                        float height = (float)background.BleedBox.Height * q;
                                        graphics.SaveGraphicsState();
                                        switch (rotation)
                                        {
                                            case 90:
                                                graphics.TranslateTransform(height, 0f);
                                                graphics.RotateTransform(90f);
                                                break;
                                            case 180:
                                                graphics.TranslateTransform(width, height);
                                                graphics.RotateTransform(180f);
                                                break;
                                            case 270:
                                                graphics.TranslateTransform(0f, width);
                                                graphics.RotateTransform(270f);
                                                break;
                                        }
                                        graphics.DrawPageContent(background);
                                        graphics.RestoreGraphicsState();
                                    }
                                    else
                                    {
                                        graphics.DrawPageContent(background);
                                    }
                                }

                                // Each page gets a new args object with HasMorePages reset to
                                // true, so printPage decides afresh whether another page follows.
                                ev = new PrintPageEventArgs(null, new System.Drawing.Rectangle(0, 0, 0, 0), new System.Drawing.Rectangle(0, 0, 0, 0), pageSettings);
                                ev.HasMorePages = true;
                                printPage(null, ev);
                                // Links that printPage recorded for this page are added to the
                                // same graphics. Their bounds are multiplied by 96 to match the 96
                                // dpi used when the page is rendered. Clearing the list stops them
                                // from repeating on the next page.
                                foreach (var tl in this.PageLinks)
                                {
                                    var linkPlacement = tl.GetPageBounds();
                                    graphics.AddLinkToUri(new System.Drawing.RectangleF(linkPlacement.Left * 96f, linkPlacement.Top * 96f, linkPlacement.Width * 96f, linkPlacement.Height * 96f), tl.GetSourceUri());
                                }
                                this.PageLinks.Clear();
                                // A nonzero PageSizeOverride dimension set by printPage replaces
                                // the paper size for this page. Sizes in hundredths of an inch
                                // become points: a width of 850 gives 850 / 100 * 72 = 612.
                                double pw = PageSizeOverride.Width == 0 ? paperWidth : PageSizeOverride.Width;
                                double ph = PageSizeOverride.Height == 0 ? paperHeight : PageSizeOverride.Height;
                                documentProcessor.RenderNewPage(new PdfRectangle(0, 0, pw / 100 * 72, ph / 100 * 72), graphics, 96f, 96f);
                                // The rotation is applied to the page just rendered. Resetting it
                                // and the override afterwards makes both settings apply to one
                                // page only.
                                documentProcessor.Document.Pages[documentProcessor.Document.Pages.Count - 1].Rotate = PageRotation;
                                PageSizeOverride = new System.Drawing.SizeF(0, 0);
                                PageRotation = 0;
                            }
                        }

                        //Add new pages from included AddDocument objects
                        int PageBefore = documentProcessor.Document.Pages.Count;
                        // Drops the final rendered page. PageBefore still holds the count from
                        // before the removal, and the insertion loop below runs over that count.
                        if (RemoveLastPage)
                        {
                            documentProcessor.Document.Pages.RemoveAt(PageBefore - 1);
                        }

                        if (pageBinsBySection.Count > 0)
                        {
                            // includedIndex is the insertion point in the growing document. Each
                            // inserted page advances it, and the increment after each rendered
                            // index skips the rendered page itself. With rendered pages R0–R2 and
                            // key 1 listing a two-page document A, the result is R0, A0, A1, R1,
                            // R2.
                            int includedIndex = 0;
                            // pageBinsBySection is keyed by the index of a page in the rendered
                            // document. Each key lists the added documents whose pages go before
                            // that page.
                            for (int trgPageIndex = 0; trgPageIndex < PageBefore; trgPageIndex++)
                            {
                                if (pageBinsBySection.TryGetValue(trgPageIndex, out List<int> sourceDocuments))
                                {
                                    foreach (var sourceDocIndex in sourceDocuments)
                                    {
                                        PdfDocumentProcessor tmpProcessor = new PdfDocumentProcessor();
                                        try
                                        {
                                            // Each pendingObjects entry is a tuple whose first
                                            // item carries the parsed document. Its pages are
                                            // copied into a temporary processor and inserted from
                                            // there, and the temporary processor is disposed in
                                            // finally even if insertion fails.
                                            var sourcePages = (((DevExpress.Pdf.Drawing.PdfDocumentState, byte[]))pendingObjects[sourceDocIndex]).Item1.Document.Pages;
                                            tmpProcessor.CreateEmptyDocument();

                                            foreach (PdfPage page in sourcePages)
                                            {
                                                tmpProcessor.Document.Pages.Add(page);
                                            }

                                            foreach (PdfPage page in tmpProcessor.Document.Pages)
                                            {
                                                documentProcessor.Document.Pages.Insert(includedIndex++, page);
                                            }

                                        }
                                        finally
                                        {
                                            tmpProcessor.Dispose();
                                        }
                                    }
                                }
                                includedIndex++;
                            }
                        }

                        // With a report name, the PDF gets a metadata.txt attachment of three
                        // lines: the literal "2", the report name, and LocalSettings as JSON or an
                        // empty line.
                        if (ReportName != null)
                        {
                            var s = new MemoryStream();
                            try
                            {
                                var singleWriter = new StreamWriter(s);
                                singleWriter.WriteLine("2");
                                singleWriter.WriteLine(ReportName);
                                singleWriter.WriteLine(LocalSettings == null ? string.Empty : JsonConvert.SerializeObject(LocalSettings));
                                // Flushing before ToArray is needed, or text still buffered in the
                                // writer would be missing from the attachment.
                                singleWriter.Flush();

                                documentProcessor.AttachFile(new PdfFileAttachment()
                                {
                                    CreationDate = DateTime.Now,
                                    Description = string.Empty,
                                    FileName = "metadata.txt",
                                    Data = s.ToArray(),
                                    Relationship = PdfAssociatedFileRelationship.Supplement
                                });
                            }
                            finally
                            {
                                s.Dispose();
                            }

                            // For a printer service, the current document, including the
                            // attachment, is saved to memory and handed to RunInteractiveForms
                            // with the printer and report names, and the client file name is
                            // cleared. FontOptions must then be a NavReportContext for the call to
                            // succeed.
                            if ((LocalSettings != null && LocalSettings.IsPrinterService) == true)
                            {
                                using (var ms = new MemoryStream())
                                {
                                    documentProcessor.SaveDocument(ms);
                                    ms.Position = 0;
                                    (FontOptions as NavReportContext).RunInteractiveForms(0, PrinterName, ReportName, ms, JsonConvert.SerializeObject(LocalSettings));
                                }
                                PrintToClientFileName = null;
                            }
                            else
                            {
                                // Otherwise the client file name gets an _IF suffix in the same
                                // folder: "out\report.pdf" becomes "out\report_IF.pdf" and
                                // "report.pdf" becomes "report_IF.pdf".
                                PrintToClientFileName = (Path.GetDirectoryName(PrintToClientFileName) == string.Empty ? string.Empty : Path.GetDirectoryName(PrintToClientFileName) + "\\") + Path.GetFileNameWithoutExtension(PrintToClientFileName) + @"_IF.pdf";
                            }
                        }

                        if (ZugferdSettings?.Document != null)
                        {
                            // Invoice data is attached after the metadata file, using a profile
                            // and version parsed from the settings strings.
                            var profile = InvoiceProfiles.ParseProfile(ZugferdSettings.Profile);
                            var version = InvoiceProfiles.ToPdfVersion(InvoiceProfiles.ParseVersion(ZugferdSettings.Version));
                            Report.AttachZugferdData(documentProcessor, profile, version, ZugferdSettings.Document);
                        }
                        // Except for Word and HTML, a template with a default printer goes through
                        // SaveWithBaseline for tagging, and so does a default printer alone. Any
                        // other template document is saved explicitly, because it has no bound
                        // target. Output without a template or a default printer was bound to its
                        // target when created.
                        if (TemplateBytes != null && HasDefaultPrinter() && OutputType != OutputFormat.Word && OutputType != OutputFormat.Html)
                        {
                            SaveWithBaseline(ref documentProcessor, pdfSaveOptions, fileName);
                        }
                        else if (TemplateBytes != null)
                        {
                            if (OutputStream != null)
                                documentProcessor.SaveDocument(OutputStream, pdfSaveOptions);
                            else
                                documentProcessor.SaveDocument(fileName, pdfSaveOptions);
                        }
                        else if (HasDefaultPrinter() && OutputType != OutputFormat.Word && OutputType != OutputFormat.Html)
                        {
                            SaveWithBaseline(ref documentProcessor, pdfSaveOptions, fileName);
                        }
                        // The count is taken after inserted pages and any removed last page.
                        PageCount2 = documentProcessor.Document.Pages.Count + 1;
                        // For Word and HTML, PostProcessor first gets a converted copy. The
                        // document is then closed and the real output is converted in place: a
                        // file through ConvertPdf, or OutputStream through ConvertStream.
                        if (OutputType == OutputFormat.Word || OutputType == OutputFormat.Html)
                        {
                            InvokeWithDocument(documentProcessor);
                            documentProcessor.CloseDocument();
                            if (OutputStream == null)
                            {
                                ConvertPdf(fileName, fileName, OutputType == OutputFormat.Word ? ConversionKind.Word : ConversionKind.Html, ConverterArguments);
                            }
                            else
                            {
                                ConvertStream(OutputStream);
                            }
                        }
                        else
                        {
                            // For PDF output, PostProcessor receives a temp-file copy written by
                            // SaveDocument before the document is closed.
                            InvokeWithTempFile(new StreamWriterAction(documentProcessor.SaveDocument));
                            documentProcessor.CloseDocument();
                        }
                    }
                    finally
                    {
                        // Disposes whichever processor the variable holds, including the one
                        // SaveWithBaseline swapped in.
                        documentProcessor.Dispose();
                    }
                    if (OutputPath != null)
                        return null;
                    return fileName;
                }
                else
                {
                    // The printer path runs only when a printer name exists or UsePfdPrinter is
                    // true; otherwise nothing is rendered and null is returned.
                    if (PrinterName != null || UsePfdPrinter())
                    {
                        PrintDocument pd = new PrintDocument();
                        try
                        {
                            // For the PDF printer, output goes to a temp file when that named PDF
                            // printer is in use or no OutputPath exists, and to OutputPath
                            // otherwise. With any other printer, an OutputPath alone sets the
                            // print file.
                            if (UsePfdPrinter())
                            {
                                UndoFonts();
                                if (PrinterName == "Microsoft Print to PDF" || OutputPath == null)
                                    pd.PrinterSettings.PrintFileName = Path.GetTempFileName();
                                else
                                    pd.PrinterSettings.PrintFileName = OutputPath;
                                UpdateClientFileName();
                            }
                            else if (OutputPath != null)
                                pd.PrinterSettings.PrintFileName = OutputPath;

                            // An empty name selects PrinterHelper.DefaultPrinter. An invalid
                            // printer stops here with an exception before any page is drawn.
                            pd.PrinterSettings.PrinterName = PrinterName == string.Empty ? PrinterHelper.DefaultPrinter : PrinterName;
                            if (pd.PrinterSettings.IsValid == false)
                                throw new Exception(string.Format("Printer {0} is not installed on this sever. Contact the administrator and ask to either make it default printer on the name from Dynamics 365 Business Central or to add it to the service and make it visible for the name of the company where it was selected (Error code EXCELREP0001)", PrinterName));

                            // Device mode data is applied before the paper size, so a PaperSize
                            // with different dimensions still overrides the size it set.
                            if (DevModeData != null)
                                PrinterSettingsExtensions.SetDevModeData(pd.PrinterSettings, DevModeData);

                            if (pd.DefaultPageSettings.PaperSize.Height != PaperSize.Height || pd.DefaultPageSettings.PaperSize.Width != PaperSize.Width)
                            {
                                pd.DefaultPageSettings.PaperSize = PaperSize;
                            }

                            // Zero margins let printPage place content starting from the corner of
                            // the page.
                            pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                            // Print-to-file follows from whatever print file name was assigned
                            // above.
                            pd.PrinterSettings.PrintToFile = pd.PrinterSettings.PrintFileName != null;
                            QueryPageSettingsEventHandler queryPageSettingsHandler = new QueryPageSettingsEventHandler(OnQueryPageSettings);
                            PrintPageEventHandler printPageDelegate = new PrintPageEventHandler(printPage);
                            pd.PrinterSettings.PrintRange = GetPageSetup().PageRange;
                            pd.DefaultPageSettings.Landscape = IsLandscape;
                            // "Default" leaves the driver's duplex setting. Any other value must
                            // be a Duplex member name such as "Vertical", or Enum.Parse throws.
                            if (duplexValue != "Default")
                                pd.PrinterSettings.Duplex = (System.Drawing.Printing.Duplex)Enum.Parse(typeof(System.Drawing.Printing.Duplex), duplexValue);
                            // The copy count is used only when print options are 0 or UseDriver;
                            // otherwise one copy is requested.
                            pd.PrinterSettings.Copies = (short)((GetPrintOptions() == 0 || GetPrintOptions() == CopiesSource.UseDriver) ? copyCount : 1);
                            // From and to pages are set only for a SomePages range.
                            if (GetPageSetup().PageRange == PrintRange.SomePages)
                            {
                                pd.PrinterSettings.FromPage = GetPageSetup().FromPage;
                                pd.PrinterSettings.ToPage = GetPageSetup().ToPage;
                            }
                            pd.PrintPage += printPageDelegate;
                            pd.BeginPrint += printBegin;
                            pd.QueryPageSettings += queryPageSettingsHandler;
                            pd.DocumentName = jobName;
                            try
                            {
                                // Interlocked gives each job a distinct ID even across threads, so
                                // the before and after log entries can be paired.
                                long printID = Interlocked.Increment(ref PrintJobCounter);
                                WriteEventLog(string.Format("Before DocID {0} Sent to {1}", printID, pd.PrinterSettings.PrinterName), EventLogEntryType.Information, 0);
                                pd.Print();
                                WriteEventLog(string.Format("After  DocID {0} Sent to {1}", printID, pd.PrinterSettings.PrinterName), EventLogEntryType.Information, 0);
                            }
                            catch (Exception e)
                            {
                                // The error is logged with event ID 10, then rethrown with
                                // guidance text added to the message.
                                WriteEventLog("Printing error: " + e.Message, EventLogEntryType.Error, 10);

                                throw new Exception("Failed to print report to printer: " + e.Message + " Check that it is visible in the domain, that the service has access right to it and can print to it from a windows service");
                            }
                            finally
                            {
                                pd.Dispose();
                                pd.PrintPage -= printPageDelegate;
                                pd.QueryPageSettings -= queryPageSettingsHandler;
                                pd.BeginPrint -= printBegin;
                                // After printing to file with the named PDF printer, the produced
                                // file is handed to UndoFonts together with the page links.
                                if (pd.PrinterSettings.PrintToFile && PrinterName == "Microsoft Print to PDF")
                                    UndoFonts(pd.PrinterSettings.PrintFileName, PageLinks);
                            }
                            // With PrintAfterExport, the produced file is printed again by Print
                            // and that call's result is returned; otherwise the print file name is
                            // returned.
                            if (PrintAfterExport)
                            {
                                var pfile = Print(pd.PrinterSettings.PrintFileName, jobName);
                                return pfile;
                            }
                            else
                                return pd.PrinterSettings.PrintFileName;
                        }
                        finally
                        {
                            if (pd != null)
                                ((IDisposable)pd).Dispose();
                        }
                    }
                    else
                        return null;
                }
            }
        }
    }
}
