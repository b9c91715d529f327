using System.Drawing.Printing;
using Xunit;

namespace AlveZa.Core.Tests
{
    public class CoreHelperTests
    {
        [Fact]
        public void WrapTextInsertsSoftHyphensForRegionalLanguage()
        {
            // 3079 (German, Austria) uses the German word list.
            Assert.Equal("Zeilen\u00ADrabatt\u00AD", WordWrap.WrapText("Zeilenrabatt", 3079));
            Assert.Equal("Zeilenrabatt", WordWrap.WrapText("Zeilenrabatt", 1036));
        }

        [Fact]
        public void PaperLookupByKindAndName()
        {
            Assert.Equal(PaperKind.Prc16K, Paper.GetPaperSizeByKindName("prc16k").Kind);
            Assert.Equal(827, Paper.GetPaperSizeByPaperName("A4").Width);
            Assert.Equal(826.77f, Utils.hInch(21000), 2);
        }
    }
}
