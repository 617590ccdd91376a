/*
 * Exposes four MCP tools over the order-book state that the account store keeps: one writes a
 * subscription, and three read either the store's streaming rows or the adapter's live book items.
 * Every tool first resolves the account through Resolve.Account. The read tools then go through
 * StreamingRow, which uses FindSymbol to turn the caller's text into a symbol key and NotStreaming
 * to choose the error when no streaming row exists. orderbook_watch polls the adapter's live item
 * directly, taking counter baselines before its loop and differences after it. Prices are rounded
 * to clamped digits, and quote comparisons use a half-point tolerance derived from the same
 * digits.
 */
using System.ComponentModel;
using HFTTrader.Core.Mcp;
using HFTTrader.Core.Services;
using ModelContextProtocol.Server;
using MELRORO;

namespace HFTTrader.Mcp.Tools;

/// <summary>
/// The order book (market depth) of connector accounts — price ladders per side with their
/// volumes, streamed independently from the quote (<see cref="MELRORO.ITCAdapter.OrderBooks"/>):
///
/// <list type="number">
/// <item><c>account_orderbook_subscribe</c> (write) — turn a book on / off for a symbol. Persisted,
///   so a stopped account streams the depth on its next start; live if it is already running</item>
/// <item><c>account_orderbooks</c> — the running accounts' streaming books, one row each: best
///   bid/ask, spread, the levels present per side, the volumes actually published (summed),
///   updates per second, age, and what was dropped / pruned / crossed</item>
/// <item><c>orderbook_get</c> — one symbol's latest book, full: levels best-first with price,
///   aggregated volume and order count per level</item>
/// <item><c>orderbook_watch</c> — sample a book for a few seconds and judge it: update rate,
///   crossed books, empty sides, gaps between updates, and how often its top equals the quote
///   when the quote is subscribed too — a book-vs-quote consistency check</item>
/// </list>
///
/// An account that does not stream order books (see <c>connectors_list</c> → <c>features.order_book</c>)
/// refuses subscriptions, and a symbol without a streaming book reports why instead of an empty table.
/// Level prices are rounded to the book's digits.
/// </summary>
[McpServerToolType]
public sealed class OrderBookTools
{
    /// <summary>
    /// The single source for account records, running state, adapter instances, saved
    /// subscriptions, order-book rows and symbol books; every tool and helper reads through it.
    /// </summary>
    private TcAccountStore _store;
    /// <summary>
    /// Levels per side that orderbook_get returns when the caller gives none; MaxLevels is the
    /// upper clamp for that argument.
    /// </summary>
    private const int DefaultLevels = 10;
    private const int MaxLevels = 50;
    /// <summary>
    /// Delay between passes of the orderbook_watch loop; at 50 ms a 5-second watch makes at most
    /// about 100 passes, so books published faster than that show in published but not in
    /// observedByPolling.
    /// </summary>
    private const int PollMs = 50;

    /// <summary>
    /// The store is injected once and shared by all four tools.
    /// </summary>
    public OrderBookTools(TcAccountStore store) => _store = store;

    [McpServerTool(Name = "account_orderbook_subscribe", Title = "Subscribe order books",
        Idempotent = true, OpenWorld = true),
     Description("Turn the ORDER BOOK (market depth) of symbols on (on=true) or off (on=false) for "
      + "an account — a stream of its own, independent of the quote subscription (account_subscribe). "
      + "Persisted, so a stopped account streams the book on its next start; on a running account it "
      + "starts at once. Refused for connectors without depth (see connectors_list features.order_book) "
      + "and for symbols the venue publishes no book for. Depth costs far more than top of book — "
      + "subscribe only what you need. Then check it with account_orderbooks / orderbook_get / orderbook_watch."),
     McpScope(McpScope.Manage)]
    public async Task<string> AccountOrderBookSubscribe(
        [Description("Account name or id.")] string account,
        [Description("Symbols to change — names or keys from account_symbols (at most 50 per call).")] string[] symbols,
        [Description("true = stream the book, false = stop it. Default true.")] bool on = true,
        CancellationToken ct = default)
    {
        // The support flag is read once and used both for the refusal and for the
        // supportsOrderBook field of the reply.
        var rec = Resolve.Account(_store, account);
        var supports = _store.SupportsOrderBook(rec.Id);
        // Only turning a book on is refused here, so an off request on a connector without depth
        // still reaches the store.
        if (on && !supports)
            throw Fail.With($"\"{rec.Name}\" ({rec.AdapterType}) does not stream order books — see connectors_list: features.order_book.");

        // Normalisation: a null array becomes empty, null entries become "", each entry is
        // trimmed, blanks are dropped, and duplicates are removed case-insensitively, keeping the
        // first spelling; ["EURUSD", " eurusd ", "", null] becomes ["EURUSD"].
        var wanted = (symbols ?? Array.Empty<string>()).Select(s => (s ?? "").Trim()).Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (wanted.Count == 0) throw Fail.With("Give at least one symbol (name or key from account_symbols).");
        // The limit is checked after de-duplication, so 60 entries with 15 repeats pass as 45
        // symbols.
        if (wanted.Count > 50) throw Fail.With($"{wanted.Count} symbols in one call — at most 50 (depth is expensive).");

        var results = new List<object>();
        var okCount = 0;
        foreach (var text in wanted)
        {
            // Cancellation is checked between symbols; symbols already changed in this call stay
            // changed.
            ct.ThrowIfCancellationRequested();
            // An unknown symbol becomes a failed result entry instead of an exception, so the
            // remaining symbols are still processed.
            var hit = FindSymbol(rec.Id, text);
            if (hit is null)
            {
                results.Add(new { symbol = text, ok = false,
                    message = $"\"{text}\" is not in this account's symbol book — use account_symbols (the account must have been started once to load its catalog)." });
                continue;
            }

            // The store call runs on the thread pool; the token can cancel it only before it
            // starts, not while the store is changing the subscription.
            var r = await Task.Run(() => _store.SetOrderBookSubscription(rec.Id, hit.Value.SymbolKey, on), ct);
            if (r.Ok) okCount++;
            results.Add(new { symbol = Label(hit.Value.SymbolKey, hit.Value.Name), symbolKey = hit.Value.SymbolKey,
                ok = r.Ok, message = r.Message });
        }

        // running and streaming are read after the loop, so they reflect the subscriptions this
        // call just changed; note is set only when the account is stopped.
        return Json.Of(new
        {
            account = rec.Name,
            on,
            running = _store.State(rec.Id).Running,
            supportsOrderBook = supports,
            okCount,
            results,
            streaming = _store.OrderBookRows(rec.Id).Count,
            note = _store.State(rec.Id).Running
                ? null
                : "The account is stopped: the setting is saved and the book streams on the next start.",
        });
    }

    [McpServerTool(Name = "account_orderbooks", Title = "Streaming order books",
        ReadOnly = true, OpenWorld = false),
     Description("Every order book an account is streaming, one row each: best bid/ask, spread in "
      + "points, levels per side, summed volumes (lots), bid share, updates per second, age of the "
      + "last book, what was dropped/pruned/crossed, and the symbol's quote with whether the book's "
      + "top equals it. Also says whether the connector supports order books at all. Empty when the "
      + "account is stopped or nothing is subscribed.")]
    public string AccountOrderBooks(
        [Description("Account name or id.")] string account,
        [Description("Max rows, 1–500. Default 100.")] int limit = 100)
    {
        // The rows are read once, so count, totalPerSecond, truncated and the returned rows all
        // come from the same collection.
        var rec = Resolve.Account(_store, account);
        var rows = _store.OrderBookRows(rec.Id);
        // The adapter is null when the account is not running; the null-conditionals then report
        // both adapter counters as 0.
        var adapter = _store.Adapter(rec.Id);
        var now = DateTime.UtcNow;
        // limit 0 becomes 1 and 1000 becomes 500; truncated is true only when more rows exist than
        // were taken.
        var take = Math.Clamp(limit, 1, 500);
        var supports = _store.SupportsOrderBook(rec.Id);
        // The note puts "no order books" before "nothing streaming" and is null when the connector
        // supports books and at least one row exists.
        return Json.Of(new
        {
            account = rec.Name,
            adapter = rec.AdapterType,
            running = _store.State(rec.Id).Running,
            supportsOrderBook = supports,
            count = rows.Count,
            totalPerSecond = rows.Sum(r => r.PerSecond),
            processedOrderBooksCount = adapter?.ProcessedOrderBooksCount ?? 0,
            deadMessageOrderBooksCount = adapter?.DeadMessageOrderBooksCount ?? 0,
            truncated = rows.Count > take,
            rows = rows.Take(take).Select(r => Row(r, now)).ToList(),
            note = !supports ? $"{rec.AdapterType} does not stream order books."
                : rows.Count == 0 ? "No book is streaming — subscribe with account_orderbook_subscribe (the account must be running)." : null,
        });
    }

    [McpServerTool(Name = "orderbook_get", Title = "Order book snapshot",
        ReadOnly = true, OpenWorld = false),
     Description("The latest order book of one symbol: sequence, timestamps (MELRORO receive time and the "
      + "venue's own), best bid/ask, spread, summed volumes, bid share, and the top levels per side "
      + "best-first as {price, lots, orders} (lots = the same unit as order lot size; orders = 0 when "
      + "the venue does not report it). Includes the quote and whether the book's top equals it. The "
      + "symbol must already be streaming: call account_orderbook_subscribe first.")]
    public string OrderBookGet(
        [Description("Account name or id.")] string account,
        [Description("Symbol name or key.")] string symbol,
        [Description("Levels per side to return, 1–50. Default 10.")] int levels = DefaultLevels)
    {
        var rec = Resolve.Account(_store, account);
        // StreamingRow throws for an empty, unknown, unsupported or non-streaming symbol, so row
        // here always has a streaming entry.
        var row = StreamingRow(rec, symbol);
        // Last is null when the subscription exists but no book has arrived yet; that case gets
        // its own error instead of empty ladders.
        var b = row.Last ?? throw Fail.With(
            $"The book of {Label(row.SymbolKey, row.Name)} is subscribed on \"{rec.Name}\" but no update has arrived yet — "
            + "try again in a moment (or orderbook_watch); if it stays empty the market is closed or the venue sends no depth for it.");
        // levels 0 becomes 1 and levels 200 becomes 50.
        var shown = Math.Clamp(levels, 1, MaxLevels);
        var now = DateTime.UtcNow;
        // Math.Round(double, int) throws ArgumentOutOfRangeException outside 0–15, so the book's
        // digits are clamped before any level price is rounded.
        var digits = Math.Clamp(b.Digits, 0, 15);
        // The digits field reports row.Digits, while level prices are rounded with the book's own
        // clamped digits.
        return Json.Of(new
        {
            account = rec.Name,
            symbol = Label(row.SymbolKey, row.Name), symbolKey = row.SymbolKey, digits = row.Digits,
            sequence = b.Sequence,
            timestamp = b.Timestamp,
            venueTimestamp = b.VenueTimestamp,
            ageMs = AgeMs(b, now),
            bestBid = b.BestBid, bestAsk = b.BestAsk, mid = b.Mid,
            spreadPoints = Math.Round(b.SpreadPoints, 2),
            bidLevels = b.Bids.Length, askLevels = b.Asks.Length,
            sumBidVolume = Math.Round(b.SumBidVolume, 4), sumAskVolume = Math.Round(b.SumAskVolume, 4),
            bidShare = Math.Round(b.BidShare, 4),
            crossed = b.IsCrossed,
            perSecond = row.PerSecond,
            quote = QuoteOf(row, b),
            bids = b.Bids.Take(shown).Select(l => Level(l, digits)).ToList(),
            asks = b.Asks.Take(shown).Select(l => Level(l, digits)).ToList(),
            note = "Levels are best-first (bids by descending price, asks ascending), aggregated by price. "
                 + "The sums cover every level the connector keeps, not only the ones shown.",
        });
    }

    [McpServerTool(Name = "orderbook_watch", Title = "Watch an order book",
        ReadOnly = true, OpenWorld = false),
     Description("Sample a streaming order book for a few seconds and judge it — the tool to verify a "
      + "venue's book end to end. Polls the live book every ~50 ms and reports: books published "
      + "(sequence delta) and books per second, the fewest/most levels per side, crossed books "
      + "(best bid >= best ask), levels dropped (bad volume/price) and pruned (wrong side of the "
      + "quote) during the window, the biggest gap between books, min/max spread, how often the "
      + "book's top equalled the quote (when the quote is subscribed), a verdict with plain-language "
      + "issues, and the final snapshot (top 5 per side). The symbol must already be streaming: "
      + "call account_orderbook_subscribe first.")]
    public async Task<string> OrderBookWatch(
        [Description("Account name or id.")] string account,
        [Description("Symbol name or key.")] string symbol,
        [Description("How long to sample, 1–60 seconds. Default 5.")] int seconds = 5,
        CancellationToken ct = default)
    {
        var rec = Resolve.Account(_store, account);
        var row = StreamingRow(rec, symbol);
        var key = row.SymbolKey;
        // A stopped account has no adapter; the live book items exist only on a running one.
        var adapter = _store.Adapter(rec.Id) ?? throw Fail.With($"\"{rec.Name}\" is not running — start it first.");
        // item is the adapter's live object: its Last and counters keep changing while the loop
        // below runs, which is what the baselines measure against.
        if (!adapter.OrderBooks.TryGetValue(key, out var item)) throw NotStreaming(rec, row.SymbolKey, row.Name);

        // seconds 0 becomes 1 and 600 becomes 60.
        var secs = Math.Clamp(seconds, 1, 60);
        // Baselines for the window: if Processed is 1200 here and 1450 after the loop, published
        // is 250 and firstSequence is 1201.
        var processed0 = item.Processed;
        var dropped0 = item.DroppedLevels;
        var pruned0 = item.PrunedLevels;
        var crossed0 = item.CrossedBooks;
        var resync0 = item.Resyncs;
        var digits = Math.Clamp(item.Digits, 0, 15);
        // Half a unit of the last digit; with 5 digits the tolerance is 0.000005, so prices equal
        // to 5 decimals count as equal despite floating-point noise.
        var tolerance = 0.5 / Math.Pow(10, digits);

        // A Stopwatch measures the window, so wall-clock changes do not stretch or cut it.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Starts at -1 so the first non-null book counts as new, unless its own sequence is -1.
        long lastSeq = -1;
        long observed = 0, quoteChecked = 0, quoteMatched = 0, crossedSeen = 0, emptySide = 0;
        // The minimums start at int.MaxValue and stay there when nothing is observed, which is why
        // bookLevels is null when observed is 0.
        int minBids = int.MaxValue, maxBids = 0, minAsks = int.MaxValue, maxAsks = 0;
        // minSpread stays at double.MaxValue when no two-sided book was seen; spreadMinMax is then
        // null.
        double minSpread = double.MaxValue, maxSpread = double.MinValue;
        // Gaps are measured between consecutive observed books using their Timestamp fields; books
        // published between two polls are skipped, so a gap can span several books.
        DateTime? prevStamp = null;
        double maxGapMs = 0;
        bool quoteSeen = false, removed = false;
        TCOrderBook? finalBook = null;

        // The loop ends when the window elapses, when the book disappears, or on cancellation,
        // which throws out of the method.
        while (clock.Elapsed.TotalSeconds < secs)
        {
            ct.ThrowIfCancellationRequested();
            // Checked on every pass, so a book removed mid-watch ends the window early and is
            // reported as an issue.
            if (!adapter.OrderBooks.ContainsKey(key)) { removed = true; break; } // unsubscribed / stopped
            // Last is read once per pass so every statistic in this pass comes from the same book
            // object.
            var b = item.Last;
            // An unchanged sequence means no new book since the previous poll, and that pass adds
            // nothing.
            if (b is not null && b.Sequence != lastSeq)
            {
                lastSeq = b.Sequence;
                finalBook = b;
                observed++;
                minBids = Math.Min(minBids, b.Bids.Length);
                maxBids = Math.Max(maxBids, b.Bids.Length);
                minAsks = Math.Min(minAsks, b.Asks.Length);
                maxAsks = Math.Max(maxAsks, b.Asks.Length);
                // Books with an empty side are kept out of the spread range because they have no
                // spread to measure.
                if (b.Bids.Length == 0 || b.Asks.Length == 0) emptySide++;
                else { minSpread = Math.Min(minSpread, b.SpreadPoints); maxSpread = Math.Max(maxSpread, b.SpreadPoints); }
                if (b.IsCrossed) crossedSeen++;
                if (prevStamp is { } prev)
                    maxGapMs = Math.Max(maxGapMs, (b.Timestamp - prev).TotalMilliseconds);
                prevStamp = b.Timestamp;

                // The comparison needs the quote to be subscribed and to have processed at least
                // one tick, plus both book sides present; otherwise this book is not compared.
                if (adapter.Quotes.TryGetValue(key, out var q) && q.Processed > 0 && b.Bids.Length > 0 && b.Asks.Length > 0)
                {
                    quoteSeen = true;
                    var qBid = q.Bid;
                    var qAsk = q.Ask;
                    if (qBid == q.Bid && qAsk == q.Ask) // consistent snapshot of the two doubles
                    {
                        quoteChecked++;
                        // A book matches only when both best bid and best ask are within tolerance
                        // of the quote.
                        if (Math.Abs(b.BestBid - qBid) <= tolerance && Math.Abs(b.BestAsk - qAsk) <= tolerance)
                            quoteMatched++;
                    }
                }
            }
            // The delay takes the token, so cancelling during the wait throws instead of finishing
            // the window.
            await Task.Delay(PollMs, ct);
        }

        // A floor of 1 ms keeps the per-second rates from dividing by zero.
        var elapsed = Math.Max(clock.Elapsed.TotalSeconds, 0.001);
        var published = item.Processed - processed0;
        var dropped = item.DroppedLevels - dropped0;
        var pruned = item.PrunedLevels - pruned0;
        var crossed = item.CrossedBooks - crossed0;
        var resyncs = item.Resyncs - resync0;
        // The latest Last is preferred over the last polled book, so final can be newer than
        // anything the loop observed.
        finalBook = item.Last ?? finalBook;

        // Null when nothing was compared; 47 matches out of 50 gives 94.0.
        double? topMatches = quoteChecked > 0 ? Math.Round(100.0 * quoteMatched / quoteChecked, 1) : null;
        var issues = new List<string>();
        if (removed) issues.Add("the book was unsubscribed while watching");
        if (published == 0) issues.Add($"no order book update arrived in {elapsed:0.#} s — the market may be closed, or the venue sends no depth for this symbol");
        if (crossed > 0) issues.Add($"{crossed} crossed book(s) (best bid >= best ask) — a venue or merge fault");
        if (emptySide > 0) issues.Add($"{emptySide} book(s) had an empty bid or ask side");
        // A null topMatches fails the pattern, so no issue is added when nothing was compared;
        // 94.0 reports "6%".
        if (topMatches is < 100) issues.Add($"the book's top differed from the quote in {100 - topMatches:0.#}% of the {quoteChecked} books compared " +
            "(expected 100% on a connector that derives both from one feed; a venue may legitimately lag one stream)");
        // Informational only: the verdict below excludes this message by its opening words.
        if (!quoteSeen && published > 0) issues.Add("the quote of this symbol is not subscribed (or has not ticked), so top-of-book was not compared — subscribe it with account_subscribe to compare");

        // no_data whenever nothing was published; otherwise "attention" if any issue exists
        // besides the quote-not-subscribed one, else "ok". The exclusion matches that issue's text
        // prefix, so rewording the message changes verdicts.
        var verdict = published == 0 ? "no_data"
            : issues.Any(i => !i.StartsWith("the quote of this symbol", StringComparison.Ordinal)) ? "attention"
            : "ok";

        // Taken after the loop so final.ageMs describes the book as returned.
        var now = DateTime.UtcNow;
        // maxGapMs is null when fewer than two books were observed, since a gap needs two;
        // firstSequence and lastSequence come from the Processed counter, not from the books'
        // Sequence fields.
        return Json.Of(new
        {
            account = rec.Name,
            symbol = Label(key, item.Name), symbolKey = key,
            seconds = Math.Round(elapsed, 2),
            verdict,
            summary = Summary(item.Name, published, published / elapsed, crossed, topMatches, verdict),
            issues,
            books = new
            {
                published,
                perSecond = Math.Round(published / elapsed, 1),
                observedByPolling = observed,
                firstSequence = processed0 + 1, lastSequence = item.Processed,
                maxGapMs = observed <= 1 ? null : (double?)Math.Round(maxGapMs, 1),
            },
            bookLevels = observed == 0 ? null : new
            {
                bids = new { min = minBids, max = maxBids },
                asks = new { min = minAsks, max = maxAsks },
            },
            spreadMinMax = minSpread == double.MaxValue ? null
                : new { min = Math.Round(minSpread, 2), max = Math.Round(maxSpread, 2) },
            crossed, crossedSeen,
            dropped, pruned, resyncs,
            topEqualsQuotePct = topMatches,
            quoteConsistency = new { quoteChecked, matched = quoteMatched, subscribed = quoteSeen },
            final = finalBook is null ? null : new
            {
                sequence = finalBook.Sequence, timestamp = finalBook.Timestamp, venueTimestamp = finalBook.VenueTimestamp,
                ageMs = AgeMs(finalBook, now),
                bestBid = finalBook.BestBid, bestAsk = finalBook.BestAsk,
                spreadPoints = Math.Round(finalBook.SpreadPoints, 2),
                bidLevels = finalBook.Bids.Length, askLevels = finalBook.Asks.Length,
                sumBidVolume = Math.Round(finalBook.SumBidVolume, 4), sumAskVolume = Math.Round(finalBook.SumAskVolume, 4),
                bidShare = Math.Round(finalBook.BidShare, 4),
                bids = finalBook.Bids.Take(5).Select(l => Level(l, digits)).ToList(),
                asks = finalBook.Asks.Take(5).Select(l => Level(l, digits)).ToList(),
            },
            note = "books.published counts every book MELRORO published in the window (exact); observed_by_polling is how many a 50 ms poll caught. "
                 + "crossed/dropped/pruned are the connector's own counters over the window.",
        });
    }

    // ── helpers ──

    private static string Summary(string name, long books, double perSecond, long crossed, double? topPct, string verdict)
    {
        // With no books the summary stops there; otherwise it adds the rate, the crossed count,
        // the top-equals-quote share when available, and a tail chosen by the verdict.
        if (books == 0) return $"{name}: no book updates in the window.";
        var s = $"{name}: {books} books ({perSecond:0.#}/s), {crossed} crossed";
        if (topPct is { } pct) s += $", top equals the quote in {pct:0.#}% of books";
        return s + (verdict == "ok" ? " — healthy." : " — see issues.");
    }

    /// <summary>
    /// Shows the key alone when the name is empty or equals the key case-insensitively; key "123"
    /// with name "EURUSD" gives "123 (EURUSD)".
    /// </summary>
    private static string Label(string key, string name)
        => !string.Equals(key, name, StringComparison.OrdinalIgnoreCase) && name.Length > 0 ? $"{key} ({name})" : key;

    /// <summary>
    /// Only the price is rounded; volume and order count are returned as the level holds them.
    /// </summary>
    private static object Level(TCBookLevel l, int digits)
        => new { price = Math.Round(l.Price, digits), volume = l.Volume, orders = l.Orders };

    /// <summary>
    /// A book stamped later than now yields 0 instead of a negative age; the result is rounded to
    /// whole milliseconds.
    /// </summary>
    private static double AgeMs(TCOrderBook b, DateTime now)
        => Math.Round(Math.Max(0, (now - b.Timestamp).TotalMilliseconds), 0);

    /// <summary>
    /// Null unless the row carries both a quote bid and a quote ask.
    /// </summary>
    private static object? QuoteOf(TcAccountStore.TcOrderBookRow r, TCOrderBook b)
        => r.QuoteBid is not { } qb || r.QuoteAsk is not { } qa ? null
            : new { bid = qb, ask = qa, topEqualsQuote = TopEqualsQuote(r, b) };

    /// <summary>
    /// Null when there is no quote, no book, or either side is empty, so "not comparable" differs
    /// from false; the tolerance is half a unit of the row's clamped digits.
    /// </summary>
    private static bool? TopEqualsQuote(TcAccountStore.TcOrderBookRow r, TCOrderBook? b)
    {
        if (r.QuoteBid is not { } qb || r.QuoteAsk is not { } qa || b is null
            || b.Bids is null || b.Bids.Length == 0 || b.Asks is null || b.Asks.Length == 0) return null;
        var tolerance = 0.5 / Math.Pow(10, Math.Clamp(r.Digits, 0, 15));
        return Math.Abs(b.BestBid - qb) <= tolerance && Math.Abs(b.BestAsk - qa) <= tolerance;
    }

    /// <summary>
    /// One summary row per streaming book; with no book yet, every book field is null and empty is
    /// true, while empty stays null, not false, once a book exists.
    /// </summary>
    private static object Row(TcAccountStore.TcOrderBookRow r, DateTime now)
    {
        var b = r.Last;
        return new
        {
            symbol = Label(r.SymbolKey, r.Name),
            symbolKey = r.SymbolKey,
            bestBid = b?.BestBid,
            bestAsk = b?.BestAsk,
            spreadPoints = b is null ? (double?)null : Math.Round(b.SpreadPoints, 2),
            bidLevels = b?.Bids.Length,
            askLevels = b?.Asks.Length,
            sumBidVolume = b is null ? null : (double?)Math.Round(b.SumBidVolume, 4),
            sumAskVolume = b is null ? null : (double?)Math.Round(b.SumAskVolume, 4),
            bidShare = b is null ? null : (double?)Math.Round(b.BidShare, 4),
            perSecond = r.PerSecond,
            processed = r.Processed,
            ageMs = b is null ? null : (double?)AgeMs(b, now),
            dropped = r.DroppedLevels, pruned = r.PrunedLevels, crossed = r.CrossedBooks, resyncs = r.Resyncs,
            quoteBid = r.QuoteBid, quoteAsk = r.QuoteAsk,
            topEqualsQuote = TopEqualsQuote(r, b),
            empty = b is null ? (bool?)true : null,
        };
    }

    /// <summary>Find a symbol on the account by key or name — streaming rows first (they are
    /// subscribable as-is), then the whole symbol book for clearer "not subscribed" answers.</summary>
    private (string SymbolKey, string Name)? FindSymbol(string accountId, string text)
    {
        // Each source is searched twice: an exact ordinal key match first, then a case-insensitive
        // match on key or name. A default entry has a null SymbolKey, which marks "not found".
        var rows = _store.OrderBookRows(accountId);
        var t = text.Trim();
        var row = rows.FirstOrDefault(r => r.SymbolKey == t);
        if (row.SymbolKey is null)
            row = rows.FirstOrDefault(r => string.Equals(r.SymbolKey, t, StringComparison.OrdinalIgnoreCase)
                                           || string.Equals(r.Name, t, StringComparison.OrdinalIgnoreCase));
        if (row.SymbolKey is not null) return (row.SymbolKey, row.Name);

        // Falls back to the whole symbol book, so a symbol that is not streaming yet can still be
        // subscribed, or answered with NotStreaming instead of "unknown".
        var book = _store.SymbolBook(accountId);
        var hit = book.FirstOrDefault(r => r.SymbolKey == t);
        if (hit.SymbolKey is null)
            hit = book.FirstOrDefault(r => string.Equals(r.SymbolKey, t, StringComparison.OrdinalIgnoreCase)
                                           || string.Equals(r.Name, t, StringComparison.OrdinalIgnoreCase));
        return hit.SymbolKey is not null ? (hit.SymbolKey, hit.Name) : null;
    }

    /// <summary>The STREAMING row for a symbol name/key on the account — with clear errors for
    /// "unknown symbol", "not subscribed", "stopped account", "connector without depth".</summary>
    private TcAccountStore.TcOrderBookRow StreamingRow(TCAccountRecord rec, string symbol)
    {
        // Support is checked before the lookup, so a connector without depth gets that error even
        // for an unknown symbol.
        var text = (symbol ?? "").Trim();
        if (text.Length == 0) throw Fail.With("Give a symbol (name or key from account_orderbooks / account_symbols).");
        if (!_store.SupportsOrderBook(rec.Id))
            throw Fail.With($"{rec.AdapterType} does not stream order books — see connectors_list: features.order_book.");

        var found = FindSymbol(rec.Id, text);
        if (found is null)
        {
            // The error lists at most 20 streaming names so the message stays short on large
            // accounts.
            var streaming = _store.OrderBookRows(rec.Id).Select(r => r.Name).Take(20).ToList();
            throw Fail.With($"No symbol \"{text}\" on \"{rec.Name}\".{(streaming.Count > 0 ? " Streaming books: " + string.Join(", ", streaming) + "." : " Use account_symbols to find the key.")}");
        }

        // The row is fetched by the resolved key, so a match by name or by different letter case
        // still finds the streaming entry.
        var r = _store.OrderBookRow(rec.Id, found.Value.Item1);
        if (r is not null) return r.Value;

        throw NotStreaming(rec, found.Value.Item1, found.Value.Item2);
    }

    /// <summary>The right error for "this symbol has no streaming book" — stopped account,
    /// not subscribed, or a venue without depth for it.</summary>
    private Exception NotStreaming(TCAccountRecord rec, string key, string name)
    {
        // Returns rather than throws, so callers write "throw NotStreaming(...)". Checks run in
        // order: no depth support, account stopped, then not subscribed.
        var label = Label(key, name);
        if (!_store.SupportsOrderBook(rec.Id))
            return Fail.With($"{rec.AdapterType} does not stream order books — see connectors_list: features.order_book.");
        if (!_store.State(rec.Id).Running)
            return Fail.With($"\"{rec.Name}\" is not running, so {label} has no live book — start the account (a saved order-book subscription streams on start).");
        return Fail.With($"The book of {label} is not streaming on \"{rec.Name}\" — call account_orderbook_subscribe first.");
    }
}
