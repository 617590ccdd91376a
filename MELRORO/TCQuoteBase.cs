using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MELRORO
{
    public abstract class TCQuoteBase : TCSymbolInfoBase
    {
        private long _processedOrderBooks;
        private long _deadOrderBooks;
        public const int MaxCollectedTicks = 2000000;

        public virtual TimeSpan VenueTimeOffset => TimeSpan.Zero;

        /// <summary>
        /// The offset is venue time minus UTC: with an offset of +02:00, a venue 12:00 maps to
        /// 10:00 UTC. ToVenueTime is the reverse and marks the result Unspecified.
        /// </summary>
        protected DateTime ToUtc(DateTime venueTime) => DateTime.SpecifyKind(venueTime - VenueTimeOffset, DateTimeKind.Utc);
        protected DateTime ToVenueTime(DateTime utc) => DateTime.SpecifyKind(utc + VenueTimeOffset, DateTimeKind.Unspecified);


        public bool EnabledQuoteBase { get; set; }
        public TCQuoteBaseSettings Settings { get; }


        public TCCounter CounterQuotes { get; } = new TCCounter("Quotes", "timer");
        private ConcurrentDictionary<string, TCQuoteItem> _quotes { get; } = new();
        private ConcurrentDictionary<string, long> _deadMessageSymbols { get; } = new();

        public int OrderBookMaxLevels { get; set; } = 20;
        public TCCounter CounterOrderBooks { get; } = new TCCounter("OrderBooks", "timer");
        private readonly ConcurrentDictionary<string, TCOrderBookItem> _orderBooks = new();

        protected TCQuoteBase(TCQuoteBaseSettings settings) : base(settings) {
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public Action<TCQuote>? OnQuote { get; set; }
        public Action<TCQuoteItem, bool>? OnSymbolSubscribe { get; set; }
        public Action<TCQuoteItem, bool>? OnSymbolUnsubscribe { get; set; }


        public IReadOnlyDictionary<string, TCQuoteItem> Quotes => _quotes;
        public long ProcessedQuotesCount { get; protected set; }
        public long DeadMessageQuotesCount { get; protected set; }
        public IReadOnlyDictionary<string, long> DeadMessageSymbols => _deadMessageSymbols;


        public void UpdateQuote(string symbolKey, double bid, double ask)
        {
            if (_quotes.TryGetValue(symbolKey, out TCQuoteItem quoteInfo)) {
                TCQuote quote = new(DateTime.UtcNow, symbolKey, quoteInfo.Name, bid, ask);

                // Benchmark symbols take a separate update path; the match ignores case.
                if (IsSimulationBenchmarkSymbol(symbolKey))
                    quoteInfo.UpdateForBenchmarkLoadTest(quote);
                else
                    quoteInfo.Update(quote);

                ProcessedQuotesCount++;
                CounterQuotes.Increment();
                OnQuote?.Invoke(quote);
                return;
            }
            else {
                // Quotes for keys with no subscription are never dropped silently: they are
                // counted in total and per key, and logged as counter errors.
                DeadMessageQuotesCount++;
                _deadMessageSymbols.AddOrUpdate(symbolKey, 1, (_, n) => n + 1);
                CounterQuotes.IncrementError("Symbol '" + symbolKey + "' not found in symbols list.");
            }
        }

        public TCQuoteItem GetQuote(string symbolKey)
        {
            if (_quotes.TryGetValue(symbolKey, out TCQuoteItem quoteInfo))
                return quoteInfo;

            throw new Exception("Quote for symbol '" + symbolKey + "' not found.");
        }

        public void Subscribe(string symbolKey)
        {
            try {
                if (_symbols.TryGetValue(symbolKey, out TCSymbolInfo? symbol)) {
                    TCQuoteItem quoteNew = new TCQuoteItem(symbolKey, symbol.Name, symbol.Digits);

                    // A repeated Subscribe is reported as a refusal with the existing item, and
                    // the venue is not called again.
                    if (_quotes.TryGetValue(symbolKey, out TCQuoteItem? quoteExisting)) {
                        string msg = "Symbol '" + symbolKey + "' already subscribed.";
                        quoteExisting.SubscriptionMessage = msg;
                        LogWarn(msg, TCLogOrigin.SYS);
                        OnSymbolSubscribe?.Invoke(quoteExisting, false);
                    }
                    else {
                        // The venue call comes first, so the quote is stored only after it
                        // succeeds; if it throws, nothing is added and the catch reports and
                        // rethrows.
                        SubscribeSymbol(symbolKey);
                        quoteNew.IsSubscribed = true;
                        quoteNew.SubscriptionMessage = "Subscribed";
                        _quotes[symbolKey] = quoteNew;
                        OnSymbolSubscribe?.Invoke(quoteNew, true);
                    }
                }
                else {
                    LogWarn("Symbol '" + symbolKey + "' not found in symbols list.", TCLogOrigin.SYS);

                    var quote = new TCQuoteItem(symbolKey, string.Empty, 0) {
                        IsSubscribed = false,
                        SubscriptionMessage = "Symbol not found in symbols list."
                    };
                    OnSymbolSubscribe?.Invoke(quote, false);
                }
            }
            catch (Exception ex) {
                LogError(ex.Message, TCLogOrigin.SYS);
                SetStatus(TCConnectionStatus.ERROR);

                _symbols.TryGetValue(symbolKey, out TCSymbolInfo? symbol);

                TCQuoteItem quote = new TCQuoteItem(symbolKey, symbol?.Name ?? string.Empty, symbol?.Digits ?? 0);
                quote.IsSubscribed = false;
                quote.SubscriptionMessage = ex.Message;
                OnSymbolSubscribe?.Invoke(quote, false);

                throw;
            }
        }

        public void Unsubscribe(string symbolKey)
        {
            try {
                if (_symbols.TryGetValue(symbolKey, out TCSymbolInfo? symbol)) {
                    if (!_quotes.ContainsKey(symbolKey)) {
                        string msg = "Symbol '" + symbolKey + "' not subscribed.";
                        LogWarn(msg, TCLogOrigin.SYS);

                        var quote = new TCQuoteItem(symbolKey, symbol.Name, symbol.Digits) {
                            IsSubscribed = false,
                            SubscriptionMessage = msg
                        };

                        OnSymbolUnsubscribe?.Invoke(quote, false);
                    }
                    else {
                        // If the venue call throws, the quote stays in _quotes, and the catch
                        // reports it with IsSubscribed true to show the subscription is still
                        // active.
                        UnsubscribeSymbol(symbolKey);

                        if (_quotes.TryRemove(symbolKey, out var existing)) {
                            existing.IsSubscribed = false;
                            existing.SubscriptionMessage = "Unsubscribed";
                            OnSymbolUnsubscribe?.Invoke(existing, true);
                        }
                    }
                }
                else {
                    LogWarn("Symbol '" + symbolKey + "' not found in symbols list.", TCLogOrigin.SYS);
                    var quote = new TCQuoteItem(symbolKey, string.Empty, 0) {
                        IsSubscribed = false,
                        SubscriptionMessage = "Symbol not found in symbols list."
                    };
                    OnSymbolUnsubscribe?.Invoke(quote, false);
                }
            }
            catch (Exception ex) {
                LogError(ex.Message, TCLogOrigin.SYS);
                SetStatus(TCConnectionStatus.ERROR);

                _symbols.TryGetValue(symbolKey, out TCSymbolInfo? symbol);

                TCQuoteItem quote = new TCQuoteItem(symbolKey, symbol?.Name ?? string.Empty, symbol?.Digits ?? 0);
                quote.IsSubscribed = true;
                quote.SubscriptionMessage = ex.Message;
                OnSymbolUnsubscribe?.Invoke(quote, false);

                throw;
            }
        }

        public virtual void SubscribeSymbol(string symbolKey)
        {
            string msg = GetType().Name + ".SubscribeSymbol() method not implemented!";
            LogFatal(msg, origin: TCLogOrigin.SYS);
            SetStatus(TCConnectionStatus.FATAL);
            throw new NotImplementedException(msg);
        }

        public virtual void UnsubscribeSymbol(string symbolKey)
        {
            string msg = GetType().Name + ".UnsubscribeSymbol() method not implemented!";
            LogFatal(msg, origin: TCLogOrigin.SYS);
            SetStatus(TCConnectionStatus.FATAL);
            throw new NotImplementedException(msg);
        }

        public void SubscribeAll()
        {
            // Subscribe rethrows, so one venue failure stops the loop and the remaining symbols
            // are left unsubscribed.
            foreach (var symbol in Symbols)
                Subscribe(symbol.Key);
        }

        public void UnsubscribeAll()
        {
            foreach (var symbol in Symbols)
                Unsubscribe(symbol.Key);
        }

        public void ClearDeadMessageSymbols() => _deadMessageSymbols.Clear();
        public void ClearDeadMessageSymbols(string symbolKey) => _deadMessageSymbols.TryRemove(symbolKey, out _);

        public void ClearQuotesCounters()
        {
            ProcessedQuotesCount = 0;
            DeadMessageQuotesCount = 0;

            ClearDeadMessageSymbols();
            // Only per-symbol tick counts and quote counters are reset; the CounterQuotes timer
            // and the order book counters are left as they are.
            foreach (var symbol in _symbols.Values)
                symbol.ProcessedTicksCount = 0;
        }

        private static bool IsSimulationBenchmarkSymbol(string symbolKey)
        {
            if (string.IsNullOrWhiteSpace(symbolKey))
                return false;

            return string.Equals(symbolKey, "BENCHMARK1K", StringComparison.OrdinalIgnoreCase)
                || string.Equals(symbolKey, "BENCHMARK10K", StringComparison.OrdinalIgnoreCase)
                || string.Equals(symbolKey, "BENCHMARK100K", StringComparison.OrdinalIgnoreCase)
                || string.Equals(symbolKey, "BENCHMARK500K", StringComparison.OrdinalIgnoreCase)
                || string.Equals(symbolKey, "BENCHMARK1MLN", StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Whether order books are enabled at all. Off by default: a quote-only deployment never
        /// pays for depth.
        /// </summary>
        public bool EnabledOrderBookBase { get; set; }

        /// <summary>
        /// True when order books are enabled AND this adapter actually streams depth — i.e. it
        /// overrides <see cref="SubscribeOrderBookSymbol"/>. Quote-only adapters expose false here
        /// even when order books are enabled.
        /// </summary>
        public bool SupportsOrderBook => EnabledOrderBookBase && Overrides(nameof(SubscribeOrderBookSymbol), typeof(TCQuoteBase));

        /// <summary>Books processed since the connection was built.</summary>
        public long ProcessedOrderBooksCount => Interlocked.Read(ref _processedOrderBooks);

        /// <summary>
        /// Books that arrived for a symbol with no subscription — a venue stream still running
        /// after <see cref="UnsubscribeOrderBook"/>, or a race around Unsubscribe.
        /// </summary>
        public long DeadMessageOrderBooksCount => Interlocked.Read(ref _deadOrderBooks);


        /// <summary>Fires once per processed book, on the thread that published it — keep it short.</summary>
        public Action<TCOrderBook>? OnOrderBook { get; set; }
        public Action<TCOrderBookItem, bool>? OnOrderBookSubscribe { get; set; }
        public Action<TCOrderBookItem, bool>? OnOrderBookUnsubscribe { get; set; }

        /// <summary>Subscribed books, keyed by symbol key.</summary>
        public IReadOnlyDictionary<string, TCOrderBookItem> OrderBooks => _orderBooks;

        /// <summary>Latest book for a symbol, or null when it has no active subscription.</summary>
        public TCOrderBook? GetOrderBook(string symbolKey)
            => _orderBooks.TryGetValue(symbolKey, out TCOrderBookItem book) ? book.Last : null;


        /// <summary>
        /// True when the adapter streams depth AND the venue can publish a book for this symbol.
        /// Not the same as <see cref="SupportsOrderBook"/>: that is an adapter capability, this is
        /// per symbol.
        /// </summary>
        public bool SymbolSupportsOrderBook(string symbolKey)
            => SupportsOrderBook && Symbols.TryGetValue(symbolKey, out TCSymbolInfo? info) && IsOrderBookAvailable(info);


        /// <summary>
        /// Whether the venue publishes a book for this particular instrument. Defaults to every
        /// symbol: adapters where availability differs per symbol override this.
        /// </summary>
        protected virtual bool IsOrderBookAvailable(TCSymbolInfo info) => true;


        /// <summary>
        /// Subscribe to a live order book. Returns false when the symbol is unknown, the adapter
        /// has no depth feed, the venue publishes no book for it, the venue call fails, or the
        /// symbol is already subscribed — every refusal is reported through
        /// <see cref="OnOrderBookSubscribe"/> too, exactly like quote subscriptions.
        /// </summary>
        public bool SubscribeOrderBook(string symbolKey)
        {
            if (!Symbols.TryGetValue(symbolKey, out TCSymbolInfo? symbol))
                return RefuseSubscribe(new TCOrderBookItem(symbolKey, string.Empty, 0), $"Order book: symbol '{symbolKey}' not found in symbols list.");

            var who = Who(symbolKey, symbol.Name);

            // Order books are checked in this order: unknown symbol, an adapter without depth,
            // then a symbol with no venue book. Each refusal goes to OnOrderBookSubscribe with the
            // reason.
            if (!SupportsOrderBook)
                return RefuseSubscribe(new TCOrderBookItem(symbolKey, symbol.Name, symbol.Digits), $"Order book for {who} refused: {GetType().Name} does not stream market depth.");

            if (!IsOrderBookAvailable(symbol))
                return RefuseSubscribe(new TCOrderBookItem(symbolKey, symbol.Name, symbol.Digits), $"Order book for {who} refused: the venue publishes no book for this symbol.");

            var item = new TCOrderBookItem(symbolKey, symbol.Name, symbol.Digits);

            // The item is reserved before the venue call, so concurrent subscribes for one key
            // call the venue only once; the loser reports a refusal with the existing item.
            if (!_orderBooks.TryAdd(symbolKey, item)) {
                var existing = _orderBooks[symbolKey];
                existing.SubscriptionMessage = $"Order book for {who} already subscribed.";
                LogWarn(existing.SubscriptionMessage, TCLogOrigin.SYS);
                OnOrderBookSubscribe?.Invoke(existing, false);
                return false;
            }

            try {
                SubscribeOrderBookSymbol(symbolKey);
            }
            catch (Exception ex) {
                // On a failed venue call the reservation is removed, so a later attempt can try
                // again.
                _orderBooks.TryRemove(symbolKey, out _);
                return RefuseSubscribe(item, $"Order book for {who} failed: {ex.Message}", error: true);
            }

            // IsSubscribed becomes true only after the venue accepts. While the call runs, depth
            // that arrives is already published into this item.
            item.IsSubscribed = true;
            item.SubscriptionMessage = "Subscribed";
            LogInfo($"Order book subscribed: {who}.", TCLogOrigin.SYS);
            OnOrderBookSubscribe?.Invoke(item, true);
            return true;
        }

        public bool UnsubscribeOrderBook(string symbolKey)
        {
            string name = Symbols.TryGetValue(symbolKey, out TCSymbolInfo? symbol) ? symbol.Name : string.Empty;
            var who = Who(symbolKey, name);

            if (!_orderBooks.TryRemove(symbolKey, out TCOrderBookItem? item)) {
                string message = $"Order book for {who} not subscribed.";
                LogWarn(message, TCLogOrigin.SYS);
                OnOrderBookUnsubscribe?.Invoke(new TCOrderBookItem(symbolKey, name, symbol?.Digits ?? 0) { IsSubscribed = false, SubscriptionMessage = message }, false);
                return false;
            }

            // The item leaves the map before the venue is told to stop, so depth still arriving
            // counts as dead messages. A venue failure is logged, but the unsubscribe is still
            // reported as done.
            item.IsSubscribed = false;

            try {
                UnsubscribeOrderBookSymbol(symbolKey);
                item.SubscriptionMessage = "Unsubscribed";
                LogInfo($"Order book unsubscribed: {who}.", TCLogOrigin.SYS);
            }
            catch (Exception ex) {
                item.SubscriptionMessage = $"Unsubscribed (venue call failed: {ex.Message})";
                LogError($"Order book unsubscribe for {who}: venue call failed: {ex.Message}", TCLogOrigin.SYS);
            }

            OnOrderBookUnsubscribe?.Invoke(item, true);
            return true;
        }

        public void UnsubscribeAllOrderBooks()
        {
            // The keys are snapshotted first because each call removes its entry.
            foreach (var key in _orderBooks.Keys.ToArray())
                UnsubscribeOrderBook(key);
        }


        /// <summary>
        /// Tell the venue session to start streaming a symbol's depth. Adapters without depth keep
        /// the default, which throws — but that path is unreachable in practice, because
        /// <see cref="SubscribeOrderBook"/> already refused with a reason before calling here.
        /// </summary>
        protected virtual void SubscribeOrderBookSymbol(string symbolKey) => throw new NotSupportedException(GetType().Name + " does not implement order books.");

        /// <summary>Counterpart of <see cref="SubscribeOrderBookSymbol"/> — stop the depth stream.</summary>
        protected virtual void UnsubscribeOrderBookSymbol(string symbolKey) => throw new NotSupportedException(GetType().Name + " does not implement order books.");


        /// <summary>
        /// Sort, merge and clip a raw snapshot, then publish it. This is the single point through
        /// which a venue hands a book over, so the ordering, sizing and cap rules cannot drift
        /// between adapters. Runs on the caller's thread.
        /// Duplicate prices inside one side are summed: a level's volume is everything resting at
        /// that price, and a venue that repeats a price should not make the UI print it twice.
        /// A book whose best bid is at or above its best ask is published with IsCrossed set.
        /// </summary>
        /// <param name="venueTimestampUtc">
        /// The venue's own send time in UTC, when it names one. Surfaced through TCOrderBook so a
        /// display can show both clocks.
        /// </param>
        protected void UpdateOrderBook(string symbolKey, ReadOnlySpan<TCBookLevel> bids, ReadOnlySpan<TCBookLevel> asks, DateTime? venueTimestampUtc = null, int prunedLevels = 0)
        {
            if (!_orderBooks.TryGetValue(symbolKey, out TCOrderBookItem? item)) {
                Interlocked.Increment(ref _deadOrderBooks);
                CounterOrderBooks.IncrementError($"Order book for '{symbolKey}' has no subscription.");
                return;
            }

            // The cap is at least 1, even when OrderBookMaxLevels is zero or negative.
            int cap = Math.Max(1, OrderBookMaxLevels);
            int dropped = 0;

            // Both sides share one dropped tally, so the count published is the total of invalid
            // levels across bids and asks.
            TCBookLevel[] outBids = Normalise(bids, descending: true, cap, ref dropped);
            TCBookLevel[] outAsks = Normalise(asks, descending: false, cap, ref dropped);

            double sumBid = 0, sumAsk = 0;
            foreach (var l in outBids) sumBid += l.Volume;
            foreach (var l in outAsks) sumAsk += l.Volume;

            // An empty side reports 0 as its best price, and Mid and SpreadPoints stay 0 unless
            // both sides have levels.
            double bestBid = outBids.Length > 0 ? outBids[0].Price : 0;
            double bestAsk = outAsks.Length > 0 ? outAsks[0].Price : 0;

            bool hasMid = outBids.Length > 0 && outAsks.Length > 0;

            TCOrderBook book = new() {
                SymbolKey = symbolKey,
                Name = item.Name,
                Digits = item.Digits,
                Timestamp = DateTime.UtcNow,
                VenueTimestamp = venueTimestampUtc,
                Sequence = item.NextSequence(),
                Bids = outBids,
                Asks = outAsks,
                BestBid = bestBid,
                BestAsk = bestAsk,
                Mid = hasMid ? Math.Round((bestBid + bestAsk) / 2.0, item.Digits + 1) : 0,
                SpreadPoints = hasMid ? Math.Round((bestAsk - bestBid) * Math.Pow(10, item.Digits), 1) : 0,
                SumBidVolume = sumBid,
                SumAskVolume = sumAsk,
                BidShare = sumBid + sumAsk > 0 ? sumBid / (sumBid + sumAsk) : 0.5,
                IsCrossed = hasMid && bestBid >= bestAsk
            };

            item.Publish(book, dropped, prunedLevels);
            Interlocked.Increment(ref _processedOrderBooks);
            CounterOrderBooks.Increment();
            OnOrderBook?.Invoke(book);
        }

        /// <summary>
        /// One side clipped to <paramref name="cap"/>, best price first. Levels must each carry a
        /// positive, finite price and volume — anything else is dropped rather than published
        /// half-formed, and counted in <paramref name="dropped"/>.
        /// </summary>
        private static TCBookLevel[] Normalise(ReadOnlySpan<TCBookLevel> levels, bool descending, int cap, ref int dropped)
        {
            if (levels.IsEmpty)
                return Array.Empty<TCBookLevel>();

            // Invalid levels counted; valid ones accumulated per price.
            var byPrice = new Dictionary<double, (double Volume, int Orders)>(levels.Length);

            foreach (TCBookLevel level in levels) {
                // Written as !(x > 0) so that NaN is rejected as well; zero and negative values
                // fail the same test.
                if (!(level.Price > 0) || !(level.Volume > 0) || double.IsInfinity(level.Price) || double.IsInfinity(level.Volume)) {
                    dropped++;
                    continue;
                }

                // Repeated prices merge into one level: two entries at 1.2 with volumes 3 and 4
                // become one level at 1.2 with volume 7, and their order counts add up too.
                byPrice[level.Price] = byPrice.TryGetValue(level.Price, out (double Volume, int Orders) existing)
                    ? (existing.Volume + level.Volume, existing.Orders + level.Orders)
                    : (level.Volume, level.Orders);
            }

            double[] prices = byPrice.Keys.ToArray();
            // Prices are sorted ascending, which puts the best ask first; bids are reversed so the
            // highest price comes first. Clipping happens only after this, so the cap keeps the
            // best levels.
            Array.Sort(prices);
            if (descending)
                Array.Reverse(prices);

            int take = Math.Min(cap, prices.Length);
            TCBookLevel[] result = new TCBookLevel[take];

            for (int i = 0; i < take; i++) {
                var (volume, orders) = byPrice[prices[i]];
                result[i] = new TCBookLevel(prices[i], volume, orders);
            }

            return result;
        }

        /// <summary>
        /// Count a resync against the book item of one symbol, when that symbol is subscribed.
        /// </summary>
        protected void CountOrderBookResync(string symbolKey)
        {
            if (_orderBooks.TryGetValue(symbolKey, out TCOrderBookItem? item))
                item.CountResync();
        }

        // Subscribes the order books requested at start.
        internal void SubscribeOrderBooksOnStart(List<string> symbolKeys)
        {
            if (symbolKeys == null || symbolKeys.Count == 0)
                return;

            // With no depth support, a single warning stands in for a refusal per symbol, and no
            // subscribe events fire.
            if (!SupportsOrderBook) {
                LogWarn($"{symbolKeys.Count} order book(s) requested at start, but {GetType().Name} does not stream market depth.", TCLogOrigin.SYS);
                return;
            }

            int accepted = 0;
            foreach (string symbolKey in symbolKeys)
                if (SubscribeOrderBook(symbolKey))
                    accepted++;

            LogInfo($"Subscribed to {accepted} of {symbolKeys.Count} order books.", TCLogOrigin.SYS);
        }



        /// <summary>
        /// Rolls the connection's order book counter and the counter of every subscribed book.
        /// </summary>
        internal void RollOrderBookCountersPerSecond(long now)
        {
            CounterOrderBooks.UpdatePerSecond(now);
            foreach ((string _, TCOrderBookItem item) in _orderBooks)
                item.Counter.UpdatePerSecond(now);
        }

        internal void RollOrderBookCountersPer5Seconds(long now)
        {
            CounterOrderBooks.UpdatePer5Seconds(now);
            foreach ((string _, TCOrderBookItem item) in _orderBooks)
                item.Counter.UpdatePer5Seconds(now);
        }

        internal void RollOrderBookCountersPerMinute(long now)
        {
            CounterOrderBooks.UpdatePerMinute(now);
            foreach ((string _, TCOrderBookItem item) in _orderBooks)
                item.Counter.UpdatePerMinute(now);
        }


        private bool RefuseSubscribe(TCOrderBookItem item, string message, bool error = false)
        {
            item.IsSubscribed = false;
            item.SubscriptionMessage = message;

            if (error)
                LogError(message, TCLogOrigin.SYS);
            else
                LogWarn(message, TCLogOrigin.SYS);

            OnOrderBookSubscribe?.Invoke(item, false);
            return false;
        }

        /// <summary>
        /// When the name is empty or equal to the key, only the key is shown; otherwise the name
        /// follows in brackets.
        /// </summary>
        private static string Who(string key, string name) => string.IsNullOrEmpty(name) || name == key ? key : key + " (" + name + ")";


        private readonly SemaphoreSlim _tickHistoryGate = new(1, 1);

        /// <summary>
        /// Fires once per requested window with the stitched result, on the task that loaded it.
        /// A second request — from a second subscriber, or the same one by accident — waits behind
        /// the gate, and this fires for each of them: a caller that may have repeats checks
        /// <see cref="TCTickHistory.FromUtc"/> and <see cref="TCTickHistory.ToUtc"/>.
        /// </summary>
        public Action<TCTickHistory, bool>? OnTickHistory { get; set; }

        /// <summary>True when tick history is enabled AND this adapter can answer it for real.</summary>
        public bool SupportsTickHistory => EnabledQuoteBase && Overrides(nameof(LoadTickRangeAsync), typeof(TCQuoteBase));

        /// <summary>
        /// Every tick this venue has for one symbol between <paramref name="fromUtc"/> and
        /// <paramref name="toUtc"/>, oldest first within each batch.
        ///
        /// <list type="bullet">
        /// <item>A request is served as the venue's own batches, in order, each delivered the moment it arrives.</item>
        /// <item>
        /// <b>One at a time per connection</b> — a second request waits its turn
        /// (<see cref="CancellationToken"/>-cancellable). Parallel requests would come back
        /// interleaved, which is never wanted for one product; use a second
        /// <see cref="TCConnector"/> for a genuinely parallel store. The gate is released
        /// however the request ends.
        /// </item>
        /// </list>
        /// A refusal (not supported, bad range, venue failure, cancellation) comes back as a
        /// result with <see cref="TCTickHistory.Complete"/> false and
        /// <see cref="TCTickHistory.IncompleteReason"/> set.
        /// </summary>
        public async Task<TCTickHistory> LoadTickHistoryAsync(string symbolKey, DateTime fromUtc, DateTime toUtc, Action<IReadOnlyList<TCQuote>>? onBatch = null, IProgress<TCTickHistoryProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            // SpecifyKind only relabels the kind: a local or unspecified time passed here is read
            // as UTC without conversion, so 09:00 local stays 09:00 in the range.
            DateTime from = DateTime.SpecifyKind(fromUtc, DateTimeKind.Utc);
            DateTime to = DateTime.SpecifyKind(toUtc, DateTimeKind.Utc);
            string name = symbolKey != null && Symbols.TryGetValue(symbolKey, out TCSymbolInfo? s) ? s.Name ?? "" : "";
            string who = !string.IsNullOrEmpty(name) && name != symbolKey ? symbolKey + " (" + name + ")" : symbolKey;

            // With no batch callback the ticks are kept for the result, capped at
            // MaxCollectedTicks; with one, every batch goes to the callback and the result carries
            // an empty tick array.
            List<TCQuote>? collected = onBatch == null ? new List<TCQuote>() : null; // a streamed result holds no ticks
            long count = 0;
            DateTime? first = null, last = null;
            DateTime started = DateTime.UtcNow;

            // Every path out of LoadTickHistoryAsync returns through Done, so OnTickHistory fires
            // exactly once per call, with complete false on any refusal, cancellation or failure.
            TCTickHistory Done(bool complete, string? why) {
                var r = new TCTickHistory(symbolKey ?? "", name, from, to, count, first, last, collected?.ToArray() ?? Array.Empty<TCQuote>(), complete, why, (DateTime.UtcNow - started).TotalMilliseconds);
                OnTickHistory?.Invoke(r, complete);
                return r;
            }

            TCTickHistory Refused(string why) {
                LogWarn($"Tick history refused: {who} {from:yyyy-MM-dd HH:mm} → {to:yyyy-MM-dd HH:mm} UTC · {why}", TCLogOrigin.MD);
                return Done(false, why);
            }

            if (!SupportsTickHistory)
                return Refused("tick history is not supported by " + GetType().Name);
            if (string.IsNullOrWhiteSpace(symbolKey))
                return Refused("symbolKey is required");
            // An equal from and to is refused as well, since the range is half-open: ticks are
            // kept when from <= stamp < to.
            if (from >= to)
                return Refused($"empty range: from {from:O} is not before to {to:O}");

            // --- one at a time per connection -------------------------------------------

            if (_tickHistoryGate.CurrentCount == 0)
                LogDebug("Tick history " + who + " waits for the request already running", TCLogOrigin.MD);
            try {
                // The refusals above run before this wait, so they never queue behind a running
                // request. A cancellation here leaves the semaphore untaken, which is why this
                // return sits outside the try whose finally releases it.
                await _tickHistoryGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) {
                LogInfo("Tick history cancelled before it started: " + who, TCLogOrigin.MD);
                return Done(false, "cancelled");
            }

            // --- the request ------------------------------------------------------------

            object gate = new object();
            // Deliver can run on a venue thread after the request has ended; every read and write
            // of count, first, last, collected and closed goes under this lock.
            bool closed = false;        // under gate: no batch is delivered once this window has a result
            string? overflow = null;
            // Progress is the share of this span covered by the newest tick: a 10-hour range whose
            // last tick is 2.5 hours after from reports 25%.
            double total = (to - from).TotalSeconds;
            DateTime lastInfo = DateTime.UtcNow; // drives the progress LogInfo (debug shows a line per batch)
            long batches = 0;
            try {
                {
                    var offset = VenueTimeOffset;
                    LogInfo($"Tick history request: {who} {from:yyyy-MM-dd HH:mm} → {to:yyyy-MM-dd HH:mm} UTC " +
                        $"({(to - from).TotalDays:0.#} d) · venue clock UTC{(offset >= TimeSpan.Zero ? "+" : "-")}{offset.Duration():hh\\:mm}", TCLogOrigin.MD);
                }

                Task Venue() => LoadTickRangeAsync(symbolKey, from, to, Deliver, cancellationToken);

                // Task.Run keeps an adapter that does synchronous work before its first await from
                // running on the caller's thread.
                await Task.Run(Venue, cancellationToken).ConfigureAwait(false);

                // Once we are past the venue, a result exists and no late batch may change it.
                lock (gate)
                    closed = true;

                // An overflow is reported only after the venue call has finished, by rethrowing it
                // into the general catch, so it comes back as an incomplete result with this
                // message as the reason.
                if (overflow != null)
                    throw new InvalidOperationException(overflow);

                double ms = (DateTime.UtcNow - started).TotalMilliseconds;
                if (count == 0)
                    LogWarn($"Tick history loaded: {who} · the venue returned no ticks for {from:yyyy-MM-dd HH:mm} → {to:yyyy-MM-dd HH:mm} UTC · {ms:0} ms", TCLogOrigin.MD);
                else
                    LogInfo($"Tick history loaded: {who} · {count} tick(s) {first:yyyy-MM-dd HH:mm:ss} → {last:yyyy-MM-dd HH:mm:ss} UTC " +
                        $"in {batches} batch(es) · {ms:0} ms", TCLogOrigin.MD);
                return Done(true, null);
            }
            catch (OperationCanceledException) {
                lock (gate)
                    closed = true;
                LogInfo($"Tick history cancelled: {who} after {count} tick(s) · {(DateTime.UtcNow - started).TotalMilliseconds:0} ms", TCLogOrigin.MD);
                return Done(false, "cancelled");
            }
            catch (Exception ex) {
                lock (gate)
                    closed = true;
                LogWarn($"Tick history failed: {who} after {count} tick(s) · {ex.Message}", TCLogOrigin.MD);
                return Done(false, ex.Message);
            }
            finally {
                // Released on every path once WaitAsync has succeeded, so a failed or cancelled
                // request never blocks the next one.
                _tickHistoryGate.Release();
            }

            // --- the batch sink ---------------------------------------------------------

            // Exactly once per batch, on whichever thread the venue uses, with the ticks the venue
            // gave us: its granularity is the granularity, there is no resampling here. Out-of-range
            // ticks are dropped and the rest sorted ascending — a venue that promises both is trusted
            // about neither.
            void Deliver(IReadOnlyList<TCQuote> batch) {
                if (batch == null || batch.Count == 0)
                    return;

                // Filtering and sorting happen outside the lock to keep lock time short; only the
                // shared totals are updated under it.
                var ticks = batch.Where(q => q.Timestamp >= from && q.Timestamp < to).OrderBy(q => q.Timestamp).ToList();

                lock (gate) {
                    if (closed)
                        return;
                    // A batch is counted even when every tick in it falls outside the range, so
                    // batches can exceed the number of non-empty deliveries.
                    batches++;
                    if (ticks.Count == 0)
                        return; // a venue page made only of out-of-range stamps

                    count += ticks.Count;
                    // first and last are taken as a minimum and maximum across batches, so they
                    // stay correct when a venue delivers batches out of order.
                    if (first == null || ticks[0].Timestamp < first) first = ticks[0].Timestamp;
                    if (last == null || ticks[^1].Timestamp > last) last = ticks[^1].Timestamp;

                    if (collected != null) {
                        // Checked before adding, so collected never grows past MaxCollectedTicks;
                        // the batch that would cross it is discarded whole and the window closes.
                        if (collected.Count + ticks.Count > MaxCollectedTicks) {
                            overflow = $"more than {MaxCollectedTicks:N0} ticks — pass a batch callback to stream them";
                            closed = true;
                            return;
                        }
                        collected.AddRange(ticks);
                    }
                    else
                        onBatch!(ticks);

                    double pct = total <= 0 ? 100 : Math.Clamp((last.Value - from).TotalSeconds / total * 100, 0, 100);
                    LogDebug($"Tick history batch {who}: +{ticks.Count} tick(s) {ticks[0].Timestamp:yyyy-MM-dd HH:mm:ss} → {ticks[^1].Timestamp:yyyy-MM-dd HH:mm:ss} UTC · {count} so far", TCLogOrigin.MD);
                    // Info-level progress is logged at most once per five seconds, however many
                    // batches arrive in between.
                    if (DateTime.UtcNow - lastInfo > TimeSpan.FromSeconds(5)) {
                        lastInfo = DateTime.UtcNow;
                        LogInfo($"Tick history progress {who}: {count} tick(s) through {last:yyyy-MM-dd HH:mm} UTC · {pct:0}%", TCLogOrigin.MD);
                    }
                    progress?.Report(new TCTickHistoryProgress(symbolKey, last.Value, count, pct));
                }
            }
        }

        /// <summary>
        /// The venue's half of the contract: stream <paramref name="fromUtc"/> → <paramref name="toUtc"/>,
        /// oldest first, in as many batches as the venue serves — <paramref name="deliver"/> once per
        /// batch, in the order the venue produces them. The library sorts, drops out-of-range stamps
        /// and stitches; a venue simply hands over what it has.
        /// </summary>
        protected virtual Task LoadTickRangeAsync(string symbolKey, DateTime fromUtc, DateTime toUtc, Action<IReadOnlyList<TCQuote>> deliver, CancellationToken cancellationToken)
            => throw new NotSupportedException(GetType().Name + " does not provide tick history");
    }
}
