using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlveZa.Designer.McpContracts
{
    /// <summary>
    /// One command sent from the MCP server to the Designer over the pipe. The JSON names are
    /// fixed here because the Designer reads the request with default (case-sensitive) options.
    /// </summary>
    public sealed class DesignerCommandRequest
    {
        [JsonPropertyName("command")]
        public string Command { get; set; }

        /// <summary>
        /// The command's arguments as one JSON object, read by name in the dispatcher.
        /// </summary>
        [JsonPropertyName("parameters")]
        public JsonElement Parameters { get; set; }

        /// <summary>
        /// The design panel to act on; null means the active one.
        /// </summary>
        [JsonPropertyName("targetPanelId")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string TargetPanelId { get; set; }
    }
}
