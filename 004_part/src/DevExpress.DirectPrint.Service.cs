using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DirectPrintUtils;
using Newtonsoft.Json;

/// <summary>
/// Holds the records of the worker processes being watched, one MonitoredProcess per entry in
/// processInfoList.
/// </summary>
public sealed class ProcessMonitor {
    List<MonitoredProcess> processInfoList = new List<MonitoredProcess>();
    DirectPrint.ServiceConfig ServiceConfig;
    bool IsRunning = false;
    DirectPrint.HandlerConfig HandlerConfig;
    FileInfo lockFile;
    bool Debug;
    FileInfo handlerConfigFile;
    public sealed class MonitoredProcess {
        public Process Target;
        public DirectPrint.ServiceConfig.EnvironmentConfiguration Configuration;
        public string Label;
        public bool IsActive;
        public int Priority;
    }

    public ProcessMonitor(DirectPrint.ServiceConfig serviceConfig, bool debug, DirectPrint.HandlerConfig handlerConfig) {
        ServiceConfig = serviceConfig;
        Debug = debug;
        HandlerConfig = handlerConfig;
    }

    /// <summary>
    /// The handler executable (005) beside this one.
    /// </summary>
    static string HandlerExecutable {
        get { return Path.Combine(Path.GetDirectoryName(typeof(ProcessMonitor).Assembly.Location), "AlveZa.DirectPrintHandler.exe"); }
    }

    /// <summary>
    /// The handlers read the service's handler settings from a file, as the service may have read
    /// them from a path of its own (/CONFIG).
    /// </summary>
    public void Start() {
        handlerConfigFile = new FileInfo(Path.Combine(DirectPrint.ServiceConfig.ConfigurationDirectory.FullName, "HandlerConfig.Service.json"));
        File.WriteAllText(handlerConfigFile.FullName, JsonConvert.SerializeObject(HandlerConfig, Formatting.Indented));
        IsRunning = true;
        RefreshServiceConfig();
    }

    /// <summary>
    /// Reads the environment configurations again and keeps one handler running for each: a new
    /// configuration gets a handler, a handler that ended (after a configuration change, its
    /// memory limit or a connection error) is started again, and the handler of a removed
    /// configuration is told to stop through its handler signal.
    /// </summary>
    public void RefreshServiceConfig() {
        if (!IsRunning) return;
        ServiceConfig.LoadAllEnvironments();
        foreach (var info in processInfoList) info.IsActive = false;
        foreach (var config in ServiceConfig.EnvironmentConfigurations) {
            var info = processInfoList.FirstOrDefault(p => string.Equals(p.Configuration.FileName, config.FileName, StringComparison.OrdinalIgnoreCase));
            if (info == null) {
                info = new MonitoredProcess();
                processInfoList.Add(info);
            }
            info.Configuration = config;
            info.IsActive = true;
        }
        foreach (var info in processInfoList.ToArray()) {
            var running = info.Target != null && !info.Target.HasExited;
            if (!info.IsActive) {
                if (running) StopHandler(info);
                processInfoList.Remove(info);
            }
            else if (!running) {
                StartHandler(info);
            }
        }
    }

    void StopHandler(MonitoredProcess info) {
        HandlerLog.Instance.Write("Stopping the handler of " + info.Configuration.FileName, true);
        SignalHelper.ResetSignal(info.Label);
    }

    /// <summary>
    /// The handler runs while the signal named by its label exists and this process lives; its
    /// switches are read by the handler through the same decoder calls.
    /// </summary>
    void StartHandler(MonitoredProcess info) {
        if (info.Target != null) {
            HandlerLog.Instance.Write(string.Format("The handler of {0} ended with exit code {1}.", info.Configuration.FileName, info.Target.ExitCode), true);
            SignalHelper.ResetSignal(info.Label);
        }
        info.Label = Guid.NewGuid().ToString();
        SignalHelper.SetSignal(info.Label);
        var arguments = new[] {
            StringDecoder.dc(2053877834), info.Configuration.FileName,
            StringDecoder.dc(2053877809), handlerConfigFile.FullName,
            StringDecoder.dc(2053877795), info.Label,
            StringDecoder.dc(2053877783), Process.GetCurrentProcess().Id.ToString(),
            StringDecoder.dc(2053877785), "0"
        };
        var startInfo = new ProcessStartInfo(HandlerExecutable, string.Join(" ", arguments.Select(a => CommandLine.EncodeParameterArgument(a, false)))) {
            UseShellExecute = false,
            CreateNoWindow = !Debug,
            WorkingDirectory = Path.GetDirectoryName(HandlerExecutable)
        };
        HandlerLog.Instance.Write("Starting the handler of " + info.Configuration.FileName, true);
        info.Target = Process.Start(startInfo);
    }
}
