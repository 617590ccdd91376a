/*
 * Connects the adapter base to an in-process TCSimulationEngine: the engine's quote, book and
 * order-response events are forwarded to the base's update methods, and subscriptions, OHLCV and
 * tick ranges are passed straight to the engine. The engine is created once in the constructor and
 * reused across Connect and Disconnect, which start and stop it and re-attach or detach the
 * handlers. Account figures are fixed constants. Open and close calls go to the engine; close
 * responses from the engine are ignored, and closing history is written into the base's
 * _tradesHistory from the locally cached trade instead.
 */
namespace MELRORO;

/// <summary>
/// The five benchmark flags are passed unchanged to the engine constructor. OrderBookLevels is
/// clamped to 1..50 before it is applied to the engine's symbols.
/// </summary>
public class TCAdapterSimulationSettings : TCAdapterBaseSettings
{
    public TCAdapterSimulationSettings() : base(typeof(TCAdapterSimulation))
    {
    }

    public bool EnableBenchmark1K { get; set; }
    public bool EnableBenchmark10K { get; set; }
    public bool EnableBenchmark100K { get; set; }
    public bool EnableBenchmark500K { get; set; }
    public bool EnableBenchmark1MLN { get; set; }
    public int OrderBookLevels { get; set; } = 10;
}

/// <summary>
/// Simulated adapter that forwards quotes, books and order responses from an in-process engine.
/// </summary>
public class TCAdapterSimulation : TCAdapterBase
{
    /// <summary>
    /// Built once per adapter and kept across connect cycles, so its Symbols, Trades and
    /// TradesHistory persist between Connect and Disconnect.
    /// </summary>
    private readonly TCSimulationEngine _simulationEngine;

    public TCAdapterSimulation(TCAdapterSimulationSettings settings) : base(settings)
    {
        LoadFeatureFlagsFromConfig();
        Settings = settings;

        _simulationEngine = new TCSimulationEngine(
            enableBenchmark1K: settings.EnableBenchmark1K,
            enableBenchmark10K: settings.EnableBenchmark10K,
            enableBenchmark100K: settings.EnableBenchmark100K,
            enableBenchmark500K: settings.EnableBenchmark500K,
            enableBenchmark1MLN: settings.EnableBenchmark1MLN);

        // Book depth is limited to 1..50 levels, whatever value the settings hold.
        foreach (var symbol in _simulationEngine.Symbols.Values)
            symbol.BookLevels = Math.Clamp(settings.OrderBookLevels, 1, 50);

        // Handlers are attached here already, so engine events are forwarded from construction on,
        // not only after Connect.
        _simulationEngine.OnQuoteGenerated += ProcessQuote;
        _simulationEngine.OnBookGenerated += ProcessBook;
        _simulationEngine.OnOrderResponse += ConsumeOrderResponse;
    }

    public TCAdapterSimulationSettings Settings { get; }

    public override string GetIpOrHostForGeoLocationCheck()
    {
        // There is no remote endpoint, so there is no host to check and no port to ping.
        return null;
    }

    public override int GetPortForPing()
    {
        return 0;
    }

    private void ProcessQuote(TCSimulationQuote quote)
    {
        UpdateQuote(quote.SymbolKey, quote.Bid, quote.Ask);
    }

    private void ProcessBook(TCSimulationQuote quote, TCBookLevel[] bids, TCBookLevel[] asks)
    {
        // Book levels are forwarded for the symbol, with null and 0 for the last two arguments.
        UpdateOrderBook(quote.SymbolKey, bids, asks, null, 0);
    }

    protected override void Connect()
    {
        // Each handler is removed before it is added, so repeated connects, and the subscription
        // already made in the constructor, never attach a handler twice.
        _simulationEngine.OnQuoteGenerated -= ProcessQuote;
        _simulationEngine.OnQuoteGenerated += ProcessQuote;
        _simulationEngine.OnBookGenerated -= ProcessBook;
        _simulationEngine.OnBookGenerated += ProcessBook;
        _simulationEngine.OnOrderResponse -= ConsumeOrderResponse;
        _simulationEngine.OnOrderResponse += ConsumeOrderResponse;
        // Started only after all three handlers are attached, so events raised right after start
        // are not lost.
        _simulationEngine.Start();
        LogInfo("Simulation Adapter started", TCLogOrigin.SYS);
    }

    protected override void Disconnect()
    {
        // The engine is stopped before the handlers are removed. A later Connect re-attaches them
        // and starts it again.
        _simulationEngine.Stop();
        _simulationEngine.OnQuoteGenerated -= ProcessQuote;
        _simulationEngine.OnBookGenerated -= ProcessBook;
        _simulationEngine.OnOrderResponse -= ConsumeOrderResponse;
        LogInfo("Simulation Adapter stopped", TCLogOrigin.SYS);
    }

    /// <summary>
    /// Fixed demo account figures. Nothing is read from the engine.
    /// </summary>
    public override void LoadAccountInfo()
    {
        AccountType = TCAccountType.DEMO;
        Balance = 100000.0;
        Equity = 100000.0;
        Margin = 0.0;
        FreeMargin = 100000.0;
        MarginLevelPercent = 100.0;
        Leverage = 100;
        Currency = "USD";

        LogInfo("Account info loaded.", TCLogOrigin.SYS);
    }

    public override List<TCSymbolInfo> LoadSymbolInfo()
    {
        var result = new List<TCSymbolInfo>();

        // DepthLevels reflects the clamped BookLevels set in the constructor, for example 80 in
        // settings gives 50.
        foreach (var symbol in _simulationEngine.Symbols.Values)
        {
            result.Add(new TCSymbolInfo
            {
                SymbolKey = symbol.SymbolKey,
                Name = symbol.SymbolName,
                Digits = symbol.Digits,
                DepthLevels = symbol.BookLevels
            });
        }
        
        LogInfo($"Symbol info loaded. Symbols count: {result.Count}", TCLogOrigin.SYS);
        return result;
    }

    public override IEnumerable<TCTrade> LoadTradesFromSource()
    {
        var result = new List<TCTrade>();

        // Builds new TCTrade objects from the engine's open trades. Unlike the history load, this
        // one writes no log line.
        foreach (var trade in _simulationEngine.Trades.Values)
        {
            result.Add(new TCTrade
            {
                TradeID = trade.TradeID,
                SymbolKey = trade.SymbolKey,
                SymbolName = trade.SymbolName,
                Direction = trade.Direction,
                LotSize = trade.LotSize,
                OpenPrice = trade.OpenPrice,
                OpenTime = trade.OpenTime,
                Comment = trade.Comment
            });
        }
        return result;
    }

    public override IEnumerable<TCTradeHistory> LoadTradesHistoryFromSource()
    {
        var result = new List<TCTradeHistory>();

        // Reads the engine's own closed trades, separate from the _tradesHistory that
        // CloseTradeFromSource fills.
        foreach (var trade in _simulationEngine.TradesHistory.Values)
        {
            result.Add(new TCTradeHistory(
                trade.TradeID,
                trade.SymbolKey,
                trade.SymbolName,
                trade.Direction,
                trade.LotSize,
                trade.OpenPrice,
                trade.OpenTime,
                trade.ClosePrice,
                trade.CloseTime,
                trade.Comment,
                "<adapter_id>",
                "<adapter_type>",
                false));
        }

        LogInfo($"Trades history loaded. Trades count: {result.Count}", TCLogOrigin.SYS);
        return result;
    }
    
    public override void SubscribeSymbol(string symbolKey)
    {
        // Subscriptions go straight to the engine, with no connection check as in the Lighter
        // adapter.
        _simulationEngine.SubscribeSymbol(symbolKey);
    }

    public override void UnsubscribeSymbol(string symbolKey)
    {
        _simulationEngine.UnsubscribeSymbol(symbolKey);
    }

    protected override void SubscribeOrderBookSymbol(string symbolKey)
    {
        _simulationEngine.SubscribeOrderBook(symbolKey);
    }

    protected override void UnsubscribeOrderBookSymbol(string symbolKey)
    {
        _simulationEngine.UnsubscribeOrderBook(symbolKey);
    }

    public override TCOHLCV LoadOHLCV(string symbolKey, DateTime day)
    {
        LogInfo($"Fetching OHLCV data for {symbolKey} on {day}", TCLogOrigin.SYS);
        // The day argument is passed through as given.
        return _simulationEngine.GetOHLCV(symbolKey, day);
    }

    protected override async Task LoadTickRangeAsync(string symbolKey, DateTime fromUtc, DateTime toUtc, Action<IReadOnlyList<TCQuote>> deliver, CancellationToken cancellationToken)
    {
        // The start is rounded down to the hour, so the first batch may include ticks before
        // fromUtc. Hours are sent one at a time until toUtc.
        var hour = new DateTime(fromUtc.Ticks - fromUtc.Ticks % TimeSpan.TicksPerHour, DateTimeKind.Utc);
        // The upper bound is exclusive. Example: fromUtc 10:25 and toUtc 12:00 deliver the 10:00
        // and 11:00 hours, and toUtc 12:10 would add 12:00.
        while (hour < toUtc)
        {
            // Cancellation is checked before each hour, so a cancel stops the loop between
            // deliveries and throws OperationCanceledException.
            cancellationToken.ThrowIfCancellationRequested();
            deliver(_simulationEngine.GetTicks(symbolKey, hour));
            // Yielding after each hour lets other work run between deliveries during long ranges.
            await Task.Yield();
            hour = hour.AddHours(1);
        }
    }

    private void ConsumeOrderResponse(TCOrderResponse response)
    {
        // Close responses are dropped here. CloseTradeFromSource records closing history itself.
        if (response.OrderType == TCOrderType.CLOSE) return;
        ProcessOrderResponse(response);
    }

    public override TCOrder OpenTradeFromSource(string symbol, double lotSize, double price,
        TCTradeDirection direction,
        string comment = "",
        OrderOriginSourceEnum orderOriginSource = OrderOriginSourceEnum.Unknown,
        string orderOriginSubSource = null,
        string orderOriginSubSourceID = null,
        TCTimeInForce timeInForce = TCTimeInForce.Day,
        TCOpenTradeExtras fixExtras = null)
    {
        // BUY and SELL map to the engine's boolean side flag. The requested price is not passed to
        // the engine, and the second tuple element is discarded.
        if (TCTradeDirection.BUY == direction)
        {
            var (result, _, openPrice, openVolume, errorMessage) = _simulationEngine.OpenTrade(symbol, lotSize, true);
            return new TCOrder
            {
                IsSuccess = result,
                ResponsePrice = openPrice,
                ResponseLotSize = openVolume,
                ErrorMessage = result ? null : errorMessage
            };
        }

        if (TCTradeDirection.SELL == direction)
        {
            var (result, _, openPrice, openVolume, errorMessage) = _simulationEngine.OpenTrade(symbol, lotSize, false);
            return new TCOrder
            {
                IsSuccess = result,
                ResponsePrice = openPrice,
                ResponseLotSize = openVolume,
                ErrorMessage = result ? null : errorMessage
            };
        }

        // Any direction other than BUY or SELL marks the adapter fatal and throws.
        var error = $"{GetType().Name}.OpenTradeFromSource() only supports " +
                    $"TCTradeDirection.BUY and TCTradeDirection.SELL! " +
                    $"Symbol: {symbol}, LotSize: {lotSize}, Price: {price}, " +
                    $"Direction: {direction}, Comment: {comment}";
        LogFatal(error, TCLogOrigin.SYS);
        SetStatus(TCConnectionStatus.FATAL);
        throw new NotImplementedException(error);
    }

    public override TCOrder CloseTradeFromSource(string orderID, double price, string comment = "")
    {
        // The local trade is read before the engine closes it. If it is missing, the close can
        // still succeed, but no history is written and lot size stays unset.
        _trades.TryGetValue(orderID, out var trade);
        
        // The engine closes by order ID alone, and the caller's price is not used.
        var (result, _, closePrice, errorMessage) = _simulationEngine.CloseTrade(orderID);
        
        var order = new TCOrder
        {
            OrderID = orderID,
            IsSuccess = result,
            ResponsePrice = closePrice
        };

        if (!result)
        {
            order.ErrorMessage = errorMessage;
            return order;
        }

        // History is written only for a successful close of a trade found in the local cache.
        if (trade != null)
        {
            order.ResponseLotSize = trade.LotSize;
            
            // Keyed by TradeID, so a repeated close of the same ID overwrites the earlier entry.
            // Example: comments "a" and "b" store "a | b", and an empty caller comment keeps "a".
            _tradesHistory[trade.TradeID] = new TCTradeHistory(
                trade.TradeID,
                trade.SymbolKey,
                trade.SymbolName,
                trade.Direction,
                trade.LotSize,
                trade.OpenPrice,
                trade.OpenTime,
                closePrice,
                DateTime.UtcNow,
                string.IsNullOrEmpty(comment) ? trade.Comment : trade.Comment + " | " + comment,
                Settings.ID,
                GetType().Name,
                trade.IsSimulation);
        }

        return order;
    }
}
