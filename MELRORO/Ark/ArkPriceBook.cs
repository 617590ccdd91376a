using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace MELRORO.Ark
{
    /// <summary>
    /// ARK's price book. The provider's quote is the SOURCE and the broker policy's
    /// spread and balance give the PUBLIC quote.
    /// </summary>
    /// <remarks>
    /// The tick time is the single ordering authority: a price older than the last applied
    /// one is dropped and counted in <see cref="StaleTicksDropped"/>.
    /// </remarks>
    internal sealed class ArkPriceBook
    {
        /// <summary>Per-instrument state, read as a unit under its entry's lock.</summary>
        internal sealed class Entry
        {
            /// <summary>The provider's quote, rounded, overwritten by each update.</summary>
            internal decimal SourceBidRaw, SourceAskRaw;

            /// <summary>
            /// The provider's last non-zero value - what <see cref="SourceBid"/> falls back to
            /// when the raw value is zero.
            /// </summary>
            internal decimal LastValidSourceBid, LastValidSourceAsk;

            /// <summary>The public quote, after the broker policy.</summary>
            internal decimal BidRaw, AskRaw;

            /// <summary>
            /// The last non-zero public value - what <see cref="Bid"/> falls back to when the
            /// raw value is zero.
            /// </summary>
            internal decimal LastValidBid, LastValidAsk;

            internal DateTime LastRefresh;
            internal bool HasLastRefresh;

            /// <summary>
            /// Falls back to the last non-zero provider value, so a zero side reads as its previous
            /// price; zero comes back only when nothing non-zero was ever seen.
            /// </summary>
            internal decimal SourceBid => SourceBidRaw == 0m && LastValidSourceBid != 0m ? LastValidSourceBid : SourceBidRaw;
            internal decimal SourceAsk => SourceAskRaw == 0m && LastValidSourceAsk != 0m ? LastValidSourceAsk : SourceAskRaw;

            /// <summary>The public value, or the last non-zero one when it is zero.</summary>
            internal decimal Bid => BidRaw == 0m && LastValidBid != 0m ? LastValidBid : BidRaw;
            internal decimal Ask => AskRaw == 0m && LastValidAsk != 0m ? LastValidAsk : AskRaw;
        }

        /// <summary>
        /// Missing metadata means an id is treated as untraded by Apply and priced with 0 digits
        /// elsewhere.
        /// </summary>
        private readonly Func<int, Currency> _meta;
        private readonly ConcurrentDictionary<int, Entry> _entries = new ConcurrentDictionary<int, Entry>();
        /// <summary>
        /// Volatile so RefreshBidAskValues reads the latest policy reference; it is read once per
        /// refresh into a local so one pass never mixes two policies.
        /// </summary>
        private volatile ArkCurrencyPolicy _policy;
        private long _staleDropped;

        internal ArkPriceBook(Func<int, Currency> meta)
        {
            _meta = meta ?? (_ => null);
        }

        internal ArkCurrencyPolicy Policy => _policy;
        internal long StaleTicksDropped => Interlocked.Read(ref _staleDropped);

        /// <summary>
        /// Math.Round(v, decimals) with its default MidpointRounding.ToEven. Decimals outside
        /// 0..28 round to 0 decimals.
        /// </summary>
        internal static decimal MathRound(decimal d, int decimals)
        {
            // Out-of-range decimals would throw in Math.Round; for example MathRound(1.23456m, 30)
            // gives 1, and MathRound(1.23455m, 4) gives 1.2346 while 1.23445m gives 1.2344.
            return Math.Round(d, decimals >= 0 && decimals <= 28 ? decimals : 0);
        }

        private int Digits(int id) => _meta(id)?.decimalDigits ?? 0;

        /// <summary>The entry for an id, or null when we never saw one.</summary>
        internal Entry Get(int id) => _entries.TryGetValue(id, out var e) ? e : null;

        /// <summary>
        /// Loads the provider's snapshot as the starting book. No policy is applied yet:
        /// <see cref="RefreshAll"/> does that once the broker policy exists.
        /// </summary>
        internal void Seed(IEnumerable<Currency> currencies)
        {
            foreach (var c in currencies ?? Array.Empty<Currency>())
            {
                var e = new Entry();
                var d = c.decimalDigits;
                SetSourceBid(e, MathRound(c.bid, d), d);
                SetBid(e, MathRound(c.bid, d), d);
                SetSourceAsk(e, MathRound(c.ask, d), d);
                SetAsk(e, MathRound(c.ask, d), d);
                // A non-zero last value from the snapshot only seeds the fallbacks; a non-zero
                // current side has already set them and takes precedence.
                if (c.lastBid != 0m)
                {
                    e.LastValidSourceBid = MathRound(c.lastBid, d);
                    if (e.LastValidBid == 0m) e.LastValidBid = MathRound(e.LastValidSourceBid, d);
                }
                if (c.lastAsk != 0m)
                {
                    e.LastValidSourceAsk = MathRound(c.lastAsk, d);
                    if (e.LastValidAsk == 0m) e.LastValidAsk = MathRound(e.LastValidSourceAsk, d);
                }
                // A later currency with the same id replaces the earlier entry, and a reseed
                // discards any state built by Apply.
                _entries[c.id] = e;
            }
        }

        /// <summary>
        /// Sets the broker policy and re-prices every instrument. Returns the ids whose
        /// public value changed.
        /// </summary>
        internal List<int> SetPolicy(ArkCurrencyPolicy policy)
        {
            _policy = policy;
            return RefreshAll();
        }

        internal List<int> RefreshAll(IEnumerable<long> onlyIds = null)
        {
            var changed = new List<int>();
            // The id list is copied so entries added by Apply during the loop do not disturb
            // enumeration; outside ids that are not positive or do not fit an int are skipped.
            foreach (var id in onlyIds == null
                ? _entries.Keys.ToList()
                : onlyIds.Where(i => i > 0 && i <= int.MaxValue).Select(i => (int)i))
            {
                if (!_entries.TryGetValue(id, out var e))
                    continue;
                lock (e)
                {
                    // Compares the fallback values, so a side that drops to zero while its last
                    // valid value stays put is not reported as changed.
                    var bid = e.Bid;
                    var ask = e.Ask;
                    RefreshBidAskValues(id, e);
                    if (bid != e.Bid || ask != e.Ask) changed.Add(id);
                }
            }
            return changed;
        }

        /// <summary>
        /// Apply one provider price. A side that is missing or unparsable keeps its value.
        /// Messages for an id ARK does not trade are dropped, as are prices older than the
        /// last applied one.
        /// </summary>
        internal bool Apply(int id, string bid, string ask, string tickTime)
        {
            var hb = TryParse(bid, out var nbid);
            var ha = TryParse(ask, out var nask);
            // Neither side parsed: nothing to apply and the stale check is not reached.
            if (!hb && !ha)
                return false;

            // A push for an id we never traded (broker filtered it out) is dropped.
            if (_meta(id) == null)
                return false;

            // A tick without a parsable time is always applied and does not move LastRefresh, so
            // it cannot make later timed ticks look stale.
            var hasTime = ArkFormat.TryParseTickTime(tickTime, out var t);
            // GetOrAdd creates an entry for an id Seed never loaded but the metadata knows, so the
            // entry exists before the lock is taken on it.
            var e = _entries.GetOrAdd(id, _ => new Entry());
            var digits = Digits(id);
            lock (e)
            {
                // An equal time is not stale, so several ticks sharing one timestamp all apply.
                if (hasTime && e.HasLastRefresh && t < e.LastRefresh)
                {
                    // Older than what we already published: drop before touching anything.
                    Interlocked.Increment(ref _staleDropped);
                    return false;
                }

                if (hb)
                {
                    SetSourceBid(e, nbid, digits);
                    if (hasTime) { e.LastRefresh = t; e.HasLastRefresh = true; }
                }
                if (ha)
                {
                    SetSourceAsk(e, nask, digits);
                    if (hasTime) { e.LastRefresh = t; e.HasLastRefresh = true; }
                }
                // Re-pricing happens inside the same lock so readers never see a new source with
                // an old public quote.
                RefreshBidAskValues(id, e);
            }

            return true;
        }

        internal bool TryGetLastRefresh(int id, out DateTime value)
        {
            value = default;
            if (!_entries.TryGetValue(id, out var e))
                return false;
            lock (e) { value = e.LastRefresh; return e.HasLastRefresh; }
        }

        /// <summary>The public bid/ask (already rounded).</summary>
        internal bool TryGetQuote(int id, out decimal bid, out decimal ask)
        {
            bid = ask = 0m;
            if (!_entries.TryGetValue(id, out var e))
                return false;
            lock (e) { bid = e.Bid; ask = e.Ask; }
            return true;
        }

        /// <summary>The provider's own quote, before the policy (already rounded).</summary>
        internal bool TryGetSourceQuote(int id, out decimal bid, out decimal ask)
        {
            bid = ask = 0m;
            if (!_entries.TryGetValue(id, out var e))
                return false;
            lock (e) { bid = e.SourceBid; ask = e.SourceAsk; }
            return true;
        }

        /// <summary>
        /// Computes the public quote from the source: spread and balance in steps of the
        /// instrument's digits, with a zero source side staying zero.
        /// </summary>
        private void RefreshBidAskValues(int id, Entry e)
        {
            var meta = _meta(id);
            var digits = meta?.decimalDigits ?? 0;
            var sb = e.SourceBidRaw;
            var sa = e.SourceAskRaw;
            var pr = _policy;
            if (pr != null)
            {
                // With a policy that lacks this id, the public quote is left as it was, not copied
                // from the source.
                if (!pr.Props.TryGetValue(id, out var pm))
                    return;

                // Spread is in steps of the last digit: Spread 10 with 5 digits gives 10 * 10^-5 =
                // 0.0001. Math.Pow works in double, so the step can carry a tiny binary error
                // before the final rounding.
                var spread = (decimal)(pm.Spread * Math.Pow(10, -1 * digits)); //10-->0.0001
                var spreadType = pm.SpreadType;
                var spreadBn = (decimal)(pm.SpreadBalance * Math.Pow(10, -1 * digits));
                decimal center0, center1;
                if (meta?.spreadFromBid == true) //spreadFromBid
                {
                    center0 = e.SourceBidRaw;
                    center1 = e.SourceAskRaw;
                }
                else
                {
                    // Mid price rounded first: bid 1.10000 and ask 1.10003 at 5 digits give
                    // 1.100015, which rounds to even as 1.10002.
                    center0 = MathRound((e.SourceBidRaw + e.SourceAskRaw) / 2, digits);
                    center1 = center0;
                }

                sb = center0 + spreadBn; //add of spreadBalance on SrcBid
                switch (spreadType)
                {
                    case ArkSpreadType.Fixed: //shift by a fixed spread
                        // Fixed: the ask sits exactly spread above the shifted bid, e.g. mid
                        // 1.10002 with balance 0.00001 and spread 0.0001 gives bid 1.10003 and ask
                        // 1.10013.
                        sa = sb + spread;
                        break;
                    case ArkSpreadType.SourcePlus: //add the spread and the balance on the ask side
                        sa = center1 + spread + spreadBn;
                        break;
                    // Any other spread type leaves the ask at the raw source ask while the bid
                    // still moves.
                    default: //different spread
                        break;
                }
            }
            // A missing source side stays missing publicly; without this the balance would publish
            // a price near zero.
            if (e.SourceBidRaw == 0m) //don't affect the bid==0 situation
                sb = 0m;
            if (e.SourceAskRaw == 0m) //don't affect the ask==0 situation
                sa = 0m;
            // Policy or not, the public quote lands here rounded.
            SetBid(e, sb, digits);
            SetAsk(e, sa, digits);
        }

        /// <summary>Source side of the book: the provider quote itself.</summary>
        private static void SetSourceBid(Entry e, decimal v, int d)
        {
            e.SourceBidRaw = MathRound(v, d);
            if (e.SourceBidRaw != 0m) e.LastValidSourceBid = MathRound(e.SourceBidRaw, d);
        }

        private static void SetSourceAsk(Entry e, decimal v, int d)
        {
            e.SourceAskRaw = MathRound(v, d);
            if (e.SourceAskRaw != 0m) e.LastValidSourceAsk = MathRound(e.SourceAskRaw, d);
        }

        private static void SetBid(Entry e, decimal v, int d)
        {
            e.BidRaw = MathRound(v, d);
            if (e.BidRaw != 0m) e.LastValidBid = MathRound(e.BidRaw, d);
        }

        private static void SetAsk(Entry e, decimal v, int d)
        {
            e.AskRaw = MathRound(v, d);
            if (e.AskRaw != 0m) e.LastValidAsk = MathRound(e.AskRaw, d);
        }

        /// <summary>
        /// Culture-invariant parse; false for null or unparsable input.
        /// </summary>
        private static bool TryParse(string s, out decimal v)
        {
            v = default;
            // NumberStyles.Float accepts exponents such as "1.2E-3" but rejects thousands
            // separators.
            return s != null && decimal.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }
    }
}
