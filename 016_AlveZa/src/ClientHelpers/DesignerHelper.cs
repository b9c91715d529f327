using Microsoft.Win32;

namespace AlveZa.ClientHelpers
{
    /// <summary>
    /// Where the installed designer is, from the designer's registry key.
    /// </summary>
    public class DesignerHelper
    {
        const string DesignKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\AlveZa\Reports AlveZa\Design";

        /// <summary>
        /// The full path of Design.exe; null when the designer is not installed.
        /// </summary>
        public static string GetRealDesignerPath()
        {
            return Registry.GetValue(DesignKey, "Path", null) as string;
        }

        /// <summary>
        /// The users (comma-separated) allowed to design; empty or null allows everybody.
        /// </summary>
        public static string GetDesignerUsers()
        {
            return Registry.GetValue(DesignKey, "Users", null) as string;
        }
    }
}
