/*
 * Places, modifies and cancels entry orders and sets, updates or removes direct SL/TP orders on an
 * ARK account. Each operation follows the same path: it registers a waiter (a match predicate plus
 * a completion source) in a lock-guarded list, sends one REST request, then awaits the waiter with
 * a timeout. OnPrivateReflection completes waiters as feed reflections arrive. When no reflection
 * comes, the order list is read back over REST and applied to the account book, and that decides
 * between success, failure and an unknown outcome. Results are built through Done, Fail and
 * Unknown, and Stop cancels in-flight requests and all pending waiters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELRORO.Ark
{
    /// <summary>
    /// Working orders (entry/SL-TP orders) and direct position protection on an ARK account.
    /// </summary>
    /// <remarks>
    /// Every change is sent over the REST session and confirmed from the private feed
    /// (functions 47 to 52). When no confirmation arrives in time, the order list is read back.
    /// </remarks>
    internal sealed class ArkWorkingOrders
    {
        /// <summary>
        /// REST paths under the "trading" service. Reads append the user id and entry updates
        /// append the order id. SL/TP updates and both deletes use the bare path, with the ids
        /// carried in the body.
        /// </summary>
        internal const string EntryPath = "entryOrder";
        internal const string SltpPath = "sltp";

        /// <summary>Expiry value that removes an existing expiry.</summary>
        internal const string NoExpiry = "-1";

        /// <summary>
        /// How long to wait for the private feed to carry a registered order back.
        /// </summary>
        internal static readonly TimeSpan DefaultConfirmationTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Read through a delegate on every use, so whatever session it returns at that moment is
        /// used. It may return null, and each use guards against that.
        /// </summary>
        private readonly Func<ArkSession> _session;
        private readonly ArkSymbolProvider _symbols;
        private readonly ArkAccountBook _book;
        /// <summary>
        /// Supplies the amount-unit table that Factor passes to ArkAmounts.UnitFactor.
        /// </summary>
        private readonly Func<JToken> _amountUnits;
        private readonly Func<ArkServerClock> _clock;

        /// <summary>
        /// Cancelled only by Stop. It is linked into every REST, confirmation and read-back
        /// timeout, so stopping aborts all in-flight work.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        private readonly object _gate = new();
        /// <summary>
        /// Pending confirmations: each entry pairs a predicate over reflections with the completion
        /// source that receives the first matching one. All access goes through _gate, because
        /// OnPrivateReflection can run concurrently with the operations that add and remove
        /// entries.
        /// </summary>
        private readonly List<(Func<ArkReflection, bool> Match, TaskCompletionSource<ArkReflection> Tcs)> _waiters = new();

        /// <summary>
        /// Volatile so that a Stop on one thread is seen by operations starting on another.
        /// </summary>
        private volatile bool _stopped;

        internal TimeSpan ConfirmationTimeout { get; set; } = DefaultConfirmationTimeout;
        internal TimeSpan RestTimeout { get; set; } = ArkTradeData.DefaultRestTimeout;

        internal ArkWorkingOrders(Func<ArkSession> session, ArkSymbolProvider symbols, ArkAccountBook book,
            Func<JToken> amountUnits = null, Func<ArkServerClock> clock = null)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _symbols = symbols ?? throw new ArgumentNullException(nameof(symbols));
            _book = book ?? throw new ArgumentNullException(nameof(book));
            // Optional delegates that were not supplied become ones returning null. Later code
            // then only has to null-check their results, not the delegates.
            _amountUnits = amountUnits ?? (() => null);
            _clock = clock ?? (() => null);
        }

        /// <summary>
        /// Read fresh from the session each time, and 0 when there is no session. Place refuses to
        /// run with a non-positive id.
        /// </summary>
        private long UserId => _session()?.UserId ?? 0;
        /// <summary>
        /// Decimal places ArkAmounts uses for lot amounts; 2 when the session or its info is
        /// absent.
        /// </summary>
        private int AmountScale => _session()?.Info?.AmountScale ?? 2;

        /// <summary>
        /// Multiplier from request lots to the server's amount units for one currency. An unknown
        /// currency gives 1, so amounts pass through unscaled.
        /// </summary>
        private decimal Factor(long currencyId)
        {
            return _symbols.TryGet(currencyId, out var c) ? ArkAmounts.UnitFactor(_amountUnits(), c.amountUnitId) : 1m;
        }

        /// <summary>
        /// The flag is set first so new operations fail fast. Cancelling the shared token then ends
        /// in-flight sends and waits, and any remaining waiters are cancelled under the lock. The
        /// empty catch swallows any exception thrown by Cancel.
        /// </summary>
        internal void Stop()
        {
            _stopped = true;
            try { _cts.Cancel(); } catch { }
            lock (_gate)
            {
                foreach (var w in _waiters) w.Tcs.TrySetCanceled();
                _waiters.Clear();
            }
        }

        /// <summary>
        /// Receives private reflections and completes the waiters for order confirmations
        /// (functions 47 to 52).
        /// </summary>
        internal void OnPrivateReflection(object sender, ArkReflection r)
        {
            // Only reflections in the order token range reach the waiters; anything else returns
            // before taking the lock.
            if (r.Token is < ArkAccountTokens.NewEntry or > ArkAccountTokens.DeleteSltp) return;
            List<TaskCompletionSource<ArkReflection>> hits = null;
            lock (_gate)
            {
                // Walks backwards so that RemoveAt does not shift entries still to be checked. One
                // reflection can complete several waiters, and each matched waiter is removed so
                // it fires once.
                for (int i = _waiters.Count - 1; i >= 0; i--)
                {
                    bool hit;
                    // A predicate that throws counts as no match, so one faulty predicate cannot
                    // stop the loop for the other waiters.
                    try { hit = _waiters[i].Match(r); } catch { hit = false; }
                    if (hit)
                    {
                        (hits ??= new List<TaskCompletionSource<ArkReflection>>()).Add(_waiters[i].Tcs);
                        _waiters.RemoveAt(i);
                    }
                }
            }
            // Results are set after the lock is released. The sources were created with
            // RunContinuationsAsynchronously, so awaiting code does not run inline here either.
            if (hits is null) return;
            foreach (var tcs in hits) tcs.TrySetResult(r);
        }

        /// <summary>
        /// Called before the request is sent, so a reflection that arrives ahead of the REST reply
        /// still finds its waiter.
        /// </summary>
        private TaskCompletionSource<ArkReflection> Wait(Func<ArkReflection, bool> match)
        {
            var tcs = new TaskCompletionSource<ArkReflection>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_gate) _waiters.Add((match, tcs));
            return tcs;
        }

        /// <summary>
        /// Removes a waiter that will no longer be awaited and cancels it. TrySetCanceled does
        /// nothing if the waiter was already completed.
        /// </summary>
        private void Forget(TaskCompletionSource<ArkReflection> tcs)
        {
            lock (_gate) _waiters.RemoveAll(w => ReferenceEquals(w.Tcs, tcs));
            tcs.TrySetCanceled();
        }

        /// <summary>
        /// Used by every waiter predicate. A reflection with no data, or with data lacking a userID
        /// member, passes on the affected id alone.
        /// </summary>
        private bool Mine(ArkReflection r)
        {
            if (r.AffectedId != UserId) return false;
            // Never trust affectedId alone: when the body has a userID it must name us.
            return r.Data?["userID"] is null || ArkJson.Long(r.Data, "userID", "userId") == UserId;
        }

        // --- expiry ----------------------------------------------------------

        /// <summary>
        /// Formats an expiry instant, shifted by the server offset, as <c>yyyy-MM-dd HH:mm</c>.
        /// </summary>
        internal static string FormatExpiry(DateTime utc, TimeSpan serverOffset)
        {
            // SpecifyKind relabels rather than converts, so a DateTime of any kind is taken as
            // UTC. Example: 22:30 UTC with a +02:00 offset formats as 00:30 on the next day.
            // Seconds are dropped.
            DateTime t = DateTime.SpecifyKind(utc, DateTimeKind.Utc) + serverOffset;
            return t.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rounds a price to the currency's own decimal places (8 when they are unknown),
        /// so the comparisons and the body all see the same value.
        /// </summary>
        internal static decimal Price(double value, Currency c)
        {
            // Digits outside 0 to 10, or a null currency, fall back to 8. Example: 1.234565 at 5
            // digits rounds half to even, giving 1.23456. A NaN or out-of-range double throws
            // OverflowException at the decimal cast.
            int digits = c?.decimalDigits is >= 0 and <= 10 ? c.decimalDigits : 8;
            return Math.Round((decimal)value, digits, MidpointRounding.ToEven);
        }

        /// <summary>A price, or null (member omitted) when there isn't one.</summary>
        private static decimal? PriceOrNull(double value, Currency c) => value > 0 ? Price(value, c) : null;

        /// <summary>
        /// Formats an optional expiry with the server clock's offset, falling back to the
        /// server GMT offset from the session info when there is no clock.
        /// </summary>
        private string Expiry(DateTime? utc)
        {
            // No expiry requested means null, so the member is left unset.
            if (utc is null) return null;
            var clock = _clock();
            // The clock's offset wins. The session's GMT offset string is parsed only when no
            // clock is available.
            var offset = clock?.Offset
                ?? ArkServerClock.ParseGmtOffset(_session()?.Info?.ServerGmtOffset);
            return FormatExpiry(utc.Value, offset);
        }

        // --- entry orders ----------------------------------------------------

        internal static string BuildPlaceBody(ArkMultiEntry entry)
            => JsonConvert.SerializeObject(new ArkNewEntryOrderModel { EntryOrderCreateForms = { entry } });

        /// <summary>
        /// Wraps one SL/TP row in the multiSLTPOrderForm list that the POST expects.
        /// </summary>
        internal static string BuildSltpBody(ArkMultiSltp sltp)
            => JsonConvert.SerializeObject(new ArkNewExitOrderModel { MultiSltpOrderForm = { sltp } });

        /// <summary>
        /// Builds one entry row. Empty comments and non-positive SL/TP become null, while the entry
        /// price is always rounded. OrderAmount is in request lots at AmountScale; the server
        /// amount is that value times Factor.
        /// </summary>
        internal ArkMultiEntry BuildPlace(Currency c, ArkOrderType type, double lots, double price, double sl, double tp,
            DateTime? expiryUtc, string comment)
            => new()
            {
                Comment = string.IsNullOrEmpty(comment) ? null : comment,
                CurrencyId = c.id,
                EntryOrderType = (int)type,
                OrderAmount = ArkAmounts.LotsToRequest(lots, AmountScale),
                OrderSlPrice = PriceOrNull(sl, c),
                OrderTpPrice = PriceOrNull(tp, c),
                Price = Price(price, c),
                UserId = UserId,
                ExpiryDate = Expiry(expiryUtc),
            };

        /// <summary>
        /// Registers a new entry order and waits for the private feed (function 47) to
        /// carry it back.
        /// </summary>
        internal async Task<ArkOrderResult> PlaceEntryAsync(string symbol, ArkOrderType type, double lots,
            double price, double stopLoss = 0, double takeProfit = 0, DateTime? expiryUtc = null,
            string comment = null, CancellationToken ct = default)
        {
            // All checks run before any waiter is registered, so an early failure leaves nothing
            // to clean up. Only types from BuyLimit to SellStop, in enum order, are accepted.
            if (_stopped) return Fail(ArkOrderOperation.Place, "ARK session stopped");
            if (type is < ArkOrderType.BuyLimit or > ArkOrderType.SellStop)
                return Fail(ArkOrderOperation.Place, $"Unsupported entry order type {type}");
            if (!_symbols.TryGetByName(symbol ?? string.Empty, out var c))
                return Fail(ArkOrderOperation.Place, $"Unknown ARK symbol '{symbol}'");
            if (UserId <= 0) return Fail(ArkOrderOperation.Place, "ARK session has no user id");
            if (price <= 0) return Fail(ArkOrderOperation.Place, "Entry price must be positive");

            var entry = BuildPlace(c, type, lots, price, stopLoss, takeProfit, expiryUtc, comment);
            // An amount that is not positive after conversion is refused before anything is sent.
            if (entry.OrderAmount <= 0)
                return Fail(ArkOrderOperation.Place, $"Invalid lot size {lots.ToString(CultureInfo.InvariantCulture)}");

            // Snapshot of the entry ids already in the book, taken before sending. A reflection or
            // read-back row for an older order with the same currency, type, amount and price
            // therefore cannot be taken for the new one.
            var known = _book.Orders().Where(o => o.Kind == ArkOrderKind.Entry).Select(o => o.OrderId).ToHashSet();
            // Reflections and list rows carry amounts in server units, so the request amount is
            // scaled before comparing. Example: 0.5 lots with a factor of 1000 must appear as 500.
            decimal serverAmount = entry.OrderAmount.Value * Factor(c.id);

            // Identifies the new order by exact currency, type, server amount and price, plus a
            // positive id absent from the snapshot. Price was rounded by Price, so this compares
            // the same decimal the body carried.
            bool MatchesEntryOrder(long id, JToken d)
                => id > 0 && !known.Contains(id)
                    && ArkJson.Long(d, "orderCurrencyID", "orderCurrencyId") == c.id
                    && ArkJson.Long(d, "orderType") == (int)type
                    && ArkJson.Dec(d, "orderAmount") == serverAmount
                    && ArkJson.Dec(d, "orderPrice", "price") == entry.Price;

            // Accepts only a new-entry reflection for this user that passes MatchesEntryOrder.
            var waiter = Wait(r => r.Token == ArkAccountTokens.NewEntry && Mine(r)
                && MatchesEntryOrder(ArkJson.Long(r.Data, "orderID", "orderId"), r.Data));
            string body = BuildPlaceBody(entry);
            var reply = await SendAsync(HttpMethod.Post, EntryPath, body, rowsAreFailures: true, ct).ConfigureAwait(false);
            ArkLog.Info($"Entry {type} {c.name} {entry.OrderAmount?.ToString(CultureInfo.InvariantCulture)} @{entry.Price?.ToString(CultureInfo.InvariantCulture)} -> {reply}");
            // A clear server refusal ends here. A transport failure does not, because the order
            // may still have been created, so the waiter is kept and the code goes on to confirm
            // or read back.
            if (!reply.Accepted && !reply.TransportFailed)
            {
                Forget(waiter);
                return Fail(ArkOrderOperation.Place, reply.RejectReason, reply, body);
            }

            var loaded = await ConfirmAsync(waiter, ct).ConfigureAwait(false);
            // The order id comes from the reflection. No reflection (timeout, cancellation or
            // Stop) leaves it at 0.
            long orderId = loaded is { } l ? ArkJson.Long(l.Data, "orderID", "orderId") : 0;
            bool readOk = orderId > 0;
            if (orderId == 0)
            {
                // Read-back path: the full entry list is applied to the book, then the lowest id
                // among the matching rows is taken. With several identical new orders, the choice
                // is therefore stable.
                var rows = await ReadAsync($"{EntryPath}/{UserId}", ct).ConfigureAwait(false);
                if (rows is not null)
                {
                    readOk = true;
                    _book.ApplyEntryOrders(rows);
                    orderId = rows.OfType<JObject>()
                        .Select(o => (Id: ArkJson.Long(o, "orderId", "orderID"), Row: o))
                        .Where(x => MatchesEntryOrder(x.Id, x.Row))
                        .Select(x => x.Id)
                        .OrderBy(id => id)
                        .FirstOrDefault();
                }
            }
            if (orderId > 0)
                return Done(ArkOrderOperation.Place, true, orderId, 0, reply, body, ArkOrderKind.Entry);
            // After a transport failure, a list that could be read but shows no matching order
            // means the request never took effect. That makes it a plain failure rather than
            // unknown.
            if (reply.TransportFailed && readOk)
            {
                return Fail(ArkOrderOperation.Place, $"{reply.RejectReason}; the order is not on the server", reply, body);
            }
            // Whether the order exists is undetermined.
            return Unknown(ArkOrderOperation.Place,
                reply.TransportFailed
                    ? $"{reply.RejectReason}; the entry order could not be found or ruled out"
                    : $"accepted by ARK; the new entry order could not be identified within {(int)ConfirmationTimeout.TotalMilliseconds} ms",
                reply, body);
        }

        /// <summary>
        /// Updates a pending entry order: alters its parameters or removes its expiry.
        /// </summary>
        /// <remarks>
        /// Only changed members are sent; <see cref="NoExpiry"/> stands for <i>no expiry</i>.
        /// </remarks>
        internal async Task<ArkOrderResult> ModifyEntryAsync(long orderId, double? lots = null, double? price = null,
            double? stopLoss = null, double? takeProfit = null, DateTime? expiryUtc = null,
            bool clearExpiry = false, string comment = null, CancellationToken ct = default)
        {
            if (_stopped) return Fail(ArkOrderOperation.Modify, "ARK session stopped");
            var existing = FindOrder(ArkOrderKind.Entry, orderId);
            // Modify needs the order in the book, because only changed members are sent and change
            // is measured against the book's copy.
            if (existing is null) return Fail(ArkOrderOperation.Modify, $"ARK entry order {orderId} is not available", orderId: orderId);
            // If the currency is unknown, c stays null and Price falls back to 8 digits.
            _symbols.TryGet(existing.CurrencyId, out var c);

            var model = BuildModify(existing, c, lots, price, stopLoss, takeProfit, expiryUtc, clearExpiry, comment);
            string body = JsonConvert.SerializeObject(model);
            // BuildModify leaves unchanged members null. An empty object means every requested
            // value already matches, so no request is sent.
            if (body == "{}") return Fail(ArkOrderOperation.Modify, "Nothing to change on the entry order", orderId: orderId);

            // Update reflections are matched on order id only, since the parameters are what
            // changed.
            var waiter = Wait(r => r.Token == ArkAccountTokens.UpdateEntry && Mine(r) && ArkJson.Long(r.Data, "orderID", "orderId") == orderId);
            // rowsAreFailures is false: for an update, only the HTTP verdict and the top-level
            // message decide acceptance.
            var reply = await SendAsync(HttpMethod.Put, $"{EntryPath}/{orderId}", body, rowsAreFailures: false, ct).ConfigureAwait(false);
            ArkLog.Info($"Entry {orderId} update {body} -> {reply}");
            if (!reply.Accepted && !reply.TransportFailed)
            {
                Forget(waiter);
                return Fail(ArkOrderOperation.Modify, reply.RejectReason, reply, body, orderId);
            }

            var loaded = await ConfirmAsync(waiter, ct).ConfigureAwait(false);
            // Without a reflection, the entry list is re-read so the returned Order reflects the
            // server when it could be read.
            if (loaded is null) await RefreshAsync(ArkOrderKind.Entry, ct).ConfigureAwait(false);
            // After a transport failure with no reflection, the outcome is Unknown even if the
            // refresh worked, because the refreshed values are not compared with the request.
            if (loaded is null && reply.TransportFailed)
                return Unknown(ArkOrderOperation.Modify, $"{reply.RejectReason}; whether entry order {orderId} was updated is unknown", reply, body, orderId);
            // Otherwise the call counts as success. Confirmed is true only when a reflection
            // arrived, and a timeout adds a note instead of failing.
            return Done(ArkOrderOperation.Modify, loaded.HasValue, orderId, 0, reply, body, ArkOrderKind.Entry,
                loaded.HasValue ? null : $"accepted by ARK; no update confirmation within {(int)ConfirmationTimeout.TotalMilliseconds} ms");
        }

        /// <summary>
        /// Builds the modify body from what the caller gave. Values are compared against the
        /// order as the book has it: a level set equal to the existing one is not sent, and an
        /// expiry already at that moment is not sent.
        /// </summary>
        internal ArkMultiEntry BuildModify(ArkOrder order, Currency c, double? lots, double? price,
            double? stopLoss, double? takeProfit, DateTime? expiryUtc, bool clearExpiry, string comment)
        {
            var model = new ArkMultiEntry();
            // A null comment leaves the comment as it is. An empty string against a stored comment
            // clears it, while an empty string against no stored comment sends nothing.
            if (comment is not null && !string.Equals(comment, order.Comment ?? string.Empty, StringComparison.Ordinal))
                model.Comment = comment;
            if (lots.HasValue)
            {
                // Both sides are compared in request lots: the book's server amount is converted
                // back with ServerToLots, using the currency factor and AmountScale.
                decimal serverAmount = ArkAmounts.LotsToRequest(lots.Value, AmountScale);
                decimal current = (decimal)ArkAmounts.ServerToLots(order.Amount, Factor(order.CurrencyId), AmountScale);
                if (serverAmount != current) model.OrderAmount = serverAmount;
            }
            if (price.HasValue)
            {
                decimal p = Price(price.Value, c);
                // Compared as doubles, so the rounded request and the book's price count as equal
                // when they convert to the same double.
                if ((double)p != (double)order.Price) model.Price = p;
            }
            if (clearExpiry)
            {
                // Sends the NoExpiry marker only when the book shows an expiry. clearExpiry also
                // takes precedence over any expiryUtc given.
                if (!string.IsNullOrEmpty(order.ExpiryDate)) model.ExpiryDate = NoExpiry;
            }
            else if (expiryUtc.HasValue)
            {
                string want = Expiry(expiryUtc);
                // SameExpiry counts a stored value that starts with the formatted request as
                // unchanged, so a stored string with extra trailing text still matches.
                if (!SameExpiry(order.ExpiryDate, want)) model.ExpiryDate = want;
            }
            // ChangedLevel returns null for a level not asked for or unchanged, so only real level
            // changes are sent.
            model.OrderSlPrice = ChangedLevel(order.StopLoss, stopLoss, c);
            model.OrderTpPrice = ChangedLevel(order.TakeProfit, takeProfit, c);
            return model;
        }

        /// <summary>
        /// Nothing when the level wasn't asked for or is unchanged; otherwise the new level,
        /// with <c>0</c> removing it.
        /// </summary>
        private static decimal? ChangedLevel(decimal current, double? requested, Currency c)
        {
            // Example: current 1.1 and requested 1.10000 at 5 digits gives null. Requested 0
            // against current 1.1 gives 0, which removes the level. A negative request also maps
            // to 0.
            if (requested is null) return null;
            decimal v = requested.Value > 0 ? Price(requested.Value, c) : 0m;
            return v == current ? null : v;
        }

        /// <summary>The stored value begins with what was asked.</summary>
        private static bool SameExpiry(string current, string requested)
            => !string.IsNullOrEmpty(current) && current.StartsWith(requested ?? "\0", StringComparison.Ordinal);

        /// <summary>Removes a pending entry order.</summary>
        internal async Task<ArkOrderResult> CancelEntryAsync(long orderId, CancellationToken ct = default)
        {
            if (_stopped) return Fail(ArkOrderOperation.Cancel, "ARK session stopped");
            // Unlike modify, cancel does not need the order in the book; any positive id is sent.
            if (orderId <= 0) return Fail(ArkOrderOperation.Cancel, $"Invalid ARK entry order id {orderId}");
            var waiter = Wait(r => r.Token == ArkAccountTokens.DeleteEntry && Mine(r) && ArkJson.Long(r.Data, "orderID", "orderId") == orderId);
            // The id travels in the body under entryOrderIds, not in the path.
            string body = JsonConvert.SerializeObject(new ArkDeleteEntryOrderModel { EntryOrderIds = { orderId } });
            // Row messages are checked, so a 200 reply with a refused row for this id counts as a
            // rejection.
            var reply = await SendAsync(HttpMethod.Delete, EntryPath, body, rowsAreFailures: true, ct).ConfigureAwait(false);
            ArkLog.Info($"Entry {orderId} cancel -> {reply}");
            if (!reply.Accepted && !reply.TransportFailed)
            {
                Forget(waiter);
                return Fail(ArkOrderOperation.Cancel, reply.RejectReason, reply, body, orderId);
            }

            var loaded = await ConfirmAsync(waiter, ct).ConfigureAwait(false);
            // True when a reflection arrived or when the entry list was read back successfully.
            bool refreshed = loaded.HasValue;
            if (!refreshed)
                refreshed = await RefreshAsync(ArkOrderKind.Entry, ct).ConfigureAwait(false);
            // Judged from the book after any refresh.
            bool removed = FindOrder(ArkOrderKind.Entry, orderId) is null;
            // Only a transport failure with no reflection can end here. An unreadable list leaves
            // the outcome Unknown, and a list still holding the order makes it a failure.
            if (reply.TransportFailed && loaded is null)
            {
                if (!refreshed)
                    return Unknown(ArkOrderOperation.Cancel, $"{reply.RejectReason}; whether entry order {orderId} was cancelled is unknown", reply, body, orderId);
                if (!removed)
                    return Fail(ArkOrderOperation.Cancel, $"{reply.RejectReason}; entry order {orderId} is still listed", reply, body, orderId);
            }
            // An accepted request ends as Done. Confirmed is true when the reflection came or when
            // the order is gone from the book.
            return Done(ArkOrderOperation.Cancel, loaded.HasValue || removed, orderId, 0, reply, body,
                note: loaded.HasValue || removed ? null : "accepted by ARK; the order is still listed");
        }

        // --- direct SL/TP ----------------------------------------------------

        /// <summary>
        /// Sets stop loss, take profit, volume, expiry and comment directly on an open trade.
        /// </summary>
        /// <param name="ticket">Position ticket id.</param>
        /// <param name="stopLoss">Stop loss price; <c>0</c> removes it, <c>null</c> leaves it.</param>
        /// <param name="takeProfit">Take profit price; <c>0</c> removes it, <c>null</c> leaves it.</param>
        /// <param name="lots">New volume in lots, when a change is wanted.</param>
        /// <param name="expiryUtc">Expiry instant, when a change is wanted.</param>
        /// <param name="comment">Comment, when a change is wanted.</param>
        /// <remarks>
        /// If the trade already carries a direct SL/TP order the existing one is updated,
        /// otherwise a new one is created. Both go to <see cref="SltpPath"/>.
        /// </remarks>
        internal async Task<ArkOrderResult> SetProtectionAsync(long ticket, double? stopLoss, double? takeProfit,
            double? lots = null, DateTime? expiryUtc = null, string comment = null, CancellationToken ct = default)
        {
            if (_stopped) return Fail(ArkOrderOperation.SetProtection, "ARK session stopped");
            if (ticket <= 0) return Fail(ArkOrderOperation.SetProtection, $"Invalid ARK ticket id {ticket}");
            // When several SL/TP orders hang on this ticket, the one with the lowest id is the one
            // updated.
            var existing = _book.Orders().Where(o => o.Kind == ArkOrderKind.Sltp && o.OpenTicketId == ticket)
                .OrderBy(o => o.OrderId).FirstOrDefault();
            _book.TryGetPosition(ticket, out var position);
            // The currency comes from the existing order first, then from the open position. With
            // neither it is 0, c stays null, and prices round to 8 digits.
            long currencyId = existing?.CurrencyId ?? position?.CurrencyId ?? 0;
            _symbols.TryGet(currencyId, out var c);

            // No existing order means a new one is created, which requires the ticket's open
            // position in the book.
            if (existing is null)
            {
                if (position is null) return Fail(ArkOrderOperation.SetProtection, $"ARK ticket {ticket} is not open", ticket: ticket);
                // On create, zero, negative or absent levels are left out, but at least one level
                // must remain.
                decimal? sl = stopLoss.HasValue && stopLoss.Value > 0 ? Price(stopLoss.Value, c) : null;
                decimal? tp = takeProfit.HasValue && takeProfit.Value > 0 ? Price(takeProfit.Value, c) : null;
                if (sl is null && tp is null) return Fail(ArkOrderOperation.SetProtection, "No stop loss or take profit to set", ticket: ticket);
                // Without a positive lots value, the order covers the position's whole open
                // amount, converted from server units back to request lots.
                decimal requestLots = lots.HasValue && lots.Value > 0
                    ? ArkAmounts.LotsToRequest(lots.Value, AmountScale)
                    : (decimal)ArkAmounts.ServerToLots(position.OpenAmount, Factor(currencyId), AmountScale);
                var model = new ArkMultiSltp
                {
                    OpenPositionTicketId = ticket,
                    OrderAmount = requestLots,
                    OrderComment = string.IsNullOrEmpty(comment) ? null : comment,
                    ExpiryDate = Expiry(expiryUtc),
                    OrderSlPrice = sl,
                    OrderTpPrice = tp,
                };
                // Exactly one new confirmation: a ticket-only fallback would let an
                // unrelated existing order stand in for this new one.
                var known = _book.Orders().Where(o => o.Kind == ArkOrderKind.Sltp).Select(o => o.OrderId).ToHashSet();
                // Unlike the entry match, no parameters are compared: the ticket plus an order id
                // absent from the snapshot is enough.
                var waiter = Wait(r => r.Token == ArkAccountTokens.NewSltp && Mine(r) && ArkJson.Long(r.Data, "posTicketID", "posTicketId") == ticket && !known.Contains(ArkJson.Long(r.Data, "orderID", "orderId")));
                string body = BuildSltpBody(model);
                var reply = await SendAsync(HttpMethod.Post, SltpPath, body, rowsAreFailures: true, ct).ConfigureAwait(false);
                ArkLog.Info($"SL/TP for {ticket}: {body} -> {reply}");
                if (!reply.Accepted && !reply.TransportFailed)
                {
                    Forget(waiter);
                    return Fail(ArkOrderOperation.SetProtection, reply.RejectReason, reply, body, ticket: ticket);
                }

                var loaded = await ConfirmAsync(waiter, ct).ConfigureAwait(false);
                long orderId = loaded is { } l ? ArkJson.Long(l.Data, "orderID", "orderId") : 0;
                bool readOk = orderId > 0;
                if (orderId == 0)
                {
                    // The full SL/TP list is applied to the book before it is searched.
                    var rows = await ReadAsync($"{SltpPath}/{UserId}", ct).ConfigureAwait(false);
                    if (rows is not null)
                    {
                        readOk = true;
                        _book.ApplySltpOrders(rows);
                        // The same guard as place: only a new order for this ticket may be read back.
                        orderId = rows.OfType<JObject>().Where(o => ArkJson.Long(o, "posTicketID", "posTicketId") == ticket)
                            .Select(o => ArkJson.Long(o, "orderId", "orderID")).Where(id => !known.Contains(id)).FirstOrDefault();
                    }
                }
                // A positive id is a confirmed success, and the result names both the order and
                // the ticket.
                if (orderId > 0) return Done(ArkOrderOperation.SetProtection, true, orderId, ticket, reply, body, ArkOrderKind.Sltp);
                // After a transport failure, a readable list with no new order for this ticket
                // means nothing was created.
                if (reply.TransportFailed && readOk) return Fail(ArkOrderOperation.SetProtection,
                    $"{reply.RejectReason}; no SL/TP order for ticket {ticket} is on the server", reply, body, ticket: ticket);
                return Unknown(ArkOrderOperation.SetProtection,
                    reply.TransportFailed
                        ? $"{reply.RejectReason}; the SL/TP order for ticket {ticket} could not be found or ruled out"
                        : $"accepted by ARK; the new SL/TP order could not be identified within {(int)ConfirmationTimeout.TotalMilliseconds} ms",
                    reply, body, ticket: ticket);
            }

            {
                // Update path: a null request keeps the book's level, zero or less clears it, and
                // a positive value is rounded. Example: existing SL 1.2 and TP 1.3, with stopLoss
                // 0 and takeProfit null, gives sl 0 and tp 1.3.
                decimal sl = stopLoss.HasValue
                    ? (stopLoss.Value > 0 ? Price(stopLoss.Value, c) : 0m)
                    : existing.StopLoss;
                decimal tp = takeProfit.HasValue
                    ? (takeProfit.Value > 0 ? Price(takeProfit.Value, c) : 0m)
                    : existing.TakeProfit;

                // With both levels at zero, the order is deleted instead of updated, even if lots,
                // comment or expiry were also given.
                if (sl == 0 && tp == 0)
                    // Removing the last protection equals deleting the direct order.
                    return await RemoveProtectionAsync(existing.OrderId, ticket, ct).ConfigureAwait(false);

                // SL and TP are always sent on update, even when unchanged. Amount, comment and
                // expiry are sent only when they differ from the book.
                var model = new ArkMultiSltp { OrderId = existing.OrderId, OrderSlPrice = sl, OrderTpPrice = tp };
                if (lots.HasValue && lots.Value > 0)
                {
                    decimal requestLots = ArkAmounts.LotsToRequest(lots.Value, AmountScale);
                    if (requestLots != (decimal)ArkAmounts.ServerToLots(existing.Amount, Factor(currencyId), AmountScale))
                        model.OrderAmount = requestLots;
                }
                if (comment is not null && !string.Equals(comment, existing.Comment ?? string.Empty, StringComparison.Ordinal))
                    model.OrderComment = comment;
                if (expiryUtc.HasValue)
                {
                    string want = Expiry(expiryUtc);
                    if (!SameExpiry(existing.ExpiryDate, want)) model.ExpiryDate = want;
                }
                // When nothing differs, no request is sent and the result is Done with no reply or
                // body.
                if (sl == existing.StopLoss && tp == existing.TakeProfit && model.OrderAmount is null
                    && model.OrderComment is null && model.ExpiryDate is null)
                    return Done(ArkOrderOperation.ModifyProtection, true, existing.OrderId, ticket, null, null,
                        ArkOrderKind.Sltp, "SL/TP already set");

                long orderId = existing.OrderId;
                var waiter = Wait(r => r.Token == ArkAccountTokens.UpdateSltp && Mine(r) && ArkJson.Long(r.Data, "orderID", "orderId") == orderId);
                string body = JsonConvert.SerializeObject(model);
                // The update is a PUT of the bare row, with the order id inside the body. Only the
                // top-level verdict decides acceptance.
                var reply = await SendAsync(HttpMethod.Put, SltpPath, body, rowsAreFailures: false, ct).ConfigureAwait(false);
                ArkLog.Info($"SL/TP {orderId} update {body} -> {reply}");
                if (!reply.Accepted && !reply.TransportFailed)
                {
                    Forget(waiter);
                    return Fail(ArkOrderOperation.ModifyProtection, reply.RejectReason, reply, body, orderId, ticket);
                }

                var loaded = await ConfirmAsync(waiter, ct).ConfigureAwait(false);
                // Same confirmation rules as ModifyEntryAsync: re-read the list on timeout, and
                // report Unknown only after a transport failure.
                if (loaded is null) await RefreshAsync(ArkOrderKind.Sltp, ct).ConfigureAwait(false);
                if (loaded is null && reply.TransportFailed)
                    return Unknown(ArkOrderOperation.ModifyProtection, $"{reply.RejectReason}; whether SL/TP order {orderId} was updated is unknown", reply, body, orderId, ticket);
                return Done(ArkOrderOperation.ModifyProtection, loaded.HasValue, orderId, ticket, reply, body, ArkOrderKind.Sltp,
                    loaded.HasValue ? null : $"accepted by ARK; no update confirmation within {(int)ConfirmationTimeout.TotalMilliseconds} ms");
            }
        }

        /// <summary>
        /// Removes the direct SL/TP order from its trade.
        /// </summary>
        internal async Task<ArkOrderResult> RemoveProtectionAsync(long orderId, long ticket = 0, CancellationToken ct = default)
        {
            // This method has no stopped check and no book lookup. Any positive id is sent, and
            // the ticket is only carried into the result.
            if (orderId <= 0) return Fail(ArkOrderOperation.RemoveProtection, $"Invalid ARK SL/TP order id {orderId}", ticket: ticket);
            var waiter = Wait(r => r.Token == ArkAccountTokens.DeleteSltp && Mine(r) && ArkJson.Long(r.Data, "orderID", "orderId") == orderId);
            // The delete body lists the id under orderIds.
            string body = JsonConvert.SerializeObject(new ArkDeleteExitOrderModel { ExitOrderIds = { orderId } });
            var reply = await SendAsync(HttpMethod.Delete, SltpPath, body, rowsAreFailures: true, ct).ConfigureAwait(false);
            ArkLog.Info($"SL/TP {orderId} delete -> {reply}");
            if (!reply.Accepted && !reply.TransportFailed)
            {
                Forget(waiter);
                return Fail(ArkOrderOperation.RemoveProtection, reply.RejectReason, reply, body, orderId, ticket);
            }

            // The verdict rules match CancelEntryAsync, applied to the SL/TP list.
            var loaded = await ConfirmAsync(waiter, ct).ConfigureAwait(false);
            bool refreshed = loaded.HasValue;
            if (!refreshed)
                refreshed = await RefreshAsync(ArkOrderKind.Sltp, ct).ConfigureAwait(false);
            bool removed = FindOrder(ArkOrderKind.Sltp, orderId) is null;
            if (reply.TransportFailed && loaded is null)
            {
                if (!refreshed)
                    return Unknown(ArkOrderOperation.RemoveProtection, $"{reply.RejectReason}; whether SL/TP order {orderId} was removed is unknown", reply, body, orderId, ticket);
                if (!removed)
                    return Fail(ArkOrderOperation.RemoveProtection, $"{reply.RejectReason}; SL/TP order {orderId} is still listed", reply, body, orderId, ticket);
            }
            return Done(ArkOrderOperation.RemoveProtection, loaded.HasValue || removed, orderId, ticket, reply, body,
                note: loaded.HasValue || removed ? null : "accepted by ARK; the SL/TP order is still listed");
        }

        /// <summary>
        /// Returns the book's current copy. Callers use it both for pre-checks and to judge removal
        /// after a refresh.
        /// </summary>
        private ArkOrder FindOrder(ArkOrderKind kind, long orderId)
            => _book.Orders().FirstOrDefault(o => o.Kind == kind && o.OrderId == orderId);

        // --- transport -------------------------------------------------------

        private async Task<ArkWorkingOrderReply> SendAsync(HttpMethod method, string path, string body,
            bool rowsAreFailures, CancellationToken ct)
        {
            // No session gives a plain rejection, not a transport failure, so callers fail at once
            // without waiting for a confirmation.
            var s = _session();
            if (s is null) return new ArkWorkingOrderReply { RejectReason = "ARK session not connected" };
            // The call ends on the caller's token, on Stop, or after RestTimeout, whichever comes
            // first.
            using var rest = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
            rest.CancelAfter(RestTimeout);
            try
            {
                var response = await s.Rest.SendAsync(method, "trading", path, body, rest.Token).ConfigureAwait(false);
                return ArkWorkingOrderReply.Parse(response, rowsAreFailures);
            }
            catch (Exception e)
            {
                // A timeout, a socket fault or a torn-down session is not the server's verdict.
                return new ArkWorkingOrderReply { TransportFailed = true, RejectReason = $"ARK request failed: {e.Message}" };
            }
        }

        /// <summary>
        /// Waits for the reflection for up to ConfirmationTimeout; the caller's token or Stop can
        /// end the wait sooner.
        /// </summary>
        private async Task<ArkReflection?> ConfirmAsync(TaskCompletionSource<ArkReflection> waiter, CancellationToken ct)
        {
            using var confirm = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
            confirm.CancelAfter(ConfirmationTimeout);
            try
            {
                return await waiter.Task.WaitAsync(confirm.Token).ConfigureAwait(false);
            }
            catch (Exception) when (waiter.Task.IsCompletedSuccessfully)
            {
                // If the waiter completed just as the wait was cancelled, its result is still used
                // rather than discarded.
                return waiter.Task.Result;
            }
            catch (Exception)
            {
                // On timeout or cancellation the waiter is removed, so a late reflection cannot
                // complete it, and the caller gets null.
                Forget(waiter);
                return null;
            }
        }

        /// <summary>
        /// Returns null on any failure, so callers can tell an unreadable list from an empty one.
        /// </summary>
        private async Task<JArray> ReadAsync(string path, CancellationToken ct)
        {
            var s = _session();
            if (s is null) return null;
            try
            {
                using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
                // Bounded by ArkTradeData.ReconcileTimeout rather than RestTimeout.
                budget.CancelAfter(ArkTradeData.ReconcileTimeout);
                var response = await s.Rest.GetAsync("trading", path, budget.Token).ConfigureAwait(false);
                // A transport failure, an absent JSON body or an unsuccessful status all count as
                // unreadable.
                if (response.Failed || response.Json is null || !response.Success) return null;
                // A successful reply without an array under data is read as an empty list.
                return response.Data as JArray ?? new JArray();
            }
            catch (Exception e)
            {
                // This is a best-effort read-back.
                ArkLog.Warn($"GET {path} failed: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Re-reads one order list and hands it to the book; returns whether the list could be
        /// read.
        /// </summary>
        private async Task<bool> RefreshAsync(ArkOrderKind kind, CancellationToken ct)
        {
            var rows = await ReadAsync(kind == ArkOrderKind.Entry ? $"{EntryPath}/{UserId}" : $"{SltpPath}/{UserId}", ct).ConfigureAwait(false);
            if (rows is null) return false;
            if (kind == ArkOrderKind.Entry) _book.ApplyEntryOrders(rows);
            else _book.ApplySltpOrders(rows);
            return true;
        }

        /// <summary>
        /// Success is false and OutcomeUnknown is set, so callers can tell this from a definite
        /// refusal and must not repeat the operation.
        /// </summary>
        private ArkOrderResult Unknown(ArkOrderOperation op, string message, ArkWorkingOrderReply reply,
            string body, long orderId = 0, long ticket = 0)
            => new()
            {
                Operation = op, Success = false, OutcomeUnknown = true, Message = message,
                ErrorCode = reply?.ErrorCode, OrderId = orderId, PositionTicket = ticket, Order = null, Reply = reply, Body = body,
            };

        /// <summary>
        /// Success, with the book's current order attached when a kind and a positive id are given.
        /// Confirmed carries whether the server's effect was seen.
        /// </summary>
        private ArkOrderResult Done(ArkOrderOperation op, bool confirmed, long orderId, long ticket,
            ArkWorkingOrderReply reply, string body, ArkOrderKind? kind = null, string note = null)
            => new()
            {
                Operation = op, Success = true, Confirmed = confirmed, Message = note ?? string.Empty,
                OrderId = orderId, PositionTicket = ticket,
                Order = kind is null || orderId <= 0 ? null : FindOrder(kind.Value, orderId),
                Reply = reply, Body = body,
            };

        /// <summary>
        /// Static because it touches no instance state. A null message falls back to a generic
        /// refusal text.
        /// </summary>
        private static ArkOrderResult Fail(ArkOrderOperation op, string message, ArkWorkingOrderReply reply = null,
            string body = null, long orderId = 0, long ticket = 0)
            => new()
            {
                Operation = op, Success = false, Message = message ?? "ARK refused the request",
                ErrorCode = reply?.ErrorCode, OrderId = orderId, PositionTicket = ticket, Reply = reply, Body = body,
            };
    }
}
