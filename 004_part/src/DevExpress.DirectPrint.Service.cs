using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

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
    public sealed class MonitoredProcess {
        public Process Target;
        public DirectPrint.ServiceConfig.EnvironmentConfiguration Configuration;
        public string Label;
        public bool IsActive;
        public int Priority;
    }
}
