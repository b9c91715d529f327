/*
 * Starts one handler process from its command line. Main reads the options and either hands a
 * single job file to JobCommunicator.ProcessJob or calls Run. Run loads the environment and
 * handler configs, sets up the shared HandlerLog and HandlerStatus singletons, logs the effective
 * settings and checks the file shares. It then obtains client credentials when needed and passes
 * everything to JobCommunicator.Poll. The generic record classes at the end are immutable value
 * holders with field-wise equality and hashing.
 */
using DirectPrint;
using static DirectPrint.ServiceConfig;
using DirectPrintUtils;
using AlveZa;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Text;
using TokenHelper = AlveZa.TokenHelper;

internal sealed class HandlerEntry
{
    /// <summary>
    /// Payload posted by RequestAccessToken. Json.NET serialises its three read-only properties,
    /// each computed when it is read: the entry assembly's product version, the machine name and
    /// the user domain.
    /// </summary>
    public sealed class SystemInfo
    {
        public string Version
        {
            get { return FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location).ProductVersion; }
        }

        public string Machine
        {
            get { return Environment.MachineName; }
        }

        public string Domain
        {
            get { return Environment.UserDomainName; }
        }
    }

    /// <summary>
    /// Returns the process exit code: 0 after a job file is processed or Run succeeds, and 1 when
    /// an exception escapes. In that case the exception is logged and the status is set to None
    /// first.
    /// </summary>
    private static int Main(string[] args)
    {
        try
        {
            string configPath = null;
            string processGuid = null;
            var instanceNo = 0;
            var parentProcessId = 0;
            string jobFile = null;
            string handlerConfigPath = null;
            // Options are matched case-insensitively by upper-casing each argument. Unrecognised
            // arguments are skipped, and a repeated option keeps its last value. GetParameter
            // takes the index by reference, so it can move past the value it reads.
            for (var index = 0; index < args.Length; index++)
            {
                var argument = args[index].ToUpper();
                if (argument == StringDecoder.dc(2053877834))
                {
                    configPath = CommandLine.GetParameter(args, ref index, (string)null);
                }
                else if (argument == StringDecoder.dc(2053877809))
                {
                    handlerConfigPath = CommandLine.GetParameter(args, ref index, (string)null);
                }
                else if (argument == StringDecoder.dc(2053877795))
                {
                    processGuid = CommandLine.GetParameter(args, ref index, (string)null);
                }
                else if (argument == StringDecoder.dc(2053877783))
                {
                    parentProcessId = CommandLine.GetParameter(args, ref index, 0);
                }
                else if (argument == StringDecoder.dc(2053877785))
                {
                    instanceNo = CommandLine.GetParameter(args, ref index, 0);
                }
                else if (argument == StringDecoder.dc(2053878007))
                {
                    jobFile = CommandLine.GetParameter(args, ref index, (string)null);
                }
            }

            // A job file takes precedence over every other option: the job is processed in this
            // process and Run is never reached.
            if (jobFile != null)
            {
                DirectPrint.JobCommunicator.ProcessJob(jobFile);
                return 0;
            }

            return Run(configPath, processGuid, handlerConfigPath,
                instanceNo, parentProcessId);
        }
        catch (ArgumentNullException argumentException)
        {
            // Run's empty-config check throws this type with ParamName built from the same decoded
            // string the option loop compares against, so the log names that option. Any other
            // ArgumentNullException escaping Run also lands here.
            HandlerLog.Instance.Write(StringDecoder.dc(2053876937) + argumentException.ParamName + StringDecoder.dc(2053876888) + argumentException.Message, true, argumentException, EventLogEntryType.Error);
            HandlerStatus.Instance.SetStatus(HandlerStatus.HandlerStatusType.None, StringDecoder.dc(2053876878), argumentException);

            return 1;
        }
        catch (Exception exception)
        {
            HandlerLog.Instance.Write(StringDecoder.dc(2053876585), true, exception, EventLogEntryType.Error);
            HandlerStatus.Instance.SetStatus(HandlerStatus.HandlerStatusType.None, StringDecoder.dc(2053876540), exception);

            return 1;
        }

    }

    /// <summary>
    /// Performs start-up in a fixed order. Returns 0 once polling returns, or 1 if no access token
    /// can be obtained; other failures propagate to Main.
    /// </summary>
    private static int Run(string configPath, string processGuid, string handlerConfigPath, int instanceNo, int parentProcessId)
    {
        Console.OutputEncoding = Encoding.UTF8;

        HandlerLog.Instance.Write(StringDecoder.dc(2053878010), true);
        // A null or empty config path is rejected before anything is loaded.
        if (string.IsNullOrEmpty(configPath))
        {
            throw new ArgumentNullException(StringDecoder.dc(2053877834), StringDecoder.dc(2053877964));
        }

        var environmentConfig = EnvironmentConfiguration.Load(configPath);

        // Init needs the tenant, environment and service names from the loaded config, so it comes
        // after Load; the start message above is written before Init.
        HandlerLog.Instance.Init(environmentConfig.AadTenantId, environmentConfig.EnvironmentName, StringDecoder.dc(2053878981), instanceNo, environmentConfig.ServiceName);

        HandlerStatus.Instance.Tenant = environmentConfig.AadTenantId;
        HandlerStatus.Instance.InstanceNo = instanceNo;
        HandlerStatus.Instance.ServiceName = environmentConfig.ServiceName;
        HandlerStatus.Instance.EnvironmentName = environmentConfig.EnvironmentName;

        // Status stays Yellow during start-up and polling and is set to None only at the end or on
        // failure.
        HandlerStatus.Instance.SetStatus(HandlerStatus.HandlerStatusType.Yellow, StringDecoder.dc(2053867414));

        var serviceCommunication = new ServiceCommunicaiton();
        var handlerConfig = HandlerConfig.Load(handlerConfigPath);
        // The handler settings are looked up by the environment config's file name without its
        // extension; for example, a file named Prod.json is looked up as Prod.
        var environmentFileName = Path.GetFileNameWithoutExtension(environmentConfig.GetFileName());
        // When no handler config is loaded, the ?. yields null, and the DebugLevel read on the
        // next line then throws, ending in Main's general handler with exit code 1.
        var environmentHandlerConfig = handlerConfig?.GetEnvironmentHandlerConfig(environmentFileName);
        HandlerLog.Instance.DebugLevel = environmentHandlerConfig.DebugLevel;
        HandlerLog.Instance.Write(StringDecoder.dc(2053877611), 1);
        // Every environment variable is logged at level 1. A variable whose upper-cased name
        // contains either of two decoded substrings is logged with a fixed replacement string
        // instead of its value.
        foreach (DictionaryEntry variable in Environment.GetEnvironmentVariables())
        {
            var value = variable.Value.ToString();
            if (variable.Key.ToString().ToUpper().Contains(StringDecoder.dc(2053877580)) ||
                variable.Key.ToString().ToUpper().Contains(StringDecoder.dc(2053877567)))
                value = StringDecoder.dc(2053877536);
            HandlerLog.Instance.Write(string.Format(StringDecoder.dc(2053877523), variable.Key, value), 1);
        }

        // The effective settings are written one per line before any share check or token request.
        HandlerLog.Instance.Write(StringDecoder.dc(2053877507) + Environment.CommandLine);

        HandlerLog.Instance.Write(string.Format(StringDecoder.dc(2053877756), Assembly.GetExecutingAssembly().GetName().Version));
        HandlerLog.Instance.Write(StringDecoder.dc(2053877739) + Environment.MachineName);
        HandlerLog.Instance.Write(string.Format(StringDecoder.dc(2053877723), environmentConfig.Authentication));
        HandlerLog.Instance.Write(StringDecoder.dc(2053877681) + environmentConfig.UserName);
        HandlerLog.Instance.Write(StringDecoder.dc(2053877666) + Environment.UserDomainName + StringDecoder.dc(2053877663) + Environment.UserName);
        HandlerLog.Instance.Write(StringDecoder.dc(2053877639) + environmentConfig.ODataV4);


        HandlerLog.Instance.Write(string.Format(StringDecoder.dc(2053877641), instanceNo));
        HandlerLog.Instance.Write(StringDecoder.dc(2053877349) + environmentConfig.AadTenantId);
        HandlerLog.Instance.Write(StringDecoder.dc(2053877332) + environmentConfig.EnvironmentName);
        HandlerLog.Instance.Write(StringDecoder.dc(2053877312) + environmentFileName);
        HandlerLog.Instance.Write(StringDecoder.dc(2053877280) + environmentConfig.Description);
        HandlerLog.Instance.Write(StringDecoder.dc(2053877276) + environmentConfig.ServiceName);
        HandlerLog.Instance.Write(string.Format(StringDecoder.dc(2053877260), environmentHandlerConfig.DebugLevel));
        HandlerLog.Instance.Write(string.Format(StringDecoder.dc(2053877478), environmentHandlerConfig.MemoryLimit));
        HandlerLog.Instance.Write(string.Format(StringDecoder.dc(2053877457), environmentHandlerConfig.ProcessIsolation));
        HandlerLog.Instance.Write(string.Format(StringDecoder.dc(2053877429), environmentHandlerConfig.TimeOut));
        HandlerLog.Instance.Write(string.Format(StringDecoder.dc(2053877422), environmentHandlerConfig.IdleTimeOut));

        // Aliases are compared case-insensitively by upper-casing. Without shares, only a single
        // message is logged.
        if (environmentHandlerConfig.FileShares != null)
        {
            var aliases = new List<string>();

            foreach (var fileShare in environmentHandlerConfig.FileShares)
            {
                HandlerLog.Instance.Write(StringDecoder.dc(2053877383) + fileShare.Alias + StringDecoder.dc(2053877107) + fileShare.Path + StringDecoder.dc(2053867062));
                // CheckFileShare runs before the duplicate test, so a repeated alias is still
                // checked; it only draws a warning. For aliases a, A and b, the second entry warns
                // and the list ends as A, B.
                CheckFileShare(fileShare);
                if (aliases.Contains(fileShare.Alias.ToUpper()))
                {
                    HandlerLog.Instance.Write(StringDecoder.dc(2053877092) + fileShare.Alias + StringDecoder.dc(2053867579), true, null, EventLogEntryType.Warning);
                }
                else
                {
                    aliases.Add(fileShare.Alias.ToUpper());
                }
            }
        }
        else
        {
            HandlerLog.Instance.Write(StringDecoder.dc(2053877067));
        }

        // Registers a process-wide callback that accepts a server certificate only when there are
        // no SSL policy errors.
        ServicePointManager.ServerCertificateValidationCallback +=
                                       (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

        TokenHelper tokenHelper = null;
        // Only AAD_Token authentication builds a TokenHelper; for other types the communicator
        // receives null.
        if (environmentConfig.Authentication == AuthType.AAD_Token)
        {
            AccessToken token = null;
            try
            {
                // Save is inside the same try block as the request, so a Save failure is handled
                // like a request failure and falls through to AccessToken.Load.
                token = RequestAccessToken();
                token.Save();
            }
            catch (Exception requestException)
            {
                HandlerLog.Instance.Write(StringDecoder.dc(2053877036), true, requestException, EventLogEntryType.Warning);

                // If the live request or the follow-up call on it throws, AccessToken.Load() is
                // tried instead. If that also fails, the status records the first exception and
                // the run ends with 1.
                try
                {
                    token = AccessToken.Load();
                    HandlerLog.Instance.Write(string.Format(StringDecoder.dc(2053877246), token.Expires));
                }
                catch (Exception ex)
                {
                    HandlerLog.Instance.Write(StringDecoder.dc(2053877163), true, ex, EventLogEntryType.Error);
                    HandlerStatus.Instance.SetStatus(HandlerStatus.HandlerStatusType.None,
                        StringDecoder.dc(2053876843), requestException);
                    return 1;
                }
            }

            // Whether fetched or loaded, the token's client id and secret, together with the
            // tenant id, create the helper given to the communicator.
            tokenHelper = new TokenHelper();
            tokenHelper.CreateToken(token.ClientId, token.ClientSecret, environmentConfig.AadTenantId);
        }

        // The completion log and the final status below run only after Poll returns.
        var communicator = new DirectPrint.JobCommunicator(environmentConfig, tokenHelper, serviceCommunication,
            parentProcessId, processGuid, environmentHandlerConfig, instanceNo);
        communicator.Poll();
        HandlerLog.Instance.Write(
            StringDecoder.dc(2053876797) + environmentConfig.ServiceName + StringDecoder.dc(2053876751) +
            environmentConfig.AadTenantId + StringDecoder.dc(2053876963) + environmentConfig.EnvironmentName + StringDecoder.dc(2053868331), true);

        HandlerStatus.Instance.SetStatus(HandlerStatus.HandlerStatusType.None, StringDecoder.dc(2053876959));
        return 0;
    }



    /// <summary>
    /// Expands %VAR% references in one share path and only writes warnings, so a bad share does not
    /// stop start-up.
    /// </summary>
    private static void CheckFileShare(FileShareConfig fileShare)
    {
        var path = Environment.ExpandEnvironmentVariables(fileShare.Path);
        // A path beginning with one decoded prefix but not with a second one is warned about
        // without touching the file system. Any other path is warned about only when the directory
        // does not exist.
        if (path.StartsWith(StringDecoder.dc(2053877663)) && !path.StartsWith(StringDecoder.dc(2053876509)))
        {
            HandlerLog.Instance.Write(StringDecoder.dc(2053876482) + path + StringDecoder.dc(2053876710), true, null, EventLogEntryType.Warning);
        }
        else if (!Directory.Exists(path))
        {
            HandlerLog.Instance.Write(StringDecoder.dc(2053876482) + path + StringDecoder.dc(2053876344), true, null, EventLogEntryType.Warning);
        }
    }

    /// <summary>
    /// Posts SystemInfo as JSON to a fixed address, blocking on .Result, and deserialises the reply
    /// into an AccessToken. Every failure, including the checks below, is rethrown wrapped in one
    /// exception whose inner exception is the original.
    /// </summary>
    private static AccessToken RequestAccessToken()
    {
        try
        {
            using (var client = new HttpClient())
            {
                var uri = new Uri(StringDecoder.dc(2053876304));
                HttpContent content = new StringContent(
                    JsonConvert.SerializeObject(new SystemInfo()));
                client.DefaultRequestHeaders.Accept.Add(
                    new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(StringDecoder.dc(2053868517)));

                using (var response = client.PostAsync(uri, content)
                    .Result)
                {
                    response.EnsureSuccessStatusCode();
                    var body = response.Content.ReadAsStringAsync().Result;
                    // A body without the expected marker text counts as an error reply. It is
                    // rewritten with a regex and thrown as a message, and the catch below then
                    // wraps it.
                    if (!body.Contains(StringDecoder.dc(2053876264)))
                    {
                        var message = System.Text.RegularExpressions.Regex.Replace(body, StringDecoder.dc(2053876249),
                            StringDecoder.dc(2053876422));
                        throw new Exception(StringDecoder.dc(2053876407) + message);
                    }

                    return JsonConvert.DeserializeObject<AccessToken>(body);
                }
            }
        }
        catch (Exception exception)
        {
            throw new Exception(StringDecoder.dc(2053876381), exception);
        }
    }
}

/// <summary>
/// Immutable holder for six values. Two instances are equal when every field matches under its
/// type's default comparer.
/// </summary>
internal sealed class ServiceStatusRecord2<T0, T1, T2, T3, T4, T5>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T0 _serviceKey;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T1 _id;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T2 _status;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T3 _serviceName;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T4 _message;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T5 _response;

    [DebuggerHidden]
    public ServiceStatusRecord2(T0 serviceKey, T1 id, T2 status, T3 serviceName, T4 message, T5 response)
    {
        _serviceKey = serviceKey;
        _id = id;
        _status = status;
        _serviceName = serviceName;
        _message = message;
        _response = response;
    }

    public T0 serviceKey
    {
        get { return _serviceKey; }
    }

    public T1 id
    {
        get { return _id; }
    }

    public T2 status
    {
        get { return _status; }
    }

    public T3 serviceName
    {
        get { return _serviceName; }
    }

    public T4 message
    {
        get { return _message; }
    }

    public T5 response
    {
        get { return _response; }
    }

    [DebuggerHidden]
    public override bool Equals(object obj)
    {
        var other = obj as
            ServiceStatusRecord2<T0, T1, T2, T3, T4, T5>;
        return (object)this == (object)other || 
               (other != null && 
                EqualityComparer<T0>.Default.Equals(_serviceKey, other._serviceKey) &&
                EqualityComparer<T1>.Default.Equals(_id, other._id) && 
                EqualityComparer<T2>.Default.Equals(_status, other._status) && 
                EqualityComparer<T3>.Default.Equals(_serviceName, other._serviceName) && 
                EqualityComparer<T4>.Default.Equals(_message, other._message) &&
                EqualityComparer<T5>.Default.Equals(_response, other._response));
    }

    [DebuggerHidden]
    public override int GetHashCode()
    {
        // The first field's hash is added to a fixed seed. Each further field multiplies the
        // running value by -1521134295 and adds its own hash. In the default unchecked context,
        // overflow wraps, and a null field contributes 0.
        int result = -112650159;
        result = result +
                 EqualityComparer<T0>.Default.GetHashCode(_serviceKey);
        result = result * -1521134295 + 
                 EqualityComparer<T1>.Default.GetHashCode(_id);
        result = result * -1521134295 + 
                 EqualityComparer<T2>.Default.GetHashCode(_status);
        result = result * -1521134295 + 
                 EqualityComparer<T3>.Default.GetHashCode(_serviceName);
        result = result * -1521134295 + 
                 EqualityComparer<T4>.Default.GetHashCode(_message);

        return result * -1521134295 + 
               EqualityComparer<T5>.Default.GetHashCode(_response);
    }

    [DebuggerHidden]
    public override string ToString()
    {
        // Null fields are passed as null, which string.Format prints as empty text. A null format
        // provider means the current culture is used.
        return string.Format((IFormatProvider)null, StringDecoder.dc(2053873185),
            _serviceKey != null ? _serviceKey.ToString() : null,
            _id != null ? _id.ToString() : null,
            _status != null ? _status.ToString() : null,
            _serviceName != null ? _serviceName.ToString() : null,
            _message != null ? _message.ToString() : null,
            _response != null ? _response.ToString() : null);
    }
}
