/*
 * Checks connection validation and the target probe. A simulation adapter validates and lists
 * symbols, while a network adapter aimed at an unused local port fails with a message. The probe
 * resolves a host and measures a ping only when the port accepts connections.
 */
using System.Net;
using System.Net.Sockets;
using MELRORO;
using Xunit;

namespace HFTTrader.Tests.Melroro;

public class ValidationTests
{
    [Fact]
    public async Task SimulationValidatesAndUnreachableSettingsFailWithReason()
    {
        var ok = await TCAPI.Create(new TCAdapterSimulationSettings { ID = "7101" })
            .ValidateConnectionAsync(new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);
        Assert.True(ok.Success, ok.ErrorMessage);
        Assert.NotEmpty(ok.Symbols);

        var closedPort = Wait.FreePort();
        // A one-second connect timeout and no auto reconnect keep this to a single failed attempt,
        // well inside the 20-second token.
        var bad = await TCAPI.Create(new TCAdapterHFTSharewareSettings
            { ID = "7102", Host = "127.0.0.1", Port = closedPort, Token = "t", ConnectTimeoutSeconds = 1, AutoReconnectEnabled = false })
            .ValidateConnectionAsync(new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);
        Assert.False(bad.Success);
        Assert.False(string.IsNullOrWhiteSpace(bad.ErrorMessage));
    }

    [Fact]
    public async Task ProbeResolvesAndPingsOpenPortButNotClosedOne()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for the
        // probe.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var open = await TCConnectionTargetProbe.ProbeAsync("localhost", ((IPEndPoint)listener.LocalEndpoint).Port, CancellationToken.None);
            Assert.Equal("127.0.0.1", open.ResolvedIp);
            Assert.NotNull(open.PingMs);
        }
        finally { listener.Stop(); }

        var closed = await TCConnectionTargetProbe.ProbeAsync("127.0.0.1", Wait.FreePort(), CancellationToken.None);
        Assert.Equal("127.0.0.1", closed.ResolvedIp);
        Assert.Null(closed.PingMs);
        // With no host there is nothing to resolve, so ResolvedIp stays null.
        var skipped = await TCConnectionTargetProbe.ProbeAsync(null, 80, CancellationToken.None);
        Assert.Null(skipped.ResolvedIp);
    }
}
