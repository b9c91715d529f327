using System;
using System.Diagnostics;
using System.Reflection;

namespace DirectPrint
{
    /// <summary>
    /// Writes to the "AlveZa" event log under the source the caller names (as 013's
    /// MineLix.ServiceLog does for the report service), adding the process details to every entry.
    /// </summary>
    public class ServiceLog
    {
        const string EventLogName = "AlveZa";
        const string EventLogSource = "Direct Print";

        /// <summary>
        /// Needs administrator rights; a source that already exists is not an error.
        /// </summary>
        public static void CreateEventLog()
        {
            try
            {
                if (!EventLog.SourceExists(EventLogSource))
                    EventLog.CreateEventSource(EventLogSource, EventLogName);
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to create the 'AlveZa' event log. Make sure that this process has administrator privileges.", ex);
            }
        }

        public static void AddEventLogEntry(string message, string source)
        {
            AddEventLogEntry(message, source, EventLogEntryType.Information);
        }

        public static void AddEventLogEntry(string message, Exception ex, string source, EventLogEntryType eventType)
        {
            AddEventLogEntry(message + "\n\n" + AlveZa.ExceptionHelper.ExtractMessage(ex, true), source, eventType);
        }

        /// <summary>
        /// Logging never throws to the caller.
        /// </summary>
        public static void AddEventLogEntry(string message, string source, EventLogEntryType eventType)
        {
            try
            {
                var process = Process.GetCurrentProcess();
                message = "(" + source + ") " + message +
                    "\n\nPROCESS INFORMATION:\n" +
                    "Version: " + Assembly.GetEntryAssembly()?.GetName().Version + "\n" +
                    "User: " + Environment.UserDomainName + "\\" + Environment.UserName + "\n" +
                    string.Format("Process ID: {0}\n", process.Id) +
                    "Command Line: " + Environment.CommandLine + "\n";

                using (var eventLog = new EventLog(EventLogName))
                {
                    eventLog.Source = EventLogSource;
                    eventLog.WriteEntry(message, eventType, 1, (short)1);
                }
            }
            catch
            {
            }
        }
    }
}
