using Xunit;

namespace AlveZa.Core.Tests
{
    public class NavCaptionTests
    {
        [Fact]
        public void CaptionMLRoundTripsQuotedText()
        {
            Assert.True(NavCaption.TryParse("ENU=Amount;DAN=\"Beløb; i alt\";", out var caption));
            Assert.Equal("Beløb; i alt", caption.GetCaption("dan"));
            Assert.Equal("DAN=\"Beløb; i alt\";ENU=Amount", caption.CaptionML);
            Assert.False(NavCaption.TryParse("ENU=Amount;garbage", out _));
        }

        [Fact]
        public void GetCaptionFallsBackToDefaultThenOnlyEntry()
        {
            var caption = new NavCaption { CaptionML = "ENU=Amount;DEU=Betrag" };
            Assert.Equal("Amount", caption.GetCaption("FRA"));
            caption.CaptionML = "DEU=Betrag";
            Assert.Equal("Betrag", caption.GetCaption("FRA"));
            caption.Clear();
            Assert.Equal("", caption.GetCaption("FRA"));
        }
    }
}
