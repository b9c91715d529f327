using System;
using System.IO;
using Microsoft.Dynamics.Nav.Runtime;
using Microsoft.Dynamics.Nav.Types;
using Xunit;

namespace AlveZa.Reports.Tests
{
    /// <summary>The engine as the ERP server hosts it (the Nav runtime stand-in and its example host).</summary>
    public class NavHostTests
    {
        /// <summary>
        /// The example host runs report 50000 as its converted AL code does (Init, Pre, the data
        /// item, Post), then prints the ERP's PDF on a client printer: the client gets it encoded
        /// for its print handler, with the trial mark, as no licence is found.
        /// </summary>
        [Fact]
        public void ConvertedReportRunsAndTheClientGetsTheTrialMarkedStatement()
        {
            string client = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "alveza-navhost-" + Guid.NewGuid().ToString("N"))).FullName;
            string output = HostTools.Run("mono", "--debug \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NavHostExample.exe") + "\" \"" + client + "\" PDF", out int exitCode);

            Assert.True(exitCode == 0, output);
            Assert.Contains("no license", output);
            string statement = Path.Combine(client, "Customer Statement.pdf");
            string text = HostTools.PdfText(statement);
            Assert.Contains("AlveZa trial license", text);
            Assert.Contains("10000 The Cannon Group PLC 168364.45", text);
            Assert.Contains("print.ini", HostTools.Run("pdfdetach", "-list \"" + statement + "\"", out _));
        }

        /// <summary>A PDF for a printer the server has goes to that printer, trial-marked.</summary>
        [Fact]
        public void PdfForTheServersPrinterIsPrintedWithTheTrialMark()
        {
            string title = "statement-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var report = new Report("Report 50000", 1033, "4711", "ADMIN", "CRONUS");

            bool printed = report.PrintPdf(50000, "{\"objectname\":\"" + title + "\",\"printername\":\"PDF\",\"defaultcopies\":1,\"papertray\":{}}", new MemoryStream(HostTools.Pdf("Statement")));

            Assert.True(printed);
            string file = HostTools.WaitForPrinted(title);
            Assert.NotNull(file);
            Assert.True(HostTools.RedPixelsOnLeftEdge(file) > 20);
        }

        /// <summary>Without a session the host still reads the ERP's tables: languages and the company's country.</summary>
        [Fact]
        public void HostReadsLanguagesAndCompanyFromTheErpTables()
        {
            NCLMetaTable.Define(new NCLMetaTable(8, "Language", new[] { new NCLMetaField(1, "Code", NavType.Code, 10), new NCLMetaField(3, "Windows Language ID", NavType.Integer) }));
            NCLMetaTable.Define(new NCLMetaTable(79, "Company Information", new[] { new NCLMetaField(1, "Primary Key", NavType.Code, 10), new NCLMetaField(36, "Country/Region Code", NavType.Code, 10) }));
            Insert(8, "DEU", 1031);
            Insert(79, "", "DE");

            var report = new Report("Report 50000", 1031, "4711", "ADMIN", "CRONUS");

            Assert.Equal(1031, report.GetLanguageID("DEU"));
            Assert.Equal(0, report.GetLanguageID("XYZ"));
            Assert.Equal("DE", report.CompanyCountryCode);
            Assert.Equal(50000, report.No);
            Assert.Equal(1031, report.Language);
            Assert.Equal("1.234,50", report.AutoFormat(1234.5m, string.Empty, 1));
        }

        private static void Insert(int tableId, params object[] values)
        {
            using (var record = new NavRecord(null, tableId, SecurityFiltering.Validated))
            {
                for (int i = 0; i < values.Length; i++)
                    record.SetFieldValue(record.MetaTable.Fields[i].FieldNo, NavValue.CreateNavValueFromObject(record.MetaTable.Fields[i], values[i]));
                record.ALInsert(DataError.TrapError);
            }
        }
    }
}
