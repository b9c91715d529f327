using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AlveZa.ClientHelpers;
using Xunit;

namespace AlveZa.Designer.Tests
{
    /// <summary>
    /// The launcher (006) started while the designer is open: the designer takes its package and
    /// opens the report; with a session, the report the ERP client put in the designer package,
    /// whose custom layout goes back through the client package.
    /// </summary>
    [Collection("Designer")]
    public class HandOffTests
    {
        private readonly DesignerFixture designer;

        public HandOffTests(DesignerFixture designer)
        {
            this.designer = designer;
        }

        private Process Launch(string arguments)
        {
            return Process.Start(new ProcessStartInfo("mono", "\"" + DesignerFixture.Program("Design.Launcher", "Design.Launcher.exe") + "\" " + arguments) { UseShellExecute = false });
        }

        private string ActiveReport()
        {
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
            {
                var active = designer.Ok("ListOpenReports", new { }).EnumerateArray().Single(r => r.GetProperty("isActive").GetBoolean()).GetProperty("displayName").GetString();
                if (active != "Customer List")
                    return active;
            }
            return null;
        }

        [Fact]
        public void LauncherHandsTheFileToTheOpenDesigner()
        {
            string file = Path.Combine(designer.Folder, "handed.rdlc");
            File.WriteAllText(file, RdlReport.CreateRdl(EncodedReportDefinition.Encode(designer.Layout.Replace("Customer List", "Handed Over")), Utils.NavCompatibility.NAV2017));
            using (var launcher = Launch("\"file=" + file + "\""))
            {
                var opened = ActiveReport();
                if (opened != null)
                    designer.Ok("CloseReport", new { });
                Assert.True(launcher.WaitForExit(20000));
                Assert.Equal("Handed Over", opened);
                // The designer that took the package renamed it after itself.
                Assert.Single(Directory.GetFiles(Path.GetTempPath(), "AlveZa.Designer.Launcher." + launcher.Id + ".*"));
            }
        }

        [Fact]
        public void CustomLayoutGoesBackThroughTheClientPackage()
        {
            var client = new DesignerCommunicator();
            client.DesignPackage = new DesignPackage { ObjectNumber = 50000, IsCustomLayout = true, Layout = EncodedReportDefinition.Encode(designer.Layout.Replace("Customer List", "Custom Layout")).Base64Value };
            client.Folder.Create();
            client.DesignPackage.Save(client.PackageFileInfo(PackageType.Designer));
            client.ClientWaitingSemaphore = true;
            using (var launcher = Launch("session=7"))
            {
                var opened = ActiveReport();
                try
                {
                    Assert.Equal("Custom Layout", opened);
                    Assert.True(client.StillDesigningSemaphore);
                    designer.Ok("AddLabel", new { bandId = "HeaderBand1", text = "Custom label", location = new { x = 10, y = 10 } });
                    designer.Ok("SaveCustomLayout", new { });
                }
                finally
                {
                    if (opened != null)
                        designer.Ok("CloseReport", new { });
                    launcher.Kill();
                }
            }
            Assert.True(client.SaveCustomLayoutSemaphore);
            Assert.False(client.StillDesigningSemaphore);
            client.ClientPackage.Load(client.PackageFileInfo(PackageType.Client));
            Assert.Equal(50000, client.ClientPackage.ObjectNumber);
            Assert.Contains("Caption=\"Custom label\"", EncodedReportDefinition.Decode(client.ClientPackage.Layout));
            client.SaveCustomLayoutSemaphore = false;
        }
    }
}
