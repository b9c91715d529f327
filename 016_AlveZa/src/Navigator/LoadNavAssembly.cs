using System;
using System.IO;
using System.Reflection;

namespace AlveZa
{
    /// <summary>
    /// Finds the ERP client's assemblies (Microsoft.Dynamics.Nav.*) that the program loads at run
    /// time, in the client folders under Program Files.
    /// </summary>
    public static class LoadNavAssembly
    {
        private static bool registered;

        public static void Register()
        {
            if (registered)
                return;
            registered = true;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                var name = new AssemblyName(args.Name).Name;
                if (!name.StartsWith("Microsoft.Dynamics.Nav.", StringComparison.Ordinal))
                    return null;
                foreach (var programFiles in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) })
                {
                    var navFolder = Path.Combine(programFiles, "Microsoft Dynamics NAV");
                    if (programFiles.Length == 0 || !Directory.Exists(navFolder))
                        continue;
                    foreach (var file in Directory.GetFiles(navFolder, name + ".dll", SearchOption.AllDirectories))
                        return Assembly.LoadFrom(file);
                }
                return null;
            };
        }
    }
}
