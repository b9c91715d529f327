using System;
using Microsoft.Win32;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text;
using PrintDocument = System.Drawing.Printing.PrintDocument;

namespace AlveZa
{
    /// <summary>
    /// This class can be used to determine the default printer and to detect whether a printer is valid
    /// </summary>
    public class PrinterHelper
    {
        /// <summary>
        /// size is passed in characters and updated by the call; the caller below uses 256.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        // 'pszBuffer' buffersize is 'size' characters
        public static extern bool GetDefaultPrinter(StringBuilder pszBuffer, ref int size);

        /// <summary>
        /// Keeps the text before the first comma, trimmed: "Office,winspool,Ne01:" gives "Office".
        /// Returns null when that part is blank.
        /// </summary>
        private static string GetOutputInsideParentheses(string output)
        {
            string stringPrinterport = output.Split(new[] { ',' })[0].Trim();

            if (!string.IsNullOrWhiteSpace(stringPrinterport))
                return stringPrinterport;

            return null;
        }

        /// <summary>
        /// Get the default printer of the system
        /// </summary>
        public static string DefaultPrinter
        {
            // Order: the registry (only in the default or Registry detection mode), then
            // GetDefaultPrinter, then the first installed printer, and it throws when there is
            // none. Registry and Win32 names must pass IsPrinterValid; the installed-printer
            // fallback is not checked.
            get 
            {
                if (ReportsUtil.DefaultPrinterDetection == default(ReportsUtil.DefaultPrinterDetections) || ReportsUtil.DefaultPrinterDetection == ReportsUtil.DefaultPrinterDetections.Registry)
                {
                    var rkPrinters = Registry.CurrentUser.OpenSubKey(StringLookup.gp(1335179724));
                    if (rkPrinters != null)
                    {
                        var rkWindows = rkPrinters?.OpenSubKey(StringLookup.gp(1335179529));
                        if (rkWindows != null)
                        {
                            string[] windowsPrinterNames = rkWindows.GetSubKeyNames();
                            if (windowsPrinterNames.Length > 0)
                            {
                                // Only the first subkey is consulted, in whatever order
                                // GetSubKeyNames returns.
                                var windowsPrinterKey = rkWindows.OpenSubKey(windowsPrinterNames[0]);
                                if (windowsPrinterKey != null)
                                {
                                    string stringReturned = windowsPrinterKey.GetValue(StringLookup.gp(1335179621)) as string;
                                    if (stringReturned != null)
                                    {
                                        var printerName = GetOutputInsideParentheses(stringReturned);
                                        if (IsPrinterValid(printerName))
                                            return printerName;
                                    }
                                }
                            }
                        }

                        // If no subkey gives a valid name, the same value name is read from the
                        // parent key itself.
                        var stringValue = rkPrinters?.GetValue(StringLookup.gp(1335179621)) as string;
                        if (stringValue != null)
                        {
                            var printerName = GetOutputInsideParentheses(stringValue);
                            if (IsPrinterValid(printerName))
                                return printerName;
                        }
                    }
                }

                var printername = new StringBuilder(256);
                int size = printername.Capacity;
                if (GetDefaultPrinter(printername, ref size))
                {
                    string name = printername.ToString().Trim();
                    if (IsPrinterValid(name))
                    {
                        if (!string.IsNullOrWhiteSpace(name))
                            return name;

                        return null;
                    }
                }

                var installedPrintersList = PrinterSettings.InstalledPrinters;
                if (installedPrintersList.Count > 0)
                    return installedPrintersList[0];

                throw new Exception(StringLookup.gp(1335179600));
            }
        }

        /// <summary>
        /// Check the settings of the printerSettings object of the document
        /// </summary>
        public static void CheckIfPrinterIsValid(PrintDocument document)
        {
            // A null printer name gets its own message; otherwise the message includes the name.
            if (!document.PrinterSettings.IsValid)
            {
                if (document.PrinterSettings.PrinterName == null)
                    throw new Exception(StringLookup.gp(1335179397));

                throw new Exception(StringLookup.gp(1335179320) + document.PrinterSettings.PrinterName + StringLookup.gp(1335179285));
            }
        }

        /// <summary>
        /// Check if the printer is valid
        /// </summary>
        public static bool IsPrinterValid(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName))
                return false;

            // Validity is checked by giving the name to a new PrinterSettings and reading IsValid.
            // Mono's PrinterSettings fails on a name its print system does not know: not valid.
            try
            {
                var settings = new PrinterSettings { PrinterName = printerName };
                return settings.IsValid;
            }
            catch (NullReferenceException)
            {
                return false;
            }
        }
    }
}
