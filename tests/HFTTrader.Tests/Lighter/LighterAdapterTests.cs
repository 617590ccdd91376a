/*
 * Runs the Lighter adapter through TCAPI against the venue held by LighterVenueFixture, which
 * every test in the collection shares. Started blocks until READY with symbol 0 subscribed. The
 * tests then read market info and the order-book quote, trade a market buy in and out, and check
 * that a bad key or a failing nonce fetch stops the start.
 */
using MELRORO;
using Venues;
using Xunit;

namespace HFTTrader.Tests.Lighter;

[Collection("Lighter venue")]
public class LighterAdapterTests(LighterVenueFixture fixture)
{
    /// <summary>
    /// 80 hex characters; the bad-key case passes 0x1234 instead, which the signer refuses for its
    /// length.
    /// </summary>
    private static readonly string ApiPrivateKey = string.Concat(Enumerable.Repeat("5a", 40));

    /// <summary>
    /// Each test passes its own ID; only the key and account index vary between cases.
    /// </summary>
    private TCAdapterLighterSettings Settings(string id, string? privateKey = null, long accountIndex = LighterVenue.AccountIndex) => new()
    {
        ID = id, Url = $"127.0.0.1:{fixture.Venue.Port}", PrivateKey = privateKey ?? ApiPrivateKey, ChainId = 304,
        ApiKeyIndex = 2, AccountIndex = accountIndex,
    };

    private static ITCAdapter Started(TCAdapterLighterSettings settings)
    {
        var adapter = TCAPI.Create(settings);
        adapter.Start(["0"]);
        // On timeout, the failure message shows the progress status that was reached.
        Assert.True(Wait.Until(() => adapter.ProgressStatus == TCConnectionProgressStatus.READY), adapter.ProgressStatus.ToString());
        return adapter;
    }

    [Fact]
    public void ConnectListsTheMarketsAndQuotesFromTheOrderBookStream()
    {
        var adapter = Started(Settings("7501"));
        try
        {
            Assert.Equal("ETH", adapter.GetSymbolInfo("0").Name);
            Assert.Equal(2, adapter.GetSymbolInfo("0").Digits);
            Assert.Equal("BTC", adapter.GetSymbolInfo("1").Name);
            // The stream is incremental: a quote whose levels left the book must not stay the best one.
            Assert.True(Wait.Until(() => adapter.GetQuote("0") is { Bid: > 3000 } q && Math.Round(q.Ask - q.Bid, 2) == 0.02));
        }
        finally
        {
            adapter.Stop();
        }
        // Checked after Stop so the test also covers a clean shutdown.
        Assert.True(Wait.Until(() => adapter.ConnectionStatus == TCConnectionStatus.DISCONNECTED), adapter.ConnectionStatus.ToString());
    }

    [Fact]
    public void MarketBuyOpensAndClosesAndPositionsAndHistoryListIt()
    {
        var adapter = Started(Settings("7502"));
        try
        {
            Assert.True(Wait.Until(() => adapter.GetQuote("0") is { Ask: > 0 }));
            // A market order's price is the worst one accepted; the fill from account_all_trades is what is reported.
            double limit = Math.Round(adapter.GetQuote("0").Ask * 1.01, 2);
            var open = adapter.OpenTrade("0", 0.5, limit, TCTradeDirection.BUY);
            Assert.True(open.IsSuccess, open.ErrorMessage);
            // With an ask of 3000.00 the limit is 3030.00, so the fill must lie between 3000 and
            // 3029.00.
            Assert.InRange(open.ResponsePrice, 3000, limit - 1);

            adapter.LoadTrades();
            // LoadTrades refreshes Trades from the venue; the position's TradeID is the market key
            // 0.
            var position = Assert.Single(adapter.Trades.Values);
            Assert.Equal(("0", "ETH", TCTradeDirection.BUY, 0.5, open.ResponsePrice),
                (position.TradeID, position.SymbolName, position.Direction, position.LotSize, position.OpenPrice));

            // Selling at a limit 1% under the bid closes the whole 0.5 position.
            var close = adapter.CloseTrade("0", Math.Round(adapter.GetQuote("0").Bid * 0.99, 2));
            Assert.True(close.IsSuccess, close.ErrorMessage);
            Assert.Equal(0.5, close.ResponseLotSize);
            adapter.LoadTrades();
            Assert.Empty(adapter.Trades);

            adapter.LoadTradesHistory();
            // Fills are ordered by TradeID parsed as a number, so 10 sorts after 9.
            var fills = adapter.TradesHistory.Values.OrderBy(t => long.Parse(t.TradeID)).ToList();
            Assert.Equal(new[] { TCTradeDirection.BUY, TCTradeDirection.SELL }, fills.Select(t => t.Direction));
            Assert.All(fills, t => Assert.Equal(("0", "ETH", 0.5), (t.SymbolKey, t.SymbolName, t.LotSize)));
            Assert.Equal((open.ResponsePrice, close.ResponsePrice), (fills[0].OpenPrice, fills[1].OpenPrice));
        }
        finally
        {
            adapter.Stop();
        }
    }

    /// <summary>
    /// The first case passes a key too short for the signer; the second uses account 99 instead of
    /// the venue's index, so the nonce fetch fails.
    /// </summary>
    [Theory]
    [InlineData("0x1234", LighterVenue.AccountIndex, "Lighter signer refused the API key: invalid private key length")]
    [InlineData(null, 99L, "LighterNonceException: Unexpected error during fetching Nonce Value")]
    public void ABadKeyOrANonceFailureFailsTheStartAndTheAdapterSaysWhy(string? privateKey, long accountIndex, string reason)
    {
        var adapter = TCAPI.Create(Settings("7503", privateKey, accountIndex));
        adapter.Start(["0"]);
        Assert.True(Wait.Until(() => adapter.ProgressStatus == TCConnectionProgressStatus.FAILED_TO_START), adapter.ProgressStatus.ToString());
        Assert.Contains(adapter.GetCachedLogs(), l => l.Message.Contains(reason));
    }
}
