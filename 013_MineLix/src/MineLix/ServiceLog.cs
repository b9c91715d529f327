/*
 * Writes entries to the "AlveZa" event log under the "Report Service" source, appending a block of
 * process details to each message. Every overload ends in AddEventLogEntry(message, eventType),
 * which swallows any failure so logging never throws. CreateEventLog registers the source and log,
 * which needs administrator rights. Version details of the entry assembly are looked up lazily and
 * cached.
 */
using AlveZa;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Web;

namespace MineLix
{
    public class ServiceLog
    {
        const string EventLogName = "AlveZa";
        const string EventLogSource = "Report Service";
        /// <summary>
        /// Stays null while the lookup fails, so each later call retries it.
        /// </summary>
        static FileVersionInfo _ApplicationVersionInfo;

        public static void CreateEventLog()
        {
            try
            {
                try
                {
                    // Any failure here, including the source already existing, is caught and
                    // ignored by the inner catch.
                    EventLog.CreateEventSource(EventLogSource, EventLogName);
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to create the 'AlveZa' event log. Make sure that this process has administrator privileges.", ex);
            }
        }

        /// <summary>
        /// The exception chain is flattened with stack traces by ExceptionHelper before the
        /// top-level trace is appended.
        /// </summary>
        public static void AddEventLogEntry(string message, Exception ex, EventLogEntryType eventType)
        {
            message += "\n\n" + ExceptionHelper.ExtractMessage(ex, true);
            if (!string.IsNullOrEmpty(ex.StackTrace))
            {
                message += "\n\nStack Trace:\n" + ex.StackTrace;
            }

            AddEventLogEntry(message, eventType);
        }

        public static void AddEventLogEntry(string message)
        {
            AddEventLogEntry(message, EventLogEntryType.Information);
        }
        public static void AddEventLogEntry(string message, EventLogEntryType eventType)
        {
            try
            {
                Process currentProcess = Process.GetCurrentProcess();

                // The appended block lets entries from different runs, users or command lines be
                // told apart.
                message = message +
                    "\n\n" +
                    "PROCESS INFORMATION:" + "\n" +
                    "Product: " + ApplicationVersionInfo?.ProductName + "\n" +
                    "Version: " + ApplicationVersionInfo?.FileVersion + "\n" +
                    "File Name: " + ApplicationVersionInfo?.FileName + "\n" +
                    "User: " + Environment.UserDomainName + "\\" + Environment.UserName + "\n" +
                    string.Format("Interactive: {0}\n", Environment.UserInteractive) +
                    string.Format("Process ID: {0}\n", currentProcess.Id) +
                    "Command Line: " + Environment.CommandLine + "\n";

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'EventLog' is unsupported on: 'tvos'
                using (EventLog eventLog = new EventLog(EventLogName))
                {
                    eventLog.Source = EventLogSource;
                    eventLog.WriteEntry(message, eventType, 1, (short)1);
                }
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'EventLog' is unsupported on: 'tvos'
            }
            catch
            {
            }
        }

        /// <summary>
        /// If the entry assembly or its file cannot be read, the exception is caught and null is
        /// returned, and the header lines print empty values.
        /// </summary>
        static FileVersionInfo ApplicationVersionInfo
        {
            get
            {
                if (_ApplicationVersionInfo == null)
                {
                    try
                    {
                        _ApplicationVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
                    }
                    catch
                    {
                        return null;
                    }
                }
                return _ApplicationVersionInfo;
            }
        }
    }
}
