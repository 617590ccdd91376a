using System.Collections.Concurrent;
using MELRORO;
using Venues;
using Xunit;

namespace HFTTrader.Tests.FBE;

public class HFFastAdapterTests
{
    private static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < 15000, "condition not met within 15 s");
            await Task.Delay(50);
        }
    }

    private static (ITCAdapter adapter, ConcurrentQueue<TCConnectionStatus> statuses) Start(HFFastVenue venue, bool autoReconnect)
    {
        var adapter = TCAPI.Create(new TCAdapterHFFastSettings
        {
            Host = "127.0.0.1", Port = venue.Port, AutoReconnectEnabled = autoReconnect, AutoReconnectSecInterval = 1,
        });
        var statuses = new ConcurrentQueue<TCConnectionStatus>();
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
        await Until(() => adapter.ProgressStatus == TCConnectionProgressStatus.READY);

        Assert.Equal(TCSymbolRoutingInternalItemMapper.SymbolRoutings.Count, adapter.Symbols.Count);
        Assert.Equal(("USDJPY", 3), (adapter.Symbols["1001"].Name, adapter.Symbols["1001"].Digits));
        await Until(() => adapter.Quotes["1001"].Processed > 1 && adapter.Quotes["3001"].Processed > 1);
        var quote = adapter.Quotes["3001"];
        Assert.Equal(("NDX", 2), (quote.Name, quote.Digits));
        Assert.True(quote.Bid > 0 && quote.Ask > quote.Bid);
        Assert.True(adapter.DeadMessageQuotesCount > 0 && !adapter.Quotes.ContainsKey("2001"));

        adapter.Stop();
        await Until(() => adapter.ConnectionStatus == TCConnectionStatus.DISCONNECTED);
        Assert.DoesNotContain(TCConnectionStatus.ERROR, statuses);
        TCAPI.GetManager().RemoveAdapter(adapter);
    }

    [Fact]
    public async Task ServerCloseIsReportedAndAutoReconnectBringsQuotesBack()
    {
        using var venue = new HFFastVenue(0);
        venue.Start();
        var (adapter, statuses) = Start(venue, autoReconnect: true);
        await Until(() => adapter.ProgressStatus == TCConnectionProgressStatus.READY);

        venue.DropConnections();
        await Until(() => statuses.Contains(TCConnectionStatus.ERROR));
        await Until(() => adapter.ConnectionStatus == TCConnectionStatus.CONNECTED);
        var processed = adapter.Quotes["1001"].Processed;
        await Until(() => adapter.Quotes["1001"].Processed > processed);

        adapter.Stop();
        await Until(() => adapter.ConnectionStatus == TCConnectionStatus.DISCONNECTED);
        TCAPI.GetManager().RemoveAdapter(adapter);
    }
}
