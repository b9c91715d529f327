using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Cmdlets.Tests
{
    /// <summary>
    /// The module's cmdlets as pwsh runs them: Import-Module on the built DLL, then the cmdlets.
    /// </summary>
    public class CmdletsTests
    {
        static readonly string Module = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "AlveZa.Cmdlets", new DirectoryInfo(AppContext.BaseDirectory).Name, "AlveZa.Cmdlets.dll"));

        readonly string folder = Directory.CreateTempSubdirectory("alveza-cmdlets").FullName;

        const string Untranslated = @"OBJECT Report 50000 Customer List
{
  PROPERTIES
  {
    CaptionML=ENU=Customer List;
  }
  CODE
  {
    VAR
      Text000@1000 : TextConst 'ENU=No data';

    BEGIN
    END.
  }
}
";

        const string Xliff = @"<?xml version=""1.0"" encoding=""utf-8""?>
<xliff version=""1.2"" xmlns=""urn:oasis:names:tc:xliff:document:1.2"">
  <file datatype=""xml"" source-language=""en-US"" target-language=""en-US"" original=""App"">
    <body><group id=""body"">
      <trans-unit id=""Report 1 - Property 2879900210""><source>Customer List</source></trans-unit>
    </group></body>
  </file>
</xliff>
";

        const string Table = @"OBJECT Table 18 Customer
{
  FIELDS
  {
    { 1   ;   ;No.                 ;Code20         }
  }
}
";

        string Write(string name, string text)
        {
            string file = Path.Combine(folder, name);
            File.WriteAllText(file, text.Replace("\r\n", "\n").Replace("\n", "\r\n"), Encoding.ASCII);
            return file;
        }

        /// <summary>
        /// Runs the script, $d naming the test's folder; the errors it wrote.
        /// </summary>
        ErrorRecord[] Run(string script)
        {
            using var ps = PowerShell.Create(InitialSessionState.CreateDefault2());
            ps.AddScript($"Import-Module '{Module}'; $d = '{folder}'\n" + script).Invoke();
            return ps.Streams.Error.ToArray();
        }

        [Fact]
        public void CaptionsGoToExcelAndJsonAndBackIntoTxtAndXlf()
        {
            Write("translated.txt", Untranslated.Replace("CaptionML=ENU=Customer List;", "CaptionML=[ENU=Customer List;DEU=Debitorenliste];")
                .Replace("'ENU=No data'", "'DEU=Keine Daten;ENU=No data'"));
            Write("report.txt", Untranslated);
            Write("App.xlf", Xliff);

            var errors = Run(@"Invoke-ExportTranslationFromTxtToExcel -FromTxt $d/translated.txt -ToExcel $d/captions.xlsx
Invoke-ImportTranslationFromExcelToTxt -FromTxt $d/report.txt -FromExcel $d/captions.xlsx -ToTxt $d/report.deu.txt
Invoke-ExportTranslationFromTxtToJson -FromTxt $d/translated.txt -ToJson $d/captions.json
Invoke-ImportTranslationFromJsonToXlf -FromXlf $d/App.xlf -FromJson $d/captions.json -ToXlf $d/App.xlf");

            Assert.True(errors.Length == 0, string.Join("\n", errors.Select(e => e.ToString())));
            string txt = File.ReadAllText(Path.Combine(folder, "report.deu.txt"));
            Assert.Contains("CaptionML=[ENU=Customer List;\r\n               DEU=Debitorenliste];", txt);
            Assert.Contains("TextConst 'ENU=No data;\r\n" + new string(' ', 32) + "DEU=Keine Daten';", txt);
            Assert.Contains("<source>Customer List</source><target state=\"translated\">Debitorenliste</target>", File.ReadAllText(Path.Combine(folder, "App-de-DE.xlf")));
        }

        [Fact]
        public void MissingInputFileIsWrittenAsError()
        {
            var error = Assert.Single(Run("Invoke-ExportTranslationFromTxtToJson -FromTxt $d/missing.txt -ToJson $d/out.json"));

            Assert.Equal("AlveZaETL,AlveZa.ExportTranslationFromTxtToJson", error.FullyQualifiedErrorId);
            Assert.Equal(ErrorCategory.InvalidArgument, error.CategoryInfo.Category);
            Assert.Equal($"File {folder}/missing.txt not found!", error.Exception.Message);
            Assert.False(File.Exists(Path.Combine(folder, "out.json")));
        }
    

        [Fact]
        public void ReportConvertsToAlveZaReportWithItsLayout()
        {
            Write("table.txt", Table);
            Write("report.txt", AlveZa.Tests.NavObjectFiles.CustomerListReport);
            // The same table as an extension's symbols.
            using (var app = ZipFile.Open(Path.Combine(folder, "table.app"), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(app.CreateEntry("SymbolReference.json").Open()))
                writer.Write(@"{""Tables"":[{""Id"":18,""Name"":""Customer"",""Fields"":[{""Id"":1,""Name"":""No."",""TypeDefinition"":{""Name"":""Code""}}]}]}");

            // The .app first: the session's first convert reads it.
            foreach (string tables in new[] { "table.app", "table.txt" })
            {
                var errors = Run($"Invoke-ReportsAlveZaConvert -TableDefinitions $d/{tables} -NavCompatibility Nav2017 -Path $d/report.txt -Destination $d/converted.txt -ObjectIdDelta 50000 -Comment 'AlveZa.Reports - #'");

                Assert.True(errors.Length == 0, string.Join("\n", errors.Select(e => e.ToString())));
                string text = File.ReadAllText(Path.Combine(folder, "converted.txt"));
                Assert.StartsWith("OBJECT Report 100000 Customer List(50000)\r\n{", text);
                Assert.Contains("\r\n      AlveZa.Reports - 50000\r\n    }\r\n    END.", text);
                // The layout travels in the RDL: base64 of its length and the deflated XML.
                byte[] layout = Convert.FromBase64String(Regex.Match(text, "<Name>AlveZaDefinition</Name><Value>(.*?)</Value>").Groups[1].Value);
                using var xml = new StreamReader(new DeflateStream(new MemoryStream(layout, 4, layout.Length - 4), CompressionMode.Decompress));
                Assert.Contains("DataSetFieldName=\"No_Customer\"", xml.ReadToEnd());
            }
        }

        [Fact]
        public void PdfBecomesTestDataByLineAndFont()
        {
            string content = "BT /F2 14 Tf 1 0 0 1 72 800 Tm (Invoice 1001) Tj /F1 10 Tf 1 0 0 1 72 770 Tm (Customer) Tj 1 0 0 1 200 770 Tm (Total 1234.50) Tj ET";
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R /F2 6 0 R >> >> >>",
                $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold >>",
                "<< /Title (Invoice 1001) >>",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = objects.Select((o, i) => { int at = pdf.Length; pdf.Append($"{i + 1} 0 obj\n{o}\nendobj\n"); return at; }).ToList();
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n").Append(string.Concat(offsets.Select(o => $"{o:D10} 00000 n \n")));
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R /Info 7 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            File.WriteAllText(Path.Combine(folder, "invoice.pdf"), pdf.ToString());

            var errors = Run("[AlveZa.PdfCompare]::Pdf2TestData([IO.FileInfo]\"$d/invoice.pdf\", [IO.FileInfo]\"$d/invoice.json\")");

            Assert.Empty(errors);
            var data = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "invoice.json"))).RootElement;
            Assert.Equal("Invoice 1001", data.GetProperty("title").GetString());
            var lines = data.GetProperty("pages")[0].GetProperty("lines").EnumerateArray().Select(l => l.GetProperty("fontSize").GetString() + "|" + l.GetProperty("line").GetString());
            // One space per half font size of distance from the left edge and between words.
            Assert.Equal(new[] { "14@Helvetica-Bold|          Invoice 1001", "10@Helvetica|              Customer                 Total 1234.50" }, lines);
        }
    }
}
