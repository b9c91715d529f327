using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using TalraRen;

namespace AlveZa
{
    public partial class BcReport
    {
        /// <summary>
        /// GroupDataProvider members over the BC JSON dataset: values come from the current row of
        /// the dataset (BCData.settingsRow), report settings from CurrReport and the report row.
        /// </summary>
        internal sealed partial class LookupCollection
        {
            private Report report;
            private string customRegion;
            private bool showFooter;
            private Dictionary<string, SheetExporter> sheetWriters = new Dictionary<string, SheetExporter>();

            private Dictionary<string, string> MultiLanguageStrings
            {
                get { return Options ?? new Dictionary<string, string>(); }
            }

            private string FormatBooleanValue(bool value)
            {
                return value.ToString(GetCulture());
            }

            /// <summary>The value of a column of the current row, formatted as the sender asked, with its type.</summary>
            private object ResolveColumn(string name, out string type, string argument)
            {
                return bcData.ResolveValueOnly(name, out type, argument, FormatBooleanValue, customRegion, GetCulture(), GetLanguageId(), MultiLanguageStrings);
            }

            /// <summary>"DataItem.Field" as the column name the dataset uses, "DataItem$Field".</summary>
            private static string ColumnName(string externalName)
            {
                return externalName.Replace('.', '$');
            }

            /// <summary>A caption the dataset sends in the report's language, or null.</summary>
            internal override string ResolveText(string text)
            {
                return bcData.GetTranslation(text);
            }

            /// <summary>The language id of a Windows language code, such as "ENU" for 1033; 0 when none matches.</summary>
            internal override int ParseInt(string text)
            {
                var culture = CultureInfo.GetCultures(CultureTypes.SpecificCultures).FirstOrDefault(c => string.Equals(c.ThreeLetterWindowsLanguageName, text, StringComparison.OrdinalIgnoreCase));
                return culture == null ? 0 : culture.LCID;
            }

            /// <summary>
            /// The licence is looked up as on a server, under the serial number the request names:
            /// without a licence for it the result is null and the message says why.
            /// </summary>
            internal override License CreateLicense(bool trial, DateTime date, string key, out string message)
            {
                return License.FindValidLicense(serverSerialNumber ?? bcData.CurrReport.SerialNumber ?? string.Empty, bcData.CurrReport.No.ToString(), maxUsers, false, date, key ?? string.Empty, out message);
            }

            /// <summary>The request page captions (true) or values (false) the report row carries.</summary>
            internal override string FormatBoolean(bool value)
            {
                object text;
                if (bcData.ReportRow != null && bcData.ReportRow.Columns.TryGetValue(value ? "RequestPageCaptions" : "RequestPageValues", out text))
                    return text as string;
                return string.Empty;
            }

            /// <summary>The name of the group field at the given index of the data item.</summary>
            internal override string PadText(string text, int length)
            {
                return GetGroupKey(text, length);
            }

            /// <summary>The layout of the dataset's report row; stage counts the steps done.</summary>
            internal override string FormatNumber(ref int value)
            {
                value++;
                var definition = bcData.GetDefinition();
                value++;
                return definition;
            }

            internal override int GetTextLength(string text)
            {
                return text == null ? 0 : text.Length;
            }

            /// <summary>An included layout the report row carries under its name, or null.</summary>
            internal override System.Xml.XmlDocument LoadXmlDocument(string path)
            {
                object encoded;
                if (bcData.ReportRow == null || !bcData.ReportRow.Columns.TryGetValue(path, out encoded) || !(encoded is string))
                    return null;
                return EncodedReportDefinition.DecodeReportDefinitionToXMLDocument((string)encoded);
            }

            internal override object ReadFieldValue(string name, out string text, string format)
            {
                return ResolveColumn(name, out text, format);
            }

            internal override object ReadFieldValueWithFlag(string name, out string text, out bool found, string format)
            {
                return bcData.ResolveValue(name, out text, format, out found, FormatBooleanValue, customRegion, GetCulture(), GetLanguageId(), MultiLanguageStrings);
            }

            internal override object GetFieldValue(string dataItemName, string fieldName)
            {
                return bcData.ReadValue(dataItemName + "$" + fieldName, out bool found, GetLanguageId(), MultiLanguageStrings);
            }

            internal override object GetFieldValueAndText(string dataItemName, string fieldName, out string text, string format)
            {
                return ResolveColumn(dataItemName + "$" + fieldName, out text, format);
            }

            /// <summary>True for a data item or a record of the dataset, whose fields are read here, not by the script.</summary>
            internal override bool IsReservedName(string name)
            {
                return bcData.dataItemsById.ContainsKey(name) || bcData.processedIds.Contains(name);
            }

            internal override object GetVariable(string name)
            {
                return bcData.ReadValue(name, out bool found, GetLanguageId(), MultiLanguageStrings);
            }

            internal override object GetVariableOrDefault(string name, string defaultValue)
            {
                var value = GetOptionalValue(name, out bool found);
                return found ? value : defaultValue;
            }

            /// <summary>The copies the request's printer settings ask for.</summary>
            internal override int GetPageCount()
            {
                var settings = bcData.CurrReport.LocalPrinterSettings;
                return settings == null || settings.Copies == 0 ? 1 : settings.Copies;
            }

            /// <summary>The company's country/region (the localization the request names).</summary>
            internal override string GetInfoText()
            {
                return bcData.CurrReport.Localization;
            }

            internal override object GetOptionalValue(string name, out bool found)
            {
                return bcData.ReadValue(name, out found, GetLanguageId(), MultiLanguageStrings);
            }

            /// <summary>The report's object number.</summary>
            public override int GetRecordCount()
            {
                return bcData.CurrReport.No;
            }

            /// <summary>
            /// The output the request asks for, in the order the printer settings hand their fields
            /// (printer, file, format, stream, preview, suppress output, printer dialog, collation,
            /// paper source, preview enabled, paper size, printer service, local settings, post
            /// processor, reason, export target): the document goes to the response stream.
            /// </summary>
            internal override bool RenderPage(ref string fileName, ref string printerName, ref OutputFormat format, ref Stream stream, ref bool preview, ref bool print, ref bool showDialog, ref int copies, ref string paperTray, bool landscape, ref PaperSize paperSize, ref string duplex, ref LocalPrinterSettings localSettings, ref ExportCallback callback, out string error, ref string options)
            {
                var kind = bcData.CurrReport.reportKind;
                if ((kind == ReportKind.Print || kind == ReportKind.PrintOnServer) && PrinterHelper.IsPrinterValid(bcData.CurrReport.PrinterName))
                    fileName = bcData.CurrReport.PrinterName;
                format = GetOutputFormat(kind);
                stream = outputStream;
                preview = kind == ReportKind.Preview;
                print = false;
                showDialog = false;
                localSettings = bcData.CurrReport.LocalPrinterSettings;
                options = bcData.renderMode;
                error = null;
                return true;
            }

            /// <summary>The report's number (the report's No).</summary>
            internal override int GetCopyCount()
            {
                return bcData.CurrReport.No;
            }

            /// <summary>The application's language (GlobalLanguage).</summary>
            internal override int GetPageWidth()
            {
                return bcData.CurrReport.GlobalLanguage;
            }

            /// <summary>The report's current language (Language).</summary>
            internal override int GetPageHeight()
            {
                return GetLanguageId();
            }

            /// <summary>Sets the current language.</summary>
            internal override void SetCopyCount(int copies)
            {
                sessionId = copies;
            }

            internal override void AttachReport(Report report)
            {
                this.report = report;
            }

            /// <summary>The address that the field group holds, formatted for the languages given.</summary>
            internal override string FormatRange(string text, string separator, int start, int length)
            {
                return bcData.FormatAddress2(ColumnName(text), separator, start, length);
            }

            /// <summary>The contact data of the referenced field group (vCard), as its English address.</summary>
            internal override string EncodeText(string text)
            {
                return bcData.FormatAddress2(ColumnName(text), " ", 1033, 1033);
            }

            internal override string DecodeText(string text)
            {
                return bcData.GetTranslation(text) ?? text;
            }

            /// <summary>The report's labels become script values, in the report's language.</summary>
            internal override void BindScriptHost(ScriptHost host, Dictionary<string, string> values)
            {
                if (values == null)
                    return;
                foreach (var label in values)
                    host.AddHostObject(ResolveText(label.Key) ?? MultiLanguageString.GetResourceML(label.Value, GetLanguageId(), bcData.CurrReport.GlobalLanguage, true), label.Key);
            }

            /// <summary>The looked-up value ("DataItem.Field" and the lookup field) the dataset carries.</summary>
            internal override string JoinText(string first, string second, bool separate)
            {
                string column = ColumnName(first);
                int separator = column.IndexOf('$');
                if (separator > 0)
                    column = column.Substring(0, separator) + "$Lookup" + column.Substring(separator);
                var value = bcData.ReadValue(column + "$" + second, out bool found, GetLanguageId(), MultiLanguageStrings);
                return found && value != null ? value.ToString() : string.Empty;
            }

            internal override IEnumerable<int> SelectIndices(string name, int[] indices)
            {
                return GetChangedIndexes(name, indices);
            }

            /// <summary>The field indexes of the named group fields of the data item.</summary>
            internal override int[] MapIndices(string name, string[] names)
            {
                var fieldIndexes = bcData.dataItemsById[name].FieldIndexes;
                if (fieldIndexes == null || names == null)
                    return new int[0];
                return names.Where(fieldIndexes.ContainsKey).Select(n => fieldIndexes[n]).ToArray();
            }

            internal override IEnumerable<int> FilterIndices(string name, int[] indices)
            {
                return GetKeyIndexes(name, indices);
            }

            /// <summary>The script object of a record of the layout: its fields in the dataset's current row.</summary>
            internal override object ApplyMetaItem(Descriptor item, Report report)
            {
                return new RecordType(bcData, item.Name + "$", bcData, ResolveColumn);
            }

            /// <summary>An amount (1) with two decimals, a unit amount (2) with up to five, else as the sender formats numbers.</summary>
            internal override string FormatDecimal(decimal value, string format, int decimals)
            {
                switch (decimals)
                {
                    case 1:
                        return bcData.CurrReport.FormatNumberWith(value, "N2");
                    case 2:
                        return bcData.CurrReport.FormatNumberWith(value, "#,##0.00###");
                    default:
                        return bcData.CurrReport.FormatNumber(value);
                }
            }

            internal override int GetLanguageId()
            {
                return sessionId;
            }

            internal override CultureInfo GetCulture()
            {
                if (customRegion != null)
                    return CultureInfo.GetCultureInfo(customRegion);
                return CultureInfo.GetCultureInfo(bcData.CurrReport.FormatLanguage != 0 ? bcData.CurrReport.FormatLanguage : GetLanguageId());
            }

            internal override TimeZoneInfo GetTimeZone()
            {
                return bcData.CurrReport.timeZoneInfo ?? TimeZoneInfo.Utc;
            }

            internal override DateTime GetToday()
            {
                return GetTime().Date;
            }

            internal override DateTime GetTime()
            {
                return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, GetTimeZone());
            }

            internal override string GetReportName()
            {
                return bcData.CurrReport.Name;
            }

            internal override string Caption()
            {
                return bcData.CurrReport.Caption;
            }

            internal override string GetCustomRegion()
            {
                return customRegion;
            }

            internal override void SetCustomRegion(string region)
            {
                customRegion = string.IsNullOrEmpty(region) ? null : region;
            }

            /// <summary>Business Central runs in the browser.</summary>
            internal override bool GetIsWindowsClient()
            {
                return false;
            }

            internal override string Client => "Web";

            /// <summary>Set by the layout (IsLoaded): filters of child rows are kept on their parents.</summary>
            internal override bool KeepParentLinks => IsLoaded;

            internal override bool EmbedFonts()
            {
                return true;
            }

            /// <summary>The dataset has no message window.</summary>
            internal override bool OnMessageDefined()
            {
                return false;
            }

            /// <summary>The dataset has no ERP triggers.</summary>
            internal override bool IsOnPreDataItemDefined()
            {
                return false;
            }

            /// <summary>The dataset sends each value's format with it (its "$Type" column), so there is no field format here.</summary>
            internal override string GetFieldFormat(string dataItemId, string fieldName)
            {
                return null;
            }

            /// <summary>The name of the data item's group field at the index.</summary>
            internal override string GetGroupKey(string dataItemId, int groupIndex)
            {
                var fieldIndexes = bcData.dataItemsById[dataItemId].FieldIndexes;
                return fieldIndexes?.FirstOrDefault(f => f.Value == groupIndex).Key;
            }

            internal override IEnumerable<int> GetTotalLevels(string dataItemId, int[] printOrders)
            {
                return GetChangedIndexes(dataItemId, printOrders);
            }

            /// <summary>The paper source of the request's printer settings; none for the first and last page.</summary>
            internal override int GetPaperSource()
            {
                var settings = bcData.CurrReport.LocalPrinterSettings;
                return settings == null ? 0 : (int)settings.PaperSourceKind;
            }

            internal override int GetFirstPagePaperSource()
            {
                return 0;
            }

            internal override int GetLastPagePaperSource()
            {
                return 0;
            }

            /// <summary>The watermark picture the report row carries under the watermark's name.</summary>
            internal override (ImageBytes image, bool initWatermarkOutsideAddPage) GetWatermarkForReport(string watermarkType)
            {
                object encoded;
                if (bcData.ReportRow != null && bcData.ReportRow.Columns.TryGetValue(watermarkType, out encoded) && !string.IsNullOrEmpty(encoded as string))
                    return ((ImageBytes)FileSignatures.FromByteArray(Convert.FromBase64String((string)encoded)), false);
                return (null, false);
            }

            internal override void SetPageData(bool showFooter)
            {
                this.showFooter = showFooter;
            }

            /// <summary>
            /// The current row into the data item's sheet of the workbook, as WriteDocument writes a
            /// whole dataset: one sheet per data item, its captions above its first row.
            /// </summary>
            internal override void SaveAsNavReport(SpreadsheetExporter exporter, string dataItemId)
            {
                var owner = (BcReport)report;
                bool first = !sheetWriters.TryGetValue(dataItemId, out var sheet);
                if (first)
                {
                    sheet = exporter.CreateSheetWriter(dataItemId, owner.LookupCaption(dataItemId));
                    sheetWriters.Add(dataItemId, sheet);
                }
                var values = new List<object>();
                var captions = new List<KeyValuePair<string, string>>();
                if (exporter.FieldNames != null && exporter.FieldNames.TryGetValue(dataItemId, out var lines))
                {
                    if (first)
                        owner.CollectCaptions(captions, dataItemId, null, lines);
                    owner.CollectValues(values, dataItemId, lines);
                }
                if (values.Count == 0)
                    return;
                if (first)
                {
                    foreach (var caption in captions)
                        sheet.MapField(caption.Key, caption.Value);
                    sheet.NextRow();
                }
                foreach (var value in values)
                    sheet.WriteCell(value, null);
                sheet.NextRow();
            }

            /// <summary>The document is in the response stream already.</summary>
            internal override void CompleteExport(string exportTarget, Stream output)
            {
                output?.Flush();
            }
        }
    }
}
