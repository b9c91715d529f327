using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Dynamics.Nav.Runtime;
using Microsoft.Dynamics.Nav.Types;
using Microsoft.Dynamics.Nav.Types.Metadata;

namespace AlveZa
{
    public partial class Report
    {
        /// <summary>
        /// The ERP host's helpers that its report, records and printer settings call. Those that
        /// ask the running ERP session for something (its user, designer and debug settings,
        /// client downloads, trigger and caption lookups) throw NotSupportedException until the
        /// host is written, like the provider members in NavReportContext.Provider.cs.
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

            internal object FormatValue(object value, string name, out string text, string format)
            {
                throw new NotSupportedException();
            }

            internal object ReportFieldValue(object value, out Type valueType)
            {
                throw new NotSupportedException();
            }

            internal bool TableExists(int tableId)
            {
                throw new NotSupportedException();
            }

            internal bool isNpfExtensionObjectInstalled(int objectId)
            {
                throw new NotSupportedException();
            }

            internal int GetTranslationRoot()
            {
                throw new NotSupportedException();
            }

            internal string getCaptionClassTranslate(string name, int tableId, int fieldNo)
            {
                throw new NotSupportedException();
            }

            /// <summary>The salutation text of a salutation code, in the report's language.</summary>
            internal string LanguageCaption(NavCode code)
            {
                throw new NotSupportedException();
            }

            internal string record_caption(string fieldName)
            {
                throw new NotSupportedException();
            }

            internal static (string, int) GetCurrentUser()
            {
                throw new NotSupportedException();
            }

            internal bool HasCustomLayout()
            {
                throw new NotSupportedException();
            }

            internal bool IsDesignerDisabled()
            {
                throw new NotSupportedException();
            }

            internal bool IsDebugEnabled()
            {
                throw new NotSupportedException();
            }

            internal int GetDebugGeneration()
            {
                throw new NotSupportedException();
            }

            internal int GetDebugPort()
            {
                throw new NotSupportedException();
            }

            internal bool InvokeControllerDesigner()
            {
                throw new NotSupportedException();
            }

            internal bool OnInitDefined()
            {
                throw new NotSupportedException();
            }

            internal OnInitEventHandler buildInitMethod()
            {
                throw new NotSupportedException();
            }

            internal void DownloadPackage()
            {
                throw new NotSupportedException();
            }

            internal void DownloadDefaultSettings()
            {
                throw new NotSupportedException();
            }

            internal bool CheckIsLocalPrinter(string printerName, ref string localPrinterName, ref LocalPrinterSettings settings, ref int stage)
            {
                throw new NotSupportedException();
            }

            internal void DownloadOrPipe(int reportId, string printerName, string localPrinterName, Stream document, string settings)
            {
                throw new NotSupportedException();
            }

            internal void DownloadOrPipe(string fileName, Stream document)
            {
                throw new NotSupportedException();
            }

            internal void RunInteractiveForms(int formNo, string printerName, string reportName, Stream document, string settings)
            {
                throw new NotSupportedException();
            }

            /// <summary>The ERP report's own totals trigger.</summary>
            internal void alx(string dataItemId, string operation, int groupTotalFieldNo)
            {
                throw new NotSupportedException();
            }

            /// <summary>Ends the ERP data item's record loop (after a Skip, Break or Quit).</summary>
            internal void alu(Microsoft.Dynamics.Nav.Runtime.DataItem dataItem)
            {
                throw new NotSupportedException();
            }

            internal void alu(ReportException exception, Microsoft.Dynamics.Nav.Runtime.DataItem dataItem)
            {
                throw new NotSupportedException();
            }

            /// <summary>Quits the ERP report.</summary>
            internal void alw()
            {
                throw new NotSupportedException();
            }

            /// <summary>The codeunit and method that build a temporary data item's rows, if any.</summary>
            internal (object, MethodInfo) bil()
            {
                throw new NotSupportedException();
            }
        }
    }
}
