using Xunit;

namespace AlveZa.Reports.Tests
{
    /// <summary>The functions that a layout's scripts call on texts and numbers.</summary>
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

        /// <summary>Each row hands the group functions its group values in new boxes.</summary>
        [Fact]
        public void GroupFunctionsCompareGroupsByValue()
        {
            var script = new ScriptHelperFunctions(new Report("Report 50000", 1033, "4711", "ADMIN", "CRONUS"));

            Assert.True(script.CodeChanged(10000));
            Assert.False(script.CodeChanged(10000));
            Assert.True(script.IsNewPage(1, "A"));
            Assert.False(script.IsNewPage(1, new string('A', 1)));
            Assert.True(script.IsNewPage(1, "B"));
            Assert.False(script.IsShown(7));
            Assert.False(script.IsShown(7));
            Assert.False(script.IsShown(7));
            Assert.True(script.IsShown(7));
            Assert.True(script.HideRow2(5));
            Assert.True(script.HideRow2(5));
            Assert.False(script.HideRow2(5));
            Assert.Equal("Page 1", script.GetGroupPageNumber("Page ", true, 3));
            Assert.Equal("Page 2", script.GetGroupPageNumber("Page ", false, 4));
        }
    }
}
