using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using AlveZa.ClientHelpers;
using AlveZa.Designer.McpContracts;
using Xunit;

namespace AlveZa.Designer.Tests
{
    /// <summary>
    /// One designer for the tests: Design.exe under Xvfb with an RDLC layout file holding a
    /// Customer data item, its header band and label, and the tables of a NAV table export.
    /// Commands go through its MCP pipe as the MCP server sends them.
    /// </summary>
    public sealed class DesignerFixture : IDisposable
    {
        private readonly Process xvfb, designer;
        private readonly NamedPipeClientStream pipe;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "designer-tests-" + Guid.NewGuid().ToString("n"));
        /// <summary>The table export and the layout the fixture's report was made of.</summary>
        public readonly string Tables, Layout;

        public DesignerFixture() : this(null)
        {
        }

        /// <summary>A designer of its own whose table definitions setting names a Business Central service.</summary>
        internal DesignerFixture(string tableDefinitionSetting)
        {
            Directory.CreateDirectory(Folder);
            string tables = Tables = Path.Combine(Folder, "tables.txt");
            File.WriteAllText(tables, string.Join("\r\n",
                "OBJECT Table 18 Customer", "{", "  FIELDS", "  {",
                "    { 1   ;   ;No.                 ;Code20        }",
                "    { 2   ;   ;Name                ;Text50        }",
                "    { 59  ;   ;Balance (LCY)       ;Decimal       ;FieldClass=FlowField }",
                "  }", "}",
                "OBJECT Table 21 Cust. Ledger Entry", "{", "  FIELDS", "  {",
                "    { 1   ;   ;Entry No.           ;Integer       }",
                "    { 3   ;   ;Customer No.        ;Code20        }",
                "  }", "}",
                "OBJECT Table 13 Salesperson/Purchaser", "{", "  FIELDS", "  {",
                "    { 1   ;   ;Code                ;Code20        }",
                "  }", "}", ""));
            string layout = Layout = "<XtraReportsLayoutSerializer ControlType=\"DevExpress.XtraReports.UI.XtraReport\" Name=\"Report\" DisplayName=\"Customer List\" ReportsAlveZaVersion=\"8.3.0.2873\" TableDefinitions=\"" + tables + "\">"
                + "<Bands><Item1 ControlType=\"AlveZaDataItemBand\" Name=\"Customer\" Id=\"1\" DataItemTable=\"Table18\"><Bands>"
                + "<Item1 ControlType=\"AlveZaHeaderBand\" Name=\"HeaderBand1\" HeightF=\"100\"><Controls>"
                + "<Item1 ControlType=\"AlveZaLabel\" Name=\"label1\" LocationFloat=\"0, 0\" SizeF=\"600, 60\" Caption=\"Customer List\" />"
                + "</Controls></Item1></Bands></Item1></Bands></XtraReportsLayoutSerializer>";
            string rdlc = Path.Combine(Folder, "Customer List.rdlc");
            File.WriteAllText(rdlc, RdlReport.CreateRdl(EncodedReportDefinition.Encode(layout), Utils.NavCompatibility.NAV2013));

            int display = 300 + new Random().Next(500);
            xvfb = Process.Start(new ProcessStartInfo("Xvfb", ":" + display + " -screen 0 1280x900x24") { UseShellExecute = false });
            string exe = Program("Design", "Design.exe");
            // The add-in the designer targets, where its installer puts it (the file name gives the version).
            Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(exe), "Add-ins", "ReportsAlveZa"));
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(exe), "Add-ins", "ReportsAlveZa", "AlveZa.Reports.8.3.0.2873.dll"), new byte[0]);
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" \"file=" + rdlc + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["DISPLAY"] = ":" + display;
            // The user settings file as Mono keeps it, in a data folder of the designer's own;
            // its table definitions are the fixture's table export unless a test names others.
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Folder, "data");
            string hash = BitConverter.ToString(System.Security.Cryptography.SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes("file://" + exe))).Replace("-", "").ToLowerInvariant();
            string config = Path.Combine(Folder, "data", "Design", "Design.exe_Url_" + hash, "user.config");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            File.WriteAllText(config, "<configuration><configSections><sectionGroup name=\"userSettings\" type=\"System.Configuration.UserSettingsGroup, System\">"
                + "<section name=\"AlveZa.DesignerSettings.Properties.Settings\" type=\"System.Configuration.ClientSettingsSection, System\" /></sectionGroup></configSections>"
                + "<userSettings><AlveZa.DesignerSettings.Properties.Settings><setting name=\"TableDefinition\" serializeAs=\"String\"><value>" + (tableDefinitionSetting ?? tables) + "</value></setting>"
                + "</AlveZa.DesignerSettings.Properties.Settings></userSettings></configuration>");
            designer = Process.Start(start);

            string name = "AlveZa.Designer.Mcp." + designer.Id;
            for (int i = 0; i < 600 && !File.Exists(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name)); i++)
                Thread.Sleep(100);
            pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut);
            pipe.Connect(10000);
        }

        /// <summary>A program in its own output folder: build/bin/&lt;project&gt;/&lt;configuration&gt;.</summary>
        public static string Program(string project, string file)
        {
            string output = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
            return Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(output)), project, Path.GetFileName(output), file);
        }

        /// <summary>Sends one command and returns the designer's reply.</summary>
        public DesignerCommandResponse Send(string command, object parameters)
        {
            var request = new DesignerCommandRequest { Command = command, Parameters = JsonSerializer.SerializeToElement(parameters) };
            byte[] payload = JsonSerializer.SerializeToUtf8Bytes(request);
            pipe.Write(BitConverter.GetBytes(payload.Length), 0, 4);
            pipe.Write(payload, 0, payload.Length);
            pipe.Flush();
            // A dialog the designer shows holds the reply back; the test then fails instead of waiting.
            var reply = System.Threading.Tasks.Task.Run(() => Read(BitConverter.ToInt32(Read(4), 0)));
            if (!reply.Wait(120000))
                throw new TimeoutException(command + ": no reply; the designer shows a dialog.");
            return JsonSerializer.Deserialize<DesignerCommandResponse>(reply.Result);
        }

        /// <summary>Sends a command that must succeed and returns its result.</summary>
        public JsonElement Ok(string command, object parameters)
        {
            var response = Send(command, parameters);
            Assert.True(response.Success, command + ": " + response.ErrorMessage);
            return response.Result.Value;
        }

        private byte[] Read(int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = pipe.Read(buffer, read, count - read);
                if (n == 0)
                    throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }

        public void Dispose()
        {
            pipe?.Dispose();
            if (!designer.HasExited)
                designer.Kill();
            xvfb.Kill();
        }
    }

    [CollectionDefinition("Designer")]
    public class DesignerCollection : ICollectionFixture<DesignerFixture> { }
}
