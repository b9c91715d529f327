/*
 * Adds or removes a value named after the product in the current user's Run registry key, so the
 * executable starts with /TRAY at logon, and reports whether that value matches.
 */
using System.Windows.Forms;
using Microsoft.Win32;

namespace DirectPrintUI
{
    // https://stackoverflow.com/questions/5989073/create-a-windows-application-to-run-on-startup
    public static class RunOnStartup
    {
        static string GetStartupCommand()
        {
            return '"' + Application.ExecutablePath + '"' + $" /TRAY";
        }

        static RegistryKey GetStartupRegistryKey()
        {
            // Created where it is missing (Mono's registry starts empty); Windows always has it.
            return Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
        }

        public static void SetStartup(bool runOnStartup)
        {
            RegistryKey key = GetStartupRegistryKey();
            if (runOnStartup)
            {
                key.SetValue(Application.ProductName, GetStartupCommand());
            }
            else
            {
                key.DeleteValue(Application.ProductName, throwOnMissingValue: false);
            }
        }
        public static bool GetStartup()
        {
            string reg = GetStartupRegistryKey().GetValue(Application.ProductName)?.ToString();
            // Only an exact match counts, so an entry pointing at another path or lacking the
            // quotes reads as false.
            return reg == GetStartupCommand();

        }
    }
}
