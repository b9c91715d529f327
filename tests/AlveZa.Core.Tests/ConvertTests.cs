using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using AlveZa.Tests;
using Xunit;

namespace AlveZa.Core.Tests
{
    public class ConvertTests
    {
        const string Table = @"OBJECT Table 18 Customer
{
  FIELDS
  {
    { 1   ;   ;No.                 ;Code20         }
    { 2   ;   ;Name                ;Text50         }
  }
}
";
        const string Report = NavObjectFiles.CustomerListReport;

        static string WriteCrLf(string name, string text)
        {
            string file = Path.Combine(Path.GetTempPath(), "alveza-convert-" + name);
            File.WriteAllText(file, text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
            return file;
        }

        class LayoutReader : XmlReportDefintion
        {
            public List<string> Read = new List<string>();
            protected override string AddDataItem(List<Property> Properties, string DataTable)
            {
                Read.Add("DataItem " + Properties.Find(p => p.Name == "DataItemId").Value + " " + Properties.Find(p => p.Name == "DataItemTable").Value);
                return base.AddDataItem(Properties, DataTable);
            }
            protected override void AddColumn(string DataItemId, List<Property> Properties)
            {
                Read.Add("Column " + Properties.Find(p => p.Name == "DataSetFieldName").Value);
            }
            protected override void AddSection(string DataItemId, string SectionId, List<Property> Properties, string XmlControls)
            {
                Read.Add("Section " + SectionId + (XmlControls.Contains("DataSetFieldName=\"No_Customer\"") ? " No_Customer" : ""));
            }
        }

        [Fact]
        public void ReportTextConvertsToLayoutThatReadsBack()
        {
            NavReportConvert.CurrentCulture = CultureInfo.CurrentCulture;
            TableUtils.FieldTable fields;
            Assert.Null(TableUtils.SetAndTestFieldWebServiceUrls(WriteCrLf("table.txt", Table), out fields));
            var report = new ObjectStorage(WriteCrLf("report.txt", Report)).TextObjects["Customer List"];
            report.TargetDllVersion = new Version(8, 3, 0, 2873);
            Assert.Equal(TextObject.ReportTypes.RDL, report.ReportType);

            var layout = NavReportConvert.ReportDefinition.GetEncodedReportDefinition(report, fields, null);

            var doc = new XmlDocument();
            doc.LoadXml(layout.XtraReportXml);
            Assert.Equal("50000", doc.DocumentElement.GetAttribute("ObjectNo"));
            var reader = new LayoutReader();
            reader.Load(doc);
            // The RDLC split: page header, the caption row as a header, the detail row as the body.
            Assert.Equal(new[] { "DataItem Customer Table18", "Section Header1", "Section Header2", "Section Body3 No_Customer", "Column No_Customer" }, reader.Read);
        }

        [Fact]
        public void ObjectFileSplitsIntoReportObjects()
        {
            string file = WriteCrLf("objects.txt", Table + Report + Report.Replace("50000 Customer List", "50001 Customer Top"));
            var storage = new ObjectStorage(file);

            Assert.Equal(new[] { "Customer List", "Customer Top" }, storage.TextObjects.Keys.ToArray());
            Assert.Equal(50001, storage.TextObjects["Customer Top"].No);
            storage.SaveAsSeparateFiles(Path.Combine(Path.GetTempPath(), "alveza-split.txt"));
            Assert.StartsWith("OBJECT Report 50001 Customer Top\r\n{", File.ReadAllText(Path.Combine(Path.GetTempPath(), "alveza-split50001.txt")));
        }

        [Fact]
        public void ReplaceFileRewritesCodeAndLayout()
        {
            var hints = new ConversionHelper(WriteCrLf("replace.txt", @"REPLACE
FROM Foo := 1;
TO Foo := 2;
ALVEZA
DELETE Cell2 Cell1
ATTRIBUTE Cell1 ForeColor=Red
"));
            Assert.Equal("Foo := 2; ReportAlveZa.ShowOutput", hints.CurrReportToNew("Foo := 1; CurrReport.SHOWOUTPUT", TextObject.ReportTypes.REP));

            var layout = hints.UpdateAlveZaReport("<Cells><Item1 Name=\"Cell1\" Weight=\"0.5\" /><Item2 Name=\"Cell2\" Weight=\"0.25\" /></Cells>");
            Assert.Equal("<Cells><Item1 Name=\"Cell1\" Weight=\"0.75\" ForeColor=\"Red\" /></Cells>", layout);
        }
    }
}
