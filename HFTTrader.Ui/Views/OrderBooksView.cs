/*
 * Shows one row per order book an account is streaming, with session counters in the header and,
 * per row, best prices, spread, summed volumes, bid share, update rate, age and health counters.
 * Two paths repaint it: the store's Changed event, and a 120 ms timer whose Beat repaints only
 * when a counter sum moves or a second has passed. Both queue StateHasChanged through InvokeAsync
 * and check _disposed, which Dispose sets before stopping the timer and detaching the handler.
 * Clicking a row selects it, while a double-click or the first button opens a ladder tab through
 * AppState. The second button calls Stop, which switches that symbol's book subscription off on a
 * worker thread.
 */
using HFTTrader.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MELRORO;

namespace HFTTrader.Ui.Views;

// The Order Books grid. One row per book this account is streaming. Connector health (ProcessedOrderBooksCount / DeadMessageOrderBooksCount / updates per second) is session-wide in the status line.
public class OrderBooksView : ComponentBase, IDisposable
{
    /// <summary>
    /// Resolved with ByItaid on every beat, render and Stop, so a missing account shows the empty
    /// state rather than failing.
    /// </summary>
    [Parameter] public long AccountId { get; set; }
    [Inject] private AppState St { get; set; } = null!;
    [Inject] private TcAccountStore Tc { get; set; } = null!;

    /// <summary>
    /// Symbol keys with a Stop in flight. Comparison ignores case, so "eurusd" and "EURUSD" count
    /// as one; Add returning false blocks a second concurrent Stop, and the key disables that row's
    /// stop button.
    /// </summary>
    private readonly HashSet<string> _busy = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Key of the selected row, set by a click or by OpenLadder; the render compares it with ==
    /// (ordinal, case-sensitive).
    /// </summary>
    private string? _sel;
    /// <summary>
    /// Last Stop failure as "key: message"; cleared when each Stop begins and shown in place of the
    /// footer hint.
    /// </summary>
    private string? _err;
    private Timer? _beat;

    /// <summary>
    /// The timer first fires 120 ms after init and then every 120 ms on a thread-pool thread, not
    /// on the renderer's dispatcher.
    /// </summary>
    protected override void OnInitialized() { Tc.Changed += OnStoreChanged; _beat = new Timer(_ => Beat(), null, 120, 120); }
    // ---- live book repaint -------------------------------------------------
    // The 120ms beat sums ITCAdapter.ProcessedOrderBooksCount + ITCAdapter.OrderBooks.Count and
    // repaints when that sum moves, or at least once a second so the AGE column keeps ticking.
    // The repaint goes through InvokeAsync(StateHasChanged) since the beat runs on a timer thread.
    private long _paintedSum = -1L, _paintedTick;

    /// <summary>
    /// volatile so the timer thread and queued callbacks see the write made by Dispose.
    /// </summary>
    private volatile bool _disposed;

    private void Beat()
    {
        if (_disposed) return;
        long sum = 0;
        try
        {
            // sum stays 0 when the account or adapter is absent, so such a view still repaints
            // once a second through the tick rule.
            if (Tc.ByItaid(AccountId) is { } r && Tc.Adapter(r.Id) is { } a)
                sum = a.ProcessedOrderBooksCount + a.OrderBooks.Count;
        }
        catch
        {
            // _paintedSum is untouched here, so the next beat compares against the last successful
            // paint.
            return; // the read failed — skip this beat
        }
        long now = Environment.TickCount64;
        // Example: painted sum 503 (500 processed + 3 books); the next beat reads 503 with 400 ms
        // elapsed and returns; at 1000 ms it repaints; a read of 504 repaints at once.
        if (sum == _paintedSum && now - _paintedTick < 1000) return;     // nothing streamed; repaint once a second anyway
        // Stamped before the paint is queued, so later beats compare against this sum even before
        // the repaint runs.
        _paintedSum = sum; _paintedTick = now;
        InvokeAsync(() =>
        {
            // Checked again because Dispose can run between queuing this callback and running it.
            if (!_disposed) StateHasChanged();
        });
    }

    private void OnStoreChanged()
    {
        // Unlike Beat, every store change queues a repaint with no throttling.
        InvokeAsync(() =>
        {
            if (!_disposed) StateHasChanged();
        });
    }
    public void Dispose()
    {
        // The flag is set first so callbacks already queued or running see it before the timer is
        // disposed.
        _disposed = true;
        _beat?.Dispose();
        Tc.Changed -= OnStoreChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
#pragma warning disable 219, 414
        var account = Tc.ByItaid(AccountId);
        bool live = account is not null && SessionStatus.IsLive(Tc.State(account.Id));
        // Rows are empty for a missing account; the header count and the UPS total then show zero
        // and the empty-state block appears.
        var rows = account is not null ? Tc.OrderBookRows(account.Id) : Array.Empty<TcAccountStore.TcOrderBookRow>();
        var adapter = account is null ? null : Tc.Adapter(account.Id);
        // Read once per render so every row's age and health are measured from the same instant.
        DateTime now = DateTime.UtcNow;
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "content flush");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "tk-view ob-grid");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "tk-head");
        __builder.AddMarkupContent(6, "<span class=\"tk-name\">Order Books</span>\n            ");
        __builder.OpenElement(7, "span");
        __builder.AddAttribute(8, "class", "tk-sub");
        __builder.AddContent(9, (account?.Name ?? "?").ToUpperInvariant());
        __builder.AddMarkupContent(10, " · ");
        __builder.AddContent(11, Fmt.N0(rows.Count));
        __builder.AddContent(12, " STREAMING");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(13, "\n        ");
        __builder.OpenElement(14, "div");
        __builder.AddAttribute(15, "class", "tk-meta");
        __builder.OpenElement(16, "span");
        __builder.OpenElement(17, "span");
        // Same live dot as the ladder tab: "tk-fdot on" when live, "tk-fdot " otherwise.
        __builder.AddAttribute(18, "class", "tk-fdot " + ((live) ? "on" : null));
        __builder.CloseElement();
        __builder.OpenElement(19, "span");
        __builder.AddAttribute(20, "class", "tk-fname");
        __builder.AddContent(21, account is null ? "—" : TcAccountStore.AdapterType(account.AdapterType)?.DisplayName ?? account.AdapterType);
        __builder.CloseElement();
        __builder.CloseElement();
        if (live)
        {
            __builder.OpenElement(22, "span");
            __builder.AddAttribute(23, "class", "tk-live");
            __builder.AddMarkupContent(24, "● LIVE · ");
            __builder.AddContent(25, Fmt.N0(rows.Count));
            __builder.AddContent(26, " ");
            __builder.AddContent(27, rows.Count == 1 ? "BOOK" : "BOOKS");
            __builder.CloseElement();
        }
        else
            __builder.AddMarkupContent(28, "<span>○ OFFLINE</span>");
        __builder.OpenElement(29, "span");
        __builder.AddAttribute(30, "class", "tk-rate");
        __builder.AddAttribute(31, "title", "Σ TCOrderBookItem.Counter.ProcessedPerSecond — book updates in the last second, all symbols");
        __builder.AddContent(32, "UPS ");
        __builder.OpenElement(33, "b");
        // The header's UPS is the sum of each row's PerSecond, so it counts only books listed in
        // this grid.
        __builder.AddContent(34, Fmt.N0(rows.Sum(r => r.PerSecond)));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(35, "\n            ");
        __builder.OpenElement(36, "span");
        __builder.AddAttribute(37, "class", "tk-rate");
        __builder.AddAttribute(38, "title", "ITCAdapter.ProcessedOrderBooksCount — every book update this connection published");
        __builder.AddContent(39, "BOOKS ");
        __builder.OpenElement(40, "b");
        // With no adapter, both session counters show 0.
        __builder.AddContent(41, Fmt.N0((adapter?.ProcessedOrderBooksCount) ?? 0L));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(42, "\n            ");
        __builder.OpenElement(43, "span");
        __builder.AddAttribute(44, "class", "tk-rate");
        __builder.AddAttribute(45, "title", "ITCAdapter.DeadMessageOrderBooksCount — updates for a symbol with no book subscription (late, after an unsubscribe)");
        __builder.AddContent(46, "DEAD ");
        __builder.OpenElement(47, "b");
        __builder.AddContent(48, Fmt.N0((adapter?.DeadMessageOrderBooksCount) ?? 0L));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(49, "\n            ");
        __builder.AddMarkupContent(50, "<span class=\"tk-owner\">lots · best first</span>");
        __builder.CloseElement();
        __builder.AddMarkupContent(51, "\n        ");
        __builder.OpenElement(52, "div");
        __builder.AddAttribute(53, "class", "tk-table");
        __builder.OpenElement(54, "div");
        __builder.AddAttribute(55, "class", "tk-h");
        __builder.AddMarkupContent(56, "<span class=\"c-sym\">SYMBOL</span>\n                ");
        __builder.AddMarkupContent(57, "<span class=\"o-num\" title=\"levels on the bid / ask side\">LEVELS</span>\n                ");
        __builder.AddMarkupContent(58, "<span class=\"o-num\">BEST BID</span>\n                ");
        __builder.AddMarkupContent(59, "<span class=\"o-num\">BEST ASK</span>\n                ");
        __builder.AddMarkupContent(60, "<span class=\"o-num\" title=\"TCOrderBook.SpreadPoints\">SPREAD</span>\n                ");
        __builder.AddMarkupContent(61, "<span class=\"o-num\" title=\"TCOrderBook.SumBidVolume (lots)\">ΣBID</span>\n                ");
        __builder.AddMarkupContent(62, "<span class=\"o-num\" title=\"TCOrderBook.SumAskVolume (lots)\">ΣASK</span>\n                ");
        __builder.AddMarkupContent(63, "<span class=\"o-imb\" title=\"TCOrderBook.BidShare — bid volume over the whole book\">IMBALANCE</span>\n                ");
        __builder.AddMarkupContent(64, "<span class=\"o-num\" title=\"book updates in the last second (TCOrderBookItem.Counter.ProcessedPerSecond)\">UPS</span>\n                ");
        __builder.AddMarkupContent(65, "<span class=\"o-num\" title=\"time since MELRORO received the latest book\">AGE</span>\n                ");
        __builder.OpenElement(66, "span");
        __builder.AddAttribute(67, "class", "o-health");
        __builder.AddAttribute(68, "title", "D = levels MELRORO dropped (price or volume not > 0) · P = levels the connector pruned by its own sanity rules · X = books published crossed · R = times the connector threw its book away and fetched a fresh one");
        __builder.AddContent(69, "HEALTH");
        __builder.CloseElement();
        __builder.AddMarkupContent(70, "\n                <span class=\"o-act\"></span>");
        __builder.CloseElement();
        // Each iteration has its own r and key, so the click lambdas below act on their own row.
        foreach (var r in rows)
        {
            // Last is null until a row's first book arrives; the price, volume and imbalance cells
            // then become placeholders, while UPS, AGE and HEALTH still render.
            var b = r.Last;
            var key = r.SymbolKey;
            var age = OrderBookFmt.Age(b, now);
            // Nullable: when null, no top-versus-quote tag is rendered in the health cell.
            bool? topOk = OrderBookFmt.TopMatchesQuote(r);
            __builder.OpenElement(71, "div");
            // Adds "sel" only to the row whose key equals _sel exactly.
            __builder.AddAttribute(72, "class", "tk-r " + ((_sel == key) ? "sel" : null));
            __builder.AddAttribute(73, "title", "Double-click to open the ladder");
            // Because the EventCallback targets this component, the view re-renders after the
            // click and the new selection shows.
            __builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sel = key));
            __builder.AddAttribute(75, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenLadder(r)));
            __builder.OpenElement(76, "span");
            __builder.AddAttribute(77, "class", "c-sym");
            __builder.AddAttribute(78, "title", r.Name);
            __builder.OpenElement(79, "span");
            __builder.AddAttribute(80, "class", "o-symk");
            __builder.AddContent(81, key);
            __builder.CloseElement();
            // The display name is added beside the key only when it is non-empty and differs from
            // it.
            if (!string.IsNullOrEmpty(r.Name) && r.Name != key)
            {
                __builder.OpenElement(82, "span");
                __builder.AddAttribute(83, "class", "o-key");
                __builder.AddContent(84, r.Name);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            if (b is null)
            {
                __builder.AddMarkupContent(85, "<span class=\"o-num pending\">—</span>");
                __builder.AddMarkupContent(86, "<span class=\"o-num pending\">—</span>");
                __builder.AddMarkupContent(87, "<span class=\"o-num pending\">—</span>\n                        ");
                __builder.AddMarkupContent(88, "<span class=\"o-num pending\">—</span>");
                __builder.AddMarkupContent(89, "<span class=\"o-num pending\">—</span>");
                __builder.AddMarkupContent(90, "<span class=\"o-num pending\">—</span>\n                        ");
                __builder.AddMarkupContent(91, "<span class=\"o-imb pending\">waiting…</span>");
            }
            else
            {
                __builder.OpenElement(92, "span");
                __builder.AddAttribute(93, "class", "o-num o-dim");
                __builder.AddContent(94, OrderBookFmt.Levels(b));
                __builder.CloseElement();
                __builder.AddMarkupContent(95, "\n                        ");
                __builder.OpenElement(96, "span");
                __builder.AddAttribute(97, "class", "o-num c-bid");
                __builder.AddContent(98, OrderBookFmt.Price(b.BestBid, r.Digits));
                __builder.CloseElement();
                __builder.AddMarkupContent(99, "\n                        ");
                __builder.OpenElement(100, "span");
                __builder.AddAttribute(101, "class", "o-num c-ask");
                __builder.AddContent(102, OrderBookFmt.Price(b.BestAsk, r.Digits));
                __builder.CloseElement();
                __builder.AddMarkupContent(103, "\n                        ");
                __builder.OpenElement(104, "span");
                // A crossed book marks the spread cell with "o-bad" and a tooltip; otherwise the
                // class gets null appended and no title.
                __builder.AddAttribute(105, "class", "o-num " + ((b.IsCrossed) ? "o-bad" : null));
                __builder.AddAttribute(106, "title", (b.IsCrossed) ? "CROSSED — best bid ≥ best ask" : null);
                __builder.AddContent(107, OrderBookFmt.Spread(b));
                __builder.CloseElement();
                __builder.AddMarkupContent(108, "\n                        ");
                __builder.OpenElement(109, "span");
                __builder.AddAttribute(110, "class", "o-num o-dim");
                __builder.AddContent(111, OrderBookFmt.Lots(b.SumBidVolume));
                __builder.CloseElement();
                __builder.AddMarkupContent(112, "\n                        ");
                __builder.OpenElement(113, "span");
                __builder.AddAttribute(114, "class", "o-num o-dim");
                __builder.AddContent(115, OrderBookFmt.Lots(b.SumAskVolume));
                __builder.CloseElement();
                __builder.AddMarkupContent(116, "\n                        ");
                __builder.OpenElement(117, "span");
                __builder.AddAttribute(118, "class", "o-imb");
                // SharePct feeds the tooltip, the bar width and the label, so all three show one
                // percentage.
                __builder.AddAttribute(119, "title", "bid share " + (OrderBookFmt.SharePct(b)) + "%");
                __builder.OpenElement(120, "span");
                __builder.AddAttribute(121, "class", "o-imbar");
                __builder.OpenElement(122, "span");
                __builder.AddAttribute(123, "class", "b");
                __builder.AddAttribute(124, "style", "width:" + (OrderBookFmt.SharePct(b)) + "%");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.OpenElement(125, "span");
                __builder.AddAttribute(126, "class", "o-pct");
                __builder.AddContent(127, OrderBookFmt.SharePct(b));
                __builder.AddContent(128, "%");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.OpenElement(129, "span");
            // A row with no updates in the last second gets the "zero" class.
            __builder.AddAttribute(130, "class", "o-num o-ups " + ((r.PerSecond == 0) ? "zero" : null));
            __builder.AddContent(131, Fmt.N0(r.PerSecond));
            __builder.CloseElement();
            __builder.AddMarkupContent(132, "\n                    ");
            __builder.OpenElement(133, "span");
            // ConnHealth decides staleness with subscribed set to true, since every listed row is
            // a streaming book.
            __builder.AddAttribute(134, "class", "o-num o-age " + ((ConnHealth.IsStale(age, subscribed: true)) ? "stale" : null));
            __builder.AddContent(135, ConnHealth.AgeText(age));
            __builder.CloseElement();
            __builder.AddMarkupContent(136, "\n                    ");
            __builder.OpenElement(137, "span");
            __builder.AddAttribute(138, "class", "o-health");
            __builder.OpenElement(139, "span");
            __builder.AddAttribute(140, "class", OrderBookFmt.HealthDot(r, now));
            __builder.AddAttribute(141, "title", OrderBookFmt.HealthTitle(r, now));
            __builder.CloseElement();
            __builder.AddMarkupContent(142, "\n                        ");
            __builder.OpenElement(143, "span");
            __builder.AddAttribute(144, "class", "o-counts");
            __builder.AddAttribute(145, "title", "D = levels MELRORO dropped (price or volume not > 0) · P = levels the connector pruned by its own sanity rules · X = books published crossed · R = times the connector threw its book away and fetched a fresh one");
            __builder.AddContent(146, OrderBookFmt.Counts(r));
            __builder.CloseElement();
            // The pattern match both skips the null case and binds the bool used for the class and
            // label.
            if (topOk is { } good)
            {
                __builder.OpenElement(147, "span");
                __builder.AddAttribute(148, "class", "o-top " + ((good) ? null : "warn"));
                __builder.AddAttribute(149, "title", "the quote is subscribed — does the book's best bid/ask equal it?");
                __builder.AddContent(150, good ? "top = quote" : "top ≠ quote");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(151, "\n                    ");
            __builder.OpenElement(152, "span");
            __builder.AddAttribute(153, "class", "o-act");
            __builder.OpenElement(154, "button");
            __builder.AddAttribute(155, "class", "uact");
            __builder.AddAttribute(156, "title", "Open the ladder");
            __builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenLadder(r)));
            // Stops the click from reaching the row's own onclick, so the button does not also
            // change the selection through the row.
            __builder.AddEventStopPropagationAttribute(158, "onclick", true);
            __builder.AddContent(159, Icons.Maximize(13));
            __builder.CloseElement();
            __builder.AddMarkupContent(160, "\n                        ");
            __builder.OpenElement(161, "button");
            __builder.AddAttribute(162, "class", "uact danger");
            __builder.AddAttribute(163, "title", "Stop streaming this book (BOOK off)");
            // Stays disabled until the finally block in Stop removes this key from _busy.
            __builder.AddAttribute(164, "disabled", _busy.Contains(key));
            __builder.AddAttribute(165, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Stop(key)));
            __builder.AddEventStopPropagationAttribute(166, "onclick", true);
            __builder.AddContent(167, Icons.X(13));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        // The empty-state message is chosen in order: missing account, a connector without book
        // support, an account that is not live, and otherwise a hint with an Open Symbols button.
        if (rows.Count == 0)
        {
            __builder.OpenElement(168, "div");
            __builder.AddAttribute(169, "class", "uempty");
            if (account is null)
                __builder.AddMarkupContent(170, "<span>account not found</span>");
            else if (!Tc.SupportsOrderBook(account.Id))
                __builder.AddMarkupContent(171, "<span>this connector streams top of book only — no order books</span>");
            else if (!live)
                __builder.AddMarkupContent(172, "<span>the account is not running — start it to stream order books</span>");
            else
            {
                __builder.AddMarkupContent(173, "<span>no order books streaming — switch BOOK on for a symbol in Symbols</span>\n                        ");
                __builder.OpenElement(174, "button");
                __builder.AddAttribute(175, "class", "btn ob-open-sym");
                __builder.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSymbols));
                __builder.AddContent(177, "Open Symbols");
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        // A Stop failure replaces the footer hint until the next Stop clears it.
        if (_err is not null)
        {
            __builder.OpenElement(178, "div");
            __builder.AddAttribute(179, "class", "tk-note ob-err");
            __builder.AddContent(180, _err);
            __builder.CloseElement();
        }
        else
            __builder.AddMarkupContent(181, "<div class=\"tk-note\">one row per streaming book · double-click for the ladder · BOOK on/off per symbol lives in Symbols</div>");
        __builder.CloseElement();
        __builder.CloseElement();
#pragma warning restore 219, 414
    }

    private void OpenLadder(TcAccountStore.TcOrderBookRow r)
    {
        // Selecting before opening highlights the row when the user returns to this grid.
        _sel = r.SymbolKey;
        // The tab id comes from TreeNodes.BookTab, the same route that opens OrderBookView.
        St.OpenTab(TreeNodes.BookTab(AccountId, r.SymbolKey), "layers", r.SymbolKey + " · Book");
    }

    private void OpenSymbols() =>
        St.OpenTab($"acct:{AccountId}:symbols", "dollar", Tc.NameOf(AccountId) + " · Symbols");

    // Stop streaming one symbol's order book — SetOrderBookSubscription(_, false).
    private async Task Stop(string key)
    {
        // Looked up again rather than cached, so a Stop after the account is gone does nothing.
        var account = Tc.ByItaid(AccountId);
        // A missing account, or a key already in _busy, returns before anything is changed.
        if (account is null || !_busy.Add(key)) return;
        // Clearing first means a new Stop hides the previous error during the request and after a
        // success.
        _err = null;
        try
        {
            // Task.Run keeps the synchronous call off the dispatcher; the await resumes on it, and
            // the EventCallback re-renders once the task finishes, showing the error and enabling
            // the button again.
            var r = await Task.Run(() => Tc.SetOrderBookSubscription(account.Id, key, false));
            // Only a result with Ok false sets _err; an exception from the call still reaches the
            // finally, so the key is always freed.
            if (!r.Ok) _err = key + ": " + r.Message;
        }
        finally { _busy.Remove(key); }
    }
}
