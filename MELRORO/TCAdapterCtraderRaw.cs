/*
 * Adapter that pairs a quote session with an optional trade session. Connect starts
 * MDSessionCtraderRaw, maps its Established state to CONNECTED and every other state to
 * CONNECTING, and feeds its quotes to UpdateQuote; when a trade host is set it also starts
 * TDSessionCtraderRaw, which finds instruments through ResolveSymbolInfo in the quote session's
 * cache. LoadSymbolInfo polls that cache until the SecurityList arrives. Open and close requests
 * block on the trade session, pass the response to ProcessOrderResponse and convert it into a
 * TCOrder.
 */
using System.Diagnostics;

namespace MELRORO;

public class TCAdapterCtraderRaw : TCAdapterBase
{
    /// <summary>
    /// Budget for waiting on the SecurityList response before LoadSymbolInfo returns what is cached.
    /// </summary>
    private const int SecurityListWaitMs = 8000;

    /// <summary>
    /// Both stay null until Connect; _tdSession stays null in quote-only mode, which the order
    /// methods check first.
    /// </summary>
    private MDSessionCtraderRaw? _mdSession;
    private TDSessionCtraderRaw? _tdSession;

    public TCAdapterCtraderRawSettings Settings { get; }

    /// <summary>
    /// LoadFeatureFlagsFromConfig runs before Settings is assigned, so Settings is still null
    /// during that call.
    /// </summary>
    public TCAdapterCtraderRaw(TCAdapterCtraderRawSettings settings) : base(settings)
    {
        LoadFeatureFlagsFromConfig();
        Settings = settings;
    }

    /// <summary>
    /// Uses the quote host, or null when it is blank or whitespace.
    /// </summary>
    public override string? GetIpOrHostForGeoLocationCheck()
    {
        if (!string.IsNullOrWhiteSpace(Settings.MdHost))
            return Settings.MdHost;

        return null;
    }
    /// <summary>
    /// Reports the quote port even when a separate trade host is configured.
    /// </summary>
    public override int GetPortForPing()
    {
        return Settings.MdPort;
    }

    protected override void Connect()
    {
        try
        {
            LogInfo("Starting cTrader RAW FIX adapter connection...", TCLogOrigin.SYS);

            _mdSession = new MDSessionCtraderRaw
            {
                OnQuote = UpdateQuote,
                OnLogInfo = s => LogInfo(s, TCLogOrigin.SYS),
                OnLogWarn = s => LogWarn(s, TCLogOrigin.SYS),
                OnLogError = s => LogError(s, TCLogOrigin.SYS),
                OnLogDebug = s => LogDebug(s, TCLogOrigin.SYS),
            };
            // Only the quote session drives adapter status; trade session state is not reflected
            // in it.
            _mdSession.OnStateChanged = state => SetStatus(state == FixRawSessionState.Established
                ? TCConnectionStatus.CONNECTED
                : TCConnectionStatus.CONNECTING);
            _mdSession.Connect(
                Settings.MdHost, Settings.MdPort, Settings.MdUseSSL, Settings.MdHeartbeatIntervalSec,
                Settings.MdUsername, Settings.MdPassword,
                Settings.MdSenderID, Settings.MdTargetID,
                Settings.MdSenderSubID, Settings.MdTargetSubID,
                isFixLogEnabled: null);

            LogInfo("cTrader RAW FIX MD session started.", TCLogOrigin.SYS);

            // A blank td_host ends Connect normally with quotes only; the order methods then
            // return failed TCOrders.
            if (string.IsNullOrWhiteSpace(Settings.TdHost))
            {
                LogWarn("cTrader RAW: no td_host configured — running quote-only (orders disabled).", TCLogOrigin.SYS);
                return;
            }

            // The trade session resolves symbol info from the QUOTE session's SecurityList cache.
            _tdSession = new TDSessionCtraderRaw
            {
                GetSymbolInfo = ResolveSymbolInfo,
                OnOrderResponse = ProcessOrderResponse,
                OnLogInfo = s => LogInfo(s, TCLogOrigin.SYS),
                OnLogWarn = s => LogWarn(s, TCLogOrigin.SYS),
                OnLogError = s => LogError(s, TCLogOrigin.SYS),
                OnLogDebug = s => LogDebug(s, TCLogOrigin.SYS),
            };
            // Started after the quote session, so ResolveSymbolInfo has a session to read, though
            // its cache may still be empty at this point.
            _tdSession.Connect(
                Settings.TdHost, Settings.TdPort, Settings.TdUseSSL, Settings.TdHeartbeatIntervalSec,
                Settings.TdUsername, Settings.TdPassword,
                Settings.TdSenderID, Settings.TdTargetID,
                Settings.TdSenderSubID, Settings.TdTargetSubID,
                isFixLogEnabled: null);

            LogInfo("cTrader RAW FIX TD session started.", TCLogOrigin.SYS);
        }
        catch (Exception ex)
        {
            // A failure in either session's setup marks the adapter FATAL and rethrows to the
            // caller.
            LogFatal("Failed to connect to cTrader (raw FIX): " + ex.Message, TCLogOrigin.SYS);
            SetStatus(TCConnectionStatus.FATAL);
            throw;
        }
    }

    /// <summary>
    /// Case-insensitive SymbolKey match over a copy of the cache; null when there is no quote
    /// session or no match.
    /// </summary>
    private TCSymbolInfo? ResolveSymbolInfo(string symbolKey)
    {
        return (_mdSession?.GetSecurityListSnapshot())?
            .FirstOrDefault(s => string.Equals(s.SymbolKey, symbolKey, StringComparison.OrdinalIgnoreCase));
    }

    protected override void Disconnect()
    {
        try
        {
            LogInfo("Stopping cTrader RAW FIX adapter connection...", TCLogOrigin.SYS);

            // The trade session is stopped before the quote session; any exception is logged and
            // not rethrown.
            _tdSession?.Disconnect();
            _tdSession = null;
            _mdSession?.Disconnect();
            _mdSession = null;

            LogInfo("cTrader RAW FIX adapter connection stopped.", TCLogOrigin.SYS);
        }
        catch (Exception ex)
        {
            LogError("Error disconnecting from cTrader (raw FIX): " + ex.Message, TCLogOrigin.SYS);
        }
    }

    public override List<TCSymbolInfo> LoadSymbolInfo()
    {
        // The SecurityList response arrives asynchronously after logon; wait for the cache to
        // become populated (or time out).
        var sw = Stopwatch.StartNew();
        // Polls every 50 ms for up to 8000 ms and returns the first non-empty snapshot; the loop
        // also ends once the quote session is gone.
        while (sw.ElapsedMilliseconds < SecurityListWaitMs && _mdSession != null)
        {
            var snapshot = _mdSession.GetSecurityListSnapshot();
            if (snapshot.Count > 0)
            {
                LogInfo($"LoadSymbolInfo: returning {snapshot.Count} symbols from SecurityList cache.", TCLogOrigin.SYS);
                return snapshot.ToList();
            }
            Thread.Sleep(50);
        }

        // One last read after the timeout catches a reply that landed during the final sleep; with
        // no quote session an empty list is returned.
        var empty = _mdSession?.GetSecurityListSnapshot().ToList() ?? new List<TCSymbolInfo>();
        LogWarn($"LoadSymbolInfo: SecurityList empty after {SecurityListWaitMs}ms, returning {empty.Count} symbols.", TCLogOrigin.SYS);
        return empty;
    }

    public override void SubscribeSymbol(string symbolKey)
    {
        if (_mdSession == null)
        {
            LogError($"Cannot subscribe to {symbolKey}: MD session not connected.", TCLogOrigin.SYS);
            return;
        }
        _mdSession.SubscribeSymbol(symbolKey);
    }

    public override void UnsubscribeSymbol(string symbolKey)
    {
        _mdSession?.UnsubscribeSymbol(symbolKey);
    }

    /// <summary>
    /// Blocks on SendOpenOrderAndWait; lotSize, price and comment are forwarded unchanged and
    /// fixExtras is not passed on.
    /// </summary>
    public override TCOrder OpenTradeFromSource(string symbol, double lotSize, double price, TCTradeDirection direction, string comment = "", OrderOriginSourceEnum orderOriginSource = OrderOriginSourceEnum.Unknown, string? orderOriginSubSource = null, string? orderOriginSubSourceID = null, TCTimeInForce timeInForce = TCTimeInForce.Day, TCOpenTradeExtras? fixExtras = null)
    {
        if (_tdSession == null)
        {
            LogError("Trade session not available: td_host not configured.", TCLogOrigin.SYS);
            return new TCOrder { IsSuccess = false, ErrorMessage = "Trade session not available: td_host not configured." };
        }

        try
        {
            var response = _tdSession.SendOpenOrderAndWait(symbol, lotSize, price, direction, comment, timeInForce);
            ProcessOrderResponse(response);
            return ToOrder(response);
        }
        catch (Exception ex)
        {
            LogError("OpenTradeFromSource failed: " + ex.Message, TCLogOrigin.SYS);
            // A failed response with an empty order ID and zero price is built so exceptions go
            // through ProcessOrderResponse just like replies from the server.
            ProcessOrderResponse(new TCOrderResponse(false, "", symbol, 0, lotSize, ex.Message, comment, TCOrderType.OPEN, direction, Settings.ID, GetType().Name));
            return new TCOrder { IsSuccess = false, ErrorMessage = ex.Message };
        }
    }

    public override TCOrder CloseTradeFromSource(string orderID, double price, string comment = "")
    {
        if (_tdSession == null)
        {
            LogError("Trade session not available: td_host not configured.", TCLogOrigin.SYS);
            return new TCOrder { IsSuccess = false, ErrorMessage = "Trade session not available: td_host not configured." };
        }

        // Finds the trade in _trades by an exact, case-sensitive TradeID match.
        var trade = _trades.Values.FirstOrDefault(t => t.TradeID == orderID);
        if (trade == null)
        {
            var error = "CloseTrade failed: TradeID " + orderID + " not found.";
            LogError(error, TCLogOrigin.SYS);
            return new TCOrder { IsSuccess = false, ErrorMessage = error };
        }

        // The close is sent on the opposite side for the trade's full LotSize, with orderID passed
        // along to the trade session.
        var closeDir = trade.Direction == TCTradeDirection.BUY ? TCTradeDirection.SELL : TCTradeDirection.BUY;

        try
        {
            var response = _tdSession.SendCloseOrderAndWait(trade.SymbolKey, trade.LotSize, price, closeDir, orderID, comment);
            ProcessOrderResponse(response);
            return ToOrder(response);
        }
        catch (Exception ex)
        {
            LogError("CloseTradeFromSource failed: " + ex.Message, TCLogOrigin.SYS);
            ProcessOrderResponse(new TCOrderResponse(false, "", trade.SymbolKey, 0, trade.LotSize, ex.Message, comment, TCOrderType.CLOSE, closeDir, Settings.ID, GetType().Name));
            return new TCOrder { IsSuccess = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Copies the response field for field, mapping Price to ResponsePrice and LotSize to
    /// ResponseLotSize.
    /// </summary>
    private static TCOrder ToOrder(TCOrderResponse response)
    {
        return new TCOrder
        {
            IsSuccess = response.IsSuccess,
            OrderID = response.OrderID,
            SymbolKey = response.SymbolKey,
            ResponsePrice = response.Price,
            ResponseLotSize = response.LotSize,
            ErrorMessage = response.ErrorMessage
        };
    }
}
