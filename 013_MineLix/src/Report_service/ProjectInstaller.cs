/*
 * Registers the Windows service when run by an installer host: the constructor builds a process
 * installer that runs it as LocalSystem and a service installer for an automatically started
 * service, and adds both to Installers.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Report_service {
    /// <summary>
    /// Installer for the Report Service.
    /// </summary>
    /// <remarks>Add the service to the server using the following command in an admin command prompt
    /// "C:\Windows\Microsoft.NET\Framework\v4.0.30319\installutil.exe" "[PathToInstallation]\AlveZa.ReportService.exe"</remarks>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer {
        private IContainer components = null;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller() {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing) {
            if(disposing && (components != null)) {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Username and Password can stay null because the LocalSystem account takes no
        /// credentials.
        /// </summary>
        private void InitializeComponent() {
            serviceProcessInstaller1 = new ServiceProcessInstaller();
            serviceInstaller1 = new ServiceInstaller();
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;
            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            serviceInstaller1.Description = "Process AlveZa Reports from Microsoft Business Central";
            serviceInstaller1.ServiceName = "MineLix";
            serviceInstaller1.DisplayName = "AlveZa Report Service";
            serviceInstaller1.StartType = ServiceStartMode.Automatic;
            Installers.AddRange(new Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
        }
    }
}
