/*
 * Finds the default printer's name and checks that a PrintDocument's printer settings are usable,
 * throwing exceptions with formatted messages otherwise. DefaultPrinter first reads a string value
 * from a current-user registry key and, if absent, asks winspool's GetDefaultPrinter.
 */
using System;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using System.ComponentModel;

namespace AlveZa
{
    public class PrinterHelper
    {
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool GetDefaultPrinter(StringBuilder pszBuffer, ref int size);

        public static string DefaultPrinter
        {
            get
            {
                string networkPrinter;
                // A missing key or value yields null through ?. and as, which falls through to the
                // API call.
                networkPrinter = Registry.CurrentUser.OpenSubKey(StringDecryptor.dg(1314554558))?.GetValue(StringDecryptor.dg(1314554497), null) as string;

                if (networkPrinter != null)
                {
                    // The registry value holds comma-separated fields; only the text before the
                    // first comma is returned.
                    return networkPrinter.Split(',')[0];
                }

                // size passes the 256-character buffer length in; a false return, including a
                // too-small buffer, leads to the exception below.
                var dp = new StringBuilder(256);
                var size = dp.Capacity;
                if (GetDefaultPrinter(dp, ref size))
                {
                    return dp.ToString().Trim();
                }
                // Read right after the failed call, as the import sets SetLastError, so the code
                // describes this failure.
                var errorCode = Marshal.GetLastWin32Error();
                var errorMsg = new Win32Exception(errorCode).Message;
                throw new Exception(string.Format(StringDecryptor.dg(1314557302), errorCode, errorMsg));
            }
        }

        public PrinterHelper()
        {

        }

        public static void CheckIfPrinterIsValid(PrintDocument document)
        {
            if(!document.PrinterSettings.IsValid)
            {
                // A separate message covers a missing printer name; otherwise the name goes into
                // the message.
                if (document.PrinterSettings.PrinterName == null)
                {
                    throw new Exception(StringDecryptor.dg(1314557236));
                }

                throw new Exception(string.Format(StringDecryptor.dg(1314557409), document.PrinterSettings.PrinterName));
            }
        }
    }

}
