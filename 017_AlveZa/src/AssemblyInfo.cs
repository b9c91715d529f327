using System;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;

sealed class AssemblyInfo
{

    /// <summary>
    /// Assembly Name
    /// </summary>
    static System.Reflection.AssemblyName GetAssemblyName()
    {
        return AssemblyExecuting().GetName();
    }

    /// <summary>
    /// Executing Assembly
    /// </summary>
    static Assembly AssemblyExecuting()
    {
        return Assembly.GetExecutingAssembly();
    }

    /// <summary>
    /// File version information
    /// </summary>
    static FileVersionInfo GetAssemblyFileVersionInfo()
    {
        return FileVersionInfo.GetVersionInfo(AssemblyExecuting().Location);
    }

    /// <summary>
    /// Return the name of the executing assembly (without extension).
    /// </summary>
    internal static string AssemblyName()
    {
        return GetAssemblyName().Name;
    }

    /// <summary>
    /// Return the description attribute of the executing assembly.
    /// </summary>
    internal static string FileDescription()
    {
        return GetAssemblyFileVersionInfo().FileDescription;
    }

    /// <summary>
    /// Return the file version of the executing assembly.
    /// </summary>
    internal static string FileVersion()
    {
        return GetAssemblyFileVersionInfo().FileVersion;
    }

    /// <summary>
    /// Parses a value from the full name of the executing assembly.
    /// </summary>
    internal static string ParseFullNameFirst()
    {
        // Match never returns null, so the null check below never fires; a failed match yields an
        // empty group value.
        Match mi = Regex.Match(AssemblyExecuting().FullName, @"Version=(.*?),");
        if (mi == null) return string.Empty;

        return mi.Groups[1].Value;
    }

    /// <summary>
    /// Parses a second value from the full name of the executing assembly.
    /// </summary>
    internal static string ParseFullNameSecond()
    {
        // The pattern comes from the string table; an empty string is returned when it does not
        // match.
        Match mi = Regex.Match(AssemblyExecuting().FullName, StringTable.Get(1812793322));
        if (mi == null) return string.Empty;

        return mi.Groups[1].Value;
    }

    /// <summary>
    /// Return the path for the currently executing assembly.
    /// </summary>
    internal static string Location()
    {
        return AssemblyExecuting().Location;
    }

    /// <summary>
    /// Return the file version of the current process's main module.
    /// </summary>
    internal static string ProcessFileVersion()
    {
        // This reads the host process's main module, which can differ from this assembly's own
        // file version.
        return FileVersionInfo.GetVersionInfo(
            System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName).FileVersion;
    }

    /// <summary>
    /// Ensure versions are padded for comparison.
    /// </summary>
    internal static string FormatVersion(string Version)
    {
        // Pads every numeric part to ten digits so that plain string comparison orders versions
        // numerically.
        return FormatVersionPadded(Version, 10);
    }

    /// <summary>
    /// Ensure versions are padded for comparison.
    /// </summary>
    internal static string FormatVersionPadded(string Version, int Pad)
    {
        // Only digit runs are kept, so separators and letters are dropped; input with no digits
        // returns an empty string.
        MatchCollection mc = Regex.Matches(Version, @"(\d+)");
        string fixedBuild = string.Empty;
        foreach (Match m in mc)
        {
            if (fixedBuild.Length > 0)
            {
                fixedBuild += ".";
            }
            // Example with pad 4: "1.20.3" becomes "0001.0020.0003". A part longer than the pad is
            // left as is, which can break ordering.
            fixedBuild += m.Value.PadLeft(Pad, '0');
        }

        return fixedBuild;
    }
}
