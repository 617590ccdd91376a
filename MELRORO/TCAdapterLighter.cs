/*
 * Adapts the Lighter exchange to the adapter base by building a LighterClient from the settings on
 * each Connect and forwarding its log and quote events into the base's logging and UpdateQuote.
 * Every later call (subscriptions, trade loads, symbol loads, open and close) goes through that
 * client field and blocks on its async results, so Connect must have succeeded first. The settings
 * Url serves twice: it is handed to the websocket and REST clients, and it is parsed here for the
 * geo-location host and the ping port. Trade results keep only response code 200 as success, and
 * open reports an order response while close does not.
 */
using MELRORO.Modules.Lighter.Models;
using MELRORO.Modules.Lighter.Services;

namespace MELRORO;

/// <summary>
/// Passes the adapter type to the base settings, and the adapter reads every field below when it
/// builds its client in Connect.
/// </summary>
public class TCAdapterLighterSettings : TCAdapterBaseSettings
{
    public TCAdapterLighterSettings() : base(typeof(TCAdapterLighter))
    {
    }

    /// <summary>
    /// Used as the endpoint for both the websocket and REST clients, and parsed by GetHostFromUrl
    /// and GetPortFromUrl for the geo and ping checks.
    /// </summary>
    public string Url { get; set; }
    public string PrivateKey { get; set; }
    public int ChainId { get; set; }
    public int ApiKeyIndex { get; set; }
    public long AccountIndex { get; set; }
}

/// <summary>
/// Adapter for the Lighter exchange. It wraps a client built on connect and blocks on its async
/// calls.
/// </summary>
public class TCAdapterLighter : TCAdapterBase
{
    /// <summary>
    /// Stays null until Connect assigns it, and no method below checks it before use.
    /// </summary>
    private IExternalApiClient _externalApiClient;

    public TCAdapterLighter(TCAdapterLighterSettings settings) : base(settings)
    {
        // Runs before Settings is assigned, so during this call this class's Settings property is
        // still null.
        LoadFeatureFlagsFromConfig();
        Settings = settings;
    }

    public TCAdapterLighterSettings Settings { get; }

    public override string GetIpOrHostForGeoLocationCheck()
    {
        // A null or blank Url yields null. Otherwise a host is always returned, even if it is only
        // the trimmed raw text.
        return GetHostFromUrl(Settings?.Url);
    }

    public override int GetPortForPing()
    {
        // Example: "host:8443" gives 8443. A blank Url gives null from the parser and so 443 here.
        return GetPortFromUrl(Settings?.Url) ?? 443;
    }

    private static string GetHostFromUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;

        var trimmed = url.Trim();
        // The length check rejects parses that succeed with no host, such as a bare "name:port"
        // read as scheme plus path.
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var absoluteUri) && absoluteUri.Host.Length > 0)
            return absoluteUri.Host;

        if (Uri.TryCreate("https://" + trimmed, UriKind.Absolute, out absoluteUri) && absoluteUri.Host.Length > 0)
            return absoluteUri.Host;

        // Returned unchanged when neither parse finds a host, so callers may receive text that is
        // not a plain host name.
        return trimmed;
    }

    /// <summary>
    /// With no scheme the https default applies, so "host" gives 443. Null means no usable port,
    /// and GetPortForPing then falls back to 443.
    /// </summary>
    private static int? GetPortFromUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;

        var trimmed = url.Trim();
        // Port is -1 for schemes with no known default, so "> 0" pushes those cases on to the
        // https retry, where "host:8443" parses to 8443.
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var absoluteUri) && absoluteUri.Port > 0)
            return absoluteUri.Port;

        if (Uri.TryCreate("https://" + trimmed, UriKind.Absolute, out absoluteUri) && absoluteUri.Port > 0)
            return absoluteUri.Port;

        return null;
    }

    protected override void Connect()
    {
        try
        {
            LogInfo("Connecting to LighterExchange", TCLogOrigin.SYS);

            // A fresh client is made on every connect, so handlers are attached to the new
            // instance and not stacked on an old one.
            _externalApiClient = new LighterClient(
                Settings,
                new LighterWebsocketClient(Settings.Url),
                new LighterRestApiClient(Settings.Url));

            // Relays client log entries at the matching base level, turning a null message into an
            // empty string. Levels outside the four listed are dropped.
            _externalApiClient.OnLog += s =>
            {
                switch (s.Level)
                {
                    case LogLevel.Debug:
                        LogDebug(s.Message ?? "", TCLogOrigin.SYS);
                        break;
                    case LogLevel.Info:
                        LogInfo(s.Message ?? "", TCLogOrigin.SYS);
                        break;
                    case LogLevel.Warn:
                        LogWarn(s.Message ?? "", TCLogOrigin.SYS);
                        break;
                    case LogLevel.Error:
                        LogError(s.Message ?? "", TCLogOrigin.SYS);
                        break;
                    default:
                        break;
                }
            };

            // Quotes from the client go straight to the base's UpdateQuote through ProcessQuote.
            _externalApiClient.OnQuote += ProcessQuote;

            // This blocks until the async connect completes. Only nonce errors are logged here,
            // and every exception still reaches the caller.
            _externalApiClient.ConnectAsync().GetAwaiter().GetResult();

            // Logged only when ConnectAsync returns without throwing.
            LogInfo("Connected to LighterExchange", TCLogOrigin.SYS);
        }
        catch (LighterNonceException lightException)
        {
            // The nonce error goes to the console as well as the adapter log before it is
            // rethrown.
            Console.WriteLine(lightException.Message);
            LogError($"LighterNonceException: {lightException.Message}", TCLogOrigin.SYS);
            throw;
        }
    }

    private void ProcessQuote(string symbolKey, double bid, double ask)
    {
        UpdateQuote(symbolKey, bid, ask);
    }


    /// <summary>
    /// If Connect never ran, the client field is null and this throws.
    /// </summary>
    protected override void Disconnect()
    {
        try
        {
            // Blocks until the client finishes. Any failure is logged and then rethrown to the
            // caller.
            _externalApiClient.DisconnectAsync().GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            LogError($"Exception: {e.Message}", TCLogOrigin.SYS);
            throw;
        }
    }

    /// <summary>
    /// Only writes log lines. No account values are set here.
    /// </summary>
    public override void LoadAccountInfo()
    {
        try
        {
            LogInfo("Loading account info from MT5", TCLogOrigin.SYS);
        }
        catch (Exception e)
        {
            LogError($"Failed to load account info: {e.Message}", TCLogOrigin.SYS);
        }
    }

    /// <summary>
    /// Subscribing is refused unless the websocket is connected. The client must exist, which
    /// requires Connect to have run first.
    /// </summary>
    public override void SubscribeSymbol(string symbolKey)
    {
        if (!_externalApiClient.IsClientConnected())
            throw new LighterConnectionException("Websocket client is not connected");

        _externalApiClient.Subscribe(symbolKey);
    }

    public override void UnsubscribeSymbol(string symbolKey)
    {
        // Uses the same connectivity guard as SubscribeSymbol.
        if (!_externalApiClient.IsClientConnected())
            throw new LighterConnectionException("Websocket client is not connected");

        _externalApiClient.Unsubscribe(symbolKey);
    }

    public override IEnumerable<TCTrade> LoadTradesFromSource()
    {
        LogInfo("Loading trades from LighterExchange", TCLogOrigin.SYS);
        // No try block, so any client exception propagates unlogged to the caller.
        return _externalApiClient.GetOpenTrades().GetAwaiter().GetResult();
    }

    public override IEnumerable<TCTradeHistory> LoadTradesHistoryFromSource()
    {
        LogInfo("Loading trades history from LighterExchange", TCLogOrigin.SYS);
        return _externalApiClient.LoadTradeHistory().GetAwaiter().GetResult();
    }

    public override List<TCSymbolInfo> LoadSymbolInfo()
    {
        try
        {
            LogInfo("Loading symbols info from LighterExchange", TCLogOrigin.SYS);
            // Only LighterSymbolException is logged before rethrow. Other exceptions pass through
            // without a log entry.
            var symbols = _externalApiClient.LoadSymbols().GetAwaiter().GetResult();
            LogInfo($"Symbol info loaded. Symbols count: {symbols.Count}", TCLogOrigin.SYS);
            // Copies the loaded symbols into a new List to match the return type.
            return symbols.ToList();
        }
        catch (LighterSymbolException e)
        {
            LogError($"LighterSymbolException: {e.Message}", TCLogOrigin.SYS);
            throw;
        }
    }

    public override TCOrder OpenTradeFromSource(string symbol, double lotSize, double price,
        TCTradeDirection direction, string comment = "", OrderOriginSourceEnum orderOriginSource = OrderOriginSourceEnum.Unknown,
        string orderOriginSubSource = null, string orderOriginSubSourceID = null,
        TCTimeInForce timeInForce = TCTimeInForce.Day,
        TCOpenTradeExtras fixExtras = null)
    {
        try
        {
            // Only symbol, lot size, price and direction reach the client. Time in force, origin
            // fields and extras are not forwarded.
            var (positionId, openPrice, tradeResponse) = _externalApiClient
                .OpenTrade(symbol, lotSize, price, direction).GetAwaiter().GetResult();

            // Only code 200 counts as success. A failure with no message falls back to "Code N".
            string errorMessage = tradeResponse.Code == 200
                ? ""
                : string.IsNullOrWhiteSpace(tradeResponse.Message)
                    ? $"Code {tradeResponse.Code}"
                    : tradeResponse.Message;

            // The order response is reported for both success and failure before the result is
            // returned.
            ProcessOrderResponse(new TCOrderResponse
            {
                OrderID = positionId.ToString(),
                SymbolKey = symbol,
                Price = openPrice,
                LotSize = lotSize,
                IsSuccess = tradeResponse.Code == 200,
                ErrorMessage = errorMessage,
                Comment = comment,
                OrderType = TCOrderType.OPEN,
                Direction = direction,
                AdapterID = Settings.ID,
                AdapterType = GetType().Name,
            });

            LogDebug($"Trade open response message: {tradeResponse.Message}", TCLogOrigin.SYS);
            LogDebug($"Trade open response code: {tradeResponse.Code}", TCLogOrigin.SYS);
            LogDebug($"Trade open response hash: {tradeResponse.Hash}", TCLogOrigin.SYS);
            LogDebug($"Trade open response exeuction Time: {tradeResponse.ExecutionTime}", TCLogOrigin.SYS);
            LogDebug($"Trade open response open price: {openPrice}", TCLogOrigin.SYS);

            // On failure the returned order carries zero price and lot size plus the same error
            // text that went into the order response.
            if (tradeResponse.Code != 200)
            {
                return new TCOrder
                {
                    IsSuccess = false,
                    ResponsePrice = 0.0,
                    ResponseLotSize = 0.0,
                    ErrorMessage = errorMessage,
                };
            }

            // On success the fill price comes from the client while the lot size is the requested
            // size.
            return new TCOrder
            {
                IsSuccess = true,
                ResponsePrice = openPrice,
                ResponseLotSize = lotSize
            };
        }
        catch (LighterTradeException e)
        {
            // Example: message "Open failed" with inner "timeout" becomes "Open failed (timeout)".
            var errorMessage = e.InnerException != null
                ? e.Message + $" ({e.InnerException.Message})"
                : e.Message;
            LogError($"Failed to open trade: {errorMessage}", TCLogOrigin.SYS);

            // Here the requested price is reported, because no fill price is known when the client
            // throws.
            ProcessOrderResponse(new TCOrderResponse(
                IsSuccess: false,
                OrderID: "",
                SymbolKey: symbol,
                Price: price,
                LotSize: lotSize,
                ErrorMessage: errorMessage,
                Comment: comment,
                OrderType: TCOrderType.OPEN,
                Direction: direction,
                AdapterID: Settings.ID,
                AdapterType: GetType().Name));

            return new TCOrder
            {
                IsSuccess = false,
                ResponsePrice = 0.0,
                ResponseLotSize = 0.0,
                ErrorMessage = errorMessage,
            };
        }
    }

    /// <summary>
    /// The trade is looked up in the adapter's local trade cache. An unknown ID becomes a failed
    /// order through the catch below, not an exception.
    /// </summary>
    public override TCOrder CloseTradeFromSource(string orderID, double price, string comment = "")
    {
        try
        {
            // Looks in the base's cached _trades by the caller's order ID, so the trade must
            // already be loaded there.
            if (!_trades.TryGetValue(orderID, out var trade))
            {
                throw new LighterTradeException("Trade not found");
            }

            LogInfo($"Closing trade from source", TCLogOrigin.SYS);

            LogInfo($"Found trade: {orderID}", TCLogOrigin.SYS);

            // Symbol, trade ID, lot size and direction come from the cached trade, while the price
            // is the caller's. The whole position size is always sent.
            var (closePrice, closeTradeResponse) = _externalApiClient.CloseTrade(
                    trade.SymbolName,
                    trade.TradeID,
                    trade.LotSize,
                    price,
                    trade.Direction).GetAwaiter()
                .GetResult();

            LogDebug($"Trade close response message: {closeTradeResponse.Message}", TCLogOrigin.SYS);
            LogDebug($"Trade close response code: {closeTradeResponse.Code}", TCLogOrigin.SYS);
            LogDebug($"Trade close response hash: {closeTradeResponse.Hash}", TCLogOrigin.SYS);
            LogDebug($"Trade close response exeuction Time: {closeTradeResponse.ExecutionTime}", TCLogOrigin.SYS);
            LogDebug($"Trade close response close price: {closePrice}", TCLogOrigin.SYS);

            // A non-200 code with a blank message becomes "Code N", the same rule the open path
            // uses. No order response is reported on this path.
            if (closeTradeResponse.Code != 200)
            {
                var closeError = string.IsNullOrWhiteSpace(closeTradeResponse.Message)
                    ? $"Code {closeTradeResponse.Code}"
                    : closeTradeResponse.Message;
                return new TCOrder
                {
                    IsSuccess = false,
                    ResponsePrice = 0.0,
                    ResponseLotSize = 0.0,
                    ErrorMessage = closeError,
                };
            }

            // The reported lot size is the cached trade's full size, not a value from the close
            // response.
            return new TCOrder
            {
                IsSuccess = true,
                ResponsePrice = closePrice,
                ResponseLotSize = trade.LotSize
            };
        }
        catch (LighterTradeException e)
        {
            // The same message shape as the open path. The "Trade not found" thrown above arrives
            // here with no inner exception.
            var errorMessage = e.InnerException != null
                ? e.Message + $" ({e.InnerException.Message})"
                : e.Message;
            LogError($"Failed to close trade: {errorMessage}", TCLogOrigin.SYS);
            return new TCOrder
            {
                IsSuccess = false,
                ResponsePrice = 0.0,
                ResponseLotSize = 0.0,
                ErrorMessage = errorMessage,
            };
        }
    }
}
