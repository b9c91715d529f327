using System;
using SolroNor.CommandLine;
using Xunit;

namespace AlveZa.Core.Tests
{
    public class ParserTests
    {
        [Fact]
        public void SplitsAtFirstEqualsAndFoldsCase()
        {
            var result = Parser.Parse(new[] { "File=a=b.xml", "Session" }, false);
            Assert.Equal("a=b.xml", result["file"]);
            Assert.Equal("", result["session"]);
        }

        [Fact]
        public void RepeatedKeyThrowsAfterCaseFolding()
        {
            Assert.Throws<ArgumentException>(() => Parser.Parse(new[] { "/V=1", "/v=2" }, false));
            Assert.Equal(2, Parser.Parse(new[] { "/V=1", "/v=2" }, true).Count);
        }
    }
}
