using System;
using System.IO;

namespace AlveZa
{
	public class CommandLine
	{
		/// <summary>
		/// Splits a command line into executable path and argument string. A quoted first token is
		/// taken up to its closing quote; otherwise the path grows one character at a time until it
		/// names an existing file.
		/// </summary>
		public static void SplitCommand(string command, out string fileName, out string arguments)
		{
			string resultFileName = "";
			string resultArguments = "";

			bool parsingFilename = true;

			if (command.StartsWith("\""))
			{
				// Filename is enclosed by quotation marks

				if (command.Length > 1)
				{
					int idx = command.IndexOf('"', 1);
					if (idx > 0)
					{
						resultFileName = command.Substring(1, idx - 1);

						if (command.Length > idx)
						{
							resultArguments = command.Substring(idx + 1).Trim();
						}
					}
					else
					{
						// No closing quote: everything after the opening quote becomes the file
						// name and arguments stay empty.
						resultFileName = command.Substring(1);
					}
				}
			}
			else
			{
				// Not enclosed by quotation marks
				for (int i = 0; i < command.Length; i++)
				{
					if (parsingFilename)
					{
						// Stops at the shortest prefix that exists, so "C:\a b\x.exe" beats "C:\a"
						// only if "C:\a" is not itself a file.
						resultFileName += command[i].ToString();

						// Now check here if we have a existing file
						parsingFilename = !File.Exists(resultFileName);
					}
					else
					{
						resultArguments += command[i].ToString();
					}
				}
				resultArguments = resultArguments.Trim();
				// No prefix matched an existing file, so the split falls back to the first space;
				// with no space the whole command stays the file name.
				if (!File.Exists(resultFileName))
				{
					// Could also be a file with spaces and without quoting
					int idx = command.IndexOf(' ');
					if (idx >= 0)
					{
						resultFileName = command.Substring(0, idx);
						resultArguments = "";

						if (command.Length > idx)
						{
							resultArguments = command.Substring(idx).Trim();
						}
					}
				}
			}

			fileName = resultFileName;
			arguments = resultArguments;
		}
	}
}
