using System.IO;
using DirectPrint;
using Newtonsoft.Json;

namespace DirectPrintUtils
{
    /// <summary>
    /// Settings of the direct print client (007), read from Client.json in the configuration
    /// folder; without that file the defaults apply.
    /// </summary>
    public class Configuration
    {
        static Configuration _Instance;

        /// <summary>Seconds the client waits in the tray for another job.</summary>
        public int IdleTimeOut { get; set; } = 600;

        public bool StayInMemory { get; set; } = true;

        public static Configuration Instance
        {
            get
            {
                if (_Instance == null)
                {
                    var fileName = Path.Combine(ServiceConfig.ConfigurationDirectory.FullName, "Client.json");
                    _Instance = File.Exists(fileName) ? JsonConvert.DeserializeObject<Configuration>(File.ReadAllText(fileName)) : new Configuration();
                }
                return _Instance;
            }
        }
    }
}
