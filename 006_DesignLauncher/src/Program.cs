/*
 * Hands this launcher's command line to a Design process: it writes the arguments into a temp
 * package file named after its own process id, then either signals a running designer or starts a
 * new one. RemoveOldPackages and CreatePackage run before delivery so the receiver finds exactly
 * one fresh file. On Windows a running designer is found by process name, session and product name
 * and is told by a broadcast window message; on Unix the code waits for the file to be claimed by
 * renaming. With a "session" argument, Main then stays alive until the designer's named mutex for
 * that session has appeared and gone again.
 */
using SolroNor.CommandLine;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Security.AccessControl;
using System.Threading;
using AlveZa.ClientHelpers;
using System.Linq;

namespace Design.Launcher
{
    internal static class Program
    {
        [DllImport("user32")]
        private static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        [DllImport("user32")]
        private static extern int RegisterWindowMessage(string message);

        /// <summary>
        /// RegisterWindowMessage gives the same id for the same string in every process, so the
        /// receiver can register this name and match the broadcast; the id is fetched again on each
        /// read.
        /// </summary>
        private static int WM_ALVEZA_DESIGNREPORT => RegisterWindowMessage("WM_ALVEZA_DESIGNREPORT");
        /// <summary>
        /// Posting to this handle sends the message to all top-level windows.
        /// </summary>
        private const int HWND_BROADCAST = 0xffff;

        private const string LauncherSemaphorePrefix = "AlveZa.Launcher.";
        private const string DesignerMutexPrefix = "AlveZa.Designer.";

        [STAThread]
        private static void Main(string[] args)
        {
            // Declared outside the try so the finally block can close it on both the normal and
            // the error path.
            Semaphore semaphore = null;
            try
            {
                var commandArgs = Parser.Parse(args, false);
                var sessionId = commandArgs.ContainsKey("session") ? commandArgs["session"] : null;
                if (!string.IsNullOrEmpty(sessionId))
                {
                    // Holding the named semaphore keeps "AlveZa.Launcher.<session>" in existence
                    // while this launcher runs.
                    semaphore = new Semaphore(1, 1, LauncherSemaphorePrefix + sessionId);
                }

                // Files named like this package plus an extension are copies already claimed by a
                // designer, so they are cleared before the new package is written.
                RemoveOldPackages();
                CreatePackage();

                var isOk = false;
                // A false result from DeliverPackage, the Unix case where nobody claimed the file,
                // falls through to starting a new designer.
                if (IsDesignerRunning())
                    isOk = DeliverPackage();

                if (!isOk)
                {
                    StartNewDesigner();
                }

                if (!string.IsNullOrEmpty(sessionId))
                {
                    var mutexName = DesignerMutexPrefix + sessionId;
                    Mutex mutex = null;
                    const int timeout = 30;

                    // First waits up to 30 seconds for the designer to create its mutex for this
                    // session; if it never appears, mutex stays null and the second loop is
                    // skipped.
                    var muxwaitStart = DateTime.Now;
                    while (mutex == null && (DateTime.Now - muxwaitStart) < new TimeSpan(0, 0, timeout))
                    {
                        try
                        {
                            // OpenExisting throws WaitHandleCannotBeOpenedException while the
                            // mutex does not exist yet, which is swallowed so polling continues.
                            // The handle is closed at once because only its existence matters, but
                            // the variable stays non-null and ends the loop.
                            mutex = Mutex.OpenExisting(mutexName, MutexRights.Synchronize);
                        }
                        catch (WaitHandleCannotBeOpenedException)
                        {
                        }
                        catch
                        {
                            throw;
                        }
                        finally
                        {
                            if (mutex != null)
                            {
                                mutex.Close();
                            }
                        }
                        Thread.Sleep(50);
                        // Pumps pending window messages so this STA thread stays responsive while
                        // it sleeps in 50 ms steps.
                        Application.DoEvents();
                    }

                    // Then waits, with no time limit, until the mutex can no longer be opened,
                    // meaning the designer for this session has released it.
                    while (mutex != null)
                    {
                        // GetWinnerProcessId throws when it finds more than one claimed package or
                        // an id it cannot parse, which ends the wait through the error box.
                        GetWinnerProcessId();

                        mutex = null;
                        try
                        {
                            mutex = Mutex.OpenExisting(mutexName, MutexRights.Synchronize);
                        }
                        catch (WaitHandleCannotBeOpenedException)
                        {
                        }
                        catch
                        {
                            throw;
                        }
                        finally
                        {
                            if (mutex != null)
                            {
                                mutex.Close();
                            }
                        }
                        Thread.Sleep(50);
                        Application.DoEvents();
                    }

                }

                return;
            }
            catch (Exception ex)
            {
                // Any failure, including the exceptions thrown by the helpers below, ends in this
                // box.
                MessageBox.Show("Error launching the designer:\n\n" + ex.Message,
                    "AlveZa Designer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (semaphore != null)
                {
                    semaphore.Close();
                }
            }
        }

        private static bool DeliverPackage()
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // No window messages here (Mono): a running designer watches for the package file
                // and claims it by renaming it; none has when it is still there after a while.
                for (int i = 0; i < 40 && File.Exists(PackageFileName); i++)
                    Thread.Sleep(50);
                return !File.Exists(PackageFileName);
            }
            // wParam carries this launcher's process id. The receiver can rebuild the package file
            // name from it, for example 4321 gives %TEMP%\AlveZa.Designer.Launcher.4321.
            PostMessage((IntPtr)HWND_BROADCAST, WM_ALVEZA_DESIGNREPORT, new IntPtr(PackageId), IntPtr.Zero);
            return true;
        }

        private static void StartNewDesigner()
        {
            // The first parsed entry is skipped. Each remaining key is quoted and any value
            // follows as ="value", so key session with value 7 becomes "session"="7".
            var args = Parser.Parse(System.Environment.GetCommandLineArgs(), false);
            string commandLine = "";
            var i = 0;
            foreach (var arg in args)
            {
                if (i++ > 0)
                {
                    if (commandLine.Length > 0)
                    {
                        commandLine += " ";
                    }
                    commandLine += string.Format("\"{0}\"", arg.Key);

                    if (!string.IsNullOrEmpty(arg.Value))
                    {
                        commandLine += string.Format("=\"{0}\"", arg.Value);
                    }
                }
            }

            var fileName = DesignerHelper.GetRealDesignerPath();
            if (string.IsNullOrEmpty(fileName))
            {
                throw new Exception("Error reading designer path from registry.");
            }
            // The designer's own folder is used as working directory so it runs as if started
            // directly.
            var startInfo = new ProcessStartInfo()
            {
                FileName = fileName,
                Arguments = commandLine,
                WorkingDirectory = Path.GetDirectoryName(fileName)
            };
            var process = new Process() { StartInfo = startInfo };
            if (!process.Start())
            {
                throw new Exception(string.Format("Error starting designer from '{0}'.", fileName));
            }
        }

        private static void RemoveOldPackages()
        {
            // For process id 4321 the pattern is "AlveZa.Designer.Launcher.4321.*", which matches
            // a file such as AlveZa.Designer.Launcher.4321.987 but not the package file itself.
            var oldPackages = Directory.GetFiles(Path.GetDirectoryName(PackageFileName),
                Path.GetFileName(PackageFileName) + ".*");

            foreach (var file in oldPackages)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    // Any delete failure stops the launch, because a leftover claimed file would
                    // later confuse GetWinnerProcessId.
                    throw new Exception(string.Format("Error removing old designer launcher package '{0}'",
                        file), ex);
                }
            }
        }

        private static int GetWinnerProcessId()
        {
            var winners = Directory.GetFiles(Path.GetDirectoryName(PackageFileName),
                Path.GetFileName(PackageFileName) + ".*");

            if (winners.Length == 0)
                return 0;

            if (winners.Length > 1)
            {
                throw new Exception(string.Format("Too many winners. {0} winners found.", winners.Length));
            }

            // The extension after the package name is read as a process id: ".987" gives 987.
            var processIdText = Path.GetExtension(winners[0]).TrimStart(new char[] { '.' });
            int processId;
            if (!int.TryParse(processIdText, out processId))
            {
                throw new Exception(string.Format("Unable to parse winner process '{0}' from file name '{1}'.",
                    processIdText, winners[0]));
            }

            return processId;
        }

        private static string PackageName
        {
            get
            {
                // Invariant culture keeps the id as plain digits, so sender and receiver build the
                // same name.
                return "AlveZa.Designer.Launcher." + PackageId.ToString(CultureInfo.InvariantCulture);
            }
        }

        private static string PackageFileName
        {
            get
            {
                return Path.Combine(Path.GetTempPath(), PackageName);
            }
        }

        private static void CreatePackage()
        {
            var commandLines = Environment.GetCommandLineArgs();
            var packageContents = string.Join(Environment.NewLine, commandLines);
            // One argument per line, the program path first as GetCommandLineArgs returns it.
            File.WriteAllText(PackageFileName, packageContents);
        }

        private static FileVersionInfo _MyFileVersionInfo;
        /// <summary>
        /// Read lazily from the running assembly's file and cached after the first read.
        /// </summary>
        public static FileVersionInfo MyFileVersionInfo
        {
            get
            {
                if (_MyFileVersionInfo == null)
                    _MyFileVersionInfo = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                return _MyFileVersionInfo;
            }
        }
        private const string REPORTS_DESKTOP_EXE_PRODUCT_NAME = "Reports AlveZa - Design";

        private static int PackageId
        {
            get
            {
                // The id of the current process, recomputed on each read but the same for the
                // launcher's whole life.
                return Process.GetCurrentProcess().Id;
            }
        }

        private static bool IsDesignerRunning()
        {
            // Mono names every program's process "mono"; DeliverPackage finds out instead.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                return true;
            // Only processes whose executable name is "Design" are candidates.
            var processes = Process.GetProcessesByName("Design");
            if (processes.Length > 0)
            {
                int sessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId;
                foreach (var process in processes)
                {
                    try
                    {
                        // Only a designer in the same logon session counts, since its windows
                        // receive this session's broadcast.
                        if (process.SessionId == sessionId)
                        {
                            var fileVersion = process.MainModule.FileVersionInfo;
                            if (fileVersion.ProductName == REPORTS_DESKTOP_EXE_PRODUCT_NAME)
                            {
                                return true;
                            }
                        }
                    }
                    catch (System.ComponentModel.Win32Exception ex)
                    {
                        // Processes that deny access to their main module (error 5) are skipped;
                        // any other Win32 error is rethrown.
                        if (ex.NativeErrorCode == 5)//Access denied
                        {
                            continue;
                        }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Error getting process information." + ex.ToString(), ex);
                    }
                }

            }
            return false;
        }
    }
}
