using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace AlveZa.Reports.Tests
{
    public class ReportServiceLoadTests
    {
        /// <summary>The report service (013) loads the engine from its file and creates AlveZa.Report by name.</summary>
        [Fact]
        public void ReportIsCreatedFromTheEngineFileAndKnowsItsVersion()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlveZa.Reports.8.3.0.2873.dll");
            var engine = Assembly.LoadFile(path);
            engine.GetType("AlveZa.Report").GetField("UsesEmbededDll").SetValue(null, true);

            var report = engine.CreateInstance("AlveZa.Report");

            Assert.NotNull(report);
            Assert.Equal("8.3.0.2873", report.GetType().GetProperty("MyFileVersion").GetValue(report));
        }
    }
}
