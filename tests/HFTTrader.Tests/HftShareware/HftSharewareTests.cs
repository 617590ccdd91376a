/*
 * Runs the HFT Shareware adapter through TCAPI against a local feed venue that each test instance
 * starts and disposes. Create casts to the concrete adapter to read its timings and its ping and
 * reconnect counters, and sets a one-second symbol discovery window and reconnect interval that
 * the timing checks rely on. Tests cover a good logon, a refused token, Stop during an unanswered
 * logon, and reconnect after the venue drops its connections.
 */
using System.Net;
using System.Net.Sockets;
using MELRORO;
using Venues;
using Xunit;

namespace HFTTrader.Tests.HftShareware;

/// <summary>TCAdapterHFTShareware through TCAPI against the HFT Shareware feed stand-in on loopback.</summary>
public sealed class HftSharewareTests : IDisposable
{
    private readonly HftSharewareVenue _venue = new(0);

    public HftSharewareTests() => _venue.Start();

    public void Dispose() => _venue.Dispose();

    private TCAdapterHFTShareware Create(string token, int? port = null) => (TCAdapterHFTShareware)TCAPI.Create(new TCAdapterHFTSharewareSettings
    {
        ID = "hftshareware-" + Guid.NewGuid().ToString("N"),
        Host = "127.0.0.1", Port = port ?? _venue.Port, Token = token,
        SymbolDiscoverySeconds = 1, AutoReconnectSecInterval = 1,
    });

    [Fact]
    public async Task GoodTokenDiscoversSymbolsAndSubscribedQuotesTickWithTheWirePrecision()
    {
        var adapter = Create(HftSharewareVenue.Tokens[0]);
        adapter.Start(["EURUSD", "XAUUSD"]);
        try
        {
            await Wait.UntilAsync(() => adapter.ProgressStatus == TCConnectionProgressStatus.READY);
            // Symbols load only after the one-second discovery window, so the gap is at least
            // about 0.9 s.
            Assert.InRange((adapter.TsProgressStatus_SYMBOLS_LOADED - adapter.TsProgressStatus_CONNECTED).TotalSeconds, 0.9, 5);
            // All three symbols are discovered though only two are subscribed; USDJPY gets no
            // quote below.
            Assert.Equal(["EURUSD", "USDJPY", "XAUUSD"], adapter.Symbols.Keys.Order());
            Assert.Equal((5, 3, 2), (adapter.Symbols["EURUSD"].Digits, adapter.Symbols["USDJPY"].Digits, adapter.Symbols["XAUUSD"].Digits));

            var first = adapter.Quotes["EURUSD"].Processed;
            await Wait.UntilAsync(() => adapter.Quotes["EURUSD"].Processed > first + 3 && adapter.PingFrames > 0);
            var eurusd = adapter.Quotes["EURUSD"];
            var gold = adapter.Quotes["XAUUSD"];
            // float32 off the wire, rounded to the learned digits
            Assert.Equal((Math.Round(eurusd.Bid, 5), Math.Round(eurusd.Ask, 5)), (eurusd.Bid, eurusd.Ask));
            // Gold uses its learned 2 digits: 2345.67 passes, while a value like 2345.6701 would
            // fail.
            Assert.Equal((Math.Round(gold.Bid, 2), Math.Round(gold.Ask, 2)), (gold.Bid, gold.Ask));
            Assert.InRange(eurusd.Bid, 1.0, 1.2);
            Assert.False(adapter.Quotes.ContainsKey("USDJPY"));
        }
        finally
        {
            adapter.Stop();
        }
    }

    [Fact]
    public async Task WrongTokenIsRefusedAndTheAdapterGoesFatalWithoutRetrying()
    {
        var adapter = Create("not-a-listed-token");
        // Starting with no symbols is enough here, since the logon itself is refused.
        adapter.Start();

        await Wait.UntilAsync(() => adapter.ProgressStatus == TCConnectionProgressStatus.FAILED_TO_START);
        Assert.Equal(TCConnectionStatus.FATAL, adapter.ConnectionStatus);
        await Task.Delay(2500);   // more than AutoReconnectSecInterval
        Assert.Equal(TCConnectionStatus.FATAL, adapter.ConnectionStatus);
        // A single TCP-connected log shows no second attempt was made after the refusal.
        Assert.Single(adapter.GetCachedLogs(), l => l.Message.StartsWith("HFT Shareware TCP connected"));
        Assert.Contains(adapter.GetCachedLogs(), l => l.Level == TCLogLevel.FATAL && l.Message.Contains("Logon rejected"));
    }

    [Fact]
    public async Task StopWhileTheLogonIsUnansweredEndsTheConnectAttempt()
    {
        // This listener never accepts or writes, yet the OS still completes the TCP handshake, so
        // the adapter connects and its logon goes unanswered.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var adapter = Create(HftSharewareVenue.Tokens[0], ((IPEndPoint)silent.LocalEndpoint).Port);
        try
        {
            adapter.Start();
            await Wait.UntilAsync(() => adapter.GetCachedLogs().Any(l => l.Message.StartsWith("HFT Shareware TCP connected")));
            adapter.Stop();
            // Stop must end the pending attempt, which shows as a failed-connect log.
            await Wait.UntilAsync(() => adapter.GetCachedLogs().Any(l => l.Message.StartsWith("Failed to connect to HFT Shareware")));
        }
        finally
        {
            silent.Stop();
        }
    }

    [Fact]
    public async Task DroppedFeedIsReconnectedAndQuotesResume()
    {
        var adapter = Create(HftSharewareVenue.Tokens[1]);
        adapter.Start(["EURUSD"]);
        try
        {
            await Wait.UntilAsync(() => adapter.ProgressStatus == TCConnectionProgressStatus.READY && adapter.Quotes["EURUSD"].Processed > 0);

            _venue.DropConnections();

            // One reconnect shows the drop was seen and recovered exactly once.
            await Wait.UntilAsync(() => adapter.Reconnects == 1);
            var resumedFrom = adapter.Quotes["EURUSD"].Processed;
            await Wait.UntilAsync(() => adapter.Quotes["EURUSD"].Processed > resumedFrom);
            Assert.Equal(TCConnectionStatus.CONNECTED, adapter.ConnectionStatus);
        }
        finally
        {
            adapter.Stop();
        }
    }
}
