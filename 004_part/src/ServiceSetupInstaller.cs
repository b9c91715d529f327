/*
 * Installer that InstallUtil picks up to register the Windows service under the NetworkService
 * account. It takes the service's name, display name and description from ServiceConfig. By
 * default the service starts automatically with a delayed start, and the constructor then applies
 * any start mode and delayed-start flag stored in InstallSettings.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

/// <summary>
/// RunInstaller(true) lets the install tooling find and run this installer.
/// </summary>
[RunInstaller(true)]
public sealed class ServiceSetupInstaller : Installer {
    private IContainer components;
    private ServiceProcessInstaller serviceProcessInstaller;
    private ServiceInstaller serviceInstaller;

    /// <summary>
    /// The values from InstallSettings are set after InitializeComponent, so they override its
    /// defaults of Automatic and delayed start; a Boot start mode (the unset default) keeps Automatic.
    /// </summary>
    public ServiceSetupInstaller() {
        InitializeComponent();

        serviceInstaller.ServiceName = DirectPrint.ServiceConfig.SERVICE_NAME;
        serviceInstaller.DisplayName = DirectPrint.ServiceConfig.SERVICE_DISPLAY_NAME;
        ServiceStartMode startMode = InstallSettings.GetInstance().GetStartMode();
        // Boot cannot be a useful start mode for this service, so it stands for "not chosen".
        if(startMode != ServiceStartMode.Boot) {
            serviceInstaller.StartType = startMode;
        }
        // Always overwritten, so with nothing set in InstallSettings, delayed start ends up false.
        serviceInstaller.DelayedAutoStart = InstallSettings.GetInstance().GetDelayedAutoStart();
    }

    protected override void Dispose(bool disposing) {
        if(disposing && (components != null)) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent() {

        serviceProcessInstaller = new ServiceProcessInstaller();
        serviceInstaller = new ServiceInstaller();
        serviceProcessInstaller.Account = ServiceAccount.NetworkService;
        serviceProcessInstaller.Password = null;
        serviceProcessInstaller.Username = null;
        serviceInstaller.DelayedAutoStart = true;
        serviceInstaller.Description = DirectPrint.ServiceConfig.SERVICE_DESCRIPTION;
        serviceInstaller.StartType = ServiceStartMode.Automatic;
        Installers.AddRange(new Installer[] {
        serviceProcessInstaller,
        serviceInstaller});
    }
}
