/*
 * Holds one process-wide pair of install options, start mode and delayed auto-start, which
 * ServiceSetupInstaller reads when it is constructed.
 */
using System.ServiceProcess;

public sealed class InstallSettings {
	/// <summary>
	/// Left unset, this is ServiceStartMode.Boot, the enum's zero value, which
	/// ServiceSetupInstaller treats as "keep its default".
	/// </summary>
	private ServiceStartMode _start;
	private bool _delayedAutoStart;

	private static readonly InstallSettings _instance = new InstallSettings();

	public ServiceStartMode GetStartMode() {
		return _start;
	}

	public void SetStartMode(ServiceStartMode value) {
		_start = value;
	}

	public bool GetDelayedAutoStart() {
		return _delayedAutoStart;
	}

	public void SetDelayedAutoStart(bool value) {
		_delayedAutoStart = value;
	}

	public static InstallSettings GetInstance() {
		return _instance;
	}
}
