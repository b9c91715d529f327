/*
 * Resolves assemblies the runtime cannot find: first it reuses a loaded assembly with the same
 * name and culture, then it loads bytes from the executing assembly's manifest resources. When the
 * resource name ends in ".compressed", those bytes are inflated with Deflate. Attach hooks
 * ResolveAssembly to the current AppDomain's AssemblyResolve event, and only its first call has
 * any effect. Names that resolve to nothing are kept in nullCache, so a repeat request returns
 * null at once.
 */
namespace Costura
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Reflection;
    using System.Threading;

    internal static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache, because ResolveAssembly can be entered from several threads at once.
        /// </summary>
        static object nullCacheLock = new object();
        /// <summary>
        /// Keyed by the exact full name from the request, not the lowercase resource key, so
        /// differently written names are cached separately.
        /// </summary>
        static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        /// <summary>
        /// Maps a lowercase, culture-prefixed key to a manifest resource name. symbolNames uses the
        /// same keys for symbol data but gets no entries here, so assemblies load without symbols.
        /// </summary>
        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();
        static int isAttached;

        static AssemblyLoader()
        {
            
                // The key is lowercase to match GetAssemblyResourceName, since "Newtonsoft.Json,
                // Culture=neutral" yields "newtonsoft.json"; the suffix selects the inflating
                // path.
                assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
            
        }

        public static void Attach(bool subscribe)
        {
            // Exchange returns the previous value, so only the first caller continues. The flag is
            // set even when subscribe is false, so a later Attach(true) will not subscribe.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            
                if (subscribe)
                {
                    var currentDomain = AppDomain.CurrentDomain;
                    currentDomain.AssemblyResolve += ResolveAssembly;
                }
            
        }

        /// <summary>
        /// Null and invariant cultures both become an empty string, so neutral names compare equal
        /// either way.
        /// </summary>
        static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return string.Empty;
            }
            return culture.Name;
        }

        /// <summary>
        /// Version and public key token are not compared, so any loaded assembly with a matching
        /// name and culture is returned.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;

            var loadedAssemblies = currentDomain.GetAssemblies();

            foreach (var loadedAssembly in loadedAssemblies)
            {
                var loadedAssemblyName = loadedAssembly.GetName();

                if (!string.Equals(loadedAssemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    continue;
                }

                if (!string.Equals(CultureToString(loadedAssemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    continue;
                }

                return loadedAssembly;
            }

            return null;
        }

        /// <summary>
        /// Example: "Foo.Resources, Culture=de-DE" gives "de-de.foo.resources"; a neutral "Foo"
        /// gives "foo".
        /// </summary>
        static string GetAssemblyResourceName(AssemblyName requestedAssemblyName)
        {
            var assemblyResourceName = requestedAssemblyName.Name.ToLowerInvariant();

            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyResourceName = (CultureToString(requestedAssemblyName.CultureInfo) + "." + assemblyResourceName).ToLowerInvariant();
            }

            return assemblyResourceName;
        }

        static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// A compressed resource is inflated fully into a MemoryStream rewound to position 0, so it
        /// stays readable after the resource and Deflate streams are disposed. An uncompressed
        /// resource stream is returned as it is, for the caller to dispose.
        /// </summary>
        static Stream LoadStream(string fullName)
        {
            var thisAssembly = Assembly.GetExecutingAssembly();
            if (fullName.EndsWith(".compressed"))
            {
                using (var compressedStream = thisAssembly.GetManifestResourceStream(fullName))
                using (var deflateStream = new DeflateStream(compressedStream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(deflateStream, memStream);
                    memStream.Position = 0;
                    return memStream;
                }
            }

            return thisAssembly.GetManifestResourceStream(fullName);
        }

        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }
            return null;
        }

        static byte[] ReadStream(Stream stream)
        {
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Returns null only when the assembly key has no mapping; symbols are looked up under the
        /// same key.
        /// </summary>
        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var assemblyResourceName = GetAssemblyResourceName(requestedAssemblyName);

            byte[] assemblyData;
            using (var assemblyStream = LoadStream(assemblyNames, assemblyResourceName))
            {
                if (assemblyStream == null)
                {
                    return null;
                }
                assemblyData = ReadStream(assemblyStream);
            }
            using (var symbolsStream = LoadStream(symbolNames, assemblyResourceName))
            {
                if (symbolsStream != null)
                {
                    var symbolsData = ReadStream(symbolsStream);
                    return Assembly.Load(assemblyData, symbolsData);
                }
            }
            return Assembly.Load(assemblyData);
        }

        
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Reflection.Assembly.Load", Justification = "Required for streamed assemblies")]
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            var requestedAssemblyName = e.Name;
            var lookupAssemblyName = new AssemblyName(requestedAssemblyName);

            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(requestedAssemblyName))
                {
                    return null;
                }
            }

            var assembly = ReadExistingAssembly(lookupAssemblyName);

            if (assembly != null)
            {
                return assembly;
            }

            assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, lookupAssemblyName);

            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    // The failure is cached before the Assembly.Load below, so if that call raises
                    // AssemblyResolve again for this name, the nested call returns null instead of
                    // recursing.
                    nullCache[requestedAssemblyName] = true;
                }
                // Only retargetable references fall through to loading by name; others return
                // null.
                if ((lookupAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    assembly = Assembly.Load(lookupAssemblyName);
                }
            }

            return assembly;
        }
    }
}
