/*
 * Drives the finsql.exe command line to export, import and compile NAV objects, and waits for each
 * run to finish. Each operation builds a comma-separated parameter string, appends Windows or SQL
 * credentials, and deletes any stale log in the temporary folder. It then starts finsql with that
 * folder as the working directory and pumps Windows Forms messages until the process exits. A log
 * file present afterwards counts as failure, and its text goes into a dedicated exception. Export
 * also requires a non-empty object file.
 */
using System;
using System.Globalization;
using AlveZa.DesignerSettings;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Threading;

namespace AlveZa
{
    public class NavHelper
    {
        public class Objects
        {
            public enum ObjectTypes { Report }
            /// <summary>
            /// Expects tempFolder to exist and finsql to point at the executable. objectFile
            /// receives the exported text and is checked after the run.
            /// </summary>
            public static void Export(FileInfo finsql, string servername, string database, SqlAuthenticationType authenticationtype, string username, string password, ObjectTypes objectType, int objectNumber, FileInfo objectFile, DirectoryInfo tempFolder)
            {
                FileInfo logFile = new FileInfo(Path.Combine(tempFolder.FullName, "export.log"));
                // The log is passed by Name only, so finsql resolves it against the working
                // directory set below, which places it in tempFolder where logFile looks for it.
                // For report 50000 the filter reads Type=Report;ID=50000. The invariant culture
                // keeps the number free of group separators.
                string exportParameters = string.Format("command=exportobjects, file=\"{0}\", servername=\"{1}\", database=\"{2}\", logfile=\"{3}\", filter=\"Type={4};ID={5}\"", objectFile.FullName, EncodeFinSqlParameter(servername), EncodeFinSqlParameter(database), logFile.Name, objectType.ToString(), objectNumber.ToString(CultureInfo.InvariantCulture));
                // Any authentication type other than Windows_Authentication falls through to SQL
                // credentials with ntauthentication=0.
                if (authenticationtype == SqlAuthenticationType.Windows_Authentication)
                {
                    exportParameters += ", ntauthentication=1";
                }
                else
                {
                    exportParameters += string.Format(", ntauthentication=0, username=\"{0}\", password=\"{1}\"", EncodeFinSqlParameter(username), EncodeFinSqlParameter(password));
                }
                // The presence of the log after the run is the failure signal. A log left from an
                // earlier run must therefore be removed first, or a successful export would still
                // throw.
                if(logFile.Exists)
                {
                    logFile.Delete();
                }
                Process exportProcess = new Process();
                exportProcess.StartInfo.FileName = finsql.FullName;
                exportProcess.StartInfo.Arguments = exportParameters;
                exportProcess.StartInfo.WorkingDirectory = tempFolder.FullName;
                exportProcess.Start();
                // DoEvents keeps the Windows Forms UI responsive during the wait, and the 10 ms
                // sleep stops the loop from spinning a core. The process exit code is not read.
                while (!exportProcess.HasExited)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                // FileInfo caches file state from when it was first queried, so both objects are
                // refreshed before Exists and Length are checked.
                logFile.Refresh();
                objectFile.Refresh();
                if (logFile.Exists)
                {
                    string logContent = File.ReadAllText(logFile.FullName);
                    throw new ExportException(finsql, servername, database, objectType, objectNumber, objectFile, tempFolder, logContent);
                }
                // Even without a log, a missing or zero-length object file is reported as an
                // export failure.
                if(!objectFile.Exists)
                {
                    throw new ExportException(finsql, servername, database, objectType, objectNumber, objectFile, tempFolder, "The exported object file was not found.");
                }
                if(objectFile.Length==0)
                {
                    throw new ExportException(finsql, servername, database, objectType, objectNumber, objectFile, tempFolder, "The exported object file was empty.");
                }
            }
            public class ExportException : Exception
            {
                /// <summary>
                /// The message joins the object, target file, executable, server and database with
                /// the log text or reason passed in.
                /// </summary>
                public ExportException(FileInfo finsql, string servername, string database, ObjectTypes objectType, int objectNumber, FileInfo objectFile, DirectoryInfo tempFolder, string message)
                    : base(string.Format("Error exporting {0} {1} from NAV to '{2}' using '{3}' with server name '{4}' and database '{5}'. Error: {6}", objectType.ToString(), objectNumber.ToString(), objectFile.FullName, finsql.FullName, servername, database, message))
                {
                }
            }
            public static void Import(FileInfo finsql, string servername, string database, SqlAuthenticationType authenticationtype, string username, string password, FileInfo objectFile, DirectoryInfo tempFolder)
            {
                FileInfo logFile = new FileInfo(Path.Combine(tempFolder.FullName, "import.log"));
                // importaction=overwrite lets the objects in objectFile replace those already in
                // the database.
                string importParameters = string.Format("command=importobjects, file=\"{0}\", servername=\"{1}\", database=\"{2}\", logfile=\"{3}\", importaction=overwrite", objectFile.FullName, EncodeFinSqlParameter(servername), EncodeFinSqlParameter(database), logFile.Name);
                if (authenticationtype == SqlAuthenticationType.Windows_Authentication)
                {
                    importParameters += ", ntauthentication=1";
                }
                else
                {
                    importParameters += string.Format(", ntauthentication=0, username=\"{0}\", password=\"{1}\"", EncodeFinSqlParameter(username), EncodeFinSqlParameter(password));
                }
                if (logFile.Exists)
                {
                    logFile.Delete();
                }
                Process importProcess = new Process();
                importProcess.StartInfo.FileName = finsql.FullName;
                importProcess.StartInfo.Arguments = importParameters;
                importProcess.StartInfo.WorkingDirectory = tempFolder.FullName;
                importProcess.Start();
                while (!importProcess.HasExited)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                // Only the log decides whether an import succeeded; objectFile is not examined
                // after the run.
                logFile.Refresh();
                if (logFile.Exists)
                {
                    string logContent = File.ReadAllText(logFile.FullName);
                    throw new ImportException(finsql, servername, database, objectFile, tempFolder, logContent);
                }
            }
            public class ImportException : Exception
            {
                public ImportException(FileInfo finsql, string servername, string database, FileInfo objectFile, DirectoryInfo tempFolder, string message)
                    : base(string.Format("Error importing objects in NAV from '{0}' using '{1}' with server name '{2}' and database '{3}'. Error: {4}", objectFile.FullName, finsql.FullName, servername, database, message))
                {
                }
            }
            public static void Compile(FileInfo finsql, string servername, string database, SqlAuthenticationType authenticationtype, string username, string password, ObjectTypes objectType, int objectNumber, DirectoryInfo tempFolder)
            {
                FileInfo logFile = new FileInfo(Path.Combine(tempFolder.FullName, "compile.log"));
                // There is no file parameter here, because compilation acts on the object in the
                // database that the filter selects.
                string compileParameters = string.Format("command=compileobjects, servername=\"{0}\", database=\"{1}\", logfile=\"{2}\", filter=\"Type={3};ID={4}\"", EncodeFinSqlParameter(servername), EncodeFinSqlParameter(database), logFile.Name, objectType.ToString(), objectNumber.ToString(CultureInfo.InvariantCulture));
                if (authenticationtype == SqlAuthenticationType.Windows_Authentication)
                {
                    compileParameters += ", ntauthentication=1";
                }
                else
                {
                    compileParameters += string.Format(", ntauthentication=0, username=\"{0}\", password=\"{1}\"", EncodeFinSqlParameter(username), EncodeFinSqlParameter(password));
                }
                if (logFile.Exists)
                {
                    logFile.Delete();
                }
                Process compileProcess = new Process();
                compileProcess.StartInfo.FileName = finsql.FullName;
                compileProcess.StartInfo.Arguments = compileParameters;
                compileProcess.StartInfo.WorkingDirectory = tempFolder.FullName;
                compileProcess.Start();
                while (!compileProcess.HasExited)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                logFile.Refresh();
                if (logFile.Exists)
                {
                    string logContent = File.ReadAllText(logFile.FullName);
                    throw new CompileException(finsql, servername, database, objectType, objectNumber, tempFolder, logContent);
                }
            }
            public class CompileException : Exception
            {
                public CompileException(FileInfo finsql, string servername, string database, ObjectTypes objectType, int objectNumber, DirectoryInfo tempFolder, string message)
                    : base(string.Format("Error compiling {0} {1} in NAV using '{2}' with server name '{3}' and database '{4}'. Error: {5}", objectType.ToString(), objectNumber.ToString(), finsql.FullName, servername, database, message))
                {
                }
            }
            /// <summary>
            /// A path ending in .exe, in any letter case, is checked as given. Any other path is
            /// taken as a folder, so C:\NAV becomes C:\NAV\finsql.exe. A null clientPath throws at
            /// ToLower.
            /// </summary>
            public static bool ValidateClientPath(string clientPath)
            {
                string exepath;
                if (clientPath.ToLower().EndsWith(".exe"))
                {
                    exepath = clientPath;
                }
                else
                {
                    exepath = Path.Combine(clientPath, "finsql.exe");
                }
                return File.Exists(exepath);
            }

            /// <summary>
            /// Doubles each double quote so a value can sit inside the quoted parameters built
            /// above: a database named a"b becomes a""b. A null argument throws.
            /// </summary>
            public static string EncodeFinSqlParameter(string s)
            {
                return s.Replace("\"", "\"\"");
            }
        }
    }
}
