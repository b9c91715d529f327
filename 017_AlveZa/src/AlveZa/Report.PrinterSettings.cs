/*
 * Turns a report's paged drawing callbacks into output in one of three ways: a spreadsheet
 * conversion for tabular layouts, a PDF built with DevExpress, or a System.Drawing print job. The
 * PDF can be stamped, signed, encrypted, carry ZUGFeRD data, or be converted on to Word or HTML.
 * PrintPdf2 picks the path, then calls beginPrint and drives the page handler until it clears
 * HasMorePages; the handler draws through Context or CurrentGraphics, which are set just before.
 * ConvertPdfFile does the Word/HTML step on a finished PDF file, and WriteLinkAnnotations patches
 * link entries into a print-to-file output. The nested classes hold the signature, encryption,
 * document-property and ZUGFeRD settings that PrintPdf2 reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DevExpress.Pdf;
using DevExpress.Pdf.Drawing;
using DevExpress.Pdf.Native;
using Newtonsoft.Json;

// ReSharper disable CheckNamespace
namespace AlveZa {
  public partial class Report {
    public partial class AlveZaPrinterSettings {
      /// <summary>
      /// Picks one of three output paths: tabular layouts go through an in-memory stream and
      /// ExcelReport, UseDevExpress renders a PDF page by page, and otherwise a PrintDocument
      /// prints to a printer or a file. Each path returns a file path only when no OutputFileName2
      /// was given (a temp file) or when printing wrote one, and returns null otherwise. The page
      /// handler is called with null graphics on the first two paths, so it must draw through
      /// Context or CurrentGraphics, which are set just before.
      /// </summary>
      internal string PrintPdf2(string fileName, PrintPageEventHandler printDocument, PrintEventHandler beginPrint, string deviceName) {
        PdfCompatibility pdfCompatibilityEnum;
        // Once the height reaches the 393700 threshold, the paper size is replaced by a new named
        // size that keeps the width; tabular output skips this.
        if (!IsTabularOutput() && PaperSize.Height >= 393700) {
          PaperSize = new System.Drawing.Printing.PaperSize(ResourceStrings.gp(1812801882), PaperSize.Width, (int)MarginScale);
        }

        // Clears state left by an earlier run so the handlers start without a stale graphics
        // object or copy count.
        CurrentGraphics = null;
        CopyCount       = 0;
        if (IsTabularOutput()) {
          string resultFile = null;
          UpdateClientFileName();
          // AutoFlush makes every write reach the MemoryStream at once, so BaseStream.Length below
          // reflects all the handler wrote.
          var memoryStream = new StreamWriter(new MemoryStream(), Encoding.UTF8);
          memoryStream.AutoFlush = true;
          Context = new OutputHandler(this, memoryStream, null);
          beginPrint(null, null);
          // The handler must set HasMorePages to false on its last call, or this loop never ends;
          // the rectangles are empty because nothing is drawn to a device here.
          var p = new PrintPageEventArgs(null, new Rectangle(0, 0, 0, 0), new Rectangle(0, 0, 0, 0), null) { HasMorePages = true, };

          while (p.HasMorePages) {
            printDocument(null, p);
          }

          // An empty buffer produces no spreadsheet, and resultFile stays null.
          if (memoryStream.BaseStream.Length > 0) {
            if (ReportsUtil.DebugMode) {
              // In debug mode a raw copy of the buffered output is kept in the temp folder for
              // inspection; the copy leaves the stream at its end.
              var xlsFile = Path.Combine(Path.GetTempPath(), ResourceStrings.gp(1812801867) + Guid.NewGuid().ToString(ResourceStrings.gp(1812819538)) + ResourceStrings.gp(1812801889));
              memoryStream.BaseStream.Position = 0;
              using var file                   = File.Create(xlsFile);
              memoryStream.BaseStream.Seek(0, SeekOrigin.Begin);
              memoryStream.BaseStream.CopyTo(file);
            }

            var excel = new ExcelReport();
            // Rewinds after the debug copy or the writes, since Convert reads BaseStream from its
            // current position.
            memoryStream.BaseStream.Position = 0;
            if (OutputStream != null) {
              excel.Convert(memoryStream.BaseStream, OutputStream, Layout.ToString(), ReportsUtil.DebugMode);
              ExportCallback?.Invoke(Layout, OutputStream, ExportIndex, PrinterPort);
            }
            else {
              // With no OutputFileName2 the spreadsheet goes to a new temp file, and that path is
              // what the method returns.
              resultFile = OutputFileName2 == null
                ? Path.GetTempFileName()
                : OutputFileName2;
              var file = File.Create(resultFile);
              excel.Convert(memoryStream.BaseStream, file, Layout.ToString(), ReportsUtil.DebugMode);
              ExportCallback?.Invoke(Layout, file, ExportIndex, PrinterPort);
              file.Close();
            }
          }

          memoryStream.Close();
          // With OutputStream set, resultFile is still null here, so the stream path always
          // returns null.
          return OutputFileName2 == null ? resultFile : null;
        }

        if (UseDevExpress) {
          UpdateClientFileName();
          // A null resultFile means the PDF goes to OutputStream; otherwise it is OutputFileName2
          // or a fresh temp file.
          string resultFile = OutputStream == null ?
            OutputFileName2 == null ?
              Path.GetTempFileName() :
              OutputFileName2 :
            null;
          var    pageSettings = BuildPageSettings();
          // Landscape swaps the exact paper dimensions, so paperWidth and paperHeight describe the
          // page as it will be laid out.
          double paperWidth   = IsLandscape ? pageSettings.PaperSize.GetExactHeight() : pageSettings.PaperSize.GetExactWidth();
          double paperHeight  = IsLandscape ? pageSettings.PaperSize.GetExactWidth() : pageSettings.PaperSize.GetExactHeight();
          // The empty certificate object exists only when signing is requested and is filled by
          // Import in the signature block; the using ends its lifetime with this method.
          using var  signingCertificate = SignatureSettings != null ? new X509Certificate2() : null;
          using var  processor = new PdfDocumentProcessor();
          var        options   = new PdfCreationOptions();
          // A ZUGFeRD document forces PDF/A-3b, the level that allows the invoice attachment added
          // near the end. Otherwise the Compatibility string is parsed case-insensitively, and
          // null or unknown names fall back to plain Pdf.
          if (ZugferdInfo?.Document != null) options.Compatibility = PdfCompatibility.PdfA3b;
          else if (Enum.TryParse(Compatibility, true, out pdfCompatibilityEnum))
            options.Compatibility = pdfCompatibilityEnum;
          else
            options.Compatibility  = PdfCompatibility.Pdf;

          if (CurrentContext != null) {
            // EmbedFonts on the current context decides whether embedding of all fonts is switched
            // off.
            options.DisableEmbeddingAllFonts = !CurrentContext.EmbedFonts();
          }

          var saveOptions = new PdfSaveOptions();

          if (SignatureSettings != null) {
            // stage records the last step reached, so the wrapped exception at the catch reports
            // where signing failed. certificateLength stays 0 if the failure comes before the
            // certificate bytes are read.
            var stage             = ResourceStrings.gp(1812801902);
            var certificateLength = 0L;

            try {
              // The certificate must be non-null and a FileSignatures.Payload2, and the password
              // non-null; each check throws its own message, which the catch wraps with the stage.
              if (SignatureSettings.Certificate == null || SignatureSettings.Certificate as string == string.Empty) {
                throw new Exception(ResourceStrings.gp(1812801690));
              }

              if (!(SignatureSettings.Certificate is FileSignatures.Payload2)) {
                throw new Exception(ResourceStrings.gp(1812801572));
              }

              if (SignatureSettings.Password == null) {
                throw new Exception(ResourceStrings.gp(1812802503));
              }

              stage = ResourceStrings.gp(1812802314);

              using var publicKeyCrtMemoryStream = new MemoryStream((SignatureSettings.Certificate as FileSignatures.Payload2).data);
              certificateLength = publicKeyCrtMemoryStream.Length;
              stage             = ResourceStrings.gp(1812802366);

              var certificate = signingCertificate;
              // The key is imported into the machine store for the lifetime of the certificate,
              // which needs write access to that store under the process account.
              certificate.Import(publicKeyCrtMemoryStream.ToArray(), SignatureSettings.Password, X509KeyStorageFlags.MachineKeySet);

              // The signer uses the imported certificate with its key, and the signature is
              // applied when the document is saved with saveOptions.
              var signer = new Pkcs7Signer(certificate);
              stage = ResourceStrings.gp(1812802391);

              saveOptions.Signature = new PdfSignature(signer);
            }
            catch (Exception signatureException) {
              throw new Exception(
                string.Format(
                  ResourceStrings.gp(1812802379),
                  stage,
                  certificateLength,
                  signatureException.Message));
            }
          }

          if (EncryptionSettings != null) {
            // Encryption is applied only when at least one of the two passwords was set;
            // permission flags alone are ignored.
            if (EncryptionSettings.options.OwnerPasswordString != null || EncryptionSettings.options.UserPasswordString != null) {
              saveOptions.EncryptionOptions = EncryptionSettings.options;
            }
          }

          // Without a stamp, CreateEmptyDocument is given the output stream or file plus
          // saveOptions. With a stamp, a non-public method found by reflection is called with a
          // new PdfDocument built from the compatibility options and true. For that reason the
          // stamp path saves the document itself further down with saveOptions.
          if (StampBytes != null) {
            var compatibilityOptions = new PdfCompatibilityOptions(options);
            var createDocumentMethod = processor.GetType()
              .GetMethod(ResourceStrings.gp(1812802225), BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(DevExpress.Pdf.PdfDocument), typeof(bool) }, null);

            var emptyDocument = typeof(DevExpress.Pdf.PdfDocument)
              .GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(PdfCompatibilityOptions) }, null)
              .Invoke(new object[] { compatibilityOptions });

            createDocumentMethod.Invoke(processor, new[] { emptyDocument, true });
          }
          else if (OutputStream != null) {
            processor.CreateEmptyDocument(OutputStream, saveOptions, options);
          }
          else
            try {
              processor.CreateEmptyDocument(resultFile, saveOptions, options);
            }
            catch (Exception createException) {
              // A failure to create the target file is rethrown with the file path in the message.
              throw new Exception(ResourceStrings.gp(1812802215) + resultFile + ResourceStrings.gp(1812802245) + createException.Message);
            }

          // Title falls back to fileName and deviceName is folded into the keywords, as
          // ApplyDocumentProperties shows.
          PdfDocument.ApplyDocumentProperties(processor.Document, fileName, deviceName);
          beginPrint(null, null);

          var p = new PrintPageEventArgs(null, new Rectangle(0, 0, 0, 0), new Rectangle(0, 0, 0, 0), pageSettings) { HasMorePages = true, };
          PdfPage overlayPdfDocumentPage;

          if (StampBytes != null) {
            // Only the first page of the stamp PDF is used, and it is drawn beneath the content of
            // every output page.
            var document = new PdfDocumentProcessor();
            var stream   = new MemoryStream(StampBytes);
            document.LoadDocument(stream);
            overlayPdfDocumentPage = document.Document.Pages[0];
          }
          else {
            overlayPdfDocumentPage = null;
          }

          DateTime startTime = DateTime.Now;

          while (p.HasMorePages) {
            // Only for a BcReport.PageRows context, the page loop throws once the Minutes
            // component of the elapsed time exceeds 5.
            if (CurrentContext is BcReport.PageRows) {
              if (DateTime.Now.Subtract(startTime).Minutes > 5)
                throw new Exception(ResourceStrings.gp(1812802291));
            }

            // Each page gets its own graphics, published through CurrentGraphics so that the
            // handler called next draws into it; LineHeight is reset to 1 before every page.
            using (var graphics = processor.CreateGraphics()) {
              LineHeight      = 1f;
              CurrentGraphics = graphics;

              if (overlayPdfDocumentPage != null)
                graphics.DrawPageContent(overlayPdfDocumentPage);

              // New args with HasMorePages true on every page, so the handler has to clear it on
              // the last page to end the loop.
              p = new PrintPageEventArgs(null, new Rectangle(0, 0, 0, 0), new Rectangle(0, 0, 0, 0), pageSettings) { HasMorePages = true, };
              printDocument(null, p);

              // Links collected while the page was drawn are scaled by 96 to match the 96 DPI
              // given to RenderNewPage, then cleared so they don't repeat on later pages.
              foreach (var link in PageLinks2) {
                var region = link.Bounds();
                graphics.AddLinkToUri(new RectangleF(region.Left * 96f, region.Top * 96f, region.Width * 96f,
                  region.Height * 96f), link.BaseUri());
              }

              PageLinks2.Clear();
              // A zero PageSize set by the handler means the paper size is used. Sizes are in
              // hundredths of an inch and become points by /100*72, so a width of 850 gives 612
              // points.
              double widthPdf  = PageSize.Width == 0f ? paperWidth : PageSize.Width;
              double heightPdf = PageSize.Height == 0f ? paperHeight : PageSize.Height;
              processor.RenderNewPage(new PdfRectangle(0, 0, widthPdf / 100 * 72, heightPdf / 100 * 72), graphics, 96, 96);
              // The page rotation comes from PageIndex; PageSize and PageIndex are then reset so
              // the next page starts from the paper defaults.
              processor.Document.Pages[processor.Document.Pages.Count - 1].Rotate = PageIndex;
              PageSize  = new SizeF(0, 0);
              PageIndex = 0;
            }
          }

          // The count is taken before the optional removal below, and the link loop walks this
          // many original page indexes.
          int totalNumberOfPages = processor.Document.Pages.Count;

          if (HasPageLinks) {
            // When HasPageLinks is set, the last rendered page is dropped.
            processor.Document.Pages.RemoveAt(totalNumberOfPages - 1);
          }

          // Pages of pending PDF documents are spliced in before the page whose index they are
          // keyed by. fileIdx tracks the insert position in the growing document and skips one
          // slot per original page. For A,B,C with two pages X,Y keyed to index 1, the result is
          // A,X,Y,B,C.
          if (PageLinks.Count > 0) {
            int fileIdx = 0;
            for (var pageIdx = 0; pageIdx < totalNumberOfPages; pageIdx++) {
              if (PageLinks.TryGetValue(pageIdx, out var fileIndexOfThisPage)) {
                foreach (var fileIndex in fileIndexOfThisPage) {
                  using (var pdfOfThisFile = new PdfDocumentProcessor()) {
                    // PendingObjects must hold a PdfDocumentState at each listed index, or the
                    // cast throws.
                    var pdfDocuments = ((PdfDocumentState)PendingObjects[fileIndex]).Document.Pages;

                    pdfOfThisFile.CreateEmptyDocument();
                    foreach (var pdfOfThisFilePage in pdfDocuments) {
                      pdfOfThisFile.Document.Pages.Add(pdfOfThisFilePage);
                    }

                    foreach (var page in pdfOfThisFile.Document.Pages) {
                      processor.Document.Pages.Insert(fileIdx++, page);
                    }
                  }
                }
              }

              fileIdx++;
            }
          }

          if (deviceName != null) {
            using (var dataStream = new MemoryStream()) {
              var dataWriter = new StreamWriter(dataStream);
              // The attachment is a three-line text: the number 2, the device name, and the
              // LocalPrinter settings as JSON, or an empty line when there is none.
              dataWriter.WriteLine(2);
              dataWriter.WriteLine(deviceName);
              dataWriter.WriteLine(LocalPrinter == null ? string.Empty : JsonConvert.SerializeObject(LocalPrinter));
              dataWriter.Flush();

              processor.AttachFile(new PdfFileAttachment {
                CreationDate = DateTime.Now,
                Description  = string.Empty,
                FileName     = ResourceStrings.gp(1812802083),
                Data         = dataStream.ToArray(),
                Relationship = PdfAssociatedFileRelationship.Supplement,
              });
            }

            // A printer service gets the finished PDF bytes as a print job through DesignerHost,
            // and no client file name remains.
            if (LocalPrinter?.IsPrinterService ?? false) {
              using (var printStream = new MemoryStream()) {
                processor.SaveDocument(printStream);
                printStream.Position = 0;
                (CurrentContext as DesignerHost).SendPrintJob(0, PrinterName, deviceName, printStream, JsonConvert.SerializeObject(LocalPrinter));
              }
              PrintToClientFileName = null;
            }
            else {
              // Otherwise the client file name keeps its directory and base name but gets a new
              // suffix; an empty directory adds no prefix.
              PrintToClientFileName = (Path.GetDirectoryName(PrintToClientFileName) == string.Empty
                                        ? string.Empty
                                        : Path.GetDirectoryName(PrintToClientFileName) + ResourceStrings.gp(1812801388)) + Path.GetFileNameWithoutExtension(PrintToClientFileName) + ResourceStrings.gp(1812802115);
            }
          }

          if (ZugferdInfo?.Document != null) {
            var profile = ZugferdProfileHelper.ParseProfile(ZugferdInfo.Profile);
            var version = ZugferdProfileHelper.GetVersion(ZugferdProfileHelper.GetVersion(ZugferdInfo.Version));
            // The ZUGFeRD invoice is attached with its parsed profile and version, which matches
            // the PDF/A-3b level chosen earlier.
            Report.AttachZugferdData(processor, profile, version, ZugferdInfo.Document);
          }

          if (StampBytes != null) {
            // Only the stamp path needs an explicit save, because its document was not created
            // against the stream or file.
            if (OutputStream != null)
              processor.SaveDocument(OutputStream, saveOptions);
            else
              processor.SaveDocument(resultFile, saveOptions);
          }

          CopyCount = processor.Document.Pages.Count + 1;
          if (Layout == OutputFormat.Word || Layout == OutputFormat.Html) {
            // For Word or HTML, the PDF is exported and closed first. A file target is then
            // converted in place, with source and destination the same path, which ConvertPdfFile
            // handles through a temp name. A stream target goes to ProcessStream instead.
            this.ExportPdfDocument(processor);
            processor.CloseDocument();
            if (OutputStream == null) {
              ConvertPdfFile(resultFile, resultFile, Layout == OutputFormat.Word ? ConversionFormat.Word : ConversionFormat.Html, AdditionalArguments);
            }
            else
              this.ProcessStream(OutputStream);
          }
          else {
            // Every other layout is written through ExportViaTempFile, which receives the
            // processor's SaveDocument as the save callback.
            this.ExportViaTempFile(new PdfSaveDelegate(processor.SaveDocument));
            processor.CloseDocument();
          }

          return OutputFileName2 != null ? null : resultFile;
        }

        PrintDocument document = null;
        try {
          // The printer path runs only with a printer name or when the file printer is used;
          // otherwise nothing is printed and null is returned.
          if (PrinterName != null || UsePfdPrinter()) {
            document = new PrintDocument();
            if (UsePfdPrinter()) {
              EnsurePrinterName();
              // For the file printer the output goes to a temp file when the printer name matches
              // one specific name or no OutputFileName2 is set.
              document.PrinterSettings.PrintFileName =
                ((PrinterName == ResourceStrings.gp(1812806736)) || OutputFileName2 == null) ?
                  Path.GetTempFileName() :
                  OutputFileName2;
              UpdateClientFileName();
            }
            else if (OutputFileName2 != null) {
              document.PrinterSettings.PrintFileName = OutputFileName2;
            }

            // An empty printer name selects the default printer, and an unknown name is rejected
            // by IsValid before any settings are applied.
            document.PrinterSettings.PrinterName = PrinterName == string.Empty ? PrinterHelper.DefaultPrinter : PrinterName;
            if (!document.PrinterSettings.IsValid) {
              throw new Exception(string.Format(ResourceStrings.gp(1812802160), PrinterName));
            }

            if (DevModeData != null) {
              document.PrinterSettings.SetDevModeData(DevModeData);
            }

            // The report's paper size is assigned only when it differs from the driver default.
            if ((document.DefaultPageSettings.PaperSize.Height != PaperSize.Height) || (document.DefaultPageSettings.PaperSize.Width != PaperSize.Width)) {
              document.DefaultPageSettings.PaperSize = PaperSize;
            }

            document.DefaultPageSettings.Margins    = new Margins(0, 0, 0, 0);
            // Printing to file is switched on whenever a PrintFileName was set above.
            document.PrinterSettings.PrintToFile    = document.PrinterSettings.PrintFileName != null;
            PrintPageEventHandler printPageDelegate = printDocument.Invoke;
            document.PrinterSettings.PrintRange     = GetSettings().PrintRange;
            document.DefaultPageSettings.Landscape  = IsLandscape;

            // Unless DuplexMode equals the one excluded value, it must be a Duplex member name,
            // since Enum.Parse throws on any other.
            if (DuplexMode != ResourceStrings.gp(1812807653))
              document.PrinterSettings.Duplex = (System.Drawing.Printing.Duplex)Enum.Parse(typeof(System.Drawing.Printing.Duplex), DuplexMode);

            // When copies are left to the driver (Default or UseDriver), RowCount is sent as the
            // copy count; otherwise one copy is printed.
            document.PrinterSettings.Copies = (short)(GetExportOptions() == CopiesMode.Default || GetExportOptions() == CopiesMode.UseDriver ? RowCount : 1);
            if (GetSettings().PrintRange == PrintRange.SomePages) {
              document.PrinterSettings.FromPage = GetSettings().FromPage;
              document.PrinterSettings.ToPage   = GetSettings().ToPage;
            }

            document.PrintPage         += printPageDelegate;
            document.BeginPrint        += beginPrint;
            document.QueryPageSettings += OnQueryPageSettings;
            document.DocumentName      =  fileName;

            try {
              // The interlocked counter gives each job a number that ties its start and end log
              // entries together, even when jobs run in parallel.
              var jobNumber = Interlocked.Increment(ref jobCounter);
              Report.WriteEventLog(string.Format(ResourceStrings.gp(1812802949), jobNumber, document.PrinterSettings.PrinterName), EventLogEntryType.Information, 0);
              document.Print();
              Report.WriteEventLog(string.Format(ResourceStrings.gp(1812802985), jobNumber, document.PrinterSettings.PrinterName), EventLogEntryType.Information, 0);
            }
            catch (Exception printException) {
              Report.WriteEventLog(ResourceStrings.gp(1812803023) + printException.Message, EventLogEntryType.Error, 10);
              // The failure is logged as an error and rethrown with the original message in the
              // text.
              throw new Exception(ResourceStrings.gp(1812803055) + printException.Message + ResourceStrings.gp(1812802854));
            }
            finally {
              document.Dispose();
              document.PrintPage         -= printPageDelegate;
              document.QueryPageSettings -= OnQueryPageSettings;
              document.BeginPrint        -= beginPrint;
              // For a print-to-file run on that one printer name, link annotations are written
              // into the produced file after printing ends.
              if (document.PrinterSettings.PrintToFile && PrinterName == ResourceStrings.gp(1812806736)) {
                this.WriteLinkAnnotations(document.PrinterSettings.PrintFileName, PageLinks2);
              }
            }

            if (PrintAfterExport) {
              // With PrintAfterExport, the printed file is printed again and the result of Print
              // becomes the return value.
              string response = Print(document.PrinterSettings.PrintFileName, fileName);
              return response;
            }

            return document.PrinterSettings.PrintFileName;
          }

          return null;
        }
        finally {
          if (document != null) {
            ((IDisposable)document).Dispose();
          }
        }
      }

      /// <summary>
      /// Converts the PDF at deviceName, taken here as a source path, into Word or HTML at
      /// fileName. A PDF with no pages yields an empty output file. When source and destination are
      /// the same path (case-insensitive), the output is written to a temp file first and then
      /// copied over the source after ClosePdf. For Word, clientFileName can pick one of two fixed
      /// render modes.
      /// </summary>
      private static void ConvertPdfFile(string deviceName, string fileName, ConversionFormat e, string clientFileName) {
        var pdfReport = new SautinSoft.PdfFocus();
        pdfReport.Serial = ResourceStrings.gp(1812802766);
        pdfReport.OpenPdf(deviceName);
        var pageCount = pdfReport.PageCount;

        if (pageCount > 0) {
          string wordTempFilePath = null;

          // To overwrite the same file, we must to write to a temporary name (naming collision)
          if (string.Compare(deviceName, fileName, true) == 0) {
            // The temp name is built from the format and a new GUID, so concurrent conversions
            // don't collide.
            wordTempFilePath = Path.Combine(Path.GetTempPath(), string.Format(ResourceStrings.gp(1812801821), e, Guid.NewGuid().ToString(ResourceStrings.gp(1812819538))));
          }

          try {
            switch (e) {
              case ConversionFormat.Word: {
                // Both branches use Flowing mode and differ only in KeepCharScaleAndSpacing, which
                // is kept when WordRenderMode is 1.
                if (ReportsUtil.WordRenderMode == 1) {
                  pdfReport.WordOptions.RenderMode = SautinSoft.PdfFocus.CWordOptions.eRenderMode.Flowing;
                  pdfReport.WordOptions.KeepCharScaleAndSpacing = true;
                }
                else {
                  pdfReport.WordOptions.RenderMode = SautinSoft.PdfFocus.CWordOptions.eRenderMode.Flowing;
                  pdfReport.WordOptions.KeepCharScaleAndSpacing = false;
                }

                if (!string.IsNullOrEmpty(clientFileName)) {
                  // A matching clientFileName overrides the mode above: one value gives Flowing
                  // with kept spacing, the other Exact with kept spacing; any other value changes
                  // nothing.
                  if (clientFileName == ResourceStrings.gp(1812791561)) {
                    pdfReport.WordOptions.RenderMode = SautinSoft.PdfFocus.CWordOptions.eRenderMode.Flowing;
                    pdfReport.WordOptions.KeepCharScaleAndSpacing = true;
                  }
                  else if (clientFileName == ResourceStrings.gp(1812791781)) {
                    pdfReport.WordOptions.RenderMode = SautinSoft.PdfFocus.CWordOptions.eRenderMode.Exact;
                    pdfReport.WordOptions.KeepCharScaleAndSpacing = true;
                  }
                }

                pdfReport.ToWord(wordTempFilePath == null ? fileName : wordTempFilePath);
                break;
              }
              case ConversionFormat.Html: {
                // HTML is produced in two steps: the PDF goes to an Xls temp file, which the
                // workbook loads and exports as HTML with embedded images, inline CSS and point
                // font units. The Xls temp file is deleted in the finally block, whether the
                // export succeeds or fails.
                var    excelTempFilePath = Path.Combine(Path.GetTempPath(), ResourceStrings.gp(1812802812) + Guid.NewGuid().ToString(ResourceStrings.gp(1812819538)) + ResourceStrings.gp(1812802582));
                string htmlTempFilePath  = wordTempFilePath == null ? fileName : wordTempFilePath;

                try {
                  pdfReport.ToExcel(excelTempFilePath);

                  using (var workbook = new DevExpress.Spreadsheet.Workbook()) {
                    var exportOptions = new DevExpress.XtraSpreadsheet.Export.HtmlDocumentExporterOptions();
                    exportOptions.EmbedImages             = true;
                    exportOptions.ExportImages            = true;
                    exportOptions.ClipCellContent         = false;
                    exportOptions.CssPropertiesExportType = DevExpress.XtraSpreadsheet.Export.Html.CssPropertiesExportType.Inline;
                    exportOptions.FontUnit                = DevExpress.XtraSpreadsheet.Export.Html.HtmlFontUnit.Point;

                    workbook.InvalidFormatException += OnSpreadsheetInvalidFormat;
                    workbook.LoadDocument(excelTempFilePath, DevExpress.Spreadsheet.DocumentFormat.Xls);
                    workbook.ExportToHtml(htmlTempFilePath, exportOptions);
                  }
                }
                catch {
                  throw;
                }
                finally {
                  IO.FileHelper.TryDelete(excelTempFilePath);
                }

                break;
              }
              default: {
                throw new Exception(string.Format(ResourceStrings.gp(1812802563), e));
              }
            }

            // The PDF is closed before copying, since the temp output replaces the very file that
            // was open.
            pdfReport.ClosePdf();

            if (wordTempFilePath != null) {
              File.Copy(wordTempFilePath, fileName, true);
            }
          }
          catch {
            throw;
          }
          finally {
            // The temp output is removed even when conversion or copying fails.
            if (wordTempFilePath != null) {
              IO.FileHelper.TryDelete(wordTempFilePath);
            }
          }
        }
        else {
          File.WriteAllBytes(fileName, new byte[0]);
        }
      }

      /// <summary>
      /// Has an empty body; it is attached to the workbook's InvalidFormatException event while the
      /// Xls file is loaded.
      /// </summary>
      private static void OnSpreadsheetInvalidFormat(object sender, DevExpress.Spreadsheet.SpreadsheetInvalidFormatExceptionEventArgs e) {
      }

      /// <summary>
      /// Null or empty input gives a fixed string. Otherwise three replacements run in order, and
      /// the result is wrapped between the same two strings the second and third replacements
      /// rewrite, so their original occurrences are changed before wrapping.
      /// </summary>
      private string FormatLinkUri(string uri) {
        if (string.IsNullOrEmpty(uri)) {
          return ResourceStrings.gp(1812802593);
        }

        string escaped = uri.Replace(ResourceStrings.gp(1812801388), ResourceStrings.gp(1812802600))
          .Replace(ResourceStrings.gp(1812798550), ResourceStrings.gp(1812802647))
          .Replace(ResourceStrings.gp(1812802654), ResourceStrings.gp(1812802630));
        escaped = ResourceStrings.gp(1812802654) + escaped + ResourceStrings.gp(1812798550);
        return escaped;
      }

      /// <summary>
      /// Rewrites a text output file line by line into a temp file, then replaces the original by
      /// deleting it and moving the temp file in. No links or a missing file leave the file
      /// untouched.
      /// </summary>
      private void WriteLinkAnnotations(string fileName, List<LayoutState> links) {
        if (links.Count == 0) {
          return;
        }

        if (!File.Exists(fileName)) {
          return;
        }

        string tempFileName = Path.GetTempFileName();
        using (var writer = new StreamWriter(tempFileName)) {
          using (var reader = new StreamReader(fileName)) {
            string line;
            while ((line = reader.ReadLine()) != null) {
              // On a marker line, the regex match must parse as a page number, and link entries
              // are written before that line.
              if (line.StartsWith(ResourceStrings.gp(1812802637))) {
                Match match = Regex.Match(line, ResourceStrings.gp(1812802686));
                if (match.Success && int.TryParse(match.Value, out int pageNumber)) {
                  foreach (var link in links) {
                    // Number() is zero-based while the file numbers pages from one, so link 0
                    // belongs to page 1.
                    if (pageNumber == link.Number() + 1) {
                      Rectangle clip = link.ClipBounds();
                      // The clip rectangle is written as two corners; X=10, Y=20, Width=30,
                      // Height=40 gives 10, 20, 40, 60.
                      writer.WriteLine(string.Format(ResourceStrings.gp(1812802665), clip.X, clip.Y, clip.X + clip.Width, clip.Y + clip.Height));
                      writer.WriteLine(ResourceStrings.gp(1812803465));
                      writer.WriteLine(ResourceStrings.gp(1812803497) + FormatLinkUri(link.BaseUri().AbsoluteUri) + ResourceStrings.gp(1812803547));
                      writer.WriteLine(ResourceStrings.gp(1812803522));
                      writer.WriteLine(ResourceStrings.gp(1812803579));
                    }
                  }
                }
              }

              writer.WriteLine(line);
            }

            reader.Close();
            writer.Close();
          }
        }

        File.Delete(fileName);
        File.Move(tempFileName, fileName);
      }

      /// <summary>
      /// The lower-cased extension picks the layout; an unrecognized extension means printing on
      /// the server, with fileName used as the printer name instead of the output file. The printed
      /// result is then passed on to ConvertPostScriptToPdf.
      /// </summary>
      internal void PrintFile(string fileName, string documentName, PrintPageEventHandler printPage, PrintEventHandler beginPrint) {
        string extension = Path.GetExtension(fileName).ToLower();
        Layout = extension == ResourceStrings.gp(1812807416) ? OutputFormat.Pdf
          : extension == ResourceStrings.gp(1812803566) || extension == ResourceStrings.gp(1812807360) ? OutputFormat.Word
          : extension == ResourceStrings.gp(1812806928) ? OutputFormat.Html
          : extension == ResourceStrings.gp(1812802582) || extension == ResourceStrings.gp(1812793130) ? OutputFormat.Excel
          : OutputFormat.PrintOnServer;
        if (Layout == OutputFormat.PrintOnServer) {
          PrinterName = fileName;
        }
        else {
          OutputFileName2 = fileName;
        }

        string printedFile = this.PrintPageWithHandlers(documentName, printPage, beginPrint);
        this.ConvertPostScriptToPdf(printedFile, documentName);
      }

      /// <summary>
      /// Holds the page offsets and the range bounds of a print job.
      /// </summary>
      internal sealed class PrintRangeSettings {
        public float      OffsetX;
        public float      OffsetY;
        public PrintRange PrintRange;
        public int        FromPage;
        public int        PageStart;
        public int        PageEnd;
        public int        ToPage;
      }

      /// <summary>
      /// Commands run before and after a print job.
      /// </summary>
      public class Commands {
        private string beforePrintJob;
        private string afterPrintJob;
        public string BeforePrintJob {
          get { return beforePrintJob; }
          set { beforePrintJob = value; }
        }
        public string AfterPrintJob { get { return afterPrintJob; } set { afterPrintJob = value; } }
      }

      /// <summary>
      /// Document properties written to the PDF.
      /// </summary>
      public class PdfDocumentProperties {
        public string Author;
        public string Creator;
        public string Subject;
        public string Keywords;
        public string Title;

        /// <summary>
        /// Copies the properties onto the PDF, with Title falling back to fileName. deviceName has
        /// one substring removed and newlines turned to spaces before it is joined to Keywords. A
        /// null Keywords or deviceName joins as empty, and the final Trim strips leading and
        /// trailing spaces and semicolons left by the join.
        /// </summary>
        internal void ApplyDocumentProperties(DevExpress.Pdf.PdfDocument nextDocument, string fileName, string deviceName) {
          nextDocument.Author = Author;
          nextDocument.Creator = Creator;
          nextDocument.Subject = Subject;
          nextDocument.Producer = AlveZaPrinterSettings.Producer;
          nextDocument.Title = Title ?? fileName;
          nextDocument.Keywords = Keywords + ResourceStrings.gp(1812819748) + deviceName?.Replace(ResourceStrings.gp(1812807619), string.Empty).Replace('\n', ' ');
          nextDocument.Keywords = nextDocument.Keywords.Trim(' ', ';');
        }
      }

      /// <summary>
      /// Additional PDF encryption options.
      /// </summary>
      public class PdfEncryptionOptions {
        /// <summary>
        /// The DevExpress options that PrintPdf2 assigns to the save options, but only when either
        /// password is set; the properties below read and write their fields.
        /// </summary>
        internal DevExpress.Pdf.PdfEncryptionOptions options;

        /// <summary>
        /// Sets the owner password.
        /// </summary>
        public string OwnerPassword {
          // Write-only; a non-null value here is one of the two conditions that make PrintPdf2
          // apply encryption.
          set { options.OwnerPasswordString = value; }
        }

        /// <summary>
        /// Sets the user password.
        /// </summary>
        public string UserPassword {
          set { options.UserPasswordString = value; }
        }

        public bool PrintingAllowed {
          // Each permission maps true to Allowed and false to NotAllowed, and reads back true only
          // for Allowed.
          get { return options.PrintingPermissions == PdfDocumentPrintingPermissions.Allowed; }
          set { options.PrintingPermissions = value ? PdfDocumentPrintingPermissions.Allowed : PdfDocumentPrintingPermissions.NotAllowed; }
        }

        public bool DataExtractionAllowed {
          get { return options.DataExtractionPermissions == PdfDocumentDataExtractionPermissions.Allowed; }
          set {
            options.DataExtractionPermissions = value
              ? PdfDocumentDataExtractionPermissions.Allowed
              : PdfDocumentDataExtractionPermissions.NotAllowed;
          }
        }

        public bool ModificationAllowed {
          get { return options.ModificationPermissions == PdfDocumentModificationPermissions.Allowed; }
          set {
            options.ModificationPermissions = value
              ? PdfDocumentModificationPermissions.Allowed
              : PdfDocumentModificationPermissions.NotAllowed;
          }
        }

        public bool InteractivityAllowed {
          get { return options.InteractivityPermissions == PdfDocumentInteractivityPermissions.Allowed; }

          set {
            options.InteractivityPermissions = value
              ? PdfDocumentInteractivityPermissions.Allowed
              : PdfDocumentInteractivityPermissions.NotAllowed;
          }
        }
      }

      /// <summary>
      /// Additional PDF signing options.
      /// </summary>
      public class Signature {
        private string password;
        /// <summary>
        /// PrintPdf2 accepts only a FileSignatures.Payload2 here and imports its data as the
        /// signing certificate together with Password.
        /// </summary>
        private object certificate;

        /// <summary>
        /// Gets or sets the certificate password.
        /// </summary>
        public string Password {
          get { return password; }
          set { password = value; }
        }

        /// <summary>
        /// Gets or sets the signing certificate.
        /// </summary>
        public object Certificate {
          get { return certificate; }
          set { certificate = value; }
        }
      }

      /// <summary>
      /// ZUGFeRD invoice data embedded in the PDF.
      /// </summary>
      public partial class Zugferd {
        private string document;
        private string profile;
        private string version;

        /// <summary>
        /// A non-null Document makes PrintPdf2 create PDF/A-3b and attach the invoice data.
        /// </summary>
        public string Document {
          get { return document; }
          set { document = value; }
        }
      }
    }
  }
}
