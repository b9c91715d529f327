/*
 * Loads assemblies the runtime cannot find on its own, by handling the AppDomain's AssemblyResolve
 * event. When a name is requested, it first returns an already-loaded assembly with the same
 * simple name and culture. Failing that, it builds a lookup key from the lowercased name and
 * public key token and looks up an embedded manifest resource for that key. It reads the resource
 * bytes, inflating ".zip" entries, and loads them from memory. Names that fail are remembered
 * under a lock so later requests return null at once. RegisterAssemblyResolver must run before the
 * embedded assemblies are first needed.
 */
using DirectPrintUtils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;

/// <summary>
/// Automatically loads needed assemblies
/// </summary>
static class AssemblyResolver
{
    /// <summary>
    /// Guards _loadFailures, because ResolveAssembly can be raised on several threads at once.
    /// </summary>
    private static readonly object _lock = new object();
    /// <summary>
    /// Keyed by the full requested display name, so two requests that differ only in version count
    /// as separate entries; only the key's presence matters.
    /// </summary>
    private static readonly Dictionary<string, bool> _loadFailures = new Dictionary<string, bool>();
    /// <summary>
    /// Set from 0 to 1 atomically by the first RegisterAssemblyResolver call.
    /// </summary>
    private static int _hooked;

    // The path is full name of the resource. All name characters that are invalid
    // in a C# identifier are replaced underscores. So 'DevExpress.XtraRichEdit.v17.2'
    // would become 'DevExpress_XtraRichEdit_v17_2'
    private static readonly Dictionary<string, string> _assembliesPaths = new Dictionary<string, string>()
    {
        { "system.data.sqlite,32b8c823fc50f7a8", "SERVICE.Resources.Lib.System_Data_SQLite.zip" },
        { "system.data.sqlite,32b8c823fc50f7a8,amd64", "SERVICE.Resources.Lib.System_Data_SQLite.zip" },
        { "system.data.sqlite,32b8c823fc50f7a8,x86", "SERVICE.Resources.Lib.System_Data_SQLite.zip" },
        { "devexpress.compression,b88d1754d700e49a", "SERVICE.Resources.Lib.DevExpress_Compression.dll" },
        { "devexpress.printing.v26.1.core,b88d1754d700e49a", "SERVICE.Resources.Lib.DevExpress_Printing_v26_1_Core.dll" },
        { "devexpress.printing.v26.1.core,b88d1754d700e49a,amd64", "SERVICE.Resources.Lib.DevExpress_Printing_v26_1_Core.dll" },
        { "devexpress.printing.v26.1.core,b88d1754d700e49a,x86", "SERVICE.Resources.Lib.DevExpress_Printing_v26_1_Core.dll" },
        { "devexpress.printing.v26.1.core.extensions,b88d1754d700e49a", "SERVICE.Resources.Lib.DevExpress_Printing_v26_1_Core_Extensions.dll" },
		{ "devexpress.reporting.v26.1.core,b88d1754d700e49a", "SERVICE.Resources.Lib.DevExpress_Reporting_v26_1_Core.dll" },
		{ "devexpress.reporting.v26.1.word,b88d1754d700e49a", "SERVICE.Resources.Lib.DevExpress_Reporting_v26_1_Word.dll" },
        { "devexpress.reporting.v26.1.core.extensibility,b88d1754d700e49a", "SERVICE.Resources.Lib.DevExpress_Reporting_v26_1_Core_Extensibility.dll" },
        { "devexpress.synccharts.v26.1.core,b88d1754d700e49a", "SERVICE.Resources.Lib.DevExpress_SyncCharts_v26_1_Core.dll" },
        { "devexpress.data.v26.1,b88d1754d700e49a", "SERVICE.Resources.Lib.DevExpress_Data_v26_1.dll" },
        { "devexpress.docflow.v26.1.files,b88d1754d700e49a", "SERVICE.Resources.Lib.DevExpress_DocFlow_v26_1_Files.dll" },
        { "devexpress.xtraprinting.v26.1,b88d1754d700e49a", "SERVICE.Resources.Lib.DevExpress_XtraPrinting_v26_1.dll" },
        { "microsoft.office.interop.excel,71e9bce111e9429c", "SERVICE.Resources.Lib.Microsoft_Office_Interop_Excel.dll" },
        { "microsoft.office.interop.excel,71e9bce111e9429c,amd64", "SERVICE.Resources.Lib.Microsoft_Office_Interop_Excel.dll" },
        { "microsoft.office.interop.excel,71e9bce111e9429c,x86", "SERVICE.Resources.Lib.Microsoft_Office_Interop_Excel.dll" },
        { "office,71e9bce111e9429c", "SERVICE.Resources.Lib.Office.dll" },
        { "office,71e9bce111e9429c,amd64", "SERVICE.Resources.Lib.Office.dll" },
        { "office,71e9bce111e9429c,x86", "SERVICE.Resources.Lib.Office.dll" },
        { "stdole,71e9bce111e9429c", "SERVICE.Resources.Lib.stdole.dll" },
        { "stdole,71e9bce111e9429c,amd64", "SERVICE.Resources.Lib.stdole.dll" },
        { "stdole,71e9bce111e9429c,x86", "SERVICE.Resources.Lib.stdole.dll" },
        { "microsoft.office.interop.word,71e9bce111e9429c", "SERVICE.Resources.Lib.Microsoft_Office_Interop_Word.dll" },
        { "microsoft.office.interop.word,71e9bce111e9429c,amd64", "SERVICE.Resources.Lib.Microsoft_Office_Interop_Word.dll" },
        { "microsoft.office.interop.word,71e9bce111e9429c,x86", "SERVICE.Resources.Lib.Microsoft_Office_Interop_Word.dll" },
        { "microsoft.vbscript,71e9bce111e9429c", "SERVICE.Resources.Lib.Microsoft_VBScript.dll" },
        { "microsoft.vbscript,71e9bce111e9429c,amd64", "SERVICE.Resources.Lib.Microsoft_VBScript.dll" },
        { "microsoft.vbscript,71e9bce111e9429c,x86", "SERVICE.Resources.Lib.Microsoft_VBScript.dll" },
        { "vbide,71e9bce111e9429c", "SERVICE.Resources.Lib.VBIDE.dll" },
        { "vbide,71e9bce111e9429c,amd64", "SERVICE.Resources.Lib.VBIDE.dll" },
        { "vbide,71e9bce111e9429c,x86", "SERVICE.Resources.Lib.VBIDE.dll" },
        { "devexpress.xtrareports.v26.1.extensions,b88d1754d700e49a", "SERVICE.Resources.Lib.DevExpress_XtraReports_v26_1_Extensions.dll" }
    };

    // The path is full name of the debug symbols resource. All name characters that are
    // invalid in a C# identifier are replaced underscores. So
    // 'DevExpress.XtraRichEdit.v17.2.pdb' would become 'DevExpress_XtraRichEdit_v17_2_pdb'
    private static readonly Dictionary<string, string> _symbolsPaths = new Dictionary<string, string>()
    {
    };

    /// <summary>
    /// Only the first call has any effect: if it passes force=false, the handler is never attached,
    /// and later calls with true also return early.
    /// </summary>
    public static void RegisterAssemblyResolver(bool force)
    {
        // Exchange returns the previous value, so 1 means an earlier call already claimed
        // registration.
        if (Interlocked.Exchange(ref _hooked, 1) == 1)
            return;

        if (force)
        {
            AppDomain domain = AppDomain.CurrentDomain;
            domain.AssemblyResolve += new ResolveEventHandler(ResolveAssembly);
        }
    }


    /// <summary>
    /// Returning null tells the runtime the name could not be resolved, and the original load
    /// failure is then reported.
    /// </summary>
    public static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
    {
        string assemblyName = args.Name;
        // Parsing the display name lets name, token, culture and flags be read separately.
        AssemblyName requestedAssembly = new AssemblyName(assemblyName);

        // This section prevents us from trying to load an assembly more than once

        lock (_lock)
        {
            // A name that failed before is not looked up again, which keeps repeated or recursive
            // requests cheap.
            if (_loadFailures.ContainsKey(assemblyName))
            {
                return null;
            }
        }

        // Matches on simple name and culture only; version and token are ignored, so any loaded
        // version is handed back.
        Assembly targetAssembly = FindLoadedAssemblyFor(requestedAssembly);

        if (targetAssembly != null)
            // If the assembly was in our app domain then just return it.
            return targetAssembly;

        // Try to load the assembly from it's embeded resource (or the debug symbols).
        targetAssembly = GetAssemblyFromResources(_assembliesPaths, _symbolsPaths, requestedAssembly);
        // Null here means the key had no table entry or the resource could not be read.
        if (targetAssembly == null)
        {
            // Remember the failure.
            lock (_lock)
            {
                _loadFailures[assemblyName] = true;
            }

            // The failure is recorded before this fallback, so if Assembly.Load raises
            // AssemblyResolve for the same name again, the earlier check returns null instead of
            // recursing.
            if ((requestedAssembly.Flags & AssemblyNameFlags.Retargetable) != 0)
                // If the assembly may be retargetable then we might bind to a higher assembly version
                targetAssembly = Assembly.Load(requestedAssembly);
        }

        return targetAssembly;
    }


    /// <summary>
    /// Extracts the required assembly from an embeded resource and attempts to load it.
    /// </summary>
    /// <param name="assembliesResources"></param>
    /// <param name="symbolsResources"></param>
    /// <param name="requestedAssembly"></param>
    /// <returns></returns>
    private static Assembly GetAssemblyFromResources(Dictionary<string, string> assembliesResources, Dictionary<string, string> symbolsResources, AssemblyName requestedAssembly)
    {
        // The lookup key is the lowercased simple name and public key token, with the culture name
        // in front for satellites. The dictionary keys hold a comma and token, so the key must match that form
        // exactly for a hit.
        string resName = GetResourcePath(requestedAssembly);
        // The bytes are copied out so the resource stream is disposed before the assembly is
        // loaded.
        byte[] assemblyData;
        using (Stream assemblyStream = GetResource(assembliesResources, resName))
        {
            // Null when the key has no table entry or the manifest resource is absent.
            if (assemblyStream == null)
                return null;

            assemblyData = ReadStreamToArray(assemblyStream);
        }

        // Debug symbols are looked up under the same key as the assembly.
        using (Stream symbols = GetResource(symbolsResources, resName))
        {
            if (symbols != null)
            {
                // If assembly has debug symbols, load them too - with little luck
                // even stacktrace may contain line numbers then
                byte[] symbolsData = ReadStreamToArray(symbols);
                // The symbols are loaded together with the image, so stack traces can carry source
                // positions.
                return Assembly.Load(assemblyData, symbolsData);
            }
        }

        // With no symbols entry for this key, only the raw image is loaded.
        return Assembly.Load(assemblyData);
    }

    /// <summary>
    /// Each token byte becomes two lowercase hex digits. For example, name "Foo" with token bytes
    /// 0a 0b gives "foo,0a0b"; with culture "de-DE" the result is "de-de.foo,0a0b".
    /// </summary>
    private static string GetResourcePath(AssemblyName requestedAssembly)
    {
        string path = requestedAssembly.Name.ToLowerInvariant();
        byte[] token = requestedAssembly.GetPublicKeyToken();
        // With a missing or empty token, the key is the lowercased name alone.
        if (token != null && token.Length > 0)
            path += "," + string.Concat(token.Select(b => b.ToString("x2")));

        if (requestedAssembly.CultureInfo != null && !string.IsNullOrEmpty(requestedAssembly.CultureInfo.Name))
        {
            // The whole string is lowercased again because culture names such as "de-DE" contain
            // capitals.
            path = (GetLocaleString(requestedAssembly.CultureInfo) + "." + path).ToLowerInvariant();
        }

        return path;
    }

    /// <summary>
    /// Does a linear scan of every assembly loaded in the current domain; the first match wins.
    /// </summary>
    private static Assembly FindLoadedAssemblyFor(AssemblyName requestedAssembly)
    {
        AppDomain domain = AppDomain.CurrentDomain;
        Assembly[] loadedAssemblies = domain.GetAssemblies();

        foreach (Assembly assembly in loadedAssemblies)
        {
            AssemblyName currentAssemblyName = assembly.GetName();

            // A null culture and the invariant culture both map to "", so they compare equal.
            if (String.Equals(currentAssemblyName.Name, requestedAssembly.Name, StringComparison.InvariantCultureIgnoreCase) &&
                String.Equals(GetLocaleString(currentAssemblyName.CultureInfo), GetLocaleString(requestedAssembly.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                return assembly;
        }

        // not found
        return null;
    }

    /// <summary>
    /// Maps null to an empty string so callers can compare and concatenate without null checks.
    /// </summary>
    private static string GetLocaleString(CultureInfo cultureInfo)
    {
        if (cultureInfo == null)
            return string.Empty;

        return cultureInfo.Name;
    }

    /// <summary>
    /// Copies in 81920-byte chunks until Read returns 0 at the end of the source.
    /// </summary>
    private static void StreamCopy(Stream source, Stream dest)
    {
        byte[] buffer = new byte[81920];
        int length;

        while ((length = source.Read(buffer, 0, buffer.Length)) != 0)
        {
            dest.Write(buffer, 0, length);
        }
    }

    
    /// <summary>
    /// Resources whose name ends in ".zip" are inflated with DeflateStream as raw deflate data. The
    /// output is fully buffered in memory so the resource stream can be disposed; the caller owns
    /// the returned stream.
    /// </summary>
    private static Stream GetResource(string path)
    {
        var isZipped = path.EndsWith(".zip");
        var asm = Assembly.GetExecutingAssembly();
      
        if (isZipped)
        {
            using (var resource = asm.GetManifestResourceStream(path))
            {
                using (DeflateStream decompress = new DeflateStream(resource, CompressionMode.Decompress))
                {
                    var ms = new MemoryStream();
                    StreamCopy(decompress, ms);
                    // Rewound so the caller reads the decompressed data from the start.
                    ms.Position = 0;
                    return ms;
                }
            }
        }          

        // Non-zipped resources are returned as the manifest stream itself, which is null if the
        // name is absent.
        return asm.GetManifestResourceStream(path);
    }

    /// <summary>
    /// Returns null when the key has no entry, so callers treat "not listed" and "not embedded"
    /// alike.
    /// </summary>
    private static Stream GetResource(Dictionary<string, string> dictionary, string name)
    {
        string path;
        if (dictionary.TryGetValue(name, out path))
        {
            return GetResource(path);
        }

        return null;
    }

    /// <summary>
    /// Reads from the stream's current position to its end.
    /// </summary>
    private static byte[] ReadStreamToArray(Stream stream)
    {
        using (MemoryStream ms = new MemoryStream())
        {
            stream.CopyTo(ms);
            return ms.ToArray();
        }
    }
}
