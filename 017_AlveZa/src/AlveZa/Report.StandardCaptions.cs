namespace AlveZa
{
    public partial class Report
    {
        public partial class CurrReportStandardCaptions
        {
            ///<summary>All contents of Report.InclTax</summary>
            public string InclTax => report.Backend?.GetSetting(ResourceStrings.GetString(1812805639)) ?? report.GetResourceText(Resources2.LocalizedString07(), true);
            ///<summary>All contents of Report.ExclTax</summary>
            public string ExclTax => report.Backend?.GetSetting(ResourceStrings.GetString(1812805681)) ?? report.GetResourceText(Resources2.LocalizedString03(), true);
            ///<summary>All contents of Report.TaxAmount</summary>
            public string TaxAmount => report.Backend?.GetSetting(ResourceStrings.GetString(1812805667)) ?? report.GetResourceText(Resources2.LocalizedString12(), true);
            ///<summary>All contents of Report.YourReference</summary>
            public string YourReference => report.Backend?.GetSetting(ResourceStrings.GetString(1812805715)) ?? report.GetResourceText(Resources2.LocalizedString15(), true);
            ///<summary>All contents of Report.Filter</summary>
            public string Filter => report.Backend?.GetSetting(ResourceStrings.GetString(1812805703)) ?? report.GetResourceText(Resources2.LocalizedString04(), true);
        }
    }
}
