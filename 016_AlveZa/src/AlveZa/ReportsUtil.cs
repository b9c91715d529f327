/*
 * Reads and writes Reports AlveZa settings under one HKEY_LOCAL_MACHINE key and keeps debug file
 * copies in a temp folder named after the current process id. SaveDebugCopy goes through
 * GetDebugDirectory, so the folder exists before the copy is made.
 */
using System;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using System.Globalization;

namespace AlveZa
{
    public class ReportsUtil
    {
        /// <summary>
        /// How the default printer is found; Default and Registry read the user's registry first.
        /// </summary>
        public enum DefaultPrinterDetections
        {
            Default,
            Registry
        }

        /// <summary>
        /// The DefaultPrinterDetection value beside DebugMode (a number or a name); Default when
        /// it is missing or unknown.
        /// </summary>
        public static DefaultPrinterDetections DefaultPrinterDetection
        {
            get
            {
                DefaultPrinterDetections value;
                // Registry.GetValue gives null when the key or value is absent; parsing ignores
                // case, so registry or 1 both select Registry.
                var setting = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\AlveZa\Reports AlveZa", "DefaultPrinterDetection", null);
                return setting != null && Enum.TryParse(setting.ToString(), true, out value) ? value : DefaultPrinterDetections.Default;
            }
        }

        public static bool DebugMode
        {
            get
            {
                // Null here means the key itself is absent; a missing value under an existing key
                // returns the default 0.
                if (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\AlveZa\Reports AlveZa", "DebugMode", 0) == null)
                    return false;

                int val;
                // True only when the value's text parses to exactly 1.
                return (int.TryParse(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\AlveZa\Reports AlveZa", "DebugMode", 0).ToString(), out val) && val == 1);
            }
            set
            {
               Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\AlveZa\\Reports AlveZa", "DebugMode", value ? 1 : 0);
            }
        }

        public static DirectoryInfo GetDebugDirectory(bool createIfDoesNotExist)
        {
            var currentProcessId = Process.GetCurrentProcess().Id;
            // The per-process name keeps concurrent instances apart; the id is formatted with the
            // invariant culture.
            var debugDirectory = Path.Combine(Path.GetTempPath(), "Reports AlveZa debug (" + currentProcessId.ToString(CultureInfo.InvariantCulture) + ")");

            if (!Directory.Exists(debugDirectory))
            {
                Directory.CreateDirectory(debugDirectory);
            }
            return new DirectoryInfo(debugDirectory);
        }

        public static void SaveDebugCopy(string sourceFileName, string debugFileName)
        {
            var destFileName = Path.Combine(GetDebugDirectory(true).FullName, debugFileName);
            // Overwrites any earlier copy with the same name.
            File.Copy(sourceFileName, destFileName, true);
        }
    }
}
