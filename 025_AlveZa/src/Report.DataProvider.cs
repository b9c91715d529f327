/*
 * Reads report definitions, print settings, captions and field values from the host report
 * runtime, mostly by looking up members by name through reflection with broad binding flags.
 * GetReportContent turns a report id into a number and fetches layout text, and
 * TryLoadPrintSettings fills the caller's ref parameters and the shared fields ReportNo, ReportId,
 * ReportName, Metadata, CachedMethod, Arguments and context. BindDataItems fills DataItems and
 * DataItemsByName, and TryGetFieldCaption walks DataItems to resolve column captions. Field values
 * go from GetRecordFieldValue through ConvertFieldValue or ReadFieldValue into FormatValue or
 * ToClrValue. Most lookups assume NavReport and Service are set and that the named members exist
 * on the runtime types.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Dynamics.Nav.Runtime;
using Microsoft.Dynamics.Nav.Types;
using Microsoft.Dynamics.Nav.Types.Metadata;

namespace AlveZa
{
    public partial class Report
    {
        internal sealed partial class DataProvider
        {
            /// <summary>
            /// Returns the layout definition text for a report id. A numeric string is used
            /// directly as the report number, and any other string is looked up in a system table.
            /// On the invoke path, a false result or any exception gives null. On the layouts path,
            /// exceptions from the reflection calls reach the caller.
            /// </summary>
            internal string GetReportContent(string reportId)
            {
                int reportNo;
                // Example: "50100" parses to 50100 and skips the lookup, while a name such as
                // "Customer List" goes through the record query below.
                if (!int.TryParse(reportId, out reportNo)) {
                    // The record on table 2000000001 is opened with validated security filtering,
                    // and the using block disposes it as soon as the number has been read.
                    using (NavRecord record = new NavRecord(
                               (ITreeObject) NavReport, 2000000001, SecurityFiltering.Validated)) {
                        // The first key's first two fields get the filters: the first is set to 3
                        // and the second to the id string itself.
                        var keyFields = record.MetaTable.GetKeyByIndex(1).KeyFieldsList;
                        // Makes key 1 the current key so FindFirst works in that key's order with
                        // the two ranges applied.
                        record.ALCurrentKeyIndex = 1;
                        NavValue typeValue = NavValue.CreateNavValueFromObject(keyFields[0], 3);
                        NavValue nameValue = NavValue.CreateNavValueFromObject(keyFields[1], reportId);
                        record.ALSetRange(keyFields[0].FieldNo, typeValue);
                        record.ALSetRange(keyFields[1].FieldNo, nameValue);
                        record.ALFindFirst();
                        // Field number 3 of the found record supplies the report number used by
                        // both branches below.
                        reportNo = record.GetFieldValue(3).ToInt32();
                    }
                }

                // Giving exact parameter types selects the overload that takes DataError, int and
                // NavInStream. If the runtime has no such overload, GetMethod returns null and the
                // layouts branch runs instead.
                Type[] parameterTypes =
                {typeof(DataError), typeof(int), typeof(NavInStream)}; // specific method with the int param
                MethodInfo downloadMethod = ReportRuntimeType.GetMethod("DownloadAdditionalReportDefinition", parameterTypes);
                if (downloadMethod != null) {
                    // The stream starts empty and is passed in the argument array for the static
                    // method to fill.
                    NavInStream inStream = NavInStream.Default((ITreeObject) NavReport);
                    object[] arguments = new object[] {DataError.ThrowError, reportNo, inStream};
                    try {
                        // The static method is invoked with a null target, and its bool result
                        // tells whether content was written. The position is reset to 0 so
                        // ReadToEnd reads from the start and not from where writing ended.
                        if ((bool) downloadMethod.Invoke(null, arguments)) {
                            inStream.InternalStream.Position = 0;
                            // Disposing the StreamReader also closes the underlying stream, so the
                            // stream is not used after this return.
                            using (var reader = new StreamReader(inStream.InternalStream)) {
                                return reader.ReadToEnd();
                            }
                        }
                    }
                    catch { }
                }
                else {
                    // NavDatabase is read from Service whether it is public or not, instance or
                    // static.
                    var database = (NavDatabase) Service.GetType().GetProperty("NavDatabase", BindingFlags.Instance
                                                                                  | BindingFlags.Static
                                                                                  | BindingFlags.Public
                                                                                  | BindingFlags.NonPublic
                                                                                  | BindingFlags.FlattenHierarchy)
                        .GetValue(Service, null);
                    // RendererLayouts is looked up on the database object first, and on Service
                    // when the database type has no such property.
                    var layoutsProperty = database.GetType().GetProperty("RendererLayouts");
                    object layouts;
                    if (layoutsProperty == null) {
                        layoutsProperty = Service.GetType().GetProperty("RendererLayouts");
                        layouts = layoutsProperty.GetValue(Service);
                    }
                    else {
                        layouts = layoutsProperty.GetValue(database);
                    }

                    // The layouts collection's Get method is called with the report number, its
                    // result is cast to MetaReport, and that object's Data bytes are decoded as
                    // UTF-8 text.
                    var metaReport = (MetaReport) layouts.GetType().GetMethod("Get").Invoke(layouts, new object[] {reportNo});

                    var data = (byte[]) metaReport.GetType().GetProperty("Data").GetValue(metaReport);
                    return Encoding.UTF8.GetString(data);
                }
                return null;
            }

            /// <summary>
            /// Takes the text from GetStringProperty and returns only the part that
            /// ExtractInnerContent cuts out of it, or null.
            /// </summary>
            internal string GetDefaultContent()
            {
                string content = GetStringProperty();
                return ExtractInnerContent(content);
            }

            /// <summary>
            /// Finds the first occurrence of the marker text, then searches for a double quote
            /// starting 13 characters past the marker's start, and returns the text between those
            /// two points. Example: a marker at index 10 starts the quote search at 23, and a quote
            /// at 40 gives the 17 characters from 23 to 39. Null or empty input, a missing marker
            /// and a missing quote all give null.
            /// </summary>
            internal string ExtractInnerContent(string content)
            {
                if (string.IsNullOrEmpty(content)) {
                    return null;
                }

                int start;
                if ((start = content.IndexOf("handlerCaptionsFunctionName")) >= 0) {
                    int end;
                    if ((end = content.IndexOf("\"", start + 13)) >= 0) {
                        start += 13;
                        return content.Substring(start, end - start);
                    }
                }

                return null;
            }

            /// <summary>
            /// Reads the nullable int property FormLCID from NavReport through the report runtime
            /// type and returns -1 when it is null. Unlike ReadNestedInt, no exception is caught
            /// here, so a missing property ends in an exception for the caller.
            /// </summary>
            public int ReadFirstPageNumber()
            {
                System.Nullable<int> value = (System.Nullable<int>) ReportRuntimeType
                    .GetProperty("FormLCID",
                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)
                    .GetValue(NavReport);
                if (value == null)
                    return -1;
                return value.Value;
            }

            /// <summary>
            /// Same pattern as ReadFirstPageNumber, but reads FormatLCID and returns -1 when it is
            /// null.
            /// </summary>
            public int ReadLastPageNumber()
            {
                System.Nullable<int> value = (System.Nullable<int>) ReportRuntimeType
                    .GetProperty("FormatLCID",
                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)
                    .GetValue(NavReport);
                if (value == null)
                    return -1;
                return value.Value;
            }

            /// <summary>
            /// Same pattern again, but reads ExternalLCID and returns -1 when it is null.
            /// </summary>
            public int ReadNumberOfCopies()
            {
                System.Nullable<int> value = (System.Nullable<int>) ReportRuntimeType
                    .GetProperty("ExternalLCID",
                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)
                    .GetValue(NavReport);
                if (value == null)
                    return -1;
                return value.Value;
            }

            /// <summary>
            /// Reads Code from NavReport's ServerReportObject. Returns 0 when NavReport is null or
            /// when any step fails, for example a missing property or a Code that is not an int.
            /// </summary>
            public int ReadNestedInt()
            {
                if (NavReport != null) {
                    try {
                        var serverReportObject = NavReport.GetType().GetProperty("ServerReportObject",
                            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy).GetValue(NavReport);
                        return (int) serverReportObject.GetType().GetProperty("Code",
                            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy).GetValue(serverReportObject);
                    }
                    catch { }
                }

                return 0;
            }

            /// <summary>
            /// Returns PreviewModeDisabled from NavReport, and returns true when NavReport is null
            /// or the read fails for any reason.
            /// </summary>
            internal bool ReadBoolPropertyOrTrue()
            {
                if (NavReport != null) {
                    try {
                        return (bool) ReportRuntimeType
                            .GetProperty("PreviewModeDisabled",
                                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)
                            .GetValue(NavReport, null);
                    }
                    catch { }
                }

                return true;
            }

            internal bool ShouldShowPrintStatus()
            {
                // Direct cast, so this throws if NavReport is not the runtime NavReport type.
                return ((NavReport) NavReport).ShowPrintStatus;
            }

            /// <summary>
            /// Fills the caller's ref parameters that describe output format, request data and
            /// preview, and sets the shared fields used by later lookups. Returns true once all
            /// settings are read. Returns false when NavReport is null, when ShowOutput, SaveAsPdf
            /// or PdfToPrinter is missing, or when an exception occurs and cachedPath is null. If
            /// cachedPath is set, any exception is replaced by one whose message is cachedPath.
            /// Some ref values, such as layoutVersion, may already be changed when false is
            /// returned.
            /// </summary>
            internal bool TryLoadPrintSettings(ref string requestString, ref string requestPageXml, ref ExportFormat format,
                ref Stream dataStream, ref bool useXmlRequest, ref bool pdfToPrinter,
                ref bool showPreview, ref int layoutVersion, ref string frRequestXml, bool useRequestString)
            {
                if (NavReport != null) {
                    try {
                        NavReport.GetType().GetField("sortCodeunit",
                            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                        // ReportNo is taken from ServerReportObject.Code, the same value
                        // ReadNestedInt returns.
                        var serverReportObject = NavReport.GetType()
                            .GetProperty("ServerReportObject", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                                                               BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)
                            .GetValue(NavReport);

                        ReportNo = (int) serverReportObject.GetType()
                            .GetProperty("Code", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)
                            .GetValue(serverReportObject);
                        // ExecutionHandler is tried first and NavDatabase second. The object found
                        // supplies ExecutionLanguageID for ReportId and ExecutionCompany for
                        // ReportName.
                        var executionProperty = Service.GetType().GetProperty("ExecutionHandler",
                            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                        if (executionProperty == null)
                            executionProperty = Service.GetType().GetProperty("NavDatabase", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                                                                         BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                        if (executionProperty != null) {
                            var execution = executionProperty.GetValue(Service, null);
                            var languageProperty = execution.GetType().GetProperty("ExecutionLanguageID", BindingFlags.Instance |
                                                                                     BindingFlags.Static |
                                                                                     BindingFlags.Public |
                                                                                     BindingFlags.NonPublic |
                                                                                     BindingFlags.FlattenHierarchy);
                            ReportId = (string) languageProperty.GetValue(execution);

                            var companyProperty = execution.GetType().GetProperty("ExecutionCompany",
                                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                            ReportName = (string) companyProperty.GetValue(execution);

                            // MetadataContext is read from Service when Service has it, and
                            // otherwise from the execution object. If neither has it, Metadata
                            // keeps whatever value it had before.
                            var metadataProperty = Service.GetType().GetProperty("MetadataContext",
                                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                            if (metadataProperty == null) {
                                var executionMetadataProperty = execution.GetType().GetProperty("MetadataContext",
                                    BindingFlags.Instance | BindingFlags.Static |
                                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                                if (executionMetadataProperty != null) {
                                    Metadata = (NCLMetadata) executionMetadataProperty.GetValue(execution);
                                }
                            }
                            else {
                                Metadata = (NCLMetadata) metadataProperty.GetValue(Service);
                            }

                            // CachedMethod is the exact Get(int) when it exists, and in that case
                            // Arguments is left untouched.
                            CachedMethod = Metadata.GetType().GetMethod("Get", new[] {typeof(int)});
                            // Find Get-method with default parameters if needed
                            if (CachedMethod == null) {
                                // Fallback: the first Get overload whose second parameter is
                                // optional is used. Arguments is then sized to the parameter
                                // count, with Type.Missing from index 1 on and index 0 left for
                                // the caller. Example: Get(int id, bool x = false) gives an
                                // Arguments array of length 2 holding null and Type.Missing.
                                foreach (var method in
                                    Metadata.GetType().GetMethods())
                                    if (method.Name == "Get") {
                                        var parameters = method.GetParameters();
                                        // The Length == 1 test comes first, so parameters[1] is
                                        // read only when a second parameter exists.
                                        if (parameters.Length == 1 || parameters[1].IsOptional) {
                                            CachedMethod = method;
                                            if (parameters.Length > 1) {
                                                Arguments = new object[parameters.Length];
                                                for (var index = 1; index < parameters.Length; index++) Arguments[index] = Type.Missing;
                                            }

                                            break;
                                        }
                                    }
                            }
                        }

                        // Note which member each variable holds: requestStringProperty holds
                        // PdfToPrinter, pdfToPrinterProperty holds IsXmlPort, and previewProperty
                        // holds RequestXmlString.
                        var requestXmlField = ReportRuntimeType.GetField("frRequestXml",
                            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                        var showOutputProperty = ReportRuntimeType.GetProperty("ShowOutput",
                            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                        var saveAsPdfProperty = ReportRuntimeType.GetProperty("SaveAsPdf",
                            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                        ReportRuntimeType.GetProperty("PreviewModeDisabled",
                            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                        var requestStringProperty = ReportRuntimeType.GetProperty("PdfToPrinter",
                            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);

                        var pdfToPrinterProperty = ReportRuntimeType.GetProperty("IsXmlPort",
                            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                        var previewProperty = ReportRuntimeType.GetProperty("RequestXmlString",
                            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);

                        // If the rdlcFileContent field exists, its value becomes context and
                        // layoutVersion is 2015. Otherwise layoutVersion is 2013 and context keeps
                        // its earlier value. context is read again when showPreview is computed.
                        var layoutField = ReportRuntimeType.GetField("rdlcFileContent",
                            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                        if (layoutField != null) {
                            context = (LayoutKind) layoutField.GetValue(NavReport);
                            layoutVersion = 2015;
                        }
                        else {
                            layoutVersion = 2013;
                        }

                        // Returns before any further reads if one of the three required properties
                        // is missing. layoutVersion has already been written by this point.
                        if (showOutputProperty == null || saveAsPdfProperty == null || requestStringProperty == null)
                            return false;

                        if (requestXmlField != null)
                            frRequestXml = (string) requestXmlField.GetValue(NavReport);

                        // A request XML containing useCommitTable="true" forces no export format,
                        // the XML request, no preview and no printing, and ShowOutput is not
                        // consulted at all.
                        if (frRequestXml != null && frRequestXml.Contains("useCommitTable=\"true\"")) {
                            format = ExportFormat.None;
                            useXmlRequest = true;
                            showPreview = false;
                            pdfToPrinter = false;
                        }
                        else {
                            // ShowOutput is mapped so that PdfPreview becomes None and PdfPrint
                            // becomes PDF, and every other value passes through unchanged.
                            format = (ExportFormat) showOutputProperty.GetValue(NavReport, null);

                            if (format == ExportFormat.PdfPreview) {
                                format = ExportFormat.None;
                            }
                            else if (format == ExportFormat.PdfPrint) {
                                format = ExportFormat.PDF;
                            }

                            var previewEnabled = (bool) previewProperty.GetValue(NavReport, null);
                            useXmlRequest = (bool) saveAsPdfProperty.GetValue(NavReport, null);
                            // Example: previewEnabled true, ShowOutput PdfPreview (now None), a
                            // non-Word context and useXmlRequest false give showPreview true.
                            // Changing any one of these gives false.
                            showPreview = previewEnabled && format == ExportFormat.None && context != LayoutKind.Word && !useXmlRequest;
                            pdfToPrinter = (bool) pdfToPrinterProperty.GetValue(NavReport, null);
                        }

                        // A null request text becomes empty, so the comparisons with string.Empty
                        // below hold for both cases.
                        var requestText = (string) requestStringProperty.GetValue(NavReport, null);
                        if (requestText == null) {
                            requestText = string.Empty;
                        }

                        // The request page decides the format only when the XML request is not
                        // used. A record-type page supplies ReturnAs, its XML and optional bytes.
                        // A page- or layout-type page forces Xml and supplies a data file.
                        // Otherwise the request text is kept when the format is None.
                        if (!useXmlRequest) {
                            var requestPageProperty = ReportRuntimeType.GetProperty("RequestPage",
                                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                            var requestPage = requestPageProperty.GetValue(NavReport, null);
                            // For a record-type request page, the format comes from ReturnAs, and
                            // the stream comes from the Bytes object's ReadOnlyStream when both
                            // Bytes and its value exist.
                            if (RecordRuntimeType.IsInstanceOfType(requestPage)) {
                                PropertyInfo returnAsProperty = RecordRuntimeType.GetProperty("ReturnAs",
                                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                                format = (ExportFormat) returnAsProperty.GetValue(requestPage, null);

                                var requestXmlStringProperty = RecordRuntimeType.GetProperty("RequestXmlString",
                                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                                requestPageXml = (string) requestXmlStringProperty.GetValue(requestPage, null);

                                var bytesProperty = RecordRuntimeType.GetProperty("Bytes",
                                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                                if (bytesProperty != null) {
                                    var bytes = bytesProperty.GetValue(requestPage, null);
                                    if (bytes != null) {
                                        var streamProperty = FilterRuntimeType.GetProperty("ReadOnlyStream",
                                            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                                        dataStream = (Stream) streamProperty.GetValue(bytes, null);
                                    }
                                }
                            }
                            else if (PageRuntimeType != null && PageRuntimeType.IsInstanceOfType(requestPage)
                                     || LayoutRuntimeType != null && LayoutRuntimeType.IsInstanceOfType(requestPage)) {
                                format = ExportFormat.Xml; // always XML
                                // When PageRuntimeType is set, its RequestXmlString property is
                                // used even if the page matched only LayoutRuntimeType. The same
                                // preference applies to ControlRuntimeType over SectionRuntimeType
                                // for dataFile.
                                var requestXmlStringProperty = PageRuntimeType != null
                                    ? PageRuntimeType.GetProperty("RequestXmlString",
                                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)
                                    : LayoutRuntimeType.GetProperty("RequestXmlString",
                                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                                requestPageXml = (string) requestXmlStringProperty.GetValue(requestPage,
                                    null);

                                var dataFileField = ControlRuntimeType != null
                                    ? ControlRuntimeType.GetField("dataFile",
                                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)
                                    : SectionRuntimeType.GetField("dataFile",
                                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                                if (dataFileField != null) {
                                    var dataFile = dataFileField.GetValue(requestPage);
                                    if (dataFile != null) {
                                        var streamProperty = FilterRuntimeType.GetProperty("ReadOnlyStream",
                                            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                                        dataStream = (Stream) streamProperty.GetValue(dataFile, null);
                                    }
                                }
                            }
                            else if (format == ExportFormat.None && requestText != string.Empty) {
                                requestString = requestText;
                            }
                        }
                        else if (useRequestString && format == ExportFormat.None && requestText != string.Empty) {
                            requestString = requestText;
                        }

                        // For every format except Xml, the request page options are copied into
                        // RequestPage, and the result of the copy is not checked.
                        if (format != ExportFormat.Xml)
                            TryCopyValueProperty();

                        return true;
                    }
                    catch {
                        // Any exception is swallowed into a false result unless cachedPath holds a
                        // message to rethrow with.
                        if (cachedPath != null) {
                            throw new Exception(cachedPath);
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Builds a DataItem2 for each runtime data item, keyed by its metadata Id, then links
            /// report data items by DataSetId and indexes them by DataItemId. Dictionary.Add throws
            /// on a repeated Id or DataItemId. Report data items with no matching runtime Id are
            /// skipped.
            /// </summary>
            internal void BindDataItems(Report report)
            {
                // NavReport is cast to DataItemIterator, and MetaDataItem and Record are read from
                // each item through reflection on the runtime DataItem type.
                foreach (Microsoft.Dynamics.Nav.Runtime.DataItem navDataItem in ((DataItemIterator) NavReport).DataItems) {
                    var metaDataItem = (MetaDataItem) typeof(Microsoft.Dynamics.Nav.Runtime.DataItem)
                        .GetProperty("MetaDataItem", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)
                        .GetValue(navDataItem, null);
                    var record = (NavRecord) typeof(Microsoft.Dynamics.Nav.Runtime.DataItem).GetProperty("Record", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)
                        .GetValue(navDataItem, null);
                    DataItems.Add(metaDataItem.Id, new DataItem2(metaDataItem.Id, navDataItem, columnsByName, report, record));
                }

                foreach (Report.DataItem item in report.dataItems.Values) {
                    DataItem2 dataItem;
                    if (DataItems.TryGetValue((int) item.DataSetId, out dataItem)) {
                        dataItem.SetGroupValue(item.DataItemId);
                        DataItemsByName.Add(item.DataItemId, dataItem);
                    }
                }
            }

            /// <summary>
            /// The path is split on dots, the first segment names the data item and the last names
            /// the field, and middle segments are ignored. Example: "Customer.Address.Name"
            /// resolves "Name" on "Customer". A path with no dot throws the formatted error.
            /// </summary>
            internal string GetLocalizedCaption(string fieldPath, string format, int first, int second)
            {
                string[] parts = fieldPath.Split('.');
                if (parts.Length < 2) {
                    throw new Exception(string.Format(Strings
                        .Bcl20_0_whichIsNotInTheCorrectFormatDataItemNameHash1StringNameDevelope, fieldPath));
                }

                return GetDataItemOrElement(parts[0]).FormatFullName(parts[parts.Length - 1], format, first, second);
            }

            internal string GetEnglishCaption(string fieldPath)
            {
                string[] parts = fieldPath.Split('.');
                if (parts.Length < 2) {
                    throw new Exception(string.Format(Strings
                        .Bcl20_0_whichIsNotInTheCorrectFormatDataItemNameHash1StringNameDevelope, fieldPath));
                }

                // Same path rules as GetLocalizedCaption, with the fixed argument 1033 passed to
                // FormatPostalAddress.
                return GetDataItemOrElement(parts[0]).FormatPostalAddress(parts[parts.Length - 1], 1033);
            }

            internal string GetCaptionByCulture(string fieldPath, string format, bool flag)
            {
                string[] parts = fieldPath.Split('.');
                if (parts.Length < 2) {
                    throw new Exception(string.Format(Strings
                        .Bcl20_0_whichIsNotInTheCorrectFormatDataItemNameHash1StringNameDevelope, fieldPath));
                }

                // Same path rules again, with format and flag passed on to GetFieldLookupText.
                return GetDataItemOrElement(parts[0]).GetFieldLookupText(parts[parts.Length - 1], format, flag);
            }

            /// <summary>
            /// Copies the value of ReportRequestPageOptions into RequestPage on NavReport. Returns
            /// true after the copy, and false when either property is missing or any step throws.
            /// </summary>
            internal bool TryCopyValueProperty()
            {
                try {
                    PropertyInfo requestPageProperty = ReportRuntimeType.GetProperty("RequestPage",
                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                    ReportRuntimeType.GetProperties(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                                                    BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                    PropertyInfo optionsProperty = ReportRuntimeType.GetProperty("ReportRequestPageOptions",
                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                    if (requestPageProperty != null && optionsProperty != null) {
                        object options = optionsProperty.GetValue(NavReport, null);
                        requestPageProperty.SetValue(NavReport, options, null);
                        return true;
                    }
                }
                catch { }

                return false;
            }

            /// <summary>
            /// Looks the method up by name on the report runtime type, then on TableRuntimeType,
            /// and invokes it on NavReport. If neither type has the method, a formatted not-found
            /// error is thrown.
            /// </summary>
            private object InvokeReportMethod(string methodName, object[] arguments)
            {
                MethodInfo method = ReportRuntimeType.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                if (method == null) {
                    method = TableRuntimeType.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                }

                if (method != null) {
                    return method.Invoke(NavReport, arguments);
                }
                else {
                    throw new Exception(string.Format(Strings._0MethodNotFound, methodName));
                }
            }

            /// <summary>
            /// Names ending in "DefinitionPackage" whose stem is a known column get the column's
            /// field caption, for example "AmountDefinitionPackage" with stem "Amount". Every other
            /// name is looked up in the report's userCultureCaptions for the current language.
            /// Returns false with a null caption when nothing matches.
            /// </summary>
            internal bool TryGetFieldCaption(string name, out string caption)
            {
                if (name.EndsWith("DefinitionPackage") &&
                    columnsByName.TryGetValue(name.Substring(0, name.Length - "DefinitionPackage".Length), out var column)) {
                    // A FieldNo of -1 means the column comes from a source expression over a
                    // record variable. Every field of NavReport holding a NavRecordHandle is
                    // tried, and a prefix matches if it is the table name or the field name
                    // followed by a dot. Throws if no field matches.
                    if (column.FieldNo == -1) {
                        foreach (var field in NavReport.GetType().GetFields(
                                     BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)) {
                            var handle = field.GetValue(NavReport) as NavRecordHandle;
                            if (column.SourceExpression.StartsWith(handle?.Target?.ALTableName + ".") ||
                                handle != null && column.SourceExpression.StartsWith(
                                    field.Name + ".")) // the part before the dot can either be the name of the variable or the name of the table (backwards compatability).
                            {
                                // Example: SourceExpression "Customer.Name" with table name
                                // "Customer" gives prefixLength 8, so "Name" is looked up by name
                                // in that table's metadata.
                                var prefixLength = column.SourceExpression.StartsWith(handle.Target.ALTableName + ".")
                                    ? handle.Target.ALTableName.Length
                                    : field.Name.Length;
                                caption = handle.Target.MetaTable
                                    .GetFieldByName(
                                        column.SourceExpression.Substring(prefixLength + 1))
                                    .FieldCaption;
                                return true;
                            }
                        }

                        throw new Exception(
                            $@"Caption field {name} not found/cannot be loaded");
                    }

                    // DataSetIndex counts columns across all data items in DataItems order, and
                    // offset is the number of columns before the current item. Example: items with
                    // 3 and 4 columns and DataSetIndex 5: the first item fails since 0+3 is not
                    // above 5, offset becomes 3, and the second item checks Columns[2] by name.
                    var offset = 0;
                    foreach (var dataItem in DataItems.Values) {
                        if (offset + dataItem.Columns.Count > column.DataSetIndex && dataItem.Columns[column.DataSetIndex - offset].Name == column.Name) {
                            caption = dataItem.Record.MetaTable.GetFieldByNo(column.FieldNo).FieldCaption;
                            return true;
                        }

                        offset += dataItem.Columns.Count;
                    }
                }
                else {
                    // The caption entry is chosen by GetLanguageId. true is returned once the name
                    // is present, even if that language gives no value.
                    var captions =
                        (Dictionary<string, NCLCaptionStrings>) ReportRuntimeType
                            .GetField("userCultureCaptions",
                                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)
                            .GetValue(NavReport);
                    if (captions.TryGetValue(name, out var captionStrings)) {
                        caption = (string) captionStrings.GetValueOrDefault(GetLanguageId());
                        return true;
                    }
                }

                caption = null;
                return false;
            }

            /// <summary>
            /// Wraps GetValue and turns a not-found result into an exception that names the field.
            /// </summary>
            internal object GetValueOrThrow(string name, out string typeName, string format)
            {
                bool found;
                object value = this.GetValue(name, out typeName, out found, format);
                if (found) {
                    return value;
                }

                throw new Exception(string.Format(Strings
                    .AlveZa0ThatIsMarkedInTheReportAsBeingCaptionFieldThroughLongerCiFunctionAndCannotBeLoaded, name));
            }

            /// <summary>
            /// Resolves the data item or element by name and throws if none exists. The cached
            /// field value and its caption path come from GetFieldValueCached, which receives
            /// NavReport.
            /// </summary>
            internal NavValue GetRecordFieldValue(string dataItemName, string fieldName, out DataItemBase record, out string captionPath)
            {
                record = GetDataItemOrElement(dataItemName);
                if (record == null) {
                    throw new Exception(string.Format(Strings.AlveZa0ForTheReportOrDataItemNameBRecordNotFound, dataItemName));
                }

                return record.GetFieldValueCached(NavReport, fieldName, out captionPath);
            }

            /// <summary>
            /// When no format is given, a caption path exists and ServiceHandle is set, tries to
            /// get a locale-formatted string through the runtime's wrapper. BLOB, ObscureFieldType
            /// and AggregateFieldType values skip this step. If it does not return, MediaSet values
            /// give their option caption and every other value goes to FormatValue.
            /// </summary>
            internal object ConvertFieldValue(string dataItemName, string fieldName, out string typeName, string format)
            {
                NavValue value = this.GetRecordFieldValue(dataItemName, fieldName, out var record, out var captionPath);
                try {
                    if (format == null) {
                        if (captionPath != null) {
                            if (ServiceHandle != null) {
                                if (!value.NavType.Equals(NavType.BLOB)) {
                                    if (value.NavType.ToString() != "ObscureFieldType") {
                                        if (value.NavType.ToString() != "AggregateFieldType") {
                                            object[] wrapArguments = new object[] {value};
                                            // WrapNavValueHandle is a static non-public method
                                            // found through MetaDataRuntimeType, and a null type,
                                            // a missing method or a null result all skip
                                            // formatting.
                                            var wrapper = MetaDataRuntimeType?.GetMethod("WrapNavValueHandle", BindingFlags.NonPublic | BindingFlags.Static)?
                                                .Invoke(null, wrapArguments);
                                            if (wrapper != null) {
                                                var parameterTypes = new Type[] {
                                                    typeof(NavValue), typeof(int), typeof(string), ServiceHandle.GetType()
                                                };
                                                // The overload is matched by exact signature:
                                                // NavValue, int, string and the runtime type of
                                                // ServiceHandle.
                                                MethodInfo formatMethod = wrapper.GetType().GetMethod("GetFormattedFieldValue",
                                                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, parameterTypes, null);
                                                if (formatMethod != null) {
                                                    // Example: a caption path "Customer.Name.Label" is
                                                    // passed as "Customer.Name". Replace removes every
                                                    // ".Label" occurrence, not just the last one.
                                                    var formatArguments = new object[] {value, 0, captionPath.Replace(".Label", string.Empty), ServiceHandle};

                                                    typeName = value.NavType.ToString();
                                                    return (string) formatMethod.Invoke(wrapper, formatArguments);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception exception) {
                    // A failure is logged only while errorLogged is true, and the flag is then
                    // cleared, so later failures are not logged again until it is set elsewhere.
                    // Either way, the code falls back to the plain value.
                    if (errorLogged) {
                        Report.WriteEventLog(
                            $"Could not locale formatted value: {exception.Message}{exception.InnerException?.Message ?? string.Empty}",
                            EventLogEntryType.Warning, 17);
                        errorLogged = false;
                    }
                }

                if (value.NavType == NavType.MediaSet) {
                    typeName = Strings.Text;
                    return record.GetOptionCaption(fieldName);
                }

                return this.FormatValue(value, fieldName, out typeName, format);
            }

            /// <summary>
            /// Unformatted variant of ConvertFieldValue: MediaSet values give their option caption,
            /// and all others go through ToClrValue with the type discarded.
            /// </summary>
            internal object ReadFieldValue(string dataItemName, string fieldName)
            {
                Type valueType;
                var value = this.GetRecordFieldValue(dataItemName, fieldName, out var record, out _);
                if (value.NavType == NavType.MediaSet) {
                    valueType = typeof(string);
                    return record.GetOptionCaption(fieldName);
                }

                return this.ToClrValue(value, out valueType);
            }

            /// <summary>
            /// Converts a field value to a CLR object and reports its type. A null ClientObject
            /// gives a null value and a null type. Types without their own case return a string
            /// with valueType string.
            /// </summary>
            internal object ToClrValue(NavValue value, out Type valueType)
            {
                object clientObject = value.ClientObject;
                if (clientObject != null) {
                    NavType navType = value.NavType;
                    valueType = typeof(string);
                    switch (navType) {
                        case NavType.Date:
                        // Zero or empty dates give default(DateTime). Otherwise the components are
                        // copied to millisecond precision and labelled Utc without any time-zone
                        // conversion, so ticks below a millisecond are dropped.
                        case NavType.Datetime: {
                            valueType = typeof(DateTime);
                            if (value.IsZeroOrEmpty) {
                                return new DateTime();
                            }

                            DateTime dateTime = value.ToDateTime();
                            return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute,
                                dateTime.Second, dateTime.Millisecond, DateTimeKind.Utc);
                        }
                        case NavType.BLOB: {
                            // Only in-memory BLOBs are decoded, and the result's runtime type
                            // becomes valueType. Others return an empty string typed as string.
                            if (((NavBLOB) value).IsInMemory) {
                                object decoded = DecodeBlob((byte[]) clientObject);
                                valueType = decoded.GetType();
                                return decoded;
                            }

                            return string.Empty;
                        }
                        // Options return their text with valueType still string.
                        case NavType.Option: {
                            return value.ToString();
                        }
                        case NavType.Time: {
                            valueType = typeof(DateTime);
                            if (value.IsZeroOrEmpty) {
                                return new DateTime();
                            }

                            // Time values return the client-local value, and zero or empty times
                            // give default(DateTime).
                            return ((NavDateTime) value).ClientLocalValue;
                        }
                        case NavType.Decimal: {
                            valueType = typeof(decimal);
                            // This is an unboxing cast, so it requires ClientObject to be a boxed
                            // decimal.
                            return (decimal) clientObject;
                        }
                        case NavType.Integer: {
                            valueType = typeof(int);
                            return value.ToInt32();
                        }
                        case NavType.Boolean: {
                            valueType = typeof(bool);
                            return value.ToBoolean();
                        }
                        case NavType.Byte: {
                            valueType = typeof(byte);
                            return value.ToByte();
                        }
                        case NavType.GUID: {
                            valueType = typeof(Guid);
                            return value.ToGuid();
                        }
                        default: {
                            if (value.NavType.ToString() == "ObscureFieldType" ||
                                value.NavType.ToString() == "AggregateFieldType") {
                                // For these two type names, the referenced document bytes are
                                // fetched and decoded to set valueType.
                                object decoded = DecodeBlob(this.GetDocumentBytesByGuid(value));
                                valueType = decoded.GetType();
                            }

                            return clientObject.ToString();
                        }
                    }
                }
                else {
                    valueType = null;
                    return null;
                }
            }

            /// <summary>
            /// Same as GetValueOrThrow, but without a format or type name.
            /// </summary>
            internal object GetRequiredValue(string name)
            {
                bool found;
                object value = this.GetValue(name, out found);
                if (found) {
                    return value;
                }

                throw new Exception(string.Format(Strings
                    .AlveZa0ThatIsMarkedInTheReportAsBeingCaptionFieldThroughLongerCiFunctionAndCannotBeLoaded, name));
            }

            /// <summary>
            /// Finds the BLOB id, then reads its bytes through the report runtime's
            /// GetBLOBFieldByBlobId on NavReport. For ObscureFieldType the id is the first GUID in
            /// the list and an empty list gives null, while every other type converts the value
            /// itself to a Guid.
            /// </summary>
            internal byte[] GetDocumentBytesByGuid(NavValue value)
            {
                Guid blobId;
                if (value.NavType.ToString() == "ObscureFieldType") {
                    var guids = (IList<Guid>) value.GetType().GetMethod("_GetGuidList", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)
                        .Invoke(value, null);
                    if (guids.Count == 0)
                        return null;
                    blobId = guids[0];
                }
                else {
                    blobId = value.ToGuid();
                }

                object[] arguments = new object[] {blobId};
                return (byte[]) ReportRuntimeType.GetMethod("GetBLOBFieldByBlobId", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)
                    .Invoke(NavReport, arguments);
            }

            /// <summary>
            /// Reads a named property from the host's execution context. With ClientRuntimeType
            /// set, the chain is Service.ExecutionContext and then the property. Otherwise it is
            /// Service's executionContext field, then MetadataContext, then Metadata, then the
            /// property. A missing member anywhere in the chain throws.
            /// </summary>
            private object ReadHostProperty(string propertyName)
            {
                object executionContext;
                if (ClientRuntimeType != null) {
                    executionContext = ClientRuntimeType.GetProperty("ExecutionContext", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                                                            BindingFlags.NonPublic | BindingFlags.FlattenHierarchy).GetValue(Service);
                    return executionContext.GetType()
                        .GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)
                        .GetValue(executionContext, null);
                }
                else {
                    object serverContext = ServerRuntimeType.GetField("executionContext", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)
                        .GetValue(Service);
                    object metadataContext = serverContext.GetType().GetProperty("MetadataContext",
                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy).GetValue(serverContext, null);
                    var metadata =
                        metadataContext.GetType().GetProperty("Metadata", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                                                             BindingFlags.NonPublic | BindingFlags.FlattenHierarchy).GetValue(metadataContext, null);
                    return metadata.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                                                       BindingFlags.NonPublic | BindingFlags.FlattenHierarchy).GetValue(metadata, null);
                }
            }

            internal int GetCombinedCount()
            {
                // Both values are unboxed as int and added, for example 5 and 7 give 12. A non-int
                // value throws InvalidCastException.
                return (int) ReadHostProperty("LanguageID") + (int) ReadHostProperty("CultureID");
            }

            /// <summary>
            /// Uses the static ParameterCompanyName when MetaRuntimeType is set, otherwise the
            /// host's CompanyName. The name is trimmed before it is returned, so a null name throws
            /// at Trim.
            /// </summary>
            internal string GetCultureName()
            {
                string companyName;
                if (MetaRuntimeType != null) {
                    companyName = (string) MetaRuntimeType.GetProperty("ParameterCompanyName",
                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy).GetValue(null);
                }
                else {
                    companyName = (string) ReadHostProperty("CompanyName");
                }

                companyName = companyName.Trim();
                return companyName;
            }

            /// <summary>
            /// Names must be unique within ElementsByName, and a repeated name throws before any
            /// record is created. The new element wraps a record on the descriptor's table with
            /// validated security filtering.
            /// </summary>
            internal DataItemBase RegisterRecordBinding(DataItemDescriptor descriptor, Report report)
            {
                if (ElementsByName.ContainsKey(descriptor.Name)) {
                    throw new Exception(string.Format(Strings._0LabelIdMustBeUniquePerReport, descriptor.Name));
                }

                DataItemBase element = new DataItemBase(report, new NavRecord((ITreeObject) NavReport, descriptor.TableNo, SecurityFiltering.Validated));
                ElementsByName.Add(descriptor.Name, element);
                return element;
            }

            internal bool IsSpecificConnectionType()
            {
                // Reads the public instance ConnectionType property from Service and compares it
                // with ExtensibilityContext.
                return (ConnectionType) Service.GetType().GetProperty("ConnectionType")
                    ?.GetValue(Service, null) == ConnectionType.ExtensibilityContext;
            }

            internal String GetReportName()
            {
                // Returns DefinitionPackage as a string, or null when the property is missing or
                // its value is not a string.
                return NavReport.GetType()
                    .GetProperty("DefinitionPackage", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)
                    ?.GetValue(NavReport) as String;
            }

            internal int GetHostSessionId()
            {
                // Reads ExecutionLanguageId from Service and unboxes it as an int.
                return (int) Service.GetType()
                    .GetProperty("ExecutionLanguageId", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                                                        BindingFlags.NonPublic | BindingFlags.FlattenHierarchy).GetValue(Service);
            }

            internal int GetLanguageId()
            {
                // Reads ExecutionLanguageId from NavReport through TableRuntimeType.
                // TryGetFieldCaption uses it to pick a caption language.
                return (int) TableRuntimeType.GetProperty("ExecutionLanguageId",
                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)
                    .GetValue(NavReport);
            }

            /// <summary>
            /// Maps a runtime type to the CLR type used for a column. BigInteger maps to string.
            /// Variant, BLOB, ObscureFieldType and AggregateFieldType map to object. Every type not
            /// listed, including Byte and GUID, maps to string.
            /// </summary>
            private static Type MapNavTypeToClr(NavType navType)
            {
                switch (navType) {
                    case NavType.Boolean:
                        return typeof(bool);

                    case NavType.Integer:
                        return typeof(int);

                    case NavType.BigInteger:
                    case NavType.BigText:
                    case NavType.OemTextArray:
                    case NavType.OemVariantArray:
                    case NavType.Text:
                    case NavType.MediaSet:
                        return typeof(string);


                    case NavType.Date:
                    case NavType.Datetime:
                    case NavType.Time:
                        return typeof(DateTime);

                    case NavType.Decimal:
                        return typeof(decimal);

                    case NavType.Variant:
                        return typeof(object);

                    case NavType.BLOB:
                        return typeof(object);

                    default:
                        if (navType.ToString() == "ObscureFieldType" || navType.ToString() == "AggregateFieldType") {
                            return typeof(object);
                        }

                        return typeof(string);
                }
            }
        }
    }
}
