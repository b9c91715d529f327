/*
 * Wraps extension-inspection commands as MCP tools. Each one forwards a named command and its
 * arguments through the DesignerPipeClient and returns the raw reply. The expected flow starts
 * with list_extensions or list_report_dependencies, which yield appId, appName, publisher and
 * version. Those four values feed list_extension_tables, whose id, name and kind then feed
 * describe_extension_table. The four identifying strings are required parameters with no defaults,
 * and nothing here checks that they describe one and the same extension.
 */
using System.ComponentModel;
using AlveZa.Designer.McpServer.DesignerConnection;
using ModelContextProtocol.Server;

namespace AlveZa.Designer.McpServer.Tools;

[McpServerToolType]
public static class ExtensionTools
{
    [McpServerTool(Name = "list_extensions"), Description("Lists every AL extension installed on the connected Business Central environment (appId, appName, publisher, version). Use this to find an extension to inspect, e.g. 'Base Application' or 'AlveZa Core'.")]
    public static async Task<string> ListExtensions(DesignerPipeClient client)
    {
        // The payload is empty because the command takes no arguments; the environment queried is
        // whatever the Designer is connected to.
        var r = await client.SendAsync("ListExtensions", new { });
        return r.GetRawText();
    }

    [McpServerTool(Name = "list_report_dependencies"), Description("Lists the currently active report's own extension plus the extensions it declares as dependencies (e.g. Base Application, AlveZa Core). Use this to find which extensions are relevant to the report you're building.")]
    public static async Task<string> ListReportDependencies(DesignerPipeClient client)
    {
        // No report or panel id is passed, so the command relies on whichever report tab the
        // Designer has active.
        var r = await client.SendAsync("ListReportDependencies", new { });
        return r.GetRawText();
    }

    [McpServerTool(Name = "list_extension_tables"), Description("Downloads and unpacks an extension (by appId/appName/publisher/version, as returned by list_extensions or list_report_dependencies) and lists its AL tables and table extensions (id, name, kind). Use describe_extension_table to read one object's AL source.")]
    public static async Task<string> ListExtensionTables(
        DesignerPipeClient client,
        [Description("The extension's app ID, e.g. as returned by list_extensions.")] string appId,
        [Description("The extension's app name.")] string appName,
        [Description("The extension's publisher.")] string publisher,
        [Description("The extension's version.")] string version)
    {
        // The four identifying values go out together in one payload; this method passes them
        // through without validating or combining them.
        var r = await client.SendAsync("ListExtensionTables", new { appId, appName, publisher, version });
        return r.GetRawText();
    }

    [McpServerTool(Name = "describe_extension_table"), Description("Downloads and unpacks an extension and returns the AL source code for one of its tables or table extensions, for inspiration on how tables are structured and how they relate to each other (a tableextension's AL source shows which table it extends).")]
    public static async Task<string> DescribeExtensionTable(
        DesignerPipeClient client,
        [Description("The extension's app ID, e.g. as returned by list_extensions.")] string appId,
        [Description("The extension's app name.")] string appName,
        [Description("The extension's publisher.")] string publisher,
        [Description("The extension's version.")] string version,
        [Description("The table's object ID, as returned by list_extension_tables.")] int id,
        [Description("The table's object name, as returned by list_extension_tables.")] string name,
        [Description("The AL object kind: 'table' or 'tableextension', as returned by list_extension_tables.")] string objectType = "table")
    {
        // objectType defaults to "table", so describing a table extension requires passing
        // "tableextension" explicitly. That string is forwarded unchecked, and both id and name
        // are sent.
        var r = await client.SendAsync("DescribeExtensionTable", new { appId, appName, publisher, version, id, name, objectType });
        return r.GetRawText();
    }
}
