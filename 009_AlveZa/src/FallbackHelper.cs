/*
 * Runs a substitute executable in place of this one and hands back its exit code.
 * GetFallbackStartInfo picks the target from this assembly's own file name (Installer.MyFile) and,
 * for most names, a setting read through Installer. It then forwards the received arguments in
 * quotes, and Fallback starts the target and waits for it. IsOriginalReportBuilder separately
 * checks whether a command string points at a file named MSReportBuilder.exe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace AlveZa
{
	class FallbackHelper
	{
		public static int Fallback(string[] args, bool isRunFromNav)
		{
			Process process = new Process();
			// A null result means no setting was found, or the configured folder lacks
			// MSReportBuilder.exe; the thrown message then names the expected install, worded
			// differently when isRunFromNav is set.
			ProcessStartInfo processStartInfo = GetFallbackStartInfo(args);
			if (processStartInfo == null)
			{
				string fallbackName = GetFallbackName();
				if (isRunFromNav)
				{
					throw new Exception(string.Format(
						"You need to install {0} if you want to design an RDLC report. Alternatively, you can convert it to a AlveZa report and design it with the installed AlveZa designer.",
						fallbackName));
				}

				throw new Exception(string.Format("Unable to determine the fall-back executable.\n\nAre you missing an installation of {0}?",
						fallbackName));
			}

			process.StartInfo = processStartInfo;

			FileInfo fallbackFile = new FileInfo(process.StartInfo.FileName);
			FileInfo myFile = new FileInfo(Assembly.GetExecutingAssembly().Location);
			// Full paths are compared so a setting that resolves back to this assembly cannot make
			// it relaunch itself endlessly.
			if (fallbackFile.FullName == myFile.FullName)
			{
				throw new Exception("Loop detected. Abort!");
			}

			process.Start();
			// This blocks until the child exits, so the returned code is always the child's own.
			process.WaitForExit();

			return process.ExitCode;
		}

		static ProcessStartInfo GetFallbackStartInfo(string[] args)
		{
			FileInfo myFile = Installer.MyFile;

			// When this file is itself named msreportbuilder.exe in any case, the target is
			// MSReportBuilder.original.exe beside it, with each argument quoted; args {a, b c}
			// give "a" "b c".
			if (myFile.Name.ToLower() == "msreportbuilder.exe")
			{
				string argsStr = "";
				for (int i = 0; i < args.Length; i++)
				{
					if (i > 0)
						argsStr += " ";

					argsStr += "\"" + args[i] + "\"";
				}

				return new ProcessStartInfo
				{
					FileName = Path.Combine(myFile.Directory.FullName, "MSReportBuilder.original.exe"),
					Arguments = argsStr
				};
			}

			string fallbackFolder = GetFallbackRegistrySetting(args);
			if (string.IsNullOrEmpty(fallbackFolder))
				return null;

			// A setting naming an existing folder becomes MSReportBuilder.exe inside it, and null
			// is returned if that file is absent.
			if (Directory.Exists(fallbackFolder))
			{
				fallbackFolder = Path.Combine(fallbackFolder, "MSReportBuilder.exe");

				if (!File.Exists(fallbackFolder))
					return null;
			}

			// A setting containing % is a command template. Placeholders %99 down to %1 are
			// replaced in descending order so %12 is not consumed as %1 followed by 2. Missing
			// arguments become "", and quoted and bare forms both end with one pair of quotes;
			// template x.exe "%1" %2 with args {r.rdl} gives x.exe "r.rdl" "".
			if (fallbackFolder.Contains("%"))
			{
				string fallbackCommand = fallbackFolder;

				for (int i = 99; i > 0; i--)
				{
					string s = "";
					if (i <= args.Length)
						s = args[i - 1];

					fallbackCommand = fallbackCommand.Replace(string.Format("\"%{0}\"", i), "\"" + s + "\"");
					fallbackCommand = fallbackCommand.Replace(string.Format("%{0}", i), "\"" + s + "\"");
					fallbackCommand = fallbackCommand.Trim();
				}

				string fileName;
				string arguments;
				CommandLine.SplitCommand(fallbackCommand, out fileName, out arguments);

				return new ProcessStartInfo
				{
					FileName = fileName,
					Arguments = arguments
				};
			}

			ProcessStartInfo processStartInfo = new ProcessStartInfo();

			String fileSystemPath = fallbackFolder;
			// One surrounding pair of quotes is stripped only if no inner quote remains, so "C:\a
			// b\x.exe" becomes C:\a b\x.exe; the Length check skips a bare pair of quotes.
			if (fileSystemPath.StartsWith("\"") && fileSystemPath.EndsWith("\"") && fileSystemPath.Length > 2)
			{
				String fileSystemPathWithoutQuotes = fileSystemPath.Substring(1, fileSystemPath.Length - 2);
				if (!fileSystemPathWithoutQuotes.Contains("\""))
					fileSystemPath = fileSystemPathWithoutQuotes;
			}
			processStartInfo.FileName = fileSystemPath;

			string rbArguments = string.Empty;
			for (int i = 0; i < args.Length; i++)
				rbArguments += (string.IsNullOrEmpty(rbArguments) ? "" : " ") + "\"" + args[i] + "\"";

			processStartInfo.Arguments = rbArguments;

			return processStartInfo;
		}

		/// <summary>
		/// Selects the Installer setting by a marker in the lowercased own file name. For the 12,
		/// 14 and 15 markers an empty setting falls back to the next older one, so a .devenv.15.
		/// name with only the 11 setting filled uses that. It returns null when no marker matches.
		/// </summary>
		static string GetFallbackRegistrySetting(string[] args)
		{
			FileInfo myFile = Installer.MyFile;
			var myVersion = Installer.MyVersion;

			string fallbackRegistrySetting = null;

			if (myFile.Name.ToLower().Contains(".devenv.10."))
				fallbackRegistrySetting = Installer.Devenv10Fallback;
			else if (myFile.Name.ToLower().Contains(".devenv.11."))
				fallbackRegistrySetting = Installer.Devenv11Fallback;
			else if (myFile.Name.ToLower().Contains(".devenv.12."))
			{
				fallbackRegistrySetting = Installer.Devenv12Fallback;
				if (string.IsNullOrEmpty(fallbackRegistrySetting))
					fallbackRegistrySetting = Installer.Devenv11Fallback;
			}
			else if (myFile.Name.ToLower().Contains(".devenv.14."))
			{
				fallbackRegistrySetting = Installer.Devenv14Fallback;
				if (string.IsNullOrEmpty(fallbackRegistrySetting))
				{
					fallbackRegistrySetting = Installer.Devenv12Fallback;
					if (string.IsNullOrEmpty(fallbackRegistrySetting))
						fallbackRegistrySetting = Installer.Devenv11Fallback;
				}
			}
			else if (myFile.Name.ToLower().Contains(".devenv.15."))
			{
				fallbackRegistrySetting = Installer.Devenv15Fallback;
				if (string.IsNullOrEmpty(fallbackRegistrySetting))
				{
					fallbackRegistrySetting = Installer.Devenv14Fallback;
					if (string.IsNullOrEmpty(fallbackRegistrySetting))
					{
						fallbackRegistrySetting = Installer.Devenv12Fallback;
						if (string.IsNullOrEmpty(fallbackRegistrySetting))
							fallbackRegistrySetting = Installer.Devenv11Fallback;
					}
				}
			}
			else if (myFile.Name.ToLower() == "msreportbuilder.exe")
				fallbackRegistrySetting = Installer.ReportBuilderFolderFallback;
			else if (myFile.Name.ToLower().Contains(".msreportbuilder."))
				fallbackRegistrySetting = Installer.ReportBuilderFileFallback;

			return fallbackRegistrySetting;
		}

		/// <summary>
		/// Uses the same markers for the error text; a name exactly msreportbuilder.exe has no
		/// leading dot, so it gets null here.
		/// </summary>
		static string GetFallbackName()
		{
			FileInfo myFile = Installer.MyFile;

			string fallbackName = null;
			if (myFile.Name.ToLower().Contains(".devenv.10."))
				fallbackName = "Microsoft Visual Studio 2010";
			else if (myFile.Name.ToLower().Contains(".devenv.11."))
				fallbackName = "Microsoft Visual Studio 2012";
			else if (myFile.Name.ToLower().Contains(".devenv.12."))
				fallbackName = "Microsoft Visual Studio 2013";
			else if (myFile.Name.ToLower().Contains(".devenv.14."))
				fallbackName = "Microsoft Visual Studio 2015";
			else if (myFile.Name.ToLower().Contains(".devenv.15."))
				fallbackName = "Microsoft Visual Studio 2017";
			else if (myFile.Name.ToLower().Contains(".msreportbuilder."))
				fallbackName = "Microsoft Report Builder";

			return fallbackName;
		}

		public static bool IsOriginalReportBuilder(string s)
		{
			string ExecutionPathWithoutArguments = GetExecutableFilePath(s);

			if (ExecutionPathWithoutArguments == null)
				return false;

			if (!File.Exists(ExecutionPathWithoutArguments))
				return false;

			FileInfo fileInfo = new FileInfo(ExecutionPathWithoutArguments);
			// This comparison is case-sensitive, unlike the lowercased name checks elsewhere.
			return fileInfo.Name == "MSReportBuilder.exe";
		}

		private static string GetExecutableFilePath(string s)
		{
			// Match the name of the executable without quotes at the left end 
			// (that is terminated by .exe somewhere in the argument list) 
			// or match the name of the executable framed within quotes 
			//
			// https://stackoverflow.com/questions/9011956/regular-expression-to-split-command-line-with-quotations

			Regex reg = new Regex(@"(?:""(?<filename>[^""]*)"".*)|(?<filename>[^""].*\.exe)(?:\s.*)?");
			Match match = reg.Match(s);

			// A quoted start yields the text inside the first quotes. Otherwise greedy matching
			// runs to the last .exe followed by whitespace or the end, so C:\a.exe b.exe yields
			// the whole string. With no match, null is returned.
			return match.Success ? match.Groups["filename"].Value : null;
		}
	}
}
