using System;
using System.Collections.Generic;

namespace AlveZa
{
    /// <summary>
    /// The table source as the PowerShell module (018) loads it.
    /// </summary>
    public partial class TableUtils
    {
        public partial class FieldTable
        {
            /// <summary>
            /// The symbols (SymbolReference.json) of the extension the tables came from; null for
            /// a table export or a web service.
            /// </summary>
            public string AppSymbolsReference;
        }

        /// <summary>
        /// As SetAndTestFieldWebServiceUrls(url, out fieldTable); errors lists the error (empty
        /// when there is none), throwOnError throws it instead, log is told what is read.
        /// </summary>
        public static string SetAndTestFieldWebServiceUrls(string url, out FieldTable fieldTable, out List<string> errors, bool throwOnError, Action<string> log)
        {
            log?.Invoke(string.Format("Reading table definitions from {0}", url));
            string error = SetAndTestFieldWebServiceUrls(url, out fieldTable);
            errors = error == null ? new List<string>() : new List<string> { error };
            if (error != null && throwOnError)
                throw new Exception(error);
            if (fieldTable != null && url.Trim().EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                fieldTable.AppSymbolsReference = FieldTable.DecodeAppFile(url.Trim());
            return error;
        }
    }
}
