/*
 * Holds page-level report settings. Margins and page size start from values passed through
 * Utils.hInch, orientation is kept as the string "false", and the base class is built with null.
 */
using System;

namespace AlveZa
{
    public class ReportProperties : PropertyClass
    {
        public float BottomMargin = Utils.hInch(2000);
        public float RightMargin;
        public float LeftMargin = Utils.hInch(2100);
        public float TopMargin = Utils.hInch(2000);
        public string Landscape = "false";
        public string PaperKind = "<default>";
        public float PageWidth = Utils.hInch(21000);
        public float PageHeight = Utils.hInch(29700);
        public string Version;
        public string DisplayName;
        public Utils.Unit ReportUnit;
        public string OnPreReportScript;
        public ReportProperties() : base(null) { }
    }
}
