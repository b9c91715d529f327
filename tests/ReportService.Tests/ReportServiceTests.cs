using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace ReportService.Tests
{
    [Collection("Report service")]
    public class ReportServiceTests
    {
        private readonly ReportServiceFixture service;

        public ReportServiceTests(ReportServiceFixture service)
        {
            this.service = service;
        }

        private int ReportRequests() => int.Parse(Regex.Match(service.Status(), "Report requests</th><td>(\\d+)<").Groups[1].Value);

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
            var reply = service.Post(Datasets.Dataset("Default").ToString());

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
