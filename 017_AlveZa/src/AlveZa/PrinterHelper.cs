using System;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text;

namespace AlveZa
{
    /// <summary>
    /// Simple class to detect default printer
    /// </summary>
    public class PrinterHelper
    {
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool GetDefaultPrinter(StringBuilder pszBuffer, ref int size);

        /// <summary>
        /// Keeps the text before the first comma of a registry Device value. Blank text gives null.
        /// </summary>
        private static string ExtractPrinterName (string printerInfoString)
        {
            string[] split = printerInfoString.Split(new Char[] { ',' });
            string printerName = split[0].Trim();
            if (!string.IsNullOrWhiteSpace(printerName))
                return printerName;
            return null;
        }

        /// <summary>
        /// Returns printer listed by default in the Windows registry.
        /// </summary>
        public static string DefaultPrinter
        {

            get
            {
                // Lookup order is registry, then GetDefaultPrinter, then the first installed
                // printer. Each candidate must pass IsPrinterValid, so a stale entry falls through
                // to the next source.
                if (ReportsUtil.DefaultPrinterDetection == ReportsUtil.DefaultPrinterDetections.Registry || ReportsUtil.DefaultPrinterDetection == ReportsUtil.DefaultPrinterDetections.Default)
                {
                    var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows NT\\CurrentVersion\\Windows");
                    if (key != null)
                    {
                        // Try to find in the Device map, if not, take from basic information
                        var key2 = key?.OpenSubKey("Device");
                        if (key2 != null)
                        {
                            var keyNames = key2.GetSubKeyNames();
                            if (keyNames.Length > 0)
                            {
                                // Only the first subkey under Device is tried.
                                var key3 = key2.OpenSubKey(keyNames[0]);
                                if (key3 != null)
                                {
                                    if (key3.GetValue("Device") is string printerInfoString)
                                    {
                                        var printerName = ExtractPrinterName(printerInfoString);
                                        if (IsPrinterValid(printerName))
                                        {
                                            return printerName;
                                        }
                                    }
                                }
                            }
                        }

                        // Reached when the Device subkey gives no valid printer.
                        if (key?.GetValue("Device") is string printerInfoString2)
                        {
                            var printerName = ExtractPrinterName(printerInfoString2);
                            if (IsPrinterValid(printerName))
                            {
                                return printerName;
                            }
                        }
                    }
                }

                // If the name needs more than 256 characters, the call returns false and the code
                // moves on to installed printers.
                const int bufferSize = 256;
                var sb = new StringBuilder(bufferSize);
                var size = sb.Capacity;
                if (GetDefaultPrinter(sb, ref size))
                {
                    var printerName = sb.ToString().Trim();
                    if (IsPrinterValid(printerName))
                    {
                        if (!string.IsNullOrWhiteSpace(printerName))
                            return printerName;
                        return null;
                    }
                }


                // The first installed printer need not be the default one.
                var names = PrinterSettings.InstalledPrinters;
                if (names.Count > 0)
                {
                    return names[0];
                }

                // Thrown only when no source yields a name and no printer is installed.
                throw new Exception(Constants.TextErrorLocationFindingDefaultPrinter);
            }
        }

        /// <summary>
        /// Checks if the printer is vaid. If not throws an expcetion
        /// </summary>
        /// <param name="document">document holding printer</param>
        /// <exception cref="Exception"></exception>
        public static void CheckIfPrinterIsValid(System.Drawing.Printing.PrintDocument document)
        {
            if (!document.PrinterSettings.IsValid)
            {
                // A null name gets its own message instead of naming a missing printer.
                if (document.PrinterSettings.PrinterName == null)
                    throw new Exception(Constants.TextErrorNoPrinterForPrinting);

                throw new Exception(Constants.TextErrorPrinter + document.PrinterSettings.PrinterName + Constants.TextDoesNotExist);
            }
        }

        /// <summary>
        /// Checks if printer is valid and exist
        /// </summary>
        /// <param name="printerName">printer name</param>
        /// <returns>true if printer is valid</returns>
        public static bool IsPrinterValid(string printerName)
        {
            // Blank names are rejected before building PrinterSettings. An unknown name makes
            // IsValid false rather than throwing.
            if (string.IsNullOrWhiteSpace(printerName))
                return false;

            PrinterSettings ps = new PrinterSettings
            {
                PrinterName = printerName
            };

            return ps.IsValid;
        }        
    }
}
