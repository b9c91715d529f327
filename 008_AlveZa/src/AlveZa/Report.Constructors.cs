using System.Collections.Generic;

namespace AlveZa
{
    public partial class Report
    {
        /// <summary>Column of a BC dataset row that holds the language the field values are shown in.</summary>
        internal const string FieldViewLanguageId = "FieldViewLanguageId";

        /// <summary>Where LoadReportXml did not find a master margins layout or master script.</summary>
        private const string MasterLayout = "MasterMarginsLayout";
        private const string MasterScript = "OnPreReportMasterScript";

        /// <summary>Options of a frame that runs through several sections, which is split into lines.</summary>
        private static class allTokens
        {
            /// <summary>The frame's sides, under the key LoadItems gives them.</summary>
            internal static readonly string DataItemControlNameProperty = StringLookup.gp(1335173970);
            internal const string InvisibleProperty = PropertyName.BackTransparent;
        }

        private static class em
        {
            /// <summary>Spaces in the side list, which the comma split would keep.</summary>
            internal const string TextfieldItem = " ";
        }

        /// <summary>
        /// An engine bound to a data provider: the running ERP report (NavReportContext) or a BC
        /// JSON dataset (BcReport.LookupCollection). A leading "Report " is not part of the name.
        /// </summary>
        internal Report(string ObjectId, int LanguageId, string SerialNumber, string UserId, string CompanyName, GroupDataProvider env)
            : this()
        {
            Env = env;
            sessionNo = LanguageId;
            Printer = new AlveZaPrinterSettings(ObjectId != null && ObjectId.StartsWith("Report ") && ObjectId.Length > 7 ? ObjectId.Substring(7) : ObjectId);
            Printer.FontOptions = env;
            SetUserId(UserId);
            SetCompanyName(CompanyName);
            StandardCaptions = new CurrReportStandardCaptions(this);
            InitClient();
        }

        /// <summary>An engine for a layout given as its definition, with no ERP report behind it.</summary>
        public Report(string reportDefinition)
            : this()
        {
            Printer = new AlveZaPrinterSettings(string.Empty);
            Definition = reportDefinition;
            InitClient();
        }

        /// <summary>
        /// Creates no provider, printer settings or designer link (013 creates one this way to
        /// load the assembly); members that use them need one of the other constructors.
        /// </summary>
        public Report()
        {
            dataItemStore = new ReportDataItems();
            debugHost = new Debugger();
        }

        public partial class AlveZaPrinterSettings
        {
            internal AlveZaPrinterSettings(string reportName)
            {
                ReportName = reportName;
                PageLinks = new List<ReportImageInfo>();
                TagRegions = new List<PdfUaTagging.PdfUaTagRegion>();
                fontHelper = new FontHelper();
                scaleFactor = 1f;
                copyCount = 1;
                duplexValue = "Default";
            }
        }
    }
}
