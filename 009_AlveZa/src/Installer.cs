using AlveZa.ClientHelpers;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;

namespace AlveZa
{
	/// <summary>
	/// Hooks the launcher into the devenv LocalServer32 commands for versions 10 to 15 and into the
	/// Report Builder install folders. Each replaced registry value is first copied to a
	/// "AlveZaFallback" value on the same key, and each replaced executable to a ".original" file,
	/// so Uninstall can put them back.
	/// </summary>
	public class Installer
	{
		private const string DEVENV10_REGSUBKEY = @"Wow6432Node\CLSID\{656D8328-93F5-41a7-A48C-B42858161F25}\LocalServer32";
		private const string DEVENV10_REGKEY = @"HKEY_CLASSES_ROOT\" + DEVENV10_REGSUBKEY;
		private const string DEVENV11_REGSUBKEY = @"WOW6432Node\CLSID\{059618E6-4639-4D1A-A248-1384E368D5C3}\LocalServer32";
		private const string DEVENV11_REGKEY = @"HKEY_CLASSES_ROOT\" + DEVENV11_REGSUBKEY;
		private const string DEVENV12_REGSUBKEY = @"Wow6432Node\CLSID\{3C0D7ACB-790B-4437-8DD2-815CA17C474D}\LocalServer32";
		private const string DEVENV12_REGKEY = @"HKEY_CLASSES_ROOT\" + DEVENV12_REGSUBKEY;
		private const string DEVENV14_REGSUBKEY = @"Wow6432Node\CLSID\{A2FA2136-EB44-4D10-A1D3-6FE1D63A7C05}\LocalServer32";
		private const string DEVENV14_REGKEY = @"HKEY_CLASSES_ROOT\" + DEVENV14_REGSUBKEY;
		private const string DEVENV15_REGSUBKEY = @"Wow6432Node\CLSID\{3829D1F4-A427-4C75-B63C-7ABB7521B225}\LocalServer32";
		private const string DEVENV15_REGKEY = @"HKEY_CLASSES_ROOT\" + DEVENV15_REGSUBKEY;

		private const string REPORTBUILDER_FILE_REGSUBKEY = @"MSReportBuilder_ReportFile_32\shell\Open\command";
		private const string REPORTBUILDER_FILE_REGKEY = @"HKEY_CLASSES_ROOT\" + REPORTBUILDER_FILE_REGSUBKEY;

		private const string REPORTBUILDER_FOLDER_REGSUBKEY = @"SOFTWARE\WOW6432Node\Microsoft\Microsoft SQL Server\Report Builder";
		private const string REPORTBUILDER_FOLDER_REGKEY = @"HKEY_LOCAL_MACHINE\" + REPORTBUILDER_FOLDER_REGSUBKEY;

		static FileInfo _MyFile;
		public static FileInfo MyFile
		{
			get
			{
				// The result is cached for the process lifetime. The parent process is checked
				// only on the first call.
				if (_MyFile == null)
				{
					if (ParentProcessUtil.GetParentProcess()?.ProcessName?.ToLower() == "msvsmon")
						_MyFile = new FileInfo(@"C:\Program Files\Reports AlveZa\Design.devenv.10.exe"); //Debugging: use a known path for the Installer calls of devenv!
					else
						_MyFile = new FileInfo(Assembly.GetExecutingAssembly().Location);
				}
				return _MyFile;
			}
		}

		static FileVersionInfo _MyVersion;
		public static FileVersionInfo MyVersion
		{
			get
			{
				if (_MyVersion == null)
				{
					_MyVersion = FileVersionInfo.GetVersionInfo(MyFile.FullName);
				}
				return _MyVersion;
			}
		}

		/// <summary>
		/// Builds the launcher file name for one version in the launcher's folder. Any ".10.",
		/// ".11.", ".12.", ".14." or ".15." tag is removed first, then the requested tag is added.
		/// For example, "Design.devenv.10.exe" with "14" becomes "Design.devenv.exe" and then
		/// "Design.devenv.14.exe". With null or "" the result is the untagged "Design.devenv.exe".
		/// Only these five tags are removed.
		/// </summary>
		static FileInfo GetMyFile(string version)
		{
			FileInfo my = Installer.MyFile;
			string fileName = my.Name;
			fileName = fileName.Replace($".10.", ".").Replace($".11.", ".").Replace($".12.", ".").Replace($".14.", ".").Replace($".15.", ".");
			if(!string.IsNullOrEmpty(version))
				fileName = fileName.Replace($".exe", $".{version}.exe");
			return new FileInfo(Path.Combine(my.DirectoryName, fileName));
		}

		public static bool HasDevenv10
		{
			#pragma warning disable CA1416
			get { 
				return Registry.ClassesRoot.OpenSubKey(DEVENV10_REGSUBKEY) != null; 
			}
			#pragma warning restore CA1416
		}

		public static bool HasDevenv11
		{
			#pragma warning disable CA1416
			get 
			{ 
				return Registry.ClassesRoot.OpenSubKey(DEVENV11_REGSUBKEY) != null;
			}
			#pragma warning restore CA1416
		}

		public static bool HasDevenv12
		{
			#pragma warning disable CA1416
			get
			{
				return Registry.ClassesRoot.OpenSubKey(DEVENV12_REGSUBKEY) != null;
			}
			#pragma warning restore CA1416
		}

		public static bool HasDevenv14
		{
			#pragma warning disable CA1416
			get 
			{ 
				return Registry.ClassesRoot.OpenSubKey(DEVENV14_REGSUBKEY) != null; 
			}
			#pragma warning restore CA1416
		}

		public static bool HasDevenv15
		{
			#pragma warning disable CA1416
			get
			{
				return Registry.ClassesRoot.OpenSubKey(DEVENV15_REGSUBKEY) != null;
			}
			#pragma warning restore CA1416
		}

		public static bool HasReportBuilderFileRegKey
		{
			#pragma warning disable CA1416
			get
			{
				return Registry.ClassesRoot.OpenSubKey(REPORTBUILDER_FILE_REGSUBKEY) != null;
			}
			#pragma warning restore CA1416
		}

		public static bool HasReportBuilderFolderRegKey
		{
			#pragma warning disable CA1416
			get
			{
				return Registry.LocalMachine.OpenSubKey(REPORTBUILDER_FOLDER_REGSUBKEY) != null;
			}
			#pragma warning restore CA1416
		}

		/// <summary>
		/// An empty string is returned both when the key is missing (GetValue gives null) and when
		/// the value is missing (the default is ""). Empty means "no backup".
		/// </summary>
		public static string Devenv10Fallback
		{
			#pragma warning disable CA1416
			get
			{
				return (Registry.GetValue(DEVENV10_REGKEY, "AlveZaFallback", "")??"").ToString();
			}
			set
			{
				Registry.SetValue(DEVENV10_REGKEY, "AlveZaFallback", value);
			}
			#pragma warning restore CA1416
		}

		public static string Devenv11Fallback
		{
#pragma warning disable CA1416
			get
			{
				return (Registry.GetValue(DEVENV11_REGKEY, "AlveZaFallback", "") ?? "").ToString();
			}
			set
			{
				Registry.SetValue(DEVENV11_REGKEY, "AlveZaFallback", value);
			}
			#pragma warning restore CA1416
		}

		public static string Devenv12Fallback
		{
			#pragma warning disable CA1416
			get
			{
				return (Registry.GetValue(DEVENV12_REGKEY, "AlveZaFallback", "") ?? "").ToString();
			}
			set
			{
				Registry.SetValue(DEVENV12_REGKEY, "AlveZaFallback", value);
			}
			#pragma warning restore CA1416
		}

		public static string Devenv14Fallback
		{
			#pragma warning disable CA1416
			get
			{
				return (Registry.GetValue(DEVENV14_REGKEY, "AlveZaFallback", "") ?? "").ToString();
			}
			set
			{
				Registry.SetValue(DEVENV14_REGKEY, "AlveZaFallback", value);
			}
			#pragma warning restore CA1416
		}

		public static string Devenv15Fallback
		{
			#pragma warning disable CA1416
			get
			{
				return (Registry.GetValue(DEVENV15_REGKEY, "AlveZaFallback", "") ?? "").ToString();
			}
			set
			{
				Registry.SetValue(DEVENV15_REGKEY, "AlveZaFallback", value);
			}
			#pragma warning restore CA1416
		}

		/// <summary>
		/// The null value name addresses the key's unnamed default value. Under LocalServer32 this
		/// is the command line COM starts.
		/// </summary>
		public static string Devenv10Default
		{
			#pragma warning disable CA1416
			get
			{
				return (Registry.GetValue(DEVENV10_REGKEY, null, "") ?? "").ToString();
			}
			set
			{
				Registry.SetValue(DEVENV10_REGKEY, "", value);
			}
			#pragma warning restore CA1416
		}

		public static string Devenv11Default
		{
			#pragma warning disable CA1416
			get
			{
				return (Registry.GetValue(DEVENV11_REGKEY, null, "") ?? "").ToString();
			}
			set
			{
				Registry.SetValue(DEVENV11_REGKEY, "", value);
			}
			#pragma warning restore CA1416
		}

		public static string Devenv12Default
		{
			#pragma warning disable CA1416
			get
			{
				return (Registry.GetValue(DEVENV12_REGKEY, null, "") ?? "").ToString();
			}
			set
			{
				Registry.SetValue(DEVENV12_REGKEY, "", value);
			}
			#pragma warning restore CA1416
		}

		public static string Devenv14Default
		{
			#pragma warning disable CA1416
			get
			{
				return (Registry.GetValue(DEVENV14_REGKEY, null, "") ?? "").ToString();
			}
			set
			{
				Registry.SetValue(DEVENV14_REGKEY, "", value);
			}
			#pragma warning restore CA1416
		}

		public static string Devenv15Default
		{
			#pragma warning disable CA1416
			get
			{
				return (Registry.GetValue(DEVENV15_REGKEY, null, "") ?? "").ToString();
			}
			set
			{
				Registry.SetValue(DEVENV15_REGKEY, "", value);
			}
			#pragma warning restore CA1416
		}


		/// <summary>
		/// Holds the backup of the command used by the 'Open' verb for the 'MSReportBuilder_ReportFile_32' file type extension.
		/// </summary>
		public static string ReportBuilderFileFallback
		{
			#pragma warning disable CA1416
			get
			{
				return (Registry.GetValue(REPORTBUILDER_FILE_REGKEY, "AlveZaFallback", "") ?? "").ToString();
			}
			set
			{
				Registry.SetValue(REPORTBUILDER_FILE_REGKEY, "AlveZaFallback", value);
			}
			#pragma warning restore CA1416
		}

		/// <summary>
		/// Holds the backup of the Report Builder install folder.
		/// </summary>
		public static string ReportBuilderFolderFallback
		{
			#pragma warning disable CA1416
			get
			{
				return (Registry.GetValue(REPORTBUILDER_FOLDER_REGKEY, "AlveZaFallback", "") ?? "").ToString();
			}
			set
			{
				Registry.SetValue(REPORTBUILDER_FOLDER_REGKEY, "AlveZaFallback", value);
			}
			#pragma warning restore CA1416
		}

		/// <summary>
		/// Sets the registry key used by the 'Open' verb for the 'MSReportBuilder_ReportFile_32' file type extension.
		/// </summary>
		public static string ReportBuilderFileDefault
		{
			#pragma warning disable CA1416
			get
			{
				return (Registry.GetValue(REPORTBUILDER_FILE_REGKEY, null, "") ?? "").ToString();
			}
			set
			{
				Registry.SetValue(REPORTBUILDER_FILE_REGKEY, "", value);
			}
			#pragma warning restore CA1416
		}

		/// <summary>
		/// Sets the registry key used by the Report Builder core as the install folder.
		/// Used by the Report Builder app to find its executable.
		/// </summary>
		public static string ReportBuilderFolderDefault
		{
			#pragma warning disable CA1416
			get
			{
				return (Registry.GetValue(REPORTBUILDER_FOLDER_REGKEY, "Location", "") ?? "").ToString();
			}
			set
			{
				Registry.SetValue(REPORTBUILDER_FOLDER_REGKEY, "Location", value);
			}
			#pragma warning restore CA1416
		}

		private static void FileCopyRetry(string sourceFileName, string destFileName, bool overwrite)
		{
			FileCopyRetry(sourceFileName, destFileName, overwrite, 10, 500);
		}

		private static void FileCopyRetry(string sourceFileName, string destFileName, bool overwrite, int retryCount, int delayMilliseconds)
		{
			for (int i = 0; i < retryCount + 1; i++)
			{
				try
				{
					File.Copy(sourceFileName, destFileName, overwrite);
				}
				catch (IOException) when (i < retryCount)
				{
					Thread.Sleep(delayMilliseconds);
					continue;
				}
				break;
			}
		}

		/// <summary>
		/// Tells the vendor executable from a copied-in proxy by ProductName alone. A missing file
		/// counts as not original. This relies on the proxy carrying a different ProductName.
		/// </summary>
		public static bool IsOriginalReportBuilder(FileInfo fi)
		{
			if (!fi.Exists)
				return false;

			FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(fi.FullName);
			return fileVersionInfo.ProductName == "Microsoft SQL Server";
		}

		/// <summary>
		/// Does nothing if the folder or MSReportBuilder.exe is missing. The backup is taken only
		/// while the current executable is the original. A rerun over an installed proxy therefore
		/// never overwrites the backup with the proxy itself.
		/// </summary>
		public static void InstallAsReportBuilder(string version, string folder)
		{
			string operation = "";
			try
			{
				if (!Directory.Exists(folder))
					return;

				string originalFullName = Path.Combine(folder, "MSReportBuilder.exe");
				string originalConfigFullName = originalFullName + ".config";

				string backupFullName = Path.Combine(folder, "MSReportBuilder.original.exe");
				string backupConfigFullName = backupFullName + ".config";

				// If no MSReportBuilder.exe found bail out
				if (!File.Exists(originalFullName))
					return;

				// is the file at MSReportBuilder.exe the 'original' or a proxy?
				if (IsOriginalReportBuilder(new FileInfo(originalFullName)))
				{
					// Backup the original file to MSReportBuilder.original.exe
					operation = $"Copy '{originalFullName}' to '{backupFullName}'";
					// The MD5 comparison skips a rewrite when the backup already holds the same
					// bytes.
					if (!File.Exists(backupFullName) || !FilesAreEqual(originalFullName, backupFullName))
						File.Copy(originalFullName, backupFullName, true);

					if (File.Exists(originalConfigFullName))
					{
						operation = $"Copy '{originalConfigFullName}' to '{backupConfigFullName}'";
						if (!File.Exists(backupConfigFullName) || !FilesAreEqual(originalConfigFullName, backupConfigFullName))
							File.Copy(originalConfigFullName, backupConfigFullName, true);
						// The original's config is moved aside rather than left in place.
						// Otherwise .NET would load it for the proxy that now has the same
						// executable name.
						operation = $"Delete '{originalConfigFullName}'";
						File.Delete(originalConfigFullName);
					}
				}

				// Uses the version-tagged launcher copy, for example "Design.devenv.14.exe" when
				// the launcher is "Design.devenv.10.exe". That file must already exist beside the
				// launcher, or File.Copy throws.
				FileInfo proxyFile = GetMyFile(version);
				operation = $"Copy '{proxyFile.FullName}' to '{originalFullName}'";
				File.Copy(proxyFile.FullName, originalFullName, true);

				// Removes the proxy file used by the file-association hook, which is no longer
				// needed in this folder.
				string originalDesignFullName = Path.Combine(folder, "Design.MSReportBuilder.exe");
				if (File.Exists(originalDesignFullName))
					File.Delete(originalDesignFullName);
			}
			catch (Exception ex)
			{
				// Only the message of the original exception is carried into the new one.
				throw new Exception($"Error patching installation of Report Builder version {version} in '{folder}'.\n\nFailed operation: {operation}\nError: {ex.Message}");
			}
		}

		/// <summary>
		/// The presence of MSReportBuilder.original.exe is the only sign that a folder was patched.
		/// Without it the folder is left untouched.
		/// </summary>
		public static void UninstallAsReportBuilder(string folder)
		{
			string operation = "";
			try
			{
				if (!Directory.Exists(folder))
					return;

				string originalFullName = Path.Combine(folder, "MSReportBuilder.exe");
				string originalConfigFullName = originalFullName + ".config";

				string backupFullName = Path.Combine(folder, "MSReportBuilder.original.exe");
				string backupConfigFullName = backupFullName + ".config";

				// If no MSReportBuilder.original.exe found then this installation was not patched with the proxy
				if (!File.Exists(backupFullName))
					return;

				// The executable is restored only when it is missing or differs from the backup.
				if (!File.Exists(originalFullName) || !FilesAreEqual(originalFullName, backupFullName))
				{
					operation = $"Copy '{backupFullName}' to '{originalFullName}'";
					File.Copy(backupFullName, originalFullName, true);
				}

				if (File.Exists(backupFullName))
				{
					operation = $"Delete '{backupFullName}'";
					File.Delete(backupFullName);
				}

				if (File.Exists(backupConfigFullName))
				{
					operation = $"Copy '{backupConfigFullName}' to '{originalConfigFullName}'";
					if (!File.Exists(originalConfigFullName) || !FilesAreEqual(originalConfigFullName, backupConfigFullName))
						File.Copy(backupConfigFullName, originalConfigFullName, true);
					operation = $"Delete '{backupConfigFullName}'";
					File.Delete(backupConfigFullName);
				}

			}
			catch (Exception ex)
			{
				throw new Exception($"Error removing proxy Report Builder version in '{folder}'.\n\nFailed operation: {operation}\nError: {ex.Message}");
			}
		}

		public static int Install()
		{
			string step = "start";

			try
			{
				step = "Check devenv.exe 10";
				// The path is stored in double quotes. The ownership checks Trim('"') before
				// taking the file name, so they match it.
				string devenv10DefaultValue = $"\"{GetMyFile("10").FullName}\"";
				// Back up the current command only if the version is registered, no backup exists
				// yet, and the command is not already one of ours. The ownership test compares
				// only the file name, tagged or untagged, ignoring folder and case. Without it, a
				// second Install would store the launcher's own path as the backup and lose the
				// real command.
				if (HasDevenv10 && //only backup when this Visual Studio version is registered and
					string.IsNullOrEmpty(Devenv10Fallback) && // no backup allready exists and
					!string.IsNullOrEmpty(Devenv10Default) && // There is a default path and
					GetMyFile("10").Name.ToLower() != Path.GetFileName(Devenv10Default.Trim('\"').ToLower()) && // It is ours if its only the file name is same or
					GetMyFile("").Name.ToLower() != Path.GetFileName(Devenv10Default.Trim('\"').ToLower())) // It is ours if its only the file name is same
				{
					Devenv10Fallback = Devenv10Default;
				}
				step = "Set devenv.exe 10";
				// This runs even when HasDevenv10 is false. Registry.SetValue then creates the
				// key, so a later Install sees the version as registered, and the name check above
				// keeps the launcher path out of the backup.
				if (Devenv10Default != devenv10DefaultValue)
					Devenv10Default = devenv10DefaultValue;

				step = "Check devenv.exe 11";
				string devenv11DefaultValue = $"\"{GetMyFile("11").FullName}\"";
				if (HasDevenv11 && //only backup when this Visual Studio version is registered and
					string.IsNullOrEmpty(Devenv11Fallback) && // no backup allready exists and
					!string.IsNullOrEmpty(Devenv11Default) && // There is a default path and
					GetMyFile("11").Name.ToLower() != Path.GetFileName(Devenv11Default.Trim('\"').ToLower()) && // It is ours if its only the file name is same or
					GetMyFile("").Name.ToLower() != Path.GetFileName(Devenv11Default.Trim('\"').ToLower())) // It is ours if its only the file name is same
				{
					Devenv11Fallback = Devenv11Default;
				}
				if (Devenv11Default != devenv11DefaultValue)
					Devenv11Default = devenv11DefaultValue;

				step = "Check devenv.exe 12";
				string devenv12DefaultValue = $"\"{GetMyFile("12").FullName}\"";
				if (HasDevenv12 && //only backup when this Visual Studio version is registered and
					string.IsNullOrEmpty(Devenv12Fallback) && // no backup allready exists and
					!string.IsNullOrEmpty(Devenv12Default) && // There is a default path and
					GetMyFile("12").Name.ToLower() != Path.GetFileName(Devenv12Default.Trim('\"').ToLower()) && // It is ours if its only the file name is same or
					GetMyFile("").Name.ToLower() != Path.GetFileName(Devenv12Default.Trim('\"').ToLower())) // It is ours if its only the file name is same
				{
					Devenv12Fallback = Devenv12Default;
				}
				if (Devenv12Default != devenv12DefaultValue)
					Devenv12Default = devenv12DefaultValue;

				step = "Check devenv.exe 14";
				string devenv14DefaultValue = $"\"{GetMyFile("14").FullName}\"";
				if (HasDevenv14 && //only backup when this Visual Studio version is registered and
					string.IsNullOrEmpty(Devenv14Fallback) && // no backup allready exists and
					!string.IsNullOrEmpty(Devenv14Default) && // There is a default path and
					GetMyFile("14").Name.ToLower() != Path.GetFileName(Devenv14Default.Trim('\"').ToLower()) && // It is ours if its only the file name is same or
					GetMyFile("").Name.ToLower() != Path.GetFileName(Devenv14Default.Trim('\"').ToLower())) // It is ours if its only the file name is same
				{
					Devenv14Fallback = Devenv14Default;
				}
				if (Devenv14Default != devenv14DefaultValue)
					Devenv14Default = devenv14DefaultValue;

				step = "Check devenv.exe 15";
				string devenv15DefaultValue = $"\"{GetMyFile("15").FullName}\"";
				if (HasDevenv15 && //only backup when this Visual Studio version is registered and
					string.IsNullOrEmpty(Devenv15Fallback) && // no backup allready exists and
					!string.IsNullOrEmpty(Devenv15Default) && // There is a default path and
					GetMyFile("15").Name.ToLower() != Path.GetFileName(Devenv15Default.Trim('\"').ToLower()) && // It is ours if its only the file name is same or
					GetMyFile("").Name.ToLower() != Path.GetFileName(Devenv15Default.Trim('\"').ToLower())) // It is ours if its only the file name is same
				{
					Devenv15Fallback = Devenv15Default;
				}
				if (Devenv15Default != devenv15DefaultValue)
					Devenv15Default = devenv15DefaultValue;

				// Any older hook on the Report Builder file association or install folder is
				// undone first. Then the executables in the three known install folders, versions
				// 12, 14 and 15, are replaced.
				UninstallReportBuilderDesignerProxy();
				UninstallReportBuilderFolderFallbackRegKey();
				InstallAsReportBuilder("12", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft SQL Server", "Report Builder 3.0"));
				InstallAsReportBuilder("14", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft SQL Server", "Report Builder"));
				InstallAsReportBuilder("15", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft Report Builder"));
				step = "done";
				return 0;
			}
			catch (Exception ex)
			{
				// The failing step name is put in the message. After version 11 the step is set
				// only once per version.
				throw new Exception($"Error installing the AlveZa Designer launcher.\n\nError: {ex.Message}\n\nDebug hint: {step}\n\n{ex.StackTrace.ToString()}", ex);
			}
		}

		/// <summary>
		/// For each registered version, restore the backed-up command and then delete the backup
		/// value. If the command still names the launcher afterwards, for example because no backup
		/// was ever taken, it is blanked instead.
		/// </summary>
		public static int Uninstall()
		{
			try
			{
				if (HasDevenv10)
				{
					if(!string.IsNullOrEmpty(Devenv10Fallback))
					{
						Devenv10Default = Devenv10Fallback;
						using (RegistryKey rk = Registry.ClassesRoot.OpenSubKey(DEVENV10_REGSUBKEY, true))
						{
							if (rk != null)
								rk.DeleteValue("AlveZaFallback");
						}
					}
					// Same file-name-only ownership test as in Install, with the opposite outcome.
					if (GetMyFile("10").Name.ToLower() == Path.GetFileName(Devenv10Default.Trim('\"').ToLower()) || // It is ours if its only the file name is same or
						GetMyFile("").Name.ToLower() == Path.GetFileName(Devenv10Default.Trim('\"').ToLower())) // It is ours if its only the file name is same
						Devenv10Default = "";
				}
				if (HasDevenv11)
				{
					if(!string.IsNullOrEmpty(Devenv11Fallback))
					{
						Devenv11Default = Devenv11Fallback;
						using (RegistryKey rk = Registry.ClassesRoot.OpenSubKey(DEVENV11_REGSUBKEY, true))
						{
							if (rk != null)
								rk.DeleteValue("AlveZaFallback");
						}
					}
					if (GetMyFile("11").Name.ToLower() == Path.GetFileName(Devenv11Default.Trim('\"').ToLower()) || // It is ours if its only the file name is same or
						GetMyFile("").Name.ToLower() == Path.GetFileName(Devenv11Default.Trim('\"').ToLower())) // It is ours if its only the file name is same
						Devenv11Default = "";
				}
				if (HasDevenv12)
				{
					if(!string.IsNullOrEmpty(Devenv12Fallback))
					{
						Devenv12Default = Devenv12Fallback;
						using (RegistryKey rk = Registry.ClassesRoot.OpenSubKey(DEVENV12_REGSUBKEY, true))
						{
							if (rk != null)
								rk.DeleteValue("AlveZaFallback");
						}
					}
					if (GetMyFile("12").Name.ToLower() == Path.GetFileName(Devenv12Default.Trim('\"').ToLower()) || // It is ours if its only the file name is same or
						GetMyFile("").Name.ToLower() == Path.GetFileName(Devenv12Default.Trim('\"').ToLower())) // It is ours if its only the file name is same
						Devenv12Default = "";
				}
				if (HasDevenv14)
				{
					if (!string.IsNullOrEmpty(Devenv14Fallback))
					{
						Devenv14Default = Devenv14Fallback;
						using (RegistryKey rk = Registry.ClassesRoot.OpenSubKey(DEVENV14_REGSUBKEY, true))
						{
							if (rk != null)
								rk.DeleteValue("AlveZaFallback");
						}
					}
					if (GetMyFile("14").Name.ToLower() == Path.GetFileName(Devenv14Default.Trim('\"').ToLower()) || // It is ours if its only the file name is same or
						GetMyFile("").Name.ToLower() == Path.GetFileName(Devenv14Default.Trim('\"').ToLower())) // It is ours if its only the file name is same
						Devenv14Default = "";
				}
				if (HasDevenv15)
				{
					if (!string.IsNullOrEmpty(Devenv15Fallback))
					{
						Devenv15Default = Devenv15Fallback;
						using (RegistryKey rk = Registry.ClassesRoot.OpenSubKey(DEVENV15_REGSUBKEY, true))
						{
							if (rk != null)
								rk.DeleteValue("AlveZaFallback");
						}
					}
					if (GetMyFile("15").Name.ToLower() == Path.GetFileName(Devenv15Default.Trim('\"').ToLower()) || // It is ours if its only the file name is same or
						GetMyFile("").Name.ToLower() == Path.GetFileName(Devenv15Default.Trim('\"').ToLower())) // It is ours if its only the file name is same
						Devenv15Default = "";
				}

				UninstallReportBuilderDesignerProxy();
				UninstallReportBuilderFolderFallbackRegKey();
				UninstallAsReportBuilder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft SQL Server", "Report Builder 3.0"));
				UninstallAsReportBuilder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft SQL Server", "Report Builder"));
				UninstallAsReportBuilder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft Report Builder"));
				return 0;
			} catch(Exception ex)
			{
				throw new Exception($"Error removing the AlveZa designer proxy. {ex.Message}", ex);
			}
		}

		/// <summary>
		/// Restores the Report Builder file type association from its fallback value 
		/// and deletes the proxy file next to the Report Builder executable.
		/// </summary>
		private static void UninstallReportBuilderDesignerProxy()
		{
			if (HasReportBuilderFileRegKey)
			{
				// Set the 'ReportBuilder' file type extension to use the fallback.
				if (!string.IsNullOrEmpty(ReportBuilderFileFallback))
				{
					CommandLine.SplitCommand(ReportBuilderFileDefault, out string fullName, out string arguments);
					FileInfo fi = new FileInfo(fullName);
					if (!File.Exists(fullName) || !IsOriginalReportBuilder(fi))
						ReportBuilderFileDefault = ReportBuilderFileFallback;

					using (RegistryKey rk = Registry.ClassesRoot.OpenSubKey(REPORTBUILDER_FILE_REGSUBKEY, true))
					{
						if (rk != null)
							rk.DeleteValue("AlveZaFallback");
					}
				}

				// Read after the fallback value has been removed, so the proxy path is taken from
				// the current default command.
				string proxyFileName = ReportBuilderProxyFileName;
				if (File.Exists(proxyFileName))
				{
					// Delete the proxy file
					File.Delete(proxyFileName);
				}
			}
		}

		/// <summary>
		/// Removes the Report Builder fallback value.
		/// If the Report Builder Default folder no longer exists or if it has the proxy application as MSReportBuilder.exe then
		/// we replace the  Default folder with the Fallback folder before removing the Fallback value.
		/// </summary>
		private static void UninstallReportBuilderFolderFallbackRegKey()
		{
			// Acts only when a folder backup exists. The Location value is restored when the
			// current folder is gone or holds a non-original MSReportBuilder.exe. In every case,
			// the backup value is then deleted.
			if (HasReportBuilderFolderRegKey && !string.IsNullOrEmpty(ReportBuilderFolderFallback))
			{
				DirectoryInfo di = new DirectoryInfo(ReportBuilderFolderDefault);
				if (!di.Exists || (di.GetFiles("MSReportBuilder.exe").Length == 1 && !IsOriginalReportBuilder(di.GetFiles("MSReportBuilder.exe")[0])))
					ReportBuilderFolderDefault = ReportBuilderFolderFallback;

				using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(REPORTBUILDER_FOLDER_REGSUBKEY, true))
				{
					if (rk != null)
						rk.DeleteValue("AlveZaFallback");
				}
			}
		}

		/// <summary>
		/// Gets the proxy file name in the folder of the Report Builder 'Open' command. The default command is used if it points to the original Report Builder,
		/// otherwise the fallback command, and finally the default command again.
		/// </summary>
		private static string ReportBuilderProxyFileName
		{
			// Candidate order is the default command if it runs the original, then a non-empty
			// fallback, then a non-empty default. The proxy always sits in the same folder as the
			// chosen executable.
			get
			{
				string cmdLine = "";
				if (FallbackHelper.IsOriginalReportBuilder(ReportBuilderFileDefault))
					cmdLine = ReportBuilderFileDefault;
				else if (!string.IsNullOrEmpty(ReportBuilderFileFallback))
					cmdLine = ReportBuilderFileFallback;
				else if (!string.IsNullOrEmpty(ReportBuilderFileDefault))
					cmdLine = ReportBuilderFileDefault;

				CommandLine.SplitCommand(cmdLine, out string fullName, out string arguments);
				return Path.Combine(Path.GetDirectoryName(fullName), "Design.MSReportBuilder.exe");
			}
		}

		/// <summary>
		/// Both files must exist, because OpenRead throws otherwise. Each MD5 hash is 16 bytes, so
		/// the byte loop covers both hashes fully.
		/// </summary>
		private static bool FilesAreEqual(string fileName1, string fileName2)
		{
			FileInfo fi1 = new FileInfo(fileName1);
			FileInfo fi2 = new FileInfo(fileName2);

			byte[] hash1;
			using (FileStream fs1 = fi1.OpenRead())
			{
				hash1 = MD5.Create().ComputeHash(fs1);
			}

			byte[] hash2;
			using (FileStream fs2 = fi2.OpenRead())
			{
				hash2 = MD5.Create().ComputeHash(fs2);
			}

			for (int i = 0; i < hash1.Length; i++)
			{
				if (hash1[i] != hash2[i])
					return false;
			}

			return true;
		}

	}
}
