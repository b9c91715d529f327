/*
 * Parses the command-line switches and takes one of four paths: install stores the startup and
 * service-start choices, uninstall removes the startup entry, /SILENT builds the main form without
 * a message loop, and otherwise the app runs as a single instance. A second instance hands its
 * arguments to the first through a temp file and a broadcast window message. Any exception is
 * logged and gives exit code 1; the other paths return 0.
 */
using DirectPrintUtils;
using AlveZa.IO;
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing;
using System.Windows.Forms;

namespace DirectPrintUI
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                bool installProgram = false;
                bool uninstallProgram = false;
                bool silentMode = false;
                bool? runOnStartup = null;
                bool? startUIWhenServiceStarts = null;

                for (int i = 0; i < args.Length; i++)
                {
                    // Switches match regardless of case and unknown ones are skipped; the two
                    // valued switches pass i by reference so the parser can consume a following
                    // argument.
                    switch (args[i].ToUpper())
                    {
                        case "/SILENT":
                            silentMode = true;
                            break;
                        case "/INSTALL":
                            installProgram = true;
                            break;
                        case "/UNINSTALL":
                            uninstallProgram = true;
                            break;
                        case "/RUNONSTARTUP":
                            runOnStartup = CommandLine.GetParameter(args, ref i, true);
                            break;
                        case "/STARTINTERACTIVE":
                            startUIWhenServiceStarts = CommandLine.GetParameter(args, ref i, true);
                            break;
                    }
                }

                // Install is checked before uninstall, so a command line with both only installs;
                // the settings are saved even when neither valued switch was given.
                if (installProgram)
                {
                    if (runOnStartup.HasValue)
                    {
                        DirectPrintUI.RunOnStartup.SetStartup(runOnStartup.Value);
                    }

                    if (startUIWhenServiceStarts.HasValue)
                    {
                        Properties.Settings.Default.RunInteractiveServiceOnStart = startUIWhenServiceStarts.Value;
                    }

                    Properties.Settings.Default.Save();
                    HandlerLog.Instance.Write($"The Direct Print UI was installed.", true, null, EventLogEntryType.Information);
                    return 0;
                }

                if (uninstallProgram)
                {
                    DirectPrintUI.RunOnStartup.SetStartup(false);
                    HandlerLog.Instance.Write($"The Direct Print UI was uninstalled.", true, null, EventLogEntryType.Information);
                    return 0;
                }

                if (silentMode)
                {
                    // Silent mode skips the single-instance check and Application.Run, so the form
                    // is only constructed here.
                    new FrmMain(args);
                }
                else
                {
                    // Only Single instance is allowed
                    if (mutex.WaitOne(TimeSpan.Zero, true))
                    {
                        // Only the instance holding the mutex gets here, and it deletes package
                        // files left in the temp folder before handling new ones.
                        SingleInstanceApp.CleanOldPackages();

                        Application.ApplicationExit += new EventHandler(Application_ApplicationExit);
                        // The framework's own error dialog for a failing event handler; Mono shows it
                        // only to processes it deems interactive, and ends the others.
                        Application.ThreadException += (sender, e) => new ThreadExceptionDialog(e.Exception).ShowDialog();
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        Application.Run(new FrmMain(args));
                    }
                    else
                    {
                        // A later instance writes its arguments to a temp file named after its own
                        // process id and broadcasts that id as wParam, so the running instance can
                        // pass it to GetLauncherPackage.
                        IntPtr id = (IntPtr)System.Diagnostics.Process.GetCurrentProcess().Id;
                        SingleInstanceApp.CreateLauncherPackage(id, args);
                        NativeMethods.PostMessage(
                            (IntPtr)NativeMethods.HWND_BROADCAST,
                            NativeMethods.WM_ALVEZA_DIRECT_PRINT_UI,
                            id,
                            IntPtr.Zero);
                    }
                }


                return 0;
            }
            catch (Exception ex)
            {
                HandlerLog.Instance.Write($"Error running the Direct Print UI.", true, ex, EventLogEntryType.Error);
                return 1;
            }
        }

        private static void Application_ApplicationExit(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Requested as initially owned when created; named mutexes are shared across processes, so
        /// the zero-timeout WaitOne in Main succeeds only in the process that holds it.
        /// </summary>
        static System.Threading.Mutex mutex = new System.Threading.Mutex(true, "{DD6E8020-6E82-48FE-95BC-63A69CF6C902}");
    }
}
