using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace DirectPrint
{
    /// <summary>
    /// Local handler settings (HandlerConfig.json in the configuration folder): a default entry and
    /// one optional entry per environment, keyed by the environment file name without extension.
    /// </summary>
    public class HandlerConfig
    {
        public EnvironmentHandlerConfig Default { get; set; } = new EnvironmentHandlerConfig();

        public Dictionary<string, EnvironmentHandlerConfig> Environments { get; set; } = new Dictionary<string, EnvironmentHandlerConfig>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Null loads the default file, and a missing default file gives the default settings. A
        /// path that is given must exist.
        /// </summary>
        public static HandlerConfig Load(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(ServiceConfig.ConfigurationDirectory.FullName, "HandlerConfig.json");
                if (!File.Exists(path))
                    return new HandlerConfig();
            }
            var config = JsonConvert.DeserializeObject<HandlerConfig>(File.ReadAllText(path)) ?? new HandlerConfig();
            config.Environments = new Dictionary<string, EnvironmentHandlerConfig>(config.Environments ?? new Dictionary<string, EnvironmentHandlerConfig>(), StringComparer.OrdinalIgnoreCase);
            return config;
        }

        public EnvironmentHandlerConfig GetEnvironmentHandlerConfig(string environmentFileName)
        {
            EnvironmentHandlerConfig config;
            if (environmentFileName != null && Environments.TryGetValue(environmentFileName, out config))
                return config;
            return Default;
        }
    }

    public class EnvironmentHandlerConfig
    {
        public int DebugLevel { get; set; }

        /// <summary>Working set in bytes after which the handler restarts; 0 means 4 GB.</summary>
        public long MemoryLimit { get; set; }

        public bool ProcessIsolation { get; set; }

        /// <summary>Seconds a print may take.</summary>
        public int TimeOut { get; set; } = 120;

        public int IdleTimeOut { get; set; } = 600;

        public List<FileShareConfig> FileShares { get; set; }

        public PollingStrategy Strategy { get; set; } = new PollingStrategy();
    }

    public class FileShareConfig
    {
        public string Alias { get; set; }

        public string Path { get; set; }
    }

    /// <summary>
    /// How often the handler asks the print queue and the cloud printer hub.
    /// </summary>
    public class PollingStrategy
    {
        public PollingRule PrintQueue { get; set; } = new PollingRule { ActiveWait = 1, IdleWait = 5, IdleAfter = 300 };

        public PollingRule SignalHub { get; set; } = new PollingRule { ActiveWait = 2, IdleWait = 10, IdleAfter = 300 };

        public struct PollInterval
        {
            public TimeSpan LocalWaitTimeSpan;
            /// <summary>Seconds the server may hold a poll open waiting for a job.</summary>
            public double RemoteWait;
        }

        /// <summary>
        /// Polls come every ActiveWait seconds after a job, and every IdleWait seconds once no job
        /// came for IdleAfter seconds.
        /// </summary>
        public class PollingRule
        {
            public double ActiveWait { get; set; }
            public double IdleWait { get; set; }
            public double IdleAfter { get; set; }
            public double RemoteWait { get; set; }

            public PollInterval GetPollInterval(DateTime lastActivity)
            {
                var wait = (DateTime.Now - lastActivity).TotalSeconds < IdleAfter ? ActiveWait : IdleWait;
                return new PollInterval { LocalWaitTimeSpan = TimeSpan.FromSeconds(wait), RemoteWait = RemoteWait };
            }
        }
    }
}
