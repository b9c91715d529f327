using Xunit;

namespace AlveZa.Reports.Tests
{
    /// <summary>The formats that a BC dataset sends with its report row.</summary>
    public class BcFormatTests
    {
        [Fact]
        public void DateFormatKeepsTheYear()
        {
            var values = new BcReport.BCData.CurrReportValues { DateFormat = "mm/dd/yyyy" };

            Assert.EndsWith("/yyyy", values.DateFormat);
        }
    }
}
