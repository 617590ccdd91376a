/*
 * Builds the quotes screen for one account by writing the Blazor render tree by hand. The screen
 * has a head with the account name, symbol count and filter box, then a meta bar with connection
 * state and account-wide window counters, then a table with one row per symbol, and an optional
 * order book rail. Quote rows come from the market data store keyed by AccountId. Counters,
 * per-symbol items and session state come from the account store through the record that AccountId
 * resolves to. Store change events and a one-second timer all go through OnChanged, which
 * refreshes the shared _now and re-renders on the component's dispatcher.
 */
using HFTTrader.Core;
using HFTTrader.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MELRORO;

namespace HFTTrader.Ui.Views;

/// <summary>
/// MELRORO Account screen — live quotes for one Account, hosted in the
/// HFT Trader desktop shell.
///
/// Every metric here is a value MELRORO owns. The page computes nothing except
/// the SPARKLINE, drawn from the retained mid series.
///
/// The per-window counters — three per symbol, over three windows — are read
/// through <see cref="MelroroWindows"/> from the Account counter and from each
/// symbol's counter, and every column header and tooltip shows the property
/// MELRORO actually reads. A window the adapter does not report renders as
/// pending.
/// </summary>
public partial class QuotesView : ComponentBase, IDisposable
{
    /// <summary>
    /// The fixed window order that the meta bar, the header cells and every row loop over, so the
    /// counter columns line up across all three.
    /// </summary>
    private static readonly MelroroWindow[] Windows =
        { MelroroWindow.Second, MelroroWindow.FiveSeconds, MelroroWindow.Minute };
    /// <summary>
    /// Bound to the filter input on each keystroke. Empty or whitespace-only text means no filter;
    /// otherwise it is a case-insensitive substring match on the symbol name.
    /// </summary>
    private string _filter = "";
    /// <summary>
    /// One reference instant per render, so every row's age is measured against the same moment
    /// rather than drifting while the table is built.
    /// </summary>
    private DateTime _now = DateTime.UtcNow;

    /// <summary>
    /// Column sort. MELRORO defines no ordering of its own — these are the values
    /// it reports, ordered for display only. Sorted descending by default: the
    /// busiest symbol first reads better than an alphabetical gallery.
    /// </summary>
    private MelroroWindow _sortBy;
    /// <summary>
    /// Clicking the active column flips the direction; clicking another column switches to it and
    /// resets to descending. For example, from Minute descending, a click on Minute gives
    /// ascending, then a click on Second gives Second descending.
    /// </summary>
    private void SortBy(MelroroWindow w)
    {
        if (_sortBy == w) _sortDesc = !_sortDesc;
        else { _sortBy = w; _sortDesc = true; }
    }
    private bool _sortDesc = true;

    /// <summary>Selected instrument, mirrored from the live <see cref="QuoteState"/>.</summary>
    private string? _selSymbol;
    /// <summary>
    /// The selected symbol's wire id, used to match book entries in BookLive and passed to
    /// DepthLadder as SymbolKey. _selSymbol holds the name and only drives the row highlight.
    /// </summary>
    private string? _selKey;
    private void Select(QuoteState q) { _selSymbol = q.Name; _selKey = q.WireId; }
    /// <summary>
    /// False when AccountId resolves to no record; otherwise the adapter's order book support
    /// decides whether either rail control appears.
    /// </summary>
    private bool Books => Rec is { } r && Tc.SupportsOrderBook(r.Id);
    /// <summary>
    /// The hidden flag lives in AppState rather than in this component, so the choice survives this
    /// view being re-created.
    /// </summary>
    private void SetRail(bool shown) => St.DepthRailHidden = !shown;
    /// <summary>Whether the selected symbol's order book is streaming.</summary>
    private bool BookLive => Rec is { } r && Tc.SymbolBook(r.Id).Any(s => s.SymbolKey == _selKey && s.BookLive);

    [Inject] private AppState St { get; set; } = null!;
    [Inject] private ConfigDb Db { get; set; } = null!;
    [Inject] private MarketDataStore Md { get; set; } = null!;
    [Inject] private TcAccountStore Tc { get; set; } = null!;
    /// <summary>
    /// Md is keyed by this id directly, while every account store call first resolves it to a
    /// record through ByItaid and then uses the record's own Id.
    /// </summary>
    [Parameter] public long AccountId { get; set; }

    /// <summary>Double-click → the chart screen. The tab key carries the account
    /// so equal symbols on different Accounts do not collide.</summary>
    private void OpenChart(string name)
    {
        // Marks the row selected by name before opening the tab. The key then looks like
        // sc:7:EURUSD for account 7, so opening it twice targets the same key.
        _selSymbol = name;
        St.OpenTab($"sc:{AccountId}:{name}", "chart", $"{name} · Chart");
    }

    /// <summary>
    /// Re-resolved on every access instead of cached, so each property sees the current record. It
    /// is null when the id has no record, and every dependent property handles that.
    /// </summary>
    private TCAccountRecord? Rec => Tc.ByItaid(AccountId);
    /// <summary>
    /// Only SessionHealth.Up counts as live; any other health, or a missing record, renders the
    /// offline state and hides the subscribed and errors blocks.
    /// </summary>
    private bool Live { get { var r = Rec; return r is not null && SessionStatus.Of(Tc.State(r.Id)) == SessionHealth.Up; } }
    private string Title => Rec?.Name ?? "?";
    /// <summary>
    /// Zero without a record, so the LIVE label never has to handle a missing account.
    /// </summary>
    private int SubCount { get { var r = Rec; return r is null ? 0 : Tc.SubscribedCount(r.Id); } }

    /// <summary>The adapter's display name, shown in the meta bar.</summary>
    private string ConnectorLabel
    {
        // Falls back from the adapter type's display name to the raw adapter type string, and to a
        // dash when no record resolves.
        get { var r = Rec; return r is null ? "—" : TcAccountStore.AdapterType(r.AdapterType)?.DisplayName ?? r.AdapterType; }
    }

    /// <summary>Number of symbols streaming for this Account.</summary>
    private int TotalCount => Md.StreamingCount(AccountId);

    /// <summary>
    /// Every quoted symbol with its MELRORO counters, sorted, filtered, and
    /// capped at 200 rows.
    /// </summary>
    private IEnumerable<QuoteState> Rows
    {
        get
        {
            // Each access reruns the whole pipeline: filter by name, pair with counters, sort,
            // tie-break, cap at 200. The render reads Rows three times.
            IEnumerable<QuoteState> all = Md.For(AccountId);
            if (!string.IsNullOrWhiteSpace(_filter))
                all = all.Where(q => q.Name.Contains(_filter, StringComparison.OrdinalIgnoreCase));

            // The counter is looked up once per quote and materialized, so the sort key does not
            // query the store again on each comparison.
            var keyed = all.Select(q => (Quote: q, Counter: Counter(q))).ToList();

            // MELRORO defines no ordering — sort by whichever counter the trader picked.
            // The read goes through MelroroWindows so the column and the sort never disagree.
            var sorted = _sortDesc
                ? keyed.OrderByDescending(x => MelroroWindows.SortKey(x.Counter, _sortBy))
                : keyed.OrderBy(x => MelroroWindows.SortKey(x.Counter, _sortBy));
            // The ordinal name tie-break orders equal counts deterministically. For example, two
            // symbols both at 12 come out as AUDUSD then EURUSD in either direction. The cap
            // applies after sorting, so the top 200 by the chosen window survive.
            return sorted.ThenBy(x => x.Quote.Name, StringComparer.Ordinal)
                         .Select(x => x.Quote)
                         .Take(200).ToList();
        }
    }

    /// <summary>
    /// Looked up by WireId, not by display name. It is null without a record, and that null is
    /// handed straight to MelroroWindows.
    /// </summary>
    private TCCounter? Counter(QuoteState q)
        => Rec is { } r ? Tc.SymbolCounter(r.Id, q.WireId) : null;

    /// <summary>
    /// Supplies the timestamp, subscription flag, subscription message and the three deltas for a
    /// row. It is null when no record resolves or the store returns none.
    /// </summary>
    private TCQuoteItem? Item(QuoteState q)
        => Rec is { } r ? Tc.QuoteItem(r.Id, q.WireId) : null;

    /// <summary>
    /// Refreshes the reference time when parameters arrive, so the first render for a new AccountId
    /// does not measure ages against an older instant.
    /// </summary>
    protected override void OnParametersSet() => _now = DateTime.UtcNow;

    /// <summary>CSS column class per window. Shared by header and rows.</summary>
    private static string Col(MelroroWindow w) => w switch
    {
        MelroroWindow.Second => "c-tps",
        MelroroWindow.FiveSeconds => "c-tp5s",
        _                    => "c-tpm",
    };

    /// <summary>Fixed-point with the instrument's own digit count, clamped to 0–8.</summary>
    private static string F(double v, int digits) =>
        double.IsNaN(v) ? "—" : v.ToString("F" + Math.Clamp(digits, 0, 8), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>SVG sparkline from the retained mid series.</summary>
    private static MarkupString Spark(QuoteState q)
    {
        // Materialized once because the series is scanned three times: for min, for max and for
        // the points.
        var mids = q.Mids().ToArray();
        // A single point cannot form a polyline; the default MarkupString renders nothing.
        if (mids.Length < 2) return default;
        double min = mids.Min(), hi = mids.Max(), range = hi - min;
        // A flat series would divide by zero; with range 1 every point maps to y=13, a flat line
        // at the bottom.
        if (range <= 0) range = 1;
        // x spreads points evenly across 92 px. y maps the minimum to 13 and the maximum to 1,
        // inverted because SVG y grows downward. For mids 1.0, 1.5 and 2.0 the points are 0,13
        // 46,7 92,1.
        var pts = string.Join(' ', mids.Select((m, i) =>
            $"{Fmt.F(i * 92.0 / (mids.Length - 1), "0.#")},{Fmt.F(13 - (m - min) / range * 12, "0.#")}"));
        return new($"<svg width=\"92\" height=\"14\" viewBox=\"0 0 92 14\"><polyline fill=\"none\" stroke=\"var(--chart-read)\" stroke-width=\"1\" points=\"{pts}\"/></svg>");
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // Whole seconds, truncated, used only in the AGE header and stale cell tooltips.
        int staleSecs = (int)ConnHealth.StaleAfter.TotalSeconds;

        // Sequence numbers are literal constants per call site, as Blazor's diffing expects.
        // Elements inside loops reuse the same numbers on each pass.
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "content flush");
        b.AddAttribute(2, "style", "display:flex;flex-direction:row;min-height:0");

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "tk-view");
        b.AddAttribute(5, "style", "flex:1;min-width:0");

        // Head: account name, symbol count, filter, rail toggle.
        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "tk-head");
        b.OpenElement(8, "span");
        b.AddAttribute(9, "class", "tk-name");
        b.AddContent(10, Title);
        b.CloseElement();
        b.OpenElement(12, "span");
        b.AddAttribute(13, "class", "tk-sub");
        b.AddMarkupContent(14, "LIVE QUOTES · ");
        b.AddContent(15, Fmt.N0(TotalCount));
        b.AddContent(16, " SYMBOLS");
        // The SHOWING suffix appears only when the filter or the 200-row cap hides symbols. For
        // example, 350 streaming with no filter reads "350 SYMBOLS · SHOWING 200".
        int shown = Rows.Count();
        b.AddContent(17, shown < TotalCount ? " · SHOWING " + Fmt.N0(shown) : "");
        b.CloseElement();
        b.OpenElement(19, "span");
        b.AddAttribute(20, "class", "tk-search");
        b.AddAttribute(21, "style", "margin-left:auto");
        b.AddContent(22, Icons.Search(11, null));
        b.OpenElement(23, "input");
        b.AddAttribute(24, "placeholder", "Filter…");
        b.AddAttribute(25, "value", BindConverter.FormatValue(_filter));
        // CreateBinder writes the input text into _filter on each oninput event, and
        // SetUpdatesAttributeName tells the renderer that this event updates the value attribute.
        b.AddAttribute(26, "oninput", EventCallback.Factory.CreateBinder(this, v => _filter = v!, _filter));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        // The show button appears only while the rail is hidden; the visible rail carries its own
        // hide button in its header.
        if (Books && St.DepthRailHidden)
        {
            b.OpenElement(27, "button");
            b.AddAttribute(28, "class", "uact tk-railbtn");
            b.AddAttribute(29, "title", "Show the order book rail");
            b.AddAttribute(30, "onclick", EventCallback.Factory.Create(this, () => SetRail(true)));
            b.AddContent(31, Icons.PanelR(13, null));
            b.CloseElement();
        }
        b.CloseElement();

        // Meta bar: connector, live state, account-level counters, errors, database.
        b.OpenElement(33, "div");
        b.AddAttribute(34, "class", "tk-meta");
        b.OpenElement(35, "span");
        b.OpenElement(36, "span");
        // The on class lights the status dot only when the session is Up.
        b.AddAttribute(37, "class", "tk-fdot " + (Live ? "on" : null));
        b.CloseElement();
        b.OpenElement(38, "span");
        b.AddAttribute(39, "class", "tk-fname");
        b.AddContent(40, ConnectorLabel);
        b.CloseElement();
        b.CloseElement();
        if (Live)
        {
            b.OpenElement(41, "span");
            b.AddAttribute(42, "class", "tk-live");
            b.AddMarkupContent(43, "● LIVE · ");
            b.AddContent(44, Fmt.N0(SubCount));
            b.AddContent(45, " SUBSCRIBED");
            b.CloseElement();
        }
        else
        {
            b.AddMarkupContent(46, "<span style=\"color:var(--fg-faint)\">○ OFFLINE</span>");
        }

        // The account-wide counter, or null without a record. A null value from Read renders a
        // pending dash, with the Pending text as its tooltip.
        var account = Rec is { } rec ? Tc.AccountCounter(rec.Id) : null;
        foreach (var w in Windows)
        {
            long? value = MelroroWindows.Read(account, w);
            b.OpenElement(47, "span");
            b.AddAttribute(48, "class", "tk-rate");
            // The tooltip names the property actually read only when a value came back; otherwise
            // it explains the pending state.
            b.AddAttribute(49, "title", value is null ? MelroroWindows.Pending(w) : "account CounterQuotes." + MelroroWindows.Property(w));
            b.AddContent(50, MelroroWindows.Label(w));
            b.AddContent(51, " ");
            b.OpenElement(52, "b");
            b.AddAttribute(53, "class", value is null ? "pending" : null);
            b.AddContent(54, value is { } n ? Fmt.N0(n) : "—");
            b.CloseElement();
            b.CloseElement();
        }

        // The errors block is shown only for a live session, reading the same account counter as
        // the window cells above.
        if (Live)
        {
            var lastError = account?.LastError;
            bool hasError = !string.IsNullOrEmpty(lastError);
            b.OpenElement(55, "span");
            b.AddAttribute(56, "class", "tk-rate tk-qerr");
            b.AddAttribute(57, "title", hasError ? "last error: " + lastError : "account CounterQuotes.Errors — no errors");
            b.AddContent(58, "ERRORS ");
            b.OpenElement(59, "b");
            // The bad class is applied only when the count is above zero; a missing counter prints
            // 0 unstyled.
            b.AddAttribute(60, "class", account is not null && account.Errors > 0 ? "bad" : null);
            b.AddContent(61, Fmt.N0(account?.Errors ?? 0L));
            b.CloseElement();
            if (hasError)
            {
                b.OpenElement(62, "span");
                b.AddAttribute(63, "class", "tk-lasterr");
                b.AddContent(64, lastError);
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.OpenElement(65, "span");
        b.AddAttribute(66, "class", "tk-owner");
        b.AddContent(67, "db: ");
        // Only the file name of the configuration database path is shown, not its directory.
        b.AddContent(68, Path.GetFileName(Db.DbPath));
        b.CloseElement();
        b.CloseElement();

        // Quotes table.
        b.OpenElement(70, "div");
        b.AddAttribute(71, "class", "tk-table");
        b.OpenElement(72, "div");
        b.AddAttribute(73, "class", "tk-h");
        b.AddMarkupContent(74, "<span class=\"c-sym\">SYMBOL</span>");
        b.AddMarkupContent(75, "<span class=\"c-time\">TIME</span>");
        b.OpenElement(76, "span");
        b.AddAttribute(77, "class", "c-age");
        b.AddAttribute(78, "title", $"Time since MELRORO's last tick (TCQuoteItem.TimestampLastUpdate). A subscribed symbol silent for more than {staleSecs} s is marked stale.");
        b.AddContent(79, "AGE");
        b.CloseElement();
        b.AddMarkupContent(80, "<span class=\"c-bid\">BID</span>");
        b.AddMarkupContent(81, "<span class=\"c-ask\">ASK</span>");
        b.AddMarkupContent(82, "<span class=\"c-last\">LAST</span>");
        b.AddMarkupContent(83, "<span class=\"c-dir\">DIR</span>");
        b.AddMarkupContent(84, "<span class=\"c-d1s\" title=\"MELRORO TCQuoteItem.DeltaPoints1Sec\">Δ1S</span>");
        b.AddMarkupContent(85, "<span class=\"c-d5s\" title=\"MELRORO TCQuoteItem.DeltaPoints5Sec\">Δ5S</span>");
        b.AddMarkupContent(86, "<span class=\"c-d1m\" title=\"MELRORO TCQuoteItem.DeltaPoints1Min\">Δ1M</span>");
        foreach (var w in Windows)
        {
            b.OpenElement(87, "span");
            // The header cell shares its column class with the row cells through Col, and adds
            // sorted when it is the active sort column.
            b.AddAttribute(88, "class", Col(w) + " tk-sort " + (_sortBy == w ? "sorted" : null));
            b.AddAttribute(89, "title", "MELRORO Counter." + MelroroWindows.Property(w) + " — click to sort");
            // Each foreach pass gets its own w, so each header's click sorts by its own window.
            b.AddAttribute(90, "onclick", EventCallback.Factory.Create(this, () => SortBy(w)));
            b.AddContent(91, MelroroWindows.Label(w));
            b.AddContent(92, _sortBy == w ? (_sortDesc ? " ▼" : " ▲") : "");
            b.CloseElement();
        }
        b.AddMarkupContent(93, "<span class=\"c-tk\">TICKS (100 MID)</span>");
        b.CloseElement();

        // Rows is evaluated again here, so the table reflects the current filter and sort at
        // render time.
        foreach (var q in Rows)
        {
            b.OpenElement(94, "div");
            // The highlight matches on name, while Select also records the wire id for the rail.
            b.AddAttribute(95, "class", "tk-r " + (_selSymbol == q.Name ? "sel" : null));
            b.AddAttribute(96, "style", "cursor:pointer");
            b.AddAttribute(97, "title", "Double-click to open this symbol's chart");
            // Each row's handler captures its own quote object, so a click selects that row's name
            // and wire id.
            b.AddAttribute(98, "onclick", EventCallback.Factory.Create(this, () => Select(q)));
            b.AddAttribute(99, "ondblclick", EventCallback.Factory.Create(this, () => OpenChart(q.Name)));

            // Null when MelroroWindows has no item for this symbol; the age, stale flag, tooltip
            // and delta cells below each handle that case.
            var item = Item(q);
            // The age prefers MELRORO's last-update time and falls back to the store's last tick
            // time when MELRORO has no item for the symbol.
            var age = ConnHealth.Age(item?.TimestampLastUpdate ?? q.LastUtc, _now);
            // Without a MELRORO item, the subscribed flag passed here is the opposite of the
            // session's live state.
            bool stale = ConnHealth.IsStale(age, item?.IsSubscribed ?? !Live);
            // An empty or missing subscription message yields a null title, which Blazor omits, so
            // only symbols with a message get a hover text.
            var subMessage = item?.SubscriptionMessage;

            b.OpenElement(100, "span");
            b.AddAttribute(101, "class", "c-sym");
            b.AddAttribute(102, "title", string.IsNullOrEmpty(subMessage) ? null : subMessage);
            b.AddContent(103, q.Name);
            b.CloseElement();

            b.OpenElement(105, "span");
            b.AddAttribute(106, "class", "c-time");
            // A LastUtc still at its default means no tick has arrived and shows a dash. Otherwise
            // the time shows in local time with milliseconds.
            b.AddContent(107, q.LastUtc == default ? "—" : Fmt.Clock(q.LastUtc.ToLocalTime(), "HH:mm:ss.fff"));
            b.CloseElement();

            b.OpenElement(109, "span");
            b.AddAttribute(110, "class", "c-age " + (stale ? "stale" : null));
            b.AddAttribute(111, "title", stale ? $"STALE — no tick for more than {staleSecs} s" : null);
            b.AddContent(112, ConnHealth.AgeText(age));
            b.CloseElement();

            b.OpenElement(114, "span");
            b.AddAttribute(115, "class", "c-bid");
            b.AddContent(116, F(q.Bid, q.Digits));
            b.CloseElement();

            b.OpenElement(118, "span");
            b.AddAttribute(119, "class", "c-ask");
            b.AddContent(120, F(q.Ask, q.Digits));
            b.CloseElement();

            b.OpenElement(122, "span");
            b.AddAttribute(123, "class", "c-last");
            // Positive direction colours the mid with the up tone, negative with the down tone,
            // and zero with the secondary text tone.
            b.AddAttribute(124, "style", "color:" + (q.Dir > 0 ? "var(--tick-up)" : q.Dir < 0 ? "var(--tick-dn)" : "var(--tx2)"));
            b.AddContent(125, F(q.Mid, q.Digits));
            b.CloseElement();

            b.OpenElement(127, "span");
            b.AddAttribute(128, "class", "c-dir");
            b.AddAttribute(129, "style", "color:" + (q.Dir > 0 ? "var(--tick-up)" : q.Dir < 0 ? "var(--tick-dn)" : "var(--fg-faint)"));
            b.AddContent(130, q.Dir > 0 ? "▲" : q.Dir < 0 ? "▼" : "·");
            b.CloseElement();

            // Without a MELRORO item, the three delta cells still render, keeping the column count
            // the same as in other rows.
            if (item is null)
            {
                // The pending class styles these placeholders like the counter cells that have no
                // window yet.
                b.AddMarkupContent(131, "<span class=\"c-d1s pending\">—</span>");
                b.AddMarkupContent(132, "<span class=\"c-d5s pending\">—</span>");
                b.AddMarkupContent(133, "<span class=\"c-d1m pending\">—</span>");
            }
            else
            {
                b.OpenElement(134, "span");
                // The class and the text come from the same delta value, so colour and number
                // always match.
                b.AddAttribute(135, "class", "c-d1s " + ConnHealth.DeltaClass(item.DeltaPoints1Sec));
                b.AddContent(136, ConnHealth.Delta(item.DeltaPoints1Sec));
                b.CloseElement();
                b.OpenElement(138, "span");
                b.AddAttribute(139, "class", "c-d5s " + ConnHealth.DeltaClass(item.DeltaPoints5Sec));
                b.AddContent(140, ConnHealth.Delta(item.DeltaPoints5Sec));
                b.CloseElement();
                b.OpenElement(142, "span");
                b.AddAttribute(143, "class", "c-d1m " + ConnHealth.DeltaClass(item.DeltaPoints1Min));
                b.AddContent(144, ConnHealth.Delta(item.DeltaPoints1Min));
                b.CloseElement();
            }

            // The row cells read the same counter through the same MelroroWindows calls as the sort,
            // so a displayed number and its sort position agree.
            var counter = Counter(q);
            // A null from Read becomes a pending cell. A value, zero included, becomes a number
            // cell.
            foreach (var w in Windows)
            {
                long? value = MelroroWindows.Read(counter, w);
                if (value is { } count)
                {
                    b.OpenElement(145, "span");
                    // Zero counts get the zero class so idle symbols read differently from active
                    // ones.
                    b.AddAttribute(146, "class", Col(w) + " " + (count == 0 ? "zero" : null));
                    // The tooltip adds the measured window length, formatted to one decimal place;
                    // for example, 5.04 s shows as 5.0 s.
                    b.AddAttribute(147, "title", $"{MelroroWindows.Property(w)} · last window {MelroroWindows.Length(counter, w).TotalSeconds:0.0} s");
                    b.AddContent(148, Fmt.N0(count));
                    b.CloseElement();
                }
                else
                {
                    b.OpenElement(149, "span");
                    b.AddAttribute(150, "class", Col(w) + " pending");
                    b.AddAttribute(151, "title", MelroroWindows.Pending(w));
                    b.AddMarkupContent(152, "—");
                    b.CloseElement();
                }
            }

            b.OpenElement(153, "span");
            b.AddAttribute(154, "class", "c-tk");
            // This gate matches Spark's two-point minimum; below it the cell shows a warming-up
            // note instead of an empty SVG.
            if (q.MidCount >= 2)
                b.AddContent(155, Spark(q));
            else
                b.AddMarkupContent(156, "<span class=\"tk-warm\">warming up…</span>");
            b.CloseElement();

            b.CloseElement();
        }

        // The empty-state message depends only on the session state.
        if (!Rows.Any())
        {
            b.OpenElement(157, "div");
            b.AddAttribute(158, "style", "padding:30px;text-align:center;color:var(--tx-faint2);font-size:11px");
            b.AddContent(159, Live ? "no quotes yet — waiting for the stream…" : "not connected — start the account to stream quotes");
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        // Order book rail.
        if (Books && !St.DepthRailHidden)
        {
            // The ladder receives the selected wire id, which stays null until a row is clicked,
            // and starts with 10 levels.
            b.OpenElement(160, "div");
            b.AddAttribute(161, "class", "l2-rail");
            b.OpenElement(162, "div");
            b.AddAttribute(163, "class", "mdp-head");
            b.OpenElement(164, "span");
            b.AddAttribute(165, "class", "mdp-title");
            b.AddContent(166, "Order Book ");
            b.OpenElement(167, "span");
            b.AddAttribute(168, "class", "live");
            b.AddContent(169, BookLive ? "· LIVE" : "");
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(171, "button");
            b.AddAttribute(172, "class", "uact");
            b.AddAttribute(173, "title", "Hide the order book rail");
            b.AddAttribute(174, "onclick", EventCallback.Factory.Create(this, () => SetRail(false)));
            b.AddContent(175, Icons.PanelR(13, null));
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(177, "div");
            b.AddAttribute(178, "class", "l2-rail-body");
            b.OpenComponent<DepthLadder>(179);
            b.AddComponentParameter(180, "AccountId", AccountId);
            b.AddComponentParameter(181, "SymbolKey", _selKey);
            b.AddComponentParameter(182, "InitialLevels", 10);
            b.CloseComponent();
            b.CloseElement();
            b.CloseElement();
        }

        b.CloseElement();
    }

    private System.Threading.Timer? _ageTimer;
    /// <summary>
    /// Subscribes to both stores and starts the age timer. The timer fires first after one second
    /// and then every second, so ages advance even when no quote changes.
    /// </summary>
    protected override void OnInitialized()
    {
        Md.Changed += OnChanged;
        Tc.Changed += OnChanged;
        // Quiet seconds still advance the Age column toward STALE — do not wait
        // on the feed to move it (StateHasChanged is otherwise ride-along).
        _ageTimer = new(_ => OnChanged(), null, 1000, 1000);
    }
    /// <summary>
    /// Store events and timer ticks arrive off the renderer's context, so InvokeAsync moves the
    /// update there. _now is refreshed inside it so the render uses the new instant.
    /// </summary>
    private void OnChanged() => InvokeAsync(() => { _now = DateTime.UtcNow; StateHasChanged(); });
    /// <summary>
    /// Stops the timer and detaches both handlers. Otherwise the stores would keep referencing this
    /// component and keep invoking re-renders after it is gone.
    /// </summary>
    public void Dispose() { _ageTimer?.Dispose(); Md.Changed -= OnChanged; Tc.Changed -= OnChanged; }
}
