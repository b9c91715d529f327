using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlveZa.Designer.McpContracts
{
    /// <summary>
    /// The Designer's reply to one <see cref="DesignerCommandRequest"/>. The MCP server hands
    /// this envelope on to the client as it is, so its JSON names are the ones the client sees.
    /// </summary>
    public sealed class DesignerCommandResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        /// <summary>
        /// The command's result; absent on an error.
        /// </summary>
        [JsonPropertyName("result")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public JsonElement? Result { get; set; }

        /// <summary>
        /// One of the <see cref="DesignerErrorCodes"/>; absent on success.
        /// </summary>
        [JsonPropertyName("errorCode")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ErrorCode { get; set; }

        [JsonPropertyName("errorMessage")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Notices the Designer would have shown as dialogs during the command; absent when none.
        /// </summary>
        [JsonPropertyName("warnings")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string[] Warnings { get; set; }

        public static DesignerCommandResponse Ok(JsonElement result)
        {
            return new DesignerCommandResponse { Success = true, Result = result };
        }

        public static DesignerCommandResponse Error(string code, string message)
        {
            return new DesignerCommandResponse { Success = false, ErrorCode = code, ErrorMessage = message };
        }
    }

    /// <summary>
    /// The error codes both sides of the pipe name.
    /// </summary>
    public static class DesignerErrorCodes
    {
        public const string NoDesignerRunning = "NoDesignerRunning";
        public const string NoActiveReport = "NoActiveReport";
        public const string InternalError = "InternalError";
        public const string BandNotFound = "BandNotFound";
        public const string UnknownField = "UnknownField";
        public const string UnknownTable = "UnknownTable";
    }
}
