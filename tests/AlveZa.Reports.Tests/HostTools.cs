using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace AlveZa.Reports.Tests
{
    /// <summary>Programs the ERP host tests run, and what they read back (PDF files, the CUPS PDF queue's output).</summary>
    internal static class HostTools
    {
        internal static string Run(string fileName, string arguments, out int exitCode)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output + error.Result;
            }
        }

        internal static string PdfText(string file) => Run("pdftotext", "\"" + file + "\" -", out _);

        /// <summary>A one-page PDF of the text, as the ERP saves its own reports.</summary>
        internal static byte[] Pdf(string text)
        {
            string content = "BT /F1 12 Tf 72 770 Td (" + text + ") Tj ET";
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
                "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = objects.Select((o, i) => { int offset = pdf.Length; pdf.Append(i + 1).Append(" 0 obj\n").Append(o).Append("\nendobj\n"); return offset; }).ToList();
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            offsets.ForEach(o => pdf.Append(o.ToString("D10")).Append(" 00000 n \n"));
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        /// <summary>The file the CUPS PDF queue wrote (~/PDF) for a job of that title, or null after a minute.</summary>
        internal static string WaitForPrinted(string title)
        {
            string folder = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/root", "PDF");
            for (int i = 0; i < 120; i++, Thread.Sleep(500))
            {
                string file = Directory.Exists(folder) ? Directory.GetFiles(folder, "*" + title + "*.pdf").FirstOrDefault() : null;
                if (file != null && new FileInfo(file).Length > 0)
                    return file;
            }
            return null;
        }

        /// <summary>Red pixels in the left tenth of the PDF's first page (where the trial mark runs).</summary>
        internal static int RedPixelsOnLeftEdge(string pdf)
        {
            string prefix = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Run("pdftoppm", "-r 30 -png -singlefile \"" + pdf + "\" \"" + prefix + "\"", out _);
            using (var page = new Bitmap(prefix + ".png"))
            {
                int red = 0;
                for (int x = 0; x < page.Width / 10; x++)
                    for (int y = 0; y < page.Height; y++)
                    {
                        Color c = page.GetPixel(x, y);
                        if (c.R > 150 && c.G < 100 && c.B < 100)
                            red++;
                    }
                return red;
            }
        }
    }
}
