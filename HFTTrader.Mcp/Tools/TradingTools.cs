/*
 * Exposes an account's trading state to MCP callers and lets them open a market order or close a
 * position through TradingService. Each tool turns its account argument into a record with
 * Resolve.Account, calls TradingService with that record's Id, and returns an anonymous object
 * serialized by Json.Of. The read tools that need positions or history call Refresh before reading
 * Snapshot. The two order tools turn an InvalidOperationException from submission into a Fail.With
 * error. They then poll the returned Ticket until it is final, 35 seconds pass or the call is
 * cancelled, and report the ticket as it stands at that moment.
 */
using System.ComponentModel;
using HFTTrader.Core.Mcp;
using HFTTrader.Core.Services;
using HFTTrader.Core.Trading;
using ModelContextProtocol.Server;
using MELRORO;

namespace HFTTrader.Mcp.Tools;

/// <summary>
/// Trading through the user's own connectors and accounts — the same path the
/// app's Trade panel takes (one code path, see <see cref="TradingService"/>).
/// Opening and closing orders for real is gated twice over: the account's own
/// "trading enabled" switch and max lots must be set (done by the user in the
/// app) and the caller needs the mcp:trade scope.
/// </summary>
[McpServerToolType]
public sealed class TradingTools
{
    /// <summary>
    /// Attribution stamped on MCP orders (MT4 broker-comment / cTrader label).
    /// </summary>
    public const string Origin = "HFTTrader-MCP";

    /// <summary>
    /// Every tool resolves its account argument against this store before touching the trading
    /// service.
    /// </summary>
    TcAccountStore _store;
    /// <summary>
    /// All capability, settings, snapshot and submission calls go through this service, keyed by
    /// the resolved record's Id rather than the name the caller passed.
    /// </summary>
    TradingService _trading;

    /// <summary>
    /// The instance holds only these two references, so nothing is carried between tool calls here.
    /// </summary>
    public TradingTools(TcAccountStore store, TradingService trading)
    {
        _store = store;
        _trading = trading;
    }

    [McpServerTool(Name = "trading_status", Title = "Trading status", ReadOnly = true, Idempotent = true, OpenWorld = false), Description("Whether an account can trade right now and, if not, why: connector capabilities, the account's trading switch and max lots (both set by the user in the app), connection, tradable symbols (subscribed with a live quote), and recent tickets.")]
    public string TradingStatus([Description("Account name or id.")] string account)
    {
        TCAccountRecord rec = Resolve.Account(_store, account);
        TradingFlags f = _trading.Caps(rec.Id);
        TradingSettings s = _trading.Settings(rec.Id);
        // The inflight pattern yields null when no ticket is in flight. recent_tickets keeps the
        // first ten in whatever order Tickets returns them.
        return Json.Of(new
        {
            account = rec.Name,
            capabilities = new { orders = f.Orders, trades = f.Trades, history = f.History },
            trading_enabled = s.Enabled,
            max_lots = s.MaxLots,
            blocked = _trading.OpenBlockedReason(rec.Id),
            tradable_symbols = _trading.TradableSymbols(rec.Id),
            inflight = _trading.InFlight(rec.Id) is { } t ? TicketView(t) : null,
            recent_tickets = _trading.Tickets(rec.Id).Take(10).Select(TicketView).ToList(),
        });
    }

    [McpServerTool(Name = "trading_positions", Title = "Open positions", ReadOnly = true, OpenWorld = false), Description("An account's open positions (and pending orders) as its connector reports them. reload=true asks the connector to reload first.")]
    public async Task<string> TradingPositions(
        [Description("Account name or id.")] string account,
        [Description("Reload positions from the venue first. Default false.")] bool reload = false)
    {
        TCAccountRecord rec = Resolve.Account(_store, account);
        string? note = null;
        // The connector reload only runs when asked. Its note is returned as the reload field,
        // which stays null otherwise.
        if (reload)
            note = await _trading.ReloadPositionsAsync(rec.Id);
        // Refresh runs whether or not a reload happened, so the snapshot read next reflects the
        // service's latest state.
        _trading.Refresh(rec.Id);
        var snap = _trading.Snapshot(rec.Id);
        return Json.Of(new
        {
            account = rec.Name,
            reload = note,
            taken_utc = snap.TakenUtc,
            positions = snap.Positions.Select(p => new
            {
                trade_id = p.TradeId, symbol = p.SymbolName, key = p.SymbolKey, side = p.Direction, lots = p.Lots,
                open_price = p.OpenPrice, open_utc = p.OpenTime, comment = p.Comment, simulation = p.IsSimulation,
            }).ToList(),
            pending = snap.Pending.Select(o => new
            {
                order_id = o.OrderId, type = o.Type, key = o.SymbolKey, side = o.Direction, lots = o.Lots, price = o.Price, time_utc = o.TimeUtc,
            }).ToList(),
        });
    }

    [McpServerTool(Name = "trading_history", Title = "Trade history", ReadOnly = true, OpenWorld = false), Description("An account's closed-trade history as its connector reports it (connectors with the history feature only). Newest first.")]
    public string TradingHistory(
        [Description("Account name or id.")] string account,
        [Description("Max rows, 1–500. Default 100.")] int limit = 100)
    {
        TCAccountRecord rec = Resolve.Account(_store, account);
        _trading.Refresh(rec.Id);
        // The limit is clamped, so 0 or -5 becomes 1 and 1000 becomes 500. Take keeps the
        // snapshot's own order, which the tool description gives as newest first.
        var rows = _trading.Snapshot(rec.Id).History.Take(Math.Clamp(limit, 1, 500)).ToList();
        return Json.Of(new { account = rec.Name, count = rows.Count, trades = rows });
    }

    [McpServerTool(Name = "order_open", Title = "Open market order", Destructive = true, OpenWorld = true), McpScope(McpScope.Trading), Description("Place a MARKET BUY or SELL on an account and wait for the venue's answer (up to ~35 s). Real orders: the account's own trading switch and max lots apply, one order in flight at a time. The symbol must be subscribed with a live quote (trading_status lists the tradable ones).")]
    public async Task<string> OrderOpen(
        [Description("Account name or id.")] string account,
        [Description("Symbol key (from trading_status.tradable_symbols).")] string symbol,
        [Description("BUY or SELL.")] string side,
        [Description("Volume in lots.")] double lots,
        [Description("Optional order comment.")] string? comment = null,
        CancellationToken ct = default)
    {
        TCAccountRecord rec = Resolve.Account(_store, account);
        // The ignoreCase flag lets "buy" parse. Enum.TryParse also accepts numeric strings and
        // other enum member names, so the pattern check rejects anything that is not exactly BUY
        // or SELL.
        if (!Enum.TryParse(side, true, out TCTradeDirection dir) || dir is not (TCTradeDirection.BUY or TCTradeDirection.SELL))
            throw Fail.With("side must be BUY or SELL.");

        Ticket ticket;
        // Only InvalidOperationException is reworded as a tool error; any other exception
        // propagates unchanged. A null comment is sent as an empty string.
        try { ticket = _trading.SubmitOpen(rec.Id, symbol, dir, lots, comment ?? "", Origin); }
        catch (InvalidOperationException ex) { throw Fail.With("Order not sent: " + ex.Message); }

        // AwaitOutcome never throws on timeout or cancellation, so the returned ticket may still
        // be non-final. Callers must read its final field.
        await AwaitOutcome(ticket, ct);
        return Json.Of(new { account = rec.Name, ticket = TicketView(ticket) });
    }

    [McpServerTool(Name = "position_close", Title = "Close position", Destructive = true, OpenWorld = true), McpScope(McpScope.Trading), Description("Close one open position in full at market and wait for the venue's answer. Same gates as order_open.")]
    public async Task<string> PositionClose(
        [Description("Account name or id.")] string account,
        [Description("trade_id from trading_positions.")] string tradeId,
        [Description("Optional comment.")] string? comment = null,
        CancellationToken ct = default)
    {
        TCAccountRecord rec = Resolve.Account(_store, account);
        _trading.Refresh(rec.Id);
        // Lookup uses exact string equality on TradeId against a freshly refreshed snapshot. A
        // position closed in the meantime yields the not-found error instead of a submission.
        PositionRow pos = _trading.Snapshot(rec.Id).Positions.FirstOrDefault(x => x.TradeId == tradeId)
            ?? throw Fail.With($"No open position {tradeId} on \"{rec.Name}\" — trading_positions lists them.");

        Ticket ticket;
        // The full PositionRow found above is passed on, not just its id, and the same Origin
        // attribution as order_open is used.
        try { ticket = _trading.SubmitClose(rec.Id, pos, comment ?? "", Origin); }
        catch (InvalidOperationException ex) { throw Fail.With("Close not sent: " + ex.Message); }

        await AwaitOutcome(ticket, ct);
        return Json.Of(new { account = rec.Name, ticket = TicketView(ticket) });
    }

    // ---- Plumbing ---------------------------------------------------------

    static readonly TimeSpan OutcomeWait = TimeSpan.FromSeconds(35);

    /// <summary>Waits for the ticket to reach an outcome or for the tool's wait to lapse or be cancelled.</summary>
    static async Task AwaitOutcome(Ticket t, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // With 100 ms steps the 35 s limit allows about 350 checks. A token that is already
        // cancelled skips the loop entirely.
        while (!t.IsFinal && sw.Elapsed < OutcomeWait && !ct.IsCancellationRequested)
        {
            // Cancellation during the delay breaks out instead of rethrowing, so the tool still
            // returns the ticket's current state rather than a cancellation error.
            try { await Task.Delay(100, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// This one shape is used by trading_status, order_open and position_close, so the fields
    /// callers see are the same wherever a ticket appears.
    /// </summary>
    static object TicketView(Ticket t) => new
    {
        id = t.Id, kind = t.Kind, symbol = t.Symbol, side = t.Direction, lots = t.Lots, requested_price = t.RequestPrice,
        phase = t.Phase, final = t.IsFinal,
        fill_price = t.FillPrice, fill_lots = t.FillLots, slippage = t.Slippage, duration_ms = t.DurationMs,
        broker_trade_id = t.BrokerTradeId, error = t.Error, message = t.Message,
        created_utc = t.CreatedUtc, resolved_utc = t.ResolvedUtc,
    };
}
