using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using DirectPrint;

namespace DirectPrintUtils
{
    public static class ServiceHelper
    {
        /// <summary>
        /// False also where the service manager can't be asked.
        /// </summary>
        public static bool DoesServiceExist()
        {
            try
            {
                return ServiceController.GetServices().Any(s => string.Equals(s.ServiceName, ServiceConfig.SERVICE_NAME, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }

        public static void OpenServices()
        {
            Process.Start(new ProcessStartInfo("services.msc") { UseShellExecute = true });
        }
    }
}
