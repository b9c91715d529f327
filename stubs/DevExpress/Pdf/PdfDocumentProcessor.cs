// Stand-in for DevExpress.Pdf.PdfDocumentProcessor: creates, loads, merges, draws on, saves and prints PDF
// documents, handing the work on to PDFsharp (writing) and PdfPig (reading text for rendering).
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Reflection;
using DevExpress.Drawing;

namespace DevExpress.Pdf
{
    public partial class PdfDocumentProcessor : IDisposable
    {
        private Stream targetStream;
        private string targetPath;
        private PdfSaveOptions targetOptions;

        public PdfDocument Document { get; private set; }

        public event PdfQueryPageSettingsEventHandler QueryPageSettings;

        public void CreateEmptyDocument() => CreateEmptyDocument((Stream)null, null, null);

        /// <summary>Starts a new document that CloseDocument writes to the stream.</summary>
        public void CreateEmptyDocument(Stream stream) => CreateEmptyDocument(stream, null, null);

        public void CreateEmptyDocument(string path) => CreateEmptyDocument(path, null, null);

        public void CreateEmptyDocument(Stream stream, PdfSaveOptions saveOptions, PdfCreationOptions creationOptions)
        {
            CloseDocument();
            Document = new PdfDocument(new PdfCompatibilityOptions(creationOptions));
            targetStream = stream;
            targetOptions = saveOptions;
        }

        public void CreateEmptyDocument(string path, PdfSaveOptions saveOptions, PdfCreationOptions creationOptions)
        {
            // The file is made at once, as a writer would, so a path that can't be written fails here.
            using (File.Create(path)) { }
            CreateEmptyDocument((Stream)null, saveOptions, creationOptions);
            targetPath = path;
        }

        /// <summary>Takes a document made elsewhere (used by callers that build the document themselves).</summary>
        internal void CreateEmptyDocument(PdfDocument document, bool ownsDocument)
        {
            CloseDocument();
            Document = document;
        }

        public void LoadDocument(string path) => LoadDocument(path, false);

        public void LoadDocument(string path, bool detachStream)
        {
            CloseDocument();
            Document = PdfDocument.Load(File.ReadAllBytes(path));
        }

        public void LoadDocument(Stream stream) => LoadDocument(stream, false);

        /// <summary>Reads the whole stream from its start, whatever its position.</summary>
        public void LoadDocument(Stream stream, bool detachStream)
        {
            CloseDocument();
            Document = PdfDocument.Load(ReadAll(stream));
        }

        /// <summary>Adds all pages of another PDF at the end.</summary>
        public void AppendDocument(Stream stream)
        {
            var other = PdfDocument.Load(ReadAll(stream));
            foreach (var page in other.Pages)
                Document.Pages.Add(page);
        }

        public void AppendDocument(string path)
        {
            using (var stream = File.OpenRead(path))
                AppendDocument(stream);
        }

        public void SaveDocument(Stream stream) => SaveDocument(stream, (PdfSaveOptions)null);

        public void SaveDocument(Stream stream, bool detachStream) => SaveDocument(stream, (PdfSaveOptions)null);

        public void SaveDocument(Stream stream, PdfSaveOptions options) => Document.Save(stream, options);

        public void SaveDocument(string path) => SaveDocument(path, (PdfSaveOptions)null);

        public void SaveDocument(string path, bool detachStream) => SaveDocument(path, (PdfSaveOptions)null);

        public void SaveDocument(string path, PdfSaveOptions options)
        {
            using (var file = File.Create(path))
                Document.Save(file, options);
        }

        /// <summary>Writes a document made by CreateEmptyDocument(stream or path) to its target, then lets it go.</summary>
        public void CloseDocument()
        {
            if (Document != null && Document.Pages.Count > 0)
            {
                if (targetStream != null)
                    Document.Save(targetStream, targetOptions);
                else if (targetPath != null)
                    SaveDocument(targetPath, targetOptions);
            }
            targetStream = null;
            targetPath = null;
            targetOptions = null;
            Document = null;
        }

        public PdfGraphics CreateGraphics() => new PdfGraphics();

        /// <summary>Adds a page of the given size and draws the graphics on it; graphics units are 1/96 inch.</summary>
        public void RenderNewPage(PdfRectangle mediaBox, PdfGraphics graphics) => RenderNewPage(mediaBox, graphics, 96f, 96f);

        public void RenderNewPage(PdfRectangle mediaBox, PdfGraphics graphics, float dpiX, float dpiY)
        {
            var page = Document.Pages.AddNew(mediaBox);
            graphics.Render(page, dpiX, dpiY);
        }

        public void AttachFile(PdfFileAttachment attachment) => Document.AttachFile(attachment);

        /// <summary>Renders one page (numbered from 1) to a bitmap at the resolution asked for.</summary>
        public DXBitmap CreateDXBitmap(int pageNumber, PdfPageRenderingParameters parameters)
        {
            var page = Document.Pages[pageNumber - 1];
            var dpi = parameters?.Resolution ?? 96f;
            var box = page.BleedBox;
            var bitmap = new Bitmap(Math.Max(1, (int)(box.Width / 72.0 * dpi)), Math.Max(1, (int)(box.Height / 72.0 * dpi)));
            bitmap.SetResolution(dpi, dpi);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                PageRenderer.Draw(Document.ToBytes(), pageNumber - 1, g, dpi / 72f, PointF.Empty);
            }
            return new DXBitmap(bitmap);
        }

        /// <summary>
        /// Hands the document to the printer through CUPS (lp). QueryPageSettings is raised for each page
        /// first; the printer, copies, duplex, orientation and the first page's paper source go to lp.
        /// </summary>
        public void Print(PdfPrinterSettings settings)
        {
            var ps = settings.Settings;
            PageSettings firstPage = null;
            for (int i = 0; i < Document.Pages.Count; i++)
            {
                var pageSettings = (PageSettings)ps.DefaultPageSettings.Clone();
                QueryPageSettings?.Invoke(this, new PdfQueryPageSettingsEventArgs(pageSettings, i + 1));
                if (firstPage == null)
                    firstPage = pageSettings;
            }
            var file = Path.Combine(Path.GetTempPath(), "print_" + Guid.NewGuid().ToString("N") + ".pdf");
            try
            {
                File.WriteAllBytes(file, Document.ToBytes());
                var args = new System.Text.StringBuilder();
                if (!string.IsNullOrEmpty(ps.PrinterName))
                    args.Append(" -d ").Append(Quote(ps.PrinterName));
                args.Append(" -n ").Append(Math.Max((short)1, ps.Copies));
                if (!string.IsNullOrEmpty(Document.Title))
                    args.Append(" -t ").Append(Quote(Document.Title));
                args.Append(" -o sides=").Append(ps.Duplex == Duplex.Vertical ? "two-sided-long-edge" : ps.Duplex == Duplex.Horizontal ? "two-sided-short-edge" : "one-sided");
                if (ps.Collate)
                    args.Append(" -o collate=true");
                if (settings.ScaleMode == PdfPrintScaleMode.Fit)
                    args.Append(" -o fit-to-page");
                else if (settings.ScaleMode == PdfPrintScaleMode.CustomScale)
                    args.Append(" -o scaling=").Append((int)settings.Scale);
                if (firstPage != null && firstPage.Landscape)
                    args.Append(" -o landscape");
                var source = firstPage?.PaperSource?.SourceName;
                if (!string.IsNullOrEmpty(source))
                    args.Append(" -o InputSlot=").Append(Quote(source));
                args.Append(' ').Append(Quote(file));
                var start = new ProcessStartInfo("lp", args.ToString().Trim())
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var p = Process.Start(start))
                {
                    var error = p.StandardError.ReadToEnd();
                    p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    if (p.ExitCode != 0)
                        throw new InvalidOperationException("Printing to '" + ps.PrinterName + "' failed: " + error.Trim());
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        public void Dispose() => CloseDocument();

        private static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        internal static byte[] ReadAll(Stream stream)
        {
            if (stream is MemoryStream memory)
                return memory.ToArray();
            if (stream.CanSeek)
                stream.Position = 0;
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }

    /// <summary>Turns a PDF into PDF/A.</summary>
    public class PdfDocumentConverter
    {
        private readonly PdfDocument document;

        public PdfDocumentConverter(Stream stream, string password, bool detachStream)
        {
            document = PdfDocument.Load(PdfDocumentProcessor.ReadAll(stream));
        }

        public void Convert(PdfCompatibility compatibility) => document.Compatibility = compatibility;

        public void SaveDocument(Stream stream) => document.Save(stream, null);
    }
}
