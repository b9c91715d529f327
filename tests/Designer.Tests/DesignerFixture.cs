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

        public DesignerFixture()
        {
            Directory.CreateDirectory(Folder);
            string tables = Path.Combine(Folder, "tables.txt");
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
            string layout = "<XtraReportsLayoutSerializer ControlType=\"DevExpress.XtraReports.UI.XtraReport\" Name=\"Report\" DisplayName=\"Customer List\" TableDefinitions=\"" + tables + "\">"
                + "<Bands><Item1 ControlType=\"AlveZaDataItemBand\" Name=\"Customer\" Id=\"1\" DataItemTable=\"Table18\"><Bands>"
                + "<Item1 ControlType=\"AlveZaHeaderBand\" Name=\"HeaderBand1\" HeightF=\"100\"><Controls>"
                + "<Item1 ControlType=\"AlveZaLabel\" Name=\"label1\" LocationFloat=\"0, 0\" SizeF=\"600, 60\" Caption=\"Customer List\" />"
                + "</Controls></Item1></Bands></Item1></Bands></XtraReportsLayoutSerializer>";
            string rdlc = Path.Combine(Folder, "Customer List.rdlc");
            File.WriteAllText(rdlc, RdlReport.CreateRdl(EncodedReportDefinition.Encode(layout), Utils.NavCompatibility.NAV2013));

            int display = 300 + new Random().Next(500);
            xvfb = Process.Start(new ProcessStartInfo("Xvfb", ":" + display + " -screen 0 1280x900x24") { UseShellExecute = false });
            // The designer's own output folder: build/bin/Design/<configuration>.
            string output = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
            string exe = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(output)), "Design", Path.GetFileName(output), "Design.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" \"file=" + rdlc + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["DISPLAY"] = ":" + display;
            designer = Process.Start(start);

            string name = "AlveZa.Designer.Mcp." + designer.Id;
            for (int i = 0; i < 600 && !File.Exists(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name)); i++)
                Thread.Sleep(100);
            pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut);
            pipe.Connect(10000);
        }

        /// <summary>Sends one command and returns the designer's reply.</summary>
        public DesignerCommandResponse Send(string command, object parameters)
        {
            var request = new DesignerCommandRequest { Command = command, Parameters = JsonSerializer.SerializeToElement(parameters) };
            byte[] payload = JsonSerializer.SerializeToUtf8Bytes(request);
            pipe.Write(BitConverter.GetBytes(payload.Length), 0, 4);
            pipe.Write(payload, 0, payload.Length);
            pipe.Flush();
            byte[] reply = new byte[BitConverter.ToInt32(Read(4), 0)];
            return JsonSerializer.Deserialize<DesignerCommandResponse>(Read(reply.Length));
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
