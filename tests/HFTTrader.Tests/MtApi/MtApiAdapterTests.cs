/*
 * Tests the T4 and T5 adapters created through TCAPI.Create, with each test starting its own
 * adapter through the Start helper and stopping it at the end. The cases cover login with account
 * and symbol details, a wrong password, streaming quotes and a five-level order book, a market buy
 * that opens and closes, trade history, and a day of M1 bars and an hour of ticks. T4 subscribes
 * EURUSD quotes only, and T5 subscribes XAUUSD quotes and its order book.
 */
using MELRORO;
using Xunit;

namespace HFTTrader.Tests.MtApi;

/// <summary>The MT4 and MT5 adapters through TCAPI.Create, against the in-process stand-in broker (stubs/MtApi).</summary>
public class MtApiAdapterTests
{
    /// <summary>
    /// Waits for READY or FAILED_TO_START, so the same helper serves accepted and refused logins
    /// and leaves the verdict to the caller.
    /// </summary>
    static ITCAdapter Start(TCAdapterBaseSettings settings, List<string> quotes, List<string>? books = null)
    {
        var adapter = TCAPI.Create(settings);
        adapter.Start(quotes, books);
        Wait.For(() => adapter.ProgressStatus is TCConnectionProgressStatus.READY or TCConnectionProgressStatus.FAILED_TO_START);
        return adapter;
    }

    /// <summary>
    /// Only the password varies, so a wrong one can be passed to check the refusal.
    /// </summary>
    static ITCAdapter T4(string password = "demo4") => Start(new TCAdapterT4Settings
        { ID = "mt4", Host = "127.0.0.1", Port = 443, Username = 40001, Password = password }, ["EURUSD"]);

    static ITCAdapter T5(string password = "demo5") => Start(new TCAdapterT5Settings
        { ID = "mt5", Host = "127.0.0.1", Port = 443, Username = 50001, Password = password }, ["XAUUSD"], ["XAUUSD"]);

    /// <summary>
    /// A refused login must end in FAILED_TO_START, with an ERROR or FATAL status and an
    /// error-level log naming an invalid account; the helper stops the adapter, not the caller.
    /// </summary>
    static void AssertRefused(ITCAdapter adapter)
    {
        Assert.Equal(TCConnectionProgressStatus.FAILED_TO_START, adapter.ProgressStatus);
        Assert.Contains(adapter.ConnectionStatus, new[] { TCConnectionStatus.ERROR, TCConnectionStatus.FATAL });
        Assert.Contains(adapter.GetCachedLogs(), l => l.Level >= TCLogLevel.ERROR && l.Message.Contains("Invalid account"));
        adapter.Stop();
    }

    [Fact]
    public void T4_connects_ready_with_account_and_symbols_and_refuses_a_wrong_password()
    {
        var adapter = T4();
        Assert.Equal(TCConnectionProgressStatus.READY, adapter.ProgressStatus);
        Assert.True(adapter.Balance > 0 && adapter.Equity > 0);
        Assert.Equal((100, "USD", TCAccountType.DEMO), (adapter.Leverage, adapter.Currency, adapter.AccountType));
        Assert.Equal(5, adapter.Symbols["EURUSD"].Digits);
        Assert.Equal("USD", adapter.Symbols["EURUSD"].ProfitCurrency);
        // XAUUSD was not subscribed on T4, yet its symbol details are present, so Symbols covers
        // more than the quote list.
        Assert.Equal(100, adapter.Symbols["XAUUSD"].ContractSize);
        adapter.Stop();

        AssertRefused(T4("wrong"));
    }

    [Fact]
    public void T5_connects_ready_with_account_and_symbols_and_refuses_a_wrong_password()
    {
        var adapter = T5();
        Assert.Equal(TCConnectionProgressStatus.READY, adapter.ProgressStatus);
        Assert.True(adapter.Balance > 0 && adapter.Equity > 0);
        Assert.Equal((100, "USD", TCAccountType.DEMO), (adapter.Leverage, adapter.Currency, adapter.AccountType));
        // USDJPY's three digits and five depth levels come from the symbol list, though only
        // XAUUSD was subscribed.
        Assert.Equal(3, adapter.Symbols["USDJPY"].Digits);
        Assert.Equal(5, adapter.Symbols["USDJPY"].DepthLevels);
        adapter.Stop();

        AssertRefused(T5("wrong"));
    }

    [Fact]
    public void T4_quotes_tick()
    {
        var adapter = T4();
        // Waiting until Processed reaches 3 shows that quotes keep arriving after the first one.
        Wait.For(() => adapter.Quotes["EURUSD"].Processed >= 3);
        var quote = adapter.Quotes["EURUSD"];
        Assert.True(quote.Ask > quote.Bid && quote.Bid > 1);
        adapter.Stop();
    }

    [Fact]
    public void T5_quotes_tick_and_order_book_streams()
    {
        var adapter = T5();
        // Both the quotes and the first book must arrive before the book is read, since Last is
        // null until then.
        Wait.For(() => adapter.Quotes["XAUUSD"].Processed >= 3 && adapter.OrderBooks["XAUUSD"].Last != null);
        var book = adapter.OrderBooks["XAUUSD"].Last!;
        Assert.Equal(5, book.Bids.Length);
        Assert.Equal(5, book.Asks.Length);
        Assert.True(book.Bids[0].Price < book.Asks[0].Price);
        adapter.Stop();
    }

    /// <summary>
    /// Shared open-and-close sequence for both adapters; Trades.Count == 1 assumes the account
    /// holds no other open trade.
    /// </summary>
    static void BuyOpensAndCloses(ITCAdapter adapter, string symbol)
    {
        var open = adapter.OpenTrade(symbol, 0.1, 0, TCTradeDirection.BUY, "mtapi test");
        Assert.True(open.IsSuccess);
        Wait.For(() => adapter.Trades.Count == 1);
        var trade = adapter.Trades.Values.Single();
        Assert.True(trade.OpenPrice > 0 && trade.LotSize == 0.1);
        // LoadTrades reloads the open trades, and the same id must come back, so the local entry
        // matches the reloaded one.
        adapter.LoadTrades();
        Assert.Equal(trade.TradeID, adapter.Trades.Values.Single().TradeID);

        Assert.True(adapter.CloseTrade(trade.TradeID, 0, "mtapi test").IsSuccess);
        // Trades is empty as soon as CloseTrade returns; the wait that follows reloads until the
        // reloaded list is also empty.
        Assert.Empty(adapter.Trades);
        Wait.For(() => { adapter.LoadTrades(); return adapter.Trades.Count == 0; });
        Assert.Contains(adapter.LastOrders.GetValues(), o => o.OrderType == TCOrderType.CLOSE && o.Status == TCOrderStatus.FILLED);
    }

    [Fact]
    public void T4_market_buy_opens_and_closes_and_history_lists_it()
    {
        var adapter = T4();
        BuyOpensAndCloses(adapter, "EURUSD");
        adapter.LoadTradesHistory();
        // On T4 the closed trade is in the history after one load, while the T5 test reloads until
        // it appears.
        Assert.Contains(adapter.TradesHistory.Values, h => h.ClosePrice > 0 && h.Comment == "mtapi test");
        adapter.Stop();
    }

    [Fact]
    public void T5_market_buy_opens_and_closes_and_history_lists_it()
    {
        var adapter = T5();
        BuyOpensAndCloses(adapter, "XAUUSD");
        Wait.For(() => { adapter.LoadTradesHistory(); return adapter.TradesHistory.Values.Any(h => h.ClosePrice > 0 && h.Comment == "mtapi test"); });
        adapter.Stop();
    }

    [Fact]
    public async Task T4_a_day_of_M1_loads()
    {
        var adapter = T4();
        var day = DateTime.UtcNow.Date.AddDays(-1);
        // The range runs from midnight to the next midnight and must still yield 24 × 60 = 1440
        // bars.
        var history = await adapter.LoadOHLCVHistoryAsync("EURUSD", TCBarTimeframe.M1, day, day.AddDays(1));
        Assert.True(history.Complete);
        Assert.Equal(1440, history.Bars.Length);
        // Each bar's open must lie inside its low-to-high range.
        Assert.All(history.Bars, b => Assert.True(b.Low <= b.Open && b.Open <= b.High));
        adapter.Stop();
    }

    [Fact]
    public async Task T5_a_day_of_M1_and_an_hour_of_ticks_load()
    {
        var adapter = T5();
        var day = DateTime.UtcNow.Date.AddDays(-1);
        var bars = await adapter.LoadOHLCVHistoryAsync("XAUUSD", TCBarTimeframe.M1, day, day.AddDays(1));
        Assert.True(bars.Complete);
        Assert.Equal(1440, bars.Bars.Length);

        var ticks = await adapter.LoadTickHistoryAsync("XAUUSD", day.AddHours(12), day.AddHours(13));
        Assert.True(ticks.Complete, ticks.Error);
        // The hour from 12:00 to 13:00 gives 60 × 60 = 3600 ticks, one per second.
        Assert.Equal(3600, ticks.TickCount);
        Assert.All(ticks.Ticks, t => Assert.True(t.Ask > t.Bid));
        adapter.Stop();
    }
}
