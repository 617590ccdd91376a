/*
 * Starts the HFFast adapter through TCAPI against a local HFFast venue with symbols 1001 and 3001
 * subscribed, recording every connection status it reports. One test checks symbol loading and
 * quotes through a clean stop; the other drops the venue's connections and waits for
 * auto-reconnect to bring quotes back.
 */
using System.Collections.Concurrent;
using MELRORO;
using Venues;
using Xunit;

namespace HFTTrader.Tests.FBE;

public class HFFastAdapterTests
{
    private static (ITCAdapter adapter, ConcurrentQueue<TCConnectionStatus> statuses) Start(HFFastVenue venue, bool autoReconnect)
    {
        var adapter = TCAPI.Create(new TCAdapterHFFastSettings
        {
            Host = "127.0.0.1", Port = venue.Port, AutoReconnectEnabled = autoReconnect, AutoReconnectSecInterval = 1,
        });
        var statuses = new ConcurrentQueue<TCConnectionStatus>();
        // Status changes are queued as they arrive so the test can later check whether ERROR ever
        // appeared.
        adapter.OnConnectionChange = statuses.Enqueue;
        adapter.Start(new List<string> { "1001", "3001" });
        return (adapter, statuses);
    }

    [Fact]
    public async Task ConnectLoadsRoutingSymbolsAndSubscribedQuotesTick()
    {
        using var venue = new HFFastVenue(0);
        venue.Start();
        var (adapter, statuses) = Start(venue, autoReconnect: false);
        await Wait.UntilAsync(() => adapter.ProgressStatus == TCConnectionProgressStatus.READY, 15);

        // The symbol list comes from the static routing map, so its size is the map's count.
        Assert.Equal(TCSymbolRoutingInternalItemMapper.SymbolRoutings.Count, adapter.Symbols.Count);
        Assert.Equal(("USDJPY", 3), (adapter.Symbols["1001"].Name, adapter.Symbols["1001"].Digits));
        await Wait.UntilAsync(() => adapter.Quotes["1001"].Processed > 1 && adapter.Quotes["3001"].Processed > 1, 15);
        var quote = adapter.Quotes["3001"];
        Assert.Equal(("NDX", 2), (quote.Name, quote.Digits));
        Assert.True(quote.Bid > 0 && quote.Ask > quote.Bid);
        // A positive dead-message count alongside no entry for 2001, which was not subscribed,
        // shows such quotes are counted, not stored.
        Assert.True(adapter.DeadMessageQuotesCount > 0 && !adapter.Quotes.ContainsKey("2001"));

        adapter.Stop();
        await Wait.UntilAsync(() => adapter.ConnectionStatus == TCConnectionStatus.DISCONNECTED, 15);
        Assert.DoesNotContain(TCConnectionStatus.ERROR, statuses);
        // Removes the adapter from the shared TCAPI manager so it does not outlive the test.
        TCAPI.GetManager().RemoveAdapter(adapter);
    }

    [Fact]
    public async Task ServerCloseIsReportedAndAutoReconnectBringsQuotesBack()
    {
        using var venue = new HFFastVenue(0);
        venue.Start();
        var (adapter, statuses) = Start(venue, autoReconnect: true);
        await Wait.UntilAsync(() => adapter.ProgressStatus == TCConnectionProgressStatus.READY, 15);

        venue.DropConnections();
        await Wait.UntilAsync(() => statuses.Contains(TCConnectionStatus.ERROR), 15);
        await Wait.UntilAsync(() => adapter.ConnectionStatus == TCConnectionStatus.CONNECTED, 15);
        // Counting from after the reconnect shows new quotes, not ones received before the drop.
        var processed = adapter.Quotes["1001"].Processed;
        await Wait.UntilAsync(() => adapter.Quotes["1001"].Processed > processed, 15);

        adapter.Stop();
        await Wait.UntilAsync(() => adapter.ConnectionStatus == TCConnectionStatus.DISCONNECTED, 15);
        TCAPI.GetManager().RemoveAdapter(adapter);
    }
}
