using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace DirectPrint
{
    /// <summary>
    /// The direct print configuration shared by the service (004), the handlers (005) and the UI
    /// (015): one JSON file per Business Central environment in the environment configuration
    /// folder, below a common data folder that every user and the service can write.
    /// </summary>
    public class ServiceConfig
    {
        public const string SERVICE_NAME = "AlveZaDirectPrintService";
        public const string SERVICE_DISPLAY_NAME = "AlveZa Direct Print Service";
        public const string SERVICE_DESCRIPTION = "Prints the direct print jobs of Business Central on the local printers.";

        /// <summary>
        /// The data folder is %ProgramData%\AlveZa\DirectPrint; the ALVEZA_DIRECTPRINT_DATA
        /// environment variable points it elsewhere (the handlers inherit it from the service).
        /// </summary>
        const string DataFolderVariable = "ALVEZA_DIRECTPRINT_DATA";

        public enum AuthType
        {
            Windows,
            UserPassword,
            AAD_Token
        }

        readonly string _Module;
        List<EnvironmentConfiguration> _EnvironmentConfigurations = new List<EnvironmentConfiguration>();

        public ServiceConfig(string module)
        {
            _Module = module;
            LoadAllEnvironments();
        }

        public static DirectoryInfo ConfigurationDirectory
        {
            get
            {
                var path = Environment.GetEnvironmentVariable(DataFolderVariable);
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlveZa", "DirectPrint");
                return Directory.CreateDirectory(path);
            }
        }

        public static DirectoryInfo EnvironmentConfigurationDirectory
        {
            get { return ConfigurationDirectory.CreateSubdirectory("Environments"); }
        }

        /// <summary>
        /// The newest change to the environment folder: a file written, added or removed.
        /// </summary>
        public DateTime LastChanged
        {
            get
            {
                var directory = EnvironmentConfigurationDirectory;
                var files = directory.GetFiles("*.json");
                var newest = files.Length == 0 ? DateTime.MinValue : files.Max(f => f.LastWriteTime);
                return newest > directory.LastWriteTime ? newest : directory.LastWriteTime;
            }
        }

        public IEnumerable<EnvironmentConfiguration> EnvironmentConfigurations
        {
            get { return _EnvironmentConfigurations; }
        }

        /// <summary>
        /// A file that can't be read is skipped, so one broken file does not hide the others.
        /// </summary>
        public void LoadAllEnvironments()
        {
            var configurations = new List<EnvironmentConfiguration>();
            foreach (var file in EnvironmentConfigurationDirectory.GetFiles("*.json").OrderBy(f => f.Name))
            {
                try
                {
                    configurations.Add(EnvironmentConfiguration.Load(file.FullName));
                }
                catch (Exception ex)
                {
                    DirectPrintUtils.HandlerLog.Instance.Write(_Module + ": unable to read the environment configuration " + file.FullName, true, ex, System.Diagnostics.EventLogEntryType.Warning);
                }
            }
            _EnvironmentConfigurations = configurations;
        }

        /// <summary>
        /// One Business Central environment (or on-premises service) whose print queue a handler
        /// polls. The exported configuration file has the same JSON form.
        /// </summary>
        public class EnvironmentConfiguration
        {
            DateTime _LoadedWriteTime;

            public int Version { get; set; }
            public string AadTenantId { get; set; }
            public string EnvironmentName { get; set; }
            public string ServiceName { get; set; }
            public string Description { get; set; }
            public string ODataV4 { get; set; }
            public string WebUrl { get; set; }
            public string SecurityKey { get; set; }
            public AuthType Authentication { get; set; }
            public string UserName { get; set; }
            public string Password { get; set; }
            public bool IsOnPrem { get; set; }
            public bool LogInfo { get; set; }

            /// <summary>The file this configuration was loaded from or saved to.</summary>
            [JsonIgnore]
            public string FileName { get; set; }

            /// <summary>
            /// True when the file was written or removed since it was loaded, which makes a
            /// handler stop so that the service starts it again with the new values.
            /// </summary>
            [JsonIgnore]
            public bool HasChanged
            {
                get
                {
                    if (string.IsNullOrEmpty(FileName))
                        return false;
                    var file = new FileInfo(FileName);
                    return !file.Exists || file.LastWriteTimeUtc != _LoadedWriteTime;
                }
            }

            public static EnvironmentConfiguration Load(string path)
            {
                var config = JsonConvert.DeserializeObject<EnvironmentConfiguration>(File.ReadAllText(path));
                if (config == null)
                    throw new Exception("The file '" + path + "' holds no environment configuration.");
                config.FileName = Path.GetFullPath(path);
                config._LoadedWriteTime = File.GetLastWriteTimeUtc(path);
                return config;
            }

            /// <summary>
            /// Reads an exported configuration file. It is not saved here; the caller saves or
            /// removes it.
            /// </summary>
            public static EnvironmentConfiguration Import(string path)
            {
                EnvironmentConfiguration config;
                try
                {
                    config = JsonConvert.DeserializeObject<EnvironmentConfiguration>(File.ReadAllText(path));
                }
                catch (Exception ex)
                {
                    throw new Exception("The file '" + path + "' is not a direct print configuration.", ex);
                }
                if (config == null || string.IsNullOrEmpty(config.ServiceName) || (string.IsNullOrEmpty(config.ODataV4) && string.IsNullOrEmpty(config.EnvironmentName)))
                    throw new Exception("The file '" + path + "' is not a direct print configuration.");
                config.FileName = config.GetFileName();
                return config;
            }

            /// <summary>
            /// One file per tenant, environment and service, so importing the same environment
            /// again replaces its file.
            /// </summary>
            public string GetFileName()
            {
                var name = string.Join("_", new[] { AadTenantId, EnvironmentName, ServiceName }.Where(s => !string.IsNullOrEmpty(s)));
                foreach (var c in Path.GetInvalidFileNameChars())
                    name = name.Replace(c, '-');
                return Path.Combine(EnvironmentConfigurationDirectory.FullName, name + ".json");
            }

            public void SaveConfiguration()
            {
                FileName = GetFileName();
                File.WriteAllText(FileName, JsonConvert.SerializeObject(this, Formatting.Indented));
                _LoadedWriteTime = File.GetLastWriteTimeUtc(FileName);
            }

            public void RemoveConfiguration()
            {
                var fileName = FileName ?? GetFileName();
                if (File.Exists(fileName))
                    File.Delete(fileName);
            }

            public static void Remove(EnvironmentConfiguration config)
            {
                config.RemoveConfiguration();
            }
        }
    }
}
