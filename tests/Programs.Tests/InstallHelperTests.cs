using System.Diagnostics;
using System.IO;
using Xunit;

namespace Programs.Tests
{
    public class InstallHelperTests
    {
        private static readonly string Exe = ProgramRunner.Built("InstallHelper.exe");

        [Fact]
        public void RegisterCreatesEventSourceAndWritesFirstEntry()
        {
            using (var r = new ProgramRunner())
            {
                string log = Path.Combine(r.Dir, "eventlog");
                r.Env["MONO_EVENTLOG_TYPE"] = "local:" + log;
                Assert.Equal(0, r.Run(Exe, "/R", out _));
                string entry = File.ReadAllText(Path.Combine(log, "Application", "1.log"));
                Assert.Contains("Source: Reports AlveZa", entry);
                Assert.Contains("Event source created", entry);
            }
        }

        [Fact]
        public void DeployCopiesDllIntoAddInsOfNavServer()
        {
            using (var r = new ProgramRunner())
            {
                // A server service below version 22 (xunit's file version 2.x) with an Add-ins folder.
                string server = Path.Combine(r.Dir, "140", "Service");
                Directory.CreateDirectory(Path.Combine(server, "Add-ins"));
                File.Copy(ProgramRunner.Built("xunit.core.dll"), Path.Combine(server, "Server.exe"));
                r.SetRegistryValue("LocalMachine", @"SYSTEM\CurrentControlSet\Services\MicrosoftDynamicsNavServer$BC140",
                    "ImagePath", $"\"{server}/Server.exe\" $BC140 /config \"{server}/x.config\"");

                string dll = ProgramRunner.Built("Newtonsoft.Json.dll");
                var v = FileVersionInfo.GetVersionInfo(dll);
                Assert.Equal(0, r.Run(Exe, $"/S \"{dll}\"", out _));
                Assert.True(File.Exists(Path.Combine(server, "Add-ins", $"ReportsAlveZa_{v.FileMajorPart}_{v.FileMinorPart}_{v.FileBuildPart}_{v.FilePrivatePart}", "Newtonsoft.Json.dll")));
            }
        }

        [Fact]
        public void RegisterMcpRemovesOnlyOwnLegacyDesktopEntries()
        {
            using (var r = new ProgramRunner())
            {
                r.Env["HOME"] = r.Dir;
                r.Env["XDG_CONFIG_HOME"] = Path.Combine(r.Dir, ".config");
                string config = Path.Combine(r.Dir, ".config", "Claude", "claude_desktop_config.json");
                Directory.CreateDirectory(Path.GetDirectoryName(config));
                File.WriteAllText(config, "{\"mcpServers\":{\"alveza-designer\":{},\"ALVEZA Designer\":{},\"other\":{}}}");
                Assert.Equal(0, r.Run(Exe, $"/REGISTERMCP \"{Exe}\"", out string output));
                Assert.Contains("Removed legacy Claude Desktop config entry", output);
                string kept = File.ReadAllText(config);
                Assert.Contains("\"other\"", kept);
                Assert.DoesNotContain("alveza", kept.ToLowerInvariant());
            }
        }
    }
}
