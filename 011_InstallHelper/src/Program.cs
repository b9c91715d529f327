/*
 * Command-line helper run by an installer: it reads switches, then performs up to four independent
 * actions in a fixed order. Those actions are registering an event log source, copying a file into
 * Add-ins folders of older services, registering an MCP server through the claude CLI, and
 * unregistering it. Registration and unregistration share the server name constants and the
 * removal of entries from Claude Desktop config files. Most failures are printed to the console
 * rather than thrown, so one failed step does not stop the others.
 */
using AlveZa;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace InstallHelper
{
    class Program
    {
        /// <summary>
        /// Switches are matched exactly and case-sensitively, and unknown arguments are ignored.
        /// The actions below run in a fixed order whatever the argument order, so "/UNREGISTERMCP
        /// /REGISTERMCP x" registers first and then unregisters.
        /// </summary>
        static void Main(string[] args)
        {
            // With no arguments, nothing is registered or deployed; only this message is printed.
            if (args.Length == 0)
            {
                Console.WriteLine("This tool is run during installation and removal of the software. You should not run it yourself.");
                return;
            }

            bool doRegister = false;
            string dllPath = null;
            string mcpExePath = null;
            bool mcpUnregister = false;

            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "/R":
                        doRegister = true;
                        break;
                    // The guard drops a trailing /S that has no value. The i++ consumes the value,
                    // so a path that happens to equal a switch such as "/R" is not read as one.
                    case "/S" when i + 1 < args.Length:
                        dllPath = args[i + 1];
                        i++;
                        break;
                    case "/REGISTERMCP" when i + 1 < args.Length:
                        mcpExePath = args[i + 1];
                        i++;
                        break;
                    case "/UNREGISTERMCP":
                        mcpUnregister = true;
                        break;
                }
            }

            if (doRegister)
            {
                Console.WriteLine("Register event source...");
                RegisterEventSource();
            }

            if (!string.IsNullOrEmpty(dllPath))
            {
                DeployDll(dllPath);
            }

            if (!string.IsNullOrEmpty(mcpExePath))
            {
                RegisterMcpServer(mcpExePath);
            }

            if (mcpUnregister)
            {
                UnregisterMcpServer();
            }
        }

        /// <summary>
        /// Used as the CLI registration name and also as one of the keys removed from Desktop
        /// configs.
        /// </summary>
        private const string McpServerName = "alveza-designer";
        private const string McpDesktopDisplayName = "ALVEZA Designer";

        /// <summary>
        /// If the executable is missing, nothing is changed, not even the legacy cleanup.
        /// </summary>
        private static void RegisterMcpServer(string exePath)
        {
            if (!File.Exists(exePath))
            {
                Console.WriteLine("The MCP server executable " + exePath + " does not exist.");
                return;
            }

            // Remove registrations previously written directly to claude_desktop_config.json.
            RemoveLegacyClaudeDesktopConfigEntries();

            RegisterClaudeCodeMcp(exePath);
        }

        /// <summary>
        /// Needs no executable path, and removes from both the Desktop configs and the CLI
        /// registration.
        /// </summary>
        private static void UnregisterMcpServer()
        {
            RemoveLegacyClaudeDesktopConfigEntries();
            UnregisterClaudeCodeMcp();
        }

        /// <summary>Candidate paths of Claude Desktop's claude_desktop_config.json: the standard
        /// install and the MSIX package's redirected per-user AppData.</summary>
        private static IEnumerable<string> ClaudeDesktopConfigPaths()
        {
            // The roaming path is yielded even when the file is absent; the caller checks
            // existence. Package paths are yielded only when the file exists.
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            yield return Path.Combine(roaming, "Claude", "claude_desktop_config.json");

            string localPackages = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
            if (!Directory.Exists(localPackages))
            {
                yield break;
            }
            foreach (string package in Directory.GetDirectories(localPackages, "Claude_*"))
            {
                string candidate = Path.Combine(package, "LocalCache", "Roaming", "Claude", "claude_desktop_config.json");
                if (File.Exists(candidate))
                {
                    yield return candidate;
                }
            }
        }

        /// <summary>Removes any mcpServers entry this tool previously wrote directly into a
        /// Claude Desktop config. Other entries are kept; the file is rewritten indented.</summary>
        private static void RemoveLegacyClaudeDesktopConfigEntries()
        {
            // Each config file is handled on its own, so an error in one is logged and the loop
            // moves on to the next.
            foreach (string configPath in ClaudeDesktopConfigPaths())
            {
                try
                {
                    if (!File.Exists(configPath))
                    {
                        continue;
                    }

                    // A null result means the file held invalid JSON; the file is skipped and
                    // never rewritten.
                    JObject config = LoadOrCreateJsonConfig(configPath);
                    if (config == null)
                    {
                        continue;
                    }

                    if (config["mcpServers"] is JObject servers)
                    {
                        // The non-short-circuit |= makes the second Remove run even when the first
                        // already succeeded. The file is rewritten only if a key was removed, so
                        // untouched files keep their original formatting.
                        bool removed = servers.Remove(McpServerName);
                        removed |= servers.Remove(McpDesktopDisplayName);
                        if (removed)
                        {
                            File.WriteAllText(configPath, config.ToString(Formatting.Indented));
                            Console.WriteLine("Removed legacy Claude Desktop config entry (" + configPath + ").");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Could not clean up legacy Claude Desktop config entry (" + configPath + "): " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns an empty object for a missing file, the parsed object otherwise, and null when
        /// parsing fails. A file whose root is a JSON array also fails JObject.Parse and yields
        /// null.
        /// </summary>
        private static JObject LoadOrCreateJsonConfig(string configPath)
        {
            if (!File.Exists(configPath))
            {
                return new JObject();
            }

            try
            {
                return JObject.Parse(File.ReadAllText(configPath));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Existing config at " + configPath + " is not valid JSON (" + ex.Message + "). Leaving it untouched.");
                return null;
            }
        }

        private static void RegisterClaudeCodeMcp(string exePath)
        {
            // Re-register cleanly: 'claude mcp add' refuses to overwrite an existing entry.
            RunClaudeCli("mcp", "remove", McpServerName, "--scope", "user");
            // The result of the remove call is ignored, because it fails when nothing was
            // registered yet. "--" separates the server's command path from the CLI's own options.
            if (RunClaudeCli("mcp", "add", "--scope", "user", "--transport", "stdio", McpServerName, "--", exePath))
            {
                Console.WriteLine("Registered alveza-designer with Claude Code (user scope).");
            }
        }

        private static void UnregisterClaudeCodeMcp()
        {
            RunClaudeCli("mcp", "remove", McpServerName, "--scope", "user");
        }

        /// <summary>Runs the Claude Code CLI user-scope `claude mcp ...` command without a console window.
        /// Returns false when claude cannot be run or the command fails.</summary>
        private static bool RunClaudeCli(params string[] arguments)
        {
            // Unquoted text, used only in the log messages.
            string commandText = string.Join(" ", arguments);
            try
            {
                // claude is run through cmd.exe; every argument is quoted so paths with spaces survive.
                string line = string.Join(" ", arguments.Select(QuoteArgument));

                // "/d" stops cmd.exe from running its AutoRun commands, and "/c" runs the one
                // command and exits; the rest of the line is the claude command.
                var startInfo = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/d /c claude " + line,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                };

                using (var process = Process.Start(startInfo))
                {
                    string stdout = process.StandardOutput.ReadToEnd();
                    string stderr = process.StandardError.ReadToEnd();
                    // If the process is still running after 15 seconds, reading ExitCode throws
                    // InvalidOperationException. That exception is caught below, so the method
                    // returns false.
                    process.WaitForExit(15000);
                    if (process.ExitCode != 0)
                    {
                        // Trim removes the trailing spaces left when stdout and stderr are empty.
                        Console.WriteLine((string.Format("claude {0} exited with code {1}. {2} {3}", commandText, process.ExitCode, stdout, stderr)).Trim());
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not run Claude Code CLI (claude " + commandText + "): " + ex.Message);
                return false;
            }
        }

        /// <summary>Standard Windows command-line argument quoting (per
        /// CommandLineToArgvW / MSVC CRT rules): backslashes immediately before a quote or the
        /// closing quote must be doubled, interior backslashes are left alone.</summary>
        private static string QuoteArgument(string argument)
        {
            // A non-empty argument with no whitespace or quote is returned as is. An empty
            // argument becomes "" so that it still counts as one argument.
            if (argument.Length > 0 && argument.IndexOfAny(new char[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return argument;
            }

            var quoted = new System.Text.StringBuilder();
            quoted.Append('"');
            // Example: C:\My Dir\ becomes "C:\My Dir\\". The inner backslash precedes a normal
            // character and stays single; the final one is doubled so it does not escape the
            // closing quote. Likewise a"b becomes "a\"b".
            for (int i = 0; i < argument.Length; i++)
            {
                int backslashes = 0;
                // This loop advances i past a run of backslashes, and the for loop's own i++ then
                // steps past the character handled after them.
                while (i < argument.Length && argument[i] == '\\')
                {
                    backslashes++;
                    i++;
                }
                // Backslashes at the end of the argument are doubled because the closing quote
                // follows them.
                if (i == argument.Length)
                {
                    quoted.Append('\\', backslashes * 2);
                    break;
                }
                if (argument[i] == '"')
                {
                    // Each backslash is doubled, plus one more to escape the literal quote.
                    quoted.Append('\\', backslashes * 2 + 1);
                    quoted.Append('"');
                }
                else
                {
                    quoted.Append('\\', backslashes);
                    quoted.Append(argument[i]);
                }
            }
            quoted.Append('"');
            return quoted.ToString();
        }

        private static void RegisterEventSource()
        {
            // The source is created under the Application log only if it does not exist yet. The
            // entry below is written on every run, including when the source already existed.
            string eventLogSource = "Reports AlveZa";

            if (!EventLog.SourceExists(eventLogSource))
            {
                EventLog.CreateEventSource(eventLogSource, "Application");
            }

            EventLog.WriteEntry(eventLogSource, "Event source created",
                EventLogEntryType.Information,
                eventID: 0);
        }
        private static void DeployDll(string fn)
        {
            if (!File.Exists(fn))
            {
                Console.WriteLine("The deployment file " + fn + " does not exist.");
                return;
            }
            var v = FileVersionInfo.GetVersionInfo(fn);
            foreach (var s in NavServiceHelper.GetNavServices())
            {
                try
                {
                    // Only services whose server major version is below 22 receive the file; all
                    // others are skipped.
                    if (s.ServerVersionInfo.FileMajorPart < 22)
                    {
                        var addInsFolder = Path.Combine(s.ServiceExePath, "Add-ins");

                        // The Add-ins folder itself is never created, so services that lack it are
                        // skipped.
                        if (!Directory.Exists(addInsFolder))
                        {
                            continue;
                        }

                        var addInFolder = Path.Combine(addInsFolder, $"ReportsAlveZa_{v.FileMajorPart}_{v.FileMinorPart}_{v.FileBuildPart}_{v.FilePrivatePart}");
                        if (!Directory.Exists(addInFolder))
                        {
                            Directory.CreateDirectory(addInFolder);
                        }
                        var p = Path.Combine(addInFolder, Path.GetFileName(fn));
                        // An existing copy is not overwritten, so redeploying the same version
                        // leaves the file as it is.
                        if (!File.Exists(p))
                        {
                            File.Copy(fn, p);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure for one service is logged and the loop continues with the
                    // remaining services.
                    Console.WriteLine("Error deploying to " + s.ServiceExePath + ". " + ex.Message);
                }
            }
        }
    }
}
