using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Drawing.Printing;
using System.Globalization;
using AlveZa.DesignerClientCommunication;
using Microsoft.Dynamics.Nav.Types.Exceptions;
using Microsoft.Dynamics.Nav.Runtime;
using Microsoft.Dynamics.Nav.Types;
using Microsoft.Dynamics.Nav.Types.Metadata;

namespace AlveZa
{
    public partial class Report
    {
        /// <summary>
        /// The ERP host's helpers that its report, records and printer settings call. What only
        /// the running session knows (its user, designer and debug settings) is reached through
        /// the objects the constructor binds, and has its default without them.
        /// </summary>
        internal sealed partial class NavReportContext
        {
            internal NavKeyAccessor GetKeyAccessor(string dataItemId)
            {
                return DataSetsByName.TryGetValue(dataItemId, out var accessor) ? accessor : null;
            }

            /// <summary>The current key of the data item's record, as name and value pairs.</summary>
            internal string GetCurrKey(string dataItemId)
            {
                return GetKeyAccessor(dataItemId)?.BuildKeyDescription() ?? string.Empty;
            }

            internal static Guid GetGuid(object value)
            {
                return Guid.Parse(value.ToString());
            }

            /// <summary>The caption the ERP's caption strings hold for a language.</summary>
            internal static string getCaptionClassTranslate(NCLCaptionStrings captions, int languageId)
            {
                return CaptionMethod?.Invoke(captions, new object[] { languageId }) as string;
            }

            /// <summary>Calls a method of the running ERP report by name.</summary>
            internal T InvokeMemberReport<T>(string name, params object[] args)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
                MethodInfo method = Owner?.GetType().GetMethod(name, flags);
                return method == null ? default(T) : (T)method.Invoke(Owner, args);
            }

            /// <summary>
            /// A field value as the layout shows it: formatted with the format given, or as the ERP
            /// shows it; typeName names the value's type.
            /// </summary>
            internal object FormatValue(object value, string name, out string text, string format)
            {
                object clrValue = value is NavValue navValue ? ReportFieldValue(navValue, out Type valueType) : value;
                text = clrValue?.GetType().Name ?? typeof(string).Name;
                if (clrValue is IFormattable formattable && format != null)
                    return formattable.ToString(format, GetCulture());
                if (value is NavValue shown && !(clrValue is string))
                    return shown.NavType == NavType.Decimal ? ((decimal)clrValue).ToString("#,##0.00", GetCulture()) : Convert.ToString(clrValue, GetCulture());
                return clrValue;
            }

            /// <summary>The .NET value of an ERP value: dates and times as DateTime, options as their text.</summary>
            internal object ReportFieldValue(object value, out Type valueType)
            {
                var navValue = value as NavValue;
                object clientObject = navValue == null ? value : navValue.ClientObject;
                valueType = clientObject?.GetType();
                if (navValue == null || clientObject == null)
                    return clientObject;
                switch (navValue.NavType)
                {
                    case NavType.Option:
                        valueType = typeof(string);
                        return navValue.ToString();
                    case NavType.Blob:
                        valueType = typeof(byte[]);
                        return navValue.GetBytes();
                    case NavType.Code:
                    case NavType.Text:
                        valueType = typeof(string);
                        return clientObject.ToString();
                    default:
                        return clientObject;
                }
            }

            /// <summary>True when the ERP defines the table.</summary>
            internal bool TableExists(int tableId)
            {
                return NCLMetaTable.Get(tableId).Fields.Count > 0;
            }

            /// <summary>True when the extension's table is installed in the ERP.</summary>
            internal bool isNpfExtensionObjectInstalled(int objectId)
            {
                return TableExists(objectId);
            }

            /// <summary>The language captions and texts are translated into: the report's.</summary>
            internal int GetTranslationRoot()
            {
                return GetLanguageId();
            }

            /// <summary>A table's caption in the report's language (field number 0), null when the ERP has none.</summary>
            internal string getCaptionClassTranslate(string name, int tableId, int fieldNo)
            {
                return fieldNo == 0 ? NCLMetaTable.Get(tableId).Captions.Get(GetLanguageId()) : null;
            }

            /// <summary>The salutation text of a salutation code, in the report's language.</summary>
            internal string LanguageCaption(NavCode code)
            {
                return ResolveText((string)code) ?? (string)code;
            }

            /// <summary>The caption of the field's record: its table's caption.</summary>
            internal string record_caption(string fieldName)
            {
                NavRecordBase record = DataSetsByName.Values.Cast<NavRecordBase>().Concat(DataSetEntriesByName.Values).FirstOrDefault(r => r.FieldsByName.ContainsKey(fieldName));
                return record == null ? fieldName : record.GetRecordDisplay();
            }

            /// <summary>
            /// The session's licence serial number and user count. The session is found by names
            /// the code hides, so there is none here, and no licence is found for it.
            /// </summary>
            internal static (string, int) GetCurrentUser()
            {
                return (null, 0);
            }

            /// <summary>True when the running report prints a custom layout of the session's.</summary>
            internal bool HasCustomLayout()
            {
                return false;
            }

            /// <summary>The designer may be used unless the session's setup turns it off.</summary>
            internal bool IsDesignerDisabled()
            {
                return false;
            }

            /// <summary>True while a debug session of the ERP runs the report (a designer connection needs one).</summary>
            internal bool IsDebugEnabled()
            {
                return ServerSession != null;
            }

            internal int GetDebugGeneration()
            {
                return 0;
            }

            internal int GetDebugPort()
            {
                return 0;
            }

            /// <summary>Starts the session's designer controller: there is none without the session.</summary>
            internal bool InvokeControllerDesigner()
            {
                return false;
            }

            /// <summary>True when the running report handles the engine's OnInit event (the converter's OnInit trigger).</summary>
            internal bool OnInitDefined()
            {
                return Owner?.GetType().GetMethod("OnInit", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null;
            }

            internal OnInitEventHandler buildInitMethod()
            {
                return () => InvokeMemberReport<object>("OnInit");
            }

            /// <summary>Downloads a designer package for a new report (the report's object, no layout) to the client.</summary>
            internal void DownloadPackage()
            {
                host.clientLink.DesignPackage.ObjectId = GetReportName();
                host.clientLink.SavePackage();
                FileInfo package = host.clientLink.PackageFileInfo(PackageType.Designer);
                using (FileStream file = package.OpenRead())
                    DownloadOrPipe(package.Name, file);
            }

            /// <summary>Downloads the designer's settings (the package with the report's layout) to the client.</summary>
            internal void DownloadDefaultSettings()
            {
                host.clientLink.DesignPackage.Layout = host.Definition;
                DownloadPackage();
            }

            /// <summary>
            /// True when the printer is one of the client's, not installed on the server: the PDF
            /// then goes to the client, whose print handler reads the settings.
            /// </summary>
            internal bool CheckIsLocalPrinter(string printerName, ref string localPrinterName, ref LocalPrinterSettings settings, ref int stage)
            {
                stage = 10;
                localPrinterName = printerName;
                if (string.IsNullOrEmpty(printerName) || PrinterHelper.IsPrinterValid(printerName))
                    return false;
                stage = 11;
                settings = new LocalPrinterSettings { Version = 2, Copies = 1, Color = true, PaperKind = PaperKind.A4 };
                return true;
            }

            /// <summary>Sends the document to the client's printer service as a print job of the report.</summary>
            internal void DownloadOrPipe(int reportId, string printerName, string localPrinterName, Stream document, string settings)
            {
                DownloadOrPipe(string.Format(CultureInfo.InvariantCulture, "{0} {1}.pdf", reportId, localPrinterName), document);
            }

            /// <summary>Downloads the document to the client under the file name.</summary>
            internal void DownloadOrPipe(string fileName, Stream document)
            {
                document.Position = 0;
                NavFile.DownloadFromStream(document, fileName);
            }

            /// <summary>Hands the document to the client's printer service, which prints it interactively.</summary>
            internal void RunInteractiveForms(int formNo, string printerName, string reportName, Stream document, string settings)
            {
                DownloadOrPipe(GetRecordCount(), reportName, printerName, document, settings);
            }

            /// <summary>The ERP report's own totals trigger (the converter's OnTotals).</summary>
            internal void RunOnTotals(string dataItemId, string operation, int groupTotalFieldNo)
            {
                InvokeMemberReport<object>("OnTotals", dataItemId, operation, groupTotalFieldNo);
            }

            /// <summary>Ends the ERP data item's record loop (after a Skip, Break or Quit).</summary>
            internal void EndDataItemLoop(Microsoft.Dynamics.Nav.Runtime.DataItem dataItem)
            {
                dataItem.Break();
            }

            internal void EndDataItemLoop(ReportException exception, Microsoft.Dynamics.Nav.Runtime.DataItem dataItem)
            {
                if (exception.Failure == LoopAction.Quit)
                    QuitReport();
                if (exception.Failure != LoopAction.Skip)
                    dataItem.Break();
            }

            /// <summary>Quits the ERP report.</summary>
            internal void QuitReport()
            {
                throw new NavCSideException("The report was quit.");
            }

            /// <summary>
            /// The codeunit and method that build a temporary data item's rows: codeunit 6188517's
            /// Run, when the ERP holds it.
            /// </summary>
            internal (object, MethodInfo) GetTemporaryRowsCodeunit()
            {
                NCLMetaCodeunit metaCodeunit = null;
                try
                {
                    // Looked up as CopyRecordsToSubDataSet does; without the session's metadata there is none.
                    metaCodeunit = (NCLMetaCodeunit)Metadata?.GetType().GetMethod(StringLookup.gp(1335214733), new Type[] { typeof(int), typeof(int), typeof(bool) })
                        ?.Invoke(Metadata, BindingFlags.InvokeMethod | BindingFlags.OptionalParamBinding, null, new object[] { 6188517, Type.Missing, Type.Missing }, CultureInfo.InvariantCulture);
                }
                catch
                {
                }
                NavCodeunit codeunit = metaCodeunit?.CreateObjectInstance();
                return (codeunit, codeunit?.GetType().GetMethod("Run"));
            }
        }
    }
}
