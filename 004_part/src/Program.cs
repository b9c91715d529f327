/*
 * Reads the command-line switches, then installs, uninstalls or registers the event log as asked,
 * and otherwise runs the print service. A run goes through ServiceMain, which allows one instance
 * through ServiceSemaphore and either hands the service to the service manager or runs it
 * in-process. Install and uninstall use ManagedInstallerClass. Any exception is logged in Main and
 * turned into exit code 1, and other outcomes return a ServiceCommunicaiton exit code.
 */
using DirectPrintUtils;
using System;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

static class ServiceEntry
{
    const string VallaViaServiceName = DirectPrint.ServiceConfig.SERVICE_NAME;

    /// <summary>
    /// Steps run in a fixed order: monitoring log, uninstall, install, then run. A single call with
    /// both uninstall and install switches therefore removes the service before adding it again.
    /// </summary>
    static int Main(string[] argv)
    {
        try
        {
            HandlerLog.Instance.Init(DirectPrintUtils.Module.DirectPrintHandler);

            /* Switches */
            bool console = false;
            bool serviceInstall = false;
            bool serviceUninstall = false;
            bool installMonitoringService = false;
            bool run = false;
            bool startService = false;
            bool noShutdown = false;
            bool delayedAutoStart = false;

            /* Parameters */
            int parentProcessId = 0;

            string serviceStartMode = null;
            string configFilePath = null;

            var exitCode = DirectPrintUtils.ServiceCommunicaiton.ExitCodes.Success;

            // Each argument is upper-cased before matching, so switches are case-insensitive only
            // if the CommandLine constants are upper-case. Unknown arguments are skipped without
            // error.
            for (int i = 0; i < argv.Length; ++i)
                switch (argv[i].ToUpper())
                {
                    case CommandLine.Console: console = true; break;
                    case CommandLine.Run: run = true; break;
                    case CommandLine.Start: startService = true; break;
                    case CommandLine.NoShutdown: noShutdown = true; break;
                    case CommandLine.InstallService: serviceInstall = true; break;
                    case CommandLine.InstallMonitoringService: installMonitoringService = true; break;
                    case CommandLine.UninstallService: serviceUninstall = true; break;
                    // GetParameter takes a ref to i, so it can step past the value that follows
                    // the switch and keep the loop from reading that value as a switch.
                    case CommandLine.ParentProcessId: parentProcessId = CommandLine.GetParameter(argv, ref i, 0); break;
                    case CommandLine.ServiceStartMode: serviceStartMode = CommandLine.GetParameter(argv, ref i); break;
                    case CommandLine.DelayedAutoStart: delayedAutoStart = true; break;
                    case CommandLine.ConfigPath: configFilePath = CommandLine.GetParameter(argv, ref i); break;
                    default: break;
                }

            // The handler settings are loaded before any branch runs, so a config that fails to
            // load ends every mode, install included, with exit code 1.
            DirectPrint.HandlerConfig handlerConfig = DirectPrint.HandlerConfig.Load(configFilePath);

            // Running is the default. Any install, uninstall or monitoring switch turns it off
            // unless the run switch is also given, so "/INSTALL /RUN" installs and then runs.
            run |= !serviceInstall && !serviceUninstall && !installMonitoringService;
            // The console switch counts only in an interactive session. Under the service manager
            // it is always cleared.
            console &= Environment.UserInteractive;

            if (installMonitoringService)
                InstallMonitoringService();
            if (serviceUninstall)
                ServiceUninstall();
            if (serviceInstall)
                ServiceInstall(startService, serviceStartMode, delayedAutoStart);

            if (run)
                exitCode = ServiceMain(parentProcessId, console, noShutdown, handlerConfig);

            return ((int)exitCode);
        }
        catch (Exception exception)
        {
            HandlerLog.Instance.Write("Handler terminated unexpectedly.", true, exception, System.Diagnostics.EventLogEntryType.Error);
            return 1; // 1 means unknown error.
        }
    }

    /// <summary>
    /// ServiceMain returns AlreadyRunning when the semaphore cannot be opened. It wraps every other
    /// failure and rethrows it, so Main's catch logs the error and returns 1.
    /// </summary>
    static DirectPrintUtils.ServiceCommunicaiton.ExitCodes ServiceMain(int parentProcessId, bool console, bool noShutdown, DirectPrint.HandlerConfig handlerConfig)
    {
        try
        {
            HandlerLog.Instance.Write("Starting the VallaVia Direct Print Service", true);

            if (ServiceSemaphore.Instance.Open())
            {
                var serviceArray = new ServiceBase[]
                {
                    new SpoolerWatchService(parentProcessId, console, noShutdown, handlerConfig)
                };

                // Only a plain start with no parent process id and no no-shutdown switch goes through
                // the service manager; everything else runs in-process.
                if (parentProcessId == 0 && !noShutdown)
                {
                    // The context and the Running status are set before ServiceBase.Run, because
                    // Run blocks until the service stops.
                    ServiceSemaphore.Instance.Context = ServiceSemaphore.ContextValue.Service;
                    ServiceSemaphore.Instance.SetStatus(ServiceSemaphore.Status.Running);
                    ServiceBase.Run(serviceArray);
                }
                else
                {
                    ServiceSemaphore.Instance.Context = ServiceSemaphore.ContextValue.Interactive;
                    ServiceSemaphore.Instance.SetStatus(ServiceSemaphore.Status.Running);

                    // We need to do that explicitly bacause we're not using the overridden method ServiceBase.Run().   
                    ((SpoolerWatchService)serviceArray[0]).RunAsConsole(new string[0]);
                }
            }
            else
            {
                HandlerLog.Instance.Write("VallaVia Direct Print Service is already running.", true, null, System.Diagnostics.EventLogEntryType.Error);
                return DirectPrintUtils.ServiceCommunicaiton.ExitCodes.AlreadyRunning;
            }

            return DirectPrintUtils.ServiceCommunicaiton.ExitCodes.Success;
        }
        catch (Exception ex)
        {
            throw new Exception("Handler failed.", ex);
        }
    }

    /// <summary>
    /// Throws on any failure except an existing service, which is logged as a warning so the
    /// optional start can still go ahead.
    /// </summary>
    static void ServiceInstall(bool startService, string serviceStartMode, bool delayedAutoStart)
    {
        try
        {
            var serviceAssemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Set default service startup mode to automatic.
            System.ServiceProcess.ServiceStartMode serviceStartModeEnumValue = System.ServiceProcess.ServiceStartMode.Automatic;
            // Parse enum from string value. Case insensitive.
            if (!Enum.TryParse(serviceStartMode, true, out serviceStartModeEnumValue))
            {
                //Enum Parse failed. Set service startup mode to automatic.
                serviceStartModeEnumValue = System.ServiceProcess.ServiceStartMode.Automatic;
            }
            // Check if the service start mode is in specified enum values.
            switch (serviceStartModeEnumValue)
            {
                case System.ServiceProcess.ServiceStartMode.Automatic:
                case System.ServiceProcess.ServiceStartMode.Manual:
                case System.ServiceProcess.ServiceStartMode.Disabled:
                    break;
                default:
                    throw new Exception("Start mode value " + serviceStartMode + " is not supported. Please enter one of these following values : Boot, System, Automatic, Manual or Disabled");
            }
            // Store the start mode and the delayed start setting for the installer.
            InstallSettings.GetInstance().SetStartMode(serviceStartModeEnumValue);
            InstallSettings.GetInstance().SetDelayedAutoStart(delayedAutoStart);
            HandlerLog.Instance.Write("Installing VallaVia Direct Print Service from: " + serviceAssemblyPath, true);
            ManagedInstallerClass.InstallHelper(new string[] { serviceAssemblyPath });
        }
        catch (InvalidOperationException installException)
        {
            bool ignoreError = false;

            // The installer reports an existing service as an InvalidOperationException that wraps
            // a Win32Exception. That case is found by the end of the inner message.
            if ((installException.InnerException is System.ComponentModel.Win32Exception) && installException.InnerException.Message.EndsWith("(The specified service already exists)"))
            {
                HandlerLog.Instance.Write("VallaVia Direct Print Service is already installed.", true, null, System.Diagnostics.EventLogEntryType.Warning);
                ignoreError = true;
            }

            if (!ignoreError)
                throw new Exception("Failed to install VallaVia Direct Print Service.", installException);
        }
        catch (Exception ex)
        {
            throw new Exception("Failed to install VallaVia Direct Print Service.", ex);
        }

        // Starting needs the installed service to carry exactly the name in VallaViaServiceName.
        if (startService)
        {
            try
            {
                (new System.ServiceProcess.ServiceController(VallaViaServiceName)).Start();
                HandlerLog.Instance.Write("VallaVia Direct Print Service successfully started.", true);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to start VallaVia Direct Print Service. Assure that VallaVia Direct Print Service is properly installed.", ex);
            }
        }
    }

    /// <summary>
    /// Passes "/u" to the same installer helper with this assembly's path, which removes the
    /// service that ServiceInstall registered.
    /// </summary>
    static void ServiceUninstall()
    {
        try
        {
            ManagedInstallerClass.InstallHelper(new string[] { @"/u", System.Reflection.Assembly.GetExecutingAssembly().Location });
            HandlerLog.Instance.Write("VallaVia Direct Print Service successfully uninstalled.", true);
        }
        catch (Exception ex)
        {
            throw new Exception("Failed to uninstall Direct Print Service. Assure that VallaVia Direct Print Service is properly installed.", ex);
        }
    }

    /// <summary>
    /// Only creates the event log through ServiceLog. It installs or starts no service.
    /// </summary>
    static void InstallMonitoringService() 
    {
        DirectPrint.ServiceLog.CreateEventLog();
    }

}
