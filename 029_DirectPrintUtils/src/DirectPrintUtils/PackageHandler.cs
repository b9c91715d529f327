using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DirectPrint;

namespace DirectPrintUtils
{
    /// <summary>
    /// Package jobs go to a locally installed handler program instead of a printer. Each handler
    /// is a folder named by its GUID in the PackageHandlers folder, holding one program; the GUIDs
    /// are published to Business Central beside the printers, and a package job names its handler
    /// as its printer. The program is started with the package file and the result file to write.
    /// </summary>
    public static class PackageHandler
    {
        static DirectoryInfo HandlerDirectory
        {
            get { return ServiceConfig.ConfigurationDirectory.CreateSubdirectory("PackageHandlers"); }
        }

        public static IEnumerable<string> InstalledHandlers
        {
            get
            {
                Guid guid;
                return HandlerDirectory.GetDirectories().Select(d => d.Name).Where(n => Guid.TryParse(n, out guid)).OrderBy(n => n).ToList();
            }
        }

        public static void HandlePackage(PrintJob job, out byte[] result, out string message)
        {
            var folder = new DirectoryInfo(Path.Combine(HandlerDirectory.FullName, job.LocalPrinterName ?? string.Empty));
            var program = folder.Exists ? folder.GetFiles("*.exe").FirstOrDefault() : null;
            if (program == null)
                throw new Exception("The package handler '" + job.LocalPrinterName + "' is not installed.");

            var packageFile = Path.GetTempFileName();
            var resultFile = packageFile + ".result";
            try
            {
                File.WriteAllBytes(packageFile, job.Document);
                var startInfo = new ProcessStartInfo(program.FullName,
                    CommandLine.EncodeParameterArgument(packageFile, true) + " " + CommandLine.EncodeParameterArgument(resultFile, true))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    WorkingDirectory = folder.FullName
                };
                using (var process = Process.Start(startInfo))
                {
                    var output = process.StandardOutput.ReadToEnd();
                    if (!process.WaitForExit(job.TimeOut > 0 ? job.TimeOut * 1000 : -1))
                    {
                        process.Kill();
                        throw new TimeoutException("The package handler '" + job.LocalPrinterName + "' did not finish within " + job.TimeOut + " seconds.");
                    }
                    if (process.ExitCode != 0)
                        throw new Exception(string.Format("The package handler '{0}' failed with exit code {1}: {2}", job.LocalPrinterName, process.ExitCode, output.Trim()));
                    message = output.Trim();
                }
                result = File.Exists(resultFile) ? File.ReadAllBytes(resultFile) : null;
            }
            finally
            {
                File.Delete(packageFile);
                if (File.Exists(resultFile))
                    File.Delete(resultFile);
            }
        }
    }
}
