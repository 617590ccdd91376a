/*
 * Keeps an in-memory trading account for one user: balance, credit and bonus, open positions keyed
 * by ticket, and entry, stop-loss/take-profit and pending orders keyed by kind and id. Full
 * snapshots arrive through the Apply methods. Streamed reflection messages then change that state
 * one event at a time, under a single lock. Profit and loss and used and holding margin are
 * computed on demand from the symbol provider, the price book and the current currency and generic
 * policies. Change notifications and requests for a fresh snapshot go out as events only after the
 * lock is released, and each handler is wrapped so a failing subscriber cannot break processing.
 */
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELRORO.Ark;

internal sealed class ArkAccountBook
{
    /// <summary>
    /// A reference currency with this id needs no conversion: the reference price is taken as 1 in
    /// PnL and is never looked up in the price book.
    /// </summary>
    internal const long SuperRootCurrencyId = 1;
    /// <summary>
    /// Guards every mutable field below, including the objects inside the dictionaries. C# locks
    /// are re-entrant, so the locked property accessors can be called from code that already holds
    /// the lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Open positions keyed by ticket. Only tickets greater than zero are stored, and a position is
    /// dropped once its open amount reaches zero or below.
    /// </summary>
    private readonly Dictionary<long, ArkPosition> _positions = [];
    /// <summary>
    /// All order kinds share this map. Keys come from ArkOrder.KeyFor(kind, id), so an entry order
    /// and an SL/TP order with the same id do not collide.
    /// </summary>
    private readonly Dictionary<string, ArkOrder> _orders = [];
    private readonly ArkSymbolProvider _symbols;
    private readonly ArkPriceBook _prices;
    private decimal _balance, _credit, _bonus;
    /// <summary>
    /// Deep copy of the last financials object from the server, handed out as a further copy in
    /// Financials().
    /// </summary>
    private JToken? _serverFs;
    private DateTime _updatedUtc;
    /// <summary>
    /// Nesting count of BeginRefresh/EndRefresh pairs; the dirty flag is reset only when the
    /// outermost refresh begins or ends.
    /// </summary>
    private int _refreshDepth;
    private bool _dirtyDuringRefresh;
    /// <summary>
    /// Volatile because IsSynchronized reads it without the lock. It becomes true after the first
    /// full open-positions snapshot and is never reset here.
    /// </summary>
    private volatile bool _synchronized;
    private ArkUserInfo? _user;
    private ArkGenericPolicy? _genericPolicy;
    private ArkCurrencyPolicy? _currencyPolicy;
    /// <summary>
    /// Copied into each position when it is created, and pushed to all held positions when the
    /// amountscalevalue account setting changes.
    /// </summary>
    internal int AmountScale { get; set; } = 2;

    /// <summary>
    /// Null arguments are replaced with fresh, empty instances, so the rest of the class never
    /// checks these two fields for null.
    /// </summary>
    internal ArkAccountBook(ArkSymbolProvider symbols, ArkPriceBook prices)
    { _symbols = symbols ?? new ArkSymbolProvider(); _prices = prices ?? new ArkPriceBook(null); }

    /// <summary>
    /// Not guarded by the lock. Private reflections are ignored while it is zero or less, and also
    /// when their AffectedId differs from it.
    /// </summary>
    internal long UserId { get; set; }
    internal ArkUserInfo? User
    { get { lock (_gate) return _user; } set { lock (_gate) _user = value; } }
    internal ArkGenericPolicy? GenericPolicy
    { get { lock (_gate) return _genericPolicy; } set { lock (_gate) _genericPolicy = value; } }
    internal ArkCurrencyPolicy? CurrencyPolicy
    { get { lock (_gate) return _currencyPolicy; } set { lock (_gate) _currencyPolicy = value; } }
    internal bool RefScriptFromPnL { get; set; }
    internal bool CalculateHoldingMarginLive { get; set; }
    internal bool IsSynchronized => _synchronized;
    /// <summary>
    /// Every event below is raised outside the lock through Safe, so handlers may call back into
    /// this class without deadlocking. Changed carries a short reason string such as "positions",
    /// "orders" or "close".
    /// </summary>
    internal event Action<string>? Changed;
    internal event Action<ArkRefresh>? RefreshRequested;
    internal event Action<long?, long?>? ReselectRequested;
    internal event Action<IReadOnlyList<long>>? SpreadsChanged;
    internal event Action<int, string>? Alert;
    internal event Action<ArkOrderHit>? OrderHit;
    internal event Action<IReadOnlyList<long>>? PendingHandled;
    internal event Action<long>? GenericPolicyRefreshRequested;
    internal event Action<string, string>? SpaceStationSettingChanged;

    /// <summary>
    /// Only the outermost BeginRefresh clears the dirty flag, so a state token seen during a nested
    /// refresh still counts when the outer refresh ends.
    /// </summary>
    internal void BeginRefresh()
    { lock (_gate) { if (_refreshDepth++ == 0) _dirtyDuringRefresh = false; } }

    /// <summary>
    /// Returns true only when the outermost refresh ends and a state-changing reflection arrived
    /// while it was running; the caller can then discard or refetch the snapshot. Example: Begin,
    /// Begin, a position update, End returns false, End returns true. Extra End calls leave the
    /// depth at zero.
    /// </summary>
    internal bool EndRefresh()
    {
        lock (_gate)
        {
            if (_refreshDepth > 0) _refreshDepth--;
            bool dirty = _refreshDepth == 0 && _dirtyDuringRefresh;
            if (_refreshDepth == 0) _dirtyDuringRefresh = false;
            return dirty;
        }
    }

    internal void ApplyFinancials(JToken? fs)
    {
        // Anything other than a JSON object leaves the stored figures unchanged and raises no
        // event.
        if (fs is not JObject) return;
        lock (_gate)
        {
            _balance = ArkJson.Dec(fs, "balance");
            _credit = ArkJson.Dec(fs, "credit");
            _bonus = ArkJson.Dec(fs, "bonus");
            // The token is cloned so later changes by the caller do not reach the copy kept here.
            _serverFs = fs.DeepClone();
            Touch();
        }
        Raise("financials");
    }

    internal void ApplyOpenPositions(JToken? rows)
    {
        lock (_gate)
        {
            // A full replacement: positions missing from the new snapshot are dropped, and a null
            // or non-array input empties the book.
            _positions.Clear();
            foreach (JObject d in (rows as JArray ?? []).OfType<JObject>())
            {
                // initialPrice falls back to posPrice when the key is missing or JSON null. A zero
                // refCurrencyPrice becomes 1 through RefOrOne.
                ArkPosition? p = new()
                {
                    Ticket = ArkJson.Long(d, "ticketID", "ticketId"),
                    CurrencyId = ArkJson.Long(d, "posCurrencyId"),
                    PosDate = ArkJson.Str(d, "posDate"),
                    PosAmount = ArkJson.Dec(d, "posAmount"),
                    PosClosedAmount = ArkJson.Dec(d, "posClosedAmount"),
                    PosPrice = ArkJson.Dec(d, "posPrice"),
                    InitialPrice = d["initialPrice"] is JToken ip && ip.Type != JTokenType.Null
                        ? ArkJson.Dec(d, "initialPrice") : ArkJson.Dec(d, "posPrice"),
                    PosType = (int)ArkJson.Long(d, "posType"),
                    Comment = ArkJson.Str(d, "posComment"),
                    OpenCommission = ArkJson.Dec(d, "openCommission"),
                    RefCurrencyPrice = RefOrOne(ArkJson.Dec(d, "refCurrencyPrice")),
                    UserCurrencyBidPrice = ArkJson.Dec(d, "userCurrencyBidPrice"),
                    AmountScale = AmountScale
                };
                // Rows without a positive ticket are skipped. A repeated ticket overwrites the
                // earlier row, so the last one wins.
                if (p.Ticket > 0) _positions[p.Ticket] = p;
            }
            _synchronized = true;
            Touch();
        }
        Raise("positions");
    }

    /// <summary>
    /// Replaces every entry order with the rows given. The id is read from orderId or orderID,
    /// since both spellings occur.
    /// </summary>
    internal void ApplyEntryOrders(JToken? rows) => ReplaceOrders(ArkOrderKind.Entry,
        (rows as JArray ?? []).OfType<JObject>().Select(r => new ArkOrder
        {
            Key = ArkOrder.KeyFor(ArkOrderKind.Entry, ArkJson.Long(r, "orderId", "orderID")),
            Kind = ArkOrderKind.Entry,
            OrderId = ArkJson.Long(r, "orderId", "orderID"),
            CurrencyId = ArkJson.Long(r, "orderCurrencyId", "orderCurrencyID"),
            OrderType = (int)ArkJson.Long(r, "orderType"),
            Amount = ArkJson.Dec(r, "orderAmount"),
            Price = ArkJson.Dec(r, "orderPrice"),
            StopLoss = ArkJson.Dec(r, "orderSLPrice"),
            TakeProfit = ArkJson.Dec(r, "orderTPPrice"),
            Date = ArkJson.Str(r, "orderDate"),
            ExpiryDate = ArkJson.Str(r, "expiryDate"),
            Comment = ArkJson.Str(r, "orderComment")
        }), ArkOrderKind.Entry);

    /// <summary>
    /// Replaces every SL/TP order. Rows are parsed by SltpFrom, the same builder used for streamed
    /// SL/TP reflections.
    /// </summary>
    internal void ApplySltpOrders(JToken? rows) => ReplaceOrders(ArkOrderKind.Sltp,
        (rows as JArray ?? []).OfType<JObject>().Select(SltpFrom), ArkOrderKind.Sltp);

    internal void ApplyPendingOrders(JToken? data)
    {
        List<ArkOrder> list = [];
        // Non-object data is treated as empty, which clears both pending kinds.
        if (data is not JObject) data = null;
        foreach (JObject r in (data?["pendingOpenPositions"] as JArray ?? []).OfType<JObject>()) list.Add(PendingOpenFrom(r));
        foreach (JObject r in (data?["pendingClosePositions"] as JArray ?? []).OfType<JObject>()) list.Add(PendingCloseFrom(r));
        // Both pending kinds are listed for removal, so a snapshot carrying only pending-open rows
        // still clears all pending-close orders.
        ReplaceOrders(ArkOrderKind.PendingOpen, list, ArkOrderKind.PendingOpen, ArkOrderKind.PendingClose);
    }

    /// <summary>
    /// Removes every order whose Kind is in kinds, then inserts the new ones. Orders with an
    /// OrderId of zero or less are dropped, and a later order with the same key overwrites an
    /// earlier one. The removal keys are copied to a list first because the dictionary cannot be
    /// changed while it is being enumerated.
    /// </summary>
    private void ReplaceOrders(ArkOrderKind kind, IEnumerable<ArkOrder> orders, params ArkOrderKind[] kinds)
    {
        lock (_gate)
        {
            foreach (string key in _orders.Where(o => kinds.Contains(o.Value.Kind)).Select(o => o.Key).ToList())
                _orders.Remove(key);
            foreach (ArkOrder o in orders) if (o.OrderId > 0) _orders[o.Key] = o;
            Touch();
        }
        Raise("orders");
    }

    internal void OnReflection(ArkReflection r)
    {
        // Account-setting reflections are handled before the user-id filter, so they apply
        // whatever AffectedId they carry.
        if (r.Token == ArkBookTokens.PrivateAccountSetting) { OnSpaceStationSetting(r.Data); return; }
        if (UserId <= 0 || r.AffectedId != UserId) return;
        JToken? d = r.Data;
        string? changed = null;
        ArkRefresh refresh = ArkRefresh.None;
        (long? cur, long? gen) reselect = default;
        List<long>? handled = null;
        ArkOrderHit? hit = null;
        // The nested reflections in a marketing close are replayed first, each through the full
        // handler with its own user filter and events, before the outer message changes state
        // under the lock.
        if (r.Token == ArkBookTokens.WSPPosMarketingClose)
            foreach (ArkReflection child in NestedReflections(d?["deleteCloseMarketingReflections"]))
                OnReflection(child);
        try
        {
            lock (_gate)
            {
                // Marks an in-progress snapshot as stale so EndRefresh can report it; only tokens
                // accepted by IsStateToken count.
                if (_refreshDepth > 0 && IsStateToken(r.Token)) _dirtyDuringRefresh = true;
                switch (r.Token)
                {
                    // The amount is signed and routed by trxType in MoneyLocked. An update applies
                    // only the difference, e.g. trxAmount 150 and previous 100 adds 50; a delete
                    // reverses the full amount.
                    case ArkBookTokens.WSPClientMoneyMarketing: MoneyLocked(d, ArkJson.Dec(d, "trxAmount")); changed = "money"; break;
                    case ArkBookTokens.WSPClientMoneyMarketingUpdate: MoneyLocked(d, ArkJson.Dec(d, "trxAmount") - ArkJson.Dec(d, "trxPrevousAmount", "trxPreviousAmount")); changed = "money"; break;
                    case ArkBookTokens.WSPClientMoneyMarketingDel: MoneyLocked(d, -ArkJson.Dec(d, "trxAmount")); changed = "money"; break;
                    // Only reports new policy ids; the policies themselves are reloaded by whoever
                    // handles ReselectRequested.
                    case ArkBookTokens.RefreshUserCurrencyPolicy: reselect = ReselectLocked(d); break;
                    case ArkBookTokens.TradingStatusUpdated: TradingStatusLocked(d); changed = "trading-status"; break;
                    // changed stays null when the ticket is invalid or already held, so a
                    // duplicate add raises no Changed event.
                    case ArkBookTokens.AddNewPosition: case ArkBookTokens.WSPPosAddLocked: changed = AddOpenPositionLocked(d) ? "open" : null; break;
                    case ArkBookTokens.WSPPosMarketingUpdate: refresh = UpdateOpenPositionLocked(d); changed = "update-open"; break;
                    // Adds the position's open commission back to the balance and drops the ticket
                    // outright, whatever its remaining amount.
                    case ArkBookTokens.WSPPosMarketingClose: _balance += ArkJson.Dec(d, "openCommission"); _positions.Remove(ArkJson.Long(d, "ticketId")); changed = "delete-open"; break;
                    case ArkBookTokens.WSPCLosePosition: case ArkBookTokens.WSPCLosePositionLocked:
                        // Balance moves by profit minus commission, e.g. closeProfit 25 and
                        // closeCommission 3 adds 22.
                        _balance += -ArkJson.Dec(d, "closeCommission") + ArkJson.Dec(d, "closeProfit");
                        ApplyCloseLocked(ArkJson.Long(d, "openTicketId"), ArkJson.Dec(d, "closeAmount")); changed = "close"; break;
                    case ArkBookTokens.WSPCloseByHedgePos:
                        // Both legs of the hedge close are settled into the balance first, then
                        // both tickets are reduced by their close amounts, using the keys with
                        // suffix 1 and 2.
                        foreach (string s in new[] { "1", "2" })
                        {
                            _balance += -ArkJson.Dec(d, "closeCommissionTicketId" + s) + ArkJson.Dec(d, "closeProfitTicketId" + s);
                        }
                        foreach (string s in new[] { "1", "2" })
                        {
                            ApplyCloseLocked(ArkJson.Long(d, "openTicketId" + s), ArkJson.Dec(d, "closeAmountTicketId" + s));
                        }
                        changed = "close-by-hedge"; break;
                    case ArkBookTokens.ClosePositionUpdate: refresh = UpdateClosePositionLocked(d); changed = "update-close"; break;
                    case ArkBookTokens.ClosePositionDelete: refresh = DeleteClosePositionLocked(d); changed = "delete-close"; break;
                    // TryAdd keeps an order that is already stored, so a repeated add does not
                    // overwrite it.
                    case ArkBookTokens.AddOrderReflection: _orders.TryAdd(ArkOrder.KeyFor(ArkOrderKind.Entry, ArkJson.Long(d, "orderID", "orderId")), EntryFromRef(d)); changed = "entry"; break;
                    // An update for an unknown order is ignored rather than inserted, but Changed
                    // is still raised.
                    case ArkBookTokens.OrderReflectionUpdate: { string k = ArkOrder.KeyFor(ArkOrderKind.Entry, ArkJson.Long(d, "orderID", "orderId")); if (_orders.ContainsKey(k)) _orders[k] = EntryFromRef(d); changed = "entry"; break; }
                    case ArkBookTokens.OrderReflectionDelete: _orders.Remove(ArkOrder.KeyFor(ArkOrderKind.Entry, ArkJson.Long(d, "orderID", "orderId"))); changed = "entry"; break;
                    case ArkBookTokens.AddSltpOrderReflection: _orders.TryAdd(ArkOrder.KeyFor(ArkOrderKind.Sltp, ArkJson.Long(d, "orderID", "orderId")), SltpFrom(d)); changed = "sltp"; break;
                    case ArkBookTokens.SltpOrderReflectionUpdate: { string k = ArkOrder.KeyFor(ArkOrderKind.Sltp, ArkJson.Long(d, "orderID", "orderId")); if (_orders.ContainsKey(k)) _orders[k] = SltpFrom(d); changed = "sltp"; break; }
                    case ArkBookTokens.SltpOrderReflectionDelete: _orders.Remove(ArkOrder.KeyFor(ArkOrderKind.Sltp, ArkJson.Long(d, "orderID", "orderId"))); changed = "sltp"; break;
                    case ArkBookTokens.ClientPendingOrderReflection:
                        // New pending rows are added only when their key is absent; existing
                        // pending orders keep their stored values.
                        foreach (JObject po in ((d as JObject)?["pendingOpenPositions"] as JArray ?? []).OfType<JObject>())
                        { ArkOrder o = PendingOpenFrom(po); if (!_orders.ContainsKey(o.Key)) _orders[o.Key] = o; }
                        foreach (JObject po in ((d as JObject)?["pendingClosePositions"] as JArray ?? []).OfType<JObject>())
                        { ArkOrder o = PendingCloseFrom(po); if (!_orders.ContainsKey(o.Key)) _orders[o.Key] = o; }
                        changed = "pending"; break;
                    case ArkBookTokens.ClientPendingOrderDelete:
                        // The ids removed here, both open and close kinds, are reported through
                        // PendingHandled even if no matching order was stored.
                        handled = [];
                        foreach (JObject po in ((d as JObject)?["pendingOpenPositions"] as JArray ?? []).OfType<JObject>()) { _orders.Remove(ArkOrder.KeyFor(ArkOrderKind.PendingOpen, ArkJson.Long(po, "id"))); handled.Add(ArkJson.Long(po, "id")); }
                        foreach (JObject po in ((d as JObject)?["pendingClosePositions"] as JArray ?? []).OfType<JObject>()) { _orders.Remove(ArkOrder.KeyFor(ArkOrderKind.PendingClose, ArkJson.Long(po, "id"))); handled.Add(ArkJson.Long(po, "id")); }
                        changed = "pending"; break;
                    case ArkBookTokens.ClientPendingOrderUpdate:
                        foreach (JObject po in ((d as JObject)?["pendingOpenPositions"] as JArray ?? []).OfType<JObject>())
                            if (_orders.TryGetValue(ArkOrder.KeyFor(ArkOrderKind.PendingOpen, ArkJson.Long(po, "id")), out ArkOrder? o)) o.Amount = ArkJson.Dec(po, "amount") - ArkJson.Dec(po, "acceptedAmount") - ArkJson.Dec(po, "closedAmount");
                        foreach (JObject po in ((d as JObject)?["pendingClosePositions"] as JArray ?? []).OfType<JObject>())
                            if (_orders.TryGetValue(ArkOrder.KeyFor(ArkOrderKind.PendingClose, ArkJson.Long(po, "id")), out ArkOrder? o)) o.Amount = ArkJson.Dec(po, "closeAmount") - ArkJson.Dec(po, "acceptedCloseAmount");
                        changed = "pending"; break;
                    case ArkBookTokens.OrderTaken: case ArkBookTokens.OrderSLTaken:
                        // A hit changes no stored state and sets no Changed reason; it is reported
                        // only through OrderHit.
                        hit = HitLocked(r.Token, d); break;
                }
                // An exception thrown inside a case before changed is assigned leaves it null, so
                // the timestamp and Changed event are skipped for that message.
                if (changed != null) Touch();
            }
        }
        catch (Exception ex) { ArkLog.Error($"Account reflection {r.Token} failed: {ex.Message}"); }
        if (hit != null) { ArkLog.Info($"ARK order hit: {hit}"); Safe(() => OrderHit?.Invoke(hit)); }
        if (handled != null) Safe(() => PendingHandled?.Invoke(handled));
        // The liquidation alert is raised after the lock for any accepted message with this token;
        // the token has no case in the switch.
        if (r.Token == ArkBookTokens.UserClosedByServer)
            RaiseAlert(r.Token, "Account liquidated at point " + ArkJson.Dec(d, "userLiquidationPoint")
                .ToString(CultureInfo.InvariantCulture));
        if (changed != null) Raise(changed);
        if (refresh != ArkRefresh.None) Safe(() => RefreshRequested?.Invoke(refresh));
        // Fires when at least one reported policy id differs from the current one, passing both
        // ids as received.
        if (reselect.cur != null || reselect.gen != null) Safe(() => ReselectRequested?.Invoke(reselect.cur, reselect.gen));
    }

    internal void OnPublicReflection(ArkReflection r)
    {
        try
        {
            switch (r.Token)
            {
                case ArkBookTokens.CurrencyPolicyUpdated:
                    {
                        List<long>? changed;
                        lock (_gate)
                        {
                            // A return here leaves the whole method, skipping the events, when no
                            // currency policy is loaded or the update is for a different policy.
                            if (CurrencyPolicy == null || r.AffectedId != CurrencyPolicy.PolicyId) return;
                            CurrencyPolicy = CurrencyPolicy.WithUpdate(r.Data, out changed);
                        }
                        // changed is the list of currency ids reported by WithUpdate, and it goes
                        // to SpreadsChanged before the general Changed event.
                        Safe(() => SpreadsChanged?.Invoke(changed));
                        Raise("currency-policy");
                        break;
                    }
                case ArkBookTokens.PoliciesUpdateCurrency:
                    {
                        // Updates only known symbols, and only the fields present in the message.
                        // The boolean flags change only when the JSON value is an actual boolean,
                        // so a string "true" is ignored.
                        if (!_symbols.TryGet(r.AffectedId, out Currency? cur) || r.Data is not JObject d) return;
                        lock (_gate)
                        {
                            if (d["contractSize"] != null) cur.contractSize = (double)ArkJson.Dec(d, "contractSize");
                            if (d["referenceCurrencyId"] != null) cur.referenceCurrencyId = (int)ArkJson.Long(d, "referenceCurrencyId");
                            if (d["directCalculation"] is JToken a1 && a1.Type == JTokenType.Boolean)
                                cur.directCalculation = d.Value<bool>("directCalculation");
                            if (d["refDirectCalculation"] is JToken a2 && a2.Type == JTokenType.Boolean)
                                cur.refDirectCalculation = d.Value<bool>("refDirectCalculation");
                            if (d["tradingStatus"] != null) cur.tradingStatus = (int)ArkJson.Long(d, "tradingStatus");
                            if (d["decimalDigits"] != null) cur.decimalDigits = (int)ArkJson.Long(d, "decimalDigits");
                            if (d["spreadFromBid"] is JToken a3 && a3.Type == JTokenType.Boolean) cur.spreadFromBid = d.Value<bool>("spreadFromBid");
                        }
                        Raise("currency");
                        break;
                    }
                case ArkBookTokens.TradingStatusUpdated:
                    // Same handling as the private token of this name, but applied without the
                    // user-id filter.
                    lock (_gate) TradingStatusLocked(r.Data);
                    Raise("trading-status");
                    break;
                case ArkBookTokens.GenericPolicyUpdated:
                    OnGenericPolicyUpdate(r.AffectedId, r.Data);
                    break;
                case ArkBookTokens.PrivateAccountSetting:
                    OnSpaceStationSetting(r.Data);
                    break;
            }
        }
        catch (Exception ex) { ArkLog.Error($"Public reflection {r.Token} failed: {ex.Message}"); }
    }

    /// <summary>
    /// These tokens change balance, positions or orders and so make a snapshot taken during a
    /// refresh stale. The two ranges depend on the numeric order of the ArkBookTokens constants, so any token
    /// added between their bounds joins the set.
    /// </summary>
    private static bool IsStateToken(int t) => t is >= ArkBookTokens.WSPClientMoneyMarketing and <= ArkBookTokens.WSPClientMoneyMarketingDel
        or ArkBookTokens.AddNewPosition or ArkBookTokens.WSPPosMarketingUpdate or ArkBookTokens.WSPPosMarketingClose or ArkBookTokens.WSPCLosePosition
        or ArkBookTokens.ClosePositionUpdate or ArkBookTokens.ClosePositionDelete or ArkBookTokens.WSPPosAddLocked or ArkBookTokens.WSPCLosePositionLocked
        or ArkBookTokens.WSPCloseByHedgePos
        or >= ArkBookTokens.AddOrderReflection and <= ArkBookTokens.SltpOrderReflectionDelete
        or >= ArkBookTokens.ClientPendingOrderReflection and <= ArkBookTokens.ClientPendingOrderUpdate;

    /// <summary>
    /// A payload that carries a non-null hedgeCalculationTypeId replaces the whole generic policy.
    /// Any other payload for the current policy only asks subscribers to reload it through
    /// GenericPolicyRefreshRequested. Updates for other policy ids are ignored.
    /// </summary>
    internal void OnGenericPolicyUpdate(long policyId, JToken? data)
    {
        bool replaced;
        lock (_gate)
        {
            if (_genericPolicy == null || policyId != _genericPolicy.PolicyId) return;
            replaced = data is JObject g && g["hedgeCalculationTypeId"] is { Type: not JTokenType.Null };
            if (replaced)
            {
                // The new policy replaces the old reference instead of being merged into it, so
                // readers holding the old object keep a consistent copy.
                ArkGenericPolicy np = ArkGenericPolicy.Parse(policyId, data);
                if (np.HedgeCalculation != _genericPolicy.HedgeCalculation)
                    ArkLog.Info($"Generic policy {policyId}: hedge calculation now {np.HedgeCalculation}");
                _genericPolicy = np;
                Touch();
            }
        }
        if (replaced) Raise("generic-policy");
        else Safe(() => GenericPolicyRefreshRequested?.Invoke(policyId));
    }

    internal void OnSpaceStationSetting(JToken? data)
    {
        // Settings without a key are ignored entirely, including the SpaceStationSettingChanged
        // event.
        string key = ArkJson.Str(data, "key"), value = ArkJson.Str(data, "value");
        if (string.IsNullOrEmpty(key)) return;
        // Parses the value as a boolean first, then as a number where non-zero means true. "true"
        // and "1" give true, "0" gives false, and text such as "yes" gives null, which clears both
        // flags below.
        bool? flag = bool.TryParse(value, out bool b) ? b : ArkFormat.TryParseDouble(value, out double dd) ? dd != 0 : null;
        bool changed = true;
        lock (_gate)
        {
            if (string.Equals(key, "refscriptfrompnl", StringComparison.OrdinalIgnoreCase))
                RefScriptFromPnL = flag == true;
            else if (string.Equals(key, "calculateholdingmarginlive", StringComparison.OrdinalIgnoreCase))
                CalculateHoldingMarginLive = flag == true;
            else if (string.Equals(key, "amountscalevalue", StringComparison.OrdinalIgnoreCase)
                     && ArkFormat.TryParseInt(value, out int scale))
            {
                // The new scale is pushed into every held position so their amounts follow it. An
                // amountscalevalue that is not an integer falls through to the else branch and
                // counts as unchanged.
                AmountScale = scale;
                foreach (ArkPosition p in _positions.Values) p.AmountScale = scale;
            }
            else changed = false;
            if (changed) Touch();
        }
        // Fires for every account setting, known or not.
        Safe(() => SpaceStationSettingChanged?.Invoke(key, value));
        if (changed) Raise("spacestation-setting");
    }

    /// <summary>
    /// Builds a hit notice under the lock from the message, filling gaps from the stored order. For
    /// entry hits a positive currency id, a positive order type and a present amount or price in
    /// the message win over the stored order; otherwise the stored value or 0 is used.
    /// </summary>
    private ArkOrderHit? HitLocked(int token, JToken? d)
    {
        long id = ArkJson.Long(d, "orderId", "orderID");
        if (token == ArkBookTokens.OrderTaken)
        {
            _orders.TryGetValue(ArkOrder.KeyFor(ArkOrderKind.Entry, id), out ArkOrder? ord);
            int type = (int)ArkJson.Long(d, "orderType");
            return new ArkOrderHit
            {
                Token = token,
                OrderId = id,
                CurrencyId = ArkJson.Long(d, "orderCurrencyId", "orderCurrencyID") is > 0 and var c ? c : ord?.CurrencyId ?? 0,
                OrderType = type > 0 ? type : ord?.OrderType ?? 0,
                PosType = (type > 0 ? type : ord?.OrderType ?? 0) is 1 or 2 ? 1 : 2,
                Amount = d?["orderAmount"] != null ? ArkJson.Dec(d, "orderAmount") : ord?.Amount ?? 0,
                OrderPrice = d?["orderPrice"] != null ? ArkJson.Dec(d, "orderPrice") : ord?.Price ?? 0,
                StopLoss = ord?.StopLoss ?? 0,
                TakeProfit = ord?.TakeProfit ?? 0,
                HitPrice = ArkJson.Dec(d, "orderHitPrice"),
                ReceivedUtc = DateTime.UtcNow
            };
        }
        // For SL/TP hits the position ticket comes from the message when positive, else from the
        // stored SL/TP order. Currency and position type fall back from that order to the open
        // position, then to 0.
        _orders.TryGetValue(ArkOrder.KeyFor(ArkOrderKind.Sltp, id), out ArkOrder? sltp);
        long ticket = ArkJson.Long(d, "orderPosTicketId", "orderPosTicketID") is > 0 and var tk ? tk : sltp?.OpenTicketId ?? 0;
        _positions.TryGetValue(ticket, out ArkPosition? pos);
        return new ArkOrderHit
        {
            Token = token,
            OrderId = id,
            PositionTicket = ticket,
            CurrencyId = sltp?.CurrencyId ?? pos?.CurrencyId ?? 0,
            OrderType = (int)ArkOrderType.SLTP,
            PosType = sltp?.PosType ?? pos?.PosType ?? 0,
            Amount = ArkJson.Dec(d, "orderAmount"),
            StopLoss = ArkJson.Dec(d, "orderSLPrice"),
            TakeProfit = ArkJson.Dec(d, "orderTPPrice"),
            HitPrice = ArkJson.Dec(d, "orderHitPrice"),
            ReceivedUtc = DateTime.UtcNow
        };
    }

    private bool AddOpenPositionLocked(JToken? d)
    {
        long ticket = ArkJson.Long(d, "ticketId");
        // Returns false, leaving the balance untouched, for a non-positive ticket or one already
        // in the book, so a replayed add is not charged twice.
        if (ticket <= 0 || _positions.ContainsKey(ticket)) return false;
        ArkPosition p = new()
        {
            Ticket = ticket,
            CurrencyId = ArkJson.Long(d, "posCurrencyId"),
            PosDate = ArkJson.Str(d, "posDate"),
            PosAmount = ArkJson.Dec(d, "posAmount"),
            PosPrice = ArkJson.Dec(d, "posPrice"),
            InitialPrice = d?["initialPrice"] is JToken ip && ip.Type != JTokenType.Null
                ? ArkJson.Dec(d, "initialPrice") : ArkJson.Dec(d, "posPrice"),
            PosType = (int)ArkJson.Long(d, "posType"),
            Comment = ArkJson.Str(d, "posComment"),
            OpenCommission = ArkJson.Dec(d, "openCommission"),
            RefCurrencyPrice = RefOrOne(ArkJson.Dec(d, "refCurrencyPrice")),
            UserCurrencyBidPrice = ArkJson.Dec(d, "userCurrencyBidPrice"),
            AmountScale = AmountScale
        };
        _positions[ticket] = p;
        // Opening commission is taken from the balance at the moment the position is added.
        _balance -= p.OpenCommission;
        return true;
    }

    /// <summary>
    /// The commission difference is always charged first, e.g. old 5 and new 7 lowers the balance
    /// by 2. A change in price or amount returns Financials without touching the position, leaving
    /// the caller to refetch; only other changes are copied into the stored position.
    /// </summary>
    private ArkRefresh UpdateOpenPositionLocked(JToken? d)
    {
        decimal oldC = ArkJson.Dec(d, "oldPosOpenCommission"), newC = ArkJson.Dec(d, "newPosOpenCommission");
        if (oldC != newC) _balance -= newC - oldC;
        if (ArkJson.Dec(d, "oldPosPrice") != ArkJson.Dec(d, "newPosPrice") || ArkJson.Dec(d, "oldPosAmount") != ArkJson.Dec(d, "newPosAmount"))
            return ArkRefresh.Financials;
        if (_positions.TryGetValue(ArkJson.Long(d, "ticketId"), out ArkPosition? p))
        {
            p.PosAmount = ArkJson.Dec(d, "newPosAmount");
            p.Comment = ArkJson.Str(d, "newPosComment");
            p.CurrencyId = ArkJson.Long(d, "posCurrencyId");
            p.PosDate = ArkJson.Str(d, "newPosDate");
            p.OpenCommission = newC;
            p.PosPrice = ArkJson.Dec(d, "newPosPrice");
            p.PosType = (int)ArkJson.Long(d, "newPosType");
            // A position whose open amount is zero or below after the update is dropped from the
            // book.
            if (p.OpenAmount <= 0) _positions.Remove(p.Ticket);
        }
        return ArkRefresh.None;
    }

    private void ApplyCloseLocked(long ticket, decimal closeAmount)
    {
        // Closes for tickets that are not held are ignored; the balance side of the close has
        // already been applied by the caller.
        if (!_positions.TryGetValue(ticket, out ArkPosition? p)) return;
        // rest is measured against the open amount before PosClosedAmount changes, e.g. 5 open and
        // a close of 5 leaves 0, so the ticket is removed.
        decimal rest = p.OpenAmount - closeAmount;
        p.PosClosedAmount += closeAmount;
        if (rest <= 0) _positions.Remove(ticket);
    }

    private ArkRefresh UpdateClosePositionLocked(JToken? d)
    {
        // Applies only the differences, e.g. profit 10 to 14 and commission 2 to 3 adds 4 - 1 = 3
        // to the balance.
        _balance += -ArkJson.Dec(d, "newCloseCommission") + ArkJson.Dec(d, "oldCloseCommission")
                  + ArkJson.Dec(d, "newCloseProfit") - ArkJson.Dec(d, "oldCloseProfit");
        decimal oldA = ArkJson.Dec(d, "oldCloseAmount"), newA = ArkJson.Dec(d, "newCloseAmount");
        if (oldA == newA) return ArkRefresh.None;
        // An amount change for a ticket not in the book cannot be applied locally, so a financials
        // refresh is requested.
        if (!_positions.TryGetValue(ArkJson.Long(d, "openTicketId"), out ArkPosition? p)) return ArkRefresh.Financials;
        // Only the change in closed amount is applied, e.g. old 1 and new 3 closes 2 more, and the
        // ticket is removed if that leaves nothing open.
        decimal deltaClosed = newA - oldA, rest = p.OpenAmount - deltaClosed;
        p.PosClosedAmount += deltaClosed;
        if (rest <= 0) _positions.Remove(p.Ticket);
        return ArkRefresh.None;
    }

    private ArkRefresh DeleteClosePositionLocked(JToken? d)
    {
        // Undoing a close reverses its effect: the commission is returned and the profit taken
        // back.
        _balance += ArkJson.Dec(d, "closeCommission") - ArkJson.Dec(d, "CloseProfit", "closeProfit");
        if (_positions.TryGetValue(ArkJson.Long(d, "openTicketId"), out ArkPosition? p))
        {
            // The deleted close amount is reopened on the held position.
            p.PosClosedAmount -= ArkJson.Dec(d, "closeAmount");
            return ArkRefresh.None;
        }
        // When the position is no longer held, only a boolean lastTicket of true asks for a fresh
        // open-positions snapshot.
        return d?["lastTicket"]?.Type == JTokenType.Boolean && d.Value<bool>("lastTicket")
            ? ArkRefresh.OpenPositions : ArkRefresh.None;
    }

    private void MoneyLocked(JToken? d, decimal amount)
    {
        // trxType picks the account field and sign; types 1 and 5 add to the balance, 2 subtracts,
        // 3 and 4 move credit, and 6 adds to bonus. Any other type changes nothing, although the
        // caller still marks money as changed.
        switch ((int)ArkJson.Long(d, "trxType"))
        {
            case 1: _balance += amount; break;
            case 2: _balance -= amount; break;
            case 3: _credit += amount; break;
            case 4: _credit -= amount; break;
            case 5: _balance += amount; break;
            case 6: _bonus += amount; break;
        }
    }

    private (long? cur, long? gen) ReselectLocked(JToken? d)
    {
        // No reselection is reported before a user is known. Ids missing or JSON null in the
        // message are never treated as a change.
        if (User == null || d == null) return default;
        long? cur = d["currencyPolicyId"] is JToken a && a.Type != JTokenType.Null ? ArkJson.Long(d, "currencyPolicyId") : null;
        long? gen = d["genericPolicyId"] is JToken b && b.Type != JTokenType.Null ? ArkJson.Long(d, "genericPolicyId") : null;
        bool curChanged = cur != null && CurrencyPolicy != null && cur != CurrencyPolicy.PolicyId;
        bool genChanged = gen != null && GenericPolicy != null && gen != GenericPolicy.PolicyId;
        return curChanged || genChanged ? (cur, gen) : default;
    }

    private void TradingStatusLocked(JToken? d)
    {
        foreach (JObject c in (d?["currencies"] as JArray ?? []).OfType<JObject>())
            if (_symbols.TryGet(ArkJson.Long(c, "currencyId"), out Currency? cur))
                cur.tradingStatus = (int)ArkJson.Long(c, "tradingStatus");
    }

    /// <summary>
    /// String elements are already serialized reflections and are parsed as they are; other
    /// elements are written out compactly first. Entries that fail to parse are dropped.
    /// </summary>
    private List<ArkReflection> NestedReflections(JToken? list)
    {
        List<ArkReflection> result = [];
        foreach (JToken token in list as JArray ?? [])
        {
            string raw = token.Type == JTokenType.String ? token.ToString() : token.ToString(Formatting.None);
            if (ArkRedisStream.TryParseReflection(raw, out ArkReflection child)) result.Add(child);
        }
        return result;
    }

    /// <summary>
    /// Builds an entry order from a streamed reflection. It reads the orderID spelling first, the
    /// reverse of the order used in ApplyEntryOrders.
    /// </summary>
    private static ArkOrder EntryFromRef(JToken? d) => new()
    {
        Key = ArkOrder.KeyFor(ArkOrderKind.Entry, ArkJson.Long(d, "orderID", "orderId")),
        Kind = ArkOrderKind.Entry,
        OrderId = ArkJson.Long(d, "orderID", "orderId"),
        CurrencyId = ArkJson.Long(d, "orderCurrencyID", "orderCurrencyId"),
        Date = ArkJson.Str(d, "orderDate"),
        ExpiryDate = ArkJson.Str(d, "expiryDate"),
        Amount = ArkJson.Dec(d, "orderAmount"),
        Price = ArkJson.Dec(d, "orderPrice"),
        StopLoss = ArkJson.Dec(d, "orderSLPrice"),
        TakeProfit = ArkJson.Dec(d, "orderTPPrice"),
        OrderType = (int)ArkJson.Long(d, "orderType"),
        Comment = ArkJson.Str(d, "orderComment")
    };

    private static ArkOrder SltpFrom(JToken? d) => new()
    {
        Key = ArkOrder.KeyFor(ArkOrderKind.Sltp, ArkJson.Long(d, "orderID", "orderId")),
        Kind = ArkOrderKind.Sltp,
        OrderId = ArkJson.Long(d, "orderID", "orderId"),
        OpenTicketId = ArkJson.Long(d, "posTicketID", "posTicketId"),
        PosType = (int)ArkJson.Long(d, "posTypeId"),
        CurrencyId = ArkJson.Long(d, "orderCurrencyID", "orderCurrencyId"),
        Date = ArkJson.Str(d, "orderDate"),
        ExpiryDate = ArkJson.Str(d, "expiryDate"),
        Amount = ArkJson.Dec(d, "orderAmount"),
        StopLoss = ArkJson.Dec(d, "orderSLPrice"),
        TakeProfit = ArkJson.Dec(d, "orderTPPrice"),
        OrderType = (int)ArkJson.Long(d, "orderType"),
        Comment = ArkJson.Str(d, "orderComment")
    };

    /// <summary>
    /// The open amount is what is still waiting, e.g. amount 10 with 4 accepted and 1 closed gives
    /// 5; the full request is kept as OriginalAmount.
    /// </summary>
    private static ArkOrder PendingOpenFrom(JToken f) => new()
    {
        Key = ArkOrder.KeyFor(ArkOrderKind.PendingOpen, ArkJson.Long(f, "id")),
        Kind = ArkOrderKind.PendingOpen,
        OrderId = ArkJson.Long(f, "id"),
        CurrencyId = ArkJson.Long(f, "currencyId"),
        Date = ArkJson.Str(f, "requestedCreatedDate"),
        Amount = ArkJson.Dec(f, "amount") - ArkJson.Dec(f, "acceptedAmount") - ArkJson.Dec(f, "closedAmount"),
        OriginalAmount = ArkJson.Dec(f, "amount"),
        Price = ArkJson.Dec(f, "requestedPrice"),
        OrderType = (int)ArkJson.Long(f, "marketOrderTypeId"),
        Comment = ArkJson.Str(f, "comment")
    };

    /// <summary>
    /// The remaining close amount is the requested close less the accepted part; OpenTicketId links
    /// the order to the position it closes.
    /// </summary>
    private static ArkOrder PendingCloseFrom(JToken f) => new()
    {
        Key = ArkOrder.KeyFor(ArkOrderKind.PendingClose, ArkJson.Long(f, "id")),
        Kind = ArkOrderKind.PendingClose,
        OrderId = ArkJson.Long(f, "id"),
        OpenTicketId = ArkJson.Long(f, "openPositionId"),
        CurrencyId = ArkJson.Long(f, "currencyId"),
        Date = ArkJson.Str(f, "requestedCreatedDate"),
        Amount = ArkJson.Dec(f, "closeAmount") - ArkJson.Dec(f, "acceptedCloseAmount"),
        OriginalAmount = ArkJson.Dec(f, "closeAmount"),
        Price = ArkJson.Dec(f, "requestedClosePrice"),
        OrderType = (int)ArkJson.Long(f, "marketOrderTypeId"),
        Comment = ArkJson.Str(f, "closeComment")
    };

    /// <summary>
    /// A zero reference price becomes 1, so margin for such a position is neither zeroed nor
    /// skipped by the RefCurrencyPrice filter.
    /// </summary>
    private static decimal RefOrOne(decimal v) => v == 0 ? 1 : v;

    internal Dictionary<long, decimal> OpenTicketAmounts()
    {
        lock (_gate) return _positions.Values.ToDictionary(p => p.Ticket, p => p.OpenAmount);
    }
    /// <summary>
    /// Returns a clone, so callers cannot change the stored position; position is null when the
    /// ticket is missing.
    /// </summary>
    internal bool TryGetPosition(long ticket, out ArkPosition position)
    { lock (_gate) position = _positions.TryGetValue(ticket, out ArkPosition? p) ? p.Clone() : null!; return position != null; }

    internal List<ArkPosition> Positions()
    {
        // PnL is refreshed on the stored positions before they are cloned, so the copies carry
        // current figures, sorted by ticket.
        lock (_gate) { RecalculatePnLLocked(); return _positions.Values.OrderBy(p => p.Ticket).Select(p => p.Clone()).ToList(); }
    }
    internal List<ArkOrder> Orders()
    {
        // Ordinal sort on the composite key groups orders by the kind prefix built by KeyFor and
        // gives a stable order.
        lock (_gate) return _orders.Values.OrderBy(o => o.Key, StringComparer.Ordinal).Select(o => o.Clone()).ToList();
    }
    internal ArkFinancials Financials()
    {
        lock (_gate)
        {
            // PnL and margin are computed inside the same lock as the balance read, so all figures
            // in the result describe one consistent state.
            decimal pnl = RecalculatePnLLocked();
            (decimal used, decimal hold) = CalculateUsedAndHoldingMarginLocked();
            return new ArkFinancials { Balance = _balance, Credit = _credit, Bonus = _bonus, TotalPnL = pnl, UsedMargin = used, HoldingMargin = hold, Server = _serverFs?.DeepClone(), UpdatedUtc = _updatedUtc };
        }
    }

    internal void OnPricesChanged(IReadOnlyList<int> ids)
    {
        if (ids == null || ids.Count == 0) return;
        // Only refreshes the PnL stored on each position; the list of changed ids decides whether
        // to run, not which positions are recalculated.
        lock (_gate) { if (_positions.Count == 0) return; RecalculatePnLLocked(); }
    }

    private decimal RecalculatePnLLocked()
    {
        decimal total = 0;
        // Stores each position's PnL on the position itself, so a skipped position keeps its last
        // value in the total.
        foreach (ArkPosition p in _positions.Values) { p.PnL = CalculatePosPnL(p); total += p.PnL; }
        return total;
    }

    private decimal CalculatePosPnL(ArkPosition p)
    {
        // Positions on unknown symbols are valued at 0. When a needed price is missing the
        // previous PnL is kept instead of dropping to 0.
        if (!_symbols.TryGet(p.CurrencyId, out Currency? c)) return 0;
        if (ShouldSkipPnLCalculation(p, c)) return p.PnL;
        // Rounded to 2 decimals, e.g. 40.456 becomes 40.46.
        return Math.Round(CalculatePnL(c, p.OpenAmount, p.PosPrice, p.PosType), 2);
    }

    /// <summary>
    /// Skips when the position type is not 1 or 2, or when the source price on the side used for
    /// valuation is missing or zero: bid for type 1, ask for type 2. The same check applies to the
    /// reference currency unless it is the super root or is not a known symbol.
    /// </summary>
    private bool ShouldSkipPnLCalculation(ArkPosition p, Currency c)
    {
        if (p.PosType != 1 && p.PosType != 2) return true;
        ArkPriceBook.Entry? pr = _prices.Get(c.id);
        if (pr == null) return true;
        if (p.PosType == 1 ? pr.SourceBid == 0 : pr.SourceAsk == 0) return true;
        if (c.referenceCurrencyId == ArkAccountBook.SuperRootCurrencyId) return false;
        if (!_symbols.TryGet(c.referenceCurrencyId, out Currency? rc)) return false;
        ArkPriceBook.Entry? rpr = _prices.Get(c.referenceCurrencyId);
        if (RefScriptFromPnL)
        {
            // With RefScriptFromPnL the reference side depends on whether the position is in
            // profit, e.g. a profitable position with refDirectCalculation needs the reference
            // SourceBid, matching ReferenceCurrencyPnLPrice.
            decimal cp = p.PosType == 1 ? pr.Bid : pr.Ask;
            decimal diff = p.OpenAmount * (decimal)c.contractSize *
                (DirectPrice(c, cp) - DirectPrice(c, p.PosPrice));
            if (p.PosType == 2) diff *= -1;
            decimal rcp = diff >= 0 ? (c.refDirectCalculation ? rpr?.SourceBid ?? 0 : rpr?.SourceAsk ?? 0)
                : (c.refDirectCalculation ? rpr?.SourceAsk ?? 0 : rpr?.SourceBid ?? 0);
            return rcp == 0;
        }
        return p.PosType == 1 ? (rpr?.SourceBid ?? 0) == 0 : (rpr?.SourceAsk ?? 0) == 0;
    }

    /// <summary>
    /// PnL = amount × contract size × (current − open) in direct terms × reference price, negated
    /// for type 2. Example: amount 2, contract size 100, direct prices 1.20 and 1.00, super-root
    /// reference: 2 × 100 × 0.20 × 1 = 40, or −40 for type 2.
    /// </summary>
    private decimal CalculatePnL(Currency c, decimal amount, decimal openPrice, int posType)
    {
        ArkPriceBook.Entry? pr = _prices.Get(c.id);
        decimal curPrice = posType == 1 ? pr?.Bid ?? 0 : pr?.Ask ?? 0;
        decimal cs = (decimal)c.contractSize, pnl;
        if (RefScriptFromPnL)
        {
            pnl = amount * cs * (DirectPrice(c, curPrice) - DirectPrice(c, openPrice));
            // Profitability is judged after flipping the sign for type 2, while pnl itself is
            // flipped only at the end, so both branches apply the sign once.
            decimal diff = posType == 2 ? pnl * -1 : pnl;
            pnl *= RefDirectPrice(c, ReferenceCurrencyPnLPrice(c, diff >= 0));
        }
        else
        {
            pnl = amount * cs * (DirectPrice(c, curPrice) - DirectPrice(c, openPrice)) *
                  RefDirectPrice(c, ReferenceCurrencyCurrentPrice(c, posType));
        }
        if (posType == 2) pnl *= -1;
        return pnl;
    }

    private decimal ReferenceCurrencyCurrentPrice(Currency c, int posType)
    {
        // The super root needs no conversion, and an unknown reference symbol yields 0, which
        // zeroes the PnL. Type 1 uses the reference bid and type 2 the ask.
        if (c.referenceCurrencyId == ArkAccountBook.SuperRootCurrencyId) return 1;
        if (!_symbols.TryGet(c.referenceCurrencyId, out _)) return 0;
        ArkPriceBook.Entry? pr = _prices.Get(c.referenceCurrencyId);
        return posType == 1 ? pr?.Bid ?? 0 : pr?.Ask ?? 0;
    }

    private decimal ReferenceCurrencyPnLPrice(Currency c, bool profitable)
    {
        if (c.referenceCurrencyId == ArkAccountBook.SuperRootCurrencyId) return 1;
        if (!_symbols.TryGet(c.referenceCurrencyId, out _)) return 0;
        ArkPriceBook.Entry? pr = _prices.Get(c.referenceCurrencyId);
        // For a profit the bid is used when refDirectCalculation is true and the ask otherwise;
        // for a loss the choice is reversed.
        return (profitable ? c.refDirectCalculation : !c.refDirectCalculation) ? pr?.Bid ?? 0 : pr?.Ask ?? 0;
    }

    /// <summary>
    /// Non-direct symbols are inverted, e.g. 1.25 becomes 0.8, and 0 stays 0 so a missing price
    /// never divides by zero.
    /// </summary>
    private static decimal DirectPrice(Currency c, decimal price)
        => price == 0 ? 0 : c.directCalculation ? price : 1 / price;

    private static decimal RefDirectPrice(Currency c, decimal price)
        => price == 0 ? 0 : c.refDirectCalculation ? price : 1 / price;

    /// <summary>
    /// Returns used and holding margin across all symbols, each rounded to 2 decimals. Without a
    /// currency policy both are 0. Without a generic policy both hedge sides are charged.
    /// </summary>
    private (decimal used, decimal holding) CalculateUsedAndHoldingMarginLocked()
    {
        ArkCurrencyPolicy? cp = CurrencyPolicy;
        if (cp == null) return (0, 0);
        ArkHedgeCalculation hedge = GenericPolicy?.HedgeCalculation ?? ArkHedgeCalculation.ComputeBothHedgePositions;
        Dictionary<long, (double bA, double bAvg, double bRef, double sA, double sAvg, double sRef)> grossByCurrency = [];
        // Only positions with a currency, type 1 or 2, non-zero user and reference prices and a
        // positive open amount count. They are grouped per symbol and side, with type 1 feeding
        // the buy fields.
        foreach (IGrouping<(long CurrencyId, int PosType), ArkPosition> grp in _positions.Values
                     .Where(p => p.CurrencyId != 0
                                 && p.PosType is 1 or 2
                                 && p.UserCurrencyBidPrice != 0
                                 && p.RefCurrencyPrice != 0
                                 && p.OpenAmount > 0)
                     .GroupBy(p => (p.CurrencyId, p.PosType)))
        {
            decimal amount = grp.Sum(p => p.OpenAmount);
            if (amount <= 0) continue;
            // Weighted by open amount, e.g. 1 at 1.10 and 3 at 1.20 gives (1.10 + 3.60) / 4 =
            // 1.175; the reference price is averaged the same way.
            decimal avg = grp.Sum(p => p.OpenAmount * p.PosPrice) / amount;
            decimal refAvg = grp.Sum(p => p.OpenAmount * p.RefCurrencyPrice) / amount;
            // A missing entry starts as all zeros, so a symbol with positions on one side only has
            // zero amount on the other.
            grossByCurrency.TryGetValue(grp.Key.CurrencyId, out var agg);
            if (grp.Key.PosType == 1)
                agg = (Convert.ToDouble(amount), Convert.ToDouble(avg), Convert.ToDouble(refAvg), agg.sA, agg.sAvg, agg.sRef);
            else
                agg = (agg.bA, agg.bAvg, agg.bRef, Convert.ToDouble(amount), Convert.ToDouble(avg), Convert.ToDouble(refAvg));
            grossByCurrency[grp.Key.CurrencyId] = agg;
        }
        double usedTotal = 0, holdingTotal = 0;
        foreach ((long key, var gross) in grossByCurrency)
        {
            // Symbols not in the symbol provider or without policy properties add no margin.
            if (!_symbols.TryGet(key, out Currency? c) || !cp.Props.TryGetValue(key, out ArkPolicyCurrency? pcc)) continue;
            double Ref(double avgRef) => Convert.ToDouble(RefDirectPrice(c, avgRef.ToDec()));
            decimal buyRequired = 0, sellRequired = 0, buyHolding = 0, sellHolding = 0;
            ArkMarginType buyReqType = pcc.RequiredMarginType, sellReqType = pcc.SellRequiredMarginType;
            double buyReqValue = Convert.ToDouble(pcc.RequiredMargin), sellReqValue = Convert.ToDouble(pcc.SellRequiredMargin);
            ArkMarginType buyHoldType = pcc.HoldingMarginType, sellHoldType = pcc.SellHoldingMarginType;
            double buyHoldValue = Convert.ToDouble(pcc.HoldingMargin), sellHoldValue = Convert.ToDouble(pcc.SellHoldingMargin);
            // A holding margin of -1 means the holding margin reuses the required margin's value
            // and type.
            if (buyHoldValue == -1) { buyHoldValue = buyReqValue; buyHoldType = buyReqType; }
            if (sellHoldValue == -1) { sellHoldValue = sellReqValue; sellHoldType = sellReqType; }
            double cs = Convert.ToDouble((decimal)c.contractSize);
            // In this mode only the net excess side is charged, e.g. buy 3 and sell 1 with a fixed
            // buy margin of 100 gives 2 × 100 = 200. Equal amounts leave all four values at 0.
            if (hedge == ArkHedgeCalculation.DontComputeHedgePositions)
            {
                if (gross.bA != gross.sA)
                {
                    if (gross.bA > gross.sA)
                    {
                        double diff = gross.bA - gross.sA;
                        // The percentage form is amount × average price × contract size ×
                        // value/100 × converted reference price, e.g. 2 × 1.1 × 100000 × 0.01 × 1
                        // = 2200.
                        buyRequired = buyReqType == ArkMarginType.Fixed ? R2((diff * buyReqValue).ToDec()) : R2((diff * gross.bAvg * cs * (buyReqValue / 100d) * Ref(gross.bRef)).ToDec());
                        buyHolding = buyHoldType == ArkMarginType.Fixed ? R2((diff * buyHoldValue).ToDec()) : R2((diff * gross.bAvg * cs * (buyHoldValue / 100d) * Ref(gross.bRef)).ToDec());
                    }
                    else
                    {
                        double diff = gross.sA - gross.bA;
                        sellRequired = sellReqType == ArkMarginType.Fixed ? R2((diff * sellReqValue).ToDec()) : R2((diff * gross.sAvg * cs * (sellReqValue / 100d) * Ref(gross.sRef)).ToDec());
                        sellHolding = sellHoldType == ArkMarginType.Fixed ? R2((diff * sellHoldValue).ToDec()) : R2((diff * gross.sAvg * cs * (sellHoldValue / 100d) * Ref(gross.sRef)).ToDec());
                    }
                }
            }
            else
            {
                buyRequired = buyReqType == ArkMarginType.Fixed ? R2((gross.bA * buyReqValue).ToDec()) : R2((gross.bA * gross.bAvg * cs * (buyReqValue / 100d) * Ref(gross.bRef)).ToDec());
                sellRequired = sellReqType == ArkMarginType.Fixed ? R2((gross.sA * sellReqValue).ToDec()) : R2((gross.sA * gross.sAvg * cs * (sellReqValue / 100d) * Ref(gross.sRef)).ToDec());
                buyHolding = buyHoldType == ArkMarginType.Fixed ? R2((gross.bA * buyHoldValue).ToDec()) : R2((gross.bA * gross.bAvg * cs * (buyHoldValue / 100d) * Ref(gross.bRef)).ToDec());
                sellHolding = sellHoldType == ArkMarginType.Fixed ? R2((gross.sA * sellHoldValue).ToDec()) : R2((gross.sA * gross.sAvg * cs * (sellHoldValue / 100d) * Ref(gross.sRef)).ToDec());
            }
            // When live holding applies and the symbol's trading status is 2, the holding margins
            // stand in for the required margins in the used total.
            bool live = CalculateHoldingMarginLive && c.tradingStatus == 2;
            decimal used = live ? buyHolding : buyRequired, oused = live ? sellHolding : sellRequired;
            switch (hedge)
            {
                case ArkHedgeCalculation.DontComputeHedgePositions:
                    // Buy and sell are offset against each other, and the absolute difference is
                    // added.
                    usedTotal += Convert.ToDouble(R2(Math.Abs(used - oused)));
                    holdingTotal += Convert.ToDouble(R2(Math.Abs(buyHolding - sellHolding)));
                    break;
                case ArkHedgeCalculation.ComputeOneOfTwoHedgePositions:
                    // Only the side with the larger gross amount is charged; on a tie the sell
                    // side is used.
                    if (gross.bA > gross.sA)
                    {
                        usedTotal += Convert.ToDouble(R2(used));
                        holdingTotal += Convert.ToDouble(R2(buyHolding));
                    }
                    else
                    {
                        usedTotal += Convert.ToDouble(R2(oused));
                        holdingTotal += Convert.ToDouble(R2(sellHolding));
                    }
                    break;
                default:
                    // Both sides are charged in full, which is also the mode used when no generic
                    // policy is loaded.
                    usedTotal += Convert.ToDouble(R2(used + oused));
                    holdingTotal += Convert.ToDouble(R2(buyHolding + sellHolding));
                    break;
            }
        }
        // Per-symbol sums are kept as double and rounded once more at the end, after each term was
        // rounded to 2 decimals.
        return (R2(usedTotal.ToDec()), R2(holdingTotal.ToDec()));
    }

    private static decimal R2(decimal d) => Math.Round(d, 2);

    /// <summary>
    /// Set under the lock by each mutation; Financials reports it as UpdatedUtc.
    /// </summary>
    private void Touch() => _updatedUtc = DateTime.UtcNow;
    private void Raise(string reason) => Safe(() => Changed?.Invoke(reason));
    private void RaiseAlert(int token, string text)
    {
        ArkLog.Info($"ARK alert ({token}): {text}");
        Safe(() => Alert?.Invoke(token, text));
    }
    /// <summary>
    /// Any exception from a handler is logged and not passed on, so the caller goes on with its
    /// remaining events. Handlers later in the same multicast list are not invoked after one
    /// throws.
    /// </summary>
    private static void Safe(Action a) { try { a(); } catch (Exception ex) { ArkLog.Error("Account book handler failed: " + ex.Message); } }
}
