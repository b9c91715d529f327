using System;
using System.Text.RegularExpressions;
using AlveZa.ClientHelpers;

namespace AlveZa
{
    /// <summary>
    /// One object of an ERP text export, from its "OBJECT Report 50000 Customer List" line to the
    /// closing brace (CRLF line ends).
    /// </summary>
    public partial class TextObject
    {
        /// <summary>
        /// REP: a classic report (DATAITEMS with SECTIONS); RDL: a report with an RDL layout;
        /// ALVEZA: a report already converted, whose RDL carries the AlveZa layout;
        /// PROCESSINGONLY: a report without any layout.
        /// </summary>
        public enum ReportTypes
        {
            REP,
            RDL,
            ALVEZA,
            PROCESSINGONLY,
            // The names the PowerShell module (018) and the converter program (012) use.
            ClassicReport = REP,
            RDLReport = RDL,
            AlveZaReport = ALVEZA,
            RDLProcessingOnly = PROCESSINGONLY,
            // A report whose data comes from an SQL query; the converter (012) leaves it as it is.
            SqlReport
        }

        public int No;
        public string Name;
        public string TextDefinition;
        public ReportTypes ReportType;
        public string FileName;
        public int LineNo;

        /// <summary>
        /// The AlveZa.Reports version the converted code is written for; the one the object names
        /// (in its "ALVEZA8.3.0.2873/..." version tag) or null.
        /// </summary>
        public Version TargetDllVersion;

        public TextObject(string text, int lineNo, string fileName)
        {
            TextDefinition = text;
            LineNo = lineNo;
            FileName = fileName;
            GetHeaderInformation(text.Split(new[] { "\r\n" }, StringSplitOptions.None)[0]);
            Match version = Regex.Match(text, @"ALVEZA(\d+\.\d+\.\d+\.\d+)");
            if (version.Success)
                TargetDllVersion = Version.Parse(version.Groups[1].Value);
            if (text.Contains("\r\n  DATAITEMS\r\n"))
                ReportType = ReportTypes.REP;
            else if (GetReportDefinitionBase64() != null)
                ReportType = ReportTypes.ALVEZA;
            else if (GetRdl() != null)
                ReportType = ReportTypes.RDL;
            else
                ReportType = ReportTypes.PROCESSINGONLY;
        }

        /// <summary>
        /// Reads number and name from the header line "OBJECT Report 50000 Customer List" (or the
        /// AL object's first line).
        /// </summary>
        public void GetHeaderInformation(string line)
        {
            Match al = Regex.Match(line, @"^\s*report\s+(\d+)\s+(""(?:[^""]|"""")*""|\w+)", RegexOptions.IgnoreCase);
            if (al.Success)
            {
                // An AL object: report 50000 "Customer List"
                No = int.Parse(al.Groups[1].Value);
                Name = al.Groups[2].Value.Trim('"').Replace("\"\"", "\"");
                return;
            }
            string[] header = line.Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
            No = int.Parse(header[2]);
            Name = header.Length > 3 ? header[3] : "";
        }

        /// <summary>
        /// The RDL report in the RDLDATA section (an AL object's RDLC layout); null when there is none.
        /// </summary>
        string GetRdl()
        {
            // An AL object keeps its layout in a file of its own.
            if (IsAl)
                return RdlcLayout;
            int start = TextDefinition.IndexOf("\r\n  RDLDATA");
            start = start < 0 ? -1 : TextDefinition.IndexOf("<Report", start);
            int stop = start < 0 ? -1 : TextDefinition.IndexOf("</Report>", start);
            if (stop < 0)
                return null;
            return TextDefinition.Substring(start, stop + "</Report>".Length - start);
        }

        /// <summary>
        /// The encoded layout the report's RDL carries; null when it is no AlveZa report.
        /// </summary>
        public string GetReportDefinitionBase64()
        {
            string rdl = GetRdl();
            return rdl == null ? null : new RdlReport { Rdl = rdl }.Definition?.Base64Value;
        }
    }
}
