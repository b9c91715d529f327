using System.IO;
using Xunit;

namespace AlveZa.Reports.Tests
{
    /// <summary>Files the engine writes and reads beside a report run: its debug trace and page watermarks.</summary>
    public class ReportFileTests
    {
        /// <summary>Debug output switched on gets a trace file of its own, and a closed trace makes way for a new one.</summary>
        [Fact]
        public void DebugTraceIsWrittenToAFileOfItsOwn()
        {
            var debug = new Report("Report 50000", 1033, "4711", "ADMIN", "CRONUS").Debug;

            debug.ShowOutput = true;
            string trace = debug.OutputFileName;
            debug.Write("Step", "one");
            debug.Close();
            debug.OutputFileName = Path.GetTempFileName();
            debug.Close();

            Assert.Contains("<Step>one</Step>", File.ReadAllText(trace));
        }

        /// <summary>A watermark in big-endian TIFF ("MM", 0, 42) is taken as an image.</summary>
        [Fact]
        public void BigEndianTiffWatermarkIsAnImage()
        {
            var report = new Report("Report 50000", 1033, "4711", "ADMIN", "CRONUS");

            Assert.Null(Record.Exception(() => report.LoadWatermark(1, new MemoryStream(new byte[] { 77, 77, 0, 42, 0, 0, 0, 8 }))));
        }
    }
}
