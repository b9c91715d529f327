using System;

namespace AlveZa
{
    /// <summary>
    /// The members of the newer converter that the PowerShell module (018) calls: the object id
    /// delta and the comment are applied when the objects are saved (TextObjectDictionary.Save),
    /// and Generate writes into the object.
    /// </summary>
    public partial class NavReportConvert
    {
        /// <summary>
        /// Reads the tables of an extension's symbols for the conversion of C/AL text to AL (see the
        /// README: that conversion is not in this build).
        /// </summary>
        public static void LoadTableSymbols(string appSymbols, TextObjectDictionary textObjects)
        {
            throw new NotSupportedException("Converting C/AL text to AL is not in this build.");
        }

        public partial class ReportDefinition
        {
            public static ReportDefinition CreateReportDefinitionForConversion(TextObject textObject, TableUtils.FieldTable NavFieldTableRef, ConversionHelper FindReplace, string NewReportDefinition, bool GetDataSetFromReport = true)
            {
                if (textObject.IsAl)
                    return AlReportDefinition.FromAlObject(textObject, NavFieldTableRef);
                return CreateReportDefinitionForConversion(textObject, NavFieldTableRef, 0, FindReplace, NewReportDefinition, GetDataSetFromReport, null);
            }

            /// <summary>
            /// Writes the converted report into textObject, which is then an AlveZa report. This
            /// build writes C/AL text in the default layout syntax; the text-to-AL, cross reference
            /// and auto format steps belong to the AL conversion.
            /// </summary>
            public string Generate(TextObject textObject, TableUtils.FieldTable NavFieldTableRef, string RequestPageOptionCaptionML, bool UseRequestPage, Utils.NavCompatibility navCompability, LayoutSyntaxType layoutSyntaxType, Version targetDllVersion, bool textScript, bool createCrossReferenceInformation, bool convertAutoFormat)
            {
                if (this is AlReportDefinition al)
                    return al.GenerateAlObject(textObject, NavFieldTableRef, navCompability, targetDllVersion);
                // CRLF, as the ERP reads object text, whatever line end AppendLine writes here.
                textObject.TextDefinition = StringHelper.FixCrLf(Generate(RequestPageOptionCaptionML, UseRequestPage, navCompability, targetDllVersion));
                textObject.ReportType = TextObject.ReportTypes.ALVEZA;
                return textObject.TextDefinition;
            }
        }
    }
}
