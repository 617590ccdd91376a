using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using HFTTrader.Core.Mcp;
using HFTTrader.Core.Services;
using HFTTrader.Core.Trading;
using HFTTrader.Mcp;
using MELRORO;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace HFTTrader.Tests.Mcp;

/// <summary>The MCP tests share one server and the process-wide TCAPI manager, so they run alone.</summary>
[CollectionDefinition("Mcp", DisableParallelization = true)]
public sealed class McpCollection : ICollectionFixture<McpServer> { }

/// <summary>
/// The services wired as the program wires them, over a fresh data folder, with a running Simulation account
/// "sim" whose trading switch is on, and McpHost listening on a free loopback port. Calls go over HTTP with the
/// bearer token, as an MCP client sends them.
/// </summary>
public sealed class McpServer : IAsyncLifetime
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "hft-mcp-" + Guid.NewGuid().ToString("N"));
    public ServiceProvider Services = null!;
    public McpControl Control = null!;
    public TcAccountStore Tc = null!;
    public TCAccountRecord Sim = null!;
    public readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(90) };
    private McpHost _host = null!;

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("HFTTRADER_DATADIR", Dir);
        Environment.SetEnvironmentVariable("HFTTRADER_EXPORTDIR", Path.Combine(Dir, "exports"));
        Directory.CreateDirectory(Dir);
        var s = new ServiceCollection();
        s.AddSingleton(_ => new ConfigDb(Path.Combine(Dir, AppPaths.ConfigDbFileName)));
        s.AddSingleton<MarketDataStore>();
        s.AddSingleton(sp => new DuckDbSink(sp.GetRequiredService<MarketDataStore>(), Path.Combine(Dir, AppPaths.DuckDbFileName)));
        s.AddSingleton<TcAccountStore>();
        s.AddSingleton<TcValidationService>();
        s.AddSingleton(sp => new TradingService(sp.GetRequiredService<TcAccountStore>(), sp.GetRequiredService<DuckDbSink>()));
        s.AddSingleton<MarketHistoryService>();
        s.AddSingleton<TickChartService>();
        s.AddSingleton<SymbolChartService>();
        s.AddSingleton<SymbolMapCatalog>();
        s.AddSingleton<UpdateService>();
        s.AddSingleton(AppLogBuffer.Instance);
        s.AddSingleton<McpControl>();
        Services = s.BuildServiceProvider();

        Services.GetRequiredService<ConfigDb>().SetSetting("telemetry.enabled", "0");
        var sink = Services.GetRequiredService<DuckDbSink>();
        Tc = Services.GetRequiredService<TcAccountStore>();
        sink.AttachMelroro(TCAPI.GetManager(), Tc.NameOf);
        Tc.LogCapture = sink.DrainCachedLogs;
        var trading = Services.GetRequiredService<TradingService>();
        Services.GetRequiredService<MarketHistoryService>();

        Sim = Tc.CreateAccount("TCAdapterSimulation", "sim", "{}");
        trading.SetSettings(Sim.Id, true, 1.0);
        Tc.Start(Sim.Id);
        Assert.True(Wait.Until(() => Tc.State(Sim.Id).Progress == TCConnectionProgressStatus.READY), "sim READY");

        Control = Services.GetRequiredService<McpControl>();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Control.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _host = new McpHost(Services);
        await _host.StartAsync();
        Assert.Equal(McpServerState.Listening, Control.State);
    }

    /// <summary>A JSON-RPC POST to /mcp; the token and Host header may be swapped to test the guard.</summary>
    public Task<HttpResponseMessage> Post(string method, object? @params, string? token = "", string? host = null)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, Control.Url)
        {
            Content = new StringContent(JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 1, method, @params }), Encoding.UTF8, "application/json"),
        };
        req.Headers.Accept.ParseAdd("application/json");
        req.Headers.Accept.ParseAdd("text/event-stream");
        if (token is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Length == 0 ? Control.Token : token);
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

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        await Services.DisposeAsync();
        Http.Dispose();
        try { Directory.Delete(Dir, true); } catch { /* DuckDB may still hold the file a moment */ }
    }
}
