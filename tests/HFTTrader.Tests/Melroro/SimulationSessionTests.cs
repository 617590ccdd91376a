/*
 * Runs one simulation adapter through a whole session. It starts with EURUSD quotes and order
 * book, receives quotes and a book, loads M1, H1 and tick history for a past day, and opens and
 * closes a trade through fill events. It then fills a trade on a symbol that was never subscribed.
 * Stop runs in finally, and the disconnected status is checked after it.
 */
using MELRORO;
using Xunit;

namespace HFTTrader.Tests.Melroro;

public class SimulationSessionTests
{
    [Fact]
    public async Task SimulationSessionStreamsLoadsHistoryAndTrades()
    {
        var adapter = TCAPI.Create(new TCAdapterSimulationSettings { ID = "7001" });
        try
        {
            // The first list subscribes quotes and the second order books.
            adapter.Start(["EURUSD"], ["EURUSD"]);
            Assert.True(Wait.Until(() => adapter.ProgressStatus == TCConnectionProgressStatus.READY), adapter.ProgressStatus.ToString());
            Assert.True(adapter.Symbols.Count >= 18);

            var ticks = 0;
            // The handler runs off the test thread, so the counter is raised with Interlocked.
            adapter.OnQuote += q => { if (q.SymbolKey == "EURUSD") Interlocked.Increment(ref ticks); };
            Assert.True(Wait.Until(() => ticks >= 3));
            Assert.True(Wait.Until(() => adapter.GetOrderBook("EURUSD") is { } b && b.Bids.Length > 0 && b.Asks.Length > 0));

            var day = DateTime.UtcNow.Date.AddDays(-2);
            // The end is one tick before the next midnight, so the range stays inside the day: 24
            // × 60 = 1440 M1 bars and 24 H1 bars.
            var bars = await adapter.LoadOHLCVHistoryAsync("EURUSD", TCBarTimeframe.M1, day, day.AddDays(1).AddTicks(-1));
            Assert.True(bars.Complete, bars.Error);
            Assert.Equal(1440, bars.Bars.Length);
            var h1 = await adapter.LoadOHLCVHistoryAsync("EURUSD", TCBarTimeframe.H1, day, day.AddDays(1).AddTicks(-1));
            Assert.Equal(24, h1.Bars.Length);
            // The first hour's high must equal the highest of the first 60 one-minute highs, so
            // both timeframes come from the same prices.
            Assert.Equal(bars.Bars.Take(60).Max(b => b.High), h1.Bars[0].High);
            var tickHistory = await adapter.LoadTickHistoryAsync("EURUSD", day, day.AddHours(1));
            Assert.True(tickHistory.Complete && tickHistory.TickCount > 0, tickHistory.Error);

            var filled = new List<TCOrder>();
            adapter.OnOrder += o => { if (o.Status == TCOrderStatus.FILLED) lock (filled) filled.Add(o); };
            adapter.OpenTrade("EURUSD", 0.1, 0, TCTradeDirection.BUY);
            Assert.True(Wait.Until(() => { lock (filled) return filled.Any(o => o.OrderType == TCOrderType.OPEN); }));
            // The trade is found by symbol and by a 0.1 lot size within 1e-9, since lot sizes are
            // doubles.
            var trade = adapter.Trades.Values.Single(t => t.SymbolKey == "EURUSD" && Math.Abs(t.LotSize - 0.1) < 1e-9);
            adapter.CloseTrade(trade.TradeID, 0);
            Assert.True(Wait.Until(() => { lock (filled) return filled.Any(o => o.OrderType == TCOrderType.CLOSE); }));
            // Once the CLOSE fill has been seen, the trade must already be gone from Trades.
            Assert.False(adapter.Trades.ContainsKey(trade.TradeID));

            // A symbol that was never subscribed has no quote yet; its fill still comes at a real price.
            adapter.OpenTrade("USDCHF", 0.1, 0, TCTradeDirection.BUY);
            Assert.True(Wait.Until(() => adapter.Trades.Values.Any(t => t.SymbolKey == "USDCHF")));
            Assert.True(adapter.Trades.Values.Single(t => t.SymbolKey == "USDCHF").OpenPrice > 0);
        }
        finally
        {
            adapter.Stop();
        }
        Assert.True(Wait.Until(() => adapter.ConnectionStatus == TCConnectionStatus.DISCONNECTED), adapter.ConnectionStatus.ToString());
    }
}
