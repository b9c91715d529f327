/*
 * Exposes three argument-free queries on the Designer's open reports as MCP tools. Each sends an
 * empty payload under a fixed command name through the DesignerPipeClient and returns the reply's
 * raw text unchanged.
 */
using System.ComponentModel;
using AlveZa.Designer.McpServer.DesignerConnection;
using ModelContextProtocol.Server;

namespace AlveZa.Designer.McpServer.Tools;

[McpServerToolType]
public static class LayoutTools
{
    [McpServerTool(Name = "list_open_reports"), Description("Lists the report tabs currently open in the running AlveZa Designer.")]
    public static async Task<string> ListOpenReports(DesignerPipeClient client)
    {
        var r = await client.SendAsync("ListOpenReports", new { });
        return r.GetRawText();
    }

    [McpServerTool(Name = "describe_layout"), Description("Returns a readable JSON snapshot of the currently active report's layout (bands and controls) in the Designer.")]
    public static async Task<string> DescribeLayout(DesignerPipeClient client)
    {
        // No panel id is passed, so the snapshot comes from whichever tab the Designer treats as
        // active.
        var r = await client.SendAsync("DescribeLayout", new { });
        return r.GetRawText();
    }

    [McpServerTool(Name = "list_bands"), Description("Lists the bands (sections) of the currently active report, including nested data items.")]
    public static async Task<string> ListBands(DesignerPipeClient client)
    {
        // No panel id is passed here either, so the bands come from the active tab.
        var r = await client.SendAsync("ListBands", new { });
        return r.GetRawText();
    }
}
