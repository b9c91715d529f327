using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ReportService.Tests
{
    /// <summary>
    /// The built service copied to a scratch folder with the engine in its Add-ins folder, its
    /// configuration pointing at a free loopback port, started as `mono MineLix.exe /IDE`.
    /// </summary>
    [Xunit.CollectionDefinition("Report service")]
    public sealed class ReportServiceCollection : Xunit.ICollectionFixture<ReportServiceFixture>
    {
    }

    public sealed class ReportServiceFixture : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "minelix-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        public readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        private readonly string configFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlveZa", "Report Service", "Configuration", "Report Service.json");
        private readonly string savedConfig;
        private readonly Process service;

        public ReportServiceFixture()
        {
            // The service's own build output (build/bin/MineLix/<configuration>), next to this one.
            var built = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "MineLix", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Name));
            var exeDir = Path.Combine(Dir, "service");
            foreach (var file in Directory.GetFiles(built))
                Copy(file, Path.Combine(exeDir, Path.GetFileName(file)));
            Copy(Path.Combine(built, "AlveZa.Reports.8.3.0.2873.dll"), Path.Combine(exeDir, "Add-ins", "ReportsAlveZa", "AlveZa.Reports.8.3.0.2873.dll"));

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/MineLix/";
            listener.Stop();
            if (File.Exists(configFile))
                savedConfig = File.ReadAllText(configFile);
            Directory.CreateDirectory(Path.GetDirectoryName(configFile));
            File.WriteAllText(configFile, new JObject { ["Url"] = Url, ["MaxConcurrentRequests"] = 4, ["MaxConcurrentTasks"] = 1 }.ToString());

            var psi = new ProcessStartInfo("mono", "MineLix.exe /IDE") { WorkingDirectory = exeDir, UseShellExecute = false };
            psi.EnvironmentVariables["TMPDIR"] = Path.Combine(Dir, "temp");
            Directory.CreateDirectory(psi.EnvironmentVariables["TMPDIR"]);
            service = Process.Start(psi);
            for (int i = 0; i < 120; i++)
            {
                try { Http.GetStringAsync(Url).Wait(); return; }
                catch (AggregateException) { Thread.Sleep(500); }
            }
            throw new Exception("The report service did not answer on " + Url);
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(from, to, true);
        }

        public string Status() => Http.GetStringAsync(Url).Result;

        /// <summary>Posts a body as the ERP server does (?r=&lt;guid&gt;) and returns the reply.</summary>
        public HttpResponseMessage Post(string body) =>
            Http.PostAsync(Url + "?r=" + Guid.NewGuid(), new StringContent(body, Encoding.UTF8)).Result;

        public void Dispose()
        {
            try { service.Kill(); service.WaitForExit(10000); } catch (InvalidOperationException) { }
            if (savedConfig != null)
                File.WriteAllText(configFile, savedConfig);
            else
                File.Delete(configFile);
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
