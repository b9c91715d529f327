/*
 * Runs the print-handler side of a Business Central integration. It polls OData V4 actions for
 * print jobs, prints each job through PrintJobRunner, and reports the outcome and generated
 * document back. Poll is a loop in which each inner round performs one step. First it runs the
 * startup steps in order: scheme detection, connection check, API version, user settings and
 * polling strategy. Then it does periodic housekeeping (printer list, memory) and the timed job
 * and hub polls. _apiVersion picks the endpoint names and payload shapes used later, and
 * _apiSettings supplies the printer hub address used by the flag and strategy calls. Errors are
 * caught per round, backed off and retried until a stop condition ends the loop.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Net;
using System.Text;
using DirectPrintUtils;
using System.Drawing.Printing;
using AlveZa;
using static DirectPrint.ServiceConfig;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Net.Http.Json;

namespace DirectPrint
{
    /// <summary>
    /// Each instance handles one environment configuration and one handler instance number, and
    /// blocks in Poll until one of its stop conditions holds.
    /// </summary>
    public class JobCommunicator
    {
        /// <summary>
        /// Static, so every instance shares one client, and each new instance or recovery replaces
        /// it. It is used only for printer hub requests; Business Central calls go through
        /// ApiHelper instead.
        /// </summary>
        private static HttpClient _client;
        /// <summary>
        /// Zero means there is no parent to watch: ParentProcessExists then always reports true.
        /// </summary>
        private readonly int _parentProcessId;
        /// <summary>
        /// Checked on every round through ServiceCommunicaiton.HasHandlerSignal; losing that signal
        /// ends polling.
        /// </summary>
        private readonly string _processGuid;
        /// <summary>
        /// Only instance 0 runs the timed printer-list refresh. The number is also sent as
        /// InstanceNo to GetMe3 for API versions 4 and up, and is copied onto every fetched job.
        /// </summary>
        private readonly int _instanceNo;
        private readonly EnvironmentConfiguration _environment;
        /// <summary>
        /// Zero means not yet detected, and Poll keeps calling GetApiVersion while it stays zero.
        /// Thresholds used below: 1 selects GetMe; 2-3 GetMe2; 4 and up GetMe3; 6 and up chunked
        /// download and FinishedMe3 chunked upload; 5 FinishedMe2; 4 or less FinishedMe. Anything
        /// above 1 enables the hub flag and strategy exchange.
        /// </summary>
        private int _apiVersion = 0;
        /// <summary>
        /// Null until the settings step of Poll runs GetSettings. The strategy and hub-flag steps
        /// dereference it, so the settings step must come first.
        /// </summary>
        private ServiceSettings _apiSettings;

        private readonly AlveZa.TokenHelper _tokenHelper;

        /// <summary>
        /// Last printer snapshot built by IsPrinterChanged. It starts null, so the first comparison
        /// always reports a change.
        /// </summary>
        private string _printersAsText;

        /// <summary>
        /// Supplies the memory limit, debug level and polling Strategy. Strategy is overwritten by
        /// UpdatePollingStrategy and read for every poll interval, and the whole object is passed
        /// to PrintJobRunner.
        /// </summary>
        private readonly EnvironmentHandlerConfig _environmentHandlerConfig;

        private readonly ServiceCommunicaiton _serviceCommunicaiton;

        /// <summary>
        /// Set by DownloadPrint after an invalid-printer failure. It forces the printer list to be
        /// re-sent on the next steady-state round, whatever the instance number or timer.
        /// </summary>
        private bool _resetNeeded;

        /// <summary>
        /// Only stores its dependencies and installs a fresh shared HttpClient; no network traffic
        /// happens until Poll runs.
        /// </summary>
        public JobCommunicator(EnvironmentConfiguration cfg, AlveZa.TokenHelper tokens, ServiceCommunicaiton serviceCommunicaiton, int parentProcessId, string processGuid, EnvironmentHandlerConfig environmentHandlerConfig, int instanceNo)
        {
            _environment = cfg;
            _tokenHelper = tokens;
            _serviceCommunicaiton = serviceCommunicaiton;
            _parentProcessId = parentProcessId;
            _processGuid = processGuid;
            _environmentHandlerConfig = environmentHandlerConfig;
            _instanceNo = instanceNo;

            InitHttpClient();
        }

        // Create the base URL for the V4 OData API
        private string CreateURL2(EnvironmentConfiguration config, string method)
        {
            // For version 2 and up the action name is inserted after the configured path and the
            // query string is kept. Example: a base ending in ODataV4/PrintJob_ with query
            // ?company=X and method GetMe becomes ODataV4/PrintJob_/GetMe?company=X. An empty
            // method, as CheckProtocol passes, leaves a trailing slash.
            if (config.Version >= 2)
            {
                if (Uri.TryCreate(config.ODataV4, UriKind.Absolute, out Uri absoluteEndPointAdress))
                {
                    var newUri = new Uri(absoluteEndPointAdress.GetLeftPart(UriPartial.Path) + "/" + method + absoluteEndPointAdress.Query);
                    return newUri.AbsoluteUri;
                }
                else
                {
                    // Callers run inside Poll's try block, so a malformed address surfaces there
                    // as a red status and a retry.
                    throw new Exception($"URL:[{config.ODataV4}] is not valid OData API URL");
                }
            }
            else
            {
                // Lower versions build the cloud endpoint from the tenant id and environment name,
                // each escaped as a single path segment.
                return "https://api.businesscentral.dynamics.com/v2.0/" + Uri.EscapeDataString(config.AadTenantId) + "/" + Uri.EscapeDataString(config.EnvironmentName) + "/ODataV4/PrintJob_/" + method;
            }
        }



        /// <summary>
        /// Replacing the client also drops any Accept headers that earlier hub calls added to
        /// DefaultRequestHeaders.
        /// </summary>
        private void InitHttpClient()
        {
            _client = new HttpClient();
        }

        /// <summary>
        /// Returns the hub's change counter for the configured user. It returns 0 when no hub
        /// address or user name is set, or when any request, status or parse step fails. Poll only
        /// acts when the result exceeds its local counter, which starts at 0, so a failure simply
        /// triggers nothing. The catch also rebuilds the shared client for the next attempt.
        /// </summary>
        private long GetPrintingSettingsFlag(long interval)
        {
            HttpResponseMessage response = null;
            try
            {
                if (string.IsNullOrEmpty(_apiSettings.CloudPrinterName))
                {
                    return 0L;
                }

                if(string.IsNullOrEmpty(_apiSettings.UserName))
                {
                    return 0L;
                }

                // The OData query filters on the escaped user name and selects only the Flag
                // column.
                var uri = new Uri(string.Format("{0}?$filter=UserName eq '{1}'&$select=Flag", _apiSettings.CloudPrinterName, Uri.EscapeDataString(_apiSettings.UserName), interval));

                _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // .Result blocks the polling thread until the hub answers.
                using (response = _client.GetAsync(uri).Result)
                {
                    response.EnsureSuccessStatusCode();
                    // A reply without a Flag property deserializes to 0 and therefore never
                    // triggers a print poll.
                    var result = JsonConvert.DeserializeObject<FlagResponse>(response.Content.ReadAsStringAsync().Result);
                    return result.Flag;
                }
            }
            catch
            {
                _client = new HttpClient();
                return 0L;
            }
        }

        /// <summary>
        /// API version 2 and up posts the current strategy to the hub's UpdateStrategy action and
        /// adopts the strategy the hub returns. The inner catch logs a warning and keeps the
        /// current strategy when this fails. With no hub address the strategy is left untouched.
        /// Version 1 instead loads the built-in strategy. Only failures outside the inner try are
        /// rethrown to Poll, where they are retried as errors.
        /// </summary>
        private void UpdatePollingStrategy()
        {
            try
            {
                string strategyJson;
                if(_apiVersion > 1)
                {
                    try
                    {
                        if (string.IsNullOrEmpty(_apiSettings.CloudPrinterName))
                        {
                            return;
                        }

                        // The strategy travels as a single form field named strategy, holding its
                        // JSON text.
                        strategyJson = _environmentHandlerConfig == null ? string.Empty : JsonConvert.SerializeObject(_environmentHandlerConfig.Strategy);
                        var content = new FormUrlEncodedContent(new[]
                        {
                            new KeyValuePair<string, string>("strategy", strategyJson)
                        });

                        var uri = new Uri(_apiSettings.CloudPrinterName + "/UpdateStrategy");
                        _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        var response = _client.PostAsync(uri, content).Result;
                        response.EnsureSuccessStatusCode();
                        var printingSettingsStrategy = JsonConvert.DeserializeObject<PollingStrategy>(response.Content.ReadAsStringAsync().Result);
                        _environmentHandlerConfig.Strategy = printingSettingsStrategy;
                    }
                    catch (Exception ex)
                    {
                        HandlerLog.Instance.Write("Unable to update the polling strategy from '" + _apiSettings.CloudPrinterName + "', the current strategy is used", true, ex, EventLogEntryType.Warning);
                    }
                }
                else
                {
                    // The embedded resource bytes are read as UTF-8 JSON for a PollingStrategy.
                    PollingStrategy printingSettingsStrategy = JsonConvert.DeserializeObject<PollingStrategy>(Encoding.UTF8.GetString(ResourceStrings.GetBinaryResource()));
                    _environmentHandlerConfig.Strategy = printingSettingsStrategy;
                }
            }
            catch (Exception ex)
            {

                throw new Exception("Unable to get configuration from Business Central", ex);
            }
        }

        /// <summary>
        /// Reads a timestamp from the current user's registry key. It returns true when the value
        /// is missing, unparsable or more than 30 days old, and false only for a date within the
        /// last 30 days. Poll stores the result as isODataV4 and passes it to every DownloadPrint
        /// call.
        /// </summary>
        private bool ProcessJobsRunning()
        {
            var value = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\ALVEZA\DirectPrint", @"ProcessJobsRunning", null);
            if (value == null)
            {
                HandlerLog.Instance.Write("DirectPrint is running, waiting for clean shutdown.");
                return true;
            }

            // Example: a stored date 40 days ago plus 30 days is still in the past, so the method
            // returns true; a date 10 days ago returns false.
            if (!DateTime.TryParse(value, out var date) || date + new TimeSpan(30, 0, 0, 0) < DateTime.Now)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Prints a job serialized to a JSON file directly; nothing is fetched from or reported to
        /// Business Central.
        /// </summary>
        public static void ProcessJob(string fileName)
        {
            var job = JsonConvert.DeserializeObject<PrintJob>(System.IO.File.ReadAllText(fileName));
            PrintJobRunner.Print(job);
        }

        /// <summary>
        /// Blocks the calling thread until stopHandling becomes true. Startup progress, errors and
        /// idle state are published through HandlerStatus as they happen.
        /// </summary>
        public void Poll()
        {
            // Do Business Central communication
            string lastErrorMessage = null;
            // Reset to 0 at the end of every successful round, so the backoff in the catch only
            // grows across consecutive failures.
            var connectionErrorsCount = 0;
            DateTime pollControlDate;
            DateTime delayDateHub,delayDateNextPrint, configurationReset, checkStopFlag;
            var initNeeded = true;
            var createApiUrlNeeded = true;
            var infoGetSettingsNeeded = true;
            var infoStadyStateNeeded = true;

            var startTime = DateTime.Now;
            // Every timer starts at the start time, so the memory and printer checks are due on
            // the first steady-state round. The print and hub delays are recomputed in the
            // strategy step.
            pollControlDate = delayDateHub = delayDateNextPrint = configurationReset = checkStopFlag = startTime;
            long pollFlag = 0L;
            bool resetFlag = false;
            bool httpConnectError = false;
            var stopHandling = false;

            // The registry-based answer is fixed for the whole run and only selects the mode
            // passed to PrintJobRunner.
            var isODataV4 = ProcessJobsRunning();
            if (isODataV4)
            {
                HandlerLog.Instance.Write("Detected ODataV4 live print");
            }
            else
            {
                HandlerLog.Instance.Write("Detected ODataV3 print");
            }


            // A MemoryLimit of 0 means 4 GiB (4 * 1024^3 bytes, kept in long arithmetic by the L
            // suffix). Any other setting is raised to at least 500 MiB. For example, 300 MiB
            // becomes 524,288,000 bytes, while 1 GiB stays unchanged.
            var memoryLimit = _environmentHandlerConfig.MemoryLimit == 0 ? 4 * 1024 * 1024 * 1024L : Math.Max(_environmentHandlerConfig.MemoryLimit, 500 * 1024 * 1024L);
            if (memoryLimit < 500 * 1024 * 1024)
            {
                HandlerLog.Instance.Write(string.Format("Memory limit {0} is too small. Limit {1} bytes is used", memoryLimit, 500 * 1024 * 1024L));
                memoryLimit = 500 * 1024 * 1024;
            }

            HandlerStatus.Instance.SetStatus(HandlerStatus.HandlerStatusType.Green, "Startup in progress");

            bool firstPoll = true;

            // Each outer pass runs the inner loop until a condition fails or an exception escapes,
            // then decides whether to stop or to sleep briefly and re-enter.
            while (!stopHandling)
            {
                var isActive = false;
                try
                {
                    // Any of these conditions failing ends the rounds cleanly. The same conditions
                    // are re-evaluated below to decide whether the handler stops.
                    while (!ServiceCommunicaiton.HasStopSignal() && ParentProcessExists() && ServiceCommunicaiton.HasHandlerSignal(_processGuid) && !_environment.HasChanged && !resetFlag)
                    {
                        isActive = true; // skips the short sleep after this round

                        // if not initialized
                        if (createApiUrlNeeded)
                        {
                            HandlerLog.Instance.Write("createApiUrlNeeded");
                            // The configured address must be absolute or this throws. When
                            // ApiHelper.DetectScheme prefers a different scheme, the standard
                            // ports are swapped along with it. For example, http on port 80
                            // becomes https on 443, while any other port is kept.
                            var uri = new Uri(_environment.ODataV4);
                            var bestProtocol = ApiHelper.DetectScheme(uri);
                            if (!string.IsNullOrEmpty(bestProtocol) && bestProtocol != uri.Scheme)
                            {
                                var extUrl = new UriBuilder(uri);
                                extUrl.Scheme = bestProtocol;
                                if (uri.Port == 80 && uri.Scheme == Uri.UriSchemeHttp)
                                    extUrl.Port = 443;
                                else if (uri.Port == 443 && uri.Scheme == Uri.UriSchemeHttps)
                                    extUrl.Port = 80;
                                _environment.ODataV4 = extUrl.Uri.AbsoluteUri;
                                HandlerLog.Instance.Write($"Changed protocol of {uri} to {_environment.ODataV4}");
                            }
                            else
                            {
                                HandlerLog.Instance.Write("Already using protocol: '" + bestProtocol + "'");
                            }
                            createApiUrlNeeded = false;
                        }
                        else if(initNeeded) 
                        {
                            // Each branch of this else-if chain runs in a separate round, so
                            // startup proceeds one step per round in a fixed order: scheme,
                            // connection check, API version, settings, strategy, then steady
                            // state.
                            HandlerLog.Instance.Write("Checking license");
                            // Throws on any unexpected status, so initNeeded stays true and this
                            // step repeats after the catch's backoff.
                            CheckProtocol();
                            var connectionStatus = "Connection to Business Central verified";
                            HandlerLog.Instance.Write(connectionStatus);
                            HandlerStatus.Instance.SetStatus(HandlerStatus.HandlerStatusType.Green, "Startup in progress", connectionStatus);
                            initNeeded = false;
                        }
                        else if (_apiVersion == 0)
                        {
                            HandlerLog.Instance.Write("Detecting API Version");
                            // A result of 0 leaves _apiVersion at 0, so detection repeats on the
                            // next round.
                            _apiVersion = GetApiVersion();
                            var apiVersionStatus = string.Format("Version API: {0}", _apiVersion);
                            HandlerLog.Instance.Write(apiVersionStatus);
                            HandlerStatus.Instance.SetStatus(HandlerStatus.HandlerStatusType.Green, "Startup in progress", apiVersionStatus);
                        }
                        else 
                        {
                            if (infoGetSettingsNeeded)
                            {
                                HandlerLog.Instance.Write("infoGetSettingsNeeded");
                                // Must run before the strategy step and any hub polling, both of
                                // which read _apiSettings. GetSettings may also switch the hub
                                // address to https.
                                _apiSettings = GetSettings();
                                infoGetSettingsNeeded = false;

                                string getSettingsStatus;
                                // Only this status text depends on the address; an invalid hub
                                // address is reported here but still stored.
                                if(string.IsNullOrEmpty(_apiSettings.CloudPrinterName))
                                {
                                    getSettingsStatus = "No cloud printer hub is configured";
                                }
                                else if (Uri.TryCreate(_apiSettings.CloudPrinterName, UriKind.Absolute, out Uri printerNameURL))
                                {
                                    getSettingsStatus = "Cloud printer hub uses protocol " + printerNameURL.Scheme;
                                }
                                else
                                {
                                    getSettingsStatus = "Cloud printer hub URL '" + _apiSettings.CloudPrinterName + "' is not valid";
                                }

                                HandlerLog.Instance.Write(getSettingsStatus);
                                HandlerStatus.Instance.SetStatus(HandlerStatus.HandlerStatusType.Green, "Startup in progress", getSettingsStatus);
                            }
                            else if (infoStadyStateNeeded)
                            {
                                HandlerLog.Instance.Write("infoStadyStateNeeded");
                                // Version 1 loads the built-in strategy here, while later versions
                                // negotiate with the hub.
                                UpdatePollingStrategy();
                                var handlerEnvironmentStatus = $"Handler environment status: {JsonConvert.SerializeObject(_environmentHandlerConfig, Newtonsoft.Json.Formatting.Indented)}";
                                HandlerLog.Instance.Write(handlerEnvironmentStatus, true);
                                HandlerStatus.Instance.SetStatus(HandlerStatus.HandlerStatusType.Green, "Startup in progress", handlerEnvironmentStatus);

                                // Determine when we should do our first interval based polls
                                delayDateNextPrint = startTime + _environmentHandlerConfig.Strategy.PrintQueue.GetPollInterval(pollControlDate).LocalWaitTimeSpan;
                                // Delays are measured from startTime, so when startup took longer
                                // than an interval the first print or hub poll is due at once.
                                delayDateHub = startTime + _environmentHandlerConfig.Strategy.SignalHub.GetPollInterval(pollControlDate).LocalWaitTimeSpan;

                                infoStadyStateNeeded = false;
                            }
                            else if (DateTime.Now >= configurationReset && _instanceNo == 0 || _resetNeeded)
                            {
                                HandlerLog.Instance.Write("Reset configuration");
                                // IsPrinterChanged is evaluated first, so the snapshot is
                                // refreshed even when _resetNeeded alone forces the update. On the
                                // very first call the null snapshot reports a change, so printers
                                // are always sent once at startup.
                                if (IsPrinterChanged() || _resetNeeded)
                                {
                                    HandlerLog.Instance.Write("IsPrinterChanged");
                                    UpdatePrinters();
                                    HandlerStatus.Instance.SetStatus(HandlerStatus.HandlerStatusType.Green, "Resetting printers and configuration done");
                                }
                                _resetNeeded = false;
                                // Set even when nothing changed, so on instance 0 the comparison
                                // runs every 15 minutes.
                                configurationReset = DateTime.Now + TimeSpan.FromMinutes(15);
                            }
                            else if (DateTime.Now >= checkStopFlag)
                            {
                                // The working set is sampled every 10 minutes. Exceeding the limit
                                // sets resetFlag, which ends the inner loop and then stops
                                // handling so the process can be restarted.
                                var processMemory = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64;
                                HandlerLog.Instance.Write($"Checking process memory {processMemory / (1024 * 1024)}MB out of stop limit {memoryLimit / (1024 * 1024)}MB");
                                if (processMemory > memoryLimit)
                                {
                                    HandlerLog.Instance.Write($"Potential memory leak detected the process has taken more memory {memoryLimit}MB and it now will stop and restart!");
                                    HandlerStatus.Instance.SetStatus(HandlerStatus.HandlerStatusType.Green, "Potential memory leak");
                                    resetFlag = true;
                                }
                                checkStopFlag = DateTime.Now + TimeSpan.FromMinutes(10);
                            } 
                            else 
                            {   
                                // Idle rounds clear isActive so they end with the 100 ms pause
                                // below, unless a print is produced.
                                isActive = false;

                                if (firstPoll)
                                {
                                    HandlerLog.Instance.Write("Handler is now polling for print jobs");
                                    firstPoll = false;
                                }

                                // The wait is the remaining time in ticks until the earlier of the
                                // two due times. The sleep is capped at 1000 ms, so the stop
                                // conditions are re-checked at least every second or so.
                                var wait = Math.Min(delayDateHub.Ticks, delayDateNextPrint.Ticks) - DateTime.Now.Ticks;
                                if (wait > 0)
                                {
                                    Thread.Sleep((int)Math.Min(1000d, wait / 100000d));
                                }
                                // The print queue takes precedence: in a round where it is due,
                                // the hub check is skipped.
                                if (DateTime.Now >= delayDateNextPrint)
                                {
                                    HandlerLog.Instance.Write("useHubPoll", 1);

                                    //Read event execution interval
                                    double remoteWait = _environmentHandlerConfig.Strategy.PrintQueue.GetPollInterval(pollControlDate).RemoteWait;
                                    var producedPrint = false;

                                    // True only when a job was fetched and DownloadPrint
                                    // succeeded. GetSettingsPoll moves pollControlDate to the time
                                    // of receipt, which later GetPollInterval calls use to choose
                                    // intervals.
                                    if (GetSettingsPoll(_environment, remoteWait, ref pollControlDate, isODataV4))
                                    {
                                        HandlerStatus.Instance.SetStatus(HandlerStatus.HandlerStatusType.Green, "Got print job");
                                        isActive = true;
                                        producedPrint = true;
                                    }
                                    else if (lastErrorMessage == null)
                                    {
                                        if (HandlerStatus.Instance.LastStatus?.Message != "No reports to print") // avoids resetting the status again and again
                                            HandlerStatus.Instance.SetStatus(HandlerStatus.HandlerStatusType.Green, "No reports to print");
                                    }

                                    // After a produced print the next print poll is due at once,
                                    // draining the queue without waiting. Otherwise it waits the
                                    // strategy's local interval.
                                    delayDateNextPrint = DateTime.Now;
                                    if (producedPrint)
                                    {
                                        delayDateNextPrint = DateTime.Now;
                                    }
                                    else
                                    {
                                        delayDateNextPrint = DateTime.Now + _environmentHandlerConfig.Strategy.PrintQueue.GetPollInterval(pollControlDate).LocalWaitTimeSpan;
                                    }
                                    delayDateHub = DateTime.Now + _environmentHandlerConfig.Strategy.SignalHub.GetPollInterval(pollControlDate).LocalWaitTimeSpan;

                                    HandlerLog.Instance.Write($"useHubPoll: next print: {delayDateNextPrint}, next hub: {delayDateHub}", 2);
                                }
                                else if (DateTime.Now >= delayDateHub && _apiVersion > 1)
                                {
                                    DateTime pollHubDateTime;
                                    long remoteFlag;

                                    pollHubDateTime = DateTime.Now;
                                    HandlerLog.Instance.Write("Testing polling flag", 1);

                                    // The argument is the current local counter, which only has to
                                    // be lower than the hub's value for a poll to trigger.
                                    remoteFlag = GetPrintingSettingsFlag(pollFlag);
                                    HandlerLog.Instance.Write(string.Format("Testing ticket took {0} ms", (DateTime.Now - pollHubDateTime).TotalMilliseconds), 1, false);
                                    HandlerLog.Instance.Write(string.Format("Testing ticket local {0} remote {1}", pollFlag, remoteFlag), 3);

                                    //Check if polling flag is increased
                                    if (remoteFlag > pollFlag)
                                    {
                                        // Example: local 5 and remote 7 store 7 and make a print
                                        // poll due immediately. Remote 7 again, or 0 after a
                                        // failure, changes nothing.
                                        pollFlag = remoteFlag;
                                        delayDateNextPrint = DateTime.Now;
                                    }

                                    //Delay date for polling
                                    delayDateHub = DateTime.Now + _environmentHandlerConfig.Strategy.SignalHub.GetPollInterval(pollControlDate).LocalWaitTimeSpan;
                                }
                            }

                        }

                        // Cleared after every completed round, so a repeat of the same error after
                        // a recovery is logged and shown again.
                        lastErrorMessage = null;

                        if (!isActive)
                        {
                            Thread.Sleep(100);
                        }

                        connectionErrorsCount = 0;
                    }
                }
                catch (Exception ex)
                {
                    // Business Central may be temporarily inaccessible, so keep working but increase the waiting time.
                    string statusMessage = "Error";
                    // Classifies the failure to pick the status text and wait time. Only the
                    // connection failure below also ends handling.
                    var message = ExceptionHelper.ExtractMessage(ex);
                    int waitMilliseconds = 0;
                    httpConnectError = false;
                    // An unreachable address waits five minutes and then sets httpConnectError,
                    // which stops this handler after the wait instead of retrying in the loop.
                    if (ExceptionHelper.FindInnerException(ex, "Unable to connect. Incorrect address") != null)
                    {
                        var retryTime = 5f;
                        waitMilliseconds = (int)(retryTime * 60 * 1000);
                        httpConnectError = true;
                        statusMessage = "Unable to connect";
                        message = $"Retry Time {retryTime} min" + message;
                    }
                    else if (_environment.IsOnPrem && message.Contains("401") && message.Contains("Unauthorized"))
                    {
                        statusMessage = "Unauthorized";
                        message = "Check your SecurityKey and NAV Web Server Instance. " + message;
                    }
                    else
                    {
                        message = "Error polling print engine: " + message;
                    }

                    // Identical consecutive errors are logged and shown only once;
                    // connectionErrorsCount still grows for each of them.
                    if (lastErrorMessage == null || lastErrorMessage != message)
                    {
                        lastErrorMessage = message;
                        //Status bar display
                        HandlerStatus.Instance.SetStatus(HandlerStatus.HandlerStatusType.Red, statusMessage, message);
                        HandlerLog.Instance.Write(message, true, null, EventLogEntryType.Error, _environment.LogInfo);
                    }

                    connectionErrorsCount++;

                    // Backoff by consecutive failures: 1-9 retry at once, 10-19 wait 500 ms, 20-29
                    // wait 1 s, 30-39 wait 2 s, and 40 or more wait 10 s. Example: the 25th
                    // failure in a row waits 1000 ms. The five-minute connection wait is not
                    // replaced by this table.
                    if (waitMilliseconds == 0)
                    {
                        if (connectionErrorsCount < 10)
                        {
                            waitMilliseconds = 0;
                        }
                        else if (connectionErrorsCount < 20)
                        {
                            waitMilliseconds = 500;
                        }
                        else if (connectionErrorsCount < 30)
                        {
                            waitMilliseconds = 1000;
                        }
                        else if (connectionErrorsCount < 40)
                        {
                            waitMilliseconds = 2000;
                        }
                        else
                        {
                            waitMilliseconds = 10000;
                        }
                    }

                    HandlerLog.Instance.Write(string.Format("Waiting {0}ms before calling the web service again", waitMilliseconds), false, null, EventLogEntryType.Warning);

                    Thread.Sleep(waitMilliseconds);
                    HandlerLog.Instance.Write("DirectPrint will now continue trying to reach the Business Central Server... ", false, null, EventLogEntryType.Warning, false);

                    // A new shared client after every error discards any connection state left by
                    // the failed attempt.
                    InitHttpClient();
                }

                //Check the user utility status to determine eventual need in termination
                HandlerStatus.Instance.RefreshStatus(false);
                if (_environment.HasChanged)
                {
                    HandlerLog.Instance.Write($"The configuration file has changed {_environment.FileName} thus it will stop to reload the new.", true, null, EventLogEntryType.Warning);
                }
                // Combines the inner loop's conditions with the two reasons that only arise inside
                // it: the memory reset and the connection failure.
                stopHandling = ServiceCommunicaiton.HasStopSignal() || !ParentProcessExists() || !ServiceCommunicaiton.HasHandlerSignal(_processGuid) || _environment.HasChanged
                    || resetFlag || httpConnectError;

                if (stopHandling)
                {
                    if (ServiceCommunicaiton.HasStopSignal()) HandlerLog.Instance.Write("DirectPrint instructed to shutdown", true, null, EventLogEntryType.Information);
                    if (!ParentProcessExists()) HandlerLog.Instance.Write("PID Process stopped, thus Handler will be stopped", true, null, EventLogEntryType.Information);
                    if (!ServiceCommunicaiton.HasHandlerSignal(_processGuid)) HandlerLog.Instance.Write("Has handler signal has stopped, thus Handler will be stopped", true, null, EventLogEntryType.Information);
                    if (_environment.HasChanged) HandlerLog.Instance.Write("The configuration file has changed, thus Handler will be stopped.", true, null, EventLogEntryType.Information);
                    if (resetFlag) HandlerLog.Instance.Write($"Possible memory leak. Restarting DirectPrint to clear the memory.", true, null, EventLogEntryType.Information);
                    // The message refers to the connection-failure path set in the catch above.
                    if (httpConnectError) HandlerLog.Instance.Write("New process was freed, current ending.", true, null, EventLogEntryType.Information);
                }

                // We have to wait to give the parent process a chance to detect this child is not active anymore
                if (!stopHandling)
                {
                    // Not stopping: pause briefly before the inner loop is re-entered.
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Builds a newline-separated list of installed printer names followed by package handler
        /// ids, compares it with the stored snapshot and stores the new one on a difference. The
        /// comparison is order-sensitive, so the same printers enumerated in another order also
        /// count as a change. Any failure is rethrown for Poll to handle.
        /// </summary>
        private bool IsPrinterChanged()
        {
            try
            {
                PrinterSettings.StringCollection installedPrinters = PrinterSettings.InstalledPrinters;
                var builder = new StringBuilder();
                foreach (string pName in installedPrinters)
                {
                    builder.AppendLine(pName);
                }

                // added package handlers to the printer list
                foreach (var pkGuid in DirectPrintUtils.PackageHandler.InstalledHandlers)
                {
                    builder.AppendLine(pkGuid);
                }

                var printersAsText = builder.ToString();

                if (_printersAsText != printersAsText)
                {
                    _printersAsText = printersAsText;
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to check if there was a change in the printers", ex);
            }
        }

        private bool ParentProcessExists()
        {
            // Zero means there is no parent to watch, so no process lookup is done.
            if (_parentProcessId == 0) return true;
            try
            {
                // Disposed at once: Mono keeps finding an ended process through a handle left open.
                Process.GetProcessById(_parentProcessId).Dispose();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false when there is no job or printing failed. DownloadPrint catches its own
        /// exceptions and reports the failure to Business Central, so a false result after a
        /// fetched job means the job was already reported as Error. now is updated on receipt and
        /// again after printing.
        /// </summary>
        private bool GetSettingsPoll(EnvironmentConfiguration config, double waitTime, ref DateTime now, bool useV4)
        {
            PrintJob job = GetPrintingJob(config, waitTime);
            if (job == null)
            {
                return false;
            }

            now = DateTime.Now;
            HandlerStatus.Instance.SetStatus(HandlerStatus.HandlerStatusType.Green, "Received print job");

            if (!DownloadPrint(job, useV4))
            {
                return false;
            }

            now = DateTime.Now;

            return true;
        }

        /// <summary>
        /// Picks the fetch action and payload by API version and decodes the job from
        /// ValidateApiResponse's Result text; an empty result or {} means no job and returns null.
        /// Version 6 and up may deliver the document in parts, which are then requested from
        /// GetNextMe2 and appended. Every error is rethrown with only its extracted message, and
        /// GC.Collect runs after every call, whether or not a job was returned.
        /// </summary>
        private PrintJob GetPrintingJob(EnvironmentConfiguration config, double waitTime)
        {
            try
            {
                PrintJob job = null;
                HttpContent content;
                string path;

                if (this._apiVersion == 1) // Base version
                { 
                    content = JsonContent.Create(new { SecurityKey = _environment.SecurityKey, ServiceName = _environment.ServiceName });
                    path = CreateURL2(config, "GetMe");
                }
                else if(_apiVersion <= 3)
                {
                    content = JsonContent.Create(new { SecurityKey = _environment.SecurityKey, ServiceName = _environment.ServiceName, WaitTime = waitTime });
                    path = CreateURL2(config, "GetMe2");
                }
                else if (_apiVersion <= 5) // Version that returns InstanceNo and the polling interval is transferred to the server
                {
                    content = JsonContent.Create(new { SecurityKey = _environment.SecurityKey, ServiceName = _environment.ServiceName, InstanceNo = _instanceNo, WaitTime = waitTime });
                    path = CreateURL2(config, "GetMe3");
                }
                else
                {
                    content = JsonContent.Create(new { SecurityKey = _environment.SecurityKey, ServiceName = _environment.ServiceName, InstanceNo = _instanceNo, WaitTime = waitTime });
                    path = CreateURL2(config, "GetMe3");
                }

                // When no token helper is configured, a null token is passed.
                using (var response = ApiHelper.CallBusinessCentralOData(new Uri(path), _tokenHelper?.GetToken(config.AadTenantId), content, _environment))
                {
                    ValidateApiResponse(response, out string getMeResult);
                    if(string.IsNullOrEmpty(getMeResult) || getMeResult == "{}")
                    {
                        // Empty response means no job to polling
                        return null;
                    }
                    // Fields are read dynamically, so a missing required field throws a binder
                    // exception, which reaches the outer catch and fails the whole fetch.
                    dynamic result = JsonConvert.DeserializeObject<ExpandoObject>(getMeResult);

                    string contentType = null;
                    try
                    {
                        // ContentType is optional: a missing field is swallowed here, leaves null,
                        // and falls back to Pdf in GetContentType.
                        contentType = result.ContentType;
                    }
                    catch
                    { 
                    }

                    job = new PrintJob
                    {
                        Id = result.Id,
                        CloudPrinterName = result.CloudPrinterName,
                        ReportId = result.ReportId,
                        DocumentName = result.DocumentName,
                        LocalPrinterName = result.LocalPrinterName,
                        Company = result.Company,
                        Owner = result.Owner,
                        AadTenantId = config.AadTenantId,
                        EnvironmentName = config.EnvironmentName,
                        InstanceNo = _instanceNo,
                        LicenseValid = result.LicenseValid,
                        LicenseMessage = result.LicenseMessage,
                        Document = Convert.FromBase64String(result.Document),
                        ContentType = GetContentType(contentType),
                        Settings = Encoding.UTF8.GetString(Convert.FromBase64String(result.Settings)),
                    };

                    // Only version 6 and up report the full size and the maximum upload chunk size
                    // that NotifyPrintingJobCompleted later uses.
                    if (_apiVersion >= 6)
                    {
                        job.DocumentSize = result.DocumentSize;
                        job.MaxResponseSize = result.MaxResponseSize;

                    }
                    else
                    {
                        // Older versions send the whole document at once, so the size equals the
                        // received length and the loop below never runs.
                        job.DocumentSize = job.Document.Length;
                    }
                }

                var documentBuilder = new List<byte[]>();
                var documentIndex = (long)job.Document.Length;

                // Example: DocumentSize 2500 with 1000 bytes received first. The loop requests
                // start 1001 and gets 1000 bytes, then 2001 and gets 500 bytes, reaching 2500 and
                // stopping.
                while (documentIndex < job.DocumentSize)
                {
                    HttpContent contentAPI6 = JsonContent.Create(new
                    {
                        SecurityKey = _environment.SecurityKey,
                        Id = job.Id,
                        StartPosition = documentIndex + 1 //Business Central Service functions uses position in document starting from 1
                    });

                    path = CreateURL2(config, "GetNextMe2");

                    using (var response = ApiHelper.CallBusinessCentralOData(new Uri(path), _tokenHelper?.GetToken(config.AadTenantId), contentAPI6, _environment))
                    {
                        ValidateApiResponse(response, out string getNextMeResult);
                        // An empty continuation discards the whole job: null is returned and Poll
                        // treats the round as having no job.
                        if (string.IsNullOrEmpty(getNextMeResult) || getNextMeResult == "{}")
                        {
                            // Empty response means no job to polling
                            return null;
                        }
                        dynamic result = JsonConvert.DeserializeObject<ExpandoObject>(getNextMeResult);
                        byte[] documentAPI6 = Convert.FromBase64String(result.Document);
                        documentBuilder.Add(documentAPI6);
                        documentIndex += documentAPI6.Length;
                    }
                }

                // Example continued: the 2500-byte result holds the first 1000 bytes followed by
                // the 1000- and 500-byte parts, in request order.
                if (documentBuilder.Count > 0)
                {
                    // Copy the next parts as well into the document received in the initial call 
                    var document = new byte[documentIndex];
                    Array.Copy(job.Document, document, job.Document.Length);
                    var index = (long)job.Document.Length;
                    for (var i = 0; i < documentBuilder.Count; i++)
                    {
                        Array.Copy(documentBuilder[i], 0, document, index, documentBuilder[i].Length);
                        index += documentBuilder[i].Length;
                    }
                    job.Document = document;
                }

                return job;
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to communicate with Business Central: " + ExceptionHelper.ExtractMessage(ex));
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// Enum.TryParse is case-sensitive here, so null, empty or unrecognized text falls back to
        /// Pdf.
        /// </summary>
        private JobContentType GetContentType(string contentType)
        {
            if (!Enum.TryParse(contentType, out JobContentType result))
            {
                result = JobContentType.Pdf;
            }
            return result;
        }

        /// <summary>
        /// Runs the job through PrintJobRunner, which outputs the generated report bytes, then
        /// reports Finished with that document. A failure while reporting success also lands in the
        /// catch below, so the job is then reported as Error. An error notification that itself
        /// fails throws out of this method to Poll.
        /// </summary>
        private bool DownloadPrint(PrintJob job, bool isODataV4)
        {
            bool result;
            try
            {
                HandlerLog.Instance.Write(
                    string.Format("Downloading Job (id:'{0}', Content Type:'{1}', Title:'{2}'{3} and Size:'{4} bytes')",
                        job.Id, job.ContentType, job.DocumentName, string.IsNullOrEmpty(job.LocalPrinterName) ? string.Empty : ", Printer:'" + job.LocalPrinterName + "'", job.Document.Length), true);
                byte[] reportDocument;
                string logPdfStatus;
                int numberOfPages;
                TimeSpan generationElapsed;
                PrintJobRunner.ProcessJob(job, _environmentHandlerConfig, out reportDocument, out logPdfStatus, isODataV4, out numberOfPages, out generationElapsed);
                HandlerLog.Instance.Write(string.Format("Completed Pdf report in {0} ms with result {1}",
                    generationElapsed.TotalMilliseconds, logPdfStatus).TrimEnd(), false, false);
                NotifyPrintingJobCompleted(job, JobStatus.Finished, "Pdf print completed", true, reportDocument);
                result = true;
            }
            catch (Exception ex)
            {               
                // Only an InvalidPrinterException wrapped one level deep takes this branch. It
                // also sets _resetNeeded, so the printer list is re-sent to Business Central on
                // the next steady-state round.
                if (ex.InnerException is InvalidPrinterException)
                {
                    HandlerLog.Instance.Write(
                        string.Format(
                            "Received an invalid printer exception for Report Job (id:'{0}', Title:'{1}') for printer '{2}'",
                            job.Id, job.DocumentName, job.LocalPrinterName), true, ex,
                        EventLogEntryType.Error);
                    NotifyPrintingJobCompleted(job, JobStatus.Error,
                        ExceptionHelper.ExtractMessage(ex) ?? string.Empty, true, null);
                    _resetNeeded = true;
                }
                else
                {
                    HandlerLog.Instance.Write(
                        string.Format(
                            "Received an exception while running Report Job (id:'{0}', Title:'{1}') for printer '{2}'",
                            job.Id, job.DocumentName, job.LocalPrinterName), true, ex,
                        EventLogEntryType.Error);
                    NotifyPrintingJobCompleted(job, JobStatus.Error,
                        ex?.InnerException?.InnerException?.Message ?? ex?.InnerException?.Message ?? ex.Message ?? string.Empty, true, null);
                }
                result = false;
            }

            return result;
        }

        private void NotifyPrintingJobCompleted(PrintJob job, JobStatus outputStatus, bool wait, byte[] outputDocument)
        {
            NotifyPrintingJobCompleted(job, outputStatus, null, wait, outputDocument);
        }

        /// <summary>
        /// Flattens the message before sending. Example: "a\r\n  b" loses the CR, turns the LF into
        /// a space giving "a   b", and the space runs collapse to "a b". Versions up to 4 send
        /// status only, version 5 adds the whole document, and version 6 and up upload in chunks.
        /// Any failure is logged and rethrown without the inner exception.
        /// </summary>
        private void NotifyPrintingJobCompleted(PrintJob job, JobStatus outputStatus, string outputMessage, bool wait, byte[] outputDocument)
        {
            int chunkSize;
            byte[] chunk;
            string outputMessageWithoutCRLF;
            HttpContent content;
            bool lastChunk;
            string path;

            try
            {
                HandlerLog.Instance.Write(string.Format("NotifyPrintingJobCompleted for status: {0} and title.Id: {1} {2}, Document Size/length: {3}", outputStatus, job.Id, wait ? string.Empty : " with wait disabled", outputDocument == null ? "(null)" : string.Format("{0}", outputDocument.Length)), 1);
                outputMessageWithoutCRLF = outputMessage.Replace("\r", string.Empty).Replace('\n', ' ');
                while (outputMessageWithoutCRLF.Contains("  "))
                    outputMessageWithoutCRLF = outputMessageWithoutCRLF.Replace("  ", " ");
                if (_apiVersion <= 5)
                {

                    if (_apiVersion <= 4)
                    {
                        path = "FinishedMe";
                        content = JsonContent.Create(new { // No document
                            SecurityKey = _environment.SecurityKey,
                            Id = job.Id,
                            Status = outputStatus.ToString(),
                            ServiceName = _environment.ServiceName,
                            Message = outputMessageWithoutCRLF
                        });
                    }
                    else
                    {
                        path = "FinishedMe2";
                        var outputDocumentBase64 = outputDocument == null ? null : Convert.ToBase64String(outputDocument);
                        content = JsonContent.Create(new { // Upload to BC (generated report)
                            SecurityKey = _environment.SecurityKey,
                            Id = job.Id,
                            Status = outputStatus.ToString(),
                            ServiceName = _environment.ServiceName,
                            Message = outputMessageWithoutCRLF,
                            Document = outputDocumentBase64
                        });
                    }

            
                    // When not waiting, the request is sent without checking its status. Every
                    // call in this class passes wait as true.
                    if (!wait)
                    {
                        ApiHelper.CallBusinessCentralODataAndForget(new Uri(CreateURL2(_environment, path)), _tokenHelper?.GetToken(_environment.AadTenantId), content, _environment);
                    }
                    else
                    {
                        using (var response = ApiHelper.CallBusinessCentralOData(new Uri(CreateURL2(_environment, path)), _tokenHelper?.GetToken(_environment.AadTenantId), content, _environment))
                        {
                            response.EnsureSuccessStatusCode();
                        }
                    }
                }
                else
                {
                    // Upload in chunks
                    path = CreateURL2(_environment, "FinishedMe3");
                    // The chunk size comes from the job's MaxResponseSize, which only version 6
                    // fetches set; otherwise 50 MiB is used.
                    if (job.MaxResponseSize > 0)
                    {
                        chunkSize = (int)job.MaxResponseSize;
                    }
                    else
                    {
                        chunkSize = 1024 * 1024 * 50;
                    }

                    var chunkStart = 0;

                    // Example with chunkSize 50 and a 120-byte document: chunks start at 0 (50
                    // bytes), 50 (50 bytes) and 100 (20 bytes, last). A null document makes one
                    // call without data, and an empty array also makes one call, with an empty
                    // last chunk.
                    while (chunkStart < (outputDocument == null ? 0 : outputDocument.Length) || chunkStart == 0) //Process at least once to process messages without document
                    {
                        if (outputDocument == null)
                        {
                            lastChunk = true;
                            chunk = null;
                        }
                        else
                        {
                            lastChunk = chunkStart + chunkSize >= outputDocument.Length;
                            chunk = new byte[lastChunk ? outputDocument.Length - chunkStart : chunkSize];
                            Array.Copy(outputDocument, chunkStart, chunk, 0, chunk.Length);
                        }

                        var outputDocumentBase64 = (chunk == null) ? null : Convert.ToBase64String(chunk);

                        content = JsonContent.Create(new
                        { // Upload to BC (generated report)
                            SecurityKey = _environment.SecurityKey,
                            Id = job.Id,
                            Status = lastChunk ? outputStatus.ToString() : "NotImplemented",
                            ServiceName = _environment.ServiceName,
                            Message = lastChunk ? outputMessageWithoutCRLF : string.Format("OutputDocument Chunk bytes {0} (out of {1}) starting in position {2}", chunk == null ? 0 : chunk.Length, outputDocument == null ? 0 : outputDocument.Length, chunkStart),
                            Document = outputDocumentBase64,
                            StartPosition = chunkStart
                        });

                        // Only the final chunk may be sent without waiting. Earlier chunks are
                        // always awaited and checked, so the parts arrive in order before the
                        // final status.
                        if (!wait && lastChunk)
                        {
                            ApiHelper.CallBusinessCentralODataAndForget(new Uri(path), _tokenHelper?.GetToken(_environment.AadTenantId), content, _environment);
                        }
                        else
                        {
                            using (var response = ApiHelper.CallBusinessCentralOData(new Uri(path), _tokenHelper?.GetToken(_environment.AadTenantId), content, _environment))
                            {
                                response.EnsureSuccessStatusCode();
                            }
                        }
                        // For the last chunk this steps past the document end, ending the loop;
                        // with a null document it moves chunkStart above zero.
                        chunkStart += chunkSize;
                    }

                }
            }
            catch (Exception ex)
            {
                var innerMessage = string.Format("Unable to notify Print job {1}/{2} ({0}) completed to Business Central, it will be lost", outputStatus, job.Id, job.DocumentName);
                HandlerLog.Instance.Write(innerMessage, true, ex, EventLogEntryType.Error);
                throw new Exception(innerMessage);
            }
        }

        /// <summary>
        /// Calls the service root with no body. Success and 405 Method Not Allowed both count as a
        /// reachable service, while 404, 401 and any other failure throw. Every exception,
        /// including these, is rewrapped with the original kept as the inner exception.
        /// </summary>
        private void CheckProtocol()
        {
            try
            {
                using (var response = ApiHelper.CallBusinessCentralOData(new Uri(CreateURL2(_environment, string.Empty)), _tokenHelper?.GetToken(_environment.AadTenantId), null, _environment))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        switch (response.StatusCode)
                        {
                            case (HttpStatusCode.MethodNotAllowed): // Method not allowed is expected
                                {
                                    break;
                                }
                            case (HttpStatusCode.NotFound):
                                {
                                    throw new Exception(string.Format("URL {0} not found. Please verify the configuration of your environment [{1}]", _environment.ODataV4, DirectPrintUtils.DirectPrintErrors.ErrorCodes.DETECT_API_FAILED_NOT_FOUND));
                                }
                            case (HttpStatusCode.Unauthorized):
                                {
                                    throw new Exception("Unauthorized use to this instance");
                                }
                            default:
                                {
                                    throw new Exception(string.Format("URL {0}  response: {1}:{2}. Please verify the configuration of your environment [{3}]", _environment.ODataV4, (int)response.StatusCode, response.ReasonPhrase, DirectPrintUtils.DirectPrintErrors.ErrorCodes.DETECT_API_FAILED_UNKNOWN));
                                }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                throw new Exception("Unable to communicate with BC", ex);
            }
        }

        /// <summary>
        /// Probes actions in order. If GetRelease7 exists, its numeric value is the version. If
        /// not, GetMe5 existing means version 2, and failing that, GetMe existing means version 1.
        /// Only a 404 counts as absent: any other status on the fallback probes, including errors,
        /// still selects that version. Example: a service with GetMe5 but no GetRelease7 yields 2.
        /// </summary>
        private int GetApiVersion()
        {
            int result;

            using (var response = ApiHelper.CallBusinessCentralOData(new Uri(CreateURL2(_environment, "GetRelease7")), _tokenHelper?.GetToken(_environment.AadTenantId), null, _environment))
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    var content = JsonContent.Create(new {
                        SecurityKey = _environment.SecurityKey,
                        ServiceName = _environment.ServiceName
                    });

                    using (var response1 = ApiHelper.CallBusinessCentralOData(new Uri(CreateURL2(_environment, "GetMe5")), _tokenHelper?.GetToken(_environment.AadTenantId), content, _environment))
                    {
                        if (response1.StatusCode == HttpStatusCode.NotFound)
                        {
                            // Try ODataV3 style
                            var content2 = JsonContent.Create(new {
                                SecurityKey = string.Empty,
                                ServiceName = string.Empty
                            });

                            using (var response2 = ApiHelper.CallBusinessCentralOData(new Uri(CreateURL2(_environment, "GetMe")), _tokenHelper?.GetToken(_environment.AadTenantId), content2, _environment))
                            {
                                if (response2.StatusCode == HttpStatusCode.NotFound)
                                {
                                    //API not installed
                                    throw new Exception(string.Format("URL: {0} test response is Not Found.Possibly API isn't installed or it's odata web services are unpublished. [{1}]. If you are using 3rd party handler (PDF Settings), make sure that ODataV4 field has a link inherited from PrintJob_ODataV4", this._environment.ODataV4, DirectPrintErrors.ErrorCodes.GET_VERSION_NOT_FOUND));
                                }
                                else
                                {
                                    result = 1;
                                }
                            }

                        }
                        else
                        {
                            result = 2;
                        }
                    }
                }
                else
                {
                    // The version overload rejects any non-integer value, so a failure here throws
                    // out of Poll's version step and is retried.
                    ValidateApiResponse(response, out int apiVersion);
                    result = apiVersion;
                }
            }
            return result;
        }

        /// <summary>
        /// Calls GetMe5 for the user's hub settings. A 404 or an empty result ({} or empty) yields
        /// settings with no hub, which disables hub features. Otherwise the hub address and user
        /// name are stored, and UpdatePrintersInformation may rewrite the address to https. Errors
        /// are rethrown with an error code and only the extracted message.
        /// </summary>
        public ServiceSettings GetSettings()
        {
            try
            {
                HttpContent content = JsonContent.Create(new {
                    SecurityKey = _environment.SecurityKey,
                    ServiceName = _environment.ServiceName
                });

                var path = CreateURL2(_environment, "GetMe5");
                using (var response = ApiHelper.CallBusinessCentralOData(new Uri(path), _tokenHelper?.GetToken(_environment.AadTenantId), content, _environment))
                {
                    ServiceSettings result = null;

                    if (response.StatusCode == HttpStatusCode.NotFound) { // v2 or not installed
                        result = new ServiceSettings();
                        HandlerLog.Instance.Write("This version did not return CloudPrinterName, assuming v2 api version", true, null, EventLogEntryType.Warning);
                    }
                    else {
                        ValidateApiResponse(response, out string getSettingsResult);
                        if (string.IsNullOrEmpty(getSettingsResult) || getSettingsResult == "{}") // Empty response means no settings for current user has been specified
                        {
                            result = new ServiceSettings();
                        }
                        else
                        {
                            // Both fields are read dynamically, so a reply missing either one
                            // throws and reaches the catch.
                            dynamic getInfoResult = JsonConvert.DeserializeObject<ExpandoObject>(getSettingsResult);

                            result = new ServiceSettings
                            {
                                CloudPrinterName = getInfoResult.CloudPrinterName,
                                UserName = getInfoResult.UserName,
                            };

                            HandlerLog.Instance.Write("Got successfully print job configuration from BC with parameters " + getSettingsResult, 1);
                            HandlerLog.Instance.Write("Checking available printers...");

                            UpdatePrintersInformation(result);
                        }
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("{0} Unable to fetch user information from BC: {1}", DirectPrintErrors.ErrorCodes.GET_SETTINGS_FAILED, ExceptionHelper.ExtractMessage(ex)));
            }
        }

        // Check back with the cloud printer hub to see which protocol we should be using
        private void UpdatePrintersInformation(ServiceSettings apiSettings)
        {
            UriBuilder extUrl = null;
            try
            {
                // Rewrites the hub address to https on the protocol's default port and pings Ping
                // on it. A success status keeps the https form. Any other status or exception
                // leaves the original address in place, and exceptions are only logged. Example:
                // an http address on port 8080 is tried as https on 443.
                var sourceURL = apiSettings.CloudPrinterName;
                if (string.IsNullOrEmpty(sourceURL))
                {
                    return;
                }
                extUrl = new UriBuilder(sourceURL);
                extUrl.Scheme = Uri.UriSchemeHttps;
                extUrl.Port = -1; //Default Port for protocol
                var response = _client.GetAsync(extUrl.Uri.AbsoluteUri + "/Ping").Result;
                if (response.IsSuccessStatusCode)
                {
                    apiSettings.CloudPrinterName = extUrl.Uri.AbsoluteUri;
                }
            }
            catch (Exception ex)
            {
                HandlerLog.Instance.Write("Error while checking protocol " + (extUrl?.Uri.AbsoluteUri ?? "NULL") + " running default: " + ExceptionHelper.ExtractMessage(ex), true, null, EventLogEntryType.Warning);                
            }
        }

        /// <summary>
        /// Lists every installed printer with its paper sources; package handler ids are appended
        /// as printers without paper sources. A printer whose sources cannot be read is still
        /// listed, with an empty collection.
        /// </summary>
        public List<PrinterInfo> GetSystemPrinters()
        {
            var localPrinter = new List<PrinterInfo>();
            
            HandlerLog.Instance.Write("Getting system printing capabilties");
            foreach (string printerName in PrinterSettings.InstalledPrinters)
            {
                HandlerLog.Instance.Write("Printer: '" + printerName + "'");

                var paperSources = new Dictionary<int, PaperSource>();
                try
                {
                    var printerSettings = new PrinterSettings();
                    printerSettings.PrinterName = printerName;

                    foreach (PaperSource item in printerSettings.PaperSources)
                    {
                        // Deduplicates by RawKind, keeping the first source reported for each
                        // kind.
                        if (!paperSources.ContainsKey(item.RawKind))
                        {
                            paperSources.Add(item.RawKind, item);
                        }
                    }
                }
                catch (Exception ex)
                {
                    HandlerLog.Instance.Write("Was not able to fetch paper sources for printer: " + printerName + " " + ex.Message, true, null, EventLogEntryType.Warning);
                }

                localPrinter.Add(new PrinterInfo
                {
                    Name = printerName,
                    PaperSources = paperSources.Values
                });
            }

            // With debug output enabled, the discovered driver, port, status and state details are
            // logged only; they never change the returned list.
            if (_environmentHandlerConfig.DebugLevel > 0)
            {
                var v1PrinterDescription = PrinterDiscovery.GetPrinters();
                foreach (var printerName in v1PrinterDescription.Keys)
                {
                    if (v1PrinterDescription.TryGetValue(printerName, out var printerdesc))
                    {
                        // Information only
                        HandlerLog.Instance.Write($"V1 Printer description: {printerName} -> {printerdesc.DriverName} {printerdesc.PortName} {printerdesc.Status} {printerdesc.State}", 1);
                    }
                    else
                    {
                        HandlerLog.Instance.Write("Printer description not found", 1);
                    }
                }
            }

            // added package handlers to the printer list
            foreach (var pkGuid in DirectPrintUtils.PackageHandler.InstalledHandlers)
            {
                localPrinter.Add(new PrinterInfo
                {
                    Name = pkGuid,
                    PaperSources = new Dictionary<int, PaperSource>().Values
                });
            }

            return localPrinter;
        }

        /// <summary>
        /// Sends the printer list to UpdateClients as one JSON string in the Settings field and
        /// validates the reply; a failure is rethrown with an error code and the original as the
        /// inner exception.
        /// </summary>
        public void UpdatePrinters()
        {
            try
            {
                var printersText = JsonConvert.SerializeObject(GetSystemPrinters());
                HttpContent content = JsonContent.Create(new {
                    SecurityKey = _environment.SecurityKey,
                    ServiceName = _environment.ServiceName,
                    Settings = printersText
                });

                using (var response = ApiHelper.CallBusinessCentralOData(new Uri(CreateURL2(_environment, "UpdateClients")), _tokenHelper?.GetToken(_environment.AadTenantId), content, _environment))
                {
                    ValidateApiResponse(response);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("{0} Unable to update list of available printers in BC", DirectPrintErrors.ErrorCodes.UPDATE_PRINTERS_FAILED), ex);
            }
        }

        /// <summary>
        /// Used where only validity matters and the result text is discarded.
        /// </summary>
        private void ValidateApiResponse(HttpResponseMessage response)
        {
            ValidateApiResponse(response, out string _);
        }

        /// <summary>
        /// Expects a JSON object whose value property is a string holding a serialized ApiResult.
        /// Success returns its Result text. An HTTP failure throws, with Unauthorized reported
        /// separately. Every other failure, including the throws inside this try, reaches the last
        /// catch. There, a message containing a code 3 marker yields a null result, which callers
        /// treat as empty; anything else is rethrown.
        /// </summary>
        private void ValidateApiResponse(HttpResponseMessage response, out string message)
        {
            string response_content = null;
            try
            {
                response.EnsureSuccessStatusCode();
                response_content = response.Content.ReadAsStringAsync().Result;

                dynamic apiResult_generic = JsonConvert.DeserializeObject<ExpandoObject>(response_content);

                // A value of two characters or fewer is rejected. For example, {} has length 2. A
                // missing or non-string value throws here and is also handled by the last catch.
                if (apiResult_generic.value.Length <= 2)
                {
                    throw new Exception(string.Format("Bussiness Central Response: {0} [{1}]", response_content, DirectPrintErrors.ErrorCodes.INVALID_API_RESPONSE));
                }

                ApiResult result = JsonConvert.DeserializeObject<ApiResult>(apiResult_generic.value);

                if (result.ErrorCode != 0)
                {
                    // A nonzero ErrorCode surfaces as an exception carrying the service's own
                    // message, subject to the code 3 check below.
                    throw new Exception(result.Message);
                }

                message = result.Result;
            }
            catch (HttpRequestException e)
            {
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    throw new Exception(string.Format("Reason: {1} Business Central Response: {2} [{0}]", DirectPrintErrors.ErrorCodes.UNAUTHORIZED, ExceptionHelper.ExtractMessage(e), response_content));
                }

                throw new Exception(string.Format("Business Central Response: {2} \r\nMessage: {1} [{0}]", DirectPrintErrors.ErrorCodes.INVALID_API_RESPONSE2, ExceptionHelper.ExtractMessage(e), response_content));
            }
            catch (Exception e)
            {
                if (e.Message.Contains("\"code\": 3"))
                {
                    message = null;
                }
                else
                {
                    throw new Exception(string.Format("Business Central Response: {2} \r\nMessage: {1} [{0}]", DirectPrintErrors.ErrorCodes.INVALID_API_RESPONSE3, ExceptionHelper.ExtractMessage(e), response_content));
                }
            }
        }

        /// <summary>
        /// Accepts only a JSON integer in value, which Json.NET stores as a long in an
        /// ExpandoObject, and narrows it to int. Any other shape, such as a quoted number, throws.
        /// That exception is rewrapped again by the last catch, so the message nests both error
        /// codes.
        /// </summary>
        private void ValidateApiResponse(HttpResponseMessage response, out int version)
        {
            try
            {
                response.EnsureSuccessStatusCode();
                var response_content = response.Content.ReadAsStringAsync().Result;

                dynamic apiResult_generic = JsonConvert.DeserializeObject<ExpandoObject>(response_content);

                if (apiResult_generic.value is long)
                {
                    version = (int)apiResult_generic.value;
                }
                else
                {
                    throw new Exception(string.Format("Unexpected API version response [{0}]: {1}", DirectPrintErrors.ErrorCodes.INVALID_API_RESPONSE4, response_content));
                }
            }
            catch (HttpRequestException e)
            {
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    throw new Exception(string.Format("Unauthorized access to Business Central [{0}]: {1}", DirectPrintErrors.ErrorCodes.UNAUTHORIZED2, ExceptionHelper.ExtractMessage(e)));
                }

                throw new Exception(string.Format("Unable to detect API version [{0}]: {1}", DirectPrintErrors.ErrorCodes.INVALID_API_RESPONSE5, ExceptionHelper.ExtractMessage(e)));
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Unable to detect API version [{0}]: {1}", DirectPrintErrors.ErrorCodes.INVALID_API_RESPONSE6, ExceptionHelper.ExtractMessage(e)));
            }
        }

        /// <summary>
        /// Shape of the hub's flag reply; only Flag is read in this class.
        /// </summary>
        public sealed class FlagResponse
        {
            string message;
            long flag;

            public FlagResponse()
            {
            }

            public string Message { get => message; set => message = value; }
            public long Flag { get => flag; set => flag = value; }
        }

        /// <summary>
        /// Hub settings from GetSettings. Both properties stay null in the empty instance, and an
        /// empty CloudPrinterName disables the strategy exchange and flag polling.
        /// </summary>
        public sealed class ServiceSettings
        {
            string cloudPrinterName;
            string userName;

            public ServiceSettings()
            {

            }

            public string CloudPrinterName { get => cloudPrinterName; set => cloudPrinterName = value; }

            public string UserName { get => userName; set => userName = value; }
        }

        /// <summary>
        /// One entry of the printer list that UpdatePrinters serializes to JSON.
        /// </summary>
        public sealed class PrinterInfo
        {
            string name;
            ICollection<PaperSource> paperSources;

            public PrinterInfo()
            {
            }

            public string Name { get => name; set => name = value; }

            public ICollection<PaperSource> PaperSources { get => paperSources; set => paperSources = value; }
        }

        /// <summary>
        /// Payload carried inside the OData value string. ErrorCode 0 means success, and Result
        /// then holds the action's own output text.
        /// </summary>
        [Serializable]
        public class ApiResult
        {
            public int ErrorCode { get; set; }

            public string Message { get; set; }

            public string Result { get; set; }
        }

        /// <summary>
        /// Sent by name through ToString. Only Finished and Error are used in this class, and chunk
        /// uploads send their own placeholder status for intermediate parts.
        /// </summary>
        private enum JobStatus : int
        {
            Ready = 0,
            Printing = 1,
            Spooling = 2,
            Error = 3,
            Paused = 4,
            Delete = 5,
            Finished = 6
        }
    }
}
