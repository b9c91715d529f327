using System;
using System.Collections.Generic;
using System.Xml;

namespace AlveZa
{
    /// <summary>
    /// The members of the newer converter that the designer's save paths call (see the README: the
    /// layout generation for Business Central is not in this build yet).
    /// </summary>
    public partial class NavReportConvert
    {
        public static void SaveToAl(TableUtils.FieldTable fieldTable, string fileName, Version targetDllVersion, TextObject textObject, Utils.NavCompatibility navCompatibility, LayoutSyntaxType layoutSyntaxType, int nextExtensionObjectId)
        {
            throw new NotSupportedException("Converting a report to AL is not in this build.");
        }

        public partial class ReportDefinition
        {
            public static void SaveAlveZaReport(TextObject textObject, byte[] definition, string fieldWebServiceUrl, Utils.NavCompatibility navCompatibility, LayoutSyntaxType layoutSyntaxType, Version targetDllVersion)
            {
                SaveAlveZaReport(textObject, definition, fieldWebServiceUrl, navCompatibility, targetDllVersion);
            }

            /// <summary>The source expression of each dataset field the layout's data item columns name.</summary>
            public static Dictionary<string, string> GetCrossReference(string layoutXml, TableUtils.FieldTable fieldTable, Utils.NavCompatibility navCompatibility, Version targetDllVersion)
            {
                var result = new Dictionary<string, string>();
                var doc = new XmlDocument();
                doc.LoadXml(layoutXml.Substring(layoutXml.IndexOf("<XtraReportsLayoutSerializer")));
                foreach (XmlElement column in doc.SelectNodes("//Columns/*[@DataSetFieldName and @SourceExpr]"))
                    result[column.GetAttribute("DataSetFieldName")] = column.GetAttribute("SourceExpr");
                return result;
            }

            public static GeneratedLayout SaveAlveZaLayout(string layoutXml, TableUtils.FieldTable fieldTable, Utils.NavCompatibility navCompatibility, Version targetDllVersion)
            {
                throw new NotSupportedException("Generating a Business Central layout is not in this build.");
            }
        }

        /// <summary>A layout generated for Business Central.</summary>
        public class GeneratedLayout
        {
            public string Layout;
            public string Generated;
            public string BuiltInFooter;
        }

        public static class AlReportDefinition
        {
            public static byte[] CreateWordLayout(string layout, string generated, string builtInFooter)
            {
                throw new NotSupportedException("Word layouts are not in this build.");
            }

            public static byte[] CreateExcelLayout(string layout, string generated, byte[] xlsx, int dataItemId)
            {
                throw new NotSupportedException("Excel layouts are not in this build.");
            }

            public static string CreateRdlcLayout(string layout, string generated)
            {
                throw new NotSupportedException("RDLC layouts for Business Central are not in this build.");
            }
        }
    }
}
