using System.IO;
using Xunit;

namespace Programs.Tests
{
    public class DesignLauncherTests
    {
        [Fact]
        public void StartsDesignerFromRegistryWithRebuiltArgumentsAndWritesPackage()
        {
            using (var r = new ProgramRunner())
            {
                string designer = r.Script("Design", 0);
                r.SetRegistryValue("LocalMachine", @"SOFTWARE\AlveZa\Reports AlveZa\Design", "Path", designer);
                r.Env["TMPDIR"] = r.Dir;
                string exe = ProgramRunner.Built("Design.Launcher.exe");

                Assert.Equal(0, r.Run(exe, "File=/reports/50000.repx Mode", out _));
                Assert.Equal(new[] { "file=/reports/50000.repx", "mode" }, ProgramRunner.ArgsOf(designer));
                string package = Assert.Single(Directory.GetFiles(r.Dir, "AlveZa.Designer.Launcher.*"));
                Assert.Equal(new[] { exe, "File=/reports/50000.repx", "Mode" }, File.ReadAllLines(package));
            }
        }
    }
}
