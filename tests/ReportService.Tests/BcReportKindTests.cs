using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using AlveZa.Tests;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ReportService.Tests
{
    /// <summary>The report kinds other than a rendered report, as the ERP server asks for them over HTTP.</summary>
    [Collection("Report service")]
    public class BcReportKindTests
    {
        private readonly ReportServiceFixture service;

        public BcReportKindTests(ReportServiceFixture service)
        {
            this.service = service;
        }

        private byte[] Post(JObject dataset)
        {
            var reply = service.Post(dataset.ToString());
            var body = reply.Content.ReadAsByteArrayAsync().Result;
            Assert.True((int)reply.StatusCode == 200, System.Text.Encoding.UTF8.GetString(body));
            return body;
        }

        private JObject PostForJson(string action, JObject currReport = null, Action<JObject> change = null)
        {
            var dataset = Datasets.Dataset(action, currReport);
            change?.Invoke(dataset);
            return JObject.Parse(System.Text.Encoding.UTF8.GetString(Post(dataset)));
        }

        [Fact]
        public void EncodePdfMarksTheUnlicensedPdfForDirectPrintAndPrintPdfOnServerPrintsIt()
        {
            var text = "Encoded " + Guid.NewGuid().ToString("N");
            var pdf = Convert.ToBase64String(Pdfs.MakePdf(text));

            var dataset = Datasets.Dataset("EncodePdf", new JObject { ["PrinterName"] = "PDF" });
            dataset["Pdf"] = pdf;
            var encoded = Post(dataset);
            Assert.Contains(text, Datasets.Poppler("pdftotext", encoded, "{0} -"));
            Assert.Contains("AlveZa trial license", Datasets.Poppler("pdftotext", encoded, "{0} -"));
            Assert.Contains("print.ini", Datasets.Poppler("pdfdetach", encoded, "-list {0}"));

            var title = "Job" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var printed = PostForJson("PrintPdfOnServer", new JObject { ["PrinterName"] = "PDF", ["Caption"] = title }, d => d["Pdf"] = pdf);
            Assert.True((bool)printed["ServerPrinter"]);
            var printedFile = Datasets.WaitForPrintedPdf(title);
            Assert.NotNull(printedFile);
            Assert.True(Datasets.ShowsRed(printedFile));
        }

        [Fact]
        public void IsServerPrinterAnswersWhetherThePrinterIsInstalledHere()
        {
            Assert.True((bool)PostForJson("IsServerPrinter", new JObject { ["PrinterName"] = "PDF" })["ServerPrinter"]);
            Assert.False((bool)PostForJson("IsServerPrinter", new JObject { ["PrinterName"] = "No such printer" })["ServerPrinter"]);
        }

        [Fact]
        public void LicenseCheckRefusesWithTheReasons()
        {
            var result = PostForJson("LicenseCheck", new JObject { ["SerialNumber"] = "S-100" });

            Assert.False((bool)result["IsLicensed"]);
            Assert.Equal(JTokenType.Null, result["License"].Type);
            Assert.Contains("License search ends here with no license", (string)result["Version"]);
        }

        [Fact]
        public void GetLayoutReturnsTheLayoutOfTheDataset()
        {
            Assert.Equal(Datasets.Layout, (string)PostForJson("GetLayout")["Layout"]);
        }

        [Fact]
        public void Json2XmlWritesTheInvoiceAsXmlThatXml2JsonReadsBack()
        {
            var xml = (string)PostForJson("Json2Xml", Datasets.Invoice())["Xml"];
            Assert.Contains("CrossIndustryInvoice", xml);

            var invoice = PostForJson("Xml2Json", new JObject { ["Xml"] = xml })["Invoice"];
            Assert.Equal("1001", (string)invoice["InvoiceNo"]);
            Assert.Equal(1190m, (decimal)invoice["GrandTotalAmount"]);
        }

        [Fact]
        public void AddAttachment2PdfEmbedsTheInvoiceThatPdf2JsonReadsBack()
        {
            var currReport = Datasets.Invoice();
            currReport["Pdf"] = Convert.ToBase64String(Pdfs.MakePdf("Invoice 1001", "CRONUS AG"));

            var pdf = Convert.FromBase64String((string)PostForJson("AddAttachment2Pdf", currReport)["Pdf"]);
            Assert.Contains("factur-x.xml", Datasets.Poppler("pdfdetach", pdf, "-list {0}"));
            Assert.Contains("AlveZa trial license", Datasets.Poppler("pdftotext", pdf, "{0} -"));

            var read = PostForJson("Pdf2Json", new JObject { ["Pdf"] = Convert.ToBase64String(pdf) });
            Assert.Equal(1, (int)read["DocumentType"]); // ZugFeRD
            Assert.Equal("1001", (string)read["Invoice"]["InvoiceNo"]);
            var info = Datasets.Poppler("pdfinfo", pdf, "{0}");
            Assert.Equal(Regex.Match(info, @"^Producer:\s*(.*)$", RegexOptions.Multiline).Groups[1].Value.Trim(), (string)read["Producer"]);
            Assert.NotEqual((string)read["Author"], (string)read["Producer"]);
        }

        /// <summary>
        /// The spreadsheet part names its tables under hidden keys, given here as the ids' digits.
        /// Unlicensed, the sheet gets the trial picture.
        /// </summary>
        [Fact]
        public void SaveAsExcelDatasetWritesAWorkbookWithTheTrialPicture()
        {
            var dataset = Datasets.Dataset("SaveAsExcelDataset");
            dataset["DataSet"][0]["Report"]["Section1"] = new JObject { ["1335177289"] = new JObject { ["1335179198"] = new JObject { ["Customer"] = new JObject { ["Fields"] = new JArray("No", "Name") } } } }.ToString();

            using (var workbook = new ZipArchive(new MemoryStream(Post(dataset))))
            {
                Assert.Contains(workbook.Entries, e => e.FullName.StartsWith("xl/worksheets/"));
                Assert.Contains(workbook.Entries, e => e.FullName.StartsWith("xl/media/"));
            }
        }
    }
}
