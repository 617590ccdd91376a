/*
 * Bridges the host's adapter base to an ARK Trader session. Connect builds a fresh ArkTraderApi,
 * blocks on its async login and hooks the session-lost and board-wide price events, and Disconnect
 * stops that session. Account figures, positions, history and symbols are then read synchronously
 * from the session's book, symbol table and order history, and orders are sent by blocking on the
 * trading calls. Server amounts become lots through the currency's amount-unit factor, and server
 * times become UTC through the session clock. The loaders, order calls and price handler use _api
 * without a null check, so they rely on a completed Connect.
 */
using System.Globalization;
using MELRORO.Ark;

namespace MELRORO;

/// <summary>
/// Adapter for ARK Trader brokers. It wraps an ArkTraderApi session built on connect (gateway REST
/// plus the broker's Redis) and blocks on its async calls.
/// </summary>
public class TCAdapterArkTrader : TCAdapterBase
{
    /// <summary>
    /// Replaced on every Connect and null until the first one; only the gateway lookups and
    /// Disconnect allow for null.
    /// </summary>
    private ArkTraderApi _api;

    public TCAdapterArkTrader(TCAdapterArkTraderSettings settings) : base(settings)
    {
        LoadFeatureFlagsFromConfig();
        Settings = settings;
    }

    public TCAdapterArkTraderSettings Settings { get; }

    /// <summary>The broker's gateway, known once a session was built.</summary>
    private Uri GatewayUri => _api?.Session == null ? null : new Uri(_api.Session.Rest.BuildUrl("login", null));

    /// <summary>
    /// Host and port come from the URL the session builds for its login route. Before a session
    /// exists the host is null and the port 0, so TCConnectionTargetProbe skips both DNS and ping.
    /// </summary>
    public override string GetIpOrHostForGeoLocationCheck() => GatewayUri?.Host;

    public override int GetPortForPing() => GatewayUri?.Port ?? 0;

    /// <summary>
    /// Maps the ARK library's level strings onto this adapter's log; any level other than Error or
    /// Warn is logged as info.
    /// </summary>
    private void LogArk(string level, string message)
    {
        if (level == "Error") LogError(message, TCLogOrigin.SYS);
        else if (level == "Warn") LogWarn(message, TCLogOrigin.SYS);
        else LogInfo(message, TCLogOrigin.SYS);
    }

    protected override void Connect()
    {
        LogInfo($"Connecting to ARK broker {Settings.CompanyName}", TCLogOrigin.SYS);
        // ArkLog.Current is one static hook, so it is pointed at this adapter before each call
        // whose library log lines should land here.
        ArkLog.Current = LogArk;
        // The session is single-use, so every connect builds a new one.
        _api = new ArkTraderApi(Settings.Login, Settings.Password, Settings.CompanyName, Settings.DeviceType);
        // Hooked before the login, so a loss reported during it already sets the status.
        _api.SessionLost += OnSessionLost;
        // A failed login stops the half-built session before the exception reaches the base, so a
        // failed connect leaves no session running.
        try { _api.ConnectAsync().GetAwaiter().GetResult(); }
        catch { _api.Stop(); throw; }
        // Price events are hooked only after the login succeeded, so a failed session never pushes
        // quotes.
        _api.MD.PricesChanged += OnPricesChanged;
        LogInfo($"Connected to ARK broker {Settings.CompanyName}", TCLogOrigin.SYS);
    }

    protected override void Disconnect()
    {
        // Null-conditional because Disconnect may run when Connect never built a session.
        _api?.Stop();
    }

    private void OnSessionLost(string reason)
    {
        LogError(reason, TCLogOrigin.SYS);
        SetStatus(TCConnectionStatus.DISCONNECTED);
    }

    /// <summary>Prices arrive board-wide; the subscribed ones become quotes, and open positions are re-priced.</summary>
    private void OnPricesChanged(IReadOnlyList<int> ids)
    {
        // The book is re-priced for every changed id first, so open positions follow even
        // unsubscribed symbols. After that only names already in Quotes are forwarded, and an id
        // the price table cannot quote is skipped.
        _api.Book.OnPricesChanged(ids);
        foreach (int id in ids)
        {
            string name = _api.Symbols.NameOf(id);
            if (Quotes.ContainsKey(name) && _api.MD.Prices.TryGetQuote(id, out decimal bid, out decimal ask))
                UpdateQuote(name, (double)bid, (double)ask);
        }
    }

    /// <summary>Prices for every symbol arrive on the broker's price channel; the base keeps the subscribed ones.</summary>
    public override void SubscribeSymbol(string symbolKey)
    {
    }

    public override void UnsubscribeSymbol(string symbolKey)
    {
    }

    public override List<TCSymbolInfo> LoadSymbolInfo()
    {
        // Each entry of the session's symbol table becomes one symbol, with its name used as both
        // key and display name.
        return _api.Symbols.AvailableSymbolsByName.Values.Select(c => new TCSymbolInfo
        {
            SymbolKey = c.name,
            Name = c.name,
            Digits = c.decimalDigits,
            ContractSize = c.contractSize
        }).ToList();
    }

    public override void LoadAccountInfo()
    {
        ArkFinancials financials = _api.Book.Financials();
        // The demo flag of the login info picks DEMO or LIVE, and the book's decimal financials
        // are converted to double unchanged.
        AccountType = _api.Session.Info.Demo ? TCAccountType.DEMO : TCAccountType.LIVE;
        Balance = (double)financials.Balance;
        Equity = (double)financials.Equity;
        Margin = (double)financials.UsedMargin;
        FreeMargin = (double)financials.FreeMargin;
        MarginLevelPercent = (double)financials.MarginLevel;
        // The account currency is an id in the same table as the symbols, so its name comes from
        // NameOf.
        Currency = _api.Symbols.NameOf(_api.Session.Info.UserCurrencyId);
    }

    /// <summary>Server amount to lots through the currency's amount unit.</summary>
    private double Lots(long currencyId, decimal serverAmount)
    {
        // If the currency is unknown, the factor is 1 and only the book's amount scale applies.
        // Otherwise the factor comes from the account's amount units and the currency's
        // amount-unit id.
        decimal factor = _api.Symbols.TryGet(currencyId, out Ark.Currency c)
            ? ArkAmounts.UnitFactor(_api.Account.Get(ArkAccountState.AmountUnits), c.amountUnitId) : 1;
        return ArkAmounts.ServerToLots(serverAmount, factor, _api.Book.AmountScale);
    }

    /// <summary>
    /// Any position type other than Buy counts as SELL.
    /// </summary>
    private static TCTradeDirection Direction(long posType)
        => posType == (int)ArkPosType.Buy ? TCTradeDirection.BUY : TCTradeDirection.SELL;

    public override IEnumerable<TCTrade> LoadTradesFromSource()
    {
        // Each open position becomes one trade keyed by its ticket in invariant culture. A
        // position date that the clock cannot convert becomes DateTime.MinValue.
        return _api.Book.Positions().Select(p => new TCTrade
        {
            TradeID = p.Ticket.ToString(CultureInfo.InvariantCulture),
            SymbolKey = _api.Symbols.NameOf(p.CurrencyId),
            SymbolName = _api.Symbols.NameOf(p.CurrencyId),
            Direction = Direction(p.PosType),
            LotSize = Lots(p.CurrencyId, p.OpenAmount),
            OpenPrice = (double)p.PosPrice,
            OpenTime = _api.ServerClock.ToUtc(p.PosDate) ?? DateTime.MinValue,
            Comment = p.Comment ?? ""
        }).ToList();
    }

    /// <summary>
    /// Each close row (historyType 2) joined with the open row (historyType 1) of its position, keyed
    /// by the position ticket.
    /// </summary>
    public override IEnumerable<TCTradeHistory> LoadTradesHistoryFromSource()
    {
        // History is read from the earliest possible time. A null result becomes an exception
        // rather than an empty list.
        var rows = _api.TD.Orders.GetHistoryAsync(DateTime.MinValue).GetAwaiter().GetResult()
                   ?? throw new Exception("ARK trade history could not be read");
        // Open rows are grouped by their own id, so a close row finds its open row through
        // openPositionId. If one id has several open rows, the first one is used.
        var opens = rows.Where(r => ArkJson.Long(r, "historyType") == 1).ToLookup(r => ArkJson.Long(r, "id"));
        return rows.Where(r => ArkJson.Long(r, "historyType") == 2).Select(h =>
        {
            var open = opens[ArkJson.Long(h, "openPositionId")].FirstOrDefault();
            string name = _api.Symbols.NameOf(ArkJson.Long(h, "currencyId"));
            // The id is the position ticket, so it matches the id LoadTradesFromSource gave the
            // trade while it was open. Direction, open price and open time come from the open row;
            // lots, close price and close time come from the close row.
            return new TCTradeHistory(
                ArkJson.Long(h, "openPositionId").ToString(CultureInfo.InvariantCulture),
                name,
                name,
                Direction(ArkJson.Long(open, "posType")),
                Lots(ArkJson.Long(h, "currencyId"), ArkJson.Dec(h, "closeAmount")),
                (double)ArkJson.Dec(open, "posPrice"),
                _api.ServerClock.ToUtc(ArkJson.Str(open, "dateTime")) ?? DateTime.MinValue,
                (double)ArkJson.Dec(h, "closePrice"),
                _api.ServerClock.ToUtc(ArkJson.Str(h, "dateTime")) ?? DateTime.MinValue,
                ArkJson.Str(h, "comment") ?? "",
                Settings.ID,
                GetType().Name);
        }).ToList();
    }

    public override TCOrder OpenTradeFromSource(string symbol, double lotSize, double price,
        TCTradeDirection direction, string comment = "", OrderOriginSourceEnum orderOriginSource = OrderOriginSourceEnum.Unknown,
        string orderOriginSubSource = null, string orderOriginSubSourceID = null,
        TCTimeInForce timeInForce = TCTimeInForce.Day,
        TCOpenTradeExtras fixExtras = null)
    {
        ArkLog.Current = LogArk;
        // Blocks until the venue answers; the flag is true for a buy. The response that follows
        // reports the requested lot size when the order failed, since nothing was filled.
        ArkTradeResult result = _api.TD.OrderSendAsync(symbol, lotSize, direction == TCTradeDirection.BUY).GetAwaiter().GetResult();
        // The fill (reflection 41) carries the ticket, which becomes the trade id.
        ProcessOrderResponse(new TCOrderResponse(result.Success, result.ProviderId, symbol, result.Price,
            result.Success ? result.FilledLots : lotSize, result.Message, comment, TCOrderType.OPEN, direction,
            Settings.ID, GetType().Name));
        return ToOrder(result);
    }

    /// <summary>Closes the whole trade (the ticket) at market; the fill is reflection 42.</summary>
    public override TCOrder CloseTradeFromSource(string orderID, double price, string comment = "")
    {
        ArkLog.Current = LogArk;
        // Only trades already in the base's trade map can be closed; an unknown id fails without
        // contacting the venue.
        if (!_trades.TryGetValue(orderID, out TCTrade trade))
            return new TCOrder { IsSuccess = false, ErrorMessage = $"Trade {orderID} not found" };
        // The stored trade's symbol, full lot size and direction are sent, so the whole position
        // is closed.
        ArkTradeResult result = _api.TD.CloseOrderSendAsync(orderID, trade.SymbolName, trade.LotSize,
            trade.Direction == TCTradeDirection.BUY).GetAwaiter().GetResult();
        // The close is finished here, so the history gets it now, as the venue's history lists it.
        if (result.Success)
            _tradesHistory[trade.TradeID] = new TCTradeHistory(trade.TradeID, trade.SymbolKey, trade.SymbolName,
                trade.Direction, result.FilledLots, trade.OpenPrice, trade.OpenTime, result.Price,
                _api.ServerClock.ToUtc(result.Fill?.ServerTime) ?? DateTime.UtcNow,
                trade.Comment, Settings.ID, GetType().Name);
        return ToOrder(result);
    }

    /// <summary>
    /// ErrorMessage is set only on failure; OrderID and the price and lots are copied from the
    /// result in both cases.
    /// </summary>
    private static TCOrder ToOrder(ArkTradeResult result) => new()
    {
        IsSuccess = result.Success,
        OrderID = result.ProviderId,
        ResponsePrice = result.Price,
        ResponseLotSize = result.FilledLots,
        ErrorMessage = result.Success ? null : result.Message
    };
}
