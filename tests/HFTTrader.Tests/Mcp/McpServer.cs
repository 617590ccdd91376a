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
public sealed class McpServer : McpClient, IAsyncLifetime
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "hft-mcp-" + Guid.NewGuid().ToString("N"));
    public ServiceProvider Services = null!;
    public McpControl Control = null!;
    public TcAccountStore Tc = null!;
    public TCAccountRecord Sim = null!;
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
        Url = Control.Url;
        Token = Control.Token;
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        await Services.DisposeAsync();
        Http.Dispose();
        try { Directory.Delete(Dir, true); } catch { /* DuckDB may still hold the file a moment */ }
    }
}
