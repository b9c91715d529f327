using System.IO;
using System.Linq;

namespace AlveZa
{
    /// <summary>
    /// Checks on an extension (.app) and the AL source it was built from.
    /// </summary>
    public static partial class ExtensionHelper
    {
        /// <summary>
        /// Null when the extension is newer than every .al file of the source (a file or a folder),
        /// else what is out of date.
        /// </summary>
        public static string CheckCompiledState(string appFileName, string sourcePath)
        {
            if (!File.Exists(appFileName))
                return string.Format("The extension {0} does not exist; compile the source first.", appFileName);
            string[] files = Directory.Exists(sourcePath) ? Directory.GetFiles(sourcePath, "*.al", SearchOption.AllDirectories) : new[] { sourcePath };
            string newer = files.FirstOrDefault(f => File.GetLastWriteTimeUtc(f) > File.GetLastWriteTimeUtc(appFileName));
            return newer == null ? null : string.Format("{0} was changed after the extension {1} was compiled; compile it again first.", newer, appFileName);
        }
    }
}
