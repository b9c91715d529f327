using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DirectPrint;
using DirectPrintUtils;

/// <summary>
/// Runs the handler (005) as the service (004) starts it: its switches come from the same
/// decoder calls, its data folder from ALVEZA_DIRECTPRINT_DATA.
/// </summary>
static class Handlers
{
    public static readonly string ConfigSwitch = StringDecoder.dc(2053877834);
    public static readonly string ProcessGuidSwitch = StringDecoder.dc(2053877795);
    public static readonly string ParentSwitch = StringDecoder.dc(2053877783);
    public static readonly string InstanceSwitch = StringDecoder.dc(2053877785);
    public static readonly string JobFileSwitch = StringDecoder.dc(2053878007);

    static Handlers()
    {
        var data = Path.Combine(Path.GetTempPath(), "alveza-directprint-tests-" + Process.GetCurrentProcess().Id);
        Environment.SetEnvironmentVariable("ALVEZA_DIRECTPRINT_DATA", data);
    }

    public static Process Start(params string[] args)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlveZa.DirectPrintHandler.exe");
        var startInfo = new ProcessStartInfo("mono", "--debug \"" + exe + "\" " + string.Join(" ", args.Select(a => CommandLine.EncodeParameterArgument(a, true))))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        var process = Process.Start(startInfo);
        process.OutputDataReceived += (s, e) => { };
        process.BeginOutputReadLine();
        return process;
    }

    /// <summary>
    /// Saves an environment configuration for the print queue and starts a polling handler for
    /// it, with its handler signal set; removing the signal stops it.
    /// </summary>
    public static Process StartPolling(string oDataV4, string securityKey, string serviceName, out string processGuid)
    {
        var config = new ServiceConfig.EnvironmentConfiguration
        {
            Version = 2,
            AadTenantId = "tenant",
            EnvironmentName = "env",
            ServiceName = serviceName,
            ODataV4 = oDataV4,
            SecurityKey = securityKey,
            Authentication = ServiceConfig.AuthType.UserPassword
        };
        config.SaveConfiguration();
        processGuid = Guid.NewGuid().ToString();
        SignalHelper.SetSignal(processGuid);
        return Start(ConfigSwitch, config.FileName, ProcessGuidSwitch, processGuid,
            ParentSwitch, Process.GetCurrentProcess().Id.ToString(), InstanceSwitch, "0");
    }

    public static void Stop(Process handler, string processGuid)
    {
        SignalHelper.ResetSignal(processGuid);
        if (!handler.WaitForExit(15000))
            handler.Kill();
    }

    public static string Run(string fileName, string arguments)
    {
        using (var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
        {
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }

    /// <summary>
    /// The text of the PDF that the CUPS PDF queue wrote (~/PDF) showing the text, or null.
    /// </summary>
    public static string WaitForPrintedPdf(string text)
    {
        var folder = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/root", "PDF");
        for (var i = 0; i < 120; i++)
        {
            if (Directory.Exists(folder))
            {
                foreach (var file in new DirectoryInfo(folder).GetFiles("*.pdf").Where(f => f.LastWriteTime > DateTime.Now.AddMinutes(-5)))
                {
                    var printed = Run("pdftotext", "\"" + file.FullName + "\" -");
                    if (printed.Contains(text))
                        return printed;
                }
            }
            Thread.Sleep(500);
        }
        return null;
    }
}
