using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;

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
