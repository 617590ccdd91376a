/*
 * Lets MCP clients inspect and change an account's symbol subscriptions. Every tool first resolves
 * the account by name or id with Resolve.Account. Read tools combine TcAccountStore's symbol book
 * and running state with MarketDataStore quotes keyed by the account's ITAID. The three
 * manage-scoped tools refuse to act unless State(a.Id).Running is true, then call the store and
 * report its counts read back afterwards.
 */
using System.ComponentModel;
using HFTTrader.Core.Mcp;
using HFTTrader.Core.Services;
using ModelContextProtocol.Server;

namespace HFTTrader.Mcp.Tools;

/// <summary>
/// An account's symbol book — what its connector has reported, which symbols are subscribed,
/// what is actually arriving, and the latest quotes.
///
/// Quotes are looked up by the account's ITAID.
/// </summary>
[McpServerToolType]
public sealed class SymbolTools(TcAccountStore store, MarketDataStore md)
{
    private readonly TcAccountStore _store = store;
    private readonly MarketDataStore _md = md;

    [McpServerTool(Name = "account_symbols", Title = "Symbol book", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("An account's symbol book: every symbol the connector's catalog knows (once it has "
        + "loaded), with its key, digits, mapping and whether it is subscribed and live — plus its "
        + "order-book state (auto_subscribe_order_book, book_live, book_available None/Unknown/Yes, "
        + "depth_levels; book_available Unknown = the connector streams depth but is not running yet). "
        + "Filter by text; subscribed_only narrows to what streams.")]
    public string AccountSymbols(
        [Description("Account name or id.")] string account,
        [Description("Only symbols whose name/key contains this (case-insensitive).")] string? filter = null,
        [Description("Only subscribed symbols. Default false.")] bool subscribedOnly = false,
        [Description("Max rows, 1–2000. Default 200.")] int limit = 200)
    {
        var a = Resolve.Account(_store, account);
        var book = _store.SymbolBook(a.Id);
        // filter is a case-insensitive substring test on either the name or the key.
        // subscribedOnly keeps rows that are live or marked auto-subscribe, so a symbol set to
        // subscribe that is not yet streaming still shows.
        var rows = book
            .Where(r => filter is null || r.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                                       || r.SymbolKey.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .Where(r => !subscribedOnly || r.Live || r.AutoSubscribe)
            .ToList();
        // Rows are counted before Take, so matched and truncated reflect the full filter. For
        // example, 350 matches with limit 200 give matched 350, truncated true and 200 rows.
        var take = Math.Clamp(limit, 1, 2000);
        // catalog_count, subscribed and book_live are counted over the whole book, not over the
        // filtered rows. subscribed counts only Live rows, unlike the subscribedOnly filter, which
        // also keeps AutoSubscribe rows.
        return Json.Of(new
        {
            account = a.Name,
            running = _store.State(a.Id).Running,
            catalog_count = book.Count,
            subscribed = book.Count(r => r.Live),
            book_supported = _store.SupportsOrderBook(a.Id),
            book_live = book.Count(r => r.BookLive),
            matched = rows.Count,
            truncated = rows.Count > take,
            rows = rows.Take(take).Select(r => new
            {
                symbol_key = r.SymbolKey,
                name = r.Name,
                digits = r.Digits,
                ismid = r.Ismid,
                mapping = r.Mapping,
                auto_subscribe = r.AutoSubscribe,
                live = r.Live,
                auto_subscribe_order_book = r.AutoSubscribeOrderBook,
                book_live = r.BookLive,
                book_available = r.BookAvailable,
                depth_levels = r.DepthLevels,
            }).ToList(),
            note = book.Count == 0
                ? "Empty until the account has been started once and its connector loaded the catalog."
                : null,
        });
    }

    [McpServerTool(Name = "account_quotes", Title = "Live quotes", ReadOnly = true, OpenWorld = false)]
    [Description("The latest bid/ask of an account's streaming symbols, with spread, tick count and "
        + "how many seconds ago each last updated. Use it to confirm data is really flowing (call twice "
        + "and compare ticks).")]
    public string AccountQuotes(
        [Description("Account name or id.")] string account,
        [Description("Only these symbols (names or keys). Default: all streaming.")] string[]? symbols = null,
        [Description("Max rows, 1–500. Default 50.")] int limit = 50)
    {
        var a = Resolve.Account(_store, account);
        long itaid = TcAccountStore.Itaid(a);
        // The filter set ignores case and is tested against both the quote's Name and its WireId.
        // A null or empty array leaves want null, which means no filter.
        var want = symbols is not null && symbols.Length > 0
            ? new HashSet<string>(symbols, StringComparer.OrdinalIgnoreCase) : null;
        // now is read once, so every row's age is measured against the same instant.
        var now = DateTime.UtcNow;

        // Quotes are sorted by most recent update before the limit applies, so the cap drops the
        // stalest ones. spread_pips is (ask − bid) × 10^digits, rounded to one decimal: bid
        // 1.08510, ask 1.08523 and digits 5 give 0.00013 × 100000 = 13.0. Negative digits yield
        // null. age_seconds is floored at 0 when LastUtc is later than now.
        var rows = _md.For(itaid)
            .Where(q => want is null || want.Contains(q.Name) || want.Contains(q.WireId))
            .OrderByDescending(q => q.LastUtc)
            .Take(Math.Clamp(limit, 1, 500))
            .Select(q => new
            {
                symbol_key = q.WireId,
                name = q.Name,
                bid = q.Bid,
                ask = q.Ask,
                digits = q.Digits,
                spread_pips = q.Digits < 0 ? null : (double?)Math.Round((q.Ask - q.Bid) * Math.Pow(10, q.Digits), 1),
                ticks = q.Ticks,
                age_seconds = Math.Round(Math.Max(0, (now - q.LastUtc).TotalSeconds), 2),
            })
            .ToList();

        return Json.Of(new
        {
            account = a.Name,
            streaming_symbols = _md.StreamingCount(itaid),
            total_ticks = _md.TicksFor(itaid),
            quotes = rows,
        });
    }

    [McpServerTool(Name = "account_subscribe", Title = "Subscribe symbols", Idempotent = true, OpenWorld = true),
     McpScope(McpScope.Manage)]
    [Description("Subscribe (on=true) or unsubscribe (on=false) symbols on an account. Persisted, so it "
        + "survives a restart. The account must be running with its catalog loaded.")]
    public string AccountSubscribe(
        [Description("Account name or id.")] string account,
        [Description("Symbols to change — names or keys from account_symbols.")] string[] symbols,
        [Description("true = subscribe, false = unsubscribe. Default true.")] bool on = true)
    {
        var a = Resolve.Account(_store, account);
        // A stopped account fails here, before the symbol book is read or any subscription is
        // touched.
        if (!_store.State(a.Id).Running)
            throw Fail.With($"\"{a.Name}\" is not running — start it first.");

        var book = _store.SymbolBook(a.Id);
        var changed = new List<string>();
        var unknown = new List<string>();
        var refused = new List<string>();

        // A null symbols array is treated as empty, which returns an empty changed list and
        // nothing else.
        foreach (var s in symbols ?? [])
        {
            // An exact key match wins. Only if none is found is a case-insensitive match on key or
            // name tried, so keys that differ only by case still resolve to the exact one.
            var hit = book.FirstOrDefault(r => r.SymbolKey == s);
            // hit.SymbolKey is read without a null check, so the book rows must be a value type.
            // On no match, FirstOrDefault gives a default row whose SymbolKey is null, and that is
            // what this test detects.
            if (hit.SymbolKey is null)
                hit = book.FirstOrDefault(r => string.Equals(r.SymbolKey, s, StringComparison.OrdinalIgnoreCase)
                                               || string.Equals(r.Name, s, StringComparison.OrdinalIgnoreCase));
            if (hit.SymbolKey is null)
            {
                unknown.Add(s);
                continue;
            }
            // A false result from SetSubscription files the symbol under refused instead of
            // changed. changed and refused hold the catalog name, while unknown keeps the caller's
            // text as given.
            if (_store.SetSubscription(a.Id, hit.SymbolKey, on)) changed.Add(hit.Name);
            else refused.Add(hit.Name);
        }

        // unknown and refused are sent as null rather than as empty lists when nothing fell into
        // them. changed is always sent, even when empty.
        return Json.Of(new
        {
            account = a.Name,
            on,
            changed,
            unknown = unknown.Count > 0 ? unknown : null,
            refused = refused.Count > 0 ? refused : null,
        });
    }

    [McpServerTool(Name = "account_subscribe_all", Title = "Subscribe all", Idempotent = true, OpenWorld = true),
     McpScope(McpScope.Manage)]
    [Description("Subscribe every catalog symbol (on=true) or unsubscribe all (on=false) on a running "
        + "account. Persisted.")]
    public string AccountSubscribeAll(
        [Description("Account name or id.")] string account,
        [Description("Default true.")] bool on = true)
    {
        var a = Resolve.Account(_store, account);
        if (!_store.State(a.Id).Running)
            throw Fail.With($"\"{a.Name}\" is not running — start it first.");
        // handled is whatever SubscribeAll returns. subscribed is a separate SubscribedCount read
        // taken after the change.
        var handled = _store.SubscribeAll(a.Id, on);
        return Json.Of(new { account = a.Name, on, handled, subscribed = _store.SubscribedCount(a.Id) });
    }

    [McpServerTool(Name = "account_catalog_reload", Title = "Reload symbol catalog", Idempotent = true, OpenWorld = true),
     McpScope(McpScope.Manage)]
    [Description("Ask a running account's connector to reload its symbol catalog from the venue "
        + "(up to 20 s).")]
    public async Task<string> AccountCatalogReload(
        [Description("Account name or id.")] string account)
    {
        var a = Resolve.Account(_store, account);
        if (!_store.State(a.Id).Running)
            throw Fail.With($"\"{a.Name}\" is not running — start it first.");
        // The reload is awaited to completion before CatalogCount is read, so loaded reflects the
        // catalog after the reload call returns.
        await _store.ReloadCatalogAsync(a.Id);
        return Json.Of(new { account = a.Name, loaded = _store.CatalogCount(a.Id) });
    }
}
