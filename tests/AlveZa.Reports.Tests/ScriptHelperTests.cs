using Xunit;

namespace AlveZa.Reports.Tests
{
    /// <summary>The functions that a layout's scripts call on texts and numbers.</summary>
    [Collection("ERP host")]
    public class ScriptHelperTests
    {
        [Fact]
        public void TextAndNumberFunctionsWorkOnTheSideTheyName()
        {
            var script = new ScriptHelperFunctions(new Report("Report 50000", 1033, "4711", "ADMIN", "CRONUS"));

            Assert.Equal("  ab", script.TrimEnd("  ab  "));
            Assert.Equal("ab  ", script.TrimStart("  ab  "));
            Assert.Equal("cd", script.CalcRight("ab-cd", "-"));
            Assert.Equal("cd", script.CalcRight("-cd", "-"));
            Assert.Equal(3, script.Round(2.7));
        }
    }
}
