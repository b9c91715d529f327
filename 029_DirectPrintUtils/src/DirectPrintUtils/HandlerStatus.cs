using System;
using System.IO;
using System.Linq;
using DirectPrint;
using Newtonsoft.Json;

namespace DirectPrintUtils
{
    /// <summary>
    /// The state of one handler, kept as one JSON file per handler in the status folder, so that
    /// the UI (015) can show it.
    /// </summary>
    public class HandlerStatus
    {
        /// <summary>A status is rewritten at least this often, so readers see the handler alive.</summary>
        static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(30);

        public enum HandlerStatusType
        {
            Undefined,
            None,
            Green,
            Yellow,
            Red
        }

        public class Status
        {
            public HandlerStatusType StatusType { get; set; }
            public string Message { get; set; }
            public string ExtendedInformation { get; set; }
            public DateTime Time { get; set; }
            public string LogFile { get; set; }
        }

        public static HandlerStatus Instance { get; } = new HandlerStatus();

        public string Tenant { get; set; }
        public int InstanceNo { get; set; }
        public string ServiceName { get; set; }
        public string EnvironmentName { get; set; }
        public Status LastStatus { get; private set; }

        public static DirectoryInfo StatusDirectory
        {
            get { return ServiceConfig.ConfigurationDirectory.CreateSubdirectory("Status"); }
        }

        public void SetStatus(HandlerStatusType statusType, string message)
        {
            SetStatus(statusType, message, (string)null);
        }

        public void SetStatus(HandlerStatusType statusType, string message, Exception exception)
        {
            SetStatus(statusType, message, AlveZa.ExceptionHelper.ExtractMessage(exception));
        }

        public void SetStatus(HandlerStatusType statusType, string message, string extendedInformation)
        {
            LastStatus = new Status
            {
                StatusType = statusType,
                Message = message,
                ExtendedInformation = extendedInformation,
                LogFile = HandlerLog.Instance.LogFile
            };
            RefreshStatus(true);
        }

        /// <summary>
        /// Writes the last status again with the current time; without force only when the
        /// file is older than the refresh interval. Never throws.
        /// </summary>
        public void RefreshStatus(bool force)
        {
            try
            {
                if (LastStatus == null || (!force && DateTime.Now - LastStatus.Time < RefreshInterval))
                    return;
                LastStatus.Time = DateTime.Now;
                File.WriteAllText(GetFileName(Tenant, EnvironmentName, ServiceName, InstanceNo), JsonConvert.SerializeObject(LastStatus, Formatting.Indented));
            }
            catch
            {
            }
        }

        /// <summary>
        /// The newest status of the handlers of one environment, or null when none wrote one.
        /// </summary>
        public static Status GetStatus(string tenant, string environmentName, string serviceName)
        {
            var prefix = Path.GetFileNameWithoutExtension(GetFileName(tenant, environmentName, serviceName, 0));
            prefix = prefix.Substring(0, prefix.LastIndexOf('_') + 1);
            Status newest = null;
            foreach (var file in StatusDirectory.GetFiles(prefix + "*.json"))
            {
                try
                {
                    var status = JsonConvert.DeserializeObject<Status>(File.ReadAllText(file.FullName));
                    if (status != null && (newest == null || status.Time > newest.Time))
                        newest = status;
                }
                catch
                {
                }
            }
            return newest;
        }

        static string GetFileName(string tenant, string environmentName, string serviceName, int instanceNo)
        {
            var name = string.Join("_", serviceName, tenant, environmentName, instanceNo.ToString());
            foreach (var c in Path.GetInvalidFileNameChars().Concat(new[] { '*', '?' }))
                name = name.Replace(c, '-');
            return Path.Combine(StatusDirectory.FullName, name + ".json");
        }
    }
}
