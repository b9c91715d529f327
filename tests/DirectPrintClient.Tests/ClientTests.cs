using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlveZa.Tests;
using DevExpress.Pdf;
using DirectPrint;
using DirectPrintUtils;
using Newtonsoft.Json;
using Xunit;

/// <summary>
/// Runs the client (007) as the file association does: one job file as its argument.
/// Client.json in the data folder makes it end after the job instead of waiting in the tray.
/// </summary>
public class ClientTests
{
    static readonly string Jobs = Path.Combine(Path.GetTempPath(), "alveza-client-tests-" + Process.GetCurrentProcess().Id);

    static ClientTests()
    {
        // The handler tests' helpers choose the data folder.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Handlers).TypeHandle);
        File.WriteAllText(Path.Combine(ServiceConfig.ConfigurationDirectory.FullName, "Client.json"), "{\"StayInMemory\": false}");
        Directory.CreateDirectory(Jobs);
        // The job file extension, as the client names it when it refuses another one.
        string error;
        Run("Probe.txt", new byte[0], out error);
        Extension = Regex.Match(error, @"only handles files with the (\.\w+) extension").Groups[1].Value;
    }

    static readonly string Extension;

    static Process Run(string fileName, byte[] job, out string error)
    {
        var file = Path.Combine(Jobs, fileName);
        File.WriteAllBytes(file, job);
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlveZa.DirectPrintClient.exe");
        var client = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + file + "\"") { UseShellExecute = false, RedirectStandardError = true });
        var errorText = client.StandardError.ReadToEndAsync();
        // An error in the job shows a message box, which waits for the user.
        if (!client.WaitForExit(90000))
            client.Kill();
        client.WaitForExit();
        error = errorText.Result;
        return client;
    }

    /// <summary>A PDF job with the JSON line the engine appends: printer, licence and base64 settings.</summary>
    static byte[] PdfJob(string text, bool licenseValid)
    {
        var info = new { LocalPrinter = "PDF", LicenseValid = licenseValid, LicenseMessage = licenseValid ? "" : "Trial", Settings = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"Copies\": 1}")) };
        return Pdfs.MakePdf(text).Concat(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(info))).ToArray();
    }

    [Fact]
    public void LicensedPdfJobIsPrinted()
    {
        var text = "Licensed" + Guid.NewGuid().ToString("N").Substring(0, 8);
        string error;
        var client = Run(text + ".pdf" + Extension, PdfJob(text, true), out error);

        Assert.Equal(0, client.ExitCode);
        Assert.NotNull(Handlers.WaitForPrintedPdf(text));
        Assert.False(File.Exists(Path.Combine(Jobs, text + ".pdf" + Extension)));
    }

    [Fact]
    public void MetadataAttachmentNamesThePrinter()
    {
        var text = "Attached" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var pdf = new MemoryStream();
        using (var processor = new PdfDocumentProcessor())
        {
            // As the engine's EncodePdf writes it: version 2, the printer, the settings.
            processor.LoadDocument(new MemoryStream(Pdfs.MakePdf(text)));
            processor.AttachFile(new PdfFileAttachment { FileName = "print.ini", Data = Encoding.UTF8.GetBytes("2\r\nPDF\r\n\r\n") });
            processor.SaveDocument(pdf);
        }
        string error;
        var client = Run(text + Extension, pdf.ToArray(), out error);

        // The attachment makes the stand-in's page a transparency group, which the queue prints as a picture.
        Assert.NotNull(WaitForPrintedPage(client));
    }

    [Fact]
    public void UnlicensedPdfIsPrintedWithTheTrialStamp()
    {
        string error;
        var client = Run("Unlicensed.pdf" + Extension, PdfJob("Unlicensed", false), out error);

        var page = WaitForPrintedPage(client);
        Assert.NotNull(page);
        Assert.True(RedPixelsAtTheTop(page) > 20);
    }

    [Fact]
    public void ZipOfTwoJobsIsPrintedEntryByEntry()
    {
        var first = "First" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var second = "Second" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            // A folder entry, as zip tools write one, holds no job.
            archive.CreateEntry("Jobs/");
            foreach (var text in new[] { first, second })
                using (var entry = archive.CreateEntry("Jobs/" + text + ".pdf").Open())
                {
                    var job = PdfJob(text, true);
                    entry.Write(job, 0, job.Length);
                }
        }
        string error;
        Run("Two" + Extension, zip.ToArray(), out error);

        Assert.NotNull(Handlers.WaitForPrintedPdf(first));
        Assert.NotNull(Handlers.WaitForPrintedPdf(second));
    }

    [Fact]
    public async Task ZebraJobBytesReachThePrinter()
    {
        var zebra = new TcpListener(IPAddress.Loopback, 0);
        zebra.Start();
        Handlers.Run("lpadmin", "-p ZebraClientTest -E -v socket://127.0.0.1:" + ((IPEndPoint)zebra.LocalEndpoint).Port);
        try
        {
            var label = Encoding.ASCII.GetBytes("^XA^FO50,50^ADN,36,20^FDClient^FS^XZ");
            var job = new PrintJob { DocumentName = "Label", LocalPrinterName = "ZebraClientTest", LicenseValid = true, ContentType = JobContentType.Zebra, Document = label };
            var accepted = zebra.AcceptTcpClientAsync();
            string error;
            Run("Label" + Extension, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(job)), out error);

            Assert.True(await Task.WhenAny(accepted, Task.Delay(60000)) == accepted);
            using (var client = await accepted)
            using (var data = new MemoryStream())
            {
                await client.GetStream().CopyToAsync(data);
                Assert.Equal(label, data.ToArray());
            }
        }
        finally
        {
            Handlers.Run("lpadmin", "-x ZebraClientTest");
            zebra.Stop();
        }
    }

    /// <summary>
    /// A retry prints to the printer picked in the list, also when another was picked for the job's
    /// printer before; a later job with no pick goes to the printer picked last.
    /// </summary>
    [Fact]
    public void RetryPrintsToThePrinterPickedLast()
    {
        var pick = typeof(AlveZa.MainForm).GetMethod("GetDialogPrinterName", BindingFlags.Instance | BindingFlags.NonPublic);
        var printers = typeof(AlveZa.MainForm).GetField("lvPrinters", BindingFlags.Instance | BindingFlags.NonPublic);
        using (var form = new AlveZa.MainForm(new FileInfo("Retry" + Extension), new FileInfo("Retry" + Extension)))
        {
            var list = (ListView)printers.GetValue(form);
            // The list keeps its selection once it has a window, as on the shown form.
            Assert.NotEqual(IntPtr.Zero, list.Handle);
            list.Items.Add("First");
            list.Items.Add("Second");
            list.Items[0].Selected = true;
            Assert.Equal("First", pick.Invoke(form, new object[] { "RetryPrinter" }));
            list.Items[0].Selected = false;
            list.Items[1].Selected = true;
            Assert.Equal("Second", pick.Invoke(form, new object[] { "RetryPrinter" }));
        }
        using (var form = new AlveZa.MainForm(new FileInfo("Later" + Extension), new FileInfo("Later" + Extension)))
            Assert.Equal("Second", pick.Invoke(form, new object[] { "RetryPrinter" }));
    }

    [Fact]
    public void ConfigFileIsRefused()
    {
        string error;
        var client = Run("Service" + Extension + "config", Encoding.UTF8.GetBytes("{}"), out error);

        Assert.NotEqual(0, client.ExitCode);
        Assert.Contains("should be opened by the AlveZa Direct Print program", error);
    }

    /// <summary>
    /// The first page of the PDF the print queue wrote for the client process, as a picture, or
    /// null. The queue names the file after the job title, the name of the captured job file.
    /// </summary>
    static Bitmap WaitForPrintedPage(Process client)
    {
        var folder = new DirectoryInfo(Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/root", "PDF"));
        var png = Path.Combine(Jobs, "page" + client.Id);
        for (var i = 0; i < 120; i++, System.Threading.Thread.Sleep(500))
        {
            var file = folder.Exists ? folder.GetFiles("alveza-client-print-" + client.Id + "-*.pdf").FirstOrDefault() : null;
            if (file != null && Handlers.Run("pdftoppm", "-r 50 -png -singlefile \"" + file.FullName + "\" \"" + png + "\"") != null && File.Exists(png + ".png"))
                return new Bitmap(png + ".png");
        }
        return null;
    }

    static int RedPixelsAtTheTop(Bitmap page)
    {
        var red = 0;
        for (var y = 0; y < page.Height / 8; y++)
            for (var x = 0; x < page.Width; x++)
            {
                var c = page.GetPixel(x, y);
                if (c.R - c.G > 80 && c.R - c.B > 80)
                    red++;
            }
        return red;
    }
}
