/*
 * Runs designer commands that arrive as a command name plus a JSON parameter object, and answers
 * each one with a JSON payload or an error code and message. Execute marshals every request onto
 * the owner control's thread. ExecuteOnUiThread collects warnings and reports activity, and
 * ExecuteCommand picks a handler by name. Most handlers follow one path: find the target panel
 * through DesignerMcpBridge, read parameters with the Get* helpers, find bands, controls or
 * records by name, change the report inside IComponentChangeService notifications (and sometimes a
 * designer transaction), then refresh the design surface. Every success goes through Ok, which
 * cleans and parses the serialized JSON. The only state shared across calls is the static cache of
 * downloaded extension app files.
 */
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraPrinting.BarCode.Native;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.UserDesigner;
using AlveZa;
using AlveZa.Designer.McpContracts;
using AlveZa.ServerHelpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using System.Xml;

namespace Designer.Mcp
{
    /// <summary>
    /// Executes MCP commands against the designer's reports on the designer's own UI thread.
    /// </summary>
    internal sealed partial class DesignerMcpCommandDispatcher
    {
        /// <summary>
        /// The control whose thread runs every command. Execute checks that it is still alive, and
        /// Invoke marshals work onto it. The open and save handlers also cast it to ReportDesigner
        /// or Form to reach host operations, and they answer "Designer host is unavailable" when
        /// the cast gives null.
        /// </summary>
        private readonly Control _uiThreadOwner;

        /// <summary>
        /// Maps section names to the band types used for them. The comparer ignores case, so
        /// "groupheader" and "GroupHeader" both select AlveZaGroupHeaderBand.
        /// </summary>
        private static readonly Dictionary<string, Type> SectionTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "Body", typeof(AlveZaBodyBand) },
            { "Header", typeof(AlveZaHeaderBand) },
            { "Footer", typeof(AlveZaFooterBand) },
            { "GroupHeader", typeof(AlveZaGroupHeaderBand) },
            { "GroupFooter", typeof(AlveZaGroupFooterBand) },
            { "TransHeader", typeof(AlveZaTransHeaderBand) },
            { "TransFooter", typeof(AlveZaTransFooterBand) },
        };

        public DesignerMcpCommandDispatcher(Control uiThreadOwner)
        {
            _uiThreadOwner = uiThreadOwner;
        }

        /// <summary>
        /// Can be called from any thread. A null or disposed owner gets an immediate
        /// NoDesignerRunning response. Otherwise Control.Invoke blocks the caller until
        /// ExecuteOnUiThread has finished on the owner's thread and then returns its response, so
        /// every report edit below runs on the thread that owns the designer controls.
        /// </summary>
        public DesignerCommandResponse Execute(DesignerCommandRequest request)
        {
            if (_uiThreadOwner == null || _uiThreadOwner.IsDisposed)
                return DesignerCommandResponse.Error("NoDesignerRunning", "The Designer window has closed.");

            return (DesignerCommandResponse)_uiThreadOwner.Invoke(new Func<DesignerCommandResponse>(() => ExecuteOnUiThread(request)));
        }

        /// <summary>
        /// Holds downloaded extension app files keyed by "appId|version" and is shared by every
        /// dispatcher instance in the process. DownloadAndDecodeExtension fills it. Nothing in this
        /// class removes entries, so a given app version is fetched at most once per process, apart
        /// from failed downloads, which throw before anything is stored.
        /// </summary>
        private static readonly Dictionary<string, byte[]> _extensionAppCache = new Dictionary<string, byte[]>();

        /// <summary>
        /// Wraps a single command so that warnings raised while it runs are attached to its
        /// response. Warnings is assigned only when at least one was captured; otherwise the
        /// response keeps whatever the handler set. The activity event fires after the capture
        /// scope is disposed and carries the final success flag and error message, so failed
        /// commands are reported as well as successful ones.
        /// </summary>
        private DesignerCommandResponse ExecuteOnUiThread(DesignerCommandRequest request)
        {
            DesignerCommandResponse response;
            using (DesignerMcpNotifications.CaptureScope capture = DesignerMcpNotifications.CaptureScope.Begin())
            {
                // ExecuteCommand turns handler exceptions into error responses, so this call
                // returns a response object instead of throwing. That lets the warning check and
                // the activity report below run for failures too.
                response = ExecuteCommand(request);
                if (capture.Warnings.Length > 0)
                    response.Warnings = capture.Warnings;
            }
            DesignerMcpBridge.Instance.RaiseActivity(request.Command, response.Success, response.ErrorMessage);
            return response;
        }

        /// <summary>
        /// Dispatch uses a C# string switch, so command names must match exactly, case included. An
        /// unknown name returns InternalError with the name echoed back. The catch block lets
        /// handlers throw instead of building errors by hand: JSON kind mismatches inside the Get*
        /// helpers, the ArgumentException from ResolveExtension, a bad Guid, or a failure inside Ok
        /// all come back as InternalError responses.
        /// </summary>
        private DesignerCommandResponse ExecuteCommand(DesignerCommandRequest request)
        {
            try
            {
                switch (request.Command)
                {
                    case "ListOpenReports":
                        return ListOpenReports();
                    case "DescribeLayout":
                        return DescribeLayout(request);

                    case "ListBands":
                        return ListBands(request);

                    case "ListTables":
                        return ListTables(request);
                    case "ListTableFields":
                        return ListTableFields(request);

                    case "ListFieldGroups":
                        return ListFieldGroups(request);
                    case "AddDataItem":
                        return AddDataItem(request);
                    case "SetDataItemTable":
                        return SetDataItemTable(request);
                    case "AddRootDataItem":
                        return AddRootDataItem(request);
                    case "AddNestedDataItem":
                        return AddNestedDataItem(request);

                    case "AddLabel":
                        return AddLabel(request);
                    case "AddTextBox":
                        return AddTextBox(request);
                    case "AddFieldCaptionLabel":
                        return AddFieldCaptionLabel(request);
                    case "AddPictureBox":
                        return AddPictureBox(request);
                    case "AddImage":
                        return AddImage(request);
                    case "AddShape":
                        return AddShape(request);
                    case "AddReportField":
                        return AddReportField(request);
                    case "AddBarcode":
                        return AddBarcode(request);
                    case "AddTable":
                        return AddTable(request);

                    case "AddSection":
                        return AddSection(request);

                    case "SetPageSetup":
                        return SetPageSetup(request);

                    case "ListProperties":
                        return ListProperties(request);
                    case "SetProperty":
                        return SetProperty(request);
                    case "SetPropertyOnControls":
                        return SetPropertyOnControls(request);
                    case "SetPropertyOnAllControls":
                        return SetPropertyOnAllControls(request);
                    case "SetEvenOddStyle":
                        return SetEvenOddStyle(request);

                    case "RemoveControl":
                        return RemoveControl(request);
                    case "MoveBand":
                        return MoveBand(request);

                    case "ListExtensions":
                        return ListExtensions();
                    case "ListReportDependencies":
                        return ListReportDependencies(request);
                    case "ListExtensionTables":
                        return ListExtensionTables(request);
                    case "DescribeExtensionTable":
                        return DescribeExtensionTable(request);

                    case "ListReports":
                        return ListReports();
                    case "ListCustomLayouts":
                        return ListCustomLayouts();
                    case "OpenReport":
                        return OpenReport(request);
                    case "OpenCustomLayout":
                        return OpenCustomLayout(request);
                    case "OpenReportFromFile":
                        return OpenReportFromFile(request);
                    case "NewReport":
                        return NewReport();
                    case "SaveReportToFile":
                        return SaveReportToFile(request);
                    case "SaveCustomLayout":
                        return SaveCustomLayout(request);
                    case "SaveReport":
                        return SaveReport(request);
                    case "CloseReport":
                        return CloseReport(request);

                    default:
                        return DesignerCommandResponse.Error("InternalError", "Unknown command: " + request.Command);
                }
            }
            catch (Exception ex)
            {
                // ex.ToString() includes the exception type, the message and the stack trace. This
                // is more detail than the ExceptionHelper.ExtractMessage text that the open and
                // save handlers return for their own caught errors.
                return DesignerCommandResponse.Error("InternalError", ex.ToString());
            }
        }

        /// <summary>
        /// Flattens the open designer panels known to the bridge into id, display name and an
        /// active flag, in the order the bridge lists them. An empty list serializes to an empty
        /// JSON array, not an error.
        /// </summary>
        private DesignerCommandResponse ListOpenReports()
        {
            IReadOnlyList<OpenReportInfo> panels = DesignerMcpBridge.Instance.ListOpenReports();
            var reports = panels.Select(r => new { id = r.Id, displayName = r.DisplayName, isActive = r.IsActive });
            return Ok(JsonSerializer.Serialize(reports));
        }

        /// <summary>
        /// Fails fast with InternalError when GetoDataService returns null, meaning no connection
        /// is configured. Otherwise it lists every extension from an unfiltered GetData call,
        /// projected to the four values that ResolveExtension later requires back: appId, appName,
        /// publisher and version.
        /// </summary>
        private DesignerCommandResponse ListExtensions()
        {
            NavoDataClient oDataService = ReportDesigner.GetoDataService();
            if (oDataService == null) return DesignerCommandResponse.Error("InternalError", "Not connected to Business Central. Please configure and test the connection in Designer Settings.");

            IEnumerable<Extension> extensions = oDataService.GetData<Extension>(null);
            var result = extensions.Select(e => new { appId = e.AppId, appName = e.AppName, publisher = e.Publisher, version = e.Version });
            return Ok(JsonSerializer.Serialize(result));
        }

        /// <summary>
        /// Returns report objects as id and name pairs; the id is what OpenReport takes. On a cloud
        /// production connection the bounds are strict, so ids 50000 and 100000 are left out and
        /// 50001 through 99999 are kept.
        /// </summary>
        private DesignerCommandResponse ListReports()
        {
            NavoDataClient oDataService = ReportDesigner.GetoDataService();
            if (oDataService == null) return DesignerCommandResponse.Error("InternalError", "Not connected to Business Central. Please configure and test the connection in Designer Settings.");

            // Extension-report ID range on cloud, every report on-prem.
            List<NavoDataTypes.AlObject> reports = oDataService.IsCloudProduction
                ? oDataService.GetData<NavoDataTypes.AlObject>(x => x.Id > 50000 && x.Id < 100000 && x.Type == "Report").ToList()
                : oDataService.GetData<NavoDataTypes.AlObject>(x => x.Type == "Report").ToList();
            var result = reports.Select(r => new { id = r.Id, name = r.Name });
            return Ok(JsonSerializer.Serialize(result));
        }

        /// <summary>
        /// Projects each layout to the values OpenCustomLayout needs (reportId and code), plus its
        /// description and type. Layouts whose description starts with the preview prefix in the
        /// filter are dropped. isDisconnected is true when either the report name or the base64
        /// layout text is null or empty, so a layout with content but no report name is still
        /// flagged.
        /// </summary>
        private DesignerCommandResponse ListCustomLayouts()
        {
            NavoDataClient oDataService = ReportDesigner.GetoDataService();
            if (oDataService == null) return DesignerCommandResponse.Error("InternalError", "Not connected to Business Central. Please configure and test the connection in Designer Settings.");

            IEnumerable<Layout> layouts = oDataService.GetData<Layout>(null).Where(l => !l.Description.StartsWith("AlveZa BC preview"));
            var result = layouts.Select(l => new { reportId = l.ReportId, reportName = l.ReportName, code = l.Code, description = l.Description, layoutType = l.LayoutType, isDisconnected = string.IsNullOrEmpty(l.ReportName) || string.IsNullOrEmpty(l.Base64Layout) });
            return Ok(JsonSerializer.Serialize(result));
        }

        /// <summary>
        /// GetInt returns 0 when "id" is absent, so a missing id and an explicit 0 both fail the
        /// check below. Host failures while opening are reduced to ExtractMessage text instead of a
        /// stack trace, and success echoes the id with opened set to true.
        /// </summary>
        private DesignerCommandResponse OpenReport(DesignerCommandRequest request)
        {
            int id = GetInt(request.Parameters, "id", 0);
            if (id == 0)
                return DesignerCommandResponse.Error("InternalError", "Pass id, as returned by list_reports.");

            ReportDesigner designerForm = _uiThreadOwner as ReportDesigner;
            if (designerForm == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host is unavailable.");

            try
            {
                designerForm.McpOpenReport(id);
            }
            catch (Exception ex)
            {
                return DesignerCommandResponse.Error("InternalError", AlveZa.ExceptionHelper.ExtractMessage(ex));
            }
            return Ok(JsonSerializer.Serialize(new { id, opened = true }));
        }

        /// <summary>
        /// reportId is required, while code may be absent; in that case null is passed to
        /// McpOpenCustomLayout and echoed back as JSON null in the response.
        /// </summary>
        private DesignerCommandResponse OpenCustomLayout(DesignerCommandRequest request)
        {
            int reportId = GetInt(request.Parameters, "reportId", 0);
            if (reportId == 0)
                return DesignerCommandResponse.Error("InternalError", "Pass reportId, as returned by list_custom_layouts.");

            string code = GetString(request.Parameters, "code");

            ReportDesigner designerForm = _uiThreadOwner as ReportDesigner;
            if (designerForm == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host is unavailable.");

            try
            {
                designerForm.McpOpenCustomLayout(reportId, code);
            }
            catch (Exception ex)
            {
                return DesignerCommandResponse.Error("InternalError", AlveZa.ExceptionHelper.ExtractMessage(ex));
            }
            return Ok(JsonSerializer.Serialize(new { reportId, code, opened = true }));
        }

        /// <summary>
        /// The path is passed unchanged to McpOpenReportFromFile. Only a null or empty value is
        /// rejected here; whether the file exists is left to the host call, whose exception becomes
        /// an InternalError response.
        /// </summary>
        private DesignerCommandResponse OpenReportFromFile(DesignerCommandRequest request)
        {
            string filePath = GetString(request.Parameters, "filePath");
            if (string.IsNullOrEmpty(filePath))
                return DesignerCommandResponse.Error("InternalError", "Pass filePath.");

            ReportDesigner designerForm = _uiThreadOwner as ReportDesigner;
            if (designerForm == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host is unavailable.");

            try
            {
                designerForm.McpOpenReportFromFile(filePath);
            }
            catch (Exception ex)
            {
                return DesignerCommandResponse.Error("InternalError", AlveZa.ExceptionHelper.ExtractMessage(ex));
            }
            return Ok(JsonSerializer.Serialize(new { filePath, opened = true }));
        }

        /// <summary>
        /// Takes no parameters. It only needs the owner to be a ReportDesigner, and it reports
        /// created=true once McpNewReport returns without throwing.
        /// </summary>
        private DesignerCommandResponse NewReport()
        {
            ReportDesigner designerForm = _uiThreadOwner as ReportDesigner;
            if (designerForm == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host is unavailable.");

            try
            {
                designerForm.McpNewReport();
            }
            catch (Exception ex)
            {
                return DesignerCommandResponse.Error("InternalError", AlveZa.ExceptionHelper.ExtractMessage(ex));
            }
            return Ok(JsonSerializer.Serialize(new { created = true }));
        }

        /// <summary>
        /// The path check comes first, then the panel lookup, then the host check. A request with
        /// no path therefore reports the missing path even when no report is open. The resolved
        /// panel is passed explicitly, so the file is written from the targeted report, not
        /// necessarily the active one.
        /// </summary>
        private DesignerCommandResponse SaveReportToFile(DesignerCommandRequest request)
        {
            string filePath = GetString(request.Parameters, "filePath");
            if (string.IsNullOrEmpty(filePath))
                return DesignerCommandResponse.Error("InternalError", "Pass filePath.");

            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            ReportDesigner designerForm = _uiThreadOwner as ReportDesigner;
            if (designerForm == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host is unavailable.");

            try
            {
                designerForm.McpSaveReportToFile(panel, filePath);
            }
            catch (Exception ex)
            {
                return DesignerCommandResponse.Error("InternalError", AlveZa.ExceptionHelper.ExtractMessage(ex));
            }
            return Ok(JsonSerializer.Serialize(new { filePath, saved = true }));
        }

        /// <summary>
        /// activate defaults to false and is used only on the custom-layout path. A report flagged
        /// IsDisconnectedCustomLayout is saved through SaveDefault, and activate is then ignored
        /// but still echoed. The returned code is read after saving, so it reflects any package the
        /// save attached, and it is null when the report has no BCPackage.
        /// </summary>
        private DesignerCommandResponse SaveCustomLayout(DesignerCommandRequest request)
        {
            bool activate = GetBool(request.Parameters, "activate", false);

            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            Form designerForm = _uiThreadOwner as Form;
            if (designerForm == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host is unavailable.");

            try
            {
                if (panel.Report.IsDisconnectedCustomLayout)
                    SaveOperations.SaveDefault(panel, designerForm);
                else
                    SaveOperations.SaveCustom(panel, designerForm, activate);
            }
            catch (Exception ex)
            {
                return DesignerCommandResponse.Error("InternalError", AlveZa.ExceptionHelper.ExtractMessage(ex));
            }
            return Ok(JsonSerializer.Serialize(new { activate, code = panel.Report.BCPackage?.Code }));
        }

        /// <summary>
        /// Saves the targeted report through SaveDefault with the owner as the parent form.
        /// fileName is read after the save and serializes as null when the report has no FileInfo.
        /// </summary>
        private DesignerCommandResponse SaveReport(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            Form designerForm = _uiThreadOwner as Form;
            if (designerForm == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host is unavailable.");

            try
            {
                SaveOperations.SaveDefault(panel, designerForm);
            }
            catch (Exception ex)
            {
                return DesignerCommandResponse.Error("InternalError", AlveZa.ExceptionHelper.ExtractMessage(ex));
            }
            return Ok(JsonSerializer.Serialize(new { saved = true, fileName = panel.Report.FileInfo?.FullName }));
        }

        /// <summary>
        /// Closes the targeted panel without asking to save, because the dirty state is cleared
        /// before the close command runs; unsaved edits in that panel are discarded.
        /// </summary>
        private DesignerCommandResponse CloseReport(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            // Clear the dirty state so closing does not prompt to save.
            panel.ReportState = ReportState.None;
            panel.ExecCommand(ReportCommand.Close);

            return Ok(JsonSerializer.Serialize(new { closed = true }));
        }

        /// <summary>
        /// Lists the report's own extension first with kind "self", then each dependency with kind
        /// "dependency". Either part can be missing (no TextObject, no ReportExtension, or a null
        /// dependency list), and a report with neither returns an empty array.
        /// </summary>
        private DesignerCommandResponse ListReportDependencies(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            var result = new List<object>();

            Extension reportExtension = panel.Report.TextObject?.ReportExtension;
            if (reportExtension != null)
                result.Add(new { appId = reportExtension.AppId, appName = reportExtension.AppName, publisher = reportExtension.Publisher, version = reportExtension.Version, kind = "self" });

            List<Extension> dependencies = panel.Report.GetDependencies();
            if (dependencies != null)
            {
                foreach (Extension d in dependencies)
                    result.Add(new { appId = d.AppId, appName = d.AppName, publisher = d.Publisher, version = d.Version, kind = "dependency" });
            }

            return Ok(JsonSerializer.Serialize(result));
        }

        /// <summary>
        /// ResolveExtension throws when any of the four identifying values is missing; the
        /// exception becomes InternalError through the dispatcher's catch. The app file comes from
        /// the shared cache when the same appId and version were fetched before in this process.
        /// </summary>
        private DesignerCommandResponse ListExtensionTables(DesignerCommandRequest request)
        {
            NavoDataClient oDataService = ReportDesigner.GetoDataService();
            if (oDataService == null) return DesignerCommandResponse.Error("InternalError", "Not connected to Business Central. Please configure and test the connection in Designer Settings.");

            Extension extension = ResolveExtension(request.Parameters);
            byte[] appFile = DownloadAndDecodeExtension(oDataService, extension);
            IEnumerable<AppFileManagement.AlObjectSymbol> tables = AppFileManagement.GetTables(appFile);
            var result = tables.Select(t => new { id = t.Id, name = t.Name, kind = t.Kind });
            return Ok(JsonSerializer.Serialize(result));
        }

        /// <summary>
        /// Requires a non-zero id and a non-empty name, while objectType defaults to "table". The
        /// parameter checks run before the download, so bad input costs no network call. A null
        /// source from GetAlObjectSource becomes an error that names the object and the extension.
        /// </summary>
        private DesignerCommandResponse DescribeExtensionTable(DesignerCommandRequest request)
        {
            JsonElement p = request.Parameters;
            NavoDataClient oDataService = ReportDesigner.GetoDataService();
            if (oDataService == null) return DesignerCommandResponse.Error("InternalError", "Not connected to Business Central. Please configure and test the connection in Designer Settings.");

            int id = GetInt(p, "id", 0);
            string name = GetString(p, "name");
            string objectType = GetString(p, "objectType") ?? "table";
            if (id == 0 || string.IsNullOrEmpty(name))
                return DesignerCommandResponse.Error("InternalError", "Pass id and name (as returned by list_extension_tables).");

            Extension extension = ResolveExtension(p);
            byte[] appFile = DownloadAndDecodeExtension(oDataService, extension);
            string source = AppFileManagement.GetAlObjectSource(appFile, objectType, id, name);
            if (source == null)
                return DesignerCommandResponse.Error("InternalError", $"Could not find the AL source for {objectType} {id} \"{name}\" in extension {extension.AppName}. It may have been compiled with ShowMyCode=false.");

            return Ok(JsonSerializer.Serialize(new { source }));
        }

        /// <summary>
        /// Rebuilds an Extension from the four values that list_extensions and
        /// list_report_dependencies return. Any missing value throws ArgumentException, and an
        /// appId that is not a valid GUID makes Guid.Parse throw FormatException; both reach the
        /// caller as InternalError responses.
        /// </summary>
        private static Extension ResolveExtension(JsonElement parameters)
        {
            string appId = GetString(parameters, "appId");
            string appName = GetString(parameters, "appName");
            string publisher = GetString(parameters, "publisher");
            string version = GetString(parameters, "version");

            if (string.IsNullOrEmpty(appId) || string.IsNullOrEmpty(appName) || string.IsNullOrEmpty(publisher) || string.IsNullOrEmpty(version))
                throw new ArgumentException("Pass appId, appName, publisher and version - as returned by list_extensions or list_report_dependencies.");

            return new Extension(appName, Guid.Parse(appId), publisher, version);
        }

        /// <summary>
        /// Downloads an extension's app file (converted on cloud) and caches it per appId+version
        /// so repeated calls against the same extension skip the download.
        /// </summary>
        private static byte[] DownloadAndDecodeExtension(NavoDataClient oDataService, Extension extension)
        {
            string cacheKey = extension.AppId + "|" + extension.Version;
            if (_extensionAppCache.TryGetValue(cacheKey, out byte[] cached))
                return cached;

            byte[] appFile = ReportDesigner.DownloadAppFromOnPremOrCloud(oDataService, extension, true);
            // A null download throws before anything is cached, so a later call tries the download
            // again instead of getting a stored failure.
            if (appFile == null)
                throw new Exception($"Could not download extension {extension.AppName} - it may have been compiled with ShowMyCode=false.");

            if (oDataService.IsCloudProduction)
                appFile = AlCompiler.GenerateApp.ConvertZipToApp(appFile, extension.AppId, extension.Version, false);

            _extensionAppCache[cacheKey] = appFile;
            return appFile;
        }

        /// <summary>
        /// Serializes the whole report to layout XML bytes, loads them into an XmlDocument and
        /// converts that to JSON with XmlToJsonSafe and an empty dictionary. The result is passed
        /// to Ok as raw JSON text, not re-serialized through JsonSerializer.
        /// </summary>
        private DesignerCommandResponse DescribeLayout(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            byte[] bytes = AlveZa.ServerHelpers.XtraReportHelper.GetXmlBytes(panel.Report);
            XmlDocument xmlDoc = new XmlDocument();
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                xmlDoc.Load(ms);
            }

            string json = AlveZa.JsonLayout.XmlToJsonSafe(xmlDoc, new Dictionary<string, string>());
            return Ok(json);
        }

        /// <summary>
        /// Bands come first in depth-first order with their nesting depth, followed by the report's
        /// records with depth -1. Records are not bands, and the -1 separates them from top-level
        /// bands at depth 0. Each record entry also carries its DataItemLinkReference so the caller
        /// can see which data item it hangs under.
        /// </summary>
        private DesignerCommandResponse ListBands(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            var result = new List<object>();
            CollectBands(panel.Report.Bands, 0, result);

            foreach (XtraReport.AlveZaRecord record in panel.Report.Records)
                result.Add(new { name = record.Name, type = "AlveZaRecord", depth = -1, dataItemLink = record.DataItemLinkReference });

            return Ok(JsonSerializer.Serialize(result));
        }

        /// <summary>
        /// A null table list means the report's data connection is not available, which is reported
        /// differently from an empty list; an empty list serializes to [].
        /// </summary>
        private DesignerCommandResponse ListTables(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            List<AlveZa.TableUtils.NavTable> tables = panel.Report.GetNavTableList();
            if (tables == null)
                return DesignerCommandResponse.Error("InternalError", "The report's data connection is not available.");

            var result = tables.Select(t => new { tableNo = t.TableNo, tableName = t.TableName });
            return Ok(JsonSerializer.Serialize(result));
        }

        /// <summary>
        /// ResolveTableNo returns 0 when neither a numeric tableNo nor a known tableName is given.
        /// A null field list for a resolved number is reported as an unknown table.
        /// </summary>
        private DesignerCommandResponse ListTableFields(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            int tableNo = ResolveTableNo(panel.Report, request.Parameters);
            if (tableNo == 0)
                return DesignerCommandResponse.Error("UnknownTable", "Pass tableNo or a resolvable tableName.");

            List<AlveZa.TableUtils.NavField> fields = panel.Report.GetNavFieldList(tableNo);
            if (fields == null)
                return DesignerCommandResponse.Error("UnknownTable", "No such table: " + tableNo);

            // The table list is used only to turn relation table numbers into names. A missing
            // list falls back to an empty dictionary, so relationTableName is then null for every
            // field and the command does not fail.
            List<AlveZa.TableUtils.NavTable> tableList = panel.Report.GetNavTableList() ?? new List<AlveZa.TableUtils.NavTable>();
            var tableNamesByNo = tableList.ToDictionary(t => t.TableNo, t => t.TableName);

            var result = fields.Select(f => new
            {
                no = f.FieldNo,
                fieldName = f.FieldName,
                type = f.Type,
                @class = f.Class,
                relationTableNo = f.RelationTableNo,
                relationTableName = f.RelationTableNo.HasValue && tableNamesByNo.TryGetValue(f.RelationTableNo.Value, out var relationTableName) ? relationTableName : null,
                relationFieldNo = f.RelationFieldNo,
                optionString = f.OptionString,
                decimalPlaces = f.DecimalPlaces
            });
            return Ok(JsonSerializer.Serialize(result));
        }

        /// <summary>
        /// Fields count as address field groups when their ExternalName ends with "Address",
        /// ignoring case. For example "BillToAddress" is included, while "Address2" is left out
        /// because it does not end with the suffix. Fields without an ExternalName are skipped.
        /// </summary>
        private DesignerCommandResponse ListFieldGroups(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            int tableNo = ResolveTableNo(panel.Report, request.Parameters);
            if (tableNo == 0)
                return DesignerCommandResponse.Error("UnknownTable", "Pass tableNo or a resolvable tableName.");

            List<AlveZa.TableUtils.NavField> fields = panel.Report.GetNavFieldList(tableNo);
            if (fields == null)
                return DesignerCommandResponse.Error("UnknownTable", "No such table: " + tableNo);

            var fieldGroups = fields
                .Where(f => f.ExternalName != null && f.ExternalName.EndsWith("Address", StringComparison.OrdinalIgnoreCase))
                .Select(f => new { no = f.FieldNo, fieldName = f.FieldName, externalName = f.ExternalName });
            return Ok(JsonSerializer.Serialize(fieldGroups));
        }

        private DesignerCommandResponse SetDataItemTable(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            JsonElement p = request.Parameters;
            string bandId = GetString(p, "bandId");

            // The table must appear in the report's table list, not just resolve to a number. A
            // numeric tableNo that the list lacks is rejected with the same UnknownTable message
            // as an unresolvable name.
            List<AlveZa.TableUtils.NavTable> tables = panel.Report.GetNavTableList();
            int tableNo = ResolveTableNo(panel.Report, p);
            AlveZa.TableUtils.NavTable table = tables?.FirstOrDefault(t => t.TableNo == tableNo);
            if (table == null)
                return DesignerCommandResponse.Error("UnknownTable", "Pass tableNo or a resolvable tableName.");

            // FindBand matches any band name. The cast then rejects non-data-item bands, so naming
            // a header band returns BandNotFound even though the band exists.
            AlveZaDataItemBand dataItemBand = FindBand(panel.Report, bandId) as AlveZaDataItemBand;
            if (dataItemBand == null)
                return DesignerCommandResponse.Error("BandNotFound", "No data item band found with name: " + bandId);

            IComponentChangeService changeService = (IComponentChangeService)panel.GetService(typeof(IComponentChangeService));
            if (changeService == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host services are unavailable.");

            // The property change is wrapped in changing and changed notifications so the designer
            // host learns of an edit made through code. This is how designer undo and the modified
            // state see it.
            PropertyDescriptor prop = TypeDescriptor.GetProperties(dataItemBand)["DataItemTable"];
            changeService.OnComponentChanging(dataItemBand, prop);
            // The binding is stored as "Table" plus the number, so table 18 is written as
            // "Table18", not as the table's name.
            dataItemBand.DataItemTable = "Table" + table.TableNo;
            changeService.OnComponentChanged(dataItemBand, prop, null, null);

            // The schema refresh, the report view update and the surface invalidation run after
            // the change notification, in the same order the other data item commands use. A
            // missing IDesignerHost only skips the view update.
            panel.Report.UpdateSchema();

            IDesignerHost host = (IDesignerHost)panel.GetService(typeof(IDesignerHost));
            if (host != null)
                DevExpress.XtraReports.Design.AlveZaReportDesigner.AlveZaUpdateReportView(host);
            panel.AlveZaInvalidateDesignSurface();

            return Ok(JsonSerializer.Serialize(new { bandName = dataItemBand.Name, tableNo = table.TableNo, tableName = table.TableName }));
        }

        /// <summary>
        /// Creates the first top-level data item band bound to the resolved table, inside a single
        /// designer transaction, and then refreshes schema and view.
        /// </summary>
        private DesignerCommandResponse AddRootDataItem(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            JsonElement p = request.Parameters;

            List<AlveZa.TableUtils.NavTable> tables = panel.Report.GetNavTableList();
            int tableNo = ResolveTableNo(panel.Report, p);
            AlveZa.TableUtils.NavTable table = tables?.FirstOrDefault(t => t.TableNo == tableNo);
            if (table == null)
                return DesignerCommandResponse.Error("UnknownTable", "Pass tableNo or a resolvable tableName.");

            // Only the report's own Bands collection is checked. Data item bands nested below
            // other bands do not count, so any top-level AlveZaDataItemBand blocks a second root.
            if (panel.Report.Bands.OfType<AlveZaDataItemBand>().Any())
                return DesignerCommandResponse.Error("InternalError", "The report already has a root data item; use set_data_item_table to rebind it instead.");

            IDesignerHost host = (IDesignerHost)panel.GetService(typeof(IDesignerHost));
            IComponentChangeService changeService = (IComponentChangeService)panel.GetService(typeof(IComponentChangeService));
            if (host == null || changeService == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host services are unavailable.");

            AlveZaDataItemBand rootBand;
            // The transaction groups creation, insertion and property setup into one designer
            // operation. Disposing it without reaching Commit (for example after an exception)
            // cancels it instead of committing.
            using (DesignerTransaction tr = host.CreateTransaction("Add root data item"))
            {
                rootBand = (AlveZaDataItemBand)host.CreateComponent(typeof(AlveZaDataItemBand));

                PropertyDescriptor bandsProp = TypeDescriptor.GetProperties(panel.Report)["Bands"];
                changeService.OnComponentChanging(panel.Report, bandsProp);
                panel.Report.Bands.Add(rootBand);
                // The band is added before its Id is taken, then it gets the report's current
                // maximum id plus one; with a highest existing id of 7 the new band gets 8.
                rootBand.Id = panel.Report.AlveZaGetMaxId() + 1;
                // A locked dataset makes the new band virtual and leaves DataSetChanged untouched.
                // An unlocked dataset marks the dataset changed instead.
                rootBand.IsVirtual = panel.Report.IsDatasetLocked;
                if (!panel.Report.IsDatasetLocked)
                    panel.Report.DataSetChanged = true;
                // DataItemId comes from the table name; if CreateValidId throws, the exception is
                // swallowed and the band keeps its default DataItemId.
                try { rootBand.DataItemId = AlveZa.Utils.CreateValidId(table.TableName); } catch { }
                rootBand.DataItemTable = "Table" + table.TableNo;
                changeService.OnComponentChanged(panel.Report, bandsProp, null, null);

                tr.Commit();
            }

            // The schema refresh and view update run after the transaction commits, so they see
            // the finished band.
            panel.Report.UpdateSchema();

            DevExpress.XtraReports.Design.AlveZaReportDesigner.AlveZaUpdateReportView(host);
            panel.AlveZaInvalidateDesignSurface();

            return Ok(JsonSerializer.Serialize(new { bandName = rootBand.Name, tableNo = table.TableNo, tableName = table.TableName }));
        }

        /// <summary>
        /// Adds a data item band under an existing data item band. The parent must be an
        /// AlveZaDataItemBand; any other band, or a record, is rejected. The parent is checked
        /// before the table, so a bad parent name is reported even when the table is also wrong.
        /// </summary>
        private DesignerCommandResponse AddNestedDataItem(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            JsonElement p = request.Parameters;
            string parentDataItemName = GetString(p, "parentDataItemName");
            if (string.IsNullOrEmpty(parentDataItemName))
                return DesignerCommandResponse.Error("InternalError", "parentDataItemName is required.");

            AlveZaDataItemBand parentBand = FindBand(panel.Report, parentDataItemName) as AlveZaDataItemBand;
            if (parentBand == null)
                return DesignerCommandResponse.Error("BandNotFound", "No data item band found with name: " + parentDataItemName);

            List<AlveZa.TableUtils.NavTable> tables = panel.Report.GetNavTableList();
            int tableNo = ResolveTableNo(panel.Report, p);
            AlveZa.TableUtils.NavTable table = tables?.FirstOrDefault(t => t.TableNo == tableNo);
            if (table == null)
                return DesignerCommandResponse.Error("UnknownTable", "Pass tableNo or a resolvable tableName.");

            string dataItemLink = GetString(p, "dataItemLink");

            IDesignerHost host = (IDesignerHost)panel.GetService(typeof(IDesignerHost));
            IComponentChangeService changeService = (IComponentChangeService)panel.GetService(typeof(IComponentChangeService));
            if (host == null || changeService == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host services are unavailable.");

            AlveZaDataItemBand nestedBand;
            using (DesignerTransaction tr = host.CreateTransaction("Add nested data item"))
            {
                nestedBand = (AlveZaDataItemBand)host.CreateComponent(typeof(AlveZaDataItemBand));

                // The notifications name the parent band's Bands collection, not the report's,
                // because that is the collection being changed.
                PropertyDescriptor bandsProp = TypeDescriptor.GetProperties(parentBand)["Bands"];
                changeService.OnComponentChanging(parentBand, bandsProp);
                parentBand.Bands.Add(nestedBand);
                nestedBand.Id = panel.Report.AlveZaGetMaxId() + 1;
                nestedBand.IsVirtual = panel.Report.IsDatasetLocked;
                if (!panel.Report.IsDatasetLocked)
                    panel.Report.DataSetChanged = true;
                try { nestedBand.DataItemId = AlveZa.Utils.CreateValidId(table.TableName); } catch { }
                // An empty or missing dataItemLink leaves the band's link at its default. A given
                // link is normalized so identifiers that need quoting are quoted.
                if (!string.IsNullOrEmpty(dataItemLink))
                    nestedBand.DataItemLink = NormalizeDataItemLink(dataItemLink);
                nestedBand.DataItemTable = "Table" + table.TableNo;
                changeService.OnComponentChanged(parentBand, bandsProp, null, null);

                tr.Commit();
            }

            panel.Report.UpdateSchema();

            DevExpress.XtraReports.Design.AlveZaReportDesigner.AlveZaUpdateReportView(host);
            panel.AlveZaInvalidateDesignSurface();

            return Ok(JsonSerializer.Serialize(new { bandName = nestedBand.Name, tableNo = table.TableNo, tableName = table.TableName, dataItemLink = nestedBand.DataItemLink }));
        }

        // Adds a record (not a band) bound to the table, linked to an existing parent data item.
        private DesignerCommandResponse AddDataItem(DesignerCommandRequest request)
        {
            // The table is checked before the parent name. The parent may be a data item band or
            // another record, because FindDataItemTableNo searches both. Unlike the band commands
            // there is no designer transaction, and CreateValidId is not wrapped here, so a
            // failure while naming the record becomes an InternalError response before anything is
            // added.
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            JsonElement p = request.Parameters;

            List<AlveZa.TableUtils.NavTable> tables = panel.Report.GetNavTableList();
            int tableNo = ResolveTableNo(panel.Report, p);
            AlveZa.TableUtils.NavTable table = tables?.FirstOrDefault(t => t.TableNo == tableNo);
            if (table == null)
                return DesignerCommandResponse.Error("UnknownTable", "Pass tableNo or a resolvable tableName.");

            string parentDataItemName = GetString(p, "parentDataItemName");
            if (string.IsNullOrEmpty(parentDataItemName))
                return DesignerCommandResponse.Error("InternalError", "parentDataItemName is required.");

            // A nonexistent parent fails rather than adding an unattached record.
            if (FindDataItemTableNo(panel.Report, parentDataItemName) == null)
                return DesignerCommandResponse.Error("BandNotFound", "No data item found with name: " + parentDataItemName);

            IComponentChangeService changeService = (IComponentChangeService)panel.GetService(typeof(IComponentChangeService));
            if (changeService == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host services are unavailable.");

            string dataItemLink = GetString(p, "dataItemLink");

            // The record is fully configured before it is added to Records, so the collection
            // change notification covers a complete record.
            XtraReport.AlveZaRecord newRecord = new XtraReport.AlveZaRecord(panel.Report);
            newRecord.Name = AlveZa.Utils.CreateValidId(table.TableName);
            // Unlike band data items, which store "Table" plus the number, a record stores the
            // table's name.
            newRecord.Table = table.TableName;
            if (!string.IsNullOrEmpty(dataItemLink))
                newRecord.DataItemLink = NormalizeDataItemLink(dataItemLink);
            // The parent name is stored as passed, with the caller's casing. The parent lookup
            // ignores case, so this string may differ in case from the parent's actual name.
            newRecord.DataItemLinkReference = parentDataItemName;

            PropertyDescriptor recordsProp = TypeDescriptor.GetProperties(panel.Report)["Records"];
            changeService.OnComponentChanging(panel.Report, recordsProp);
            panel.Report.Records.Add(newRecord);
            changeService.OnComponentChanged(panel.Report, recordsProp, null, null);

            panel.Report.UpdateSchema();

            IDesignerHost host = (IDesignerHost)panel.GetService(typeof(IDesignerHost));
            if (host != null)
                DevExpress.XtraReports.Design.AlveZaReportDesigner.AlveZaUpdateReportView(host);
            panel.AlveZaInvalidateDesignSurface();

            return Ok(JsonSerializer.Serialize(new { bandName = newRecord.Name, tableNo = table.TableNo, tableName = table.TableName, dataItemLink = newRecord.DataItemLink }));
        }

        /// <summary>
        /// Adds a static-caption label at the given location. Size defaults to the measured size of
        /// the caption text in the label's font, and the band grows to fit. A missing text becomes
        /// an empty caption, and its default width is then measured from a single space.
        /// </summary>
        private DesignerCommandResponse AddLabel(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            JsonElement p = request.Parameters;
            string bandName = GetString(p, "bandId");
            string text = GetString(p, "text") ?? string.Empty;
            float locationX = GetFloat(p, "location", "x", 0f);
            float locationY = GetFloat(p, "location", "y", 0f);

            Band band = FindBand(panel.Report, bandName);
            if (band == null)
                return DesignerCommandResponse.Error("BandNotFound", "No band found with name: " + bandName);

            IDesignerHost host = (IDesignerHost)panel.GetService(typeof(IDesignerHost));
            IComponentChangeService changeService = (IComponentChangeService)panel.GetService(typeof(IComponentChangeService));
            if (host == null || changeService == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host services are unavailable.");

            AlveZaLabel label = (AlveZaLabel)host.CreateComponent(typeof(AlveZaLabel));
            PropertyDescriptor controlsProp = TypeDescriptor.GetProperties(band)["Controls"];
            changeService.OnComponentChanging(band, controlsProp);
            // The label joins the band before caption, location and size are set, and all of it
            // happens between the band's Controls changing and changed notifications, so the
            // designer sees one change to the band.
            band.Controls.Add(label);
            label.Caption = text;

            // The default width is measured in pixels and converted to tenths of a millimetre. A
            // caption 80 px wide gives 80 × 2.6458333 ≈ 211.7. An explicit size.width or
            // size.height in the parameters replaces the measured value.
            float width = GetFloat(p, "size", "width", MeasureTextWidthTenthsOfMm(text, label.Font));
            float height = GetFloat(p, "size", "height", MeasureLineHeightTenthsOfMm(label.Font));
            label.LocationFloat = new PointFloat(locationX, locationY);
            label.SizeF = new SizeF(width, height);
            changeService.OnComponentChanged(band, controlsProp, null, null);

            // The band's bottom is checked against the control's bottom edge (Y plus height). The
            // band only ever grows, so moving controls up never shrinks it.
            GrowBandToFit(band, locationY + height, changeService);

            panel.AlveZaInvalidateDesignSurface();
            return Ok(JsonSerializer.Serialize(new { name = label.Name, locationX = label.LocationFloat.X, locationY = label.LocationFloat.Y, width = label.SizeF.Width, height = label.SizeF.Height }));
        }

        /// <summary>
        /// Binds a text box to a field of a named data item band or record. The band, the data item
        /// and the field are all validated before anything is created, so a bad name leaves the
        /// report unchanged.
        /// </summary>
        private DesignerCommandResponse AddTextBox(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            JsonElement p = request.Parameters;
            string bandName = GetString(p, "bandId");
            string dataItemName = GetString(p, "dataItemName");
            string fieldName = GetString(p, "fieldName");
            float locationX = GetFloat(p, "location", "x", 0f);
            float locationY = GetFloat(p, "location", "y", 0f);

            Band band = FindBand(panel.Report, bandName);
            if (band == null)
                return DesignerCommandResponse.Error("BandNotFound", "No band found with name: " + bandName);

            int? tableNo = FindDataItemTableNo(panel.Report, dataItemName);
            if (tableNo == null)
                return DesignerCommandResponse.Error("BandNotFound", "No data item found with name: " + dataItemName);

            List<AlveZa.TableUtils.NavField> fields = panel.Report.GetNavFieldList(tableNo.Value);
            // The field is matched on FieldName ignoring case, but the binding written below uses
            // the field's ExternalName, so the binding text can differ from what the caller
            // passed.
            AlveZa.TableUtils.NavField field = fields?.FirstOrDefault(f => string.Equals(f.FieldName, fieldName, StringComparison.OrdinalIgnoreCase));
            if (field == null)
                return DesignerCommandResponse.Error("UnknownField", "No such field on " + dataItemName + ": " + fieldName);

            IDesignerHost host = (IDesignerHost)panel.GetService(typeof(IDesignerHost));
            IComponentChangeService changeService = (IComponentChangeService)panel.GetService(typeof(IComponentChangeService));
            if (host == null || changeService == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host services are unavailable.");

            // Runs before the text box is created. BLOB, Media and FlowField fields get added to
            // the data item's CalcFields, which EnsureCalcField documents as needed for them to be
            // filled. FindDataItemOrRecord returns the same band or record that
            // FindDataItemTableNo found.
            EnsureCalcField(FindDataItemOrRecord(panel.Report, dataItemName), field, changeService);

            AlveZaTextBox textBox = (AlveZaTextBox)host.CreateComponent(typeof(AlveZaTextBox));
            PropertyDescriptor controlsProp = TypeDescriptor.GetProperties(band)["Controls"];
            changeService.OnComponentChanging(band, controlsProp);
            band.Controls.Add(textBox);
            textBox.DataSetFieldName = dataItemName + "." + field.ExternalName;

            // The default width is the measured width of twenty "X" characters in the text box
            // font, not the field's content, which gives a fixed, fairly wide box whatever the
            // field holds.
            float width = GetFloat(p, "size", "width", MeasureTextWidthTenthsOfMm("XXXXXXXXXXXXXXXXXXXX", textBox.Font));
            float height = GetFloat(p, "size", "height", MeasureLineHeightTenthsOfMm(textBox.Font));
            textBox.LocationFloat = new PointFloat(locationX, locationY);
            textBox.SizeF = new SizeF(width, height);
            changeService.OnComponentChanged(band, controlsProp, null, null);

            GrowBandToFit(band, locationY + height, changeService);

            panel.AlveZaInvalidateDesignSurface();
            return Ok(JsonSerializer.Serialize(new { name = textBox.Name, locationX = textBox.LocationFloat.X, locationY = textBox.LocationFloat.Y, width = textBox.SizeF.Width, height = textBox.SizeF.Height }));
        }

        // A text box bound to "<dataItemName>.FieldCaptions.<field>", bold unless told otherwise.
        private DesignerCommandResponse AddFieldCaptionLabel(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            JsonElement p = request.Parameters;
            string bandName = GetString(p, "bandId");
            string dataItemName = GetString(p, "dataItemName");
            string fieldName = GetString(p, "fieldName");
            float locationX = GetFloat(p, "location", "x", 0f);
            float locationY = GetFloat(p, "location", "y", 0f);

            Band band = FindBand(panel.Report, bandName);
            if (band == null)
                return DesignerCommandResponse.Error("BandNotFound", "No band found with name: " + bandName);

            int? tableNo = FindDataItemTableNo(panel.Report, dataItemName);
            if (tableNo == null)
                return DesignerCommandResponse.Error("BandNotFound", "No data item found with name: " + dataItemName);

            List<AlveZa.TableUtils.NavField> fields = panel.Report.GetNavFieldList(tableNo.Value);
            AlveZa.TableUtils.NavField field = fields?.FirstOrDefault(f => string.Equals(f.FieldName, fieldName, StringComparison.OrdinalIgnoreCase));
            if (field == null)
                return DesignerCommandResponse.Error("UnknownField", "No such field on " + dataItemName + ": " + fieldName);

            IDesignerHost host = (IDesignerHost)panel.GetService(typeof(IDesignerHost));
            IComponentChangeService changeService = (IComponentChangeService)panel.GetService(typeof(IComponentChangeService));
            if (host == null || changeService == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host services are unavailable.");

            AlveZaTextBox label = (AlveZaTextBox)host.CreateComponent(typeof(AlveZaTextBox));
            PropertyDescriptor controlsProp = TypeDescriptor.GetProperties(band)["Controls"];
            changeService.OnComponentChanging(band, controlsProp);
            band.Controls.Add(label);
            label.DataSetFieldName = dataItemName + ".FieldCaptions." + field.ExternalName;
            // bold defaults to true, and an explicit JSON null also means true. The font is
            // changed before the width is measured, so the default width is measured in the bold
            // font.
            bool bold = GetBool(p, "bold", true);
            if (bold)
                label.Font = new Font(label.Font, label.Font.Style | FontStyle.Bold);

            // The default width is measured from the caller's fieldName text, not from the caption
            // the binding shows at run time.
            float width = GetFloat(p, "size", "width", MeasureTextWidthTenthsOfMm(fieldName, label.Font));
            float height = GetFloat(p, "size", "height", MeasureLineHeightTenthsOfMm(label.Font));
            label.LocationFloat = new PointFloat(locationX, locationY);
            label.SizeF = new SizeF(width, height);
            changeService.OnComponentChanged(band, controlsProp, null, null);

            GrowBandToFit(band, locationY + height, changeService);

            panel.AlveZaInvalidateDesignSurface();
            return Ok(JsonSerializer.Serialize(new { name = label.Name, locationX = label.LocationFloat.X, locationY = label.LocationFloat.Y, width = label.SizeF.Width, height = label.SizeF.Height }));
        }

        /// <summary>
        /// Binds a picture box to a data field with zoomed image sizing and a default size of 200
        /// by 200. The field goes through EnsureCalcField, so BLOB or Media image fields are added
        /// to CalcFields.
        /// </summary>
        private DesignerCommandResponse AddPictureBox(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            JsonElement p = request.Parameters;
            string bandName = GetString(p, "bandId");
            string dataItemName = GetString(p, "dataItemName");
            string fieldName = GetString(p, "fieldName");
            float locationX = GetFloat(p, "location", "x", 0f);
            float locationY = GetFloat(p, "location", "y", 0f);
            float width = GetFloat(p, "size", "width", 200f);
            float height = GetFloat(p, "size", "height", 200f);

            Band band = FindBand(panel.Report, bandName);
            if (band == null)
                return DesignerCommandResponse.Error("BandNotFound", "No band found with name: " + bandName);

            int? tableNo = FindDataItemTableNo(panel.Report, dataItemName);
            if (tableNo == null)
                return DesignerCommandResponse.Error("BandNotFound", "No data item found with name: " + dataItemName);

            List<AlveZa.TableUtils.NavField> fields = panel.Report.GetNavFieldList(tableNo.Value);
            AlveZa.TableUtils.NavField field = fields?.FirstOrDefault(f => string.Equals(f.FieldName, fieldName, StringComparison.OrdinalIgnoreCase));
            if (field == null)
                return DesignerCommandResponse.Error("UnknownField", "No such field on " + dataItemName + ": " + fieldName);

            IDesignerHost host = (IDesignerHost)panel.GetService(typeof(IDesignerHost));
            IComponentChangeService changeService = (IComponentChangeService)panel.GetService(typeof(IComponentChangeService));
            if (host == null || changeService == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host services are unavailable.");

            EnsureCalcField(FindDataItemOrRecord(panel.Report, dataItemName), field, changeService);

            AlveZaPictureBox pictureBox = (AlveZaPictureBox)host.CreateComponent(typeof(AlveZaPictureBox));
            // Sizing is set before the picture box joins the band, so it is already in place when
            // the Controls change notification runs.
            pictureBox.Sizing = ImageSizeMode.ZoomImage;
            PropertyDescriptor controlsProp = TypeDescriptor.GetProperties(band)["Controls"];
            changeService.OnComponentChanging(band, controlsProp);
            band.Controls.Add(pictureBox);
            pictureBox.DataSetFieldName = dataItemName + "." + field.ExternalName;
            pictureBox.LocationFloat = new PointFloat(locationX, locationY);
            pictureBox.SizeF = new SizeF(width, height);
            changeService.OnComponentChanged(band, controlsProp, null, null);

            GrowBandToFit(band, locationY + height, changeService);

            panel.AlveZaInvalidateDesignSurface();
            return Ok(JsonSerializer.Serialize(new { name = pictureBox.Name, locationX = pictureBox.LocationFloat.X, locationY = pictureBox.LocationFloat.Y, width = pictureBox.SizeF.Width, height = pictureBox.SizeF.Height }));
        }

        /// <summary>
        /// Adds an image that has no data binding. filePath is optional; when given, the string is
        /// assigned to the Bitmap property as is, and otherwise the image is added empty at the
        /// requested location and size.
        /// </summary>
        private DesignerCommandResponse AddImage(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            JsonElement p = request.Parameters;
            string bandName = GetString(p, "bandId");
            string filePath = GetString(p, "filePath");
            float locationX = GetFloat(p, "location", "x", 0f);
            float locationY = GetFloat(p, "location", "y", 0f);
            float width = GetFloat(p, "size", "width", 200f);
            float height = GetFloat(p, "size", "height", 200f);

            Band band = FindBand(panel.Report, bandName);
            if (band == null)
                return DesignerCommandResponse.Error("BandNotFound", "No band found with name: " + bandName);

            IDesignerHost host = (IDesignerHost)panel.GetService(typeof(IDesignerHost));
            IComponentChangeService changeService = (IComponentChangeService)panel.GetService(typeof(IComponentChangeService));
            if (host == null || changeService == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host services are unavailable.");

            AlveZaImage image = (AlveZaImage)host.CreateComponent(typeof(AlveZaImage));
            image.Sizing = ImageSizeMode.ZoomImage;
            PropertyDescriptor controlsProp = TypeDescriptor.GetProperties(band)["Controls"];
            changeService.OnComponentChanging(band, controlsProp);
            band.Controls.Add(image);
            if (!string.IsNullOrEmpty(filePath))
                image.Bitmap = filePath;
            image.LocationFloat = new PointFloat(locationX, locationY);
            image.SizeF = new SizeF(width, height);
            changeService.OnComponentChanged(band, controlsProp, null, null);

            GrowBandToFit(band, locationY + height, changeService);

            panel.AlveZaInvalidateDesignSurface();
            return Ok(JsonSerializer.Serialize(new { name = image.Name, locationX = image.LocationFloat.X, locationY = image.LocationFloat.Y, width = image.SizeF.Width, height = image.SizeF.Height }));
        }

        /// <summary>
        /// Built once from every ShapeType enum name, ignoring case, so "ellipse" and "Ellipse"
        /// select the same value. Its keys also make up the list shown in the error for an unknown
        /// shape.
        /// </summary>
        private static readonly Dictionary<string, AlveZa.ShapeType> ShapeTypes = Enum.GetValues(typeof(AlveZa.ShapeType))
            .Cast<AlveZa.ShapeType>()
            .ToDictionary(t => t.ToString(), t => t, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The shape type is checked before the band, so a bad type is reported even when the band
        /// name is also wrong. shapeType defaults to Rectangle, and the default size is 200 by 100.
        /// </summary>
        private DesignerCommandResponse AddShape(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            JsonElement p = request.Parameters;
            string bandName = GetString(p, "bandId");
            string shapeType = GetString(p, "shapeType") ?? "Rectangle";
            float locationX = GetFloat(p, "location", "x", 0f);
            float locationY = GetFloat(p, "location", "y", 0f);
            float width = GetFloat(p, "size", "width", 200f);
            float height = GetFloat(p, "size", "height", 100f);

            if (!ShapeTypes.TryGetValue(shapeType, out AlveZa.ShapeType navShapeType))
                return DesignerCommandResponse.Error("InternalError", "Unknown shapeType: " + shapeType + ". Expected one of: " + string.Join(", ", ShapeTypes.Keys));

            Band band = FindBand(panel.Report, bandName);
            if (band == null)
                return DesignerCommandResponse.Error("BandNotFound", "No band found with name: " + bandName);

            IDesignerHost host = (IDesignerHost)panel.GetService(typeof(IDesignerHost));
            IComponentChangeService changeService = (IComponentChangeService)panel.GetService(typeof(IComponentChangeService));
            if (host == null || changeService == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host services are unavailable.");

            AlveZaShape shape = (AlveZaShape)host.CreateComponent(typeof(AlveZaShape));
            PropertyDescriptor controlsProp = TypeDescriptor.GetProperties(band)["Controls"];
            changeService.OnComponentChanging(band, controlsProp);
            band.Controls.Add(shape);
            shape.ShapeType = navShapeType;
            shape.LocationFloat = new PointFloat(locationX, locationY);
            shape.SizeF = new SizeF(width, height);
            changeService.OnComponentChanged(band, controlsProp, null, null);

            GrowBandToFit(band, locationY + height, changeService);

            panel.AlveZaInvalidateDesignSurface();
            return Ok(JsonSerializer.Serialize(new { name = shape.Name, locationX = shape.LocationFloat.X, locationY = shape.LocationFloat.Y, width = shape.SizeF.Width, height = shape.SizeF.Height, shapeType = navShapeType.ToString() }));
        }

        // Fields accepted by AddReportField, bound as "CurrReport.<field>".
        private static readonly HashSet<string> CurrReportFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "PageNo", "PageCaption", "UserId", "CompanyName", "Today", "Time", "ShowOutput",
            "Name", "No", "Caption", "CopyCaption", "Page", "Language"
        };

        /// <summary>
        /// Adds a text box bound to "CurrReport." plus the field name, with the name exactly as
        /// passed; "pageno" is accepted by the case-insensitive set and written as
        /// "CurrReport.pageno". The bound name is returned so the caller can see it.
        /// </summary>
        private DesignerCommandResponse AddReportField(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            JsonElement p = request.Parameters;
            string bandName = GetString(p, "bandId");
            string fieldName = GetString(p, "fieldName");
            // A null fieldName is rejected before the set lookup. The error lists every accepted
            // name.
            if (fieldName == null || !CurrReportFields.Contains(fieldName))
                return DesignerCommandResponse.Error("UnknownField", "Unknown CurrReport field: " + fieldName + ". Expected one of: " + string.Join(", ", CurrReportFields));

            Band band = FindBand(panel.Report, bandName);
            if (band == null)
                return DesignerCommandResponse.Error("BandNotFound", "No band found with name: " + bandName);

            IDesignerHost host = (IDesignerHost)panel.GetService(typeof(IDesignerHost));
            IComponentChangeService changeService = (IComponentChangeService)panel.GetService(typeof(IComponentChangeService));
            if (host == null || changeService == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host services are unavailable.");

            // The text box is created before location and size are read because the default width
            // and height are measured from its font.
            AlveZaTextBox textBox = (AlveZaTextBox)host.CreateComponent(typeof(AlveZaTextBox));
            float locationX = GetFloat(p, "location", "x", 0f);
            float locationY = GetFloat(p, "location", "y", 0f);
            float width = GetFloat(p, "size", "width", MeasureTextWidthTenthsOfMm("XXXXXXXXXXXXXXXXXXXX", textBox.Font));
            float height = GetFloat(p, "size", "height", MeasureLineHeightTenthsOfMm(textBox.Font));

            PropertyDescriptor controlsProp = TypeDescriptor.GetProperties(band)["Controls"];
            changeService.OnComponentChanging(band, controlsProp);
            band.Controls.Add(textBox);
            textBox.DataSetFieldName = "CurrReport." + fieldName;
            textBox.LocationFloat = new PointFloat(locationX, locationY);
            textBox.SizeF = new SizeF(width, height);
            changeService.OnComponentChanged(band, controlsProp, null, null);

            GrowBandToFit(band, locationY + height, changeService);

            panel.AlveZaInvalidateDesignSurface();
            return Ok(JsonSerializer.Serialize(new { name = textBox.Name, locationX = textBox.LocationFloat.X, locationY = textBox.LocationFloat.Y, width = textBox.SizeF.Width, height = textBox.SizeF.Height, dataSetFieldName = textBox.DataSetFieldName }));
        }

        /// <summary>
        /// Adds a barcode that is either bound to a data field or shows a fixed literal. symbology
        /// defaults to Code128 and is parsed ignoring case; a failed parse lists every
        /// BarCodeSymbology name in the error.
        /// </summary>
        private DesignerCommandResponse AddBarcode(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            JsonElement p = request.Parameters;
            string bandName = GetString(p, "bandId");
            string dataItemName = GetString(p, "dataItemName");
            string fieldName = GetString(p, "fieldName");
            string text = GetString(p, "text");
            string symbology = GetString(p, "symbology") ?? "Code128";
            float locationX = GetFloat(p, "location", "x", 0f);
            float locationY = GetFloat(p, "location", "y", 0f);

            if (!Enum.TryParse(symbology, ignoreCase: true, out BarCodeSymbology barCodeSymbology))
                return DesignerCommandResponse.Error("InternalError", "Unknown symbology: " + symbology + ". Expected one of: " + string.Join(", ", Enum.GetNames(typeof(BarCodeSymbology))));

            Band band = FindBand(panel.Report, bandName);
            if (band == null)
                return DesignerCommandResponse.Error("BandNotFound", "No band found with name: " + bandName);

            IDesignerHost host = (IDesignerHost)panel.GetService(typeof(IDesignerHost));
            IComponentChangeService changeService = (IComponentChangeService)panel.GetService(typeof(IComponentChangeService));
            if (host == null || changeService == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host services are unavailable.");

            string dataSetFieldName;
            // A data binding wins when both dataItemName and fieldName are given, and text is then
            // ignored. A literal is wrapped in single quotes with backslash and quote escaped, so
            // O'Neil becomes 'O\'Neil' and a\b becomes 'a\\b'. When neither form is complete the
            // command fails before anything is created.
            if (!string.IsNullOrEmpty(dataItemName) && !string.IsNullOrEmpty(fieldName))
            {
                int? tableNo = FindDataItemTableNo(panel.Report, dataItemName);
                if (tableNo == null)
                    return DesignerCommandResponse.Error("BandNotFound", "No data item found with name: " + dataItemName);

                List<AlveZa.TableUtils.NavField> fields = panel.Report.GetNavFieldList(tableNo.Value);
                AlveZa.TableUtils.NavField field = fields?.FirstOrDefault(f => string.Equals(f.FieldName, fieldName, StringComparison.OrdinalIgnoreCase));
                if (field == null)
                    return DesignerCommandResponse.Error("UnknownField", "No such field on " + dataItemName + ": " + fieldName);

                EnsureCalcField(FindDataItemOrRecord(panel.Report, dataItemName), field, changeService);
                dataSetFieldName = dataItemName + "." + field.ExternalName;
            }
            else if (!string.IsNullOrEmpty(text))
            {
                // Fixed literal value: escape backslash and single quote.
                dataSetFieldName = "'" + text.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
            }
            else
            {
                return DesignerCommandResponse.Error("InternalError", "Pass either (dataItemName and fieldName) to bind to a data field, or text for a fixed literal value.");
            }

            AlveZaBarCode barCode = (AlveZaBarCode)host.CreateComponent(typeof(AlveZaBarCode));
            PropertyDescriptor controlsProp = TypeDescriptor.GetProperties(band)["Controls"];
            changeService.OnComponentChanging(band, controlsProp);
            band.Controls.Add(barCode);
            barCode.DataSetFieldName = dataSetFieldName;
            // The generator comes from the factory for the parsed symbology and replaces the
            // barcode's default generator; this happens after the control has joined the band.
            barCode.Symbology = BarCodeGeneratorFactory.Create(barCodeSymbology);

            // QR codes get byte compaction when the generator really is a QRCodeGenerator. Their
            // human-readable text is hidden whether or not the cast succeeded.
            if (barCodeSymbology == BarCodeSymbology.QRCode)
            {
                QRCodeGenerator qr = barCode.Symbology as QRCodeGenerator;
                if (qr != null)
                    qr.CompactionMode = QRCodeCompactionMode.Byte;
                barCode.ShowText = false;
            }

            // The size defaults to 300 by 100. It is read this late because nothing earlier needs
            // it, and it is still inside the Controls change notification.
            float width = GetFloat(p, "size", "width", 300f);
            float height = GetFloat(p, "size", "height", 100f);
            barCode.LocationFloat = new PointFloat(locationX, locationY);
            barCode.SizeF = new SizeF(width, height);
            changeService.OnComponentChanged(band, controlsProp, null, null);

            GrowBandToFit(band, locationY + height, changeService);

            panel.AlveZaInvalidateDesignSurface();
            return Ok(JsonSerializer.Serialize(new { name = barCode.Name, locationX = barCode.LocationFloat.X, locationY = barCode.LocationFloat.Y, width = barCode.SizeF.Width, height = barCode.SizeF.Height, symbology = barCodeSymbology.ToString() }));
        }

        /// <summary>
        /// Builds a grid table of rows × columns cells, with optional bindings for each column.
        /// Every binding is validated before any component is created, so an unknown data item or
        /// field returns an error with the report untouched. Creating the table, its rows and its
        /// cells happens in one designer transaction.
        /// </summary>
        private DesignerCommandResponse AddTable(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            JsonElement p = request.Parameters;
            string bandName = GetString(p, "bandId");
            // Row count is at least 1, so "rows": 0 or a negative value still produces one row.
            int rows = Math.Max(1, GetInt(p, "rows", 1));

            JsonElement columnsEl = default(JsonElement);
            // Bindings count only when "columnBindings" is a non-empty array. An empty array or a
            // non-array value falls back to the plain "columns" count.
            bool hasColumnBindings = p.ValueKind == JsonValueKind.Object
                && p.TryGetProperty("columnBindings", out columnsEl)
                && columnsEl.ValueKind == JsonValueKind.Array
                && columnsEl.GetArrayLength() > 0;

            // With bindings, the array length sets the column count and any "columns" parameter is
            // ignored; three binding entries always make three columns.
            int columns = hasColumnBindings ? columnsEl.GetArrayLength() : Math.Max(1, GetInt(p, "columns", 1));
            float locationX = GetFloat(p, "location", "x", 0f);
            float locationY = GetFloat(p, "location", "y", 0f);
            // The default width is the printable page width: page width minus the left and right
            // margins. A page width of 850 with margins of 100 and 100 gives 650.
            float width = GetFloat(p, "size", "width", panel.Report.PageWidth - panel.Report.Margins.Left - panel.Report.Margins.Right);

            Band band = FindBand(panel.Report, bandName);
            if (band == null)
                return DesignerCommandResponse.Error("BandNotFound", "No band found with name: " + bandName);

            // One binding per column, left to right; a column without an expression stays unbound.
            var columnBindings = new ColumnBinding[columns];
            // Fields that need CalcFields setup are gathered first and applied only after every
            // binding has validated, so a failing column leaves no CalcFields changes behind.
            var fieldsNeedingCalcSetup = new List<(object DataItemOrRecord, AlveZa.TableUtils.NavField Field)>();
            if (hasColumnBindings)
            {
                for (int c = 0; c < columns; c++)
                {
                    JsonElement binding = columnsEl[c];
                    string dataItemName = GetString(binding, "dataItemName");
                    string colFieldName = GetString(binding, "fieldName");
                    bool useCaptionExpression = GetBool(binding, "caption", false);
                    bool useFieldGroupExpression = GetBool(binding, "fieldGroup", false);

                    // A binding entry with only one of dataItemName and fieldName is silently left
                    // unbound, not rejected.
                    if (!string.IsNullOrEmpty(dataItemName) && !string.IsNullOrEmpty(colFieldName))
                    {
                        int? bindingTableNo = FindDataItemTableNo(panel.Report, dataItemName);
                        if (bindingTableNo == null)
                            return DesignerCommandResponse.Error("BandNotFound", "No data item found with name: " + dataItemName);

                        List<AlveZa.TableUtils.NavField> bindingFields = panel.Report.GetNavFieldList(bindingTableNo.Value);
                        AlveZa.TableUtils.NavField field = bindingFields?.FirstOrDefault(f => string.Equals(f.FieldName, colFieldName, StringComparison.OrdinalIgnoreCase));
                        if (field == null)
                            return DesignerCommandResponse.Error("UnknownField", "No such field on " + dataItemName + ": " + colFieldName);

                        // There are three kinds of binding. With fieldGroup set, the column is
                        // bound to "<item>.FieldGroups.<ExternalName>", not bold, and skips
                        // CalcFields. With caption set, it is bound to
                        // "<item>.FieldCaptions.<ExternalName>" and bold, also without CalcFields.
                        // Otherwise it is bound to "<item>.<ExternalName>" and queued for
                        // CalcFields. When both flags are set, fieldGroup wins.
                        if (useFieldGroupExpression)
                            columnBindings[c] = new ColumnBinding { Expression = dataItemName + ".FieldGroups." + field.ExternalName, Bold = false, FieldName = colFieldName };
                        else
                        {
                            if (!useCaptionExpression)
                                fieldsNeedingCalcSetup.Add((FindDataItemOrRecord(panel.Report, dataItemName), field));
                            columnBindings[c] = new ColumnBinding { Expression = useCaptionExpression ? dataItemName + ".FieldCaptions." + field.ExternalName : dataItemName + "." + field.ExternalName, Bold = useCaptionExpression, FieldName = colFieldName };
                        }
                    }
                }
            }

            IDesignerHost host = (IDesignerHost)panel.GetService(typeof(IDesignerHost));
            IComponentChangeService changeService = (IComponentChangeService)panel.GetService(typeof(IComponentChangeService));
            if (host == null || changeService == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host services are unavailable.");

            // Runs only after every binding has validated and the host services are confirmed, and
            // before the transaction opens.
            foreach ((object dataItemOrRecord, AlveZa.TableUtils.NavField field) in fieldsNeedingCalcSetup)
                EnsureCalcField(dataItemOrRecord, field, changeService);

            using (DesignerTransaction tr = host.CreateTransaction("Add table"))
            {
                AlveZaTable table = (AlveZaTable)host.CreateComponent(typeof(AlveZaTable));

                // The default height is one measured line per row in the table's font. With a line
                // of 48.2 and 3 rows the table is 144.6 high, and each row below gets 48.2.
                float height = GetFloat(p, "size", "height", MeasureLineHeightTenthsOfMm(table.Font) * rows);

                PropertyDescriptor controlsProp = TypeDescriptor.GetProperties(band)["Controls"];
                changeService.OnComponentChanging(band, controlsProp);
                band.Controls.Add(table);
                table.LocationFloat = new PointFloat(locationX, locationY);
                table.SizeF = new SizeF(width, height);
                changeService.OnComponentChanged(band, controlsProp, null, null);
                // The band grows before the rows are added, using the table's full height.
                GrowBandToFit(band, locationY + height, changeService);

                // Rows share the table height equally; an explicit size.height of 100 with 4 rows
                // gives rows 25 high.
                float rowHeight = height / rows;

                PropertyDescriptor rowsProp = TypeDescriptor.GetProperties(table)["Rows"];
                var rowNames = new List<string>(rows);
                var cellNames = new List<List<string>>(rows);
                // Every row receives the same column bindings, so a table with two rows and bound
                // columns repeats the same expressions in both rows; the bindings are per column,
                // not per cell.
                for (int r = 0; r < rows; r++)
                {
                    XRTableRow row = (XRTableRow)host.CreateComponent(typeof(XRTableRow));
                    changeService.OnComponentChanging(table, rowsProp);
                    table.Rows.Add(row);
                    row.HeightF = rowHeight;
                    changeService.OnComponentChanged(table, rowsProp, null, null);
                    rowNames.Add(row.Name);

                    var rowCellNames = new List<string>(columns);
                    cellNames.Add(rowCellNames);
                    PropertyDescriptor cellsProp = TypeDescriptor.GetProperties(row)["Cells"];
                    for (int c = 0; c < columns; c++)
                    {
                        XRTableCell cell = (XRTableCell)host.CreateComponent(typeof(XRTableCell));
                        changeService.OnComponentChanging(row, cellsProp);
                        row.Cells.Add(cell);
                        // Each cell gets weight 1, so the columns split the table width evenly.
                        cell.Weight = 1;
                        ColumnBinding binding = columnBindings[c];
                        if (binding.Expression != null)
                        {
                            cell.DataSetFieldName = binding.Expression;
                            if (binding.Bold)
                                cell.Font = new Font(cell.Font, cell.Font.Style | FontStyle.Bold);
                        }
                        changeService.OnComponentChanged(row, cellsProp, null, null);
                        rowCellNames.Add(cell.Name);
                    }
                }

                tr.Commit();

                panel.AlveZaInvalidateDesignSurface();
                // The return sits inside the using block, after Commit, so the transaction is
                // already committed when it is disposed. Row and cell names come back in creation
                // order, with cell names grouped by row, so callers can address individual cells
                // afterwards.
                return Ok(JsonSerializer.Serialize(new { name = table.Name, rows, columns, rowNames, cellNames }));
            }
        }

        private static void RenameComponent(IDesignerHost host, System.ComponentModel.IComponent component, string baseName)
        {
            if (component.Site == null)
                return;
            int i = 1;
            string candidate = baseName + i;
            while (host.Container.Components[candidate] != null)
            {
                i++;
                candidate = baseName + i;
            }
            try { component.Site.Name = candidate; } catch { }
        }

        /// <summary>
        /// Appends 1, 2, 3 … to baseName until the report's style sheet has no style of that name.
        /// With "Row1EvenStyle1" taken and "Row1EvenStyle2" free, the result is "Row1EvenStyle2".
        /// </summary>
        private static string GenerateUniqueStyleName(XtraReport report, string baseName)
        {
            int i = 1;
            string name = baseName + i;
            while (report.StyleSheet[name] != null)
            {
                i++;
                name = baseName + i;
            }
            return name;
        }

        /// <summary>
        /// Moves a band to a new position within its parent's band list. The index defaults to 0
        /// and is clamped into range instead of rejected.
        /// </summary>
        private DesignerCommandResponse MoveBand(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            JsonElement p = request.Parameters;
            string bandName = GetString(p, "bandId");
            int index = GetInt(p, "index", 0);

            Band band = FindBand(panel.Report, bandName);
            if (band == null)
                return DesignerCommandResponse.Error("BandNotFound", "No band found with name: " + bandName);

            // The parent must be the report or a nested report band that owns a Bands collection;
            // any other parent is rejected.
            XtraReportBase parent = band.Parent as XtraReportBase;
            if (parent == null)
                return DesignerCommandResponse.Error("InternalError", "Band has no valid parent to reorder within.");

            IComponentChangeService changeService = (IComponentChangeService)panel.GetService(typeof(IComponentChangeService));
            if (changeService == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host services are unavailable.");

            // Clamped to the current list: with 4 bands, index 10 becomes 3 and -2 becomes 0. The
            // band is removed and then inserted, so index 3 on a four-band list puts the band at
            // the end.
            int clampedIndex = Math.Max(0, Math.Min(index, parent.Bands.Count - 1));
            PropertyDescriptor bandsProp = TypeDescriptor.GetProperties(parent)["Bands"];
            changeService.OnComponentChanging(parent, bandsProp);
            parent.Bands.Remove(band);
            parent.Bands.Insert(clampedIndex, band);
            changeService.OnComponentChanged(parent, bandsProp, null, null);

            panel.AlveZaInvalidateDesignSurface();
            return Ok(JsonSerializer.Serialize(new { name = band.Name, index = clampedIndex }));
        }

        // "Report" (or no target id) addresses the report itself, so report-level properties are
        // reachable through the same generic property tools as bands and controls.
        private DesignerCommandResponse ListProperties(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            string targetId = GetString(request.Parameters, "targetId");
            object target = ResolveTarget(panel.Report, targetId);
            if (target == null)
                return DesignerCommandResponse.Error("BandNotFound", "No band, control, or data item found with name: " + targetId);

            var result = new List<object>();
            // Only browsable, non-collection properties are listed, matching what TryApplyProperty
            // accepts. A property whose value cannot be read or converted is listed with a null
            // value instead of failing the whole listing. Enum types are reported as
            // "enum:<TypeName>" together with all their names.
            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(target))
            {
                if (!property.IsBrowsable || IsCollectionProperty(property))
                    continue;
                string serializedValue;
                try { serializedValue = ConvertPropertyValueToString(target, property, property.GetValue(target)); }
                catch { serializedValue = null; }
                result.Add(new
                {
                    name = property.Name,
                    type = property.PropertyType.IsEnum ? "enum:" + property.PropertyType.Name : property.PropertyType.Name,
                    value = serializedValue,
                    isReadOnly = property.IsReadOnly,
                    enumValues = property.PropertyType.IsEnum ? Enum.GetNames(property.PropertyType) : null
                });
            }
            return Ok(JsonSerializer.Serialize(result));
        }

        private DesignerCommandResponse SetProperty(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            JsonElement p = request.Parameters;
            string targetId = GetString(p, "targetId");
            string propertyName = GetString(p, "propertyName");
            if (string.IsNullOrEmpty(propertyName))
                return DesignerCommandResponse.Error("InternalError", "propertyName is required.");

            // A null or empty targetId, or "Report", resolves to the report itself; dotted ids
            // resolve to a sub-object read from a property of their parent.
            object target = ResolveTarget(panel.Report, targetId);
            if (target == null)
                return DesignerCommandResponse.Error("BandNotFound", "No band, control, or data item found with name: " + targetId);

            JsonElement valueEl;
            // "value" must be present, but an explicit JSON null is allowed and later sets the
            // property to null.
            if (!p.TryGetProperty("value", out valueEl))
                return DesignerCommandResponse.Error("InternalError", "value is required.");

            IComponentChangeService changeService = (IComponentChangeService)panel.GetService(typeof(IComponentChangeService));
            if (changeService == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host services are unavailable.");

            string resultValue;
            string resultError, resultErrorCode;
            // propertyName is passed by ref because TryApplyProperty may switch to the "<name>_"
            // variant; the response reports the name that was actually set.
            bool success = TryApplyProperty(target, targetId ?? "Report", ref propertyName, valueEl, changeService, out resultValue, out resultErrorCode, out resultError);
            if (!success)
                return DesignerCommandResponse.Error(resultErrorCode, resultError);

            panel.AlveZaInvalidateDesignSurface();
            return Ok(JsonSerializer.Serialize(new { targetId = targetId ?? "Report", property = propertyName, value = resultValue }));
        }

        /// <summary>
        /// Applies one value to a list of named targets and reports a result for each target. A
        /// missing target or a rejected value is recorded for that target and the loop goes on, so
        /// the command as a whole still succeeds when some targets fail.
        /// </summary>
        private DesignerCommandResponse SetPropertyOnControls(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            JsonElement p = request.Parameters;
            string propertyName = GetString(p, "propertyName");
            if (string.IsNullOrEmpty(propertyName))
                return DesignerCommandResponse.Error("InternalError", "propertyName is required.");

            JsonElement valueEl;
            if (!p.TryGetProperty("value", out valueEl))
                return DesignerCommandResponse.Error("InternalError", "value is required.");

            JsonElement idsEl;
            if (!p.TryGetProperty("targetIds", out idsEl) || idsEl.ValueKind != JsonValueKind.Array || idsEl.GetArrayLength() == 0)
                return DesignerCommandResponse.Error("InternalError", "targetIds must be a non-empty array of band/control/data item names.");

            IComponentChangeService changeService = (IComponentChangeService)panel.GetService(typeof(IComponentChangeService));
            if (changeService == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host services are unavailable.");

            var results = new List<object>();
            foreach (JsonElement idEl in idsEl.EnumerateArray())
            {
                // GetString throws for a non-string array element, and that exception ends the
                // whole command as an InternalError. By then, earlier targets in the array have
                // already been changed.
                string targetId = idEl.GetString();
                object target = ResolveTarget(panel.Report, targetId);
                if (target == null)
                {
                    results.Add(new { targetId = targetId, success = false, error = "No band, control, or data item found with name: " + targetId });
                    continue;
                }
                // A fresh copy of the name for each target, so the "_" fallback chosen for one
                // target does not carry over to the next.
                string applyPropertyName = propertyName;
                string resultValue, resultError, resultErrorCode;
                bool success = TryApplyProperty(target, targetId, ref applyPropertyName, valueEl, changeService, out resultValue, out resultErrorCode, out resultError);
                if (success)
                    results.Add(new { targetId = targetId, success = true, property = applyPropertyName, value = resultValue });
                else
                    results.Add(new { targetId = targetId, success = false, error = resultError });
            }

            panel.AlveZaInvalidateDesignSurface();
            return Ok(JsonSerializer.Serialize(new { property = propertyName, results = results }));
        }

        // Sets one property on one component. When the named property is missing, a browsable
        // "<name>_" variant is used instead and propertyName reports what was actually set.
        // resultValue is the value after setting, serialized as in ListProperties.
        private static bool TryApplyProperty(object target, string targetLabel, ref string propertyName, JsonElement valueElement, IComponentChangeService changeService, out string resultValue, out string errorCode, out string error)
        {
            PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(target);
            // The lookup ignores case. When the exact name is missing or not browsable, the
            // fallback tries the name with "_" appended, so "Caption" can resolve to a browsable
            // "Caption_". Names that already end in "_" get no further fallback.
            PropertyDescriptor property = properties.Find(propertyName, true);
            if (property == null || !property.IsBrowsable)
            {
                if (!propertyName.EndsWith("_", StringComparison.Ordinal))
                {
                    PropertyDescriptor fallback = properties.Find(propertyName + "_", true);
                    if (fallback != null && fallback.IsBrowsable)
                    {
                        property = fallback;
                        propertyName = propertyName + "_";
                    }
                }
            }
            // The error uses propertyName, which keeps the name the caller asked for because the
            // fallback was not taken here, and adds any suggestions from SuggestPropertyNames.
            if (property == null || !property.IsBrowsable)
            {
                errorCode = "UnknownField";
                error = "No settable property named " + propertyName + " on " + targetLabel + ". " + SuggestPropertyNames(properties, propertyName) + " Use list_properties to see what's available.";
                resultValue = null;
                return false;
            }
            // The checks run in a fixed order: existence first, then read-only, then collection. A
            // read-only collection is therefore reported as read-only.
            if (property.IsReadOnly)
            {
                errorCode = "InternalError";
                error = "Property " + propertyName + " is read-only.";
                resultValue = null;
                return false;
            }
            if (IsCollectionProperty(property))
            {
                errorCode = "InternalError";
                error = "Property " + propertyName + " is a collection - use the dedicated add_*/remove_control tools to modify it instead.";
                resultValue = null;
                return false;
            }

            object converted;
            try
            {
                // Conversion errors become a message naming the property type, and nothing is
                // changed on the target.
                converted = ConvertJsonValueToPropertyType(valueElement, target, property);
            }
            catch (Exception ex)
            {
                errorCode = "InternalError";
                error = "Could not convert value for " + propertyName + " (" + property.PropertyType.Name + "): " + ex.Message;
                resultValue = null;
                return false;
            }

            // DataItemLink values are normalized to the FIELD(...) syntax with quoted identifiers.
            if (string.Equals(propertyName, "DataItemLink", StringComparison.OrdinalIgnoreCase) && converted is string dataItemLink)
                converted = NormalizeDataItemLink(dataItemLink);

            // Notifications wrap the SetValue call, so the designer host learns of the edit. The
            // value is read back afterwards, so the reported value reflects any adjustment the
            // property's setter made.
            changeService.OnComponentChanging(target, property);
            property.SetValue(target, converted);
            changeService.OnComponentChanged(target, property, null, null);

            resultValue = ConvertPropertyValueToString(target, property, property.GetValue(target));
            errorCode = null;
            error = null;
            return true;
        }

        // Suggests up to five browsable property names where either name contains the other
        // (ignoring a trailing underscore on the existing name).
        private static string SuggestPropertyNames(PropertyDescriptorCollection properties, string attempted)
        {
            // Suggests names in either direction. For an attempted "TextAlign", a property named
            // TextAlignment matches because it contains the attempt, and one named Text matches
            // because the attempt contains it. At most five names are returned, and an empty
            // string when nothing matches.
            string[] names = properties.Cast<PropertyDescriptor>()
                .Where(p => p.IsBrowsable)
                .Select(p => p.Name)
                .Where(name => name.IndexOf(attempted, StringComparison.OrdinalIgnoreCase) >= 0
                    || attempted.IndexOf(name.TrimEnd('_'), StringComparison.OrdinalIgnoreCase) >= 0)
                .Distinct()
                .Take(5)
                .ToArray();
            if (names.Length == 0) return "";
            return "Did you mean: " + string.Join(", ", names) + "?";
        }

        /// <summary>
        /// Applies one value to every control inside the report's bands. Unlike the per-target
        /// tools there is no "_" fallback, no DataItemLink normalization and no error for each
        /// control: controls lacking a settable property, or rejecting the value, are only listed
        /// in skipped. appliedCount plus the number of skipped names equals totalControls.
        /// </summary>
        private DesignerCommandResponse SetPropertyOnAllControls(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            JsonElement p = request.Parameters;
            string propertyName = GetString(p, "propertyName");
            if (string.IsNullOrEmpty(propertyName))
                return DesignerCommandResponse.Error("InternalError", "propertyName is required.");

            JsonElement valueEl;
            if (!p.TryGetProperty("value", out valueEl))
                return DesignerCommandResponse.Error("InternalError", "value is required.");

            IComponentChangeService changeService = (IComponentChangeService)panel.GetService(typeof(IComponentChangeService));
            if (changeService == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host services are unavailable.");

            var allControls = new List<XRControl>();
            // Only controls inside bands are visited, including nested controls and the bands of
            // nested data items. Bands themselves and the report are not changed.
            CollectControlsRecursive(panel.Report.Bands, allControls);

            int appliedCount = 0;
            var skipped = new List<string>();
            foreach (XRControl control in allControls)
            {
                PropertyDescriptor property = TypeDescriptor.GetProperties(control).Find(propertyName, true);
                if (property == null || !property.IsBrowsable || property.IsReadOnly || IsCollectionProperty(property))
                {
                    skipped.Add(control.Name);
                    continue;
                }
                object converted;
                try { converted = ConvertJsonValueToPropertyType(valueEl, control, property); }
                catch { skipped.Add(control.Name); continue; }

                changeService.OnComponentChanging(control, property);
                property.SetValue(control, converted);
                changeService.OnComponentChanged(control, property, null, null);
                appliedCount++;
            }

            panel.AlveZaInvalidateDesignSurface();
            return Ok(JsonSerializer.Serialize(new { property = propertyName, appliedCount = appliedCount, totalControls = allControls.Count, skipped }));
        }

        private DesignerCommandResponse SetEvenOddStyle(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            // targetId goes through ResolveTarget, so a null targetId resolves to the report. The
            // report is not an XRControl here, so the cast fails and BandNotFound is returned.
            JsonElement p = request.Parameters;
            string targetId = GetString(p, "targetId");
            string evenBackColor = GetString(p, "evenBackColor");
            string oddBackColor = GetString(p, "oddBackColor");
            // Either color may be left out, and that side's style is then not replaced; only both
            // missing is an error.
            if (evenBackColor == null && oddBackColor == null)
                return DesignerCommandResponse.Error("InternalError", "Pass evenBackColor and/or oddBackColor.");

            XRControl control = ResolveTarget(panel.Report, targetId) as XRControl;
            if (control == null)
                return DesignerCommandResponse.Error("BandNotFound", "No control found with name: " + targetId + " (must be an XRControl, e.g. a table row).");

            IComponentChangeService changeService = (IComponentChangeService)panel.GetService(typeof(IComponentChangeService));
            if (changeService == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host services are unavailable.");

            // Colors are parsed with the invariant culture through the Color type converter, so
            // names such as "LightGray" work regardless of the machine's locale. An unparseable
            // color throws, and the dispatcher turns that into an InternalError response.
            TypeConverter colorConverter = TypeDescriptor.GetConverter(typeof(Color));
            PropertyDescriptor stylesProp = TypeDescriptor.GetProperties(control)["Styles"];
            changeService.OnComponentChanging(control, stylesProp);
            if (evenBackColor != null)
            {
                XRControl.XRControlStyles styles = control.Styles;
                // Even and odd styles get distinct names derived from the target id, e.g. target
                // "Row1" gives "Row1EvenStyle1" when that name is free in the report's style
                // sheet.
                styles.EvenStyle = new XRControlStyle { Name = GenerateUniqueStyleName(panel.Report, targetId + "EvenStyle"), BackColor = (Color)colorConverter.ConvertFromInvariantString(evenBackColor) };
            }
            if (oddBackColor != null)
            {
                XRControl.XRControlStyles styles = control.Styles;
                styles.OddStyle = new XRControlStyle { Name = GenerateUniqueStyleName(panel.Report, targetId + "OddStyle"), BackColor = (Color)colorConverter.ConvertFromInvariantString(oddBackColor) };
            }
            changeService.OnComponentChanged(control, stylesProp, null, null);

            panel.AlveZaInvalidateDesignSurface();
            return Ok(JsonSerializer.Serialize(new { targetId = targetId, evenBackColor = evenBackColor, oddBackColor = oddBackColor }));
        }

        /// <summary>
        /// Walks depth-first. Bands are passed through without being added, but their child
        /// controls are collected, and nested report bands are followed into their own Bands. The
        /// result therefore holds non-band controls from every nesting level, in traversal order.
        /// </summary>
        private static void CollectControlsRecursive(XRControlCollection controls, List<XRControl> result)
        {
            foreach (XRControl control in controls)
            {
                if (!(control is Band))
                    result.Add(control);
                if (control.Controls != null && control.Controls.Count > 0)
                    CollectControlsRecursive(control.Controls, result);
                if (control is XtraReportBase)
                    CollectControlsRecursive(((XtraReportBase)control).Bands, result);
            }
        }

        /// <summary>
        /// Null stays null. Otherwise the property's own converter is used with the invariant
        /// culture, so numbers, colors and enums come out in the same form
        /// ConvertJsonValueToPropertyType parses back in. Types whose converter cannot produce a
        /// string fall back to ToString.
        /// </summary>
        private static string ConvertPropertyValueToString(object target, PropertyDescriptor property, object rawValue)
        {
            if (rawValue == null)
                return null;
            if (property.Converter != null && property.Converter.CanConvertTo(typeof(string)))
                return property.Converter.ConvertToString(new SimpleTypeDescriptorContext(target, property), System.Globalization.CultureInfo.InvariantCulture, rawValue);
            return rawValue.ToString();
        }

        /// <summary>
        /// Tries the conversions in order. JSON null returns null. Strings go to string properties
        /// and true or false to bool properties as they are. Numbers go straight to int, long,
        /// float, double, decimal or an enum, where 2 becomes the enum value 2. Anything else is
        /// reduced to text and goes through enum name parsing, base64 image decoding, the
        /// property's TypeConverter and finally Convert.ChangeType.
        /// </summary>
        private static object ConvertJsonValueToPropertyType(JsonElement value, object target, PropertyDescriptor property)
        {
            Type propType = property.PropertyType;
            TypeConverter converter = property.Converter;

            if (value.ValueKind == JsonValueKind.Null)
                return null;

            if (propType == typeof(string) && value.ValueKind == JsonValueKind.String)
                return value.GetString();

            if (propType == typeof(bool))
            {
                if (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False)
                    return value.GetBoolean();
            }

            if (value.ValueKind == JsonValueKind.Number)
            {
                if (propType == typeof(int)) return value.GetInt32();
                if (propType == typeof(long)) return value.GetInt64();
                if (propType == typeof(float)) return value.GetSingle();
                if (propType == typeof(double)) return value.GetDouble();
                if (propType == typeof(decimal)) return value.GetDecimal();
                if (propType.IsEnum) return Enum.ToObject(propType, value.GetInt32());
            }

            // String values are unwrapped, while other JSON values keep their raw text, so an
            // object or array reaches the converters below as JSON text.
            string raw = value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();

            // Enum names are matched ignoring case, so "center" parses as Center; an unknown name
            // throws and is reported as a conversion error.
            if (propType.IsEnum)
                return Enum.Parse(propType, raw, true);

            // Image properties take a base64-encoded image.
            if (typeof(Image).IsAssignableFrom(propType))
            {
                // The decoded image is copied into a new Bitmap because the stream and the decoded
                // Image are disposed when the using blocks end.
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(raw)))
                using (Image img = Image.FromStream(ms))
                    return new Bitmap(img);
            }

            // The context handed to the converter carries the target and the property, for
            // converters that need the owning instance; parsing uses the invariant culture.
            if (converter != null && converter.CanConvertFrom(typeof(string)))
                return converter.ConvertFrom(new SimpleTypeDescriptorContext(target, property), System.Globalization.CultureInfo.InvariantCulture, raw);

            return Convert.ChangeType(raw, propType, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Applies only the page settings present in the parameters, each as its own change
        /// notification, and leaves the rest alone. Invalid values are not reported: an unparseable
        /// paperKind is silently skipped, and the command still answers applied=true.
        /// </summary>
        private DesignerCommandResponse SetPageSetup(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            XtraReport report = panel.Report;
            JsonElement p = request.Parameters;

            IComponentChangeService changeService = (IComponentChangeService)panel.GetService(typeof(IComponentChangeService));
            if (changeService == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host services are unavailable.");

            // Each key is applied only when present and not JSON null. A value of the wrong JSON
            // kind makes GetBoolean or GetInt32 throw inside the lambda, after the changing
            // notification has already been raised.
            if (p.ValueKind == JsonValueKind.Object && p.TryGetProperty("landscape", out JsonElement landscapeEl) && landscapeEl.ValueKind != JsonValueKind.Null)
                SetProperty(changeService, report, "Landscape", () => report.Landscape = landscapeEl.GetBoolean());
            // paperKind is applied after landscape and before the explicit page sizes, so in a
            // single request explicit pageWidth and pageHeight are set last.
            if (p.ValueKind == JsonValueKind.Object && p.TryGetProperty("paperKind", out JsonElement paperKindEl) && Enum.TryParse(paperKindEl.GetString(), ignoreCase: true, out PaperKind paperKind))
                SetProperty(changeService, report, "PaperKind", () => report.PaperKind = paperKind);
            if (p.ValueKind == JsonValueKind.Object && p.TryGetProperty("pageWidth", out JsonElement pageWidthEl) && pageWidthEl.ValueKind != JsonValueKind.Null)
                SetProperty(changeService, report, "PageWidth", () => report.PageWidth = pageWidthEl.GetInt32());
            if (p.ValueKind == JsonValueKind.Object && p.TryGetProperty("pageHeight", out JsonElement pageHeightEl) && pageHeightEl.ValueKind != JsonValueKind.Null)
                SetProperty(changeService, report, "PageHeight", () => report.PageHeight = pageHeightEl.GetInt32());
            if (p.ValueKind == JsonValueKind.Object && p.TryGetProperty("margins", out JsonElement marginsEl) && marginsEl.ValueKind == JsonValueKind.Object)
            {
                // Missing or null sides keep the report's current values; {"top": 50} changes only
                // the top margin. The Margins constructor takes left, right, top, bottom in that
                // order.
                int top = marginsEl.TryGetProperty("top", out JsonElement topEl) && topEl.ValueKind != JsonValueKind.Null ? topEl.GetInt32() : report.Margins.Top;
                int bottom = marginsEl.TryGetProperty("bottom", out JsonElement bottomEl) && bottomEl.ValueKind != JsonValueKind.Null ? bottomEl.GetInt32() : report.Margins.Bottom;
                int left = marginsEl.TryGetProperty("left", out JsonElement leftEl) && leftEl.ValueKind != JsonValueKind.Null ? leftEl.GetInt32() : report.Margins.Left;
                int right = marginsEl.TryGetProperty("right", out JsonElement rightEl) && rightEl.ValueKind != JsonValueKind.Null ? rightEl.GetInt32() : report.Margins.Right;
                Margins margins = new Margins(left, right, top, bottom);
                SetProperty(changeService, report, "Margins", () => report.Margins = margins);
            }

            panel.AlveZaInvalidateDesignSurface();
            return Ok(JsonSerializer.Serialize(new { applied = true }));
        }

        // Grows a band, never shrinks it, so content placed near its bottom edge fits.
        private const float BandBottomPaddingTenthsOfMm = 10f;

        /// <summary>
        /// contentBottomY is the new control's Y plus its height, and a padding of 10 is added
        /// below it. A band 50 high holding a control at Y 40 with height 30 needs 80 and grows to
        /// 80; a band already 120 high is left alone.
        /// </summary>
        private static void GrowBandToFit(Band band, float contentBottomY, IComponentChangeService changeService)
        {
            float requiredHeight = contentBottomY + BandBottomPaddingTenthsOfMm;
            if (band.HeightF < requiredHeight)
            {
                PropertyDescriptor prop = TypeDescriptor.GetProperties(band)["HeightF"];
                changeService.OnComponentChanging(band, prop);
                band.HeightF = requiredHeight;
                changeService.OnComponentChanged(band, prop, null, null);
            }
        }

        /// <summary>
        /// Looks up the descriptor by exact name on the component, then runs the assignment between
        /// the changing and changed notifications. The apply delegate is what actually writes the
        /// value.
        /// </summary>
        private static void SetProperty(IComponentChangeService changeService, object component, string propertyName, Action apply)
        {
            PropertyDescriptor prop = TypeDescriptor.GetProperties(component)[propertyName];
            changeService.OnComponentChanging(component, prop);
            apply();
            changeService.OnComponentChanged(component, prop, null, null);
        }

        /// <summary>
        /// One pixel at 96 DPI is 25.4 / 96 ≈ 0.26458 mm, which is 2.6458333 tenths of a
        /// millimetre. The layout units here are tenths of a millimetre, while TextRenderer
        /// measures in pixels.
        /// </summary>
        private const float PixelsToTenthsOfMmAt96Dpi = 2.6458333f;

        /// <summary>
        /// An empty or null text is measured as one space, so a blank caption still gets a small
        /// positive width instead of zero.
        /// </summary>
        private static float MeasureTextWidthTenthsOfMm(string text, Font font)
        {
            if (string.IsNullOrEmpty(text)) text = " ";
            Size measured = TextRenderer.MeasureText(text, font);
            return measured.Width * PixelsToTenthsOfMmAt96Dpi;
        }

        /// <summary>
        /// "Ay" includes both a capital and a descender, so the measured height covers a full text
        /// line. A 19 px line becomes 19 × 2.6458333 ≈ 50.3.
        /// </summary>
        private static float MeasureLineHeightTenthsOfMm(Font font)
        {
            Size measured = TextRenderer.MeasureText("Ay", font);
            return measured.Height * PixelsToTenthsOfMmAt96Dpi;
        }

        private static DesignerCommandResponse Ok(string json)
        {
            // Every success payload is cleaned first and then parsed. Invalid JSON makes Parse
            // throw, and the dispatcher turns that into an InternalError response instead of a
            // malformed success.
            using (JsonDocument doc = JsonDocument.Parse(SanitizeControlCharsInStrings(json)))
            {
                // Cloned - doc itself is disposed at the end of this call.
                return DesignerCommandResponse.Ok(doc.RootElement.Clone());
            }
        }

        // Replaces raw control characters (below 0x20) inside JSON string values with their JSON
        // escape sequences, leaving everything else, including existing escapes, untouched.
        private static string SanitizeControlCharsInStrings(string json)
        {
            if (string.IsNullOrEmpty(json))
                return json;

            // The builder is created only at the first character that needs replacing; until then
            // nothing is copied.
            StringBuilder sb = null;
            bool inString = false;
            bool escaped = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (inString)
                {
                    // The character right after a backslash is taken literally, so an escaped
                    // quote does not end the string.
                    if (escaped)
                    {
                        escaped = false;
                    }
                    else if (c == '\\')
                    {
                        escaped = true;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }
                    else if (c < 0x20)
                    {
                        if (sb == null)
                            sb = new StringBuilder(json, 0, i, json.Length + 16);
                        switch (c)
                        {
                            case '\r': sb.Append("\\r"); break;
                            case '\n': sb.Append("\\n"); break;
                            case '\t': sb.Append("\\t"); break;
                            default: sb.Append("\\u" + ((int)c).ToString("x4")); break;
                        }
                        // The replaced character itself is skipped, because the escape has already
                        // been appended in its place.
                        continue;
                    }
                }
                else if (c == '"')
                {
                    inString = true;
                }
                // Before the first replacement the builder is null and this does nothing;
                // afterwards it copies every character that was not replaced.
                sb?.Append(c);
            }
            return sb?.ToString() ?? json;
        }

        /// <summary>
        /// Depth-first listing. Top-level bands have depth 0, and the bands inside a nested report
        /// band are listed right after it with depth one higher, so the list order matches the band
        /// tree.
        /// </summary>
        private static void CollectBands(BandCollection bands, int depth, List<object> result)
        {
            foreach (Band band in bands)
            {
                result.Add(new { name = band.Name, type = band.GetType().Name, depth = depth });
                if (band is XtraReportBase)
                    CollectBands(((XtraReportBase)band).Bands, depth + 1, result);
            }
        }

        /// <summary>
        /// A data item band is looked up first and its TableNo returned; otherwise a record of that
        /// name (ignoring case) gives its No. Null means neither exists, which callers report as
        /// BandNotFound.
        /// </summary>
        private static int? FindDataItemTableNo(XtraReport report, string dataItemName)
        {
            AlveZaDataItemBand dataItemBand = FindBand(report, dataItemName) as AlveZaDataItemBand;
            if (dataItemBand != null)
                return dataItemBand.TableNo;

            XtraReport.AlveZaRecord record = report.Records.FirstOrDefault(r => string.Equals(r.Name, dataItemName, StringComparison.OrdinalIgnoreCase));
            return record?.No;
        }

        /// <summary>
        /// Uses the same lookup order as FindDataItemTableNo, so it returns the band or record
        /// whose table number was used to find the field.
        /// </summary>
        private static object FindDataItemOrRecord(XtraReport report, string dataItemName)
        {
            AlveZaDataItemBand dataItemBand = FindBand(report, dataItemName) as AlveZaDataItemBand;
            if (dataItemBand != null)
                return dataItemBand;
            return report.Records.FirstOrDefault(r => string.Equals(r.Name, dataItemName, StringComparison.OrdinalIgnoreCase));
        }

        // BLOB, Media and FlowField fields must be listed in the data item's CalcFields to be
        // filled; adds the field there if it is not already present.
        private static void EnsureCalcField(object dataItemOrRecord, AlveZa.TableUtils.NavField field, IComponentChangeService changeService)
        {
            // Field type must equal "BLOB" or "Media" exactly, while the FlowField class check
            // ignores case. Ordinary fields return at once without touching CalcFields.
            bool isCalculated = field.Type == "BLOB" || field.Type == "Media"
                || string.Equals(field.Class, "FlowField", StringComparison.OrdinalIgnoreCase);
            if (!isCalculated)
                return;

            PropertyDescriptor calcFieldsProp = TypeDescriptor.GetProperties(dataItemOrRecord)["CalcFields"];
            // Objects without a CalcFields property are left unchanged, without an error.
            if (calcFieldsProp == null)
                return;

            string currentCalcFields = calcFieldsProp.GetValue(dataItemOrRecord) as string;
            // The existing list is parsed so that a field already present is not added twice; a
            // field of the same name added earlier is detected here.
            var existing = new AlveZa.FieldList(currentCalcFields ?? string.Empty, true, '\0');
            string calcFieldName = AlveZa.Utils.CreateValidVariableName(field.FieldName);
            if (existing.Fields.Contains(calcFieldName))
                return;

            // The new name is appended after a comma. CalcFields "Amount" plus a BLOB field gives
            // "Amount,<name>", and an empty list gives just the name. The name is whatever
            // CreateValidVariableName makes of the field's FieldName.
            string newCalcFields = string.IsNullOrEmpty(currentCalcFields) ? calcFieldName : currentCalcFields + "," + calcFieldName;
            changeService.OnComponentChanging(dataItemOrRecord, calcFieldsProp);
            calcFieldsProp.SetValue(dataItemOrRecord, newCalcFields);
            changeService.OnComponentChanged(dataItemOrRecord, calcFieldsProp, null, null);
        }

        private static Band FindBand(XtraReport report, string bandName)
        {
            return FindBandRecursive(report.Bands, bandName);
        }

        /// <summary>
        /// Depth-first, ignoring case. Each band is compared before its nested bands are searched,
        /// and the first match wins, so a top-level band shadows a nested one with the same name.
        /// </summary>
        private static Band FindBandRecursive(BandCollection bands, string bandName)
        {
            foreach (Band band in bands)
            {
                if (string.Equals(band.Name, bandName, StringComparison.OrdinalIgnoreCase))
                    return band;

                if (band is XtraReportBase)
                {
                    Band found = FindBandRecursive(((XtraReportBase)band).Bands, bandName);
                    if (found != null)
                        return found;
                }
            }
            return null;
        }

        private static XRControl FindControlInReport(XtraReport report, string name)
        {
            return FindControlInBands(report.Bands, name);
        }

        /// <summary>
        /// For each band its controls are searched before the nested bands below it. Band names are
        /// never compared here; FindBand covers those.
        /// </summary>
        private static XRControl FindControlInBands(BandCollection bands, string name)
        {
            foreach (Band band in bands)
            {
                XRControl found = FindControlRecursive(band.Controls, name);
                if (found != null)
                    return found;

                if (band is XtraReportBase)
                {
                    found = FindControlInBands(((XtraReportBase)band).Bands, name);
                    if (found != null)
                        return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Compares a control's own name before descending into its children, so the first match in
        /// depth-first order wins.
        /// </summary>
        private static XRControl FindControlRecursive(XRControlCollection controls, string name)
        {
            foreach (XRControl control in controls)
            {
                if (string.Equals(control.Name, name, StringComparison.OrdinalIgnoreCase))
                    return control;

                if (control.Controls != null && control.Controls.Count > 0)
                {
                    XRControl found = FindControlRecursive(control.Controls, name);
                    if (found != null)
                        return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves a target by name for the generic property tools: the report itself (empty id
        /// or "Report"), a control, a band or a data item record. "Parent.Child" ids resolve the
        /// parent and then read its named property.
        /// </summary>
        private static object ResolveTarget(XtraReport report, string targetId)
        {
            if (string.IsNullOrEmpty(targetId) || string.Equals(targetId, "Report", StringComparison.OrdinalIgnoreCase))
                return report;

            // Only the first dot splits the id. "Table1.Rows" resolves Table1 and then reads its
            // Rows property, while in "A.B.C" the whole "B.C" is used as a single property name. A
            // missing property yields null.
            int dot = targetId.IndexOf('.');
            if (dot > 0)
            {
                object parent = ResolveTarget(report, targetId.Substring(0, dot));
                if (parent == null)
                    return null;
                PropertyDescriptor prop = TypeDescriptor.GetProperties(parent)[targetId.Substring(dot + 1)];
                return prop?.GetValue(parent);
            }

            // The search order is controls, then bands, then records. When a control and a band
            // share a name ignoring case, the control is returned.
            XRControl control = FindControlInReport(report, targetId);
            if (control != null)
                return control;

            Band band = FindBand(report, targetId);
            if (band != null)
                return band;

            XtraReport.AlveZaRecord record = report.Records.FirstOrDefault(r => string.Equals(r.Name, targetId, StringComparison.OrdinalIgnoreCase));
            return record;
        }

        /// <summary>
        /// string implements IEnumerable but is treated as a scalar value. Any other enumerable
        /// type, such as Controls or Bands, counts as a collection that the property tools refuse
        /// to set or list.
        /// </summary>
        private static bool IsCollectionProperty(PropertyDescriptor property)
        {
            return property.PropertyType != typeof(string)
                && typeof(System.Collections.IEnumerable).IsAssignableFrom(property.PropertyType);
        }

        /// <summary>
        /// A numeric tableNo wins, and its value is returned as is, without checking that the table
        /// exists; callers that need a real table look it up afterwards. Otherwise tableName is
        /// matched ignoring case. 0 means nothing usable was given.
        /// </summary>
        private static int ResolveTableNo(XtraReport report, JsonElement parameters)
        {
            if (parameters.ValueKind != JsonValueKind.Object)
                return 0;

            JsonElement tableNoEl;
            if (parameters.TryGetProperty("tableNo", out tableNoEl) && tableNoEl.ValueKind == JsonValueKind.Number)
                return tableNoEl.GetInt32();

            JsonElement tableNameEl;
            if (parameters.TryGetProperty("tableName", out tableNameEl))
            {
                string tableName = tableNameEl.GetString();
                List<AlveZa.TableUtils.NavTable> tables = report.GetNavTableList();
                AlveZa.TableUtils.NavTable table = tables?.FirstOrDefault(t => string.Equals(t.TableName, tableName, StringComparison.OrdinalIgnoreCase));
                return table?.TableNo ?? 0;
            }

            return 0;
        }

        // Each comma-separated "Left=FIELD(Right)" segment gets its identifiers quoted where needed.
        private static string NormalizeDataItemLink(string dataItemLink)
        {
            if (string.IsNullOrEmpty(dataItemLink))
                return dataItemLink;

            // Segments are split on commas, and any segment that does not fit the
            // Left=FIELD(Right) shape is kept as it was. For example, No.=FIELD(Document No.)
            // becomes "No."=FIELD("Document No.").
            string[] segments = dataItemLink.Split(',');
            for (int i = 0; i < segments.Length; i++)
            {
                System.Text.RegularExpressions.Match match = DataItemLinkSegment.Match(segments[i]);
                if (match.Success)
                    segments[i] = QuoteAlIdentifierIfNeeded(match.Groups["left"].Value) + "=FIELD(" + QuoteAlIdentifierIfNeeded(match.Groups["right"].Value) + ")";
            }
            return string.Join(",", segments);
        }

        /// <summary>
        /// Identifiers made of letters, digits and underscores that do not start with a digit stay
        /// bare. Anything else is wrapped in double quotes with inner quotes doubled, so Ship-to
        /// Code becomes "Ship-to Code". A value that already starts and ends with a quote is
        /// returned trimmed but otherwise unchanged.
        /// </summary>
        private static string QuoteAlIdentifierIfNeeded(string name)
        {
            name = name.Trim();
            // Already quoted.
            if (name.Length >= 2 && name[0] == '"' && name[name.Length - 1] == '"')
                return name;
            return System.Text.RegularExpressions.Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_]*$")
                ? name
                : "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Each side is either a quoted identifier (where "" stands for a literal quote) or bare
        /// text up to "=" or ")". The FIELD keyword ignores case, and spaces around every part are
        /// allowed, so " x = field ( y ) " matches with left x and right y.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex DataItemLinkSegment = new System.Text.RegularExpressions.Regex(
            @"^\s*(?<left>""(?:[^""]|"""")*""|[^=]+?)\s*=\s*FIELD\s*\(\s*(?<right>""(?:[^""]|"""")*""|[^)]+?)\s*\)\s*$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns null when the parameters are not an object, when the key is absent, or when the
        /// value is JSON null. Any other non-string value makes GetString throw, which the
        /// dispatcher reports as InternalError.
        /// </summary>
        private static string GetString(JsonElement parameters, string propertyName)
        {
            JsonElement el;
            return parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty(propertyName, out el)
                ? el.GetString()
                : null;
        }

        /// <summary>
        /// The default is used only when the key is absent. A JSON null or any non-integer value
        /// makes GetInt32 throw instead of falling back to the default.
        /// </summary>
        private static int GetInt(JsonElement parameters, string propertyName, int defaultValue)
        {
            JsonElement el;
            return parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty(propertyName, out el)
                ? el.GetInt32()
                : defaultValue;
        }

        /// <summary>
        /// A JSON null falls back to the default, just like a missing key; other non-boolean values
        /// throw.
        /// </summary>
        private static bool GetBool(JsonElement parameters, string propertyName, bool defaultValue)
        {
            JsonElement el;
            return parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty(propertyName, out el) && el.ValueKind != JsonValueKind.Null
                ? el.GetBoolean()
                : defaultValue;
        }

        private static bool? GetNullableBool(JsonElement parameters, string propertyName)
        {
            JsonElement el;
            return parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty(propertyName, out el) && el.ValueKind != JsonValueKind.Null
                ? (bool?)el.GetBoolean()
                : null;
        }

        /// <summary>
        /// Reads a number nested one level down, such as {"location":{"x":50}}, where x becomes 50
        /// and a missing y falls back to the default. A container that is not an object, a missing
        /// key or a null value all give the default.
        /// </summary>
        private static float GetFloat(JsonElement parameters, string objectName, string propertyName, float defaultValue)
        {
            JsonElement container;
            if (parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty(objectName, out container) && container.ValueKind == JsonValueKind.Object)
            {
                JsonElement el;
                if (container.TryGetProperty(propertyName, out el) && el.ValueKind != JsonValueKind.Null)
                    return (float)el.GetDouble();
            }
            return defaultValue;
        }

        /// <summary>
        /// A minimal converter context that exposes only the target instance and its property
        /// descriptor. It has no container or services, and it accepts component changes without
        /// raising notifications, because this dispatcher raises its own notifications around each
        /// SetValue.
        /// </summary>
        private sealed class SimpleTypeDescriptorContext : ITypeDescriptorContext
        {
            public SimpleTypeDescriptorContext(object instance, PropertyDescriptor property)
            {
                Instance = instance;
                PropertyDescriptor = property;
            }

            public IContainer Container { get { return null; } }

            public object Instance { get; }

            public PropertyDescriptor PropertyDescriptor { get; }

            public void OnComponentChanged() { }

            public bool OnComponentChanging() { return true; }

            public object GetService(Type serviceType) { return null; }
        }

        /// <summary>
        /// Holds one column's cell binding for AddTable. A null Expression marks an unbound column,
        /// and Bold makes the cells in that column use a bold font.
        /// </summary>
        private struct ColumnBinding
        {
            public string Expression;
            public bool Bold;
            public string FieldName;
        }
    }
}
