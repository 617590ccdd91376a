using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Xunit;

namespace HFTTrader.Tests.Mcp;

/// <summary>What an MCP client sends: JSON-RPC POSTs to <see cref="Url"/> with the bearer <see cref="Token"/>.</summary>
public class McpClient
{
    public readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(90) };
    public string Url = "";
    public string Token = "";

    /// <summary>A JSON-RPC POST to /mcp; the token and Host header may be swapped to test the guard.</summary>
    public Task<HttpResponseMessage> Post(string method, object? @params, string? token = "", string? host = null)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, Url)
        {
            Content = new StringContent(JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 1, method, @params }), Encoding.UTF8, "application/json"),
        };
        req.Headers.Accept.ParseAdd("application/json");
        req.Headers.Accept.ParseAdd("text/event-stream");
        if (token is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Length == 0 ? Token : token);
        if (host is not null) req.Headers.Host = host;
        return Http.SendAsync(req);
    }

    /// <summary>The JSON-RPC result of a request, read from the SSE message.</summary>
    public async Task<JsonElement> Result(string method, object? @params)
    {
        var res = await Post(method, @params);
        var body = await res.Content.ReadAsStringAsync();
        Assert.True(res.IsSuccessStatusCode, body);
        var data = body.Split('\n').First(l => l.StartsWith("data: "))[6..];
        return JsonDocument.Parse(data).RootElement.GetProperty("result");
    }

    /// <summary>tools/call: the tool's text parsed as JSON when it succeeded, else the failure text.</summary>
    public async Task<(bool Ok, JsonElement Json, string Text)> Call(string tool, object? arguments = null)
    {
        var r = await Result("tools/call", new { name = tool, arguments = arguments ?? new { } });
        var text = r.GetProperty("content")[0].GetProperty("text").GetString()!;
        bool ok = !(r.TryGetProperty("isError", out var e) && e.GetBoolean());
        return (ok, ok ? JsonDocument.Parse(text).RootElement : default, text);
    }

    /// <summary>A call that must succeed.</summary>
    public async Task<JsonElement> Ok(string tool, object? arguments = null)
    {
        var (ok, json, text) = await Call(tool, arguments);
        Assert.True(ok, $"{tool}: {text}");
        return json;
    }

}
