/*
 * Runs an HTTP report service on top of HttpListener: it loads its JSON configuration at
 * construction, checks or provisions an HTTPS certificate binding through netsh, and then runs a
 * set of accept loops plus a daily cleanup loop until the cancellation token fires. Each accepted
 * request goes to ProcessRequestAsync. A request with no query string gets an HTML status page.
 * Any other request has its body rendered through BcReport into a PDF response. Failures write the
 * request body to a debug file, return a plain-text message with status 218, and are recorded in a
 * rolling list of the last 100 requests that the status page shows.
 */
using AlveZa;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Net;
using System.Threading.Tasks;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
using System.ComponentModel.Design;
using System.Security.Cryptography;

namespace MineLix
{
    /// <summary>
    /// Holds the loaded configuration, the service start time, a request counter and the
    /// recent-request statistics for one running listener.
    /// </summary>
    public class Listerner
    {
        /// <summary>
        /// File name of the configuration JSON, stored inside ConfigurationDirectory.
        /// </summary>
        private const string CONFIG_FILE_NAME = "Report Service.json";
        /// <summary>
        /// Set when the private Listen starts; the status page computes uptime from it.
        /// </summary>
        private DateTime _ServiceStart;
        /// <summary>
        /// Incremented by each accept loop for every accepted context, and decremented again by
        /// status-page requests, so the page counts only report requests.
        /// </summary>
        private int _ServiceRequests;

        /// <summary>
        /// Resolves to CommonApplicationData\AlveZa\Report Service. The folder is created on any
        /// access where it is missing, so callers can use it without checking.
        /// </summary>
        public static DirectoryInfo DataDirectory
        {
            get
            {
                var dataDirectory = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlveZa", "Report Service"));
                if (!dataDirectory.Exists)
                {
                    dataDirectory.Create();
                    dataDirectory.Refresh();
                }
                return dataDirectory;
            }
        }
        /// <summary>
        /// Configuration subfolder of DataDirectory, also created on demand on each access.
        /// </summary>
        private static DirectoryInfo ConfigurationDirectory
        {
            get
            {
                var configurationDirectory = new DirectoryInfo(Path.Combine(DataDirectory.FullName, "Configuration"));
                if (!configurationDirectory.Exists)
                {
                    configurationDirectory.Create();
                    configurationDirectory.Refresh();
                }
                return configurationDirectory;
            }
        }
        private static Dictionary<string, LicenseInformation> LicensesInformation = new Dictionary<string, LicenseInformation>();
        /// <summary>
        /// Newest entries are first and the list is capped at 100 by AddServiceStat. The list
        /// object is also the lock shared by AddServiceStat and FormatServiceStats.
        /// </summary>
        private LinkedList<ServiceStat> _ServiceStats = new LinkedList<ServiceStat>();
        /// <summary>
        /// Application id passed to netsh when binding a certificate; the same value appears in the
        /// manual bind command shown by Listen.
        /// </summary>
        private static readonly Guid _ServiceAppId = new Guid("4FAF2C9B-6D2A-4E3F-9C1D-8B5A3F7E2D4A");

        /// <summary>
        /// Starts as a default instance, so a missing file is written out with these defaults.
        /// </summary>
        private Configuration _Configuration = new Configuration();

        /// <summary>
        /// Loads the configuration from the configuration folder, or writes the defaults when no
        /// file exists, then logs it and hands it to ExtraLog. Errors are logged, not thrown, so
        /// the instance is still built with whatever configuration was assigned before the failure.
        /// </summary>
        public Listerner()
        {
            var configurationDirectory = ConfigurationDirectory;
            var configFile = Path.Combine(ConfigurationDirectory.FullName, CONFIG_FILE_NAME);
            try
            {
                if (!configurationDirectory.Exists)
                {
                    configurationDirectory.Create();
                }
                if (File.Exists(configFile))
                {
                    var configurationContent = File.ReadAllText(configFile);
                    // The deserialized object replaces the defaults entirely.
                    _Configuration = JsonConvert.DeserializeObject<Configuration>(configurationContent)!;
                }
                else
                {
                    SaveConfiguration();
                }
                ServiceLog.AddEventLogEntry("Service configuration:\n" + JsonConvert.SerializeObject(_Configuration, Formatting.Indented), EventLogEntryType.Information);
                ExtraLog.Instance.Configuration = _Configuration;
                // At DebugLevel 1 or higher, a copy of the effective configuration is also written
                // through ExtraLog.
                if (_Configuration.DebugLevel > 0)
                {
                    ExtraLog.Instance.WriteFile(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(_Configuration, Formatting.Indented)), "Config", "json");
                }
            }
            catch (Exception ex)
            {
                ServiceLog.AddEventLogEntry("Error reading configuration file", ex, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Overwrites the configuration file with the current in-memory configuration.
        /// EnsureHttpsProvisioned uses it to persist a generated thumbprint.
        /// </summary>
        private void SaveConfiguration()
        {
            File.WriteAllText(Path.Combine(ConfigurationDirectory.FullName, CONFIG_FILE_NAME), JsonConvert.SerializeObject(_Configuration, Formatting.Indented));
        }

        /// <summary>
        /// Records one finished request. The action "Default" is shown as "CreatePdf".
        /// </summary>
        private void AddServiceStat(Guid requestGuid, string name, string action, int dataSetSize, int outputSize, DateTime start, string errorMessage = null)
        {
            lock (_ServiceStats)
            {
                // Keeps the list at 100 entries: when the 101st request arrives, the oldest entry
                // (the last node) is dropped before the new one is put at the front.
                if (_ServiceStats.Count == 100)
                {
                    _ServiceStats.RemoveLast();
                }
                _ServiceStats.AddFirst(new ServiceStat(requestGuid, name, action == "Default" ? "CreatePdf" : action, dataSetSize, outputSize, start, errorMessage));
            }
        }
        /// <summary>
        /// Writes the request table for the status page, newest request first, while holding the
        /// same lock as AddServiceStat so the list cannot change mid-iteration.
        /// </summary>
        private void FormatServiceStats(StringBuilder sb)
        {
            lock (_ServiceStats)
            {
                sb.AppendLine("<table class='requests'>");
                sb.AppendLine("<tr><th>Report</th><th>Action</th><th class='number'>Request Size</th><th class='number'>Reponse Size</th><th>Start Time</th><th class='number'>Duration</th><th>Debug file</th><th>Error Message</th></tr>");
                foreach (var serviceStat in _ServiceStats)
                {
                    serviceStat.Format(sb);
                }
                sb.AppendLine("</table>");
            }
        }

        /// <summary>
        /// Starts processing one context and adds its task to the pool. In the finally block, a
        /// fresh GetContextAsync task is always added, so a caller waiting on the pool keeps one
        /// pending accept even when starting the processing throws. Exceptions from starting are
        /// swallowed.
        /// </summary>
        public void ProcessRequestWorker(HttpListenerContext context, RequestPool requests, HttpListener listener)
        {
            Task task = null;
            try
            {
                task = ProcessRequestAsync(context);
                lock (requests)
                {
                    requests.Add(task);
                }
            }
            catch
            {
            }
            finally
            {
                lock (requests)
                {
                    requests.Add(listener.GetContextAsync());
                }
            }
        }

        /// <summary>
        /// Set of in-flight tasks with a cached array view, so a caller that repeatedly needs a
        /// Task[] does not copy the set when nothing changed.
        /// </summary>
        public class RequestPool : HashSet<Task>
        {
            Task[] _cache;
            /// <summary>
            /// Hides HashSet.Add to mark the cache stale. Only this Add and Remove set the dirty
            /// flag; other members such as Clear, or calls made through a HashSet&lt;Task&gt;
            /// reference, leave the cached array as it was.
            /// </summary>
            public new bool Add(Task item)
            {
                _dirty = true;
                return base.Add(item);
            }
            public new bool Remove(Task item)
            {
                _dirty = true;
                return base.Remove(item);
            }
            /// <summary>
            /// Rebuilds the array only after an Add or Remove through this type; otherwise it
            /// returns the same array instance as the previous call.
            /// </summary>
            public Task[] ToArrayCached()
            {
                if (_dirty)
                {
                    _cache = this.ToArray();
                    _dirty = false;
                }
                return _cache;
            }
            private bool _dirty = true;
        }

        /// <summary>
        /// One of several parallel accept loops. Each loop waits for a context, counts it, then
        /// waits for a semaphore slot before handing the context to a thread-pool task. The loop
        /// exits when the listener is stopped or the token is cancelled.
        /// </summary>
        private async Task AcceptLoopAsync(HttpListener listener, SemaphoreSlim semaphore, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    // listener.Stop from the token registration makes this await throw, which is
                    // how the loop ends on shutdown.
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    break; // listener stopped
                }

                _ServiceRequests++;

                // Cap concurrent request processing.
                try
                {
                    // Waits here while maxConcurrentTasks requests are already being processed.
                    // The context is already accepted, so it waits in this loop rather than in the
                    // listener queue.
                    await semaphore.WaitAsync(token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // ProcessRequestAsync is not an async method, so it does all of its work before
                // returning. The slot is therefore released only after the request has been
                // answered, which is what makes the semaphore limit real processing concurrency.
                _ = Task.Run(() =>
                {
                    try
                    {
                        _ = ProcessRequestAsync(context);
                    }
                    catch (Exception)
                    {
                        // Errors are already logged inside ProcessRequestAsync.
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                });
            }
        }

        /// <summary>
        /// Once a day, removes debug .bin files and ExtraLog files older than one day. The first
        /// pass runs one day after start, not immediately.
        /// </summary>
        private async Task CleanupLoopAsync(CancellationToken token)
        {
            TimeSpan cleanupFrequency = TimeSpan.FromDays(1);
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Cancellation during the delay throws OperationCanceledException, which is
                    // caught below. The loop therefore ends normally and does not fault the
                    // Task.WhenAll in Listen.
                    await Task.Delay(cleanupFrequency, token);
                    SiteSettings.CleanErrorDir(cleanupFrequency);
                    ExtraLog.Instance.CleanLogFiles(cleanupFrequency);
                }
            }
            catch (OperationCanceledException)
            {
                // Service is stopping.
            }
        }

        // Binds the certificate with the given thumbprint to the port of the URL using netsh http.
        // Any existing binding for the same ipport is removed first.
        private static void BindSslCertificate(string httpsUrl, string thumbprint)
        {
            // Normalizes the thumbprint, for example "AB CD 12" becomes "abcd12", so it compares
            // equal to the lowercased value read back from netsh.
            thumbprint = thumbprint.Replace(" ", "").ToLowerInvariant();
            if (thumbprint.Length == 0)
                throw new Exception("CertificateThumbprint is empty.");
            if (thumbprint.Any(c => !Uri.IsHexDigit(c)))
                throw new Exception("CertificateThumbprint is not a valid hexadecimal value.");

            // A URL that cannot be parsed yields -1, and that is rejected just below.
            int port = ExtractPortFromUrl(httpsUrl);
            if (port <= 0)
                throw new Exception("Could not determine port from HTTPS URL: " + httpsUrl);

            string ipPort = $"0.0.0.0:{port}";

            // Skip re-binding if the requested thumbprint is already the active binding.
            string? current = GetSslCertBindingThumbprint(ipPort);
            if (current != null)
            {
                if (current.Equals(thumbprint, StringComparison.OrdinalIgnoreCase))
                    return; // nothing to do

                // netsh http add sslcert does not replace an existing binding, so a binding with a
                // different certificate is deleted first.
                RunNetsh("http delete sslcert ipport=" + ipPort);
            }

            // The tripled braces produce literal braces around the GUID value, giving appid={...}
            // as netsh expects.
            var (exitCode, output) = RunNetsh(
                $"http add sslcert ipport={ipPort} certHash={thumbprint} appid={{{_ServiceAppId}}}");
            if (exitCode != 0)
                throw new Exception("netsh failed to bind SSL certificate to " + ipPort + ". Output: " + output.Trim());
        }

        // Ensures the configured URL has a usable TLS setup: if https is used without a
        // certificate thumbprint, a self-signed certificate is generated on the fly,
        // and the certificate (generated or configured) is bound to the port with http.sys.
        public void EnsureHttpsProvisioned()
        {
            // Plain http URLs need no certificate, so nothing is changed for them.
            if (!_Configuration.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return;

            var thumbprint = _Configuration.CertificateThumbprint;
            // A configured thumbprint that CertificateManager cannot use is discarded. A new
            // self-signed certificate then replaces it, and the configuration file is overwritten
            // with the new thumbprint.
            if (!string.IsNullOrWhiteSpace(thumbprint) && !CertificateManager.IsCertificateUsable(thumbprint))
            {
                ServiceLog.AddEventLogEntry($"The configured CertificateThumbprint '{thumbprint}' does not match a usable certificate (missing, expired, or without a private key) in the machine's Personal store. Generating a new self-signed certificate.", EventLogEntryType.Warning);
                thumbprint = null;
            }

            if (string.IsNullOrWhiteSpace(thumbprint))
            {
                thumbprint = CertificateManager.EnsureSelfSignedCertificate();
                _Configuration.CertificateThumbprint = thumbprint;
                SaveConfiguration();
                // The validity date in this log line is computed as the current time plus 30
                // years, not read from the certificate.
                ServiceLog.AddEventLogEntry($"Generated a self-signed certificate for the Report Service (thumbprint {thumbprint}, valid {DateTime.Now.AddYears(30):yyyy-MM-dd}).");
            }

            // Uses the thumbprint stored in the configuration, which at this point is either the
            // usable configured one or the newly generated one.
            BindSslCertificate(_Configuration.Url, _Configuration.CertificateThumbprint!);
            ServiceLog.AddEventLogEntry($"SSL certificate bound for {_Configuration.Url}.");
        }

        // Removes the http.sys binding for the service port and the machine certificate generated by this
        // program.
        public void RemoveSslBindingAndGeneratedCertificate()
        {
            // The binding is deleted only for https URLs whose port can be parsed. The generated
            // certificate is removed in every case.
            var url = _Configuration.Url;
            if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                var port = ExtractPortFromUrl(url);
                if (port > 0)
                    RunNetsh($"http delete sslcert ipport=0.0.0.0:{port}");
            }

            CertificateManager.RemoveGeneratedCertificate();
        }

        // Returns the thumbprint of the certificate currently bound to ipPort
        // (e.g. "0.0.0.0:8092"), or null if no binding exists or output could not be parsed.
        private static string? GetSslCertBindingThumbprint(string ipPort)
        {
            // A non-zero exit code, including the value returned when netsh cannot be started, is
            // treated as no binding.
            var (exitCode, outputContent) = RunNetsh("http show sslcert ipport=" + ipPort);
            if (exitCode != 0)
                return null;

            foreach (var row in outputContent.Split('\n'))
            {
                var line = row.Trim();
                // Takes the first line starting with "Certificate Hash" and returns the text after
                // its first colon, lowercased so it matches the normalized thumbprints.
                if (!line.StartsWith("Certificate Hash", StringComparison.OrdinalIgnoreCase))
                    continue;

                var colon = line.IndexOf(':');
                if (colon < 0)
                    continue;

                return line.Substring(colon + 1).Trim().ToLowerInvariant();
            }
            return null;
        }

        /// <summary>
        /// Returns the port of a listener-style URL, or -1 when the URL does not parse.
        /// </summary>
        private static int ExtractPortFromUrl(string url)
        {
            // Parse http://+:8092/nav.srv or https://hostname:8092/...
            if (!Uri.TryCreate(url.Replace("://+:", "://localhost:").Replace("://*:", "://localhost:").Replace("://+/", "://localhost/").Replace("://*/", "://localhost/"), UriKind.Absolute, out Uri? uri))
                return -1;

            return uri.Port;
        }

        /// <summary>
        /// Runs netsh with the given arguments and captures standard output. Any failure to start
        /// it is returned as exit code 1 with the exception message, so callers see a failure
        /// instead of an exception.
        /// </summary>
        private static (int ExitCode, string Output) RunNetsh(string arguments)
        {
            try
            {
                using var process = new Process();
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = "netsh",
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                process.Start();
                // Output is read to the end before WaitForExit, so a full output pipe cannot block
                // the child process while this thread waits for it to exit.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
            catch (Exception ex)
            {
                return (1, "Error running netsh: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the folder and the version of the assembly containing this code.
        /// </summary>
        public static void GetExecutableInformation(out string exePath, out Version version)
        {
            var assembly = Assembly.GetExecutingAssembly();
            exePath = Path.GetDirectoryName(assembly.Location)!;
            version = assembly.GetName().Version!;
        }

        public static void ValidateRenderDllPath(out string path)
        {
            GetExecutableInformation(out string exePath, out Version srvVersion);
            path = Path.Combine(exePath, "Add-ins", "ReportsAlveZa", $"AlveZa.Reports.{srvVersion}.dll");
            if (!File.Exists(path))
            {
                throw new Exception("The AlveZa.Reports assembly '" + path + "' was not found. Reinstalling the ALVEZA Report Service may fix this problem.");
            }
        }

        /// <summary>
        /// Checks the HTTPS prerequisites before starting and logs any startup failure before
        /// rethrowing it to the caller.
        /// </summary>
        public async Task Listen(CancellationToken cancellationToken)
        {
            var url = _Configuration.Url;
            try
            {
                // A certificate proves which server we are talking to when the caller uses HTTPS.
                if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(_Configuration.CertificateThumbprint))
                        throw new Exception("Url is configured with HTTPS but no certificate is bound. Run the Report Service installer (/INSTALL) to provision a certificate, or set CertificateThumbprint manually in the configuration file.");

                    // When the port cannot be parsed, no binding is looked up, so the check below
                    // fails and reports the port as -1.
                    var port = ExtractPortFromUrl(url);
                    var boundThumbprint = port > 0 ? GetSslCertBindingThumbprint($"0.0.0.0:{port}") : null;
                    // Only spaces are removed here; case differences are handled by the
                    // ignore-case comparison that follows.
                    var configuredThumbprint = _Configuration.CertificateThumbprint!.Replace(" ", "");
                    if (boundThumbprint == null ||
                        !boundThumbprint.Equals(configuredThumbprint, StringComparison.OrdinalIgnoreCase))
                        throw new Exception($"Url is configured with HTTPS but no matching SSL certificate binding was found for port {port}. " +
                                            "Run the Report Service installer to bind it, or bind it manually with: " +
                                            $"netsh http add sslcert ipport=0.0.0.0:{port} certhash={configuredThumbprint} appid={{{_ServiceAppId}}}");
                }
                await Listen(new string[] { url }, _Configuration.MaxConcurrentRequests, _Configuration.MaxConcurrentTasks, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ServiceLog.AddEventLogEntry("Failed to start listener on " + url + ".", ex, EventLogEntryType.Error);
                throw;
            }
        }

        public async Task Listen(string prefix, int maxConcurrentRequests, int maxConcurrentTasks, CancellationToken token)
        {
            await Listen(new string[] { prefix }, maxConcurrentRequests, maxConcurrentTasks, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Loads the report add-in, clamps the concurrency settings, then runs the accept loops and
        /// the cleanup loop until cancellation. The step variable names the current phase so that
        /// the termination message says where startup or running failed.
        /// </summary>
        private async Task Listen(string[] prefixes, int maxConcurrentRequests, int maxConcurrentTasks, CancellationToken token)
        {
            var step = string.Empty;
            try
            {
                step = "Preload assembly";
                ValidateRenderDllPath(out var dllRenditionFullPath);

                // Make sure the report add-in loads before accepting requests.
                step = "Preload " + dllRenditionFullPath;
                var reportAssembly = Assembly.LoadFile(dllRenditionFullPath);
                // Creating an instance forces the add-in and its type to load now, so a broken
                // install fails at startup instead of on the first request.
                var _ = reportAssembly.CreateInstance("AlveZa.Report");

                step = "Setup concurrency";
                // Clamps to the range 1 to 20 processing slots, for example 0 becomes 1 and 50
                // becomes 20.
                maxConcurrentTasks = Math.Min(Math.Max(maxConcurrentTasks, 1), 20);
                // Clamps to the range 1 to 200 accept loops, for example 500 becomes 200.
                maxConcurrentRequests = Math.Min(Math.Max(maxConcurrentRequests, 1), 200);
                _ServiceStart = DateTime.Now;

                var semaphore = new SemaphoreSlim(maxConcurrentTasks);
                var listener = new HttpListener();

                try
                {
                    foreach (var prefix in prefixes)
                    {
                        listener.Prefixes.Add(prefix);
                    }
                    listener.Start();

                    step = "Start listening";

                    // Stop the listener when the service is stopping so the accept loops exit.
                    using var stopRegistration = token.Register(() =>
                    {
                        try
                        {
                            listener.Stop();
                        }
                        catch
                        {
                        }
                    });

                    // A pool of accept loops keeps several connections waiting in the
                    // queue; each accepted request is processed on its own thread so a slow
                    // report does not block other requests.
                    var loops = new List<Task>();
                    for (var i = 0; i < maxConcurrentRequests; i++)
                    {
                        loops.Add(AcceptLoopAsync(listener, semaphore, token));
                    }
                    loops.Add(CleanupLoopAsync(token));
                    // Returns once every accept loop has exited and the cleanup loop has seen
                    // cancellation.
                    await Task.WhenAll(loops);
                }
                finally
                {
                    // The semaphore and the listener are released even when a loop faults, before
                    // the error is logged below.
                    semaphore.Dispose();
                    listener.Close();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // The failure is logged once with its step, then rethrown wrapped in an
                    // exception carrying the same message.
                    var message = $"AlveZa Report Service terminated unexpectedly in step '{step}'.";
                    ServiceLog.AddEventLogEntry(message, ex, EventLogEntryType.Error);
                    throw new Exception(message, ex);
                }
                catch
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Request body shape with a nested CurrReport object whose action defaults to
        /// "LicenseCheck". The fields are public, so Json.NET serializes them.
        /// </summary>
        public class LicenseRequest
        {
            public class CurrReportLicense
            {
                public string SerialNumber;
                public string ReportAction = "LicenseCheck";

                internal CurrReportLicense(string serialNumber)
                {
                    SerialNumber = serialNumber;
                }
            }

            public CurrReportLicense CurrReport;

            internal LicenseRequest(string serialNumber)
            {
                CurrReport = new CurrReportLicense(serialNumber);
            }
        }


        class Response
        {
            public string url { get; set; }
        }

        class License
        {
            public bool ValidLicense { get; set; }
        }

        internal class LicenseInformation
        {
            internal bool IsValid;
            internal DateTime LastCheck = DateTime.Now;

            internal LicenseInformation(bool isValid, string concurrentConnectionhsNumberOfFullUsers, string namedUsersNumberOfFullUsers)
            {
                IsValid = isValid;
            }
        }

        /// <summary>
        /// Handles one context from start to finish on the calling thread and returns an already
        /// completed task. An empty query string gets the status page. Otherwise the body is
        /// rendered to a PDF, or on error a debug file and a status-218 text response are produced.
        /// </summary>
        public Task ProcessRequestAsync(HttpListenerContext context)
        {
            byte[]? buf = null;
            DateTime start = DateTime.Now;
            JObject? content = null;
            // Starts as a random id so a failure before the r parameter is parsed still gets its
            // own debug file name. After parsing, it becomes the report GUID, so later debug files
            // are named after it.
            var requestGuid = Guid.NewGuid();
            try
            {
                // The request accept loop runs tasks concurrently, so every log line carries the
                // correlation id to keep interleaved requests readable in the log.
                Guid correlationId = Guid.NewGuid();
                var correlationText = correlationId.ToString("n");
                if (_Configuration.DebugLevel > 0)
                {
                    ExtraLog.Instance.WriteLine($"Request {correlationText} received ({context.Request.Url})");
                }

                var suppliedSecret = context.Request.QueryString["t"];
                var encoding = context.Request.QueryString["e"];
                var output = context.Request.QueryString["o"];
                var communication = context.Request.QueryString["s"];
                var serverSerialNumber = context.Request.QueryString["l"]?.Trim();
                var serverMaxNoOfUsers = context.Request.QueryString["m"];
                var action = context.Request.QueryString["action"];
                var serverTimeLimit = context.Request.QueryString["c"]; // total how many milliseconds report generation is allowed
                var serverMaxFetchTime = context.Request.QueryString["n"]; // how many milliseconds to allow single HTTP call

                string failover = "Local Report Service";

                // A bare request with no query parameters is treated as a status check. The
                // counter is decremented to undo the increment made by the accept loop.
                if (context.Request.QueryString.Count == 0)
                {
                    _ServiceRequests--;
                    // The service should be contacted for basic status information
                    context.Response.StatusCode = 200;
                    var uptime = DateTime.Now - _ServiceStart;
                    var sb = new StringBuilder();
                    sb.AppendLine("<html>");
                    sb.AppendLine("<head>");
                    sb.AppendLine("<style>");
                    sb.AppendLine("body {background-color: #1e1e1e; font-family: Lucida Console; color: #ffffff; font-size: 10pt}");
                    sb.AppendLine("th {padding: 5pt; font-weight: normal; color: #ffffff; text-align: left}");
                    sb.AppendLine("table.requests {border-spacing: 5pt;}");
                    sb.AppendLine("table.requests tbody {font-size: 8pt;}");
                    sb.AppendLine("table.requests th {padding: 1pt; border-bottom: 1pt solid #ffffff}");
                    sb.AppendLine("table.requests td.number {text-align: right}");
                    sb.AppendLine("table.requests a {color: #cccccc}");
                    sb.AppendLine("td {font-weight: normal; color: #cccccc}");
                    sb.AppendLine("h1, h2 {color: #9cdcfe}");
                    sb.AppendLine("</style>");
                    sb.AppendLine("</head>");
                    sb.AppendLine("<body>");
                    sb.AppendLine("<h1>AlveZa Report Service</h1>");
                    sb.AppendLine("<table class='stats'>");
                    sb.AppendLine($"<tr><th>Version</th><td>{Assembly.GetExecutingAssembly().GetName().Version}</td></tr>");
                    sb.AppendLine($"<tr><th>Uptime</th><td>{uptime.Days} days, {uptime.Hours} hours, {uptime.Minutes} minutes, {uptime.Seconds} seconds</td></tr>");
                    sb.AppendLine($"<tr><th>Report requests</th><td>{_ServiceRequests}</td></tr>");
                    sb.AppendLine($"<tr><th>Debug files</th><td>{SiteSettings.ErrorDir}</td></tr>");
                    sb.AppendLine("</table>");
                    sb.AppendLine("<h2>Requests</h2>");
                    FormatServiceStats(sb);
                    sb.AppendLine("</body></html>");
                    var message = sb.ToString();
                    var messageBuffer = Encoding.UTF8.GetBytes(message);
                    context.Response.OutputStream.Write(messageBuffer, 0, messageBuffer.Length);
                    context.Response.OutputStream.Flush();
                    context.Response.Close(); // Ensure the response is sent
                    return Task.CompletedTask;
                }

                // Static flag set on every report request before rendering, so it applies
                // process-wide.
                AlveZa.Report.UsesEmbededDll = true;

                int.TryParse(context.Request.QueryString["b"], out int bookmarkId);

                string? reportGuid = context.Request.QueryString["r"];
                if (string.IsNullOrEmpty(reportGuid))
                {
                    throw new Exception("Report GUID is null");
                }
                // A malformed GUID throws here and goes to the error path, with the debug file
                // still named after the random id.
                requestGuid = Guid.Parse(reportGuid);

                using (BinaryReader reader = new BinaryReader(context.Request.InputStream))
                {
                    // Reads exactly the declared body length. When no length is sent,
                    // ContentLength64 is -1 and ReadBytes throws, which goes to the error path.
                    buf = reader.ReadBytes((int)context.Request.ContentLength64);
                    if (_Configuration.DebugLevel > 1)
                    {
                        ExtraLog.Instance.WriteRequest(buf, correlationText);
                    }
                }

                // A communication value containing "debug" saves the request body to the debug
                // file even when rendering succeeds. The file is named after the report GUID, so a
                // later request with the same GUID overwrites it.
                if ((communication ?? "")?.Contains("debug") == true)
                {
                    LogMessage(requestGuid, buf, out _);
                }

                // Sums the two millisecond limits, for example c=30000 and n=5000 give 35000. If
                // either one is missing, the value is 0.
                var serverTimeLimitInt = (string.IsNullOrEmpty(serverTimeLimit) || string.IsNullOrEmpty(serverMaxFetchTime)) ? 0 :
                                int.Parse(serverTimeLimit) + int.Parse(serverMaxFetchTime);
                // Arguments are passed to RenderReport by position. The summed time limit goes
                // into its final parameter, and content is filled with the parsed request metadata
                // used for the statistics.
                var renderReportResult = RenderReport(
                    buf, out byte[] renderedDocBuf,
                    encoding, failover, communication, correlationText, output, out content,
                    serverSerialNumber, serverTimeLimitInt);
                if (_Configuration.DebugLevel > 1)
                {
                    ExtraLog.Instance.WriteResponse(renderedDocBuf, correlationText);
                }

                // Rejects output larger than the m value, for example m=1000 with a 1500-byte PDF
                // throws. A missing or non-numeric m skips the check.
                if (serverMaxNoOfUsers != null &&
                    int.TryParse(serverMaxNoOfUsers, out int maxNoOfUsersInt) &&
                    maxNoOfUsersInt < renderedDocBuf.Length
                    )
                {
                    throw new Exception($"The result from the AlveZa Report service ({renderedDocBuf.Length} bytes) is too large for the Business Central Service. Please increase the NavHttpClientMaxResponseContentSize setting in the CustomSettings.config which typecally located in " +
                                $"C:/Program Files/Microsoft Dynamics 365 Business Central/210/Service");
                }

                context.Response.StatusCode = 200;
                context.Response.ContentType = "application/pdf";
                context.Response.AddHeader("content-disposition", "inline; filename=\"fornavreport.pdf\"");
                context.Response.AddHeader("expires", "0");
                context.Response.OutputStream.Write(renderedDocBuf, 0, renderedDocBuf.Length);
                context.Response.OutputStream.Flush();
                context.Response.Close(); // Ensure the response is sent
                // Uses the render result as the output size column. This runs after the response
                // is closed, so a failure here cannot change what the client already received.
                AddServiceStat(requestGuid, content["name"].ToString(), content["reportAction"].ToString(), int.Parse(content["jsonDatasetLength"].ToString()), (int)renderReportResult, start);
                if (_Configuration.DebugLevel > 0)
                {
                    ExtraLog.Instance.WriteLine($"Request {correlationText} completed in {(DateTime.Now - start).TotalSeconds:##.##} seconds");
                }
            }
            catch (Exception ex)
            {
                // The request body, or an empty file when no body was read, is saved under the
                // current requestGuid before the error response is written.
                LogMessage(requestGuid, buf, out FileInfo? debugFileInfo);
                try
                {
                    // The body below is plain text carrying the exception message and the debug
                    // file path with backslashes turned into forward slashes.
                    context.Response.StatusCode = 218; // This is My own status code
                    var message = "The report generation encountered a problem. Please contact your Business Central Partner for help."
                        + "\n\n" + ExceptionHelper.ExtractMessage(ex, true)
                        + "\n\nA debug file was written on the report service machine:" +
                        "\n" + GetDebugFile(requestGuid).FullName.Replace("\\", "/");
                    var messageBuffer = Encoding.UTF8.GetBytes(message);
                    context.Response.OutputStream.Write(messageBuffer, 0, messageBuffer.Length);
                    context.Response.OutputStream.Flush();
                    context.Response.Close(); // Ensure the response is sent
                }
                catch
                {
                }
                // Content is still null when the failure happened before rendering produced it,
                // and then no statistics row is added.
                try
                {
                    if (content != null)
                        AddServiceStat(requestGuid, content["name"]?.ToString(), content["reportAction"]?.ToString(), content["jsonDatasetLength"] == null ? 0 : int.Parse(content["jsonDatasetLength"].ToString()),
                            0, start, ex.Message);
                }
                catch
                {
                }
                ServiceLog.AddEventLogEntry("Error rendering report." + "\n" + "Request data for debugging was saved here: " + debugFileInfo.FullName, ex, EventLogEntryType.Error);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns true when the fetched list contains "*" or contains tenantId as a substring, for
        /// example tenant "ab" matches a list containing "abc". A failed fetch or an empty list
        /// gives false.
        /// </summary>
        private bool DebugTenant(string tenantId)
        {
            string debugList = GetDebugList();
            if (string.IsNullOrEmpty(debugList))
                return false;

            if (debugList.Contains("*"))
                return true;

            return debugList.Contains(tenantId);
        }

        /// <summary>
        /// POSTs a form body to the debug-list address and returns the raw response text. Any
        /// failure returns null.
        /// </summary>
        public string GetDebugList()
        {
            try
            {
                string uri = SiteSettings.DEBUGLIST_URL;
                string body = "apikey=YOUR_API_KEY";
                byte[] bodyBytes = Encoding.ASCII.GetBytes(body);
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = bodyBytes.Length;
                request.Method = "POST";
                using (BinaryWriter requestBody = new BinaryWriter(request.GetRequestStream()))
                {
                    requestBody.Write(bodyBytes, 0, bodyBytes.Length);
                    requestBody.Flush();
                    requestBody.Close();
                }

                string resultContent;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                    resultContent = sr.ReadToEnd();

                return resultContent;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Decodes the request body as UTF-8 JSON, lets BcReport.Run write the document into a
        /// memory stream, and returns the stream bytes with Run's numeric result.
        /// </summary>
        public static long RenderReport(byte[] requestBuffer, out byte[] responseBuffer, string endpoint, string instance, string settings, string requestId, string failover, out JObject content, string serverSerialNumber = null, int serverMaxNoOfUsers = 0)
        {
            string json = System.Text.Encoding.UTF8.GetString(requestBuffer, 0, requestBuffer.Length);
            responseBuffer = new byte[0]; // Initialize to empty array

            long result = 0;

            using (MemoryStream ms = new MemoryStream())
            {
                result = BcReport.Run(json, ms, null, SiteSettings.TempDir.FullName,
                    endpoint, instance, settings, requestId, failover, out content, serverSerialNumber,
                    serverMaxNoOfUsers);
                // Convert the memory stream content to byte array
                responseBuffer = ms.ToArray();
            }

            return result;
        }

        /// <summary>
        /// Debug files live in ErrorDir as the GUID in 32-digit form plus .bin. Reading ErrorDir
        /// creates the folder if it is missing.
        /// </summary>
        public static FileInfo GetDebugFile(Guid requestGuid)
        {
            return new FileInfo(Path.Combine(SiteSettings.ErrorDir.FullName, requestGuid.ToString("n")) + ".bin");
        }

        /// <summary>
        /// Writes the request body to the debug file for this GUID. Any I/O failure is swallowed
        /// and reported as a null file info.
        /// </summary>
        void LogMessage(Guid requestGuid, byte[] buf, out FileInfo debugFileInfo)
        {
            try
            {
                if (buf == null)
                    buf = new byte[0];

                debugFileInfo = GetDebugFile(requestGuid);
                File.WriteAllBytes(debugFileInfo.FullName, buf);
            }
            catch
            {
                debugFileInfo = null;
            }
        }

        /// <summary>
        /// One row of the status-page table. The duration is fixed when the row is created, so it
        /// measures from request start to when the statistic was recorded.
        /// </summary>
        class ServiceStat
        {
            Guid RequestGuid;
            string Name;
            string Action;
            string ErrorMessage;
            int DataSetSize;
            int OutputSize;
            DateTime Start;
            TimeSpan ExecutionTime;

            internal ServiceStat(Guid requestGuid, string name, string action, int dataSetSize, int outputSize, DateTime start, string errorMessage)
            {
                RequestGuid = requestGuid;
                Name = name;
                Action = action;
                DataSetSize = dataSetSize;
                OutputSize = outputSize;
                Start = start;
                ExecutionTime = DateTime.Now - start;
                ErrorMessage = errorMessage;
            }

            internal void Format(StringBuilder sb)
            {
                var fi = GetDebugFile(this.RequestGuid);
                // Text fields are HTML-encoded before output. The sizes use the pattern ##,# under
                // the current culture, so 12345 shows as 12,345 with a comma separator, and 0
                // shows as an empty number because the pattern has no 0 placeholder.
                sb.AppendLine($"<tr><td>{System.Web.HttpUtility.HtmlEncode(Name)}</td><td>{System.Web.HttpUtility.HtmlEncode(Action)}</td><td class='number'>{DataSetSize:##,#} b</td><td class='number'>{OutputSize:##,#} b</td><td>{Start:yyyy-MM-dd HH:mm:ss.ff}</td><td class='number'>{ExecutionTime.TotalMilliseconds:##,#} ms</td><td>{(fi.Exists ? "<a href='file:///" + System.Web.HttpUtility.HtmlEncode(fi.FullName) + "'>" + System.Web.HttpUtility.HtmlEncode(fi.Name) : "")}</a></td><td>{System.Web.HttpUtility.HtmlEncode(ErrorMessage)}</td></tr>");
            }
        }

        public class SiteSettings
        {
            public const string LICENSE_DATA_URL = "http://licensing.example/CloudLicenseData.ashx";
            public const string DEBUGLIST_URL = "http://debuglist.example/products/rep/debuglist/debuglist.php";


            /// <summary>
            /// Lazily cached system temp folder, passed to BcReport as its working directory.
            /// </summary>
            public static DirectoryInfo TempDir
            {
                get
                {
                    if (_TempDir == null)
                        _TempDir = new DirectoryInfo(Path.GetTempPath());
                    return _TempDir;
                }
            }
            private static DirectoryInfo _TempDir;

            /// <summary>
            /// Debug folder under the temp path, cached after first use and created when missing.
            /// </summary>
            public static DirectoryInfo ErrorDir
            {
                get
                {
                    if (_ErrorDir == null)
                        _ErrorDir = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "AlveZa", "Report Service", "Debug"));
                    if (!_ErrorDir.Exists)
                    {
                        _ErrorDir.Create();
                        _ErrorDir.Refresh();
                    }
                    return _ErrorDir;
                }
            }
            private static DirectoryInfo _ErrorDir;

            /// <summary>
            /// Deletes .bin files whose creation time is older than keepDuration. For example, with
            /// one day at noon, files created before noon yesterday go. Errors on single files are
            /// ignored, so one locked file does not stop the rest.
            /// </summary>
            public static void CleanErrorDir(TimeSpan keepDuration)
            {
                var oldestDate = DateTime.Now - keepDuration;
                var errorDir = SiteSettings.ErrorDir;
                if (!errorDir.Exists)
                    return;

                var files = errorDir.GetFiles("*.bin");
                foreach (var f in files)
                {
                    try
                    {
                        if (f.CreationTime < oldestDate)
                            f.Delete();
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
