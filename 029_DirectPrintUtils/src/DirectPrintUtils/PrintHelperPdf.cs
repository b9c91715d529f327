using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using DevExpress.Pdf;

namespace DirectPrintUtils
{
    /// <summary>
    /// Prints PDF jobs on the local printer the job names, with the job's printer settings.
    /// </summary>
    public static class PrintHelperPdf
    {
        public static void Print(PrintJob job, out string message, out int numberOfPages, out int copies)
        {
            using (var processor = new PdfDocumentProcessor())
            {
                processor.LoadDocument(new MemoryStream(job.Document), true);

                var printerSettings = new PdfPrinterSettings();
                printerSettings.Settings.PrinterName = GetPrinterName(job.LocalPrinterName);
                printerSettings.ScaleMode = PdfPrintScaleMode.ActualSize;

                message = string.Empty;
                if (!string.IsNullOrEmpty(job.Settings))
                {
                    bool settingsIsValid;
                    DirectPrinterSettings.LocalPrinterSettings localPrinterSettings;
                    DirectPrinterSettings.SetPdfPrinterSettings(job.Settings, ref printerSettings, out settingsIsValid, out localPrinterSettings, processor);
                    if (localPrinterSettings.PaperBins != null)
                        processor.QueryPageSettings += localPrinterSettings.PrintUsingBins;
                    if (!settingsIsValid)
                        message = string.Format("Paper source {0} is not supported by {1}; the default paper source was used.", localPrinterSettings.PaperSourceKind, printerSettings.Settings.PrinterName);
                }

                // The trial stamp is part of the document as printed.
                if (!job.LicenseValid)
                    AddTrialMessage(processor, job.LicenseMessage);

                if (string.IsNullOrEmpty(processor.Document.Title))
                    processor.Document.Title = job.DocumentName;

                processor.Print(printerSettings);
                numberOfPages = processor.Document.Pages.Count;
                copies = printerSettings.Settings.Copies;
                processor.CloseDocument();
            }
        }

        /// <summary>
        /// "DEFAULT" or no name means the default printer. A printer that is not installed throws
        /// InvalidPrinterException, which makes the handler publish its printers again.
        /// </summary>
        internal static string GetPrinterName(string printerName)
        {
            if (string.IsNullOrEmpty(printerName) || printerName == "DEFAULT")
                printerName = new PrinterSettings().PrinterName;
            var settings = new PrinterSettings { PrinterName = printerName };
            if (string.IsNullOrEmpty(printerName) || !settings.IsValid)
                throw new InvalidPrinterException(settings);
            return printerName;
        }

        /// <summary>
        /// Stamps the licence message in red across the top of every page.
        /// </summary>
        public static void AddTrialMessage(PdfDocumentProcessor processor, string message)
        {
            var text = string.IsNullOrEmpty(message) ? "AlveZa trial license" : message;
            using (var font = new Font("Arial", 14f))
            {
                foreach (PdfPage page in processor.Document.Pages)
                {
                    using (var graphics = processor.CreateGraphics())
                    {
                        graphics.DrawString(text, font, Brushes.Red, 36f, 20f);
                        graphics.AddToPageForeground(page, 72, 72);
                    }
                }
            }
        }
    }
}
