/*
 * Passes command-line arguments from a later instance to the running one through files in the temp
 * folder named after the sender's process id. The sender writes the file, the receiver claims it
 * by renaming, then reads and deletes it, and startup clears leftovers.
 */
using AlveZa.IO;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DirectPrintUI
{
    class SingleInstanceApp
    {
        internal class LauncherPackage
        {
            public String[] args { get; set; }

            public static void Save(String fileName, LauncherPackage pkg)
            {
                // Arguments are stored one per line, so an argument containing a newline comes
                // back split, and an empty array comes back as one empty string.
                string text = String.Join("\n", pkg.args);
                File.WriteAllText(fileName, text);
            }

            public static LauncherPackage Load(String fileName)
            {
                string text = File.ReadAllText(fileName);
                // Removing carriage returns lets files with Windows line endings split the same
                // way.
                text = text.Replace("\r", "");
                var res = text.Split(new char[] { '\n' });
                return new LauncherPackage { args = res };
            }
        }

        static readonly String PackagePrefix = $"AlveZa.DirectPrintUI.";
        static readonly String PackageExtension = ".txt";

        internal static void CreateLauncherPackage(IntPtr id, String[] args)
        {
            var fileName = GetPackageFileName(id);

            var package = new LauncherPackage { args = args };

            LauncherPackage.Save(fileName, package);
        }

        static DirectoryInfo PackageDir
        {
            get { return new DirectoryInfo(Path.GetTempPath()); }
        }

        static String GetPackageFileName(IntPtr id)
        {
            // For example, process id 4120 maps to "AlveZa.DirectPrintUI.4120.txt" in the temp
            // folder.
            var fileName = PackagePrefix + ((int)id).ToString(CultureInfo.InvariantCulture) + PackageExtension;
            return Path.Combine(PackageDir.FullName, fileName);
        }

        internal static void CleanOldPackages()
        {
            foreach (var file in PackageDir.GetFiles(PackagePrefix + "*" + PackageExtension))
            {
                FileHelper.TryDelete(file);
            }
        }

        internal static LauncherPackage GetLauncherPackage(IntPtr id)
        {
            var fileName = GetPackageFileName(id);
            var newFile = fileName + "." + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);
            try
            {
                // Renaming to a name suffixed with this process id claims the file, so when two
                // readers race only one rename succeeds; a missing file or a failed move gives
                // null.
                File.Move(fileName, newFile);
            }
            catch
            {
                return null;
            }
            if (!File.Exists(newFile))
            {
                return null;
            }

            var res = LauncherPackage.Load(newFile);
            FileHelper.TryDelete(newFile);

            return res;
        }
    }
}
