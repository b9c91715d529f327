using System;
using System.IO;
using AlveZa.ClientHelpers;
using Xunit;

namespace AlveZa.Core.Tests
{
    public class ReportDefinitionTests
    {
        [Fact]
        public void EncodedLayoutRoundTrips()
        {
            const string xml = "<XtraReportsLayoutSerializer DisplayName=\"Kundenübersicht\" />";
            var encoded = EncodedReportDefinition.Encode(xml);

            // An Int32 length of the UTF-8 layout, then its Deflate data.
            Assert.Equal(System.Text.Encoding.UTF8.GetByteCount(xml), BitConverter.ToInt32(Convert.FromBase64String(encoded.Base64Value), 0));
            Assert.Equal(xml, EncodedReportDefinition.Decode(encoded.Base64Value));
            Assert.Equal("Kundenübersicht", EncodedReportDefinition.DecodeReportDefinitionToXMLDocument(encoded.Base64Value).DocumentElement.GetAttribute("DisplayName"));
        }

        [Fact]
        public void CreatedRdlIsAnAlveZaReport()
        {
            var file = new FileInfo(Path.Combine(Path.GetTempPath(), "alveza-report.rdl"));
            var layout = EncodedReportDefinition.Encode("<XtraReportsLayoutSerializer />");
            new RdlReport { Rdl = RdlReport.CreateRdl(layout, Utils.NavCompatibility.NAV2013) }.Save(file);

            var rdl = new RdlReport();
            rdl.Load(file);
            Assert.True(rdl.IsAlveZaReport);
            Assert.Equal("<XtraReportsLayoutSerializer />", rdl.Definition.XtraReportXml);
            Assert.Contains("reporting/2008/01/reportdefinition", rdl.Rdl);
            Assert.False(new RdlReport { Rdl = "<Report xmlns=\"http://schemas.microsoft.com/sqlserver/reporting/2010/01/reportdefinition\"><Width>1in</Width></Report>" }.IsAlveZaReport);
        }
    }
}
