using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Dynamics.Nav.Runtime;
using Microsoft.Dynamics.Nav.Types;
using Microsoft.Dynamics.Nav.Types.Metadata;

namespace AlveZa
{
    public partial class Report
    {
        /// <summary>
        /// GroupDataProvider members of the ERP host. Records are read through the ERP runtime;
        /// what only the running session knows (its report object, request page, layout and
        /// captions) comes from the objects the constructor finds by reflection, and stays at
        /// its default when no session was found.
        /// </summary>
        internal sealed partial class NavReportContext
        {
            private string objectId;
            private int languageId;
            private string serialNumber;
            private string customRegion;
            private bool showFooter = true;
            internal Report host;

            /// <summary>The context of the report the AL code creates with its object id, language and licence serial number.</summary>
            internal NavReportContext(string ObjectId, int LanguageId, string SerialNumber)
                : this()
            {
                objectId = ObjectId;
                languageId = LanguageId;
                serialNumber = SerialNumber;
            }

            /// <summary>The running ERP report's caption for a label; null when it has none.</summary>
            internal override string ResolveText(string text)
            {
                return Labels3 != null && Labels3.TryGetValue(text, out var caption) ? caption : null;
            }

            /// <summary>The Windows language id of an ERP language code (Language table, field 3); 0 for an unknown code.</summary>
            internal override int ParseInt(string text)
            {
                using (var language = new NavRecord(Owner, 8, SecurityFiltering.Validated))
                {
                    return language.ALGet(DataError.TrapError, new NavCode(10, text)) ? language.GetFieldValue(3).ToInt32() : 0;
                }
            }

            /// <summary>The licence for the server's serial number and user count; null (trial) when none is valid.</summary>
            internal override License CreateLicense(bool trial, DateTime date, string key, out string message)
            {
                var user = GetCurrentUser();
                return License.FindValidLicense(serialNumber ?? user.Item1, GetRecordCount().ToString(CultureInfo.InvariantCulture), user.Item2, trial, date, key, out message);
            }

            /// <summary>The request page options, one a line: their names, or their values.</summary>
            internal override string FormatBoolean(bool value)
            {
                return Options == null ? string.Empty : string.Join(Environment.NewLine, value ? Options.Keys : Options.Values);
            }

            /// <summary>The name of a data item's field by number (the group total field).</summary>
            internal override string PadText(string text, int length)
            {
                return GetKeyAccessor(text)?.CurrentRecord.ALFieldName(length) ?? string.Empty;
            }

            /// <summary>
            /// The layout of the running report: the definition the AL code gave the report (the
            /// session's stored layouts are reached through names the code hides). The stage is 2
            /// once the report is known.
            /// </summary>
            internal override string FormatNumber(ref int value)
            {
                if (host == null)
                    return null;
                value = 2;
                return host.errorText != string.Empty ? host.errorText : null;
            }

            internal override int GetTextLength(string text)
            {
                return text?.Length ?? 0;
            }

            /// <summary>
            /// The layout of another report (an include or master layout): the running report's
            /// own when it names itself, none otherwise, as the session's stored layouts are out of
            /// reach.
            /// </summary>
            internal override System.Xml.XmlDocument LoadXmlDocument(string path)
            {
                int stage = 0;
                string layout = path == objectId || path == GetRecordCount().ToString(CultureInfo.InvariantCulture) ? FormatNumber(ref stage) : null;
                return layout == null ? null : EncodedReportDefinition.DecodeReportDefinitionToXMLDocument(layout);
            }

            /// <summary>A dataset column's value as text; an unknown column throws.</summary>
            internal override object ReadFieldValue(string name, out string text, string format)
            {
                object value = ReadFieldValueWithFlag(name, out text, out bool found, format);
                if (!found)
                    throw new Exception(string.Format("{0} is no column of the report's dataset", name));
                return value;
            }

            internal override object ReadFieldValueWithFlag(string name, out string text, out bool found, string format)
            {
                text = null;
                found = false;
                if (!ColumnsByName.TryGetValue(name, out var column) || !TryGetColumnRecord(column, out var record))
                    return null;
                found = true;
                return FormatValue(record.CurrentRecord.GetFieldValue(column.FieldNo), name, out text, format);
            }

            internal override object GetFieldValue(string dataItemName, string fieldName)
            {
                return ReportFieldValue(GetRecordBinding(dataItemName).FindFieldValue(fieldName, false), out _);
            }

            internal override object GetFieldValueAndText(string dataItemName, string fieldName, out string text, string format)
            {
                NavRecordBase record = GetRecordBinding(dataItemName);
                NavValue value = record.FindFieldValue(fieldName, false);
                if (value.NavType == NavType.Option && format == null)
                {
                    text = typeof(string).Name;
                    return record.GetOptionCaption(fieldName);
                }
                return FormatValue(value, fieldName, out text, format);
            }

            /// <summary>True for the names of data items and record variables, whose fields the ERP holds.</summary>
            internal override bool IsReservedName(string name)
            {
                return DataSetsByName.ContainsKey(name) || DataSetEntriesByName.ContainsKey(name);
            }

            internal override object GetVariable(string name)
            {
                object value = GetOptionalValue(name, out bool found);
                if (!found)
                    throw new Exception(string.Format("{0} is no column of the report's dataset", name));
                return value;
            }

            internal override object GetVariableOrDefault(string name, string defaultValue)
            {
                return GetOptionalValue(name, out bool found) ?? (found ? null : defaultValue);
            }

            internal override int GetPageCount()
            {
                return host?.PageNo ?? 0;
            }

            /// <summary>The company's country/region code (Company Information, field 36).</summary>
            internal override string GetInfoText()
            {
                using (var company = new NavRecord(Owner, 79, SecurityFiltering.Validated))
                {
                    return company.ALGet(DataError.TrapError) ? company.GetFieldValue(36).ToString() : string.Empty;
                }
            }

            /// <summary>A dataset column's value, unformatted.</summary>
            internal override object GetOptionalValue(string name, out bool found)
            {
                found = false;
                if (!ColumnsByName.TryGetValue(name, out var column) || !TryGetColumnRecord(column, out var record))
                    return null;
                found = true;
                return ReportFieldValue(record.CurrentRecord.GetFieldValue(column.FieldNo), out _);
            }

            /// <summary>The report's object number: the running report's, or the one in the object id ("Report 50000").</summary>
            public override int GetRecordCount()
            {
                if (Owner is NavApplicationObjectBase report)
                    return report.ObjectId.ObjectNumber;
                string number = objectId == null ? null : new string(objectId.Where(char.IsDigit).ToArray());
                return int.TryParse(number, out int id) ? id : 0;
            }

            /// <summary>
            /// The output the session's request page asks for. Its objects are reached through
            /// names the code hides, so the report's own printer settings (those the AL code set)
            /// stand, and nothing is refused.
            /// </summary>
            internal override bool RenderPage(ref string fileName, ref string printerName, ref OutputFormat format, ref Stream stream, ref bool preview, ref bool print, ref bool showDialog, ref int copies, ref string paperTray, bool landscape, ref PaperSize paperSize, ref string duplex, ref LocalPrinterSettings localSettings, ref ExportCallback callback, out string error, ref string options)
            {
                error = null;
                return true;
            }

            /// <summary>The report's object number (the report's "No").</summary>
            internal override int GetCopyCount()
            {
                return GetRecordCount();
            }

            /// <summary>The session's global language: here the report's.</summary>
            internal override int GetPageWidth()
            {
                return languageId;
            }

            /// <summary>The report's language.</summary>
            internal override int GetPageHeight()
            {
                return languageId;
            }

            /// <summary>Sets the report's language.</summary>
            internal override void SetCopyCount(int copies)
            {
                languageId = copies;
            }

            /// <summary>
            /// Binds the running report's data items to the layout's: their triggers now drive the
            /// engine, and their records give the dataset columns.
            /// </summary>
            internal override void AttachReport(Report report)
            {
                host = report;
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                IEnumerable<FieldInfo> dataItemFields = Owner?.GetType().GetFields(flags).Where(field => typeof(Microsoft.Dynamics.Nav.Runtime.DataItem).IsAssignableFrom(field.FieldType)) ?? Enumerable.Empty<FieldInfo>();
                foreach (Microsoft.Dynamics.Nav.Runtime.DataItem navDataItem in dataItemFields.Select(field => field.GetValue(Owner)).OfType<Microsoft.Dynamics.Nav.Runtime.DataItem>())
                {
                    var binding = new DataItemBinding(navDataItem.MetaDataItem, navDataItem, ColumnsByName, report, navDataItem.Record);
                    DataItemBindings.Add(binding);
                    DataSetsById.Add(binding.ItemId, binding);
                }
                foreach (DataItem item in report.DataItems.Values)
                {
                    DataItemBinding binding = DataItemBindings.FirstOrDefault(b => b.ItemId == item.DataSetId);
                    if (binding != null)
                    {
                        binding.SetKeyFilter(item.DataItemId);
                        binding.DataItemDefinition = item;
                        DataSetsByName.Add(item.DataItemId, binding);
                    }
                }
            }

            /// <summary>A record's address ("DataItem.Field"), formatted for the languages given.</summary>
            internal override string FormatRange(string text, string separator, int start, int length)
            {
                string[] parts = SplitFieldPath(text);
                return GetRecordBinding(parts[0]).FormatAddress2(parts[parts.Length - 1], separator, start, length);
            }

            /// <summary>A record's contact block ("DataItem.Field"), in English.</summary>
            internal override string EncodeText(string text)
            {
                string[] parts = SplitFieldPath(text);
                return GetRecordBinding(parts[0]).BuildSchemaText(parts[parts.Length - 1], 1033);
            }

            /// <summary>The caption text of a caption class expression ("class,expression").</summary>
            internal override string DecodeText(string text)
            {
                int comma = text.IndexOf(',');
                return comma < 0 ? text : text.Substring(comma + 1);
            }

            /// <summary>The data items and record variables become script objects, and the labels script values.</summary>
            internal override void BindScriptHost(ScriptHost host, Dictionary<string, string> values)
            {
                foreach (KeyValuePair<string, NavKeyAccessor> dataSet in DataSetsByName)
                    host.AddHostObject(new FieldValuesType(dataSet.Value), dataSet.Key, false);
                if (values != null)
                    foreach (KeyValuePair<string, string> label in values)
                        host.AddHostObject(label.Value, label.Key, false);
            }

            /// <summary>The text of a record's field through its table relation ("DataItem.Field").</summary>
            internal override string JoinText(string first, string second, bool separate)
            {
                string[] parts = SplitFieldPath(first);
                return GetRecordBinding(parts[0]).GetFieldText(parts[parts.Length - 1], second, separate);
            }

            /// <summary>The fields among these that change with the data item's next record.</summary>
            internal override IEnumerable<int> SelectIndices(string name, int[] indices)
            {
                return GetKeyAccessor(name)?.EnumerateOrderedKeys(indices, true) ?? Enumerable.Empty<int>();
            }

            /// <summary>The field numbers of a data item's columns.</summary>
            internal override int[] MapIndices(string name, string[] names)
            {
                return GetKeyAccessor(name)?.FieldNumbers(names);
            }

            /// <summary>The fields among these that are part of the data item's sort key.</summary>
            internal override IEnumerable<int> FilterIndices(string name, int[] indices)
            {
                return GetKeyAccessor(name)?.EnumerateKeys(indices) ?? Enumerable.Empty<int>();
            }

            /// <summary>
            /// A record variable of the layout (table number and name): a record of that table,
            /// which scripts reach under the name.
            /// </summary>
            internal override object ApplyMetaItem(Descriptor item, Report report)
            {
                if (DataSetEntriesByName.ContainsKey(item.Name))
                    throw new Exception(string.Format("{0}: a record name must be unique in a report", item.Name));
                var record = new NavKeyAccessor(this, new NavRecord(Owner, item.Count, SecurityFiltering.Validated), item.Name);
                DataSetEntriesByName.Add(item.Name, record);
                return new FieldValuesType(record);
            }

            /// <summary>An amount as the ERP formats it: type 1 amounts, type 2 unit amounts, otherwise as it is.</summary>
            internal override string FormatDecimal(decimal value, string format, int decimals)
            {
                switch (decimals)
                {
                    case 1:
                        return value.ToString("#,##0.00", GetCulture());
                    case 2:
                        return value.ToString("#,##0.00###", GetCulture());
                    default:
                        return value.ToString(GetCulture());
                }
            }

            internal override int GetLanguageId()
            {
                return languageId;
            }

            internal override CultureInfo GetCulture()
            {
                return customRegion != null ? new CultureInfo(customRegion) : CultureInfo.GetCultureInfo(languageId);
            }

            internal override TimeZoneInfo GetTimeZone()
            {
                return TimeZoneInfo.Local;
            }

            internal override DateTime GetToday()
            {
                return DateTime.Today;
            }

            internal override DateTime GetTime()
            {
                return DateTime.Now;
            }

            /// <summary>The running report's name, else its object id.</summary>
            internal override string GetReportName()
            {
                return Title ?? objectId;
            }

            internal override string Caption()
            {
                return Caption3 ?? GetReportName();
            }

            internal override string GetCustomRegion()
            {
                return customRegion;
            }

            internal override void SetCustomRegion(string region)
            {
                customRegion = region;
            }

            /// <summary>
            /// True when the session's client is the Windows client. The client type is a session
            /// value behind hidden names, so the report runs as for a client without a preview
            /// or printer of its own.
            /// </summary>
            internal override bool GetIsWindowsClient()
            {
                return false;
            }

            internal override string Client => GetIsWindowsClient() ? "Windows" : "Web";

            internal override bool KeepParentLinks => false;

            internal override bool EmbedFonts()
            {
                return true;
            }

            /// <summary>Messages go to the client only when the session has one that shows them.</summary>
            internal override bool OnMessageDefined()
            {
                return GetIsWindowsClient();
            }

            internal override bool IsOnPreDataItemDefined()
            {
                return DataItemBindings.Any(binding => binding.PreviousPreDataItemTrigger != null);
            }

            /// <summary>No column carries a format of its own; the layout's applies.</summary>
            internal override string GetFieldFormat(string dataItemId, string fieldName)
            {
                return null;
            }

            internal override string GetGroupKey(string dataItemId, int groupIndex)
            {
                return PadText(dataItemId, groupIndex);
            }

            /// <summary>The group total fields that end with the current record.</summary>
            internal override IEnumerable<int> GetTotalLevels(string dataItemId, int[] printOrders)
            {
                return GetKeyAccessor(dataItemId)?.EnumerateOrderedKeys(printOrders, false) ?? Enumerable.Empty<int>();
            }

            /// <summary>The paper sources the request page chose: none (-1) without the session's request.</summary>
            internal override int GetPaperSource()
            {
                return -1;
            }

            internal override int GetFirstPagePaperSource()
            {
                return -1;
            }

            internal override int GetLastPagePaperSource()
            {
                return -1;
            }

            /// <summary>The watermark picture the session's report setup keeps for a type: none without the session.</summary>
            internal override (ImageBytes image, bool initWatermarkOutsideAddPage) GetWatermarkForReport(string watermarkType)
            {
                return (null, false);
            }

            internal override void SetPageData(bool showFooter)
            {
                this.showFooter = showFooter;
            }

            /// <summary>The data item's current record becomes a row of its sheet.</summary>
            internal override void SaveAsNavReport(SpreadsheetExporter exporter, string dataItemId)
            {
                List<KeyValuePair<string, string>> columns = GetColumnValues(dataItemId).ToList();
                if (!ControlBindings.TryGetValue(dataItemId, out SheetExporter sheet))
                {
                    sheet = exporter.CreateSheetWriter(dataItemId, dataItemId);
                    foreach (KeyValuePair<string, string> column in columns)
                        sheet.MapField(column.Key, column.Key);
                    ControlBindings.Add(dataItemId, sheet);
                }
                foreach (KeyValuePair<string, string> column in columns)
                    sheet.WriteCell(column.Value, null);
                sheet.NextRow();
            }

            /// <summary>The output goes to the stream the request named for it.</summary>
            internal override void CompleteExport(string exportTarget, Stream output)
            {
                if (exportTarget != null && output != null && output.CanSeek)
                {
                    output.Position = 0;
                    using (FileStream target = File.Create(exportTarget))
                        output.CopyTo(target);
                }
            }

            private static string[] SplitFieldPath(string path)
            {
                string[] parts = path.Split('.');
                if (parts.Length < 2)
                    throw new Exception(string.Format("{0} is not in the form DataItem.Field", path));
                return parts;
            }

            /// <summary>A data item or record variable by name; an unknown name throws.</summary>
            private NavRecordBase GetRecordBinding(string name)
            {
                if (DataSetsByName.TryGetValue(name, out var dataItem))
                    return dataItem;
                if (DataSetEntriesByName.TryGetValue(name, out var record))
                    return record;
                throw new Exception(string.Format("{0}: no data item or record of that name in the report", name));
            }

            private bool TryGetColumnRecord(MetaDataItemColumn column, out NavKeyAccessor record)
            {
                record = DataItemBindings.FirstOrDefault(binding => binding.Columns2.Contains(column));
                return record != null;
            }
        }
    }
}
