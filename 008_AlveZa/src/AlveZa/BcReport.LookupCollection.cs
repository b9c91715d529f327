using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;

namespace AlveZa
{
    public partial class BcReport
    {
        /// <summary>GroupDataProvider members over the BC JSON dataset.</summary>
        internal sealed partial class LookupCollection
        {
            internal override string ResolveText(string text)
            {
                throw new NotSupportedException();
            }

            internal override int ParseInt(string text)
            {
                throw new NotSupportedException();
            }

            internal override License CreateLicense(bool trial, DateTime date, string key, out string message)
            {
                throw new NotSupportedException();
            }

            internal override string FormatBoolean(bool value)
            {
                throw new NotSupportedException();
            }

            internal override string PadText(string text, int length)
            {
                throw new NotSupportedException();
            }

            internal override string FormatNumber(ref int value)
            {
                throw new NotSupportedException();
            }

            internal override int GetTextLength(string text)
            {
                throw new NotSupportedException();
            }

            internal override System.Xml.XmlDocument LoadXmlDocument(string path)
            {
                throw new NotSupportedException();
            }

            internal override object ReadFieldValue(string name, out string text, string format)
            {
                throw new NotSupportedException();
            }

            internal override object ReadFieldValueWithFlag(string name, out string text, out bool found, string format)
            {
                throw new NotSupportedException();
            }

            internal override object GetFieldValue(string dataItemName, string fieldName)
            {
                throw new NotSupportedException();
            }

            internal override object GetFieldValueAndText(string dataItemName, string fieldName, out string text, string format)
            {
                throw new NotSupportedException();
            }

            internal override bool IsReservedName(string name)
            {
                throw new NotSupportedException();
            }

            internal override object GetVariable(string name)
            {
                throw new NotSupportedException();
            }

            internal override object GetVariableOrDefault(string name, string defaultValue)
            {
                throw new NotSupportedException();
            }

            internal override int GetPageCount()
            {
                throw new NotSupportedException();
            }

            internal override string GetInfoText()
            {
                throw new NotSupportedException();
            }

            internal override object GetOptionalValue(string name, out bool found)
            {
                throw new NotSupportedException();
            }

            public override int GetRecordCount()
            {
                throw new NotSupportedException();
            }

            internal override bool RenderPage(ref string fileName, ref string printerName, ref OutputFormat format, ref Stream stream, ref bool preview, ref bool print, ref bool showDialog, ref int copies, ref string paperTray, bool landscape, ref PaperSize paperSize, ref string duplex, ref LocalPrinterSettings localSettings, ref ExportCallback callback, out string error, ref string options)
            {
                throw new NotSupportedException();
            }

            internal override int GetCopyCount()
            {
                throw new NotSupportedException();
            }

            internal override int GetPageWidth()
            {
                throw new NotSupportedException();
            }

            internal override int GetPageHeight()
            {
                throw new NotSupportedException();
            }

            internal override void SetCopyCount(int copies)
            {
                throw new NotSupportedException();
            }

            internal override void AttachReport(Report report)
            {
                throw new NotSupportedException();
            }

            internal override string FormatRange(string text, string separator, int start, int length)
            {
                throw new NotSupportedException();
            }

            internal override string EncodeText(string text)
            {
                throw new NotSupportedException();
            }

            internal override string DecodeText(string text)
            {
                throw new NotSupportedException();
            }

            internal override void BindScriptHost(ScriptHost host, Dictionary<string, string> values)
            {
                throw new NotSupportedException();
            }

            internal override string JoinText(string first, string second, bool separate)
            {
                throw new NotSupportedException();
            }

            internal override IEnumerable<int> SelectIndices(string name, int[] indices)
            {
                throw new NotSupportedException();
            }

            internal override int[] MapIndices(string name, string[] names)
            {
                throw new NotSupportedException();
            }

            internal override IEnumerable<int> FilterIndices(string name, int[] indices)
            {
                throw new NotSupportedException();
            }

            internal override object ApplyMetaItem(Descriptor item, Report report)
            {
                throw new NotSupportedException();
            }

            internal override string FormatDecimal(decimal value, string format, int decimals)
            {
                throw new NotSupportedException();
            }

            internal override int GetLanguageId()
            {
                throw new NotSupportedException();
            }

            internal override System.Globalization.CultureInfo GetCulture()
            {
                throw new NotSupportedException();
            }

            internal override TimeZoneInfo GetTimeZone()
            {
                throw new NotSupportedException();
            }

            internal override DateTime GetToday()
            {
                throw new NotSupportedException();
            }

            internal override DateTime GetTime()
            {
                throw new NotSupportedException();
            }

            internal override string GetReportName()
            {
                throw new NotSupportedException();
            }

            internal override string Caption()
            {
                throw new NotSupportedException();
            }

            internal override string GetCustomRegion()
            {
                throw new NotSupportedException();
            }

            internal override void SetCustomRegion(string region)
            {
                throw new NotSupportedException();
            }

            internal override bool GetIsWindowsClient()
            {
                throw new NotSupportedException();
            }

            internal override string Client => throw new NotSupportedException();

            internal override bool KeepParentLinks => throw new NotSupportedException();

            internal override bool EmbedFonts()
            {
                throw new NotSupportedException();
            }

            internal override bool OnMessageDefined()
            {
                throw new NotSupportedException();
            }

            internal override bool IsOnPreDataItemDefined()
            {
                throw new NotSupportedException();
            }

            internal override string GetFieldFormat(string dataItemId, string fieldName)
            {
                throw new NotSupportedException();
            }

            internal override string GetGroupKey(string dataItemId, int groupIndex)
            {
                throw new NotSupportedException();
            }

            internal override IEnumerable<int> GetTotalLevels(string dataItemId, int[] printOrders)
            {
                throw new NotSupportedException();
            }

            internal override int GetPaperSource()
            {
                throw new NotSupportedException();
            }

            internal override int GetFirstPagePaperSource()
            {
                throw new NotSupportedException();
            }

            internal override int GetLastPagePaperSource()
            {
                throw new NotSupportedException();
            }

            internal override (ImageBytes image, bool initWatermarkOutsideAddPage) GetWatermarkForReport(string watermarkType)
            {
                throw new NotSupportedException();
            }

            internal override void SetPageData(bool showFooter)
            {
                throw new NotSupportedException();
            }

            internal override void SaveAsNavReport(SpreadsheetExporter exporter, string dataItemId)
            {
                throw new NotSupportedException();
            }

            internal override void CompleteExport(string exportTarget, Stream output)
            {
                throw new NotSupportedException();
            }
        }
    }
}
