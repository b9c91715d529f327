using System;
using System.IO;
using DirectPrint;

namespace DirectPrintUtils
{
    /// <summary>
    /// Cross-process signals between the UI, the service and its handlers. A signal is a file in
    /// the signal folder, as named kernel objects are not shared between processes everywhere.
    /// </summary>
    public static class SignalHelper
    {
        static DirectoryInfo SignalDirectory
        {
            get { return ServiceConfig.ConfigurationDirectory.CreateSubdirectory("Signals"); }
        }

        static string GetFileName(string name)
        {
            return Path.Combine(SignalDirectory.FullName, name + ".signal");
        }

        public static void SetSignal(string name)
        {
            File.WriteAllText(GetFileName(name), DateTime.Now.ToString("o"));
        }

        public static void ResetSignal(string name)
        {
            var fileName = GetFileName(name);
            if (File.Exists(fileName))
                File.Delete(fileName);
        }

        public static bool IsSet(string name)
        {
            return File.Exists(GetFileName(name));
        }

        public static void DestroyAllSignals()
        {
            foreach (var file in SignalDirectory.GetFiles("*.signal"))
            {
                try
                {
                    file.Delete();
                }
                catch
                {
                }
            }
        }
    }

    public class ServiceCommunicaiton
    {
        const string StopSignal = "Stop";

        public enum ExitCodes
        {
            Success = 0,
            AlreadyRunning
        }

        public static ServiceSemaphore.SemaphoreStatus GetStatus()
        {
            return ServiceSemaphore.GetStatus();
        }

        /// <summary>
        /// Asks the running service to stop (true), or clears that request (false). The handlers
        /// see the same signal through HasStopSignal.
        /// </summary>
        public static void SignalServiceStop(bool stop)
        {
            if (stop)
                SignalHelper.SetSignal(StopSignal);
            else
                SignalHelper.ResetSignal(StopSignal);
        }

        public static bool HasServiceStopSignal()
        {
            return SignalHelper.IsSet(StopSignal);
        }

        public static bool HasStopSignal()
        {
            return SignalHelper.IsSet(StopSignal);
        }

        /// <summary>
        /// A handler started by the service runs while the signal named by its process GUID
        /// exists; the service removes it to stop that handler. A handler started by hand (no GUID)
        /// always has its signal.
        /// </summary>
        public static bool HasHandlerSignal(string processGuid)
        {
            return string.IsNullOrEmpty(processGuid) || SignalHelper.IsSet(processGuid);
        }
    }
}
