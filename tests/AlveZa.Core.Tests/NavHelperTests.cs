using System;
using System.Diagnostics;
using System.IO;
using AlveZa.DesignerSettings;
using Xunit;

namespace AlveZa.Core.Tests
{
    public class NavHelperTests
    {
        static DirectoryInfo NewFolder(string name)
        {
            var folder = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "alveza-" + name + "-" + Guid.NewGuid().ToString("N")));
            folder.Create();
            return folder;
        }

        [Fact]
        public void FinsqlExportGetsItsCommandLine()
        {
            // A stand-in finsql writes the arguments it gets as the exported object, one a line,
            // and a log (a failure) when the server is "down".
            var folder = NewFolder("finsql");
            var finsql = new FileInfo(Path.Combine(folder.FullName, "finsql.exe"));
            File.WriteAllText(finsql.FullName, "#!/bin/sh\nprintf '%s\\n' \"$@\" > exported.txt\ncase \"$*\" in *servername=down*) echo 'Server down' > export.log;; esac\n");
            Process.Start("chmod", "+x \"" + finsql.FullName + "\"").WaitForExit();
            var objectFile = new FileInfo(Path.Combine(folder.FullName, "exported.txt"));

            NavHelper.Objects.Export(finsql, "srv", "Demo", SqlAuthenticationType.Database_Server_Authentication, "sa", "pw", NavHelper.Objects.ObjectTypes.Report, 50000, objectFile, folder);

            Assert.Equal("command=exportobjects,\nfile=" + objectFile.FullName + ",\nservername=srv,\ndatabase=Demo,\nlogfile=export.log,\nfilter=Type=Report;ID=50000,\nntauthentication=0,\nusername=sa,\npassword=pw\n",
                File.ReadAllText(objectFile.FullName));
            var error = Assert.Throws<NavHelper.Objects.ExportException>(() => NavHelper.Objects.Export(finsql, "down", "Demo", SqlAuthenticationType.Windows_Authentication, null, null, NavHelper.Objects.ObjectTypes.Report, 50000, objectFile, folder));
            Assert.EndsWith("Error: Server down\n", error.Message);
        }

        [Fact]
        public void DesignerPackagesGoBetweenClientAndDesigner()
        {
            var designer = new DesignerCommunicator { Folder = NewFolder("designer") };
            new DesignPackage { ObjectNumber = 50000, ObjectId = "Report 50000", ServerName = "srv", Database = "Demo", Layout = "<x/>", ClientPath = "/nav", OData = "", IsCustomLayout = true, AllowCustomLayout = true }
                .Save(designer.PackageFileInfo(PackageType.Designer));

            designer.LoadPackage();
            Assert.Equal(50000, designer.DesignPackage.ObjectNumber);
            Assert.Equal("srv", designer.DesignPackage.ServerName);
            Assert.True(designer.DesignPackage.IsCustomLayout);
            Assert.True(designer.DesignPackage.AllowCustomLayout);
            Assert.Equal(Path.Combine("/nav", "finsql.exe"), designer.DesignPackage.FinSql.FullName);

            var layout = EncodedReportDefinition.Encode("<XtraReportsLayoutSerializer />");
            Assert.Throws<ClientDisconnectedException>(() => designer.Preview(layout, "Preview", 50000));
            designer.ClientWaitingSemaphore = true;
            designer.Preview(layout, "Preview", 50000);

            Assert.True(new DesignerCommunicator { Folder = designer.Folder }.PreviewLayoutSemaphore);
            var client = new ClientPackage();
            client.Load(designer.PackageFileInfo(PackageType.Client));
            Assert.Equal("<XtraReportsLayoutSerializer />", new EncodedReportDefinition(client.Layout).XtraReportXml);
            Assert.Equal("Preview", client.RequestMode);
            Assert.Equal(Process.GetCurrentProcess().Id, client.ForegroundProcessId);
        }
    }
}
