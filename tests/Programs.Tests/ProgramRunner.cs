using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Xml.Linq;

namespace Programs.Tests
{
    /// <summary>Starts a program of the build with mono, in a scratch folder, without a display.</summary>
    internal sealed class ProgramRunner : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "progs-" + Guid.NewGuid().ToString("N"));
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();

        public ProgramRunner()
        {
            Directory.CreateDirectory(Dir);
            // Mono keeps its registry in files; each run gets its own.
            Env["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
        }

        public static string Built(string file) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);

        /// <summary>Runs the program and returns its exit code; output is everything it printed.</summary>
        public int Run(string exe, string arguments, out string output, string parent = null)
        {
            var psi = new ProcessStartInfo(parent ?? "mono", parent == null ? $"\"{exe}\" {arguments}" : $"-c 'mono \"{exe}\" {arguments}; exit $?'")
            {
                WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            psi.EnvironmentVariables.Remove("DISPLAY");
            foreach (var e in Env)
                psi.EnvironmentVariables[e.Key] = e.Value;
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd();
                Assert(p.WaitForExit(120000), "program did not end");
                output += err.Result;
                return p.ExitCode;
            }
        }

        /// <summary>Path of a value in Mono's registry files (key names lower-cased).</summary>
        public string RegistryFile(string root, string key) =>
            Path.Combine(Env["MONO_REGISTRY_PATH"], root, key.ToLowerInvariant().Replace('\\', '/'), "values.xml");

        public void SetRegistryValue(string root, string key, string name, string value)
        {
            string file = RegistryFile(root, key);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, $"<values><value name=\"{name}\" type=\"string\">{SecurityElement.Escape(value)}</value></values>");
        }

        public string GetRegistryValue(string root, string key, string name)
        {
            string file = RegistryFile(root, key);
            if (!File.Exists(file)) return null;
            foreach (XElement value in XDocument.Load(file).Root.Elements("value"))
                if ((string)value.Attribute("name") == name) return value.Value;
            return null;
        }

        /// <summary>A program that writes its arguments, one a line, to &lt;name&gt;.args and ends with the exit code given.</summary>
        public string Script(string name, int exitCode)
        {
            string path = Path.Combine(Dir, name);
            File.WriteAllText(path, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.args\"\nexit {exitCode}\n");
            MakeExecutable(path);
            return path;
        }

        public static void MakeExecutable(string path) => Process.Start("chmod", $"+x \"{path}\"").WaitForExit();

        /// <summary>The lines a script wrote, waiting for them up to 30 s (programs may start it without waiting).</summary>
        public static string[] ArgsOf(string script)
        {
            for (int i = 0; i < 300 && !File.Exists(script + ".args"); i++) System.Threading.Thread.Sleep(100);
            System.Threading.Thread.Sleep(100);
            return File.ReadAllLines(script + ".args");
        }

        private static void Assert(bool condition, string message)
        {
            if (!condition) throw new Exception(message);
        }

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
