/*
 * Sends a report-open request to the right handler. The "-install" and "-uninstall" switches go to
 * Installer. Otherwise, if the parent process is not one of the listed hosts, the arguments go to
 * FallbackHelper.Fallback without looking at any file. If the parent is listed, the report path is
 * taken from the arguments and loaded with RdlReport. An AlveZa report starts the designer and
 * returns its exit code; any other report falls back. Any exception shows a message box with the
 * command line and returns 1.
 */
using AlveZa;
using AlveZa.ClientHelpers;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AlveZa
{
	static class Program
	{
		private const int HWND_BROADCAST = 0xFFFF;

		[DllImport("user32")]
		private static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

		[DllImport("user32")]
		private static extern int RegisterWindowMessage(string message);

		static int WM_ALVEZA_DESIGNREPORT => RegisterWindowMessage("WM_ALVEZA_DESIGNREPORT");

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{
			try
			{
				int retValue = 0;

				// These switches are checked before the parent process is validated, so they work
				// from any parent.
				if(args.Length > 0)
				{
					if (args[0].ToLower() == "-install")
					{
						return Installer.Install();
					}
					else if (args[0].ToLower() == "-uninstall")
					{
						return Installer.Uninstall();
					}
				}

				if (!ValidateParentProcess())
				{
					retValue = FallbackHelper.Fallback(args, false);
					return retValue;
				}

				string rdlName = null;
				// With one argument that argument is the report path. With three arguments the
				// third one is used, so "a b r.rdl" gives "r.rdl". Any other count throws.
				switch (args.Length)
				{
					case 1:
						rdlName = args[0];
						break;
					case 3:
						rdlName = args[2];
						break;
					default:
						throw new Exception("Unexpected number of command line arguments.");
				}

				if (!File.Exists(rdlName))
					throw new FileNotFoundException($"The RDLC file '{rdlName}' was not found.");

				// Checks if report is AlveZa report
				if (TasteLikeAlveZa(new FileInfo(rdlName)))
				{
					retValue = RunDesigner(new FileInfo(rdlName));
				}
				else
				{
					retValue = FallbackHelper.Fallback(args, true);
				}

				return retValue;
			}
			catch (Exception ex)
			{
				System.Windows.Forms.MessageBox.Show(string.Format("{0}\n\nCommand line: {1}", ex.Message, Environment.CommandLine), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return 1;
			}

		}

		/// <summary>
		/// A failure to load the report propagates to the catch block in Main.
		/// </summary>
		private static bool TasteLikeAlveZa(FileInfo rdlFile)
		{
			RdlReport rdl = new RdlReport();
			rdl.Load(rdlFile);
			return rdl.IsAlveZaReport;
		}

		private static int RunDesigner(FileInfo rdlFile)
		{
			string designerExe = DesignerHelper.GetRealDesignerPath();
			if (!File.Exists(designerExe))
				throw new FileNotFoundException($"The AlveZa designer was not found at '{designerExe}'. Reinstalling the designer may solve the problem.");
			string arguments = $"mode=RdlEdit file=\"{rdlFile.FullName}\" parent=\"{ParentProcessName}\" proxy=\"{Installer.MyFile.Name}\"";

			var proc = new Process
			{
				StartInfo =
				{
					FileName = designerExe,
					Arguments = arguments
				}
			};
			proc.Start();
			// Blocks until the designer exits so that its exit code becomes this process's exit
			// code.
			proc.WaitForExit();
			return proc.ExitCode;
		}

		private static bool ValidateParentProcess()
		{
			string[] commonProcesses = {
				"msvsmon",
				"devenv",
				"msreportbuilder",
				"finsql", // Business Central Developer
				"microsoft.dynamics.nav.client", "microsoft.dynamics.nav.client.x86" // Client Report Design
			};

			// The parent name is lowercased before the lookup, so every entry in the list must
			// stay lowercase.
			return commonProcesses.Contains(ParentProcessName.ToLower());
		}



		private static string _ParentProcessName = null;
		private static string ParentProcessName
		{
			get
			{
				// The name is looked up once and cached, then shared by validation and the
				// designer arguments.
				if(_ParentProcessName == null)
					_ParentProcessName = ParentProcessUtil.GetParentProcess().ProcessName;


				return _ParentProcessName;
			}
		}

	}
}
