using System;
using System.Diagnostics;
using System.IO;
using DirectPrint;

namespace DirectPrintUtils
{
    public enum Module
    {
        DirectPrintHandler,
        DirectPrintService,
        DirectPrintUI,
        DirectPrintClient
    }

    /// <summary>
    /// Text log of one process, one file per day in the log folder, echoed to the console. A
    /// handler names its file after its service, tenant, environment and instance.
    /// </summary>
    public class HandlerLog
    {
        const int KeepDays = 14;
        static readonly object LockObject = new object();

        string _Name = Module.DirectPrintHandler.ToString();
        string _Source = Module.DirectPrintHandler.ToString();

        public static HandlerLog Instance { get; } = new HandlerLog();

        /// <summary>Writes with a level above this one are left out.</summary>
        public int DebugLevel { get; set; }

        public static DirectoryInfo LogFolder
        {
            get { return ServiceConfig.ConfigurationDirectory.CreateSubdirectory("Logs"); }
        }

        public string LogFile
        {
            get { return Path.Combine(LogFolder.FullName, string.Format("{0}_{1:yyyyMMdd}.log", _Name, DateTime.Now)); }
        }

        public void Init(Module module)
        {
            _Name = _Source = module.ToString();
        }

        public void Init(string tenant, string environment, string module, int instanceNo, string service)
        {
            _Source = module;
            var name = string.Join("_", service, tenant, environment, instanceNo.ToString());
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '-');
            _Name = name;
        }

        public void Write(string message)
        {
            Write(message, 0, false, null, EventLogEntryType.Information, true);
        }

        public void Write(string message, bool toEventLog)
        {
            Write(message, 0, toEventLog, null, EventLogEntryType.Information, true);
        }

        public void Write(string message, int level)
        {
            Write(message, level, false, null, EventLogEntryType.Information, true);
        }

        public void Write(string message, int level, bool toConsole)
        {
            Write(message, level, false, null, EventLogEntryType.Information, toConsole);
        }

        public void Write(string message, bool toEventLog, bool toConsole)
        {
            Write(message, 0, toEventLog, null, EventLogEntryType.Information, toConsole);
        }

        public void Write(string message, bool toEventLog, Exception exception, EventLogEntryType entryType)
        {
            Write(message, 0, toEventLog, exception, entryType, true);
        }

        public void Write(string message, bool toEventLog, Exception exception, EventLogEntryType entryType, bool toConsole)
        {
            Write(message, 0, toEventLog, exception, entryType, toConsole);
        }

        /// <summary>
        /// Logging never throws to the caller.
        /// </summary>
        void Write(string message, int level, bool toEventLog, Exception exception, EventLogEntryType entryType, bool toConsole)
        {
            if (level > DebugLevel)
                return;
            try
            {
                var text = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, entryType, message);
                if (exception != null)
                    text += Environment.NewLine + AlveZa.ExceptionHelper.ExtractMessage(exception, DebugLevel > 0);
                lock (LockObject)
                {
                    File.AppendAllText(LogFile, text + Environment.NewLine);
                }
                if (toConsole)
                    Console.WriteLine(text);
                if (toEventLog)
                {
                    if (exception == null)
                        ServiceLog.AddEventLogEntry(message, _Source, entryType);
                    else
                        ServiceLog.AddEventLogEntry(message, exception, _Source, entryType);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes log files older than two weeks.
        /// </summary>
        public void CleanUp()
        {
            foreach (var file in LogFolder.GetFiles("*.log"))
            {
                if (file.LastWriteTime < DateTime.Now.AddDays(-KeepDays))
                    AlveZa.IO.FileHelper.TryDelete(file);
            }
        }
    }
}
