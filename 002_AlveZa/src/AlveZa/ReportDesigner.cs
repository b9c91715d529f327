using System;
using System.ComponentModel.Design;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using AlveZa.DesignerSettings;
using AlveZa.ServerHelpers;
using Designer.Mcp;
using DevExpress.XtraReports.Design;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.UserDesigner;
using SolroNor.CommandLine;

namespace AlveZa
{
    /// <summary>
    /// The designer's main window: the field list and the open reports, one design panel each. It
    /// opens the layout file named on the command line (file=&lt;path&gt;, or the path alone), or a
    /// new report, and serves the MCP pipe while it is open.
    /// </summary>
    public class ReportDesigner : Form
    {
        private readonly string[] args;
        private readonly XRDesignMdiController mdiController;
        private readonly TreeView fieldList = new TreeView { Dock = DockStyle.Left, Width = 220 };
        private readonly DesignerMcpPipeServer pipeServer;

        public ReportDesigner(string[] args)
        {
            this.args = args;
            Text = Application.ProductName;
            Size = new Size(1200, 820);
            var panels = new Panel { Dock = DockStyle.Fill };
            Controls.Add(panels);
            Controls.Add(fieldList);
            mdiController = new XRDesignMdiController(panels);
            DesignerMcpBridge.Instance.MdiController = mdiController;
            pipeServer = new DesignerMcpPipeServer(new DesignerMcpCommandDispatcher(this));
        }

        public TreeView FieldList()
        {
            return fieldList;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The first argument is the program itself.
            var arguments = Parser.Parse(args.Skip(1).ToArray(), false);
            string file;
            if (!arguments.TryGetValue("file", out file))
                file = arguments.Keys.FirstOrDefault(File.Exists);
            try
            {
                if (file != null)
                    McpOpenReportFromFile(file);
                else
                    McpNewReport();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The report could not be opened.\n\n" + ExceptionHelper.ExtractMessage(ex), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            pipeServer.Start();
            Splash.CloseSplash();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            pipeServer.Stop();
            base.OnFormClosed(e);
        }

        /// <summary>Shows a report in a new design panel and makes it reachable through the MCP pipe.</summary>
        private XRDesignPanel OpenReport(XtraReport report)
        {
            if (string.IsNullOrEmpty(report.TableDefinitions))
                report.TableDefinitions = SettingsHelper.GetTableDefinition();
            var panel = mdiController.OpenReport(report);
            DesignerMcpBridge.Instance.RegisterPanel(panel);
            panel.ReportStateChanged += (s, e) => Text = Application.ProductName + " - " + (report.DisplayName ?? report.Name) + " *";
            Text = Application.ProductName + " - " + (report.DisplayName ?? report.Name);
            AlveZaReportDesigner.AlveZaUpdateReportView((IDesignerHost)panel.GetService(typeof(IDesignerHost)));
            if (report.MissingFonts != null)
                Notify("The report uses fonts that are missing on this machine and will be substituted: " + string.Join(", ", report.MissingFonts));
            return panel;
        }

        /// <summary>During an MCP command a notice goes back with the reply; otherwise it is shown.</summary>
        private void Notify(string message)
        {
            if (DesignerMcpNotifications.IsActive)
                DesignerMcpNotifications.Report(message);
            else
                MessageBox.Show(this, message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>Opens an RDL(C) file that holds a layout, or a layout XML file.</summary>
        public void McpOpenReportFromFile(string filePath)
        {
            var file = new FileInfo(filePath);
            XtraReport report;
            var extension = file.Extension.ToLowerInvariant();
            if (extension == ".rdl" || extension == ".rdlc")
            {
                report = OpenRdl(file);
                report.FileInfo = file;
            }
            else
            {
                using (var stream = file.OpenRead())
                    report = XtraReport.FromStream(stream, true);
                report.LoadType = XtraReport.ReportLoadType.New;
            }
            OpenReport(report);
        }

        private static XtraReport OpenRdl(FileInfo file)
        {
            var rdl = new RdlReport();
            rdl.Load(file);
            if (!rdl.IsAlveZaReport)
                throw new Exception("The file " + file.FullName + " holds no AlveZa layout.");
            var report = XtraReportHelper.DecodeXtraReport(rdl.Definition);
            report.OriginalRdlDefinition = rdl.Rdl;
            report.LoadType = XtraReport.ReportLoadType.RdlFile;
            return report;
        }

        public void McpNewReport()
        {
            var report = XtraReportHelper.CreateNewReport(null);
            report.LoadType = XtraReport.ReportLoadType.New;
            OpenReport(report);
        }

        /// <summary>Opens the layout of a Business Central report, as its package hands it over.</summary>
        public void McpOpenReport(int id)
        {
            var oDataService = GetoDataService();
            if (oDataService == null)
                throw new Exception("Not connected to Business Central. Please configure the connection in Designer Settings.");
            var package = SaveOperations.GetBCPackage(oDataService, id);
            if (package == null || package.PackageType != BCHelper.BCPackage.PackageTypeEnum.Rdlc)
                throw new Exception("Business Central has no RDLC layout for report " + id + ".");
            var report = OpenRdlText(package.Layout);
            report.BCPackage = package;
            report.LoadType = XtraReport.ReportLoadType.CloudPackage;
            report.TableDefinitions = oDataService.Url;
            OpenReport(report);
        }

        /// <summary>Opens a custom layout of a Business Central report by its code.</summary>
        public void McpOpenCustomLayout(int reportId, string code)
        {
            var oDataService = GetoDataService();
            if (oDataService == null)
                throw new Exception("Not connected to Business Central. Please configure the connection in Designer Settings.");
            var layout = oDataService.GetRecord<Layout>(l => l.ReportId == reportId && (code == null || l.Code == code));
            var report = OpenRdlText(Encoding.UTF8.GetString(Convert.FromBase64String(layout.Base64Layout)));
            report.IsCustomLayout = true;
            report.OriginalObjectNo = report.ObjectNo = reportId;
            report.LoadType = XtraReport.ReportLoadType.ConnectedCustom;
            report.TableDefinitions = oDataService.Url;
            OpenReport(report);
        }

        private static XtraReport OpenRdlText(string rdl)
        {
            var file = new FileInfo(Path.Combine(Path.GetTempPath(), "AlveZa Layout " + Guid.NewGuid().ToString("n") + ".rdlc"));
            File.WriteAllText(file.FullName, rdl);
            try
            {
                return OpenRdl(file);
            }
            finally
            {
                file.Delete();
            }
        }

        /// <summary>Saves the report to a file of the kind its extension names, without asking.</summary>
        public void McpSaveReportToFile(XRDesignPanel panel, string filePath)
        {
            var report = panel.Report;
            var file = new FileInfo(filePath);
            switch (file.Extension.ToLowerInvariant())
            {
                case ".json":
                    SaveOperations.SaveJson(report, file);
                    panel.ReportState = ReportState.Saved;
                    return;
                case ".rdl":
                case ".rdlc":
                    report.LastSaveType = XtraReport.ReportSaveTypes.RdlFile;
                    break;
                case ".txt":
                    report.LastSaveType = XtraReport.ReportSaveTypes.ObjectFile;
                    break;
                case ".al":
                    report.LastSaveType = XtraReport.ReportSaveTypes.ALFile;
                    break;
                case ".app":
                    report.LastSaveType = XtraReport.ReportSaveTypes.ExtensionApp;
                    break;
                case ".docx":
                    report.LastSaveType = XtraReport.ReportSaveTypes.DocxFile;
                    break;
                case ".xlsx":
                    report.LastSaveType = XtraReport.ReportSaveTypes.XlsxFile;
                    break;
                case ".bin":
                    report.LastSaveType = XtraReport.ReportSaveTypes.Bin;
                    break;
                default:
                    throw new Exception("The file extension '" + file.Extension + "' is not supported.");
            }
            report.FileInfo = file;
            report.MultiObjectFile = false;
            SaveOperations.SaveDefault(panel, this);
        }

        /// <summary>The OData service of the table definitions setting, or null when that names none.</summary>
        public static NavoDataClient GetoDataService()
        {
            return GetoDataService(SettingsHelper.GetTableDefinition());
        }

        public static NavoDataClient GetoDataService(string url)
        {
            return url != null && (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                ? new NavoDataClient(url)
                : null;
        }

        /// <summary>The app file of an installed extension, or null when Business Central has none to give.</summary>
        public static byte[] DownloadAppFromOnPremOrCloud(NavoDataClient oDataService, Extension extension, bool withSource)
        {
            var app = oDataService.TryGetRecord<ExtensionApp>(a => a.AppId == extension.AppId && a.Version == extension.Version);
            return string.IsNullOrEmpty(app?.Content) ? null : Convert.FromBase64String(app.Content);
        }

        /// <summary>Publishes and installs an app in Business Central.</summary>
        public static void UploadAppToOnPremOrCloud(NavoDataClient oDataService, Guid appId, byte[] app, string webServiceUrl, Version targetDllVersion, Form parent)
        {
            using (var client = new WebClient { Credentials = oDataService.Credentials ?? CredentialCache.DefaultCredentials })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.UploadString(oDataService.Url + "/ExtensionApps", "{\"AppId\":\"" + appId + "\",\"Content\":\"" + Convert.ToBase64String(app) + "\"}");
            }
        }
    }
}
