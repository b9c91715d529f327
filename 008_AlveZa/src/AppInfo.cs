/*
 * Reports identity and version details of the assembly that holds this code and of the running
 * process, using reflection and the file version resource. Every getter fetches these details
 * again, since nothing is cached. PadVersionNumbers rewrites a version string in a fixed-width
 * form.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;

internal sealed class AppInfo
{
    private static Assembly GetAssembly()
    {
        return Assembly.GetExecutingAssembly();
    }

    private static AssemblyName GetAssemblyName()
    {
        return GetAssembly().GetName();
    }

    private static FileVersionInfo GetVersionInfo()
    {
        return FileVersionInfo.GetVersionInfo(GetAssembly().Location);
    }

    internal static string GetAssemblyShortName()
    {
        return GetAssemblyName().Name;
    }

    internal static string GetFileDescription()
    {
        return GetVersionInfo().FileDescription;
    }

    internal static string GetFileVersion()
    {
        return GetVersionInfo().FileVersion;
    }

    internal static string GetAssemblyVersion()
    {
        // Returns the first capture group of the looked-up pattern run on the assembly full name.
        // When the pattern does not match, the group value is the empty string.
        Match match = Regex.Match(GetAssembly().FullName, StringLookup.Get(1335177470));
        if (match == null)
            return string.Empty;
        return match.Groups[1].Value;
    }

    internal static string GetAssemblyToken()
    {
        Match match = Regex.Match(GetAssembly().FullName, StringLookup.Get(1335177410));
        if (match == null)
            return string.Empty;
        return match.Groups[1].Value;
    }

    internal static string GetAssemblyLocation()
    {
        return GetAssembly().Location;
    }

    internal static string GetProcessFileVersion()
    {
        // Reads the main module of the current process, which is the host executable and may be a
        // different file from GetAssemblyLocation.
        return FileVersionInfo.GetVersionInfo(Process.GetCurrentProcess().MainModule.FileName).FileVersion;
    }

    internal static string PadVersionNumbers(string version)
    {
        return PadVersionNumbers(version, 10);
    }

    internal static string PadVersionNumbers(string version, int width)
    {
        // Each match is left-padded with zeros to the width, so a match of 3 at width 10 becomes
        // 0000000003, and a longer match stays whole. The padded parts are joined by the looked-up
        // separator, and no matches give an empty string.
        MatchCollection matches = Regex.Matches(version, StringLookup.Get(1335177273));
        string result = string.Empty;
        foreach (Match match in matches)
        {
            if (result.Length > 0)
                result += StringLookup.Get(1335171843);
            result += match.Value.PadLeft(width, '0');
        }
        return result;
    }
}
