/*
 * Parses command-line switches case-insensitively, then runs the chosen steps in a fixed order:
 * register the event log, uninstall, install (optionally starting the service), and run. Running
 * is the default when none of /INSTALL, /UNINSTALL or /REGISTEREVENTS is given. Any exception
 * escaping a step is written to the event log and makes Main return 1; otherwise it returns 0.
 * Install and uninstall pass the executing assembly's file to ManagedInstallerClass. HTTPS
 * provisioning and cleanup through Listerner are logged but never rethrown.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;


namespace MineLix
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                // One flag per switch; unrecognised arguments are ignored, so "/install /start"
                // sets install and startService only.
                bool registerEvents = false;
                var visible = false;
                var install = false;
                var uninstall = false;
                var startService = false;
                var run = false;
                var ide = false;

                foreach (var arg in args)
                {
                    switch (arg.ToUpper())
                    {
                        case "/RUN":
                            run = true;
                            break;
                        case "/INSTALL":
                            install = true;
                            break;
                        case "/REGISTEREVENTS":
                            registerEvents = true;
                            break;
                        case "/VISIBLE":
                            visible = true;
                            break;
                        case "/IDE":
                            ide = true;
                            break;
                        case "/START":
                            startService = true;
                            break;
                        case "/UNINSTALL":
                            uninstall = true;
                            break;
                    }
                }

                // Examples: no arguments gives run = true; "/install" alone gives run = false;
                // "/install /run" installs and then runs.
                run = run || (!install && !uninstall && !registerEvents);
                // The request for a visible run is dropped when the process has no interactive
                // session.
                visible = visible && Environment.UserInteractive;

                if (registerEvents)
                {
                    RegisterEvents();
                }

                // Uninstall comes before install, so "/uninstall /install" removes and then
                // reinstalls the service.
                if (uninstall)
                {
                    CleanupHttpsArtifacts();
                    UninstallService();
                }

                if (install)
                {
                    InstallService(startService);
                }

                if (run)
                {
                    Run(0, visible, ide);
                }

                return 0;
            }
            catch (Exception ex)
            {
                // ServiceLog swallows its own write failures, so Main still returns 1 here.
                ServiceLog.AddEventLogEntry("Service Error.", ex, EventLogEntryType.Error);

                return 1;
            }
        }

        static void Run(int parentProcessId, bool visible, bool ide)
        {
            ServiceLog.AddEventLogEntry("Run Report Service.");

            // /IDE starts the service in this process through MyStart instead of handing it to the
            // service control manager; ServiceBase.Run blocks until the service stops.
            if (ide)
            {
                var service = new ReportService();
                service.MyStart(Array.Empty<string>());
            }
            else
            {
                ServiceBase.Run(new ReportService());
            }
        }

        /// <summary>
        /// An "already exists" failure is treated as success: a warning is logged and provisioning
        /// and the optional start still run.
        /// </summary>
        static void InstallService(bool start)
        {
            // Install the service.
            try
            {
                string fileName = System.Reflection.Assembly.GetExecutingAssembly().Location;
                ServiceLog.AddEventLogEntry("Install the AlveZa Report service.\nFile name: " + fileName);
                ManagedInstallerClass.InstallHelper(new string[] { fileName });
            }
            catch (InvalidOperationException ex)
            {
                bool alreadyInstalled = false;

                // Only an InvalidOperationException wrapping a Win32Exception whose message ends
                // with "already exists" qualifies; anything else is rethrown wrapped.
                if (ex.InnerException is System.ComponentModel.Win32Exception && ex.InnerException.Message.EndsWith("already exists"))
                {
                    ServiceLog.AddEventLogEntry("The service was already installed.", EventLogEntryType.Warning);
                    alreadyInstalled = true;
                }

                if (!alreadyInstalled)
                {
                    throw new Exception("Error installing service.", ex);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error installing service.", ex);
            }

            // The SSL binding is set up before the service is started.
            EnsureHttpsProvisioned();

            if (start)
            {
                try
                {
                    // "MineLix" must match the ServiceName set in
                    // ReportService.InitializeComponent. Start returns without waiting for the
                    // service to reach the running state.
                    ServiceController serviceController = new ServiceController("MineLix");
                    serviceController.Start();

                    ServiceLog.AddEventLogEntry("The service was installed and started.");
                }
                catch (Exception ex)
                {
                    throw new Exception("Error starting service.", ex);
                }
            }
        }

        /// <summary>
        /// Failures are logged as errors and swallowed, so installation still completes.
        /// </summary>
        static void EnsureHttpsProvisioned()
        {
            try
            {
                new Listerner().EnsureHttpsProvisioned();
            }
            catch (Exception ex)
            {
                // Provisioning is best effort: a failure must not fail the service installation.
                ServiceLog.AddEventLogEntry("Failed to provision the HTTPS certificate for the Report Service.", ex, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Failures are logged as warnings and swallowed, so the uninstall that follows still runs.
        /// </summary>
        static void CleanupHttpsArtifacts()
        {
            try
            {
                new Listerner().RemoveSslBindingAndGeneratedCertificate();
            }
            catch (Exception ex)
            {
                // Cleanup is best effort too.
                ServiceLog.AddEventLogEntry("Failed to clean up the SSL certificate binding.", ex, EventLogEntryType.Warning);
            }
        }

        
        /// <summary>
        /// The "/u" argument makes InstallHelper uninstall. Failures are wrapped and reach Main,
        /// which logs them and returns 1.
        /// </summary>
        static void UninstallService()
        {
            try
            {
                ManagedInstallerClass.InstallHelper(new string[] { "/u", System.Reflection.Assembly.GetExecutingAssembly().Location });

                ServiceLog.AddEventLogEntry("The service was uninstalled.");
            }
            catch (Exception ex)
            {
                throw new Exception("Error uninstalling service.", ex);
            }
        }

        static void RegisterEvents()
        {
            ServiceLog.CreateEventLog();
        }
    }
}
