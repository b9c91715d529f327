using System;
using System.Diagnostics;
using System.IO;
using DirectPrint;
using Newtonsoft.Json;

namespace DirectPrintUtils
{
    /// <summary>
    /// Lets one service process run at a time and tells the UI how it runs. The state is a file
    /// holding the owner's process id; a state whose process is gone reads as stopped.
    /// </summary>
    public class ServiceSemaphore
    {
        public enum Status
        {
            Stopped,
            Running
        }

        public enum ContextValue
        {
            Service,
            Interactive
        }

        public class SemaphoreStatus
        {
            public Status Status { get; set; }
            public ContextValue Context { get; set; }
            public int ProcessId { get; set; }
        }

        public static ServiceSemaphore Instance { get; } = new ServiceSemaphore();

        public ContextValue Context { get; set; }

        static string FileName
        {
            get { return Path.Combine(ServiceConfig.ConfigurationDirectory.FullName, "Service.json"); }
        }

        /// <summary>
        /// True when no other live process holds the semaphore; this process then holds it.
        /// </summary>
        public bool Open()
        {
            var status = GetStatus();
            if (status.Status == Status.Running && status.ProcessId != Process.GetCurrentProcess().Id)
                return false;
            SetStatus(Status.Stopped);
            return true;
        }

        public void SetStatus(Status status)
        {
            var state = new SemaphoreStatus { Status = status, Context = Context, ProcessId = Process.GetCurrentProcess().Id };
            File.WriteAllText(FileName, JsonConvert.SerializeObject(state));
        }

        public static SemaphoreStatus GetStatus()
        {
            SemaphoreStatus state = null;
            try
            {
                if (File.Exists(FileName))
                    state = JsonConvert.DeserializeObject<SemaphoreStatus>(File.ReadAllText(FileName));
            }
            catch
            {
            }
            if (state == null)
                return new SemaphoreStatus { Status = Status.Stopped };
            if (state.Status == Status.Running && !IsAlive(state.ProcessId))
                state.Status = Status.Stopped;
            return state;
        }

        static bool IsAlive(int processId)
        {
            try
            {
                return !Process.GetProcessById(processId).HasExited;
            }
            catch
            {
                return false;
            }
        }
    }
}
