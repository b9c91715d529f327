/*
 * Hosts the print process monitor as a Windows service or as a console run. OnStart clears stale
 * signals, builds the config and the ProcessMonitor, starts the monitor and starts a one-second
 * timer. On each tick the timer refreshes the monitor's config when the file changed or ten
 * seconds have passed, and cleans up the handler log once a day. RunAsConsole calls the same
 * OnStart and OnStop but polls every second for a stop signal or for the watched process to exit.
 */
using System;
using System.ServiceProcess;
using System.Timers;
using System.ComponentModel;
using System.Threading;
using System.Diagnostics;
using DirectPrint;
using DirectPrintUtils;

public sealed class SpoolerWatchService : ServiceBase {
    private bool _stopService = false;
    private bool _debug = false;
    private bool _IDE = false;
    /// <summary>
    /// 0 means no process is watched in a console run.
    /// </summary>
    private int _ProcessId;
    private System.Timers.Timer _timerService;
    private ServiceConfig _serviceConfig;
    private DateTime _lastConfigCheckRead;
    private DateTime _lastConfigRefresh;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first timer tick always runs the log cleanup.
    /// </summary>
    private DateTime _lastHandleLogCleanup;
    private HandlerConfig _HandlerConfig;
    private ProcessMonitor _directPrintManager;
    private IContainer components;

    public SpoolerWatchService(int ProcessId, bool Debug, bool IDE, HandlerConfig hc) {
        _debug = Debug;
        _ProcessId = ProcessId;
        _IDE = IDE;
        _HandlerConfig = hc;
        InitializeComponent();
    }

    private bool Test_ProcessId() {
        // With no process to watch, or when running under the IDE, the console run is never ended
        // by this check.
        if(_ProcessId == 0 || _IDE) return true;
        try {
            // This throws when no process has that id, which ends the console run.
            // (Disposed at once: Mono keeps finding an ended process through a handle left open.)
            Process.GetProcessById(_ProcessId).Dispose();
            return true;
        }
        catch {
            return false;
        }
    }

    protected override void OnStart(string[] args) {
        try {
            ServiceLog.AddEventLogEntry("Starting Service (DP)", "DP");
            DirectPrintUtils.SignalHelper.DestroyAllSignals();
            _serviceConfig = new ServiceConfig("DP");
            _directPrintManager = new ProcessMonitor(_serviceConfig, _debug, _HandlerConfig);
            // Both start at "now", so the first tick refreshes only if LastChanged is later or ten
            // seconds have passed.
            _lastConfigCheckRead = DateTime.Now;
            _lastConfigRefresh = DateTime.Now;
            _directPrintManager.Start();
            _timerService = new System.Timers.Timer();
            _timerService.Interval = 1000; //Intervall 1sec
            _timerService.Elapsed += new ElapsedEventHandler(this.OnTimerElapsed);
            _timerService.Start();
            ServiceLog.AddEventLogEntry("Service started (DP)", "DP");
        } catch (Exception e) {
            ServiceLog.AddEventLogEntry("Start (DP)", e, "DP", EventLogEntryType.Error);
        }
    }

    public void OnTimerElapsed(object sender, ElapsedEventArgs args) {
        try {
            // The timer is paused while the tick runs so slow refreshes cannot overlap; the
            // finally block restarts it, including after the early return.
            _timerService.Stop();
            // For example, with the last refresh at 12:00:00 and no file change, the first tick
            // that refreshes is the one at or after 12:00:11.
            if (_serviceConfig.LastChanged > _lastConfigCheckRead || DateTime.Now - _lastConfigRefresh > TimeSpan.FromSeconds(10)) {
                _directPrintManager.RefreshServiceConfig();
                _lastConfigCheckRead = _serviceConfig.LastChanged;
                _lastConfigRefresh = DateTime.Now;
            }
            // Compares against one day ago, so the cleanup runs at most once every 24 hours.
            if (_lastHandleLogCleanup < (DateTime.Now - new TimeSpan(1, 0, 0, 0))) {
                _lastHandleLogCleanup = DateTime.Now;
                DirectPrintUtils.HandlerLog.Instance.CleanUp();
            }
            return;
        }
        catch(Exception ex) {
			// A failure while logging is swallowed so that no exception escapes the timer handler.
			try { 
				HandlerLog.Instance.Write("Timer (DP)", true, ex, EventLogEntryType.Error); 
			} catch { }
        } finally {
            _timerService.Start();
        }
    }

    protected override void OnStop() {
        try {
            ServiceLog.AddEventLogEntry("Stopping Service (DP)", "DP");
            _timerService.Stop();
            ServiceLog.AddEventLogEntry("Service stopped (DP)", "DP");
        } catch (Exception e) {
            ServiceLog.AddEventLogEntry("Stop (DP)", e, "DP", EventLogEntryType.Error);
        }
    }

    public void RunAsConsole(string[] args) {
        ServiceLog.AddEventLogEntry("Debugging Service (DP)", "DP");
        OnStart(args);
        while(!_stopService) {
            Thread.Sleep(1000);
            // The |= keeps the flag true once either condition has asked the loop to stop.
            _stopService |= ServiceCommunicaiton.HasServiceStopSignal();
            _stopService |= !Test_ProcessId();
        }
        OnStop();
        ServiceCommunicaiton.SignalServiceStop(false);
    }

    protected override void Dispose(bool disposing) {
        if(disposing && (components != null)) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent() {
        this.ServiceName = DirectPrint.ServiceConfig.SERVICE_NAME;
    }
}
