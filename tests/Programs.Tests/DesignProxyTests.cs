using AlveZa;
using AlveZa.ClientHelpers;
using System.IO;
using Xunit;

namespace Programs.Tests
{
    public class DesignProxyTests
    {
        private const string Devenv15 = @"Wow6432Node\CLSID\{3829D1F4-A427-4C75-B63C-7ABB7521B225}\LocalServer32";
        private static readonly string Exe = ProgramRunner.Built("Design.devenv.exe");
        // The installer copies the proxy once per Visual Studio version; the name picks the fallback.
        private static readonly string Exe15 = ProgramRunner.Built("Design.devenv.15.exe");

        static DesignProxyTests()
        {
            File.Copy(Exe, Exe15, true);
        }

        [Fact]
        public void InstallRepointsDevenvAndUninstallRestoresIt()
        {
            using (var r = new ProgramRunner())
            {
                r.SetRegistryValue("ClassesRoot", Devenv15, "", "\"C:\\VS\\devenv.exe\"");

                Assert.Equal(0, r.Run(Exe, "-install", out _));
                Assert.Equal($"\"{Exe15}\"", r.GetRegistryValue("ClassesRoot", Devenv15, ""));
                Assert.Equal("\"C:\\VS\\devenv.exe\"", r.GetRegistryValue("ClassesRoot", Devenv15, "AlveZaFallback"));

                Assert.Equal(0, r.Run(Exe, "-uninstall", out _));
                Assert.Equal("\"C:\\VS\\devenv.exe\"", r.GetRegistryValue("ClassesRoot", Devenv15, ""));
                Assert.Null(r.GetRegistryValue("ClassesRoot", Devenv15, "AlveZaFallback"));
            }
        }

        [Fact]
        public void HandsAlveZaReportToDesignerAndOtherReportsToFallback()
        {
            using (var r = new ProgramRunner())
            {
                string designer = r.Script("Design", 7), fallback = r.Script("devenv.exe", 0), devenv = Devenv(r);
                r.SetRegistryValue("LocalMachine", @"SOFTWARE\AlveZa\Reports AlveZa\Design", "Path", designer);
                r.SetRegistryValue("ClassesRoot", Devenv15, "AlveZaFallback", $"\"{fallback}\"");
                string alveza = Path.Combine(r.Dir, "alveza.rdlc"), plain = Path.Combine(r.Dir, "plain.rdlc");
                File.WriteAllText(alveza, RdlReport.CreateRdl(EncodedReportDefinition.Encode("<XtraReportsLayoutSerializer />"), Utils.NavCompatibility.NAV2017));
                File.WriteAllText(plain, "<Report xmlns=\"http://schemas.microsoft.com/sqlserver/reporting/2010/01/reportdefinition\" />");

                Assert.Equal(7, r.Run(Exe15, $"\"{alveza}\"", out _, devenv));
                Assert.Equal(new[] { "mode=RdlEdit", "file=" + alveza, "parent=devenv", "proxy=Design.devenv.15.exe" }, ProgramRunner.ArgsOf(designer));

                Assert.Equal(0, r.Run(Exe15, $"\"{plain}\"", out _, devenv));
                Assert.Equal(new[] { plain }, ProgramRunner.ArgsOf(fallback));
            }
        }

        [Fact]
        public void FallbackToItselfIsRefusedAsLoop()
        {
            using (var r = new ProgramRunner())
            {
                string plain = Path.Combine(r.Dir, "plain.rdlc");
                File.WriteAllText(plain, "<Report />");
                r.SetRegistryValue("ClassesRoot", Devenv15, "AlveZaFallback", $"\"{Exe15}\"");
                // The message goes to a message box; mono's exception trace shows it.
                r.Env["MONO_ENV_OPTIONS"] = "--trace=E:System.Exception";

                Assert.NotEqual(0, r.Run(Exe15, $"\"{plain}\"", out string output, Devenv(r)));
                Assert.Contains("System.Exception: Loop detected. Abort!", output);
            }
        }

        /// <summary>A shell named devenv, so that the proxy sees Visual Studio as its parent.</summary>
        private static string Devenv(ProgramRunner r)
        {
            string devenv = Path.Combine(r.Dir, "devenv");
            File.Copy("/bin/bash", devenv);
            ProgramRunner.MakeExecutable(devenv);
            return devenv;
        }
    }
}
