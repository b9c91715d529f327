using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

namespace McpServer.Tests;

/// <summary>
/// Starts the built server with `dotnet` and talks to it over stdio, as an MCP client does.
/// One class, so the tests that need no Designer never run while the fake one's pipe is open.
/// </summary>
public class McpServerTests : IAsyncLifetime
{
    private McpClient _client = null!;

    // A temp folder of its own, so that designers that other tests run beside these are not seen.
    private static readonly string TempFolder = Directory.CreateTempSubdirectory("mcp").FullName;

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("TMPDIR", TempFolder);
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Name;
        var server = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "McpServer", configuration, "AlveZa.Designer.McpServer.dll"));
        _client = await McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions { Command = "dotnet", Arguments = [server] }));
    }

    public async Task DisposeAsync() => await _client.DisposeAsync();

    private async Task<JsonElement> CallAsync(string tool, Dictionary<string, object?> arguments)
    {
        var result = await _client.CallToolAsync(tool, arguments);
        return JsonDocument.Parse(((TextContentBlock)result.Content[0]).Text).RootElement;
    }

    [Fact]
    public async Task ListsTheToolsAndReadsTheGuides()
    {
        Assert.Equal(45, (await _client.ListToolsAsync()).Count);
        var uris = (await _client.ListResourcesAsync()).Select(r => r.Uri).ToList();
        Assert.Equal(new[] { "guide://document-reports", "guide://list-reports" }, uris.Order());
        var guide = await _client.ReadResourceAsync("guide://list-reports");
        Assert.Contains("columnBindings", ((TextResourceContents)guide.Contents[0]).Text);
    }

    [Fact]
    public async Task SearchesTheCatalogByArchetype()
    {
        var found = await CallAsync("search_report_catalog", new() { ["category"] = "document" });
        Assert.Equal(2, Assert.Single(found.EnumerateArray()).GetProperty("variantCount").GetInt32());
        Assert.Equal(2, (await CallAsync("search_report_catalog", new() { ["category"] = "document", ["includeVariants"] = true })).GetArrayLength());
    }

    [Fact]
    public async Task RecommendsFieldsByUse()
    {
        var fields = await CallAsync("recommend_fields", new() { ["table"] = "18" });
        var kinds = fields.EnumerateArray().ToDictionary(f => f.GetProperty("fieldName").GetString()!, f => f.GetProperty("kind").GetString());
        Assert.Equal(new Dictionary<string, string?> { ["No_"] = "direct", ["Name"] = "direct", ["Address"] = "fieldGroup", ["Balance_LCY"] = "computed" }, kinds);
    }

    [Fact]
    public async Task GivesAVariantTheRepresentativesLayout()
    {
        var detail = await CallAsync("get_catalog_report_detail", new() { ["id"] = 3 });
        Assert.Equal(2, detail.GetProperty("representativeId").GetInt32());
        Assert.Equal("Sales - Invoice", detail.GetProperty("name").GetString());
    }

    [Fact]
    public async Task AnswersNoDesignerRunningWithoutADesigner()
    {
        var response = await CallAsync("list_bands", new());
        Assert.False(response.GetProperty("success").GetBoolean());
        Assert.Equal("NoDesignerRunning", response.GetProperty("errorCode").GetString());
    }

    [Fact]
    public async Task SendsADesignerCommandOverThePipe()
    {
        // A stand-in Designer on the pipe name the real one takes; it answers one request.
        using var pipe = new NamedPipeServerStream("AlveZa.Designer.Mcp." + Environment.ProcessId, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var designer = Task.Run(async () =>
        {
            await pipe.WaitForConnectionAsync();
            var length = new byte[4];
            await pipe.ReadExactlyAsync(length);
            var request = new byte[BinaryPrimitives.ReadInt32LittleEndian(length)];
            await pipe.ReadExactlyAsync(request);
            var reply = Encoding.UTF8.GetBytes("{\"success\":true,\"result\":{\"name\":\"table1\"}}");
            BinaryPrimitives.WriteInt32LittleEndian(length, reply.Length);
            await pipe.WriteAsync(length);
            await pipe.WriteAsync(reply);
            return JsonDocument.Parse(request).RootElement;
        });

        var response = await CallAsync("add_table", new()
        {
            ["bandId"] = "BodyBand1", ["x"] = 25, ["y"] = 10,
            ["columnBindings"] = new[] { new Dictionary<string, object> { ["dataItemName"] = "Customer", ["fieldName"] = "Name" } },
        });

        Assert.Equal("table1", response.GetProperty("result").GetProperty("name").GetString());
        var sent = await designer;
        Assert.Equal("AddTable", sent.GetProperty("command").GetString());
        var parameters = sent.GetProperty("parameters");
        Assert.Equal(25, parameters.GetProperty("location").GetProperty("x").GetSingle());
        Assert.Equal("Name", parameters.GetProperty("columnBindings")[0].GetProperty("fieldName").GetString());
    }
}
