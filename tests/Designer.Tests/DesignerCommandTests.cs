using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using AlveZa.ClientHelpers;
using Xunit;

namespace AlveZa.Designer.Tests
{
    /// <summary>The designer's MCP commands, one group each, on the layout the fixture opened.</summary>
    [Collection("Designer")]
    public class DesignerCommandTests
    {
        private readonly DesignerFixture designer;

        public DesignerCommandTests(DesignerFixture designer)
        {
            this.designer = designer;
        }

        [Fact]
        public void DataItemsAreAddedNestedAndAsRecords()
        {
            var nested = designer.Ok("AddNestedDataItem", new { parentDataItemName = "Customer", tableName = "Cust. Ledger Entry", dataItemLink = "Customer No.=FIELD(No.)" });
            Assert.Equal("CustLedgerEntry", nested.GetProperty("bandName").GetString());
            Assert.Equal("\"Customer No.\"=FIELD(\"No.\")", nested.GetProperty("dataItemLink").GetString());
            designer.Ok("AddDataItem", new { parentDataItemName = "Customer", tableNo = 13 });

            var bands = designer.Ok("ListBands", new { }).EnumerateArray().ToList();
            Assert.Contains(bands, b => b.GetProperty("name").GetString() == "CustLedgerEntry" && b.GetProperty("depth").GetInt32() == 1);
            Assert.Contains(bands, b => b.GetProperty("name").GetString() == "SalespersonPurchaser" && b.GetProperty("depth").GetInt32() == -1);

            Assert.Equal("UnknownTable", designer.Send("AddRootDataItem", new { tableName = "No Such Table" }).ErrorCode);
            Assert.Equal("BandNotFound", designer.Send("AddNestedDataItem", new { parentDataItemName = "Nowhere", tableNo = 21 }).ErrorCode);
        }

        [Fact]
        public void ControlsArePlacedAndBound()
        {
            var label = designer.Ok("AddLabel", new { bandId = "HeaderBand1", text = "Balance", location = new { x = 700, y = 20 } });
            Assert.Equal(700, label.GetProperty("locationX").GetSingle());
            designer.Ok("AddTextBox", new { bandId = "HeaderBand1", dataItemName = "Customer", fieldName = "Name", location = new { x = 300, y = 10 } });
            var table = designer.Ok("AddTable", new { bandId = "HeaderBand1", columnBindings = new[] { new { dataItemName = "Customer", fieldName = "No." }, new { dataItemName = "Customer", fieldName = "Balance (LCY)" } } });
            Assert.Equal(2, table.GetProperty("cellNames")[0].GetArrayLength());

            string layout = designer.Ok("DescribeLayout", new { }).GetRawText();
            Assert.Contains("\"@SourceExpression\":\"Customer.Name\"", layout.Replace(" ", ""));
            Assert.Contains("\"@SourceExpression\":\"Customer.BalanceLCY\"", layout.Replace(" ", ""));
            Assert.Equal("BandNotFound", designer.Send("AddLabel", new { bandId = "NoSuchBand", text = "x" }).ErrorCode);
            Assert.Equal("UnknownField", designer.Send("AddTextBox", new { bandId = "HeaderBand1", dataItemName = "Customer", fieldName = "Colour" }).ErrorCode);
        }

        [Fact]
        public void SectionsAreAddedMovedAndRemoved()
        {
            var section = designer.Ok("AddSection", new { sectionType = "Footer", dataItemName = "Customer", printOnEveryPage = true });
            Assert.Equal("FooterBand1", section.GetProperty("name").GetString());
            Assert.True(section.GetProperty("printOnEveryPage").GetBoolean());

            designer.Ok("MoveBand", new { bandId = "FooterBand1", index = 0 });
            var bands = designer.Ok("ListBands", new { }).EnumerateArray().Select(b => b.GetProperty("name").GetString()).ToList();
            Assert.Equal("FooterBand1", bands[bands.IndexOf("Customer") + 1]);

            designer.Ok("RemoveControl", new { controlId = "FooterBand1" });
            Assert.DoesNotContain("FooterBand1", designer.Ok("ListBands", new { }).EnumerateArray().Select(b => b.GetProperty("name").GetString()));
            Assert.Equal("BandNotFound", designer.Send("RemoveControl", new { controlId = "FooterBand1" }).ErrorCode);
        }

        [Fact]
        public void PropertiesAreSetUnderTheirGridNames()
        {
            var set = designer.Ok("SetProperty", new { targetId = "label1", propertyName = "ForeColor", value = "Red" });
            Assert.Equal("ForeColor_", set.GetProperty("property").GetString());
            designer.Ok("SetProperty", new { targetId = "HeaderBand1", propertyName = "PrintOnEveryPage", value = true });
            // Setting a property on all controls reaches the controls in a data item's sections and
            // leaves the bands alone: only data items have IsVirtual.
            Assert.NotEqual(0, designer.Ok("SetPropertyOnAllControls", new { propertyName = "ForeColor_", value = "Red" }).GetProperty("appliedCount").GetInt32());
            Assert.Equal(0, designer.Ok("SetPropertyOnAllControls", new { propertyName = "IsVirtual", value = false }).GetProperty("appliedCount").GetInt32());
            Assert.Equal("UnknownField", designer.Send("SetProperty", new { targetId = "label1", propertyName = "Colour", value = "Red" }).ErrorCode);
        }

        [Fact]
        public void SavedLayoutHoldsTheChanges()
        {
            var label = designer.Ok("AddLabel", new { bandId = "HeaderBand1", text = "Saved here", location = new { x = 50, y = 30 } });
            string file = Path.Combine(designer.Folder, "saved.rdlc");
            designer.Ok("SaveReportToFile", new { filePath = file });

            var rdl = new RdlReport();
            rdl.Load(new FileInfo(file));
            var layout = XDocument.Parse(rdl.Definition.XtraReportXml);
            var saved = layout.Descendants().Single(e => (string)e.Attribute("Name") == label.GetProperty("name").GetString());
            Assert.Equal("Saved here", (string)saved.Attribute("Caption"));
            Assert.Equal("50, 30", (string)saved.Attribute("LocationFloat"));
            Assert.Equal("HeaderBand1", (string)saved.Parent.Parent.Attribute("Name"));
        }
    
        [Fact]
        public void TablesAndFieldsComeFromBusinessCentral()
        {
            using (var bc = new BusinessCentral.PrintQueueServer(0, "key"))
            {
                bc.DesignerPages["ApiSetups"] = new List<object>();
                bc.DesignerPages["Fields"] = new List<object>
                {
                    new { TableNo = 36, TableName = "Sales Header", FieldNo = 3, FieldName = "No.", Type = "Code" },
                    new { TableNo = 37, TableName = "Sales Line", FieldNo = 3, FieldName = "Document No.", Type = "Code", RelationTableNo = 36, RelationFieldNo = 3 },
                };
                string layout = Path.Combine(designer.Folder, "sales.xml");
                File.WriteAllText(layout, "<XtraReportsLayoutSerializer ControlType=\"DevExpress.XtraReports.UI.XtraReport\" Name=\"Report\" DisplayName=\"Sales\" TableDefinitions=\"" + bc.DesignerUrl + "\" />");
                designer.Ok("OpenReportFromFile", new { filePath = layout });
                try
                {
                    Assert.Equal(new[] { 36, 37 }, designer.Ok("ListTables", new { }).EnumerateArray().Select(t => t.GetProperty("tableNo").GetInt32()).OrderBy(n => n));
                    var field = designer.Ok("ListTableFields", new { tableName = "Sales Line" })[0];
                    Assert.Equal("Sales Header", field.GetProperty("relationTableName").GetString());
                    Assert.Equal("SalesHeader", designer.Ok("AddRootDataItem", new { tableNo = 36 }).GetProperty("bandName").GetString());
                }
                finally
                {
                    designer.Ok("CloseReport", new { });
                }
                Assert.Equal("Customer List", designer.Ok("ListOpenReports", new { }).EnumerateArray().Single(r => r.GetProperty("isActive").GetBoolean()).GetProperty("displayName").GetString());
            }
        }
    }
}
