using System.IO;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Xunit;

namespace AlveZa.Core.Tests
{
    public class ExportTests
    {
        // The engine's recorded report: an endless page (height int.MaxValue) and a second page.
        const string Csv = @"PageSettings,827,2147483647,50,50,25,25,False,A4
FormatInfo
Control,Customer List,Sales,101,Body,Body1,TextBox,100,100,200,20,""Arial"",9,""Bold"",0,16777215,Near,Center,True,""Customer"",Text
Control,Customer List,Sales,101,Body,Body1,TextBox,300,100,150,20,""Arial"",9,"""",0,16777215,Far,Center,False,""1234.5,1,234.50"",Decimal
NewPage
Control,Customer List,Sales,101,Body,Body2,TextBox,100,120,200,20,""Arial"",9,"""",0,16777215,Near,Center,False,""Other"",Text
";

        static string Input()
        {
            string file = Path.Combine(Path.GetTempPath(), "alveza-export.csv");
            File.WriteAllText(file, Csv);
            return file;
        }

        [Fact]
        public void CsvDumpBecomesWorkbook()
        {
            string xlsx = Path.Combine(Path.GetTempPath(), "alveza-export.xlsx");
            new ExcelReport { InputFileName = Input(), ExcelFileName = xlsx }.Convert();

            using (var doc = SpreadsheetDocument.Open(xlsx, false))
            {
                var strings = doc.WorkbookPart.SharedStringTablePart?.SharedStringTable.Elements<SharedStringItem>().Select(s => s.InnerText).ToArray();
                var cells = doc.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<Cell>().Where(c => c.CellValue != null)
                    .ToDictionary(c => c.CellReference.Value, c => c.DataType?.Value == CellValues.SharedString ? strings[int.Parse(c.CellValue.Text)] : c.CellValue.Text);
                Assert.Equal("Customer", cells["B2"]);
                Assert.Equal(1234.5m, decimal.Parse(cells["C2"], System.Globalization.CultureInfo.InvariantCulture));
                // The endless page ends where its content ends, so the second page follows at once.
                Assert.Equal(new[] { "B2", "C2", "B4" }, cells.Keys.ToArray());
                // Only the text box that wraps gets a wrapping cell.
                var formats = doc.WorkbookPart.WorkbookStylesPart.Stylesheet.CellFormats.Elements<CellFormat>().ToArray();
                var wraps = doc.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<Cell>().Where(c => c.CellValue != null)
                    .Select(c => formats[(int)(c.StyleIndex?.Value ?? 0)].Alignment?.WrapText?.Value == true).ToArray();
                Assert.Equal(new[] { true, false, false }, wraps);
            }
        }

        [Fact]
        public void CsvDumpBecomesXml()
        {
            string xml = Path.Combine(Path.GetTempPath(), "alveza-export.xml");
            new XmlReport { InputFileName = Input(), XmlFileName = xml }.Convert();

            var controls = XDocument.Load(xml).Descendants("Control").Select(c => (string)c.Attribute("Name") + "=" + c.Value).ToArray();
            Assert.Equal(new[] { "Body1=Customer", "Body1=1234.5,1,234.50", "Body2=Other" }, controls);
        }
    }
}
