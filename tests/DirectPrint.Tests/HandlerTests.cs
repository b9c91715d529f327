using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using AlveZa.Tests;
using BusinessCentral;
using DirectPrintUtils;
using Newtonsoft.Json;
using Xunit;

/// <summary>
/// One handler polls the Business Central stand-in for all tests, with a raw CUPS queue
/// (ZebraTest) whose device is a socket the fixture listens on.
/// </summary>
public sealed class PollingHandler : IDisposable
{
    public readonly PrintQueueServer Server = new PrintQueueServer(0, "key") { MaxResponseSize = 500 };
    readonly TcpListener _Zebra = new TcpListener(IPAddress.Loopback, 0);
    readonly Process _Handler;
    readonly string _ProcessGuid;

    public PollingHandler()
    {
        _Zebra.Start();
        Handlers.Run("lpadmin", "-p ZebraTest -E -v socket://127.0.0.1:" + ((IPEndPoint)_Zebra.LocalEndpoint).Port);
        _Handler = Handlers.StartPolling(Server.ODataV4Url, "key", "TEST", out _ProcessGuid);
    }

    /// <summary>All the bytes of the next connection to the label printer.</summary>
    public async Task<byte[]> ReceiveLabel()
    {
        using (var client = await _Zebra.AcceptTcpClientAsync())
        using (var data = new MemoryStream())
        {
            await client.GetStream().CopyToAsync(data);
            return data.ToArray();
        }
    }

    public void Dispose()
    {
        Handlers.Stop(_Handler, _ProcessGuid);
        Handlers.Run("lpadmin", "-x ZebraTest");
        _Zebra.Stop();
        Server.Dispose();
    }
}

[Collection("Direct print data folder")]
public class HandlerTests : IClassFixture<PollingHandler>
{
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
    readonly PollingHandler _Polling;

    public HandlerTests(PollingHandler polling)
    {
        _Polling = polling;
    }

    [Fact]
    public void JobFileIsPrinted()
    {
        var text = "JobFile" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var job = new PrintJob { Id = 7, DocumentName = text, LocalPrinterName = "PDF", LicenseValid = true, Document = Pdfs.MakePdf(text) };
        var file = Path.GetTempFileName();
        File.WriteAllText(file, JsonConvert.SerializeObject(job));

        var handler = Handlers.Start(Handlers.JobFileSwitch, file);
        Assert.True(handler.WaitForExit(60000));

        Assert.Equal(0, handler.ExitCode);
        Assert.NotNull(Handlers.WaitForPrintedPdf(text));
    }

    [Fact]
    public void QueuedPdfIsPrintedAndReportedFinished()
    {
        var text = "Queued" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var job = _Polling.Server.Enqueue(new PrintQueueServer.Job { ServiceName = "TEST", ReportId = "1306", DocumentName = text, LocalPrinterName = "PDF", LicenseValid = true, ContentType = "Pdf", Document = Pdfs.MakePdf(text) });

        Assert.Equal("Finished", _Polling.Server.WaitForStatus(job.Id, Wait)?.Status);
        Assert.NotNull(Handlers.WaitForPrintedPdf(text));
    }

    [Fact]
    public void PrintersArePublished()
    {
        var printers = _Polling.Server.WaitForPrinters(Wait);

        Assert.Contains("\"Name\":\"PDF\"", printers);
    }

    [Fact]
    public async Task ZebraJobBytesReachThePrinter()
    {
        var label = Encoding.ASCII.GetBytes("^XA^FO50,50^ADN,36,20^FDAlveZa^FS^XZ");
        var received = _Polling.ReceiveLabel();
        var job = _Polling.Server.Enqueue(new PrintQueueServer.Job { ServiceName = "TEST", ReportId = "1", DocumentName = "Label", LocalPrinterName = "ZebraTest", LicenseValid = true, ContentType = "Zebra", Document = label });

        Assert.Equal("Finished", _Polling.Server.WaitForStatus(job.Id, Wait)?.Status);
        Assert.True(await Task.WhenAny(received, Task.Delay(Wait)) == received);
        Assert.Equal(label, await received);
    }

    [Fact]
    public void ApiErrorCodeTurnsTheStatusRed()
    {
        string processGuid;
        var handler = Handlers.StartPolling(_Polling.Server.ODataV4Url, "wrong key", "WRONGKEY", out processGuid);
        try
        {
            HandlerStatus.Status status = null;
            for (var i = 0; i < 120 && (status == null || status.StatusType != HandlerStatus.HandlerStatusType.Red); i++)
            {
                System.Threading.Thread.Sleep(500);
                status = HandlerStatus.GetStatus("tenant", "env", "WRONGKEY");
            }

            Assert.Equal(HandlerStatus.HandlerStatusType.Red, status?.StatusType);
            Assert.Contains("The security key is not valid", status.ExtendedInformation);
        }
        finally
        {
            Handlers.Stop(handler, processGuid);
        }
    }
}
