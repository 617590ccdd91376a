using Newtonsoft.Json.Linq;

namespace MELRORO.Ark
{
    /// <summary>
    /// Correlates trade requests with their execution confirmations (trade reflections), at most one fill per request.
    /// An opening is matched by account + instrument + side + volume, excluding the tickets known before the send;
    /// a close is matched by the ticket of the closed position. Every ticket is reported once. All state changes are under _gate.
    /// </summary>
    internal sealed class ArkTradeCorrelator
    {
        internal static readonly TimeSpan DefaultTombstoneTtl = TimeSpan.FromMinutes(5);
        internal static readonly TimeSpan DefaultDealerPendingTtl = TimeSpan.FromMinutes(30);
        internal static readonly TimeSpan DefaultClockSkew = TimeSpan.FromSeconds(10);
        internal static readonly TimeSpan ImplausibleAge = TimeSpan.FromMinutes(10);

        private readonly Func<DateTime> _clock;
        private readonly object _gate = new();
        /// <summary>
        /// Requests are kept in one list, including abandoned tombstones that wait for a late
        /// confirmation; a filled request is removed from it.
        /// </summary>
        private readonly List<ArkPendingOrder> _pending = new();
        /// <summary>
        /// Both maps live for TombstoneTtl after reporting, so a repeat of the same ticket within 5
        /// minutes is skipped and a later one is treated as new.
        /// </summary>
        private readonly Dictionary<long, DateTime> _reportedOpenTickets = new(); // ticketId → when reported (tombstone)
        private readonly Dictionary<long, DateTime> _reportedCloseTickets = new(); // close ticketId → when reported (tombstone)
        private long _seq;

        /// <summary>Lifetimes of an abandoned request (tombstone) and of an abandoned request that holds a dealer pending id.</summary>
        internal TimeSpan TombstoneTtl { get; set; } = DefaultTombstoneTtl;
        internal TimeSpan DealerPendingTtl { get; set; } = DefaultDealerPendingTtl;

        /// <summary>Tolerance for a fill time that lies before the request time (clock skew).</summary>
        internal TimeSpan ClockSkew { get; set; } = DefaultClockSkew;

        /// <summary>Enables the server time guard on fills.</summary>
        internal bool CheckFillTime { get; set; } = true;

        internal ArkServerClock ServerClock { get; set; }

        /// <summary>Raised when a confirmation arrives for a request that was already abandoned (timeout/failure) — a late execution.</summary>
        internal event Action<ArkPendingOrder, ArkFill> LateFill;

        /// <summary>Raised for a reflection of our user that matched no request.</summary>
        internal event Action<ArkFill> UnmatchedFill;

        internal ArkTradeCorrelator(Func<DateTime> clock = null, ArkServerClock serverClock = null)
        {
            // Injectable clock so that TTLs and fill-time checks can be driven in tests.
            _clock = clock ?? (() => DateTime.UtcNow);
            // A zero offset is the default until reflections feed the clock through Observe.
            ServerClock = serverClock ?? new ArkServerClock(TimeSpan.Zero);
        }

        // ---------------------------------------------------------------------
        // Trade requests.
        // ---------------------------------------------------------------------

        /// <summary>Active (live) requests awaiting confirmation.</summary>
        internal int PendingCount { get { lock (_gate) return _pending.Count(p => !p.AbandonedUtc.HasValue); } }

        /// <summary>Abandoned tombstones awaiting a late confirmation.</summary>
        internal int TombstoneCount { get { lock (_gate) return _pending.Count(p => p.AbandonedUtc.HasValue); } }

        /// <summary>Registers an opening request. knownTickets — the account's tickets before the send: a fill with one of them
        /// does not confirm this request. knownPendingIds — the dealer pending ids of the account before the send.</summary>
        internal ArkPendingOrder RegisterOpen(long userId, long currencyId, int posType, decimal serverAmount,
            IReadOnlyCollection<long> knownTickets = null, IReadOnlyCollection<long> knownPendingIds = null)
            => Register(ArkFillKind.Open, userId, currencyId, posType, serverAmount,
                ticketId: 0, knownTickets, knownOpenAmount: null, knownPendingIds: knownPendingIds);

        /// <summary>Registers a close of the ticket openTicketId. knownOpenAmount — the position volume before the close.</summary>
        internal ArkPendingOrder RegisterClose(long userId, long openTicketId, decimal serverAmount,
            decimal? knownOpenAmount = null, IReadOnlyCollection<long> knownPendingIds = null)
            => Register(ArkFillKind.Close, userId, 0, 0, serverAmount,
                ticketId: openTicketId, knownTickets: null, knownOpenAmount: knownOpenAmount, knownPendingIds: knownPendingIds);

        /// <summary>Registers the close-by leg of a hedge on the ticket openTicketId.</summary>
        internal ArkPendingOrder RegisterCloseByHedge(long userId, long openTicketId, decimal serverAmount,
            decimal? knownOpenAmount = null)
            => Register(ArkFillKind.CloseByHedge, userId, 0, 0, serverAmount,
                ticketId: openTicketId, knownTickets: null, knownOpenAmount: knownOpenAmount, knownPendingIds: null);

        private ArkPendingOrder Register(ArkFillKind kind, long userId, long currencyId, int posType, decimal serverAmount,
            long ticketId, IReadOnlyCollection<long> knownTickets, decimal? knownOpenAmount,
            IReadOnlyCollection<long> knownPendingIds)
        {
            lock (_gate)
            {
                // Purging on each registration keeps tombstones and reported tickets from growing
                // without bound when no reflections arrive.
                PurgeLocked();
                var known = knownTickets == null
                    ? new HashSet<long>()
                    : new HashSet<long>(knownTickets);
                // Reported open tickets are copied into this request's own set, so a ticket stays
                // excluded for it even after the global tombstone expires.
                if (kind == ArkFillKind.Open)
                {
                    // tickets already reported cannot confirm a new opening.
                    known.UnionWith(_reportedOpenTickets.Keys);
                }

                // The amount is rounded to 8 decimals here and in matching, so 1.000000001 and 1.0
                // compare equal.
                var order = new ArkPendingOrder(
                    ++_seq, kind, userId, currencyId, posType, Norm(serverAmount), ticketId,
                    _clock(), known, knownOpenAmount, knownPendingIds);
                // _pending is appended in Seq order — the earliest request has the lowest index.
                _pending.Add(order);
                return order;
            }
        }

        /// <summary>Removes a request that the server has rejected and cancels its waiter. Returns false if the request was already filled.</summary>
        internal bool TryReject(ArkPendingOrder order)
        {
            lock (_gate)
            {
                // A fill that raced ahead of the rejection wins; the caller must then use
                // order.Fill instead.
                if (order.IsFilled) return false;
                _pending.Remove(order);
                order.Completion.TrySetCanceled();
                return true;
            }
        }

        /// <summary>Abandons a request (timeout/failure): its waiter is cancelled, but it stays as a tombstone so that a late
        /// confirmation is still recognized. dealerPendingId, if given, is kept on the request. Returns false if the request was already filled.</summary>
        internal bool TryAbandon(ArkPendingOrder order, long? dealerPendingId = null)
        {
            lock (_gate)
            {
                if (order.IsFilled) return false;
                // ??= keeps the first abandon time, so a repeated abandon does not extend the
                // tombstone lifetime.
                order.AbandonedUtc ??= _clock();
                // With a dealer pending id the tombstone lives for DealerPendingTtl (30 min)
                // instead of TombstoneTtl.
                if (dealerPendingId.HasValue) order.DealerPendingId = dealerPendingId;
                // remains in _pending as a tombstone for a late confirmation.
                order.Completion.TrySetCanceled();
                return true;
            }
        }

        /// <summary>Cancels all requests (shutdown) so that no caller keeps waiting.</summary>
        internal void CancelAll()
        {
            List<ArkPendingOrder> cancelled;
            lock (_gate)
            {
                cancelled = _pending.ToList();
                _pending.Clear();
            }
            // Waiters are cancelled outside the lock, so continuations that run synchronously
            // cannot re-enter under _gate.
            foreach (ArkPendingOrder p in cancelled) p.Completion.TrySetCanceled();
        }

        /// <summary>Takes out the unfilled requests whose dealer pending id is in pendingIds.</summary>
        internal List<ArkPendingOrder> TakeUnfilledDealerPending(IEnumerable<long> pendingIds)
        {
            // A null pendingIds is the same as an empty set, so nothing is taken.
            HashSet<long> ids = new(pendingIds ?? []);
            lock (_gate)
            {
                // Abandoned tombstones are included as long as they are unfilled and hold a
                // matching dealer pending id.
                List<ArkPendingOrder> taken = _pending
                    .Where(p => p.DealerPendingId is long dp && ids.Contains(dp) && !p.IsFilled)
                    .ToList();
                foreach (ArkPendingOrder p in taken) _pending.Remove(p);
                return taken;
            }
        }

        /// <summary>Whether the reflection of the ticket has already been reported.</summary>
        internal bool IsReported(ArkFillKind kind, long ticket)
        {
            lock (_gate) return kind == ArkFillKind.Open
                ? _reportedOpenTickets.ContainsKey(ticket)
                : _reportedCloseTickets.ContainsKey(ticket);
        }

        /// <summary>Completes a live request with a fill found by reconciliation and marks the ticket reported.
        /// Returns the existing fill if the request was already filled; null if the request is no longer live or the ticket was already reported.</summary>
        internal ArkFill TryCompleteReconciled(ArkPendingOrder order, ArkFill fill)
        {
            lock (_gate)
            {
                // Filled first: a reflection that completed the request beforehand takes priority
                // over the reconciled fill.
                if (order.IsFilled) return order.Fill;
                // Abandoned requests are not completed by reconciliation; their waiter is already
                // cancelled.
                if (!_pending.Contains(order) || order.AbandonedUtc.HasValue) return null;
                // A close with CloseTicketId 0 has no key, so it cannot be detected as a
                // duplicate.
                if (fill.IsOpen
                        ? _reportedOpenTickets.ContainsKey(fill.TicketId)
                        : fill.CloseTicketId > 0 && _reportedCloseTickets.ContainsKey(fill.CloseTicketId))
                {
                    return null;
                }
                MarkReportedLocked(fill);
                _pending.Remove(order);
                order.Completion.TrySetResult(fill);
                return fill;
            }
        }

        /// <summary>Diagnostics/tests: does the fill match the request right now.</summary>
        internal bool IsCandidate(ArkPendingOrder p, ArkFill fill)
        {
            lock (_gate) return MatchesLocked(p, fill);
        }

        // ---------------------------------------------------------------------
        // Correlation of reflection events.
        // ---------------------------------------------------------------------

        /// <summary>Handles a trade reflection (41/42/43): extracts the fills, skips those of other users, reports each ticket
        /// once, completes the matching request and raises LateFill for an abandoned request or UnmatchedFill when nothing matched.
        /// Returns the fills of our user.</summary>
        internal IReadOnlyList<ArkFill> OnReflection(ArkReflection r, long ourUserId)
        {
            // All fills of one reflection share one received time, which the server clock uses.
            var fills = ToFills(r, _clock());
            if (fills.Count == 0) return fills;

            var reported = new List<ArkFill>();
            foreach (ArkFill fill in fills)
            {
                // A zero or negative ourUserId rejects every fill; a zero AffectedId or UserId in
                // the data counts as unknown and does not exclude a fill.
                if (ourUserId <= 0 || r.AffectedId > 0 && r.AffectedId != ourUserId
                    || fill.UserId > 0 && fill.UserId != ourUserId)
                {
                    // Trades of other users are not our confirmations.
                    ArkLog.Warn($"Ignored trade reflection {r.Token} for foreign user (affected={r.AffectedId}, data.userId={fill.UserId}, ours={ourUserId})");
                    continue;
                }
                reported.Add(fill);
                // Only 41 and 42 feed the clock; 43 fills carry a date per leg and are not
                // observed.
                if (fill.Token == ArkReflectionTokens.NewMarket || fill.Token == ArkReflectionTokens.CloseMarket)
                {
                    // The reflection time feeds the server clock.
                    ServerClock?.Observe(fill.ServerTime, fill.ReceivedUtc);
                }
                bool isReported;
                ArkPendingOrder match;
                lock (_gate)
                {
                    // The duplicate check, the match and the reporting happen under one lock, so
                    // two concurrent reflections of one ticket cannot both complete a request.
                    isReported = fill.IsOpen
                        ? _reportedOpenTickets.ContainsKey(fill.TicketId)
                        : fill.CloseTicketId > 0 && _reportedCloseTickets.ContainsKey(fill.CloseTicketId);
                    match = isReported ? null : FindLocked(fill, ourUserId);
                    if (!isReported)
                    {
                        // Reported even when nothing matched, so a repeat of an unmatched fill is
                        // not raised as unmatched again.
                        MarkReportedLocked(fill);
                    }
                    if (match != null)
                    {
                        _pending.Remove(match);
                        // The waiter of an abandoned request is already cancelled.
                        if (!match.AbandonedUtc.HasValue) match.Completion.TrySetResult(fill);
                    }
                }

                // Events and logging run outside the lock, so handlers can call back into the
                // correlator.
                if (isReported)
                {
                    ArkLog.Info($"Trade reflection already reported: {fill}");
                    continue;
                }
                if (match == null)
                {
                    ArkLog.Warn($"Trade reflection matched no request: {fill}");
                    SafeInvoke(() => UnmatchedFill?.Invoke(fill));
                }
                else if (match.AbandonedUtc.HasValue)
                {
                    ArkLog.Warn($"Late confirmation for timed-out request #{match.Seq}: {fill}");
                    SafeInvoke(() => LateFill?.Invoke(match, fill));
                }
            }

            return reported;
        }

        private ArkPendingOrder FindLocked(ArkFill fill, long ourUserId)
        {
            ArkPendingOrder best = null;
            foreach (ArkPendingOrder p in _pending)
            {
                if (p.UserId != ourUserId || !MatchesLocked(p, fill)) continue;
                // A strict < keeps the first of equal ranks; since _pending is in Seq order, that
                // is the earliest request.
                if (best == null || Rank(p, fill) < Rank(best, fill))
                {
                    best = p;
                }
            }
            return best;
        }

        /// <summary>Lower is better: a live request beats an abandoned tombstone; for a close, a request of the same kind
        /// and with the same volume ranks higher. On equal rank the earliest request wins.</summary>
        private static int Rank(ArkPendingOrder p, ArkFill fill)
        {
            // Tombstone penalty 10 exceeds the largest kind and volume penalty (3), so any live
            // match beats any tombstone.
            int rank = p.AbandonedUtc.HasValue ? 10 : 0;
            // Example for a close fill: a live Close of the same volume ranks 0, a live
            // CloseByHedge with another volume ranks 3.
            if (!fill.IsOpen && p.Kind != fill.Kind) rank += 2;
            if (!fill.IsOpen && p.ServerAmount != Norm(fill.ServerAmount)) rank++;
            return rank;
        }

        private bool MatchesLocked(ArkPendingOrder p, ArkFill fill)
        {
            if (fill.IsOpen)
            {
                if (p.Kind != ArkFillKind.Open) return false;
                if (p.CurrencyId != fill.CurrencyId || p.PosType != fill.PosType
                    || p.ServerAmount != Norm(fill.ServerAmount)) return false;
                // Ticket 0 matches only if 0 was in the known set.
                if (p.KnownTickets.Contains(fill.TicketId)) return false;
            }
            else
            {
                // A close is matched by ticket alone; volume only affects the rank, since partial
                // closes may differ in size.
                if (p.TicketId != fill.TicketId) return false;
                if (p.Kind == ArkFillKind.Open) return false;
                // A plain Close request accepts a hedge-leg fill, but a hedge request accepts only
                // a hedge fill.
                if (p.Kind == ArkFillKind.CloseByHedge && fill.Kind != ArkFillKind.CloseByHedge) return false;
            }
            return TimeOk(p, fill);
        }

        /// <summary>Rejects a fill whose server time lies before the request time minus ClockSkew. A reconciled fill older
        /// than ImplausibleAge is rejected; for a live fill that old the server clock is taken as wrong and the guard is skipped.</summary>
        private bool TimeOk(ArkPendingOrder p, ArkFill fill)
        {
            if (!CheckFillTime || ServerClock == null) return true;
            DateTime? utc = ServerClock.ToUtc(fill.ServerTime);
            // An unparsable server time skips the guard rather than rejecting the fill.
            if (utc == null) return true;
            DateTime earliest = p.CreatedUtc - ClockSkew;
            if (utc.Value >= earliest) return true;
            // Example: request at 12:00 and fill at 11:45 by the server clock is 15 min old, above
            // ImplausibleAge; a fill at 11:55 is just rejected.
            if (p.CreatedUtc - utc.Value > ImplausibleAge)
            {
                if (fill.Reconciled) return false;
                ArkLog.Warn($"Fill time {fill.ServerTime} is {(p.CreatedUtc - utc.Value).TotalMinutes:F0} min before request #{p.Seq}; server clock offset {ServerClock.Offset} looks wrong, not using the time guard");
                return true;
            }
            return false;
        }

        // ---------------------------------------------------------------------
        // Reported tickets and purge.
        // ---------------------------------------------------------------------

        private void MarkReportedLocked(ArkFill fill)
        {
            DateTime now = _clock();
            if (fill.IsOpen)
            {
                // A ticket id of 0 or less is never recorded, so it is never seen as a duplicate.
                if (fill.TicketId > 0) _reportedOpenTickets[fill.TicketId] = now;
            }
            else if (fill.CloseTicketId > 0)
            {
                _reportedCloseTickets[fill.CloseTicketId] = now;
            }
        }

        private void PurgeLocked()
        {
            DateTime now = _clock();
            // An abandoned request holding a dealer pending id lives for DealerPendingTtl, others for TombstoneTtl.
            _pending.RemoveAll(p => p.AbandonedUtc.HasValue
                && now - p.AbandonedUtc.Value > (p.DealerPendingId.HasValue ? DealerPendingTtl : TombstoneTtl));
            foreach (Dictionary<long, DateTime> reported in new[] { _reportedOpenTickets, _reportedCloseTickets })
            {
                // Keys are copied with ToList first, because removing while enumerating the
                // dictionary would throw.
                foreach (long ticket in reported.Where(kv => now - kv.Value > TombstoneTtl).Select(kv => kv.Key).ToList())
                {
                    reported.Remove(ticket);
                }
            }
        }

        /// <summary>
        /// 8 decimals is the precision used to compare volumes of requests and fills.
        /// </summary>
        private static decimal Norm(decimal d) => Math.Round(d, 8);

        /// <summary>
        /// A failing handler is logged and swallowed, so the remaining fills of the reflection are
        /// still processed.
        /// </summary>
        private static void SafeInvoke(Action a)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                ArkLog.Error("Correlator handler failed: " + e.Message);
            }
        }

        // ---------------------------------------------------------------------
        // Reflection data → ArkFill (tokens 41/42/43).
        // ---------------------------------------------------------------------
        internal static List<ArkFill> ToFills(ArkReflection r, DateTime receivedUtc)
        {
            var fills = new List<ArkFill>();
            JToken d = r.Data;
            // Missing or non-object data yields no fills, and OnReflection then returns at once.
            if (d?.Type != JTokenType.Object) return fills;

            switch (r.Token)
            {
                case ArkReflectionTokens.NewMarket:
                    fills.Add(new ArkFill
                    {
                        Kind = ArkFillKind.Open,
                        Token = r.Token,
                        UserId = ArkJson.Long(d, "userId"),
                        TicketId = ArkJson.Long(d, "ticketId"),
                        CurrencyId = ArkJson.Long(d, "posCurrencyId"),
                        PosType = (int)ArkJson.Long(d, "posType"),
                        ServerAmount = ArkJson.Dec(d, "posAmount"),
                        Price = ArkJson.Dec(d, "posPrice"),
                        Commission = ArkJson.Dec(d, "openCommission"),
                        Comment = ArkJson.Str(d, "posComment"),
                        ServerTime = ArkJson.Str(d, "posDate"),
                        Reason = ArkJson.Str(d, "reason"),
                        ReceivedUtc = receivedUtc,
                    });
                    break;
                case ArkReflectionTokens.CloseMarket:
                    fills.Add(new ArkFill
                    {
                        Kind = ArkFillKind.Close,
                        Token = r.Token,
                        UserId = ArkJson.Long(d, "userId"),
                        TicketId = ArkJson.Long(d, "openTicketId"),
                        CloseTicketId = ArkJson.Long(d, "closeTicketId"),
                        CurrencyId = ArkJson.Long(d, "currencyId"),
                        PosType = (int)ArkJson.Long(d, "posType"),
                        ServerAmount = ArkJson.Dec(d, "closeAmount"),
                        RemainingServerAmount = d["openAmount"] != null ? ArkJson.Dec(d, "openAmount") : null,
                        Price = ArkJson.Dec(d, "closePrice"),
                        Commission = ArkJson.Dec(d, "closeCommission"),
                        Profit = ArkJson.Dec(d, "closeProfit"),
                        Comment = ArkJson.Str(d, "closeComment"),
                        ServerTime = ArkJson.Str(d, "closeDate"),
                        Reason = ArkJson.Str(d, "reason"),
                        ReceivedUtc = receivedUtc,
                    });
                    break;
                case ArkReflectionTokens.CloseMarketByHedge:    // close-by hedge completed: two legs
                    foreach (string n in new[] { "1", "2" })
                    {
                        long openTicket = ArkJson.Long(d, "openTicketId" + n);
                        // A leg without an open ticket is skipped, so a 43 reflection can yield
                        // one or two fills.
                        if (openTicket <= 0) continue;
                        fills.Add(new ArkFill
                        {
                            Kind = ArkFillKind.CloseByHedge,
                            Token = r.Token,
                            UserId = ArkJson.Long(d, "userId"),
                            TicketId = openTicket,
                            CloseTicketId = ArkJson.Long(d, "closeTicketId" + n),
                            CurrencyId = ArkJson.Long(d, "currencyId"),
                            PosType = (int)ArkJson.Long(d, "posType" + n),
                            ServerAmount = ArkJson.Dec(d, "closeAmountTicketId" + n),
                            RemainingServerAmount = d["openAmountTicketId" + n] != null
                                ? ArkJson.Dec(d, "openAmountTicketId" + n)
                                : null,
                            Price = ArkJson.Dec(d, "closePriceTicketId" + n),
                            Commission = ArkJson.Dec(d, "closeCommissionTicketId" + n),
                            Profit = ArkJson.Dec(d, "closeProfitTicketId" + n),
                            Comment = ArkJson.Str(d, "closeCommentTicketId" + n),
                            ServerTime = ArkJson.Str(d, "closeDateTicketId" + n),
                            ReceivedUtc = receivedUtc,
                        });
                    }
                    break;
            }

            return fills;
        }
    }
}
