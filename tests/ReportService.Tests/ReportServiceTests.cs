using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using AlveZa;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ReportService.Tests
{
    public class ReportServiceTests : IClassFixture<ReportServiceFixture>
    {
        private readonly ReportServiceFixture service;

        public ReportServiceTests(ReportServiceFixture service)
        {
            this.service = service;
        }

        private int ReportRequests() => int.Parse(Regex.Match(service.Status(), "Report requests</th><td>(\\d+)<").Groups[1].Value);

        /// <summary>
        /// A BC dataset as the engine reads it: CurrReport, then the report row carrying the layout
        /// (deflated, base64) and the formats, then the rows of the data item Customer.
        /// </summary>
        private static string Dataset(string action)
        {
            var layout = EncodedReportDefinition.Encode("<Report><ReportStructure><Record naam=\"18\" caption=\"Customer\"/></ReportStructure>" +
                "<CustomLabels><Label caption=\"ENU=Customer List\"/></CustomLabels></Report>").Base64Value;
            var rows = new JArray(new JObject { ["Report"] = new JObject { ["AppLayout"] = layout, ["DateFormat"] = "mm/dd/yyyy", ["DecimalFormat"] = "1,111.11", ["TimeFormat"] = "hh:mm:ss" } });
            foreach (var (no, name) in new[] { ("10000", "Adatum Corporation"), ("20000", "Trey Research"), ("30000", "School of Fine Art") })
                rows.Add(new JObject { ["Customer"] = new JObject { ["Customer$No"] = no, ["Customer$Name"] = name, ["Customer$Balance"] = 100.5m } });
            return new JObject
            {
                ["CurrReport"] = new JObject { ["Version"] = 2, ["Name"] = "Customer List", ["Caption"] = "Customer List", ["No"] = 50100, ["ReportAction"] = action, ["GlobalLanguage"] = 1033, ["FormatLanguage"] = 1033, ["CompanyName"] = "CRONUS", ["UserId"] = "ADMIN", ["TimeZone"] = "UTC" },
                ["DataSet"] = rows
            }.ToString();
        }

        [Fact]
        public void StatusPageShowsTheVersionAndCountsReportRequests()
        {
            Assert.Contains("<tr><th>Version</th><td>8.3.0.2873</td></tr>", service.Status());
            int before = ReportRequests();

            service.Post("{}");

            Assert.Equal(before + 1, ReportRequests());
        }

        /// <summary>
        /// The dataset goes through the engine as far as the layout's data items: their names are
        /// hidden strings, so the layout declares none, the engine drops the rows as rows of data
        /// items it does not know and ends with its "No data found". The request is listed under
        /// the report's name and action.
        /// </summary>
        [Fact]
        public void DatasetRowsOfDataItemsTheLayoutLacksEndInNoDataFound()
        {
            var reply = service.Post(Dataset("Default"));

            Assert.Equal(218, (int)reply.StatusCode);
            Assert.Contains("\n\nNo data found", reply.Content.ReadAsStringAsync().Result);
            Assert.Contains("<tr><td>Customer List</td><td>CreatePdf</td>", service.Status());
        }

        [Fact]
        public void BodyThatIsNotADatasetGets218TheMessageAndADebugFile()
        {
            var reply = service.Post("this is not a dataset");

            Assert.Equal(218, (int)reply.StatusCode);
            var message = reply.Content.ReadAsStringAsync().Result;
            Assert.StartsWith("The report generation encountered a problem. Please contact your Business Central Partner for help.", message);
            Assert.Contains("A debug file was written on the report service machine:", message);
            var debugFile = message.Split('\n').Last();
            Assert.EndsWith(".bin", debugFile);
            Assert.Equal("this is not a dataset", File.ReadAllText(debugFile));
        }
    }
}
