using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using AlveZa.Designer.McpContracts;

namespace AlveZa.Designer.McpServer.DesignerConnection;

/// <summary>
/// The server's side of the Designer's named pipe (<c>AlveZa.Designer.Mcp.&lt;pid&gt;</c>). Each
/// message is a 4-byte little-endian length followed by UTF-8 JSON, in both directions. One
/// connection is kept and shared by every tool call; calls are sent one at a time.
/// </summary>
public sealed class DesignerPipeClient : IDisposable
{
    private const string PipeNamePrefix = "AlveZa.Designer.Mcp.";

    /// <summary>
    /// The Designer reads parameter names case-sensitively in camelCase (columnBindings'
    /// dataItemName, fieldName, caption, fieldGroup), and reads a control's position as
    /// "location"; the tools write it as position = new { x, y }.
    /// </summary>
    private static readonly JsonSerializerOptions ParameterOptions = new() { PropertyNamingPolicy = new DesignerParameterNamingPolicy() };

    private readonly SemaphoreSlim _gate = new(1, 1);
    private NamedPipeClientStream? _pipe;

    /// <summary>
    /// Sends one command and returns the Designer's whole response envelope. With no Designer
    /// running, or when it goes away during the call, the envelope carries NoDesignerRunning.
    /// </summary>
    public async Task<JsonElement> SendAsync(string command, object parameters, string? targetPanelId = null)
    {
        var request = new DesignerCommandRequest
        {
            Command = command,
            Parameters = JsonSerializer.SerializeToElement(parameters, ParameterOptions),
            TargetPanelId = targetPanelId,
        };
        var payload = JsonSerializer.SerializeToUtf8Bytes(request);

        await _gate.WaitAsync();
        try
        {
            // A kept connection may be stale (the Designer was restarted): when writing to it
            // fails, the request cannot have arrived, so it is sent once more on a new one.
            var reused = _pipe != null;
            _pipe ??= Connect();
            if (_pipe == null)
            {
                return NoDesigner("No running AlveZa Designer was found. Start the Designer and try again.");
            }

            try
            {
                await WriteFrameAsync(_pipe, payload);
            }
            catch (IOException) when (reused)
            {
                Drop();
                _pipe = Connect();
                if (_pipe == null)
                {
                    return NoDesigner("No running AlveZa Designer was found. Start the Designer and try again.");
                }

                await WriteFrameAsync(_pipe, payload);
            }

            using var document = JsonDocument.Parse(await ReadFrameAsync(_pipe));
            return document.RootElement.Clone();
        }
        catch (IOException ex)
        {
            Drop();
            return NoDesigner("The connection to the AlveZa Designer was lost: " + ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        Drop();
        _gate.Dispose();
    }

    private void Drop()
    {
        _pipe?.Dispose();
        _pipe = null;
    }

    private static JsonElement NoDesigner(string message)
    {
        return JsonSerializer.SerializeToElement(DesignerCommandResponse.Error(DesignerErrorCodes.NoDesignerRunning, message));
    }

    /// <summary>
    /// Tries each Designer pipe whose process is still alive and keeps the first that answers.
    /// </summary>
    private static NamedPipeClientStream? Connect()
    {
        foreach (var name in FindPipeNames())
        {
            if (!int.TryParse(name[PipeNamePrefix.Length..], out var pid) || !IsRunning(pid))
            {
                continue;
            }

            var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                pipe.Connect(1000);
                return pipe;
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
            {
                pipe.Dispose();
            }
        }

        return null;
    }

    /// <summary>
    /// Windows lists named pipes under \\.\pipe\; elsewhere .NET and Mono keep each one as a
    /// socket named CoreFxPipe_&lt;name&gt; in the temp folder.
    /// </summary>
    private static IEnumerable<string> FindPipeNames()
    {
        var (folder, prefix) = OperatingSystem.IsWindows() ? (@"\\.\pipe\", "") : (Path.GetTempPath(), "CoreFxPipe_");
        return Directory.GetFiles(folder, prefix + PipeNamePrefix + "*").Select(path => Path.GetFileName(path)[prefix.Length..]);
    }

    private static bool IsRunning(int pid)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static async Task WriteFrameAsync(Stream stream, byte[] payload)
    {
        var prefix = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(prefix, payload.Length);
        await stream.WriteAsync(prefix);
        await stream.WriteAsync(payload);
        await stream.FlushAsync();
    }

    private static async Task<byte[]> ReadFrameAsync(Stream stream)
    {
        var prefix = new byte[4];
        await stream.ReadExactlyAsync(prefix);
        var payload = new byte[BinaryPrimitives.ReadInt32LittleEndian(prefix)];
        await stream.ReadExactlyAsync(payload);
        return payload;
    }

    private sealed class DesignerParameterNamingPolicy : JsonNamingPolicy
    {
        public override string ConvertName(string name)
        {
            return name == "position" ? "location" : CamelCase.ConvertName(name);
        }
    }
}
