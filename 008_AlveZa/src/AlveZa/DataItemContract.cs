namespace AlveZa
{
    /// <summary>One data item of a report's data contract (Report.Contract.DataContractClass.DataItems).</summary>
    public class DataItemContract
    {
    }

    /// <summary>The data context a running ERP report hands to NavReportContext.</summary>
    internal sealed class ReportDataContext
    {
    }
}
