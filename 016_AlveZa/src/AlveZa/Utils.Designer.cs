using System;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace AlveZa
{
    /// <summary>
    /// The members the designer (002) calls.
    /// </summary>
    public static partial class Utils
    {
        /// <summary>The name with the characters a file name cannot hold left out.</summary>
        public static string CreateValidFilename(string name)
        {
            return new string((name ?? "").Where(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0 && c != '\\' && c != '/' && c != ':').ToArray());
        }

        /// <summary>A full path in one case with one kind of separator, so that two spellings of a path compare equal; null stays null.</summary>
        public static string MakeComparablePath(string path)
        {
            return path == null ? null : Path.GetFullPath(path).Replace('\\', '/').TrimEnd('/').ToLowerInvariant();
        }

        /// <summary>The compatibility of a NAV version (of finsql.exe): 7 is NAV 2013, 8 and 9 NAV 2015/2016, 10 NAV 2017, 11 NAV 2018, later Business Central.</summary>
        public static NavCompatibility GetNavCompatibility(Version version)
        {
            if (version.Major <= 7)
                return NavCompatibility.NAV2013;
            if (version.Major <= 9)
                return NavCompatibility.Nav2015;
            if (version.Major == 10)
                return NavCompatibility.NAV2017;
            return version.Major == 11 ? NavCompatibility.Nav2018 : NavCompatibility.BCOnPrem;
        }

        /// <summary>An enum value's Description attribute, or its name.</summary>
        public static string GetDescription(Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var description = field?.GetCustomAttributes(typeof(DescriptionAttribute), false).Cast<DescriptionAttribute>().FirstOrDefault();
            return description?.Description ?? value.ToString();
        }
    }
}
