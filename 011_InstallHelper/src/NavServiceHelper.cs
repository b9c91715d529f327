using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace AlveZa
{
    /// <summary>
    /// The NAV / Business Central server services installed on this machine, read from the service
    /// keys "MicrosoftDynamicsNavServer$&lt;instance&gt;" and their ImagePath command line.
    /// </summary>
    public class NavServiceHelper
    {
        private const string ServicesRegSubKey = @"SYSTEM\CurrentControlSet\Services";
        private const string NavServerServicePrefix = "MicrosoftDynamicsNavServer$";

        /// <summary>Folder of the server executable.</summary>
        public string ServiceExePath { get; private set; }

        /// <summary>File version of the server executable.</summary>
        public FileVersionInfo ServerVersionInfo { get; private set; }

        /// <summary>
        /// One entry per server service whose executable exists; none when no server is installed.
        /// </summary>
        public static IEnumerable<NavServiceHelper> GetNavServices()
        {
            var result = new List<NavServiceHelper>();
            using (RegistryKey services = Registry.LocalMachine.OpenSubKey(ServicesRegSubKey))
            {
                if (services == null)
                    return result;

                foreach (string name in services.GetSubKeyNames())
                {
                    if (!name.StartsWith(NavServerServicePrefix, StringComparison.OrdinalIgnoreCase))
                        continue;

                    string imagePath;
                    using (RegistryKey service = services.OpenSubKey(name))
                    {
                        imagePath = service?.GetValue("ImagePath") as string;
                    }

                    string exe = GetExecutable(imagePath);
                    if (exe == null || !File.Exists(exe))
                        continue;

                    result.Add(new NavServiceHelper
                    {
                        ServiceExePath = Path.GetDirectoryName(exe),
                        ServerVersionInfo = FileVersionInfo.GetVersionInfo(exe)
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// The executable of a service command line: the quoted first token, or the text up to the
        /// first ".exe".
        /// </summary>
        private static string GetExecutable(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath))
                return null;

            imagePath = Environment.ExpandEnvironmentVariables(imagePath.Trim());
            if (imagePath.StartsWith("\""))
            {
                int end = imagePath.IndexOf('"', 1);
                return end > 0 ? imagePath.Substring(1, end - 1) : imagePath.Substring(1);
            }

            int exe = imagePath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return exe > 0 ? imagePath.Substring(0, exe + 4) : imagePath;
        }
    }
}
