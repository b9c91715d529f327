/*
 * Turns optional page-setup arguments into a single SetPageSetup command for the Designer. The
 * four margins are grouped into one nested object and the raw reply is returned.
 */
using System.ComponentModel;
using AlveZa.Designer.McpServer.DesignerConnection;
using ModelContextProtocol.Server;

namespace AlveZa.Designer.McpServer.Tools;

[McpServerToolType]
public static class PageTools
{
    [McpServerTool(Name = "set_page_setup"), Description("Changes page setup for the active report: orientation, paper kind, page size, or margins.")]
    public static async Task<string> SetPageSetup(
        DesignerPipeClient client,
        [Description("true for landscape, false for portrait.")] bool? landscape = null,
        [Description("A System.Drawing.Printing.PaperKind name, e.g. 'A4' or 'Letter'.")] string? paperKind = null,
        [Description("Page width in tenths of a millimeter.")] int? pageWidth = null,
        [Description("Page height in tenths of a millimeter.")] int? pageHeight = null,
        [Description("Top margin in tenths of a millimeter.")] int? marginTop = null,
        [Description("Bottom margin in tenths of a millimeter.")] int? marginBottom = null,
        [Description("Left margin in tenths of a millimeter.")] int? marginLeft = null,
        [Description("Right margin in tenths of a millimeter.")] int? marginRight = null)
    {
        // margins is sent as an object only when at least one margin is given, and as null
        // otherwise. For example, marginLeft = 150 alone yields { top = null, bottom = null, left
        // = 150, right = null }, which in the stated tenths of a millimeter is 15 mm.
        object? margins = (marginTop.HasValue || marginBottom.HasValue || marginLeft.HasValue || marginRight.HasValue)
            ? new { top = marginTop, bottom = marginBottom, left = marginLeft, right = marginRight }
            : null;
        // Unset top-level settings are sent as null as well, so telling apart the settings that
        // were given is left to the Designer side.
        var r = await client.SendAsync("SetPageSetup", new { landscape, paperKind, pageWidth, pageHeight, margins });
        return r.GetRawText();
    }
}
