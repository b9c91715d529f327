/*
 * Runs finsql.exe from the command line to export, import and compile NAV objects. Each operation
 * builds a comma-separated argument string, deletes any leftover log in the temp folder, and
 * starts finsql with that folder as its working directory. It then pumps Windows Forms messages
 * until the process exits. Success is judged afterwards from files: if a log file is present,
 * finsql reported an error, and that text becomes the message of the operation's own exception
 * type. Export also requires a non-empty output file.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;

namespace AlveZa
{
    public class NavHelper
    {
        public class Objects
        {
            public class ExportException : System.Exception
            {
                /// <summary>
                /// finsql and objectFile must be non-null, because the message reads their FullName
                /// while the base constructor runs.
                /// </summary>
                public ExportException(
                    FileInfo finsql,
                    string servername, string database,
                    ObjectTypes objectType, int objectNumber, FileInfo objectFile, DirectoryInfo tempFolder,
                    string message
                )
                    : base(
                        String.Format(
                            "Error exporting {0} {1} from NAV to '{2}' using '{3}' with server name '{4}' and database '{5}'. Error: {6}",
                            objectType.ToString(), objectNumber.ToString(), objectFile.FullName, finsql.FullName,
                            servername, database, message
                        )
                    )
                { }
            }

            /// <summary>
            /// Strips every double quote instead of escaping it, so ab"c becomes abc and cannot
            /// close the quoted argument early; null passes through, and String.Format then writes
            /// it as empty text.
            /// </summary>
            private static string QuotedArgument(string value)
            {
                if (value == null)
                {
                    return value;
                }
                return value.Replace("\"", "");
            }

            public static void Export(
                FileInfo finsql, string servername, string database,
                ObjectTypes objectType, int objectNumber, FileInfo objectFile, DirectoryInfo tempFolder
            )
            {
                FileInfo logFile = new FileInfo(Path.Combine(tempFolder.FullName, "export.log"));
                // Only logFile.Name goes into logfile=, which works because the working directory
                // is set to tempFolder below, so the log lands at the full path of logFile. For
                // report 50000 the filter reads Type=Report;ID=50000.
                string commandLine = String.Format(
                    "command=exportobjects, file=\"{0}\", servername=\"{1}\", database=\"{2}\", logfile=\"{3}\", filter=\"Type={4};ID={5}\", ntauthentication=1",
                    objectFile.FullName, QuotedArgument(servername), QuotedArgument(database), logFile.Name,
                    objectType.ToString(), objectNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)
                );
                // A log left by an earlier run would otherwise be read as a failure of this one.
                if (logFile.Exists)
                {
                    logFile.Delete();
                }
                Process process = new Process();
                process.StartInfo.FileName = finsql.FullName;
                process.StartInfo.Arguments = commandLine;
                process.StartInfo.WorkingDirectory = tempFolder.FullName;
                process.Start();
                // Polls every 10 ms and calls Application.DoEvents so a UI thread calling this
                // keeps handling window messages while finsql runs; there is no timeout.
                while (!process.HasExited)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(10);
                }
                // FileInfo caches Exists and Length from its first query, so Refresh is needed to
                // see the files finsql created.
                logFile.Refresh();
                objectFile.Refresh();
                // Any log at all is treated as failure, and its full text becomes the error
                // message.
                if (logFile.Exists)
                {
                    string msg = File.ReadAllText(logFile.FullName);
                    throw new NavHelper.Objects.ExportException(
                        finsql, servername, database,
                        objectType, objectNumber, objectFile, tempFolder,
                        msg
                    );
                }
                if (!objectFile.Exists)
                {
                    throw new NavHelper.Objects.ExportException(
                        finsql, servername, database,
                        objectType, objectNumber, objectFile, tempFolder,
                        "The exported object file was not found."
                    );
                }
                // A file that exists but has zero bytes also counts as a failed export.
                if (objectFile.Length == 0)
                {
                    throw new NavHelper.Objects.ExportException(
                        finsql, servername, database,
                        objectType, objectNumber, objectFile, tempFolder,
                        "The exported object file was empty."
                    );
                }
            }

            public class ImportException : System.Exception
            {
                public ImportException(
                    FileInfo finsql,
                    string servername, string database,
                    FileInfo objectFile, DirectoryInfo tempFolder,
                    string message
                )
                    : base(
                        String.Format(
                            "Error importing objects in NAV from '{0}' using '{1}' with server name '{2}' and database '{3}'. Error: {4}",
                            objectFile.FullName, finsql.FullName,
                            servername, database, message
                        )
                    )
                { }
            }

            /// <summary>
            /// importaction=overwrite replaces existing objects with those in the file; unlike
            /// Export, only the log is checked afterwards.
            /// </summary>
            public static void Import(FileInfo finsql, string servername, string database, FileInfo objectFile, DirectoryInfo tempFolder)
            {
                FileInfo logFile = new FileInfo(Path.Combine(tempFolder.FullName, "import.log"));
                string commandLine = String.Format(
                    "command=importobjects, file=\"{0}\", servername=\"{1}\", database=\"{2}\", logfile=\"{3}\", importaction=overwrite, ntauthentication=1",
                    objectFile.FullName, QuotedArgument(servername), QuotedArgument(database), logFile.Name
                );
                if (logFile.Exists)
                {
                    logFile.Delete();
                }
                Process process = new Process();
                process.StartInfo.FileName = finsql.FullName;
                process.StartInfo.Arguments = commandLine;
                process.StartInfo.WorkingDirectory = tempFolder.FullName;
                process.Start();
                while (!process.HasExited)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(10);
                }
                logFile.Refresh();
                if (logFile.Exists)
                {
                    string msg = File.ReadAllText(logFile.FullName);
                    throw new NavHelper.Objects.ImportException(
                        finsql, servername, database,
                        objectFile, tempFolder,
                        msg
                    );
                }
            }

            public class CompileException : System.Exception
            {
                public CompileException(
                    FileInfo finsql,
                    string servername, string database,
                    ObjectTypes objectType, int objectNumber, DirectoryInfo tempFolder,
                    string message
                )
                    : base(
                        String.Format(
                            "Error compiling {0} {1} in NAV using '{2}' with server name '{3}' and database '{4}'. Error: {5}",
                            objectType.ToString(), objectNumber.ToString(),
                            finsql.FullName, servername, database, message
                        )
                    )
                { }
            }

            /// <summary>
            /// Compiles the single object selected by type and ID; as with Import, only the
            /// presence of a log decides failure.
            /// </summary>
            public static void Compile(
                FileInfo finsql, string servername, string database,
                ObjectTypes objectType, int objectNumber, DirectoryInfo tempFolder
            )
            {
                FileInfo logFile = new FileInfo(Path.Combine(tempFolder.FullName, "compile.log"));
                string commandLine = String.Format(
                    "command=compileobjects, servername=\"{0}\", database=\"{1}\", logfile=\"{2}\", filter=\"Type={3};ID={4}\", ntauthentication=1",
                    QuotedArgument(servername), QuotedArgument(database), logFile.Name,
                    objectType.ToString(), objectNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)
                );
                if (logFile.Exists)
                {
                    logFile.Delete();
                }
                Process process = new Process();
                process.StartInfo.FileName = finsql.FullName;
                process.StartInfo.Arguments = commandLine;
                process.StartInfo.WorkingDirectory = tempFolder.FullName;
                process.Start();
                while (!process.HasExited)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(10);
                }
                logFile.Refresh();
                if (logFile.Exists)
                {
                    string msg = File.ReadAllText(logFile.FullName);
                    throw new NavHelper.Objects.CompileException(
                        finsql, servername, database,
                        objectType, objectNumber, tempFolder,
                        msg
                    );
                }
            }

            public static bool ValidateClientPath(string clientPath)
            {
                string finsqlPath;
                // A path ending in .exe (in any letter case) is used as is, whatever the file
                // name; otherwise finsql.exe is appended, so C:\Client becomes
                // C:\Client\finsql.exe. A null clientPath throws NullReferenceException.
                if (clientPath.ToLower().EndsWith(".exe"))
                {
                    finsqlPath = clientPath;
                }
                else
                {
                    finsqlPath = Path.Combine(clientPath, "finsql.exe");
                }
                return File.Exists(finsqlPath);
            }

            /// <summary>
            /// Each member name goes verbatim into the Type= filter through ToString.
            /// </summary>
            public enum ObjectTypes
            {
                Report
            }
        }
    }
}
