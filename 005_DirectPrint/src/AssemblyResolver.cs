/*
 * Handles AssemblyResolve requests by loading assemblies that are embedded as resources in the
 * executing assembly. AttachResolver subscribes OnAssemblyResolve to the current AppDomain at most
 * once per process. For each request, the handler first skips names that already failed, then
 * reuses a loaded assembly with the same name and culture at any version. Otherwise it looks up
 * the lowercased, culture-prefixed name in a resource table, inflates ".zip" resources, and loads
 * the bytes, adding symbols when a symbol resource is listed. Names that fail are recorded under a
 * shared lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;

/// <summary>
/// Load CLR assemblies from resources in the assembly
/// </summary>
static class AssemblyResolver
{
    /// <summary>
    /// Guards FailedAssemblies, because resolve events can be raised on several threads at once.
    /// </summary>
    static readonly object LockObject = new object();
    /// <summary>
    /// Keyed by the full requested name, so each version of an assembly is tracked separately. Only
    /// whether a key is present is ever checked.
    /// </summary>
    static readonly Dictionary<string, bool> FailedAssemblies = new Dictionary<string, bool>();
    /// <summary>
    /// Starts at 0 and is set to 1 by the first AttachResolver call.
    /// </summary>
    static int handlerAttached;

    /// <summary>
    /// Maps the name produced by GetNameWithCulture to a manifest resource path. The default
    /// comparer is case-sensitive and the lookup name is lowercased, so keys must be lowercase to
    /// match.
    /// </summary>
    static readonly Dictionary<string, string> ResolveryResourceLocationsByAssemblyName = new Dictionary<string, string>
    {
        {StringDecoder.dc(2053872920), StringDecoder.dc(2053873144)},
        {StringDecoder.dc(2053873075), StringDecoder.dc(2053873061)},
        {StringDecoder.dc(2053872747), StringDecoder.dc(2053872694)},
        {StringDecoder.dc(2053872652), StringDecoder.dc(2053872874)},
        {StringDecoder.dc(2053872803), StringDecoder.dc(2053872775)},
        {StringDecoder.dc(2053872466), StringDecoder.dc(2053872432)},
        {StringDecoder.dc(2053872393), StringDecoder.dc(2053872603)},
        {StringDecoder.dc(2053872516), StringDecoder.dc(2053872248)},
        {StringDecoder.dc(2053872183), StringDecoder.dc(2053872150)},
        {StringDecoder.dc(2053872352), StringDecoder.dc(2053872335)},
        {StringDecoder.dc(2053872261), StringDecoder.dc(2053871973)},
        {StringDecoder.dc(2053871932), StringDecoder.dc(2053871899)},
        {StringDecoder.dc(2053872081), StringDecoder.dc(2053872058)},
        {StringDecoder.dc(2053871742), StringDecoder.dc(2053871707)},
        {StringDecoder.dc(2053871647), StringDecoder.dc(2053871865)},
        {StringDecoder.dc(2053871802), StringDecoder.dc(2053871746)},
        {StringDecoder.dc(2053871429), StringDecoder.dc(2053871393)},
        {StringDecoder.dc(2053871588), StringDecoder.dc(2053871579)},
        {StringDecoder.dc(2053871529), StringDecoder.dc(2053871223)},
        {StringDecoder.dc(2053871180), StringDecoder.dc(2053871147)},
        {StringDecoder.dc(2053871329), StringDecoder.dc(2053871320)},
        {StringDecoder.dc(2053870972), StringDecoder.dc(2053870936)},
        {StringDecoder.dc(2053871058), StringDecoder.dc(2053871036)},
        {StringDecoder.dc(2053870642), StringDecoder.dc(2053870622)},
        {StringDecoder.dc(2053870805), StringDecoder.dc(2053870767)},
        {StringDecoder.dc(2053870416), StringDecoder.dc(2053870393)},
        {StringDecoder.dc(2053870585), StringDecoder.dc(2053870513)},
        {StringDecoder.dc(2053870176), StringDecoder.dc(2053870130)},
        {StringDecoder.dc(2053870335), StringDecoder.dc(2053870281)},
        {StringDecoder.dc(2053869946), StringDecoder.dc(2053869896)},
        {StringDecoder.dc(2053870065), StringDecoder.dc(2053870019)},
        {StringDecoder.dc(2053869964), StringDecoder.dc(2053869654)},
        {StringDecoder.dc(2053869611), StringDecoder.dc(2053869579)},
        {StringDecoder.dc(2053869762), StringDecoder.dc(2053869737)},
        {StringDecoder.dc(2053869399), StringDecoder.dc(2053869377)},
        {StringDecoder.dc(2053869330), StringDecoder.dc(2053869327)},
        {StringDecoder.dc(2053869523), StringDecoder.dc(2053869497)},
        {StringDecoder.dc(2053869158), StringDecoder.dc(2053869148)},
        {StringDecoder.dc(2053869101), StringDecoder.dc(2053869059)},
        {StringDecoder.dc(2053869264), StringDecoder.dc(2053869260)},
        {StringDecoder.dc(2053869203), StringDecoder.dc(2053868918)},
        {StringDecoder.dc(2053868868), StringDecoder.dc(2053868838)},
        {StringDecoder.dc(2053869043), StringDecoder.dc(2053868996)},
        {StringDecoder.dc(2053868928), StringDecoder.dc(2053868640)},
        {StringDecoder.dc(2053868603), StringDecoder.dc(2053868562)},
        {StringDecoder.dc(2053868772), StringDecoder.dc(2053868748)},
        {StringDecoder.dc(2053868687), StringDecoder.dc(2053868413)},
    };

    /// <summary>
    /// Uses the same keys as the assembly table. Only names listed here are loaded with symbol
    /// bytes; all others load without symbols.
    /// </summary>
    static readonly Dictionary<string, string> ResolverySymbolResourceLocationsByAssemblyName = new Dictionary<string, string>
    {
        {StringDecoder.dc(2053873075), StringDecoder.dc(2053873038)},
        {StringDecoder.dc(2053871329), StringDecoder.dc(2053871274)},
        {StringDecoder.dc(2053870972), StringDecoder.dc(2053870879)},
        {StringDecoder.dc(2053871058), StringDecoder.dc(2053870705)},
        {StringDecoder.dc(2053868687), StringDecoder.dc(2053868354)},
    };

    /// <returns>
    /// The resolved assembly, or null if it could not be found
    /// </returns>
    public static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
    {
        // Parse the AssemblyName passed to ensure we are resolving correctly
        var assemblyName = new AssemblyName(args.Name);

        // Do not repeatedly try to resolve assemblies that fail to load the first
        // time.
        lock (LockObject)
        {
            // The lock covers only this check, so two threads can still try to resolve the same
            // name at the same time.
            if (FailedAssemblies.ContainsKey(args.Name))
                return null;
        }

        // Use an already loaded assembly with the same name and culture
        var resolvedAssembly = MatchAssemblyIfUnversioned(assemblyName);
        // The version is ignored here, so a request for any version can be answered by an assembly
        // that is already loaded.
        if (resolvedAssembly != null)
            return resolvedAssembly;

        // Attempt to load assembly from resource
        resolvedAssembly = LocateManifestResourceAssembly(ResolveryResourceLocationsByAssemblyName, ResolverySymbolResourceLocationsByAssemblyName, assemblyName);
        if (resolvedAssembly == null)
        {
            // All attempts failed
            lock (LockObject)
            {
                // The name is recorded as failed before the Retargetable fallback. If
                // Assembly.Load raises AssemblyResolve again for the same name, the nested call
                // returns null at once instead of recursing.
                FailedAssemblies[args.Name] = true;
            }
            // Only retargetable references get a direct Assembly.Load attempt; all other failures
            // return null.
            if ((assemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                resolvedAssembly = Assembly.Load(assemblyName);
        }
        return resolvedAssembly;
    }

    /// <summary>
    /// Locate embedded assembly in the current assembly
    /// </summary>
    static Assembly LocateManifestResourceAssembly(Dictionary<string, string> resolveryResourceLocations, Dictionary<string, string> resolverySymbolResourceLocations, AssemblyName assemblyName)
    {
        // For example, "Foo" with culture "de-DE" becomes "de-de.foo", and a neutral culture gives
        // "foo".
        var resourceName = GetNameWithCulture(assemblyName);

        byte[] assemblyBytes;
        // The assembly stream is read and disposed before the symbol stream is opened. If the name
        // is not in the table, the method returns null.
        using (var assemblyResourceStream = LocateResourceStream(resolveryResourceLocations, resourceName))
        {
            if (assemblyResourceStream == null) return null;

            assemblyBytes = ToByteArray(assemblyResourceStream);
        }
        // A null stream is allowed with using, and then nothing is disposed.
        using var pdbResourceStream = LocateResourceStream(resolverySymbolResourceLocations, resourceName);
        return pdbResourceStream == null
            ? Assembly.Load(assemblyBytes)
            : Assembly.Load(assemblyBytes, ToByteArray(pdbResourceStream));
    }

    static string GetNameWithCulture(AssemblyName assemblyName)
    {
        var resourceName = assemblyName.Name.ToLowerInvariant();

        // A culture with an empty Name counts as neutral and adds no prefix.
        if (assemblyName.CultureInfo != null && !string.IsNullOrEmpty(assemblyName.CultureInfo.Name))
            resourceName = string.Concat(GetCultureName(assemblyName.CultureInfo), ".", resourceName).ToLowerInvariant();
        return resourceName;
    }
    static Stream LocateResourceStream(Dictionary<string, string> resolveryResourceLocations, string assemblyName)
    {
        // The lookup needs an exact, case-sensitive key match.
        if (!resolveryResourceLocations.TryGetValue(assemblyName, out var resourcePath)) return null;

        return GetResourceStream(resourcePath);
    }

    static void CopyStream(Stream input, Stream output)
    {
        // 81920 bytes is the same buffer size that Stream.CopyTo uses by default.
        var buffer = new byte[81920]; // 80KiB because why not
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) != 0)
        {
            output.Write(buffer, 0, read);
        }
    }

    static Stream GetResourceStream(string resourcePath)
    {
        var currentAssembly = Assembly.GetExecutingAssembly();

        // A ".zip" resource is read as raw deflate data, not as a zip archive. The whole payload
        // is decompressed into memory.
        if (resourcePath.EndsWith(".zip"))
        {
            using var input = currentAssembly.GetManifestResourceStream(resourcePath);
            using var deflate = new DeflateStream(input, CompressionMode.Decompress);
            var ns = new MemoryStream();
            CopyStream(deflate, ns);
            // The position is reset so that callers read from the start; otherwise ToByteArray
            // would copy nothing.
            ns.Position = 0;
            return ns;
        }
        return currentAssembly.GetManifestResourceStream(resourcePath);
    }

    static byte[] ToByteArray(Stream stream)
    {
        using MemoryStream tempStream = new MemoryStream();
        // CopyTo copies from the current position to the end of the stream.
        stream.CopyTo(tempStream);
        return tempStream.ToArray();
    }

    /// <summary>
    /// A null culture maps to an empty string, so it compares equal to a neutral culture.
    /// </summary>
    static string GetCultureName(CultureInfo cultureInfo) => cultureInfo == null ? string.Empty : cultureInfo.Name;
    /// <summary>
    /// Returns the first match in GetAssemblies order. Version and public key token are not
    /// compared.
    /// </summary>
    static Assembly MatchAssemblyIfUnversioned(AssemblyName parsedName)
    {
        var domain = AppDomain.CurrentDomain;
        var assemblies = domain.GetAssemblies();

        foreach (var assembly in assemblies)
        {
            var current = assembly.GetName();

            // Match only by name, not version
            if (string.Equals(current.Name, parsedName.Name, StringComparison.InvariantCultureIgnoreCase)
                && string.Equals(GetCultureName(current.CultureInfo), GetCultureName(parsedName.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
            {
                return assembly;
            }
        }
        return null;
    }

    public static void AttachResolver(bool attachedFlag)
    {
        // Only the first call gets past this line. If that call passed false, the handler is never
        // attached, even when a later call passes true.
        if (Interlocked.Exchange(ref handlerAttached, 1) == 1) return;

        if (attachedFlag)
        {
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }
    }
}
