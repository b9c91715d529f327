namespace AlveZa.ClientHelpers
{
    /// <summary>The layout helpers' base; ServerHelpers.XtraReportHelper holds them all.</summary>
    public class XtraReportHelper
    {
    }
}
