using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace DirectPrintUtils
{
    /// <summary>
    /// Label jobs: the document holds the printer's own language (ZPL or the like) and goes to the
    /// printer unchanged, bypassing the driver.
    /// </summary>
    public static class PrintHelperZebra
    {
        public static void Print(PrintJob job, out string message)
        {
            var printerName = PrintHelperPdf.GetPrinterName(job.LocalPrinterName);
            var title = string.IsNullOrEmpty(job.DocumentName) ? "Label " + job.Id : job.DocumentName;
            RawPrinter.Send(printerName, title, job.Document);
            message = string.Format("{0} bytes sent to printer '{1}'", job.Document.Length, printerName);
        }
    }

    /// <summary>
    /// Sends bytes to a print queue as they are: through the spooler's RAW data type on Windows,
    /// and through CUPS (lp -o raw) elsewhere.
    /// </summary>
    static class RawPrinter
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class DOCINFO
        {
            public string pDocName;
            public string pOutputFile;
            public string pDataType;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFO pDocInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        public static void Send(string printerName, string title, byte[] data)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                SendToCups(printerName, title, data);
                return;
            }

            IntPtr printer;
            if (!OpenPrinter(printerName, out printer, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to open printer '" + printerName + "'");
            try
            {
                int written;
                if (StartDocPrinter(printer, 1, new DOCINFO { pDocName = title, pDataType = "RAW" }) == 0 ||
                    !StartPagePrinter(printer) ||
                    !WritePrinter(printer, data, data.Length, out written) ||
                    !EndPagePrinter(printer) || !EndDocPrinter(printer))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to send the label to printer '" + printerName + "'");
            }
            finally
            {
                ClosePrinter(printer);
            }
        }

        static void SendToCups(string printerName, string title, byte[] data)
        {
            var startInfo = new ProcessStartInfo("lp", "-d " + CommandLine.EncodeParameterArgument(printerName, true) + " -o raw -t " + CommandLine.EncodeParameterArgument(title, true))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(startInfo))
            {
                process.StandardInput.BaseStream.Write(data, 0, data.Length);
                process.StandardInput.Close();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new Exception("Unable to send the label to printer '" + printerName + "': " + error.Trim());
            }
        }
    }
}
