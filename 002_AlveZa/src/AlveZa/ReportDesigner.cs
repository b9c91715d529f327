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
            MainMenuStrip = new MenuStrip();
            var file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add(new ToolStripMenuItem("&Open...", null, (s, e) => OnCommand(OpenFile)) { ShortcutKeys = Keys.Control | Keys.O });
            file.DropDownItems.Add(new ToolStripMenuItem("&Save", null, (s, e) => OnPanel(p => SaveOperations.SaveDefault(p, this))) { ShortcutKeys = Keys.Control | Keys.S });
            file.DropDownItems.Add(new ToolStripMenuItem("Save &As...", null, (s, e) => OnPanel(p => SaveOperations.SaveAs(p, this, true))));
            file.DropDownItems.Add(new ToolStripMenuItem("Save &Custom Layout", null, (s, e) => OnPanel(p => SaveOperations.SaveCustom(p, this, false))));
            file.DropDownItems.Add(new ToolStripMenuItem("Save to &Business Central or NAV", null, (s, e) => OnPanel(p => SaveOperations.SaveObject(p, this, true, false, null))));
            file.DropDownItems.Add(new ToolStripMenuItem("&Preview Debug File", null, (s, e) => OnPanel(p => DebugBinFiles.PreviewBinLayout(p.Report))));
            file.DropDownItems.Add(new ToolStripMenuItem("Settings...", null, (s, e) => new SettingsDialog().ShowDialog(this)));
            MainMenuStrip.Items.Add(file);
            Controls.Add(MainMenuStrip);
            ListenForLauncher();
        }

        private void OnPanel(Action<XRDesignPanel> command)
        {
            var panel = mdiController.ActiveDesignPanel;
            if (panel != null)
                OnCommand(() => command(panel));
        }

        private void OnCommand(Action command)
        {
            try
            {
                command();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ExceptionHelper.ExtractMessage(ex), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void OpenFile()
        {
            using (var dlg = new OpenFileDialog { Filter = "Reports (*.txt;*.al;*.rdl;*.rdlc;*.docx;*.xlsx;*.json;*.bin;*.xml)|*.txt;*.al;*.rdl;*.rdlc;*.docx;*.xlsx;*.json;*.bin;*.xml" })
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    McpOpenReportFromFile(dlg.FileName);
        }

        public TreeView FieldList()
        {
            return fieldList;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The first argument is the program itself.
            Open(args.Skip(1).ToArray());
            pipeServer.Start();
            Splash.CloseSplash();
        }

        /// <summary>
        /// Opens what a command line names: with session=&lt;id&gt; the report the ERP client put in
        /// the designer package, else file=&lt;path&gt; (or a path alone), else a new report.
        /// </summary>
        private void Open(string[] commandLine)
        {
            var arguments = Parser.Parse(commandLine, false);
            string file, session;
            if (!arguments.TryGetValue("file", out file))
                file = arguments.Keys.FirstOrDefault(File.Exists);
            try
            {
                if (arguments.TryGetValue("session", out session) && !string.IsNullOrEmpty(session))
                    OpenDesignPackage(session);
                else if (file != null)
                    McpOpenReportFromFile(file);
                else
                    McpNewReport();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The report could not be opened.\n\n" + ExceptionHelper.ExtractMessage(ex), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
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
            report.UpdateSchema();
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

        /// <summary>
        /// Opens a report file by its kind: a NAV text object (.txt) or AL object (.al) with its
        /// layout, an RDL(C), Word or Excel layout, a JSON layout, a debug file (.bin) or a layout
        /// XML file.
        /// </summary>
        public void McpOpenReportFromFile(string filePath)
        {
            var file = new FileInfo(filePath);
            XtraReport report;
            switch (file.Extension.ToLowerInvariant())
            {
                case ".rdl":
                case ".rdlc":
                    report = OpenRdl(file);
                    break;
                case ".txt":
                case ".al":
                    report = OpenObject(file);
                    break;
                case ".docx":
                case ".xlsx":
                    bool isExcel = file.Extension.ToLowerInvariant() == ".xlsx";
                    string layout;
                    using (var stream = file.OpenRead())
                        layout = NavReportConvert.AlReportDefinition.ReadOfficeLayout(stream, isExcel);
                    if (layout == null)
                        throw new Exception("The file " + file.FullName + " holds no AlveZa layout.");
                    report = Decode(new EncodedReportDefinition(layout));
                    report.LoadType = isExcel ? XtraReport.ReportLoadType.XlsxFile : XtraReport.ReportLoadType.DocxFile;
                    report.NavCompatibility = Utils.NavCompatibility.BCCloud;
                    if (isExcel)
                        report.Xlsx = File.ReadAllBytes(file.FullName);
                    break;
                case ".json":
                    report = Decode(EncodedReportDefinition.Encode(JsonLayout.JsonToXml(File.ReadAllText(file.FullName))));
                    report.LoadType = XtraReport.ReportLoadType.New;
                    file = null;
                    break;
                case ".bin":
                    var bin = File.ReadAllText(file.FullName);
                    report = Decode(new EncodedReportDefinition((string)Newtonsoft.Json.Linq.JObject.Parse(bin).SelectToken("$..CurrReport$Definition")));
                    report.OriginalBinDefinition = bin;
                    report.LoadType = XtraReport.ReportLoadType.Bin;
                    break;
                default:
                    using (var stream = file.OpenRead())
                        report = XtraReport.FromStream(stream, true);
                    report.LoadType = XtraReport.ReportLoadType.New;
                    file = null;
                    break;
            }
            report.FileInfo = file;
            OpenReport(report);
        }

        private static XtraReport OpenRdl(FileInfo file)
        {
            var rdl = new RdlReport();
            rdl.Load(file);
            if (!rdl.IsAlveZaReport)
                throw new Exception("The file " + file.FullName + " holds no AlveZa layout.");
            var report = Decode(rdl.Definition);
            report.OriginalRdlDefinition = rdl.Rdl;
            report.LoadType = XtraReport.ReportLoadType.RdlFile;
            return report;
        }

        /// <summary>
        /// A report object with its layout: the first report of a NAV object file (converted to
        /// an AlveZa layout when it is not one yet), or an AL object and the RDLC or Word layout it
        /// names.
        /// </summary>
        private static XtraReport OpenObject(FileInfo file)
        {
            TextObject textObject;
            bool multiObjectFile = false;
            if (file.Extension.ToLowerInvariant() == ".al")
            {
                textObject = new TextObject(TalraRen.Utils.GetAll(file.FullName), file.FullName);
                textObject.LoadLayouts(file.FullName);
            }
            else
            {
                var objects = new ObjectStorage(file.FullName).TextObjects.Values;
                if (objects.Count == 0)
                    throw new Exception("The file " + file.FullName + " holds no report object.");
                textObject = objects.First();
                textObject.FileName = file.FullName;
                multiObjectFile = objects.Count > 1;
            }

            XtraReport report;
            if (textObject.IsAl && textObject.WordLayout != null)
            {
                using (var stream = new MemoryStream(textObject.WordLayout))
                    report = Decode(new EncodedReportDefinition(NavReportConvert.AlReportDefinition.ReadOfficeLayout(stream, false)));
            }
            else if (textObject.IsAl)
            {
                if (textObject.ReportType != TextObject.ReportTypes.ALVEZA)
                    throw new Exception("The AL object " + file.FullName + " names no RDLC or Word layout holding an AlveZa layout.");
                report = Decode(new EncodedReportDefinition(textObject.GetReportDefinitionBase64()));
            }
            else
            {
                // The table definitions the object's layout was made with, else the setting.
                var stored = textObject.GetReportDefinitionBase64();
                TableUtils.FieldTable fieldTable;
                string error = TableUtils.SetAndTestFieldWebServiceUrls((stored != null ? LayoutTableDefinitions(EncodedReportDefinition.Decode(stored)) : null) ?? SettingsHelper.GetTableDefinition(), out fieldTable);
                if (error != null)
                    throw new Exception(error);
                // An object not yet tagged with an AlveZa version targets the designer's one.
                textObject.TargetDllVersion = textObject.TargetDllVersion ?? SettingsHelper.GetDefaultTargetVersion();
                report = Decode(NavReportConvert.ReportDefinition.GetEncodedReportDefinition(textObject, fieldTable, null));
            }
            report.TextObject = textObject;
            report.OriginalTextDefinition = textObject.TextDefinition;
            report.ObjectNo = report.OriginalObjectNo = textObject.No;
            report.ObjectName = textObject.Name;
            report.MultiObjectFile = multiObjectFile;
            if (textObject.IsAl)
            {
                report.LoadType = XtraReport.ReportLoadType.ALFile;
                report.NavCompatibility = ExtensionHelper.GetNavCompatibility(file.Directory) ?? Utils.NavCompatibility.BCCloud;
            }
            else
            {
                report.LoadType = XtraReport.ReportLoadType.ObjectFile;
                report.NavCompatibility = textObject.TextDefinition.Contains("reporting/2008/01/reportdefinition") ? Utils.NavCompatibility.NAV2013 : Utils.NavCompatibility.NAV2017;
            }
            return report;
        }

        /// <summary>
        /// The report of a layout; its table definitions are the layout's own, or the ones it was
        /// converted with.
        /// </summary>
        private static XtraReport Decode(EncodedReportDefinition definition)
        {
            var report = XtraReportHelper.DecodeXtraReport(definition);
            if (string.IsNullOrEmpty(report.TableDefinitions))
                report.TableDefinitions = LayoutTableDefinitions(definition.XtraReportXml);
            return report;
        }

        /// <summary>The table definitions a layout names (TableDefinitions, or the converter's FieldWebServiceUrl); null for none.</summary>
        private static string LayoutTableDefinitions(string layoutXml)
        {
            var match = System.Text.RegularExpressions.Regex.Match(layoutXml, @"<XtraReportsLayoutSerializer[^>]* (TableDefinitions|FieldWebServiceUrl)=""(?<url>[^""]+)""");
            return match.Success ? WebUtility.HtmlDecode(match.Groups["url"].Value) : null;
        }

        /// <summary>
        /// Opens the report the ERP client put in the designer package (the exchange of 010) for a
        /// design session, holds the session's mutex while it is open, and tells the client when it
        /// is closed.
        /// </summary>
        private void OpenDesignPackage(string session)
        {
            var communicator = new DesignerCommunicator();
            communicator.LoadPackage();
            var package = communicator.DesignPackage;
            var report = Decode(new EncodedReportDefinition(package.Layout));
            report.Communicator = communicator;
            report.ConnectedMode = true;
            report.SessionId = session;
            report.ServerName = package.ServerName;
            report.Database = package.Database;
            report.ClientPath = package.ClientPath;
            report.ObjectNo = report.OriginalObjectNo = package.ObjectNumber;
            report.IsCustomLayout = package.IsCustomLayout;
            report.LoadType = package.IsCustomLayout ? XtraReport.ReportLoadType.ConnectedCustom : XtraReport.ReportLoadType.ConnectedObject;
            if (package.RtcClient != null && package.RtcClient.Exists)
                report.NavCompatibility = Utils.GetNavCompatibility(new Version(package.RtcClientVersion.FileMajorPart, package.RtcClientVersion.FileMinorPart));
            if (!string.IsNullOrEmpty(package.OData))
                report.TableDefinitions = package.OData;
            var mutex = new System.Threading.Mutex(false, "AlveZa.Designer." + session);
            communicator.StillDesigningSemaphore = true;
            var panel = OpenReport(report);
            panel.Disposed += (s, e) =>
            {
                communicator.CloseReport();
                mutex.Dispose();
            };
        }

        [System.Runtime.InteropServices.DllImport("user32")]
        private static extern int RegisterWindowMessage(string message);

        private int designReportMessage;
        private FileSystemWatcher launcherPackages;

        /// <summary>
        /// The launcher (006) writes its command line to %TEMP%\AlveZa.Designer.Launcher.&lt;pid&gt;
        /// and broadcasts WM_ALVEZA_DESIGNREPORT with its pid. Where there are no window messages
        /// (Mono), the designer watches for that file instead.
        /// </summary>
        private void ListenForLauncher()
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                designReportMessage = RegisterWindowMessage("WM_ALVEZA_DESIGNREPORT");
                return;
            }
            launcherPackages = new FileSystemWatcher(Path.GetTempPath(), "AlveZa.Designer.Launcher.*") { SynchronizingObject = this };
            // The file is made empty and then written; it is taken once it holds the command line.
            FileSystemEventHandler written = (s, e) =>
            {
                int launcher;
                if (int.TryParse(Path.GetExtension(e.Name).TrimStart('.'), out launcher) && e.Name == "AlveZa.Designer.Launcher." + launcher && new FileInfo(e.FullPath) is var file && file.Exists && file.Length > 0)
                    ClaimPackage(launcher);
            };
            launcherPackages.Created += written;
            launcherPackages.Changed += written;
            launcherPackages.EnableRaisingEvents = true;
        }

        protected override void WndProc(ref Message m)
        {
            if (designReportMessage != 0 && m.Msg == designReportMessage)
                ClaimPackage(m.WParam.ToInt32());
            base.WndProc(ref m);
        }

        /// <summary>
        /// Takes a launcher's package by renaming it to ...&lt;launcher pid&gt;.&lt;designer pid&gt;,
        /// which only one designer can do (the launcher reads the winner from that name), and
        /// opens what its command line names.
        /// </summary>
        private void ClaimPackage(int launcher)
        {
            var package = Path.Combine(Path.GetTempPath(), "AlveZa.Designer.Launcher." + launcher);
            var claimed = package + "." + System.Diagnostics.Process.GetCurrentProcess().Id;
            try
            {
                File.Move(package, claimed);
            }
            catch (IOException)
            {
                return;
            }
            Activate();
            Open(File.ReadAllLines(claimed).Skip(1).ToArray());
        }

        public void McpNewReport()
        {
            var report = XtraReportHelper.CreateNewReport(null);
            report.LoadType = XtraReport.ReportLoadType.New;
            OpenReport(report);
        }

        /// <summary>Opens the layout of a Business Central report, as its package hands it over (RDLC or Word).</summary>
        public void McpOpenReport(int id)
        {
            var oDataService = GetoDataService();
            if (oDataService == null)
                throw new Exception("Not connected to Business Central. Please configure the connection in Designer Settings.");
            var package = SaveOperations.GetBCPackage(oDataService, id);
            if (package == null)
                throw new Exception("Business Central has no layout for report " + id + ".");
            XtraReport report;
            if (package.PackageType == BCHelper.BCPackage.PackageTypeEnum.Rdlc)
                report = OpenRdlText(package.Layout);
            else
                using (var stream = new MemoryStream(Convert.FromBase64String(package.Layout)))
                    report = Decode(new EncodedReportDefinition(NavReportConvert.AlReportDefinition.ReadOfficeLayout(stream, false)));
            report.NavCompatibility = Utils.NavCompatibility.BCCloud;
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
