/*
 * Trades on Lighter for TCAdapterLighter. ConnectAsync must run before anything else. It creates
 * the native signer client for the configured key, routes the REST and websocket callbacks into
 * this class's OnLog, OnQuote and pending-fill table, loads the markets and connects the socket
 * with an account-trades subscription. Orders are scaled to integers, signed natively, posted over
 * REST, and their fill price is then awaited from the websocket, matched by client order index.
 * Every string the signer returns is read and freed here.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using MELRORO.Modules.Lighter.Models;
using static MELRORO.Modules.Lighter.Models.LighterModels;

namespace MELRORO.Modules.Lighter.Services;

/// <summary>
/// The exchange client TCAdapterLighter drives: the native signer signs every transaction, the REST
/// client sends it and reads the account, the websocket client streams order books and fills.
/// Positions are net per market, so a position's id is its market id.
/// </summary>
public class LighterClient : IExternalApiClient
{
    // A market order as the signer takes it: order type MARKET, time in force IMMEDIATE_OR_CANCEL.
    private const int MarketOrderType = 1;
    private const int ImmediateOrCancel = 0;
    // How long the fill from account_all_trades is awaited before the requested price is reported.
    private static readonly TimeSpan FillWait = TimeSpan.FromSeconds(3);

    public Action<LogEventArgs>? OnLog { get; set; }
    public Action<string, double, double>? OnQuote { get; set; }

    private readonly TCAdapterLighterSettings _settings;
    private readonly ILighterWebsocketClient _websocketClient;
    private readonly ILighterRestApiClient _restApiClient;
    // Keyed by market id text and by symbol: OpenTrade receives the symbol key, CloseTrade the symbol name.
    private readonly ConcurrentDictionary<string, OrderBookInfo> _markets = new();
    /// <summary>
    /// Client order index to the completion that receives that order's fill price. SendMarketOrder
    /// adds an entry and always removes it afterwards. The websocket fill callback removes and
    /// completes the entry if it is still there.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<double>> _pendingFills = new();
    /// <summary>
    /// Seeded from the current Unix time in milliseconds so that a new instance starts its indexes
    /// above earlier runs unless those sent more orders than milliseconds have passed since.
    /// Interlocked.Increment gives concurrent orders distinct indexes.
    /// </summary>
    private long _clientOrderIndex = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public LighterClient(TCAdapterLighterSettings settings, ILighterWebsocketClient websocketClient,
        ILighterRestApiClient restApiClient)
    {
        _settings = settings;
        _websocketClient = websocketClient;
        _restApiClient = restApiClient;
    }

    public bool IsClientConnected() => _websocketClient.IsConnected();

    public async Task ConnectAsync()
    {
        // Both return null when the key is usable, else the reason.
        var signerError = LighterSignerNative.CreateClient(LighterApiConstants.HttpPrefix + _settings.Url,
                              _settings.PrivateKey, _settings.ChainId, _settings.ApiKeyIndex, _settings.AccountIndex)
                          ?? LighterSignerNative.CheckClient(_settings.ApiKeyIndex, _settings.AccountIndex);
        // CheckClient runs only when CreateClient returned null.
        if (!string.IsNullOrEmpty(signerError))
            throw new LighterConnectionException($"Lighter signer refused the API key: {signerError}");

        _restApiClient.OnLog = e => OnLog?.Invoke(e);
        _websocketClient.OnLog = e => OnLog?.Invoke(e);
        _websocketClient.OnQuote = (symbolKey, bid, ask) => OnQuote?.Invoke(symbolKey, bid, ask);
        // A fill whose index is no longer pending, because it timed out or was never sent from
        // this instance, is dropped. TryRemove lets only one callback complete an order.
        _websocketClient.OnFill = (clientOrderIndex, price) =>
        {
            if (_pendingFills.TryRemove(clientOrderIndex, out var fill))
                fill.TrySetResult(price);
        };

        // The call runs only for its effect; the returned nonce is not kept here.
        await _restApiClient.GetNextNonce(_settings.AccountIndex, _settings.ApiKeyIndex);
        await LoadSymbols();
        await _websocketClient.ConnectAsync();
        // Sent after the socket connects, because Send goes through the websocket. The auth token
        // is valid for ten minutes.
        await Send(LighterApiConstants.SubscribeAccountTradesWs(_settings.AccountIndex, CreateAuthToken()));
    }

    public Task DisconnectAsync() => _websocketClient.DisconnectAsync();

    public async Task<IReadOnlyList<TCSymbolInfo>> LoadSymbols()
    {
        var symbols = new List<TCSymbolInfo>();
        foreach (var book in await _restApiClient.GetOrderBooksAsync())
        {
            var symbolKey = book.MarketId.ToString(CultureInfo.InvariantCulture);
            _markets[symbolKey] = book;
            // Both the id text and the symbol name point to the same book. If a symbol name ever
            // equals another market's id text, the later write replaces the earlier entry.
            _markets[book.Symbol] = book;
            symbols.Add(new TCSymbolInfo { SymbolKey = symbolKey, Name = book.Symbol, Digits = book.SupportedPriceDecimals });
        }
        return symbols;
    }

    public Task Subscribe(string symbolKey) => Send(LighterApiConstants.SubscribeSymbolsWs(symbolKey));

    public Task Unsubscribe(string symbolKey) => Send(LighterApiConstants.UnSubscribeSymbolsWs(symbolKey));

    public async Task<(long orderId, double executionPrice, LighterTradeResponse result)> OpenTrade(string symbol,
        double lotSize, double price, TCTradeDirection direction)
    {
        var market = Market(symbol);
        var (executionPrice, result) = await SendMarketOrder(market, lotSize, price,
            isAsk: direction == TCTradeDirection.SELL, reduceOnly: false);
        return (market.MarketId, executionPrice, result);
    }

    public Task<(double executionPrice, LighterTradeResponse result)> CloseTrade(string symbol, string orderId,
        double lotSize, double price, TCTradeDirection direction)
        => SendMarketOrder(Market(symbol), lotSize, price, isAsk: direction == TCTradeDirection.BUY, reduceOnly: true);

    public async Task<IEnumerable<TCTrade>> GetOpenTrades()
    {
        var positions = await _restApiClient.GetActivePositions(_settings.AccountIndex);
        // Positions whose size parses to zero, including unparsable text, are left out. Direction
        // comes from Sign, and LotSize is the parsed position text.
        return positions.Where(p => ParseNumber(p.Position) != 0).Select(p => new TCTrade
        {
            TradeID = p.MarketId.ToString(CultureInfo.InvariantCulture),
            SymbolKey = p.MarketId.ToString(CultureInfo.InvariantCulture),
            SymbolName = p.Symbol,
            Direction = p.Sign < 0 ? TCTradeDirection.SELL : TCTradeDirection.BUY,
            LotSize = ParseNumber(p.Position),
            OpenPrice = ParseNumber(p.AvgEntryPrice),
        }).ToList();
    }

    public async Task<IEnumerable<TCTradeHistory>> LoadTradeHistory()
    {
        var trades = await _restApiClient.GetTradeHistory(_settings.AccountIndex, CreateAuthToken());
        return trades.Select(t =>
        {
            var symbolKey = t.MarketId.ToString(CultureInfo.InvariantCulture);
            var time = DateTimeOffset.FromUnixTimeMilliseconds(t.Timestamp).UtcDateTime;
            var tradePrice = ParseNumber(t.Price);
            return new TCTradeHistory(t.TradeId.ToString(CultureInfo.InvariantCulture), symbolKey,
                _markets.TryGetValue(symbolKey, out var market) ? market.Symbol : symbolKey,
                t.BidAccountId == _settings.AccountIndex ? TCTradeDirection.BUY : TCTradeDirection.SELL,
                ParseNumber(t.Size), tradePrice, time, tradePrice, time, t.Type, _settings.ID, nameof(TCAdapterLighter));
        }).ToList();
    }

    private async Task<(double executionPrice, LighterTradeResponse result)> SendMarketOrder(OrderBookInfo market,
        double lotSize, double price, bool isAsk, bool reduceOnly)
    {
        // Sizes and prices go to the signer as integers: 1.5 with 3 size decimals is 1500.
        var baseAmount = (long)Math.Round(lotSize * Math.Pow(10, market.SupportedSizeDecimals));
        // Math.Round uses banker's rounding by default, so an exact half goes to the even integer.
        // For example, 65000.25 with one price decimal becomes 650002.5 and rounds to 650002.
        var scaledPrice = (int)Math.Round(price * Math.Pow(10, market.SupportedPriceDecimals));
        var clientOrderIndex = Interlocked.Increment(ref _clientOrderIndex);
        // Running continuations asynchronously keeps TrySetResult in the websocket fill callback
        // from running this method's remainder inline on the receive path.
        var fill = new TaskCompletionSource<double>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before signing and posting, so a fill that arrives right after the REST call
        // returns is still caught.
        _pendingFills[clientOrderIndex] = fill;
        try
        {
            var nonce = await _restApiClient.GetNextNonce(_settings.AccountIndex, _settings.ApiKeyIndex);
            var signed = LighterSignerNative.SignCreateOrder(market.MarketId, clientOrderIndex, baseAmount, scaledPrice,
                isAsk ? 1 : 0, MarketOrderType, ImmediateOrCancel, reduceOnly ? 1 : 0, 0, 0, nonce,
                _settings.ApiKeyIndex, _settings.AccountIndex);
            // Each of the four native strings is taken so it gets freed, even the hash and message
            // that are not used. The error is checked only after all four are released, so the
            // failure path frees them too.
            var txInfo = TakeNativeString(signed.TxInfo);
            TakeNativeString(signed.TxHash);
            TakeNativeString(signed.MessageToSign);
            var signError = TakeNativeString(signed.Err);
            if (signError != null)
                throw new LighterTradeException($"Signing the order failed: {signError}");

            var result = await _restApiClient.OpenTrade(signed.TxType.ToString(CultureInfo.InvariantCulture), txInfo!);
            // Waits up to FillWait (3 s) for the fill; if it does not arrive, the requested price
            // is reported. When the fill task wins, it is already complete, so Result does not
            // block.
            var executionPrice = await Task.WhenAny(fill.Task, Task.Delay(FillWait)) == fill.Task ? fill.Task.Result : price;
            return (executionPrice, result);
        }
        finally
        {
            // Runs on every path, exceptions included, so a failed or unfilled order leaves no
            // entry behind.
            _pendingFills.TryRemove(clientOrderIndex, out _);
        }
    }

    /// <summary>
    /// Accepts either the market id text or the symbol name, because LoadSymbols stored both keys.
    /// </summary>
    private OrderBookInfo Market(string symbol) =>
        _markets.TryGetValue(symbol, out var market) ? market : throw new LighterTradeException($"Unknown market: {symbol}");

    private string CreateAuthToken()
    {
        // A new token is made on each call. It expires ten minutes from now, given in Unix
        // seconds.
        var token = LighterSignerNative.CreateAuthToken(DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds(),
            _settings.ApiKeyIndex, _settings.AccountIndex);
        var text = TakeNativeString(token.Str);
        var error = TakeNativeString(token.Err);
        if (error != null)
            throw new LighterConnectionException($"Lighter auth token failed: {error}");
        return text!;
    }

    private Task Send(string message) => _websocketClient.SendAsync(Encoding.UTF8.GetBytes(message), CancellationToken.None);

    /// <summary>Reads a string the signer allocated and frees it, as the marshaller does for string returns.</summary>
    private static string? TakeNativeString(nint pointer)
    {
        // A zero pointer means the signer returned no string; for example, Err is zero when there
        // is no error.
        if (pointer == 0)
            return null;
        var text = Marshal.PtrToStringUTF8(pointer);
        Marshal.FreeCoTaskMem(pointer);
        return text;
    }

    /// <summary>
    /// Empty or unparsable text becomes 0. NumberStyles.Any with the invariant culture also accepts
    /// thousands separators and exponents, so "1,234.5" gives 1234.5 and "1e-3" gives 0.001.
    /// </summary>
    private static double ParseNumber(string text) =>
        double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : 0;
}
