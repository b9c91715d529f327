using System.IO;
using System.Text.RegularExpressions;

namespace AlveZa
{
    // The files of an AL extension folder that a report's source sits in (the designer's part).
    public static partial class ExtensionHelper
    {
        /// <summary>BCCloud or BCOnPrem, as the folder's app.json targets; null without one.</summary>
        public static Utils.NavCompatibility? GetNavCompatibility(DirectoryInfo folder)
        {
            var appJson = new FileInfo(Path.Combine(folder.FullName, "app.json"));
            if (!appJson.Exists)
                return null;
            return Regex.IsMatch(File.ReadAllText(appJson.FullName), @"""target""\s*:\s*""OnPrem""") ? Utils.NavCompatibility.BCOnPrem : Utils.NavCompatibility.BCCloud;
        }

        /// <summary>The file of the table and page extensions beside a report's AL file.</summary>
        public static FileInfo GetExtensionFileInfo(string alFile)
        {
            return new FileInfo(Path.Combine(Path.GetDirectoryName(alFile), Path.GetFileNameWithoutExtension(alFile) + ".Extensions.al"));
        }

        /// <summary>A layout file the AL object names, relative to the object's folder.</summary>
        public static FileInfo GetLayoutFileInfo(string alFile, string layoutPath)
        {
            return new FileInfo(Path.Combine(Path.GetDirectoryName(alFile), layoutPath ?? ""));
        }
    }
}
