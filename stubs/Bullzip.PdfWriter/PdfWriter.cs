// Stand-in for Bullzip.PdfWriter: the PDF printer's settings, its version query and its PostScript-to-PDF
// converter. The conversion hands on to Ghostscript (ps2pdf) where it is installed.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Bullzip.PdfWriter
{
    /// <summary>Named settings for the next conversion.</summary>
    public class PdfSettings
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string PrinterName { get; set; }

        public void SetValue(string name, string value) => values[name] = value;

        public string GetValue(string name) => values.TryGetValue(name, out var value) ? value : null;
    }

    public class PrinterVersionInfo
    {
        internal PrinterVersionInfo(Version version)
        {
            FileMajorPart = version.Major;
            FileMinorPart = version.Minor;
        }

        public int FileMajorPart { get; }
        public int FileMinorPart { get; }
    }

    public static class PdfUtil
    {
        /// <summary>The version of the PDF printer driver: the version of this stand-in, which is no Bullzip printer.</summary>
        public static PrinterVersionInfo GetPrinterVersionInfo(string printerName) => new PrinterVersionInfo(typeof(PdfUtil).Assembly.GetName().Version);
    }
}

namespace Bullzip.PdfWriter.PdfInternal
{
    public class PostScriptConverter
    {
        public string PostScriptFile { get; set; }
        public string OutputFile { get; set; }
        public string PrinterName { get; set; }
        public PdfSettings PdfSettings { get; set; }
        public int TimeoutMilliseconds { get; set; } = 60000;

        /// <summary>Converts the PostScript file to the PDF file with Ghostscript's ps2pdf.</summary>
        public void Convert()
        {
            if (!File.Exists(PostScriptFile))
                throw new FileNotFoundException("PostScript file not found.", PostScriptFile);
            var start = new ProcessStartInfo("ps2pdf", "\"" + PostScriptFile + "\" \"" + OutputFile + "\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(TimeoutMilliseconds))
                {
                    process.Kill();
                    throw new TimeoutException("The PDF conversion did not finish within " + TimeoutMilliseconds + " ms.");
                }
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("The PDF conversion failed: " + error.Result.Trim());
            }
        }
    }
}
