namespace MELRORO.Ark;

using System.Collections.Concurrent;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// ARK trade data provider
///
/// Order execution is asynchronous on the ARK platform. A REST action only enqueues
/// a request. The dealer executes it later, and the result reaches us as a private
/// reflection.
///
/// So the algorithm is:
/// 1. register a pending order in the trade correlator;
/// 2. send the REST action;
/// 3. wait for the matching private reflection, with a timeout;
/// 4. on timeout or a lost session, try to reconcile from the account snapshot; if
///    that fails too, report <c>OutcomeUnknown</c> - never a plain rejection.
/// </summary>
internal class ArkTradeData
{
    /// <summary>Max wait for the execution-result reflection.</summary>
    internal static readonly TimeSpan DefaultConfirmationTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Wait for the action REST response. Generous: behind it the dealer processes the queue.</summary>
    internal static readonly TimeSpan DefaultRestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Budget of every best-effort account recovery read.</summary>
    internal static readonly TimeSpan ReconcileTimeout = TimeSpan.FromSeconds(10);

    private readonly ArkSymbolProvider _symbolProvider;
    private readonly ArkOrderProvider _orderProvider;
    private readonly ArkRedisStream _redis;
    private readonly Func<long> _userId;
    private readonly Func<JToken?> _amountUnits;
    private readonly Func<IReadOnlyDictionary<long, decimal>> _openTickets;
    private volatile bool _stopped;
    private int _lost;
    internal const string CloseByHedgePath = "client/trading/close/market/hedge";
    private readonly CancellationTokenSource _cts = new();

    internal ArkTradeData(
        ArkRedisStream redis,
        ArkOrderProvider orderProvider,
        ArkSymbolProvider symbolProvider,
        Func<long> userId,
        Func<JToken?>? amountUnits = null,
        Func<IReadOnlyDictionary<long, decimal>>? openTickets = null,
        ArkServerClock? serverClock = null)
    {
        _redis = redis;
        _orderProvider = orderProvider;
        _symbolProvider = symbolProvider;
        _userId = userId ?? (() => 0);
        _amountUnits = amountUnits ?? (() => null);
        _openTickets = openTickets ?? (() => new Dictionary<long, decimal>());
        Correlator = new ArkTradeCorrelator(null, serverClock);
        if (_redis != null)
            _redis.OnPrivateReflection += OnPrivateReflection;
    }

    internal ArkTradeCorrelator Correlator { get; }
    internal ArkOrderProvider Orders => _orderProvider;

    /// <summary>The synchronized account book, if any.</summary>
    internal ArkAccountBook? Book { get; set; }

    /// <summary>
    /// How long to wait, after an invocation is dealer-held, before failing it. The
    /// dealer either releases it (the execution reflection follows almost at once) or
    /// rejects it without any reflection - the wait only has to cover that handoff.
    /// </summary>
    internal TimeSpan DealerDecisionGrace { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Max wait for the confirming reflection.</summary>
    internal TimeSpan ConfirmationTimeout { get; set; } = DefaultConfirmationTimeout;

    /// <summary>Max wait for the action REST response.</summary>
    internal TimeSpan RestTimeout { get; set; } = DefaultRestTimeout;

    /// <summary>
    /// Recover an outcome we did not hear about by reading the account back - the
    /// reflection can simply be lost when the platform drops. On by default.
    /// </summary>
    internal bool ReconcileOnTimeout { get; set; } = true;

    /// <summary>
    /// A dealer-held request was handled without an execution: the dealer rejected it.
    /// </summary>
    internal event Action<ArkPendingOrder>? DealerRejected;

    /// <summary>Execution reports correlated from the private reflections.</summary>
    internal event Action<ArkFill>? Filled;

    internal void OnPrivateReflection(object? sender, ArkReflection r)
    {
        if (_stopped)
            return;

        // The user id is read on every reflection because the session may change it. The
        // correlator filters reflections by that id.
        foreach (var fill in Correlator.OnReflection(r, _userId()))
        {
            // Each handler failure is logged separately, so one bad subscriber cannot stop the
            // remaining fills from being delivered.
            try
            {
                Filled?.Invoke(fill);
            }
            catch (Exception ex)
            {
                ArkLog.Error("Filled handler failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// The private session died: fail every in-flight order at once instead of letting
    /// it wait out its own confirmation timeout - no reflection will ever arrive for it.
    /// </summary>
    internal void FailPending(string reason)
    {
        ArkLog.Warn("Failing in-flight ARK orders: " + reason);
        // The lost flag is set before the cancel and is never cleared here. Once set, CanReconcile
        // stays false for this instance.
        Interlocked.Exchange(ref _lost, 1);
        Correlator.CancelAll();
    }

    internal void Stop()
    {
        if (_stopped)
            return;

        // The flag is set first, so reflections already on their way are dropped by
        // OnPrivateReflection before the handler is detached.
        _stopped = true;
        if (_redis != null)
            _redis.OnPrivateReflection -= OnPrivateReflection;
        try
        {
            _cts.Cancel();
        }
        catch
        {
            // ignore
        }

        // In-flight waits are cancelled through the correlator. Their catch blocks see _stopped
        // and report "stopped" rather than timed out.
        Correlator.CancelAll();
        Filled = null;
    }

    private decimal FactorFor(Currency c)
        => ArkAmounts.UnitFactor(_amountUnits(), c.amountUnitId);

    internal async Task<ArkTradeResult> OrderSendAsync(
        string symbol,
        double lots,
        bool isBuy,
        CancellationToken ct = default,
        object? tag = null)
    {
        if (_stopped)
            return Fail("ARK trade data stopped");

        if (!_symbolProvider.TryGetByName(symbol, out var c))
            return Fail($"Unknown ARK symbol '{symbol}'");

        var uid = _userId();
        if (uid <= 0)
            return Fail("ARK session has no user id");

        var scale = _orderProvider.AmountScale;
        // LotsToRequest rounds to the provider's amount scale. A tiny lot size can round to 0,
        // which is rejected below.
        var reqLots = ArkAmounts.LotsToRequest(lots, scale);
        if (reqLots <= 0)
            return Fail($"Invalid lot size {lots.ToString(CultureInfo.InvariantCulture)}");

        var factor = FactorFor(c);
        var side = isBuy ? 1 : 2;

        var request = _orderProvider.BuildOpenRequest(c.id, isBuy, reqLots);

        // Register before sending: the reflection may arrive before the REST response.
        var pending = Correlator.RegisterOpen(
            uid,
            c.id,
            side,
            reqLots * factor,
            _openTickets().Keys.ToList(),
            PendingIds(ArkOrderKind.PendingOpen));
        pending.Tag = tag;

        return await ExecuteAsync(pending, x => _orderProvider.SendOpenOrderAsync(request, x), factor, scale, ct)
            .ConfigureAwait(false);
    }

    internal async Task<ArkTradeResult> CloseOrderSendAsync(
        string providerId,
        string symbol,
        double lots,
        bool positionIsBuy,
        CancellationToken ct = default,
        object? tag = null)
    {
        if (_stopped)
            return Fail("ARK trade data stopped");

        if (!ArkFormat.TryParseLong(providerId, out var ticket) || ticket <= 0)
            return Fail($"Invalid ARK ticket id '{providerId}'", providerId);

        if (!_symbolProvider.TryGetByName(symbol, out var c))
            return Fail($"Unknown ARK symbol '{symbol}'", providerId);

        var uid = _userId();
        if (uid <= 0)
            return Fail("ARK session has no user id", providerId);

        var scale = _orderProvider.AmountScale;
        var factor = FactorFor(c);

        // A ticket missing from the local map leaves the prior amount null. Reconciliation then
        // only accepts the ticket disappearing as proof of the close.
        var openAmount = _openTickets().TryGetValue(ticket, out var o) ? (decimal?)o : null;
        decimal reqLots;
        if (lots > 0)
        {
            reqLots = ArkAmounts.LotsToRequest(lots, scale);
        }
        else
        {
            // No lot size given: close the whole ticket.
            var pos = await _orderProvider.FindOpenPositionAsync(ticket, ct).ConfigureAwait(false);
            if (pos == null)
                return Fail($"ARK ticket {ticket} is not open", providerId);

            var open = OpenAmountOf(pos);
            openAmount = open;
            // Closing the whole position converts the server's open amount back to lots at the
            // provider scale, so the close request matches what the server holds.
            reqLots = (decimal)ArkAmounts.ServerToLots(open, factor, scale);
        }

        if (reqLots <= 0)
            return Fail($"Invalid close lot size {lots.ToString(CultureInfo.InvariantCulture)}", providerId);

        var request = _orderProvider.BuildCloseRequest(ticket, c.id, positionIsBuy, reqLots);

        // The server amount is lots multiplied by the instrument's unit factor. For example, 0.5
        // lots with a factor of 100000 gives 50000.
        var pending = Correlator.RegisterClose(uid, ticket, reqLots * factor, openAmount, PendingIds(ArkOrderKind.PendingClose));
        pending.Tag = tag;

        return await ExecuteAsync(pending, x => _orderProvider.SendCloseOrderAsync(request, x), factor, scale, ct, providerId)
            .ConfigureAwait(false);
    }

    /// <summary>Ids of the still-pending hub invocations of a given kind, for serial matching.</summary>
    private List<long> PendingIds(ArkOrderKind kind)
    {
        var book = Book;
        return book?.Orders().Where(o => o.Kind == kind).Select(o => o.OrderId).ToList() ?? [];
    }

    /// <summary>
    /// The account book's still-pending order that in-flight request
    /// <paramref name="p"/> now waits on - a new invocation the dealer is holding for it.
    /// <c>null</c> when none is visible yet.
    /// </summary>
    internal long? FindDealerPending(ArkPendingOrder p)
    {
        var book = Book;
        if (book == null)
            return null;

        var kind = p.Kind == ArkFillKind.Open ? ArkOrderKind.PendingOpen : ArkOrderKind.PendingClose;
        // The only candidates are orders that were not already pending when the request was
        // registered. An open matches by instrument and by amount rounded to 8 decimals. A close
        // matches by its target ticket. The lowest order id wins.
        var match = book.Orders()
            .Where(o => o.Kind == kind && !p.KnownPendingIds.Contains(o.OrderId))
            .Where(o => p.Kind == ArkFillKind.Open
                ? o.CurrencyId == p.CurrencyId && Math.Round(o.OriginalAmount, 8) == p.ServerAmount
                : o.OpenTicketId == p.TicketId)
            .OrderBy(o => o.OrderId)
            .FirstOrDefault();
        return match?.OrderId;
    }

    /// <summary>
    /// The account book reported invocation(s) handled (cancelled/completed): either the
    /// dealer released the hold, or it rejected an invocation it owns in a way that
    /// produces no reflection. Wait the grace - the release reflection may arrive a
    /// moment after the book update - then fail whatever is still unresolved.
    /// </summary>
    internal void OnDealerPendingHandled(IReadOnlyList<long> pendingIds)
    {
        // Empty or null input does nothing, and nothing is scheduled after Stop.
        if (pendingIds == null || pendingIds.Count == 0 || _stopped)
            return;

        _ = Task.Run(async () =>
        {
            try
            {
                // Cancelling _cts ends the grace early, so no dealer rejection is raised after
                // Stop.
                await Task.Delay(DealerDecisionGrace, _cts.Token).ConfigureAwait(false);
                // Only orders still unfilled after the grace are taken. A release reflection
                // arriving within DealerDecisionGrace fills the order and keeps it out of this
                // list.
                foreach (var p in Correlator.TakeUnfilledDealerPending(pendingIds))
                {
                    ArkLog.Warn($"Request #{p.Seq} (dealer-pending {p.DealerPendingId}) was handled without an execution: rejected by the dealer");
                    try
                    {
                        DealerRejected?.Invoke(p);
                    }
                    catch (Exception ex)
                    {
                        ArkLog.Error("DealerRejected handler failed: " + ex.Message);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // stopped during the grace
            }
        });
    }

    private static decimal OpenAmountOf(JToken pos)
        => pos["posOpenAmount"] != null
            ? ArkJson.Dec(pos, "posOpenAmount")
            : ArkJson.Dec(pos, "posAmount") - ArkJson.Dec(pos, "posClosedAmount");

    private async Task<ArkTradeResult> ExecuteAsync(
        ArkPendingOrder pending,
        Func<CancellationToken, Task<ArkOrderReply>> send,
        decimal factor,
        int scale,
        CancellationToken ct,
        string fallbackProviderId = "")
    {
        ArkOrderReply reply;
        // Linked to both the caller and Stop, so stopping aborts a REST call that is still in
        // flight. CancelAfter bounds it by RestTimeout.
        using (var rest = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token))
        {
            rest.CancelAfter(RestTimeout);
            try
            {
                reply = await send(rest.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any exception here, a timeout included, is turned into a reply with
                // TransportFailed set. Everything after this point treats the outcome as possibly
                // executed.
                reply = new ArkOrderReply
                {
                    TransportFailed = true,
                    RejectReason = "ARK request failed: " + ex.Message
                };
            }
        }

        if (!reply.Accepted)
        {
            // A transport failure is not a rejection: the request may have reached the server.
            // Never report it as Success=false without OutcomeUnknown.
            if (reply.TransportFailed)
            {
                // The request may still have been dealt with on a response we did not
                // receive.
                if (pending.IsFilled)
                    return Filled_(pending.Fill!, reply, factor, scale, pending.Seq);

                // Read the account back; failing that, a request the dealer now holds
                // is reported as pending.
                if (CanReconcile(ct))
                {
                    var (fill, suffix) = await ReconcileAsync(pending, ct).ConfigureAwait(false);
                    if (fill != null)
                        return Filled_(fill, reply, factor, scale, pending.Seq);

                    var heldBy = FindDealerPending(pending);
                    // Abandoning with the held id lets the correlator keep the order tied to that
                    // dealer invocation. OnDealerPendingHandled can then fail it later through
                    // TakeUnfilledDealerPending.
                    if (!Correlator.TryAbandon(pending, heldBy))
                        // A reflection won the race against the reconciliation read.
                        return Filled_(pending.Fill!, reply, factor, scale, pending.Seq);

                    if (heldBy is { } onHold)
                        return PendingResult(pending, onHold, fallbackProviderId, reply);

                    return Fail(reply.RejectReason + " - execution outcome unknown" + suffix,
                                fallbackProviderId, reply, pending.Seq, unknown: true);
                }

                // Reconciliation impossible: the outcome is genuinely unknown - report it
                // as such, never as a rejection the caller may wrongly trust.
                if (Correlator.TryAbandon(pending))
                    return Fail(reply.RejectReason + " - execution outcome unknown",
                                fallbackProviderId, reply, pending.Seq, unknown: true);

                return Filled_(pending.Fill!, reply, factor, scale, pending.Seq);
            }

            // A definite REST rejection can still lose to a reflection that already arrived.
            // TryReject fails in that case, and the fill is reported instead.
            if (Correlator.TryReject(pending))
                return Fail(reply.RejectReason, fallbackProviderId, reply, pending.Seq);

            // The correlator already filled the order: report the fill instead.
            ArkLog.Warn($"Request #{pending.Seq}: REST said '{reply.RejectReason}' but the fill was reflected; reporting the fill.");
            return Filled_(pending.Fill!, reply, factor, scale, pending.Seq);
        }

        // Accepted: the REST result reports a request, not an execution. Wait for the
        // execution reflection.
        using var confirm = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        confirm.CancelAfter(ConfirmationTimeout);
        try
        {
            // Waits on the correlator's task, not on the REST call: a fill that was reflected
            // before the REST reply arrived has already completed this task, so the await returns
            // at once.
            var fill = await pending.Task.WaitAsync(confirm.Token).ConfigureAwait(false);
            return Filled_(fill, reply, factor, scale, pending.Seq);
        }
        catch when (pending.IsFilled)
        {
            return Filled_(pending.Fill!, reply, factor, scale, pending.Seq);
        }
        catch
        {
            // A genuine timeout (not our caller fooling us) means a dealer-held
            // invocation is plausible: once reconciliation has had its chance, look
            // for the held order.
            var sessionLost = pending.Task.IsCanceled && !confirm.IsCancellationRequested;
            // Only a plain timeout counts as "timed out". Cancellation by the caller, by Stop or
            // by a lost session gets no reconciliation and no dealer-hold lookup.
            var timedOut = !sessionLost && !_stopped && !ct.IsCancellationRequested;

            var suffix = string.Empty;
            if (timedOut && CanReconcile(ct))
            {
                var (fill, s) = await ReconcileAsync(pending, ct).ConfigureAwait(false);
                suffix = s;
                if (fill != null)
                    return Filled_(fill, reply, factor, scale, pending.Seq);
            }

            // The held-order reference is looked up only after a genuine timeout. A cancelled
            // request is reported without one.
            long? heldBy = timedOut ? FindDealerPending(pending) : null;
            // TryAbandon returning false means a reflection completed the order between the
            // timeout and now. The fill then wins over any held or unknown result.
            if (!Correlator.TryAbandon(pending, heldBy))
                return Filled_(pending.Fill!, reply, factor, scale, pending.Seq);

            if (heldBy is { } id)
                return PendingResult(pending, id, fallbackProviderId, reply);

            var what = _stopped ? "ARK session stopped before the execution was confirmed" :
                       ct.IsCancellationRequested ? "Cancelled before the execution was confirmed" :
                       sessionLost ? "ARK session lost before the execution was confirmed" :
                       $"No ARK execution confirmation within {(int)ConfirmationTimeout.TotalMilliseconds} ms";
            var server = reply.Rows.Count > 0
                ? " (server: " + string.Join("; ", reply.Rows.Select(r => r.Message)) + ")"
                : string.Empty;
            ArkLog.Warn($"Request #{pending.Seq}: {what}{server}{suffix}");
            return Fail(what + server + suffix, fallbackProviderId, reply, pending.Seq, unknown: true);
        }
    }

    /// <summary>Reconciliation preconditions: enabled, not stopped/cancelled, and the private session alive.</summary>
    private bool CanReconcile(CancellationToken ct)
        => ReconcileOnTimeout && !_stopped && !ct.IsCancellationRequested && Volatile.Read(ref _lost) == 0;

    /// <summary>
    /// Last-chance read of the account: a position that is there / gone matching the
    /// pending order means the reflection was lost and the execution did happen. Bounded
    /// by its own budget.
    /// </summary>
    internal async Task<(ArkFill? Fill, string Suffix)> ReconcileAsync(
        ArkPendingOrder pending, CancellationToken ct)
    {
        try
        {
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
            budget.CancelAfter(ReconcileTimeout);

            var token = budget.Token;
            var positions = await _orderProvider.GetOpenPositionsAsync(token).ConfigureAwait(false);
            // Checked after the await: a reflection may have filled the order while the snapshot
            // was being read. Its fill takes precedence over anything derived from the snapshot.
            if (pending.IsFilled)
                return (pending.Fill, string.Empty);

            if (positions == null)
                return (null, " (account re-read failed)");

            if (pending.Kind == ArkFillKind.Open)
            {
                // An open is matched by elimination against tickets already reported. That only
                // works if the book has caught up, so it is skipped while the book is
                // unsynchronized.
                if (Book != null && !Book.IsSynchronized)
                    return (null, " (account not synchronized; open positions not reconciled)");

                // No ticket identifies this request. So find the opening position that
                // the reflections missed - one not reported yet and matching the
                // request - and let TryCompleteReconciled dedup and promote it.
                foreach (var fill in positions.OfType<JObject>()
                             .Select(p => new ArkFill
                             {
                                 Kind = ArkFillKind.Open,
                                 UserId = pending.UserId,
                                 TicketId = ArkJson.Long(p, "ticketID", "ticketId"),
                                 CurrencyId = ArkJson.Long(p, "posCurrencyId"),
                                 PosType = (int)ArkJson.Long(p, "posType"),
                                 ServerAmount = ArkJson.Dec(p, "posAmount"),
                                 Price = ArkJson.Dec(p, "posPrice"),
                                 Commission = ArkJson.Dec(p, "openCommission"),
                                 Comment = ArkJson.Str(p, "posComment"),
                                 ServerTime = ArkJson.Str(p, "posDate"),
                                 ReceivedUtc = DateTime.UtcNow,
                                 Reconciled = true
                             })
                             .Where(f => f.TicketId > 0
                                         && !Correlator.IsReported(ArkFillKind.Open, f.TicketId)
                                         && Correlator.IsCandidate(pending, f))
                             .OrderBy(f => f.ServerTime, StringComparer.Ordinal)
                             .ThenBy(f => f.TicketId))
                {
                    // TryCompleteReconciled can return null if the fill is already claimed or the
                    // order completed meanwhile. The loop then moves on to the next candidate.
                    var result = Correlator.TryCompleteReconciled(pending, fill);
                    if (result != null)
                    {
                        ArkLog.Warn($"Request #{pending.Seq}: no reflection, but the account shows the execution: {result}");
                        return (result, string.Empty);
                    }
                }

                return (null, " (not found in open positions)");
            }

            // A close is identified by its target ticket: the position gone from the
            // snapshot, or its open amount down by the requested amount.
            var mine = positions.OfType<JObject>()
                .FirstOrDefault(p => ArkJson.Long(p, "ticketID", "ticketId") == pending.TicketId);
            // A ticket missing from the snapshot counts as having an open amount of 0, meaning
            // fully closed.
            var nowOpen = mine is not null ? OpenAmountOf(mine) : 0;

            // With a known prior amount, the close is assumed to have happened once the amount has
            // dropped by at least the requested size. For example, 1.0 open before and 0.4
            // requested means nowOpen must be at most 0.6. Without a known prior amount, only the
            // ticket's disappearance counts.
            if (pending.KnownOpenAmount is { } before
                    ? nowOpen <= before - pending.ServerAmount
                    : mine is null)
            {
                // The history is queried in server time, from a minute before the
                // request, less the clock skew.
                var history = await _orderProvider
                    .GetHistoryAsync(pending.CreatedUtc - Correlator.ClockSkew - TimeSpan.FromMinutes(1)
                                     + (Correlator.ServerClock?.Offset ?? TimeSpan.Zero), token)
                    .ConfigureAwait(false);
                if (pending.IsFilled)
                    return (pending.Fill, string.Empty);

                foreach (var fill in (history ?? new JArray()).OfType<JObject>()
                             .Where(h => ArkJson.Long(h, "historyType") == 2
                                         && ArkJson.Long(h, "openPositionId") == pending.TicketId)
                             .Select(h => new ArkFill
                             {
                                 Kind = pending.Kind == ArkFillKind.CloseByHedge ? ArkFillKind.CloseByHedge : ArkFillKind.Close,
                                 UserId = pending.UserId,
                                 TicketId = pending.TicketId,
                                 CloseTicketId = ArkJson.Long(h, "id"),
                                 CurrencyId = ArkJson.Long(h, "currencyId"),
                                 ServerAmount = ArkJson.Dec(h, "closeAmount"),
                                 RemainingServerAmount = nowOpen,
                                 Price = ArkJson.Dec(h, "closePrice"),
                                 Commission = ArkJson.Dec(h, "commission"),
                                 Profit = ArkJson.Dec(h, "closeProfit"),
                                 Comment = ArkJson.Str(h, "comment"),
                                 ServerTime = ArkJson.Str(h, "dateTime"),
                                 ReceivedUtc = DateTime.UtcNow,
                                 Reconciled = true
                             })
                             .Where(f => f.CloseTicketId > 0
                                         && !Correlator.IsReported(ArkFillKind.Close, f.CloseTicketId)
                                         && Correlator.IsCandidate(pending, f))
                             .OrderBy(f => f.ServerAmount != pending.ServerAmount ? 1 : 0)
                             .ThenBy(f => f.ServerTime, StringComparer.Ordinal))
                {
                    var result = Correlator.TryCompleteReconciled(pending, fill);
                    if (result != null)
                    {
                        ArkLog.Warn($"Request #{pending.Seq}: no reflection, but the history shows the close: {result}");
                        return (result, string.Empty);
                    }
                }

                return (null, " (the ticket's open amount dropped, but no close was found in the history)");
            }

            return (null, " (ticket open amount unchanged)");
        }
        catch (Exception ex)
        {
            if (pending.IsFilled)
                return (pending.Fill, string.Empty);
            ArkLog.Warn($"Request #{pending.Seq}: reconciliation failed: {ex.Message}");
            return (null, " (account re-read failed)");
        }
    }

    /// <summary>
    /// Build the "held by the dealer" result. It is neither a plain rejection nor a
    /// confirmed fill: the action is legitimate and will be handled, but this request
    /// owns no order of its own - the execution is reported when the dealer handles it.
    /// </summary>
    private ArkTradeResult PendingResult(ArkPendingOrder pending, long heldBy, string providerId, ArkOrderReply? reply)
    {
        var message = $"Held by the ARK dealer (pending request {heldBy}); the execution will be reported when the dealer handles it";
        ArkLog.Warn($"Request #{pending.Seq}: {message}");
        return new ArkTradeResult
        {
            Success = false,
            Pending = true,
            DealerPendingId = heldBy,
            OutcomeUnknown = true,
            Message = message,
            ProviderId = providerId ?? string.Empty,
            Reply = reply,
            RequestId = pending.Seq
        };
    }

    /// <summary>Close two tickets against each other in one request.</summary>
    internal async Task<ArkHedgeResult> CloseByHedgeAsync(
        string providerId1,
        string providerId2,
        string symbol,
        double lots,
        CancellationToken ct = default,
        object? tag = null)
    {
        ArkHedgeResult HedgeFail(string message, ArkWorkingOrderReply? failReply = null, bool unknown = false)
            => new()
            {
                Success = false,
                Message = message,
                Reply = failReply,
                RequestedLots = lots,
                OutcomeUnknown = unknown
            };

        if (_stopped)
            return HedgeFail("ARK trade data stopped");

        if (!ArkFormat.TryParseLong(providerId1, out var t1) || t1 <= 0)
            return HedgeFail($"Invalid ARK ticket id '{providerId1}'");

        if (!ArkFormat.TryParseLong(providerId2, out var t2) || t2 <= 0)
            return HedgeFail($"Invalid ARK ticket id '{providerId2}'");

        if (t1 == t2)
            return HedgeFail("Close by hedge needs two different tickets");

        var uid = _userId();
        if (uid <= 0)
            return HedgeFail("ARK session has no user id");

        var open = _openTickets();
        var open1 = open.TryGetValue(t1, out var o1) ? (decimal?)o1 : null;
        var open2 = open.TryGetValue(t2, out var o2) ? (decimal?)o2 : null;

        if (!_symbolProvider.TryGetByName(symbol ?? string.Empty, out var c))
        {
            // The EA may not pass the symbol: resolve the local leg's instrument.
            if (Book is { } b && b.TryGetPosition(t1, out var pos) && _symbolProvider.TryGet(pos.CurrencyId, out var pc))
                c = pc;
            else
                return HedgeFail($"Unknown ARK symbol '{symbol}'");
        }

        var scale = _orderProvider.AmountScale;
        var factor = FactorFor(c);

        decimal reqLots;
        if (lots > 0)
        {
            reqLots = ArkAmounts.LotsToRequest(lots, scale);
        }
        else
        {
            // No lot size: equalize the two legs - close the smaller one completely.
            if (open1 == null || open2 == null)
                return HedgeFail($"ARK tickets {t1}/{t2} are not both open");

            // Without a lot size, the smaller leg is closed entirely. For example, open amounts of
            // 0.7 and 1.0 close 0.7 of each.
            reqLots = (decimal)ArkAmounts.ServerToLots(Math.Min(open1.Value, open2.Value), factor, scale);
        }

        if (reqLots <= 0)
            return HedgeFail($"Invalid close lot size {lots.ToString(CultureInfo.InvariantCulture)}");

        var req = new ArkCloseMarketByHedgeModel
        {
            MultiCloseMarketHedgeForm =
            {
                new ArkMultiCloseByHedge
                {
                    OpenTicketId1 = t1,
                    OpenTicketId2 = t2,
                    CloseAmount = reqLots,
                    CloseComment = "Close By Hedge"
                }
            }
        };

        // Both tickets must each get their execution reflection.
        var p1 = Correlator.RegisterCloseByHedge(uid, t1, reqLots * factor, open1);
        var p2 = Correlator.RegisterCloseByHedge(uid, t2, reqLots * factor, open2);
        p1.Tag = tag;
        p2.Tag = tag;

        ArkWorkingOrderReply reply;
        using (var rest = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token))
        {
            rest.CancelAfter(RestTimeout);
            try
            {
                var json = JsonConvert.SerializeObject(req);
                var resp = await _orderProvider.Session.Rest
                    .PostAsync("trading", CloseByHedgePath, json, rest.Token)
                    .ConfigureAwait(false);
                reply = ArkWorkingOrderReply.Parse(resp, rowsAreFailures: true);
            }
            catch (Exception ex)
            {
                reply = new ArkWorkingOrderReply
                {
                    TransportFailed = true,
                    RejectReason = "ARK request failed: " + ex.Message
                };
            }
        }

        ArkLog.Info($"Close by hedge {t1}/{t2} amount {reqLots.ToString(CultureInfo.InvariantCulture)} -> {reply}");

        if (!reply.Accepted && !reply.TransportFailed)
        {
            // Both legs are always attempted: the second TryReject must run even if the first
            // fails, so no short-circuit is used.
            var r1 = Correlator.TryReject(p1);
            var r2 = Correlator.TryReject(p2);
            if (r1 && r2)
                return HedgeFail(reply.RejectReason, reply);

            // Partially handled: wait the legs out with whatever arrives.
            ArkLog.Warn($"Close by hedge {t1}/{t2}: REST said '{reply.RejectReason}' but a fill was reflected; waiting for both legs.");
        }

        // A transport failure also falls through to here. Each leg waits, reconciles and is
        // reported on its own.
        var legs = new[]
        {
            WaitLegAsync(p1, reply, factor, scale, ct, providerId1),
            WaitLegAsync(p2, reply, factor, scale, ct, providerId2)
        };
        var results = await Task.WhenAll(legs).ConfigureAwait(false);

        // The hedge succeeds only if both legs filled. It is marked unknown if either leg's
        // outcome is unknown.
        var ok = results[0].Success && results[1].Success;
        return new ArkHedgeResult
        {
            Success = ok,
            Message = ok ? string.Empty : string.Join("; ", results.Where(l => !l.Success).Select(l => $"ticket {l.ProviderId}: {l.Message}")),
            Reply = reply,
            Leg1 = results[0],
            Leg2 = results[1],
            RequestedLots = (double)reqLots,
            OutcomeUnknown = results.Any(l => l.OutcomeUnknown)
        };
    }

    /// <summary>Wait one leg of a hedge pair and convert it to a result.</summary>
    private async Task<ArkTradeResult> WaitLegAsync(
        ArkPendingOrder pending,
        ArkWorkingOrderReply hedgeReply,
        decimal factor,
        int scale,
        CancellationToken ct,
        string providerId)
    {
        var reply = new ArkOrderReply
        {
            HttpCode = hedgeReply.HttpCode,
            TransportFailed = hedgeReply.TransportFailed,
            Accepted = hedgeReply.Accepted,
            Message = hedgeReply.Message,
            ErrorCode = hedgeReply.ErrorCode,
            RejectReason = hedgeReply.RejectReason
        };

        if (pending.IsFilled)
            return Filled_(pending.Fill!, reply, factor, scale, pending.Seq);

        using var confirm = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        confirm.CancelAfter(ConfirmationTimeout);
        try
        {
            var fill = await pending.Task.WaitAsync(confirm.Token).ConfigureAwait(false);
            return Filled_(fill, reply, factor, scale, pending.Seq);
        }
        catch when (pending.IsFilled)
        {
            return Filled_(pending.Fill!, reply, factor, scale, pending.Seq);
        }
        catch
        {
            // A "genuine" timeout is the same test as in ExecuteAsync: not stopped, not cancelled
            // by the caller, and not cancelled by a lost session.
            var genuine = !_stopped && !ct.IsCancellationRequested
                && !(pending.Task.IsCanceled && !confirm.IsCancellationRequested);

            var suffix = string.Empty;
            if (genuine && CanReconcile(ct))
            {
                var (fill, s) = await ReconcileAsync(pending, ct).ConfigureAwait(false);
                suffix = s;
                if (fill != null)
                    return Filled_(fill, reply, factor, scale, pending.Seq);
            }

            // A hedge leg only ever queues, never a dealer hold, so no held-order
            // reference is taken here.
            if (!Correlator.TryAbandon(pending))
                return Filled_(pending.Fill!, reply, factor, scale, pending.Seq);

            var what = hedgeReply.TransportFailed
                ? hedgeReply.RejectReason + " - execution outcome unknown"
                : _stopped ? "ARK session stopped before the execution was confirmed" :
                  $"No ARK close-by-hedge confirmation within {(int)ConfirmationTimeout.TotalMilliseconds} ms";

            return Fail(what + suffix, providerId, reply, pending.Seq, unknown: true);
        }
    }

    private static ArkTradeResult Filled_(ArkFill fill, ArkOrderReply reply, decimal factor, int scale, long seq)
    {
        // A fill only counts as success when TradeExecutionResult accepts its ticket id and price.
        // A reconciled row without a ticket or price is reported as a failure carrying the fill.
        var price = (double)fill.Price;
        var ticketId = fill.TicketId > 0 ? fill.TicketId.ToString(CultureInfo.InvariantCulture) : string.Empty;
        var ok = TradeExecutionResult.IsFilled(ticketId, price);
        return new ArkTradeResult
        {
            Success = ok,
            Message = ok ? string.Empty : TradeExecutionResult.NoFillPriceMessage(fill.ToString(), ticketId),
            ProviderId = ticketId,
            Fill = fill,
            Reply = reply,
            Price = price,
            FilledLots = ArkAmounts.ServerToLots(fill.ServerAmount, factor, scale),
            RemainingLots = fill.RemainingServerAmount is { } r ? ArkAmounts.ServerToLots(r, factor, scale) : null,
            RequestId = seq
        };
    }

    private static ArkTradeResult Fail(string message, string? providerId = null, ArkOrderReply? reply = null, long seq = 0, bool unknown = false)
        => new()
        {
            Success = false,
            Message = message,
            ErrorCode = reply?.ErrorCode,
            ProviderId = providerId ?? string.Empty,
            Reply = reply,
            RequestId = seq,
            OutcomeUnknown = unknown
        };
}
