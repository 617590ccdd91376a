using System.Collections.Concurrent;
using HFTTrader.Core.Services;
using MELRORO;

namespace HFTTrader.Core.Trading;

/// <summary>What the connector reports about the loaded accounts — positions, pending orders and
/// history — and the quotes behind <c>Quote</c>. Maintained event-driven
/// (<c>OnOrder</c> / <c>OnTradesLoad</c> / <c>OnTradesHistoryLoad</c>) and polled once per second for
/// the snapshots.</summary>
public sealed class TradingService : IDisposable
{
    /// <summary>Lots the per-account default is built on.</summary>
    public const double DefaultMaxLots = 0.1;

    /// <summary>A Bid/Ask stamped older than this is not actionable.</summary>
    public static readonly TimeSpan QuoteMaxAge = TimeSpan.FromSeconds(30);

    /// <summary>Minimum gap between two order submissions on one account.</summary>
    public TimeSpan Cooldown { get; set; } = TimeSpan.FromSeconds(1);

    private readonly ConcurrentDictionary<string, TradingSnapshot> _snap = new();
    private readonly ConcurrentDictionary<string, Ticket> _tickets = new();
    /// <summary>accountId → the one unresolved ticket (nothing else is submitted on the account until it resolves).</summary>
    private readonly ConcurrentDictionary<string, Ticket> _inFlight = new();
    private readonly ConcurrentDictionary<string, DateTime> _lastSubmit = new();

    private readonly TcAccountStore _tc;
    private readonly Action<TcOrderRow> _journal;
    private readonly Timer _timer;
    /// <summary>0/1: set by the connector callbacks, cleared by the refresh.</summary>
    private int _dirty;

    /// <summary>Fired whenever a snapshot was rebuilt or a ticket changed.</summary>
    public event Action? Changed;

    /// <summary>Replaces the connector call when set.</summary>
    internal Func<Ticket, ITCAdapter, TCOrder>? CallOverride { get; set; }

    /// <param name="startTimer">The 1 s position/pending/history refresh. Off only in tests, which set
    /// snapshots directly and must not have them rebuilt underneath.</param>
    public TradingService(TcAccountStore tc, Action<TcOrderRow> journal, bool startTimer = true)
    {
        _tc = tc;
        _journal = journal;
        tc.AdapterCreated += Wire;
        tc.AdapterStopped += id =>
        {
            // The snapshot is dropped first, so Snapshot returns Empty for a stopped account. Open
            // tickets are then closed out before listeners are told.
            _snap.TryRemove(id, out _);
            Stopped(id);
            Raise();
        };
        if (startTimer) _timer = new Timer(_ =>
        {
            // This runs on a thread-pool timer, so it can overlap a Refresh started by an order or
            // a reload.
            try { RefreshAll(); } catch { /* never let a refresh fault kill the pump */ }
        }, null, 1000, 1000);
    }

    public TradingService(TcAccountStore tc, DuckDbSink sink, bool startTimer = true)
        : this(tc, sink.OnTcOrder, startTimer)
    {
    }

    // ---- capabilities & settings ----

    /// <summary>The declared capabilities of an adapter TYPE — known without any account record.
    /// An unknown type has no capabilities.</summary>
    public static TradingFlags CapsFor(string? adapterType)
    {
        // A null or unregistered type yields default flags, so every capability reads false.
        var f = adapterType is null ? null : TcAccountStore.AdapterType(adapterType)?.FeatureFlags;
        return f is null ? default : new TradingFlags(f.EnabledOrdersBase, f.EnabledTradesBase, f.EnabledTradesHistoryBase);
    }

    /// <summary>A loaded account's capabilities — running adapter first, record type second.</summary>
    public TradingFlags Caps(string accountId)
    {
        try
        {
            var a = _tc.Adapter(accountId);
            // Capabilities reported by the running adapter take precedence over the type's
            // declared flags.
            if (a is not null) return new TradingFlags(a.EnabledOrdersBase, a.EnabledTradesBase, a.EnabledTradesHistoryBase);
        }
        catch { /* disposed mid-call - fall to the record */ }
        return CapsFor(_tc.Account(accountId)?.AdapterType);
    }

    /// <summary>This account's opt-in and its per-order ceiling.</summary>
    public TradingSettings Settings(string accountId)
    {
        try
        {
            // DefaultMaxLots is what the store returns for an account with no saved setting. Any
            // read failure falls back to trading off.
            var (enabled, max) = _tc.Db.GetTrading(accountId, DefaultMaxLots);
            return new(enabled, max);
        } catch { return new(false, DefaultMaxLots); }
    }

    public void SetSettings(string accountId, bool enabled, double maxLots)
    {
        // The negated comparison also rejects NaN, since NaN > 0 is false. Infinity is rejected
        // separately.
        if (!(maxLots > 0) || double.IsNaN(maxLots) || double.IsInfinity(maxLots))
            throw new ArgumentException("Max lots per order must be greater than 0.", nameof(maxLots));
        _tc.Db.SetTrading(accountId, enabled, maxLots);
        var a = _tc.Account(accountId);
        AppLog.Info("trading", $"{a?.Name ?? accountId}: trading {(enabled ? "ENABLED" : "disabled")}, max {maxLots} lots per order");
        Raise();
    }

    // ---- callbacks ----

    private void Wire(ITCAdapter adapter, TCAccountRecord rec)
    {
        // a connector with no trading family at all has nothing to snapshot
        if (!CapsFor(rec.AdapterType).Any) return;
        var id = rec.Id;
        var itaid = rec.InternalTradingAccountId;
        var name = rec.Name;
        var type = rec.AdapterType;

        adapter.OnOrder = o =>
        {
            try
            {
                if (o is null) return;
                var row = FromOrder(o, "onorder", itaid, name, id, type);
                // Every callback is journalled, including those for orders this service did not
                // submit.
                _journal(row);
                var sub = o.OrderOriginSubSourceID;
                // Only these statuses end a ticket. Accepted or working updates are journalled but
                // leave the wait open. The sub-source id carries the ticket id sent with the
                // order.
                if (sub is { Length: > 0 } && _tickets.TryGetValue(sub, out var t)
                    && o.Status is TCOrderStatus.FILLED or TCOrderStatus.REJECTED or TCOrderStatus.ERROR)
                    t.Resolution.TrySetResult(Copy(o));
                MarkDirty();
            }
            catch { }
        };
        adapter.OnTradesLoad = (trades, ok) =>
        {
            try
            {
                var rows = trades?.Select(t => new TcOrderRow
                {
                    AccountId = itaid, Account = name, AdapterId = id, AdapterType = type,
                    Event = "trades_load", BrokerTradeId = t.TradeID, Status = ok ? "LOADED" : "FAILED",
                    Symbol = t.SymbolKey, Direction = t.Direction.ToString(), Lots = t.LotSize,
                    Price = t.OpenPrice, TsUtc = DateTime.UtcNow, IsSuccess = ok,
                    IsSimulation = t.IsSimulation, Comment = t.Comment,
                })?.ToList() ?? new();
                // An empty or null load still writes one row, so the journal shows the load
                // happened and whether it succeeded.
                if (rows.Count == 0)
                    rows.Add(new TcOrderRow
                    {
                        AccountId = itaid, Account = name, AdapterId = id, AdapterType = type,
                        Event = "trades_load", Status = ok ? "EMPTY" : "FAILED", IsSuccess = ok,
                    });
                foreach (var r in rows) _journal(r);
                MarkDirty();
            }
            catch { }
        };
        adapter.OnTradesHistoryLoad = (items, ok) =>
        {
            try
            {
                var rows = items?.Select(h => new TcOrderRow
                {
                    AccountId = itaid, Account = name, AdapterId = id, AdapterType = type,
                    Event = "history_load", BrokerTradeId = h.TradeID, Status = ok ? "LOADED" : "FAILED",
                    Symbol = h.SymbolKey, Direction = h.Direction.ToString(), Lots = h.LotSize,
                    Price = h.OpenPrice, ResponsePrice = h.ClosePrice, TsUtc = DateTime.UtcNow, IsSuccess = ok,
                    IsSimulation = h.IsSimulation, Comment = h.Comment,
                })?.ToList() ?? new();
                if (rows.Count == 0)
                    rows.Add(new TcOrderRow
                    {
                        AccountId = itaid, Account = name, AdapterId = id, AdapterType = type,
                        Event = "history_load", Status = ok ? "EMPTY" : "FAILED", IsSuccess = ok,
                    });
                foreach (var r in rows) _journal(r);
                MarkDirty();
            }
            catch { }
        };
    }

    private void MarkDirty() => Interlocked.Exchange(ref _dirty, 1);

    /// <summary>The account's last rebuilt snapshot, or an empty one.</summary>
    public TradingSnapshot Snapshot(string accountId) =>
        _snap.TryGetValue(accountId, out var s) ? s : TradingSnapshot.Empty;

    public void RefreshAll()
    {
        // The flag is cleared before rebuilding, so a callback arriving during the loop sets it
        // again rather than being lost.
        Interlocked.Exchange(ref _dirty, 0);
        foreach (var r in _tc.Accounts)
        {
            // The accounts skipped here are the same ones Wire declined to hook, which therefore
            // never get a snapshot.
            if (!CapsFor(r.AdapterType).Any) continue;
            var a = _tc.Adapter(r.Id);
            if (a is not null) Refresh(r.Id, a);
        }
        Raise();
    }

    public void Refresh(string accountId)
    {
        var a = _tc.Adapter(accountId);
        if (a is not null) Refresh(accountId, a);
        Raise();
    }

    private void Refresh(string accountId, ITCAdapter a)
    {
        // Rebuild positions/pending/history from the connector's dictionaries. A failed copy keeps
        // the previous snapshot's collection and is counted; only when all three fail does the
        // snapshot keep its old timestamp.
        var prev = Snapshot(accountId);
        var failed = 0;
        // Each collection is copied independently. A failure in one keeps the previous values for
        // that one only.
        var positions = TryCopy(() => a.Trades.Values.Select(t => new PositionRow(t.TradeID, t.SymbolKey,
            t.SymbolName, t.Direction, t.LotSize, t.OpenPrice, t.OpenTime, t.Comment, t.IsSimulation)).ToList(),
            ref failed) ?? prev.Positions;
        var history = TryCopy(() => a.TradesHistory.Values.ToList(), ref failed) ?? prev.History;
        var pending = TryCopy(() => a.Orders.Values.Select(o => new PendingRow(o.OrderID, o.OrderType,
            o.SymbolKey, o.Direction, o.LotSize, o.Price, o.Time, o.OrderOriginSubSourceID,
            o.BrokerTradeId)).ToList(), ref failed) ?? prev.Pending;

        // Example: if two of three copies fail, TakenUtc still advances and FailedCopies grows by
        // 2. A fully clean pass resets FailedCopies to 0.
        _snap[accountId] = new TradingSnapshot(positions, history, pending,
            failed == 3 ? prev.TakenUtc : DateTime.UtcNow, failed > 0 ? prev.FailedCopies + failed : 0);
    }

    /// <summary>Copy a live adapter dictionary's values, retrying a few times with a growing spin.
    /// Returns null (and counts the failure) only for a copy that keeps throwing.</summary>
    public static IReadOnlyList<T>? TryCopy<T>(Func<List<T>> copy, ref int failed)
    {
        // Four attempts with spins of 50, 100, 200 and 400 iterations, then the copy counts as
        // failed.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            try { return copy(); }
            catch { Thread.SpinWait(50 << attempt); /* escalate: the racing thread mutates briefly */ }
        }
        failed++;
        return null;
    }

    /// <summary>Bid/Ask for a symbol. Actionable only when subscribed, both sides are positive and the
    /// UTC stamp is no older than <see cref="QuoteMaxAge"/>.</summary>
    public (double Bid, double Ask, bool Actionable, int Digits) Quote(string accountId, string symbolKey)
    {
        var q = _tc.QuoteItem(accountId, symbolKey);
        // An unknown symbol reports 5 digits and is never actionable.
        if (q is null) return (0, 0, false, 5);
        // MinValue marks a quote that was never stamped. Such a quote is never fresh, whatever the
        // clock says.
        var fresh = q.TimestampLastUpdate > DateTime.MinValue
            && DateTime.UtcNow - q.TimestampLastUpdate <= QuoteMaxAge;
        // Bid and Ask are returned even when not actionable. Callers must check Actionable before
        // trading on them.
        return (q.Bid, q.Ask, q.IsSubscribed && q.Bid > 0 && q.Ask > 0 && fresh, q.Digits);
    }

    /// <summary>The account's quote keys that currently have an actionable quote, sorted.</summary>
    public IReadOnlyList<string> TradableSymbols(string accountId)
    {
        var a = _tc.Adapter(accountId);
        if (a is null) return Array.Empty<string>();
        try { return a.Quotes.Keys.Where(k => Quote(accountId, k).Actionable).OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>Why SUBMIT should be disabled, or null.</summary>
    public string? OpenBlockedReason(string accountId)
    {
        if (_tc.Account(accountId) is null) return "account not found";
        if (!Caps(accountId).OpenClose) return "this connector cannot place orders";
        if (!Settings(accountId).Enabled) return "trading is off for this account — enable it in Edit account › Review › Trading";
        if (_tc.Adapter(accountId) is null) return "the account is not connected";
        var ns = NotConnected(accountId);
        if (ns is not null) return ns;
        // A ticket that is already final but whose connector call is still blocked keeps the
        // account busy. The message distinguishes that case from a plain pending order.
        if (_inFlight.TryGetValue(accountId, out var t)) return t.CallRunning && t.IsFinal
            ? "the previous order call has not returned from the connector yet" : "an order is already in flight on this account";
        if (_lastSubmit.TryGetValue(accountId, out var last) && DateTime.UtcNow - last < Cooldown) return "wait a moment between orders";
        return null;
    }

    /// <summary>Why CLOSE should be disabled for the clicked row, or null.</summary>
    public string? CloseBlockedReason(string accountId, PositionRow p)
    {
        if (_tc.Account(accountId) is null) return "account not found";
        if (!Caps(accountId).OpenClose) return "this connector cannot close positions";
        // Only plain buy or sell positions can be closed, because the closing price is chosen by
        // side below.
        if (p.Direction is not (TCTradeDirection.BUY or TCTradeDirection.SELL)) return "unsupported position direction";
        return OpenBlockedReasonExceptCaps(accountId);
    }

    private string? OpenBlockedReasonExceptCaps(string accountId)
    {
        if (!Settings(accountId).Enabled) return "trading is off for this account — enable it in Edit account › Review › Trading";
        if (_tc.Adapter(accountId) is null) return "the account is not connected";
        var ns = NotConnected(accountId);
        if (ns is not null) return ns;
        // Unlike the open path, this does not distinguish a still-running call from a pending
        // order.
        if (_inFlight.ContainsKey(accountId)) return "an order is already in flight on this account";
        if (_lastSubmit.TryGetValue(accountId, out var last) && DateTime.UtcNow - last < Cooldown) return "wait a moment between orders";
        return null;
    }

    /// <summary>Null when the account's connection is up, else the reason.</summary>
    private string? NotConnected(string accountId)
    {
        var st = _tc.State(accountId).Connection;
        return st != TCConnectionStatus.CONNECTED ? $"the account is not connected ({st})" : null;
    }

    /// <summary>Best-effort validation (the account may stop a moment later); null when valid.</summary>
    public string? ValidateOpen(string accountId, string symbol, TCTradeDirection side, double lots)
    {
        if (side is not (TCTradeDirection.BUY or TCTradeDirection.SELL)) return "side must be BUY or SELL";
        if (string.IsNullOrWhiteSpace(symbol)) return "pick a symbol";
        if (double.IsNaN(lots) || !(lots > 0)) return "lots must be greater than 0";
        var max = Settings(accountId).MaxLots;
        // A tolerance of 1e-12 lets a value equal to the max pass despite floating-point
        // representation. For example, 0.1 against a max of 0.1 is allowed.
        if (lots > max + 1e-12) return $"lots exceed this account's max of {max} per order";
        // Validation is point-in-time. The quote may go stale before the order reaches the
        // connector.
        if (!Quote(accountId, symbol).Actionable) return $"{symbol} has no live quote";
        return null;
    }

    // ---- tickets ----

    /// <summary>Newest-first.</summary>
    public IReadOnlyList<Ticket> Tickets(string accountId)
        => _tickets.Values.Where(t => t.AccountId == accountId).OrderByDescending(t => t.CreatedUtc).ToList();

    public Ticket? InFlight(string accountId) => _inFlight.TryGetValue(accountId, out var t) ? t : null;
    /// <summary>Submit a market BUY/SELL. Every order goes out as <see cref="OrderOriginSourceEnum.Client"/>
    /// with <paramref name="originSubSource"/> and the ticket id.</summary>
    public Ticket SubmitOpen(string accountId, string symbol, TCTradeDirection side, double lots, string comment = "", string originSubSource = "HFTTrader")
    {
        var block = OpenBlockedReason(accountId);
        if (block is not null) throw new InvalidOperationException(block);
        var inv = ValidateOpen(accountId, symbol, side, lots);
        if (inv is not null) throw new InvalidOperationException(inv);
        // The price sent is the quote at submit time: the ask for a buy, the bid for a sell.
        var (bid, ask, _, _) = Quote(accountId, symbol);
        var t = new Ticket
        {
            AccountId = accountId, Kind = TCOrderType.OPEN, Symbol = symbol, Direction = side, Lots = lots,
            RequestPrice = side == TCTradeDirection.BUY ? ask : bid,
            Comment = comment ?? "",
        };
        return Launch(t, a => a.OpenTrade(symbol, lots, t.RequestPrice, side, t.Comment, OrderOriginSourceEnum.Client, originSubSource, t.Id, TCTimeInForce.Day, null, false, 50));
    }

    public Ticket SubmitClose(string accountId, PositionRow p, string comment = "", string originSubSource = "HFTTrader")
    {
        var block = CloseBlockedReason(accountId, p);
        if (block is not null) throw new InvalidOperationException(block);
        var (bid, ask, _, _) = Quote(accountId, p.SymbolKey);
        // Closing a buy sells at the bid, and closing a sell buys at the ask.
        var px = p.Direction == TCTradeDirection.BUY ? bid : ask;
        var t = new Ticket
        {
            AccountId = accountId, Kind = TCOrderType.CLOSE, Symbol = p.SymbolKey, Direction = p.Direction, Lots = p.Lots,
            RequestPrice = px, TradeId = p.TradeId, Comment = comment ?? "",
        };
        return Launch(t, a => a.CloseTrade(p.TradeId, px, t.Comment, OrderOriginSourceEnum.Client, originSubSource, t.Id, false, 50));
    }

    private Ticket Launch(Ticket t, Func<ITCAdapter, TCOrder> call)
    {
        var rec = _tc.Account(t.AccountId);
        var adapter = _tc.Adapter(t.AccountId) ?? throw new InvalidOperationException("the account is not connected");
        // TryAdd is the real one-order-per-account gate. The blocked-reason checks before it are
        // advisory and can race with a concurrent submit.
        if (!_inFlight.TryAdd(t.AccountId, t))
            throw new InvalidOperationException("an order is already in flight on this account");
        // The cooldown is stamped at submission time, not at resolution. A quick fill still has to
        // wait Cooldown before the next order.
        _lastSubmit[t.AccountId] = DateTime.UtcNow;
        _tickets[t.Id] = t;
        _journal(Row(t, rec, "request", "REQUESTED"));
        Raise();
        // The caller gets the ticket back immediately. Its outcome arrives later through Phase and
        // the Changed event.
        _ = Task.Run(() => Run(t, rec, adapter, call));
        return t;
    }

    private async Task Run(Ticket t, TCAccountRecord? rec, ITCAdapter adapter, Func<ITCAdapter, TCOrder> call)
    {
        // the synchronous connector call runs off the calling thread; _inFlight must always be released
        var callTask = Task.Run(() => CallOverride is null ? call(adapter) : CallOverride(t, adapter));
        try
        {
            // Whichever finishes first decides the path. An OnOrder that outran the call's return
            // is applied now, so the ticket can show its result while the synchronous call is
            // still blocked.
            var first = await Task.WhenAny(callTask, t.Resolution.Task).ConfigureAwait(false);
            if (ReferenceEquals(first, t.Resolution.Task))
                FromOnOrder(t, rec);                          // OnOrder arrived before the call returned
            TCOrder? ret = null; Exception? thrown = null;
            // The call is always awaited, even after an early OnOrder, so its exception is
            // observed and CallRunning flips only once it has really returned.
            try { ret = await callTask.ConfigureAwait(false); }
            catch (Exception ex) { thrown = ex.GetBaseException(); }
            t.CallRunning = false;
            // IsFinal here means FromOnOrder or Stopped already resolved the ticket. The call's
            // own return value is then ignored.
            if (t.IsFinal) return;                            // already resolved from OnOrder
            // The resolution can complete between WhenAny and the call returning. It is checked
            // again so a late OnOrder still wins over the return value.
            if (t.Resolution.Task.IsCompleted) { FromOnOrder(t, rec); return; }
            if (thrown is not null) { Threw(t, rec, thrown); return; }
            // A call that returned with IsSuccess false is final. A call that returned
            // successfully still waits below for OnOrder to report the fill.
            if (ret is { IsSuccess: false })
            {
                Resolve(t, TicketPhase.Rejected, null, ret.ErrorMessage ?? "rejected by the connector");
                return;
            }
            // This can wait indefinitely until OnOrder completes the resolution or Stopped cancels
            // it. The account stays blocked for new orders meanwhile.
            try { await t.Resolution.Task.ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }   // every resolver stamps ResolvedUtc first
            FromOnOrder(t, rec);                              // deferred market fill
        }
        finally
        {
            t.CallRunning = false;
            // This removes the entry only while it still maps to this ticket, so a finished run
            // can never release another ticket's slot.
            _inFlight.TryRemove(new KeyValuePair<string, Ticket>(t.AccountId, t));   // never strand a write path
            // The refresh runs after the in-flight slot is freed, so the UI sees positions that
            // include this order's effect.
            try { Refresh(t.AccountId); } catch { }
            Raise();
        }
    }

    private void FromOnOrder(Ticket t, TCAccountRecord? rec)
    {
        if (t.IsFinal || !t.Resolution.Task.IsCompletedSuccessfully) return;
        var o = t.Resolution.Task.Result;
        t.FillPrice = o.ResponsePrice;
        t.FillLots = o.ResponseLotSize;
        t.Slippage = o.Slippage;
        t.DurationMs = o.OrderDuration.TotalMilliseconds;
        t.BrokerTradeId = o.BrokerTradeId;
        // the connector's error text when it gave one, else the status name
        var err = string.IsNullOrEmpty(o.ErrorMessage) ? o.Status.ToString() : o.ErrorMessage;
        // ERROR is treated as an unknown outcome, because the order may still have executed at
        // the venue. Other statuses are recorded as rejections.
        if (o.Status == TCOrderStatus.FILLED)
            Resolve(t, TicketPhase.Filled, "filled", null);
        else if (o.Status == TCOrderStatus.ERROR)
            Resolve(t, TicketPhase.Unknown, "MELRORO reported an error — the outcome at the venue is unknown; check positions", err);
        else
            Resolve(t, TicketPhase.Rejected, null, err);
    }

    /// <summary>A connector call threw: the outcome is unknown and it is not retried.</summary>
    private void Threw(Ticket t, TCAccountRecord? rec, Exception ex)
    {
        // An exception from the connector does not prove the order failed, so the ticket is marked
        // Unknown rather than Rejected.
        Resolve(t, TicketPhase.Unknown, "the connector call threw — check positions", ex.Message);
        AppLog.Error("trading", $"{rec?.Name}: {t.Kind} {t.Direction} {t.Lots} {t.Symbol} threw: {ex.Message} (ticket {t.Id}); not retried");
    }

    private void Stopped(string accountId)
    {
        // tickets the connector never confirmed record NoConfirmation, and their waits are cancelled
        foreach (var t in _tickets.Values.Where(t => t.AccountId == accountId && !t.IsFinal).ToList())
        {
            // Resolve stamps ResolvedUtc before the wait is cancelled, so Run's cancellation path
            // can return without resolving again.
            Resolve(t, TicketPhase.NoConfirmation, "No confirmation — check the venue", "the account stopped before MELRORO confirmed the order");
            t.Resolution.TrySetCanceled();
        }
    }

    private void Resolve(Ticket t, TicketPhase phase, string? msg, string? err)
    {
        t.Phase = phase;
        t.Message = msg;
        t.Error = err;
        t.ResolvedUtc = DateTime.UtcNow;
        Raise();
    }

    private static TcOrderRow Row(Ticket t, TCAccountRecord rec, string ev, string status) => new()
    {
        TsUtc = DateTime.UtcNow, AccountId = rec.InternalTradingAccountId, Account = rec.Name, AdapterId = rec.Id, AdapterType = rec.AdapterType,
        Event = ev, UiTicketId = t.Id, BrokerTradeId = t.TradeId, OrderType = t.Kind.ToString(), Status = status,
        Symbol = t.Symbol, Direction = t.Direction.ToString(), Lots = t.Lots, Price = t.RequestPrice,
        IsSimulation = false, Origin = OrderOriginSourceEnum.Client.ToString(), Comment = t.Comment,
    };

    internal static TcOrderRow FromOrder(TCOrder o, string ev, long itaid, string name, string id, string type) => new()
    {
        TsUtc = DateTime.UtcNow, AccountId = itaid, Account = name,
        AdapterId = o.AdapterID is { Length: > 0 } and not "<adapter_id>" ? o.AdapterID : id,
        AdapterType = o.AdapterType is { Length: > 0 } and not "<adapter_type>" ? o.AdapterType : type,
        Event = ev, UiTicketId = o.OrderOriginSubSourceID, OrderId = o.OrderID, BrokerTradeId = o.BrokerTradeId,
        OrderType = o.OrderType.ToString(), Status = o.Status.ToString(), Symbol = o.SymbolKey,
        Direction = o.Direction.ToString(), Lots = o.LotSize, Price = o.Price, ResponsePrice = o.ResponsePrice,
        ResponseLots = o.ResponseLotSize, Slippage = o.Slippage, DurationMs = o.OrderDuration.TotalMilliseconds,
        IsSuccess = o.IsSuccess, IsSimulation = o.IsSimulation, Origin = o.OrderOriginSource.ToString(),
        Comment = o.Comment, Error = o.ErrorMessage,
    };

    /// <summary>Immutable copy: the live TCOrder is mutated in place by the connector afterwards.</summary>
    private static TCOrder Copy(TCOrder o) => new()
    {
        AdapterID = o.AdapterID, AdapterType = o.AdapterType, OrderID = o.OrderID, SymbolKey = o.SymbolKey,
        OrderType = o.OrderType, Direction = o.Direction, LotSize = o.LotSize, Price = o.Price, Time = o.Time,
        SequenceNumber = o.SequenceNumber, Status = o.Status, Comment = o.Comment,
        OrderOriginSource = o.OrderOriginSource, OrderOriginSubSource = o.OrderOriginSubSource,
        OrderOriginSubSourceID = o.OrderOriginSubSourceID,
        IsSuccess = o.IsSuccess, ErrorMessage = o.ErrorMessage, ResponsePrice = o.ResponsePrice,
        ResponseLotSize = o.ResponseLotSize, ResponseTime = o.ResponseTime, Slippage = o.Slippage,
        OrderDuration = o.OrderDuration, IsSimulation = o.IsSimulation, BrokerTradeId = o.BrokerTradeId,
    };

    /// <summary>Ask the connector to reload trades, waiting at most 20 s; the account is refreshed afterwards.</summary>
    /// <returns>Null on success, else a human reason (no-op connector / not connected / slow / failure).</returns>
    public async Task<string?> ReloadPositionsAsync(string accountId)
    {
        if (!Caps(accountId).Reload) return "this connector cannot reload positions";
        var a = _tc.Adapter(accountId);
        if (a is null) return "the account is not connected";
        try
        {
            // WaitAsync stops only the wait. LoadTrades keeps running in the background after a
            // timeout.
            await Task.Run(a.LoadTrades).WaitAsync(TimeSpan.FromSeconds(20));
            return null;
        }
        catch (TimeoutException) { return "the connector did not answer within 20 s"; }
        catch (Exception ex) { return ex.Message; }
        finally { Refresh(accountId); }
    }

    private void Raise()
    {
        // A throwing subscriber must never break a resolver, the timer or the order pipeline.
        try { Changed?.Invoke(); } catch { }
    }

    /// <summary>
    /// The timer is null when the service was built without it.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}
