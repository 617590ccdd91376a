using HFTTrader.Core.Mcp;
using HFTTrader.Core.Services;
using HFTTrader.Mcp;
using HFTTrader.Tests.Core;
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
    private readonly CoreHost _core = new();
    public ServiceProvider Services = null!;
    public McpControl Control = null!;
    public TcAccountStore Tc => _core.Tc;
    public TCAccountRecord Sim = null!;
    private McpHost _host = null!;

    public async Task InitializeAsync()
    {
        Services = _core.Register(new ServiceCollection()).BuildServiceProvider();
        Sim = Tc.CreateAccount("TCAdapterSimulation", "sim", "{}");
        _core.Trading.SetSettings(Sim.Id, true, 1.0);
        Tc.Start(Sim.Id);
        Wait.For(() => Tc.State(Sim.Id).Progress == TCConnectionProgressStatus.READY, "sim READY");

        Control = Services.GetRequiredService<McpControl>();
        Control.Port = Wait.FreePort();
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
        _core.Dispose();
    }
}
