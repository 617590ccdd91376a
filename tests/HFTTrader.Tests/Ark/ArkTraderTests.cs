using MELRORO;
using Venues;
using Xunit;

namespace HFTTrader.Tests.Ark;

/// <summary>
/// The Ark Trader adapter against the ARK gateway stand-in (port 0) and a real redis-server on
/// 127.0.0.1:6379, which must be running (.ci/run starts it).
/// </summary>
public sealed class ArkTraderTests : IDisposable
{
    /// <summary>
    /// Port 0 here; the port actually bound is read back from _venue.Port once Start has run.
    /// </summary>
    private readonly ArkGatewayVenue _venue = new(0);
    /// <summary>
    /// Every adapter a test creates, so Dispose can disconnect each one before the venue goes away.
    /// </summary>
    private readonly List<ITCAdapter> _adapters = new();

    public ArkTraderTests()
    {
        _venue.Start();
        // The listener-platform setting: the broker list is served by the stand-in.
        Environment.SetEnvironmentVariable("ARK_BROKER_LIST_URL", $"http://127.0.0.1:{_venue.Port}");
    }

    public void Dispose()
    {
        foreach (var adapter in _adapters) adapter.DisconnectAsync();
        _venue.Dispose();
    }

    private TCAdapterArkTrader Start(string company = ArkGatewayVenue.Company, string password = ArkGatewayVenue.Password)
    {
        var adapter = (TCAdapterArkTrader)TCAPI.Create(new TCAdapterArkTraderSettings
            { ID = "ark-test", CompanyName = company, Login = ArkGatewayVenue.Login, Password = password });
        _adapters.Add(adapter);
        adapter.Start(new List<string> { "EURUSD" });
        Wait.For(() => adapter.ProgressStatus is TCConnectionProgressStatus.READY or TCConnectionProgressStatus.FAILED_TO_START, seconds: 30);
        return adapter;
    }

    [Fact]
    public void ConnectLogsInAndLoadsSymbolsAndAccount()
    {
        var adapter = Start();

        Assert.Equal(TCConnectionProgressStatus.READY, adapter.ProgressStatus);
        Assert.Equal(TCConnectionStatus.CONNECTED, adapter.ConnectionStatus);
        // EURUSD was the only symbol requested, yet XAUUSD is expected too, so the list comes from
        // the venue; Order() keeps the check free of dictionary order.
        Assert.Equal(new[] { "EURUSD", "XAUUSD" }, adapter.Symbols.Keys.Order());
        Assert.Equal(5, adapter.Symbols["EURUSD"].Digits);
        Assert.Equal((TCAccountType.DEMO, 10000.0, 10000.0, "USD"), (adapter.AccountType, adapter.Balance, adapter.Equity, adapter.Currency));
    }

    [Fact]
    public void QuotesFromRedisCarryTheBrokerSpread()
    {
        var adapter = Start();

        TCQuoteItem quote = null;
        // Waits until more than one quote is processed, then Ask − Bid must be Spread points at
        // EURUSD's 5 digits, e.g. 20 × 0.00001 = 0.0002, compared to 8 decimal places.
        Wait.For(() => adapter.Quotes.TryGetValue("EURUSD", out quote) && quote.Processed > 1, seconds: 30);
        // The feed's own spread is 4 points; the broker's policy publishes a fixed 20.
        Assert.Equal(ArkGatewayVenue.Spread * 0.00001, quote.Ask - quote.Bid, 8);
    }

    [Fact]
    public void MarketBuyOpensAndClosesAndShowsInPositionsAndHistory()
    {
        var adapter = Start();
        // An open needs a processed EURUSD quote first.
        Wait.For(() => adapter.Quotes["EURUSD"].Processed > 0, seconds: 30);

        var open = adapter.OpenTrade("EURUSD", 0.1, 0, TCTradeDirection.BUY);
        Assert.True(open.IsSuccess, open.ErrorMessage);
        // The position list is the account book, fed by reflection 41.
        Wait.For(() => { adapter.LoadTrades(); return adapter.Trades.ContainsKey(open.OrderID); }, seconds: 30);
        var trade = adapter.Trades[open.OrderID];
        // The book's entry keeps the lots, side and the fill price OpenTrade reported.
        Assert.Equal((0.1, TCTradeDirection.BUY, open.ResponsePrice), (trade.LotSize, trade.Direction, trade.OpenPrice));

        var close = adapter.CloseTrade(open.OrderID, 0);
        Assert.True(close.IsSuccess, close.ErrorMessage);
        // The closed trade is in TradesHistory straight away, before any LoadTradesHistory call.
        Assert.True(adapter.TradesHistory.ContainsKey(open.OrderID));
        Wait.For(() => { adapter.LoadTrades(); return adapter.Trades.Count == 0; }, seconds: 30);

        adapter.LoadTradesHistory();
        // After the reload, history must hold exactly this one trade with both reported fill
        // prices.
        var history = Assert.Single(adapter.TradesHistory.Values);
        Assert.Equal((open.OrderID, "EURUSD", TCTradeDirection.BUY, 0.1, open.ResponsePrice, close.ResponsePrice),
            (history.TradeID, history.SymbolKey, history.Direction, history.LotSize, history.OpenPrice, history.ClosePrice));
    }

    /// <summary>
    /// Two refusals: a wrong password, and SecureCompany with the right password; each reason must
    /// follow "ARK login failed: " in the logs.
    /// </summary>
    [Theory]
    [InlineData(ArkGatewayVenue.Company, "wrong-password", "Invalid username or password")]
    [InlineData(ArkGatewayVenue.SecureCompany, ArkGatewayVenue.Password, "Secure ARK brokers")]
    public void RefusedLoginSaysWhy(string company, string password, string reason)
    {
        var adapter = Start(company, password);

        Assert.Equal(TCConnectionProgressStatus.FAILED_TO_START, adapter.ProgressStatus);
        Assert.Contains(adapter.GetCachedLogs(), l => l.Message.Contains("ARK login failed: " + reason));
        // The refused password itself must never be written to the logs.
        Assert.DoesNotContain(adapter.GetCachedLogs(), l => l.Message.Contains("wrong-password"));
    }
}
