using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AlveZa;
using Newtonsoft.Json.Linq;

namespace ReportService.Tests
{
    internal static class Datasets
    {
        internal static readonly string Layout = EncodedReportDefinition.Encode("<Report><ReportStructure><Record naam=\"18\" caption=\"Customer\"/></ReportStructure>" +
            "<CustomLabels><Label caption=\"ENU=Customer List\"/></CustomLabels></Report>").Base64Value;

        /// <summary>
        /// A BC dataset as the engine reads it: CurrReport (with the values given), then the report
        /// row carrying the layout (deflated, base64) and the formats, then three rows of the data
        /// item Customer.
        /// </summary>
        internal static JObject Dataset(string action, JObject currReport = null)
        {
            var rows = new JArray(new JObject { ["Report"] = new JObject { ["AppLayout"] = Layout, ["DateFormat"] = "mm/dd/yyyy", ["DecimalFormat"] = "1,111.11", ["TimeFormat"] = "hh:mm:ss" } });
            foreach (var (no, name) in new[] { ("10000", "Adatum Corporation"), ("20000", "Trey Research"), ("30000", "School of Fine Art") })
                rows.Add(new JObject { ["Customer"] = new JObject { ["Customer$No"] = no, ["Customer$Name"] = name, ["Customer$Balance"] = 100.5m } });
            var report = new JObject { ["Version"] = 2, ["Name"] = "Customer List", ["Caption"] = "Customer List", ["No"] = 50100, ["ReportAction"] = action, ["GlobalLanguage"] = 1033, ["FormatLanguage"] = 1033, ["CompanyName"] = "CRONUS", ["UserId"] = "ADMIN", ["TimeZone"] = "UTC" };
            if (currReport != null)
                report.Merge(currReport);
            return new JObject { ["CurrReport"] = report, ["DataSet"] = rows };
        }

        /// <summary>An invoice as the ERP sends it for e-invoicing (serialized invoice descriptor, ZUGFeRD 2.1, EN 16931).</summary>
        internal static JObject Invoice() => new JObject
        {
            ["JsonDocumentType"] = "ZugFeRD", ["JsonVersion"] = "2.1", ["JsonProfile"] = "EN16931",
            ["Json"] = new JObject
            {
                ["InvoiceNo"] = "1001", ["InvoiceDate"] = "2026-12-01T00:00:00", ["Currency"] = "EUR",
                ["Seller"] = new JObject { ["Name"] = "CRONUS AG", ["City"] = "Berlin", ["Country"] = "DE", ["VATID"] = "DE123456789" },
                ["Buyer"] = new JObject { ["Name"] = "Adatum Corporation", ["City"] = "Hamburg", ["Country"] = "DE" },
                ["TradeLineItems"] = new JArray(new JObject { ["LineID"] = "1", ["Name"] = "Bicycle", ["BilledQuantity"] = 2, ["NetUnitPrice"] = 500, ["LineTotalAmount"] = 1000, ["TaxPercent"] = 19 }),
                ["Taxes"] = new JArray(new JObject { ["BasisAmount"] = 1000, ["TaxAmount"] = 190, ["Percent"] = 19 }),
                ["LineTotalAmount"] = 1000, ["TaxBasisAmount"] = 1000, ["TaxTotalAmount"] = 190, ["GrandTotalAmount"] = 1190, ["DuePayableAmount"] = 1190
            }.ToString()
        };

        /// <summary>What a poppler tool (pdftotext, pdfdetach) prints for a PDF.</summary>
        internal static string Poppler(string tool, byte[] pdf, string arguments)
        {
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, pdf);
            try { return Run(tool, arguments.Replace("{0}", "\"" + file + "\"")); }
            finally { File.Delete(file); }
        }

        internal static string Run(string tool, string arguments)
        {
            using (var p = Process.Start(new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// The PDF that the CUPS PDF queue wrote (~/PDF) for a job of that title, or null. The queue
        /// draws transparent pages as pictures, so their text is not searchable there.
        /// </summary>
        internal static string WaitForPrintedPdf(string title)
        {
            var folder = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/root", "PDF");
            for (var i = 0; i < 120; i++)
            {
                if (Directory.Exists(folder))
                {
                    foreach (var file in new DirectoryInfo(folder).GetFiles("*.pdf").Where(f => f.LastWriteTime > DateTime.Now.AddMinutes(-5)))
                    {
                        if (Run("pdfinfo", "\"" + file.FullName + "\"").Contains(title))
                            return file.FullName;
                    }
                }
                Thread.Sleep(500);
            }
            return null;
        }

        /// <summary>Whether the first page of the PDF shows red (the trial mark), at 20 dpi.</summary>
        internal static bool ShowsRed(string pdf)
        {
            var ppm = Path.GetTempFileName();
            Run("pdftoppm", $"-r 20 -f 1 -l 1 -singlefile \"{pdf}\" \"{ppm}\"");
            var bytes = File.ReadAllBytes(ppm + ".ppm");
            File.Delete(ppm);
            File.Delete(ppm + ".ppm");
            // P6 header: magic, width, height, maxval, then RGB bytes.
            int pos = 0;
            for (int fields = 0; fields < 4; pos++)
                if (char.IsWhiteSpace((char)bytes[pos]) && !char.IsWhiteSpace((char)bytes[pos - 1]))
                    fields++;
            for (; pos + 2 < bytes.Length; pos += 3)
                if (bytes[pos] > 180 && bytes[pos + 1] < 100 && bytes[pos + 2] < 100)
                    return true;
            return false;
        }
    }
}
