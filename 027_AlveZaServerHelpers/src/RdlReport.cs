/*
 * Wraps an XtraReport as an RDL report: the layout is always encoded, then either passed to
 * CreateRdl or kept next to the report's stored RDL.
 */
using DevExpress.XtraReports.UI;

namespace AlveZa.ServerHelpers
{
    public class RdlReport : ClientHelpers.RdlReport
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public RdlReport() { }

        /// <summary>
        /// Creates from a report layout
        /// </summary>
        /// <param name="report"></param>
        public RdlReport(XtraReport report)
        {
            var definition = XtraReportHelper.EncodeXtraReport(report);

            // Definition is only set when stored RDL is reused.
            if (string.IsNullOrEmpty(report.OriginalRdlDefinition))
            {
                Rdl = CreateRdl(definition, report.NavCompatibility);
            }
            else
            {
                Rdl = report.OriginalRdlDefinition;
                Definition = definition;
            }
        }
    }
}
