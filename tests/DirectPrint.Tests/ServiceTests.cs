using System;
using System.Diagnostics;
using System.IO;
using AlveZa.Tests;
using BusinessCentral;
using DirectPrint;
using DirectPrintUtils;
using Xunit;

/// <summary>
/// The service (004) started as the control panel starts it: /RUN /PARENT with this process.
/// Its stop signal ends every handler of the data folder, so the tests sharing it run one by one.
/// </summary>
[Collection("Direct print data folder")]
public class ServiceTests
{
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

    [Fact]
    public void ServiceKeepsAHandlerPerEnvironmentUntilItsStopSignal()
    {
        var document = Pdfs.MakePdf("Service");
        using (var server = new PrintQueueServer(0, "first"))
        {
            var config = new ServiceConfig.EnvironmentConfiguration { Version = 2, AadTenantId = "tenant", EnvironmentName = "service", ServiceName = "SERVICE", ODataV4 = server.ODataV4Url, SecurityKey = "first", Authentication = ServiceConfig.AuthType.UserPassword };
            config.SaveConfiguration();
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlveZa.DirectPrintService.exe");
            var service = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" /RUN /PARENT " + Process.GetCurrentProcess().Id) { UseShellExecute = false, RedirectStandardOutput = true });
            service.BeginOutputReadLine();
            try
            {
                var first = server.Enqueue(new PrintQueueServer.Job { ServiceName = "SERVICE", ReportId = "1", DocumentName = "First", LocalPrinterName = "PDF", LicenseValid = true, ContentType = "Pdf", Document = document });
                Assert.Equal("Finished", server.WaitForStatus(first.Id, Wait)?.Status);

                // A new key reaches the queue only through a handler started again with the changed file.
                server.SecurityKey = config.SecurityKey = "second";
                config.SaveConfiguration();
                var second = server.Enqueue(new PrintQueueServer.Job { ServiceName = "SERVICE", ReportId = "1", DocumentName = "Second", LocalPrinterName = "PDF", LicenseValid = true, ContentType = "Pdf", Document = document });
                Assert.Equal("Finished", server.WaitForStatus(second.Id, Wait)?.Status);

                ServiceCommunicaiton.SignalServiceStop(true);
                Assert.True(service.WaitForExit(30000));
                Assert.Equal(0, service.ExitCode);
                HandlerStatus.Status status = null;
                for (var i = 0; i < 60 && status?.StatusType != HandlerStatus.HandlerStatusType.None; i++)
                {
                    System.Threading.Thread.Sleep(500);
                    status = HandlerStatus.GetStatus("tenant", "service", "SERVICE");
                }
                Assert.Equal(HandlerStatus.HandlerStatusType.None, status?.StatusType);
            }
            finally
            {
                if (!service.HasExited)
                    service.Kill();
                ServiceCommunicaiton.SignalServiceStop(false);
                config.RemoveConfiguration();
            }
        }
    }
}
