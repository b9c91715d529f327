/*
 * Exposes the Designer's report-level commands as MCP tools. These cover listing reports and
 * custom layouts on Business Central, opening either one or a disk file as a new tab, creating a
 * blank report, closing the active tab, and saving. Each method forwards a fixed command name and
 * payload through the DesignerPipeClient and returns the raw reply. The open calls come before the
 * layout tools, since the opened tab becomes the active one they act on. The three save methods
 * also accept an optional targetPanelId, which goes to SendAsync as a separate argument rather
 * than inside the payload.
 */
using System.ComponentModel;
using AlveZa.Designer.McpServer.DesignerConnection;
using ModelContextProtocol.Server;

namespace AlveZa.Designer.McpServer.Tools;

[McpServerToolType]
public static class ReportBrowsingTools
{
    [McpServerTool(Name = "list_reports"), Description("Lists the AL report objects available on the connected Business Central environment (id, name). Use open_report to open one of them in the Designer, the same as the 'Open Report from Server' toolbar button.")]
    public static async Task<string> ListReports(DesignerPipeClient client)
    {
        // This takes no arguments; the ids in its reply are what OpenReport expects.
        var r = await client.SendAsync("ListReports", new { });
        return r.GetRawText();
    }

    [McpServerTool(Name = "list_custom_layouts"), Description("Lists the custom (AlveZa) report layouts available on the connected Business Central environment - reportId, reportName, code, description, layoutType (Rdlc/Word), and isOrphan (true if the layout has no matching report object). Use open_custom_layout to open one of them in the Designer, the same as the 'Open Custom Layout from Server' toolbar button.")]
    public static async Task<string> ListCustomLayouts(DesignerPipeClient client)
    {
        // This takes no arguments; the reportId and code from its reply are what OpenCustomLayout
        // needs.
        var r = await client.SendAsync("ListCustomLayouts", new { });
        return r.GetRawText();
    }

    [McpServerTool(Name = "open_report"), Description("Opens an AL report object from the connected Business Central environment as a new tab in the Designer, the same as picking it from the 'Open Report from Server' dialog. The opened report becomes the active tab, so describe_layout/list_bands afterwards target it without needing a panel id. Use list_reports first to find the id.")]
    public static async Task<string> OpenReport(
        DesignerPipeClient client,
        [Description("The report object's id, as returned by list_reports.")] int id)
    {
        // id is a required int with no default, and no range check is made here before it is sent.
        var r = await client.SendAsync("OpenReport", new { id });
        return r.GetRawText();
    }

    [McpServerTool(Name = "open_custom_layout"), Description("Opens a custom (AlveZa) report layout from the connected Business Central environment as a new tab in the Designer, the same as picking it from the 'Open Custom Layout from Server' dialog. The opened layout becomes the active tab, so describe_layout/list_bands afterwards target it without needing a panel id. Use list_custom_layouts first to find the reportId/code.")]
    public static async Task<string> OpenCustomLayout(
        DesignerPipeClient client,
        [Description("The report id the layout belongs to, as returned by list_custom_layouts.")] int reportId,
        [Description("The layout's code, as returned by list_custom_layouts. Optional if the report only has one custom layout.")] string? code = null)
    {
        // code defaults to null and is sent even when null. This method only forwards it, so
        // picking the single layout from reportId alone would happen on the Designer side.
        var r = await client.SendAsync("OpenCustomLayout", new { reportId, code });
        return r.GetRawText();
    }

    [McpServerTool(Name = "open_report_from_file"), Description("Opens a report/layout file from disk as a new tab in the Designer, the same as the 'Open Report from File' toolbar button. Supports .txt, .al, .rdl, .rdlc, .docx and .xlsx. The opened report becomes the active tab, so describe_layout/list_bands afterwards target it without needing a panel id. Not supported: .fornavlayouts (needs an interactive picker for multi-layout bundles).")]
    public static async Task<string> OpenReportFromFile(
        DesignerPipeClient client,
        [Description("Absolute path to the report/layout file on disk.")] string filePath)
    {
        // filePath is forwarded as given. Nothing here checks that it is absolute, that the file
        // exists or that the extension is supported, so a .fornavlayouts path or a missing file is
        // left for the Designer to handle.
        var r = await client.SendAsync("OpenReportFromFile", new { filePath });
        return r.GetRawText();
    }

    [McpServerTool(Name = "new_report"), Description("Creates a new, blank report from the AlveZa report gallery's Empty Template, the same as the toolbar's 'New' button, and opens it as a new tab in the Designer. Requires internet access to www.alveza.example. The new report becomes the active tab, so add_root_data_item/add_label/etc afterwards target it without needing a panel id.")]
    public static async Task<string> NewReport(DesignerPipeClient client)
    {
        // The payload is empty; fetching the template and creating the tab both happen in the
        // Designer, not in this method.
        var r = await client.SendAsync("NewReport", new { });
        return r.GetRawText();
    }

    [McpServerTool(Name = "close_report"), Description("Closes the currently active report tab in the Designer, discarding any unsaved in-memory changes without prompting (use save_custom_layout first if they need to be kept). Useful when scripting through many reports one at a time via open_report, to avoid piling up tabs.")]
    public static async Task<string> CloseReport(DesignerPipeClient client)
    {
        // Unlike the save methods, this passes no panel id, so this tool cannot name a background
        // tab to close. No confirmation step happens here.
        var r = await client.SendAsync("CloseReport", new { });
        return r.GetRawText();
    }

    [McpServerTool(Name = "save_custom_layout"), Description(
        "Uploads a report's current in-memory layout to Business Central as a custom layout, the same as the 'Save as Custom Layout on Server' toolbar button. This WRITES to the connected Business Central environment. Whether " +
        "it creates a brand-new custom layout or overwrites an existing one depends on how the report was opened: open_report leaves it uncustomized so this creates a new layout, while open_custom_layout targets that " +
        "layout's existing code so this overwrites it. Returns the layout's code (new or existing) once saved.")]
    public static async Task<string> SaveCustomLayout(
        DesignerPipeClient client,
        [Description("If true, also makes this the report's active/default layout in Business Central so it's used immediately. Defaults to false (save only).")] bool activate = false,
        [Description("The id of an already-open report tab to target, as returned by list_open_reports. Defaults to the currently active tab - pass this to save/activate a background tab without switching to it first (e.g. re-saving the same report to flip activate to true after already saving it once).")] string? targetPanelId = null)
    {
        // activate travels in the payload, while targetPanelId goes to SendAsync as its third
        // argument and is null when omitted. For example, a second call with activate = true and
        // the panel id from list_open_reports re-sends that tab's layout with activation
        // requested, without switching tabs first.
        var r = await client.SendAsync("SaveCustomLayout", new { activate }, targetPanelId);
        return r.GetRawText();
    }

    [McpServerTool(Name = "save_report"), Description(
        "Saves a report the same way the toolbar's plain 'Save' button does, back to wherever it actually came " +
        "from - the original file on disk for one opened via open_report_from_file, or Business Central for one " +
        "opened via open_report/open_custom_layout (use save_custom_layout instead for explicit control over " +
        "that BC upload, e.g. the activate flag). This is the right tool for persisting edits to a locally-opened " +
        "report/layout file - save_custom_layout always uploads to Business Central regardless of where the report " +
        "came from.")]
    public static async Task<string> SaveReport(
        DesignerPipeClient client,
        [Description("The id of an already-open report tab to target, as returned by list_open_reports. Defaults to the currently active tab.")] string? targetPanelId = null)
    {
        // The payload is empty. Where the save goes depends on how the tab was opened, which the
        // Designer decides; targetPanelId only picks the tab.
        var r = await client.SendAsync("SaveReport", new { }, targetPanelId);
        return r.GetRawText();
    }

    [McpServerTool(Name = "save_report_to_file"), Description(
        "Saves a report to an explicit file path, the same as the toolbar's 'Save As' dialog but without the " +
        "picker. Supports .rdl, .rdlc, .docx, .xlsx, .al, .txt and .json (whichever the report actually supports " +
        "- e.g. an AL extension report can't be saved as .txt); the format is chosen from the file extension. Not " +
        "supported: .app (its underlying save path has its own interactive prompts not safe to reach unattended) and " +
        ".bin (Debug Mode only). After this call the report's 'save to wherever it came from' target (used by " +
        "save_report) becomes this new file path.")]
    public static async Task<string> SaveReportToFile(
        DesignerPipeClient client,
        [Description("Absolute path to save to, including the extension that selects the format (e.g. '.rdlc', '.al').")] string filePath,
        [Description("The id of an already-open report tab to target, as returned by list_open_reports. Defaults to the currently active tab.")] string? targetPanelId = null)
    {
        // Only the path is in the payload and no format is passed separately, so the extension in
        // filePath is all the Designer has to go by; for example, 'report.rdlc' selects RDLC. No
        // extension check is made here, so .app or .bin paths are still sent.
        var r = await client.SendAsync("SaveReportToFile", new { filePath }, targetPanelId);
        return r.GetRawText();
    }
}
