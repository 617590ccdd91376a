/*
 * Renders one TradeCapture account's symbol catalog as a Blazor component whose render tree is
 * built by hand, and lets the user add, edit and delete entries and toggle their quote and
 * order-book subscriptions. OnParametersSet and the store's Changed event both call Refresh, which
 * copies the store's SymbolBook into _rows. Every count, filter and row on the page is read from
 * that copy. Each user action calls a TcAccountStore method and then Refresh, so the page shows
 * the result without waiting for the event. The add / edit modal keeps its own state in _edit,
 * _editKey, _facts and _err. Order-book toggles run asynchronously, and a per-key busy set blocks
 * repeat clicks while one is in flight.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using HFTTrader.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MELRORO;

namespace HFTTrader.Ui.Views;

/// <summary>
/// The SYMBOLS view for one TradeCapture account: the venue's symbol catalog plus the
/// locally-stored per-symbol configuration (ITASID, ISMID, name, symbol key, digits,
/// auto-subscribe), with full add / edit / delete.
///
/// The page re-renders on <see cref="TcAccountStore"/>'s <see cref="TcAccountStore.Changed"/> event.
/// </summary>
public class SymbolsView : ComponentBase, IDisposable
{
    /// <summary>
    /// Every read and write on this page goes through this store, and its Changed event is
    /// subscribed in OnInitialized and released in Dispose.
    /// </summary>
    [Inject] private TcAccountStore Tc { get; set; } = default!;
    /// <summary>
    /// Passed to Tc.ByItaid on each Rec access. OnParametersSet refreshes the rows when it changes,
    /// so navigating between accounts swaps the book.
    /// </summary>
    [Parameter] public long AccountId { get; set; }

    /// <summary>Substring filter over name / symbol key / mapping / itasid / ismid.</summary>
    private string _filter = "";

    /// <summary>
    /// A detached copy of one symbol's editable fields. Input binders write into it, and the stored
    /// symbol changes only when Save hands it to UpsertSymbol.
    /// </summary>
    private sealed class EditModel
    {
        /// <summary>
        /// Default for a blank model. OpenAdd overwrites it with the lowest free ITASID, and
        /// OpenEdit overwrites it with the row's own value.
        /// </summary>
        public int Itasid { get; set; } = 1;
        public int Ismid { get; set; }
        public string Name { get; set; } = "";
        public string SymbolKey { get; set; } = "";
        /// <summary>
        /// Starting precision for a new symbol. The editor's number input offers 0–10, but the
        /// binder does not clamp the typed value.
        /// </summary>
        public int Digits { get; set; } = 5;
        /// <summary>
        /// New symbols start with auto-subscribe on unless the user clears the checkbox.
        /// </summary>
        public bool AutoSubscribe { get; set; } = true;
    }

    /// <summary>
    /// Non-null exactly while the modal is open. BuildRenderTree only draws the editor when this is
    /// set, and Cancel or a successful Save clear it.
    /// </summary>
    private EditModel? _edit;
    /// <summary>The symbol KEY being edited — null while adding.</summary>
    private string? _editKey;
    /// <summary>
    /// The message from the last failed Save, shown inside the modal. OpenAdd, OpenEdit, Cancel and
    /// a successful Save reset it.
    /// </summary>
    private string? _err;

    /// <summary>Venue-reported symbol facts for the symbol being edited — read-only, fetched
    /// once when the modal opens, so no per-render SDK round trip.</summary>
    private TCSymbolInfo? _facts;

    /// <summary>The raw rows of the account's symbol book. The PAGE renders
    /// <see cref="Shown"/>, not this, because the catalog can hold many thousands of rows.
    /// Refreshed from <see cref="Refresh"/> on param change and on every
    /// <see cref="TcAccountStore.Changed"/> raise.</summary>
    private IReadOnlyList<TcAccountStore.TcSymbolRow> _rows = Array.Empty<TcAccountStore.TcSymbolRow>();
    /// <summary>
    /// Looked up afresh on every access, so a render calls ByItaid several times. A null result
    /// means the account is unknown, and the page then shows only "account not found".
    /// </summary>
    private TCAccountRecord? Rec => Tc.ByItaid(AccountId);
    /// <summary>The unfiltered, untruncated book.</summary>
    private IReadOnlyList<TcAccountStore.TcSymbolRow> Rows => _rows;

    /// <summary>
    /// The single place _rows changes. With no record the book becomes an empty array, so every
    /// count and filter below sees zero rows instead of null.
    /// </summary>
    private void Refresh() => _rows = Rec is null ? Array.Empty<TcAccountStore.TcSymbolRow>() : Tc.SymbolBook(Rec.Id);

    /// <summary>
    /// Runs on first render and whenever AccountId changes, so the cached rows always belong to the
    /// current account.
    /// </summary>
    protected override void OnParametersSet() => Refresh();

    /// <summary>
    /// Each of these counters makes a full pass over Rows every time it is read. AutoCount is read
    /// twice per render, once for the pill's colour and once for its text.
    /// </summary>
    private int AutoCount => Rows.Count(s => s.AutoSubscribe);
    private int LiveCount => Rows.Count(s => s.Live);

    /// <summary>Rows the surface renders after filter + cap; the header still reports the
    /// WHOLE catalog count.</summary>
    private List<TcAccountStore.TcSymbolRow> Shown => Filtered.Take(PageSize).ToList();
    /// <summary>
    /// Runs the whole filter again, independent of Shown. The footer compares the two, e.g. 1,200
    /// matches against 500 shown gives "showing 500 of 1,200".
    /// </summary>
    private int MatchCount => Filtered.Count();
    /// <summary>
    /// Cap on rendered rows. The filter runs over the whole book, but only the first 500 matches
    /// become DOM rows.
    /// </summary>
    private const int PageSize = 500;

    /// <summary>
    /// Two stages are applied in order. First the "Has book" gate, which passes everything while
    /// _hasBook is false. Then the text match, where a blank or whitespace filter passes every row.
    /// Text fields match case-insensitively. The ids match by ordinal substring of their decimal
    /// form, so "12" matches ITASID 12, 112 and 1203. An ISMID of 0 is drawn as "—" but still
    /// matches a filter of "0".
    /// </summary>
    private IEnumerable<TcAccountStore.TcSymbolRow> Filtered =>
        Rows.Where(s => !_hasBook || HasBook(s))
            .Where(s => string.IsNullOrWhiteSpace(_filter)
                || s.Name.Contains(_filter, StringComparison.OrdinalIgnoreCase)
                || s.SymbolKey.Contains(_filter, StringComparison.OrdinalIgnoreCase)
                || s.Mapping.Contains(_filter, StringComparison.OrdinalIgnoreCase)
                || s.Itasid.ToString().Contains(_filter, StringComparison.Ordinal)
                || s.Ismid.ToString().Contains(_filter, StringComparison.Ordinal));

    /// <summary>
    /// Counts symbols whose book the store reports as streaming now. Only the header pill uses it,
    /// and only when the account supports books.
    /// </summary>
    private int BookLiveCount => Rows.Count(s => s.BookLive);
    /// <summary>The "Has book" filter — a symbol that publishes one, or that the user has
    /// already been told to stream one for.</summary>
    private bool _hasBook;
    /// <summary>
    /// A row passes if any one of the three holds. A symbol with unknown availability and BOOK off,
    /// and not live, is therefore hidden by "Has book".
    /// </summary>
    private static bool HasBook(TcAccountStore.TcSymbolRow s) =>
        s.BookAvailable == TcAccountStore.BookAvailability.Yes || s.AutoSubscribeOrderBook || s.BookLive;

    /// <summary>Why the last book toggle did not take, displayed verbatim.</summary>
    private string? _bookNotice;
    /// <summary>Symbol keys whose BOOK toggle is in flight — the cell shows a busy state
    /// until the request returns.</summary>
    private readonly HashSet<string> _bookBusy = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Positive values print with up to eight fraction digits and no trailing zeros, e.g. 0.00001
    /// gives "0.00001" and 100000 gives "100000". Zero, negative and NaN all fall to "—", because
    /// NaN &gt; 0 is false. ToString uses the current culture's decimal separator.
    /// </summary>
    private static string Fact(double v) => v > 0 ? v.ToString("0.########") : "—";

    /// <summary>
    /// The sequence numbers passed to the builder are fixed literals so Blazor's diff can match
    /// frames across renders. Each number must stay tied to its place in the code, and a new
    /// element needs numbers unused elsewhere in this method's tree.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "content flush");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "sy-view");
        // Pattern-matching into a local keeps one record for the whole RenderAccount pass, even
        // though Rec itself repeats the lookup.
        if (Rec is not { } rec)
        {
            __builder.AddMarkupContent(4, "<div class=\"empty\">account not found</div>");
        }
        else
        {
            RenderAccount(__builder, rec);
        }
        __builder.CloseElement();
        __builder.CloseElement();

        // The modal is placed after the view's wrapper divs, not inside them, and needs the record
        // for Save's account id. If the account vanishes while editing, the modal stops drawing
        // but _edit stays set.
        if (_edit is not null && Rec is { } editRec)
            RenderEditor(__builder, editRec);
    }

    /// <summary>Header, toolbar, banners and the symbol table for one account.</summary>
    private void RenderAccount(RenderTreeBuilder __builder, TCAccountRecord rec)
    {
        // Gates the Add, Subscribe all and Unsubscribe all buttons, the AUTO-SUB and BOOK toggles,
        // and the "loaded by the connector" / "not loaded yet" label.
        var editable = Tc.SymbolsEditable(rec.Id);
        // A non-null adapter is taken as "connected". It decides whether live pills show state or
        // a dash, and whether Reload catalog is enabled.
        var connected = Tc.Adapter(rec.Id) is not null;
        // Gates every book element: the header pill, the "Has book" filter, the two extra columns
        // and the sy-hasbook table class.
        var bookSupported = Tc.SupportsOrderBook(rec.Id);

        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "view-label");
        __builder.AddContent(7, rec.Name.ToUpperInvariant());
        __builder.AddMarkupContent(8, " · SYMBOLS");
        __builder.CloseElement();
        __builder.AddMarkupContent(9, " ");

        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", "view-head-row");
        __builder.OpenElement(12, "h1");
        __builder.AddAttribute(13, "class", "view-title");
        __builder.AddContent(14, "Symbols ");
        __builder.OpenElement(15, "span");
        __builder.AddAttribute(16, "class", "muted");
        // The header counts the whole book, not the filtered or capped list.
        __builder.AddContent(17, Fmt.N0(Rows.Count));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(18, " ");

        __builder.OpenElement(19, "span");
        // The pill class turns "real" when at least one symbol has auto-subscribe on, and "off"
        // when the count is zero.
        __builder.AddAttribute(20, "class", "demopill " + (AutoCount > 0 ? "real" : "off"));
        __builder.AddAttribute(21, "title", "symbols stored with auto-subscribe on — replayed on the next start");
        __builder.AddContent(22, Fmt.N0(AutoCount));
        __builder.AddContent(23, " auto-subscribe");
        __builder.CloseElement();

        if (connected)
        {
            __builder.OpenElement(24, "span");
            __builder.AddAttribute(25, "class", "demopill " + (LiveCount > 0 ? "real" : "off"));
            __builder.AddAttribute(26, "title", "symbols the running connector reports as subscribed right now");
            __builder.AddContent(27, Fmt.N0(LiveCount));
            __builder.AddContent(28, " live");
            __builder.CloseElement();
        }
        else
        {
            // Static markup stands in for the live counter while disconnected, so the live count
            // is neither computed nor shown.
            __builder.AddMarkupContent(29, "<span class=\"demopill off\" "
                + "title=\"nothing is streaming — the account is not connected\">not connected</span>");
        }

        // Book-count wording is singular only for exactly one, e.g. 1 gives "1 book" and 0 or 3
        // gives "0 books" and "3 books".
        if (bookSupported)
        {
            var books = BookLiveCount;
            __builder.OpenElement(30, "span");
            __builder.AddAttribute(31, "class", "demopill " + (books > 0 ? "real" : "off"));
            __builder.AddAttribute(32, "title", "order books the running connector streams right now (BOOK on and live)");
            __builder.AddContent(33, Fmt.N0(books));
            __builder.AddContent(34, " ");
            __builder.AddContent(35, books == 1 ? "book" : "books");
            __builder.CloseElement();
        }

        __builder.AddMarkupContent(36, "<span class=\"sp\"></span> ");

        __builder.OpenElement(37, "button");
        __builder.AddAttribute(38, "class", "ca-btn ca-start");
        // Blazor leaves a boolean attribute out of the DOM when its value is false, so an editable
        // account gets an enabled button.
        __builder.AddAttribute(39, "disabled", !editable);
        __builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAdd));
        __builder.AddContent(41, "Add symbol");
        __builder.CloseElement();
        __builder.AddMarkupContent(42, " ");

        __builder.OpenElement(43, "button");
        __builder.AddAttribute(44, "class", "ca-btn");
        __builder.AddAttribute(45, "disabled", !editable);
        __builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            // The store applies the change to every symbol. Refresh then recopies the rows at once
            // rather than waiting for the Changed event.
            Tc.SubscribeAll(rec.Id, true);
            Refresh();
        }));
        __builder.AddContent(47, "Subscribe all");
        __builder.CloseElement();
        __builder.AddMarkupContent(48, " ");

        __builder.OpenElement(49, "button");
        __builder.AddAttribute(50, "class", "ca-btn ca-del");
        __builder.AddAttribute(51, "disabled", !editable);
        __builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            Tc.SubscribeAll(rec.Id, false);
            Refresh();
        }));
        __builder.AddContent(53, "Unsubscribe all");
        __builder.CloseElement();
        __builder.AddMarkupContent(54, " ");

        __builder.OpenElement(55, "button");
        __builder.AddAttribute(56, "class", "ca-btn");
        // Disabled both while a reload is running, so double clicks are ignored, and when no
        // adapter exists to do the reload.
        __builder.AddAttribute(57, "disabled", _reloading || Tc.Adapter(rec.Id) is null);
        __builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReloadCatalog(rec.Id)));
        __builder.AddContent(59, _reloading ? "Reloading…" : "Reload catalog");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(60, " ");

        // Toolbar: search box, book filter and load state.
        __builder.OpenElement(61, "div");
        __builder.AddAttribute(62, "class", "sy-toolbar");
        __builder.AddAttribute(63, "style", "max-width:980px");
        __builder.OpenElement(64, "div");
        __builder.AddAttribute(65, "class", "sy-search");
        __builder.AddContent(66, Icons.Search(13, null));
        __builder.OpenElement(67, "input");
        __builder.AddAttribute(68, "placeholder", "Filter by name, key, ITASID or ISMID…");
        // Bound through oninput, so each keystroke updates _filter and the event callback
        // re-renders the page with the new filter.
        __builder.AddAttribute(69, "value", BindConverter.FormatValue(_filter));
        __builder.AddAttribute(70, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => _filter = v, _filter));
        // Tells the renderer this handler updates "value", so the DOM's value is kept in sync with
        // _filter without overwriting what the user is typing.
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();

        if (bookSupported)
        {
            __builder.OpenElement(71, "span");
            __builder.AddAttribute(72, "class", "sy-viewtog sy-bookfilter");
            __builder.AddAttribute(73, "title", "Has book = the venue publishes an order book for the symbol, or its BOOK is on");
            __builder.OpenElement(74, "button");
            // A null class is dropped from the element, so only the active choice of All / Has
            // book carries "on".
            __builder.AddAttribute(75, "class", !_hasBook ? "on" : null);
            __builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _hasBook = false; }));
            __builder.AddContent(77, "All");
            __builder.CloseElement();
            __builder.AddMarkupContent(78, " ");
            __builder.OpenElement(79, "button");
            __builder.AddAttribute(80, "class", _hasBook ? "on" : null);
            __builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _hasBook = true; }));
            __builder.AddContent(82, "Has book");
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.OpenElement(83, "span");
        __builder.AddAttribute(84, "class", "sy-fcount");
        __builder.AddAttribute(85, "style", "margin-left:auto");
        __builder.AddContent(86, editable ? "loaded by the connector" : "not loaded yet");
        __builder.CloseElement();
        __builder.CloseElement();

        // Symbols the venue quoted that the catalog does not hold.
        var dead = Tc.DeadMessageSymbols(rec.Id);
        // The store's list of symbols quoted by the venue but missing from the catalog. The banner
        // appears only when the list is non-empty.
        if (dead.Count > 0)
        {
            __builder.OpenElement(87, "div");
            __builder.AddAttribute(88, "class", "sy-dead");
            __builder.OpenElement(89, "span");
            __builder.AddAttribute(90, "class", "sy-dead-t");
            __builder.AddContent(91, Fmt.N0(dead.Count));
            __builder.AddContent(92, " symbol(s) quoted but not in the catalog");
            __builder.CloseElement();
            __builder.AddMarkupContent(93, " ");
            __builder.OpenElement(94, "span");
            __builder.AddAttribute(95, "class", "sy-dead-k");
            // Shows at most eight entries, each as its first element followed by its second,
            // thousands-separated, in parentheses. An ellipsis follows when more than eight exist.
            __builder.AddContent(96, string.Join(" · ", dead.Take(8).Select(d => $"{d.Item1} ({d.Item2:N0})")));
            __builder.AddContent(97, dead.Count > 8 ? " …" : "");
            __builder.CloseElement();
            __builder.AddMarkupContent(98, " ");
            __builder.OpenElement(99, "button");
            __builder.AddAttribute(100, "class", "uact");
            __builder.AddAttribute(101, "title", "Reset the connector's dead-message tally");
            __builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                // Clears the store's tally, then recopies the rows so the page is redrawn from
                // fresh data.
                Tc.ClearDeadMessageSymbols(rec.Id);
                Refresh();
            }));
            __builder.AddContent(103, Icons.X(13, null));
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // Shown until dismissed or until the next ToggleBook starts, which clears it before
        // sending its request.
        if (_bookNotice is { } note)
        {
            __builder.OpenElement(104, "div");
            __builder.AddAttribute(105, "class", "sy-dead sy-booknote");
            __builder.AddMarkupContent(106, "<span class=\"sy-dead-t\">order book</span> ");
            __builder.OpenElement(107, "span");
            __builder.AddAttribute(108, "class", "sy-dead-k");
            __builder.AddAttribute(109, "title", note);
            __builder.AddContent(110, note);
            __builder.CloseElement();
            __builder.AddMarkupContent(111, " ");
            __builder.OpenElement(112, "button");
            __builder.AddAttribute(113, "class", "uact");
            __builder.AddAttribute(114, "title", "Dismiss");
            __builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _bookNotice = null; }));
            __builder.AddContent(116, Icons.X(13, null));
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // The symbol table.
        __builder.OpenElement(117, "div");
        // Appending sy-hasbook lets the stylesheet size the grid for the two extra book columns.
        // Without book support an empty string is appended.
        __builder.AddAttribute(118, "class", "sy-table sy-book " + (bookSupported ? "sy-hasbook" : ""));
        __builder.OpenElement(119, "div");
        __builder.AddAttribute(120, "class", "sy-h");
        __builder.AddMarkupContent(121, "<span class=\"c-itasid\">itasid</span>");
        __builder.AddMarkupContent(122, "<span class=\"c-sym\">name</span>");
        __builder.AddMarkupContent(123, "<span class=\"c-id\">symbol key</span> ");
        __builder.AddMarkupContent(124, "<span class=\"c-ismid\">ismid</span>");
        __builder.AddMarkupContent(125, "<span class=\"c-map\">mapping</span>");
        __builder.AddMarkupContent(126, "<span class=\"c-dig\">digits</span> ");
        __builder.AddMarkupContent(127, "<span class=\"c-auto\">auto sub</span>");
        __builder.AddMarkupContent(128, "<span class=\"c-live\">live</span>");
        if (bookSupported)
        {
            __builder.AddMarkupContent(129, "<span class=\"c-bk\" title=\"Order book (market depth) — its own stream, "
                + "never implied by the quote. Lx = depth levels the venue reports.\">book</span>");
            __builder.AddMarkupContent(130, "<span class=\"c-blive\">book live</span>");
        }
        __builder.AddMarkupContent(131, "<span class=\"c-act\"></span>");
        __builder.CloseElement();
        __builder.AddMarkupContent(132, " ");

        // Materialised once, so the loop and the empty-state check below see the same list and the
        // filter runs once for them.
        var shown = Shown;
        __builder.OpenElement(133, "div");
        __builder.AddAttribute(134, "class", "sy-tbody");
        // Every row reuses the same sequence range inside RenderSymbolRow. That is the pattern
        // Blazor expects for loops, and rows are matched by position since no key is set.
        foreach (var s in shown)
            RenderSymbolRow(__builder, rec, s, editable, connected, bookSupported);

        // Told apart from an empty filter result: an empty book asks for a connection, while an
        // empty match echoes the filter text.
        if (Rows.Count == 0)
        {
            __builder.AddMarkupContent(206, "<div class=\"sy-r\" style=\"justify-content:center;color:var(--tx-faint2)\">"
                + "no symbols yet — connect the account</div>");
        }
        else if (shown.Count == 0)
        {
            __builder.OpenElement(207, "div");
            __builder.AddAttribute(208, "class", "sy-r");
            __builder.AddAttribute(209, "style", "justify-content:center;color:var(--tx-faint2)");
            __builder.AddContent(210, "no symbols match \"");
            __builder.AddContent(211, _filter);
            __builder.AddContent(212, "\"");
            __builder.CloseElement();
        }
        __builder.CloseElement();

        // The footer appears only when the cap cut matches off. Equal counts, including zero, show
        // nothing.
        var matches = MatchCount;
        if (matches > shown.Count)
        {
            __builder.OpenElement(213, "div");
            __builder.AddAttribute(214, "class", "tl-foot");
            __builder.OpenElement(215, "span");
            __builder.AddAttribute(216, "class", "al-count");
            __builder.AddContent(217, "showing ");
            __builder.AddContent(218, Fmt.N0(shown.Count));
            __builder.AddContent(219, " of ");
            __builder.AddContent(220, Fmt.N0(matches));
            __builder.AddMarkupContent(221, " matching symbols — narrow the filter to see the rest");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>One catalog row: identity columns, the AUTO-SUB toggle, live state, the
    /// order-book cells where the account supports books, and edit / delete.</summary>
    private void RenderSymbolRow(RenderTreeBuilder __builder, TCAccountRecord rec, TcAccountStore.TcSymbolRow s,
        bool editable, bool connected, bool bookSupported)
    {
        // The hover title joins name and key, so both are readable even when the columns are
        // truncated.
        __builder.OpenElement(135, "div");
        __builder.AddAttribute(136, "class", "sy-r");
        __builder.AddAttribute(137, "title", s.Name + " · " + s.SymbolKey);

        __builder.OpenElement(138, "span");
        __builder.AddAttribute(139, "class", "c-itasid");
        __builder.AddContent(140, s.Itasid);
        __builder.CloseElement();
        __builder.AddMarkupContent(141, " ");

        __builder.OpenElement(142, "span");
        __builder.AddAttribute(143, "class", "c-sym");
        __builder.OpenElement(144, "span");
        __builder.AddAttribute(145, "class", "sy-ic");
        __builder.AddContent(146, Icons.Dollar(13, null));
        __builder.CloseElement();
        __builder.OpenElement(147, "span");
        __builder.AddAttribute(148, "class", "sy-name");
        __builder.AddContent(149, s.Name);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(150, " ");

        __builder.OpenElement(151, "span");
        __builder.AddAttribute(152, "class", "c-id");
        __builder.AddContent(153, s.SymbolKey);
        __builder.CloseElement();
        __builder.AddMarkupContent(154, " ");

        __builder.OpenElement(155, "span");
        __builder.AddAttribute(156, "class", "c-ismid");
        // ISMID 0 is treated as unset and shown as a dash. The stored value stays 0.
        __builder.AddContent(157, s.Ismid == 0 ? "—" : s.Ismid.ToString());
        __builder.CloseElement();
        __builder.AddMarkupContent(158, " ");

        __builder.OpenElement(159, "span");
        __builder.AddAttribute(160, "class", "c-map");
        __builder.AddContent(161, string.IsNullOrEmpty(s.Mapping) ? "—" : s.Mapping);
        __builder.CloseElement();
        __builder.AddMarkupContent(162, " ");

        __builder.OpenElement(163, "span");
        __builder.AddAttribute(164, "class", "c-dig");
        __builder.AddContent(165, s.Digits);
        __builder.CloseElement();
        __builder.AddMarkupContent(166, " ");

        __builder.OpenElement(167, "span");
        __builder.AddAttribute(168, "class", "c-auto");
        __builder.OpenElement(169, "span");
        // The "dis" class only greys the pill, and a span cannot be disabled, so the click handler
        // repeats the editable check itself.
        __builder.AddAttribute(170, "class", "sub-pill cfg " + (s.AutoSubscribe ? "on" : "off") + (editable ? "" : " dis"));
        __builder.AddAttribute(171, "title", s.AutoSubscribe
            ? "Auto-subscribe is ON — click to turn it off"
            : "Auto-subscribe is OFF — click to turn it on");
        __builder.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            if (!editable) return;
            // The new value is the opposite of the row as it was when rendered. A click on a stale
            // row sends that inverted snapshot value.
            Tc.SetSubscription(rec.Id, s.SymbolKey, !s.AutoSubscribe);
            Refresh();
        }));
        __builder.AddContent(173, s.AutoSubscribe ? "YES" : "NO");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(174, " ");

        __builder.OpenElement(175, "span");
        __builder.AddAttribute(176, "class", "c-live");
        // Without a connection the live state has no source, so a dash replaces the LIVE / IDLE
        // pill.
        if (!connected)
        {
            __builder.AddMarkupContent(177, "<span class=\"sub-pill dis\" "
                + "title=\"the account is not connected — nothing is streaming\">—</span>");
        }
        else
        {
            __builder.OpenElement(178, "span");
            __builder.AddAttribute(179, "class", "sub-pill dis " + (s.Live ? "on" : "off"));
            __builder.AddAttribute(180, "title", s.Live
                ? "the connector is streaming this symbol"
                : "the connector is not streaming this symbol");
            __builder.AddContent(181, s.Live ? "● LIVE" : "○ IDLE");
            __builder.CloseElement();
        }
        __builder.CloseElement();

        if (bookSupported)
        {
            __builder.OpenElement(182, "span");
            __builder.AddAttribute(183, "class", "c-bk");
            // BookCell returns a RenderFragment, which AddContent renders as a child region with
            // its own sequence numbers 0–10.
            __builder.AddContent(184, BookCell(rec.Id, s, editable));
            __builder.CloseElement();
            __builder.AddMarkupContent(185, " ");

            __builder.OpenElement(186, "span");
            __builder.AddAttribute(187, "class", "c-blive");
            if (!connected)
            {
                __builder.AddMarkupContent(188, "<span class=\"sub-pill dis\" "
                    + "title=\"the account is not connected — no book is streaming\">—</span>");
            }
            else
            {
                __builder.OpenElement(189, "span");
                __builder.AddAttribute(190, "class", "sub-pill dis " + (s.BookLive ? "on" : "off"));
                __builder.AddAttribute(191, "title", s.BookLive
                    ? "the connector is streaming this symbol's order book"
                    : "the connector is not streaming this symbol's order book");
                __builder.AddContent(192, s.BookLive ? "● LIVE" : "○ IDLE");
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }

        __builder.OpenElement(193, "span");
        __builder.AddAttribute(194, "class", "c-act");
        __builder.OpenElement(195, "button");
        __builder.AddAttribute(196, "class", "uact");
        __builder.AddAttribute(197, "title", "Edit symbol");
        // Each row's lambda captures its own row object, so the editor opens on the row that was
        // clicked.
        __builder.AddAttribute(198, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEdit(s)));
        __builder.AddContent(199, Icons.Pencil(13, null));
        __builder.CloseElement();
        __builder.AddMarkupContent(200, " ");
        __builder.OpenElement(201, "button");
        __builder.AddAttribute(202, "class", "uact danger");
        __builder.AddAttribute(203, "title", "Delete symbol");
        __builder.AddAttribute(204, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            // Deletes by symbol key with no confirmation step, then refreshes so the row
            // disappears at once.
            Tc.DeleteSymbol(rec.Id, s.SymbolKey);
            Refresh();
        }));
        __builder.AddContent(205, Icons.X(13, null));
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.CloseElement();
    }

    /// <summary>The add / edit modal: identity fields, auto-subscribe, the venue facts when
    /// known, and any save error.</summary>
    private void RenderEditor(RenderTreeBuilder __builder, TCAccountRecord rec)
    {
        // Safe to assert non-null here because BuildRenderTree calls this method only when _edit
        // is set. The local is captured by every binder below.
        var edit = _edit!;

        __builder.OpenElement(222, "div");
        __builder.AddAttribute(223, "class", "modal-overlay");
        // Clicking the dimmed backdrop closes the modal without saving, the same as Cancel and the
        // close button.
        __builder.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        __builder.OpenElement(225, "div");
        __builder.AddAttribute(226, "class", "modal sy-edit-modal");
        // Stops clicks inside the dialog from bubbling to the overlay, which would otherwise
        // cancel on any click in the form.
        __builder.AddEventStopPropagationAttribute(227, "onclick", true);

        __builder.OpenElement(228, "div");
        __builder.AddAttribute(229, "class", "modal-head");
        __builder.OpenElement(230, "h3");
        // A null _editKey marks add mode, and this switches the heading and the primary button
        // between add and edit wording.
        __builder.AddContent(231, _editKey is null ? "Add symbol" : "Edit symbol");
        __builder.CloseElement();
        __builder.AddMarkupContent(232, " ");
        __builder.OpenElement(233, "button");
        __builder.AddAttribute(234, "class", "x");
        __builder.AddAttribute(235, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        __builder.AddContent(236, Icons.X(15, null));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(237, " ");

        __builder.OpenElement(238, "div");
        __builder.AddAttribute(239, "class", "modal-body");
        __builder.AddMarkupContent(240, "<div class=\"section-label\">Identity</div> ");
        __builder.OpenElement(241, "div");
        __builder.AddAttribute(242, "class", "grid2");

        __builder.OpenElement(243, "div");
        __builder.AddAttribute(244, "class", "field mono");
        __builder.AddMarkupContent(245, "<label>ITASID <span class=\"hint\">(unique per account)</span></label> ");
        __builder.OpenElement(246, "input");
        __builder.AddAttribute(247, "type", "number");
        __builder.AddAttribute(248, "min", "1");
        // The min and max attributes only steer the browser's number control. The int binder
        // accepts whatever integer arrives.
        __builder.AddAttribute(249, "max", "65535");
        // Invariant culture matches the plain digits a browser number input sends, whatever the
        // server's culture is.
        __builder.AddAttribute(250, "value", BindConverter.FormatValue(edit.Itasid, CultureInfo.InvariantCulture));
        // onchange commits only when the field loses focus or Enter is pressed, so typing alone
        // does not re-render the modal.
        __builder.AddAttribute(251, "onchange", EventCallback.Factory.CreateBinder(this,
            (int v) => edit.Itasid = v, edit.Itasid, CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(252, " ");

        __builder.OpenElement(253, "div");
        __builder.AddAttribute(254, "class", "field mono");
        __builder.AddMarkupContent(255, "<label>ISMID <span class=\"hint\">(canonical mapping id)</span></label> ");
        __builder.OpenElement(256, "input");
        __builder.AddAttribute(257, "type", "number");
        __builder.AddAttribute(258, "min", "0");
        __builder.AddAttribute(259, "value", BindConverter.FormatValue(edit.Ismid, CultureInfo.InvariantCulture));
        __builder.AddAttribute(260, "onchange", EventCallback.Factory.CreateBinder(this,
            (int v) => edit.Ismid = v, edit.Ismid, CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(261, " ");

        __builder.OpenElement(262, "div");
        __builder.AddAttribute(263, "class", "field mono");
        __builder.AddMarkupContent(264, "<label>Symbol key <span class=\"hint\">(the connector's own id)</span></label> ");
        __builder.OpenElement(265, "input");
        __builder.AddAttribute(266, "value", BindConverter.FormatValue(edit.SymbolKey));
        __builder.AddAttribute(267, "onchange", EventCallback.Factory.CreateBinder(this,
            (string v) => edit.SymbolKey = v, edit.SymbolKey));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(268, " ");

        __builder.OpenElement(269, "div");
        __builder.AddAttribute(270, "class", "field mono");
        __builder.AddMarkupContent(271, "<label>Name</label> ");
        __builder.OpenElement(272, "input");
        __builder.AddAttribute(273, "value", BindConverter.FormatValue(edit.Name));
        __builder.AddAttribute(274, "onchange", EventCallback.Factory.CreateBinder(this,
            (string v) => edit.Name = v, edit.Name));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(275, " ");

        __builder.OpenElement(276, "div");
        __builder.AddAttribute(277, "class", "field mono");
        __builder.AddMarkupContent(278, "<label>Digits</label> ");
        __builder.OpenElement(279, "input");
        __builder.AddAttribute(280, "type", "number");
        __builder.AddAttribute(281, "min", "0");
        __builder.AddAttribute(282, "max", "10");
        __builder.AddAttribute(283, "value", BindConverter.FormatValue(edit.Digits, CultureInfo.InvariantCulture));
        __builder.AddAttribute(284, "onchange", EventCallback.Factory.CreateBinder(this,
            (int v) => edit.Digits = v, edit.Digits, CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(285, " ");

        __builder.OpenElement(286, "label");
        __builder.AddAttribute(287, "class", "sym-chk");
        __builder.OpenElement(288, "input");
        __builder.AddAttribute(289, "type", "checkbox");
        __builder.AddAttribute(290, "checked", BindConverter.FormatValue(edit.AutoSubscribe));
        __builder.AddAttribute(291, "onchange", EventCallback.Factory.CreateBinder(this,
            (bool v) => edit.AutoSubscribe = v, edit.AutoSubscribe));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();
        __builder.AddContent(292, " Auto subscribe");
        __builder.CloseElement();

        // Facts are filled only in edit mode, from the single fetch in OpenEdit. Add mode has
        // none, so this section is absent.
        if (_facts is { } facts)
        {
            __builder.AddMarkupContent(293, "<div class=\"section-label\">Venue facts "
                + "<span class=\"hint\">(reported by the connector, read-only)</span></div> ");
            __builder.OpenElement(294, "div");
            __builder.AddAttribute(295, "class", "sm-result");

            __builder.OpenElement(296, "span");
            __builder.AddAttribute(297, "class", "sm-kv");
            __builder.AddContent(298, "contract ");
            __builder.OpenElement(299, "b");
            // Non-positive figures show a dash, so a fact the venue did not report reads as "—"
            // rather than "0".
            __builder.AddContent(300, Fact(facts.ContractSize));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(301, " ");

            __builder.OpenElement(302, "span");
            __builder.AddAttribute(303, "class", "sm-kv");
            __builder.AddContent(304, "tick size ");
            __builder.OpenElement(305, "b");
            __builder.AddContent(306, Fact(facts.TickSize));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(307, " ");

            __builder.OpenElement(308, "span");
            __builder.AddAttribute(309, "class", "sm-kv");
            __builder.AddContent(310, "tick value ");
            __builder.OpenElement(311, "b");
            __builder.AddContent(312, Fact(facts.TickValue));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(313, " ");

            __builder.OpenElement(314, "span");
            __builder.AddAttribute(315, "class", "sm-kv");
            __builder.AddContent(316, "lots ");
            __builder.OpenElement(317, "b");
            __builder.AddContent(318, Fact(facts.MinLots));
            // The lot range prints as "min – max". Either end can be a dash on its own.
            __builder.AddMarkupContent(319, " – ");
            __builder.AddContent(320, Fact(facts.MaxLots));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(321, " ");

            __builder.OpenElement(322, "span");
            __builder.AddAttribute(323, "class", "sm-kv");
            __builder.AddContent(324, "step ");
            __builder.OpenElement(325, "b");
            __builder.AddContent(326, Fact(facts.LotsStep));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(327, " ");

            __builder.OpenElement(328, "span");
            __builder.AddAttribute(329, "class", "sm-kv");
            __builder.AddContent(330, "ccy ");
            __builder.OpenElement(331, "b");
            __builder.AddContent(332, string.IsNullOrEmpty(facts.Currency) ? "—" : facts.Currency);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(333, " ");

            __builder.OpenElement(334, "span");
            __builder.AddAttribute(335, "class", "sm-kv");
            __builder.AddContent(336, "profit ccy ");
            __builder.OpenElement(337, "b");
            __builder.AddContent(338, string.IsNullOrEmpty(facts.ProfitCurrency) ? "—" : facts.ProfitCurrency);
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.CloseElement();
        }

        // The save error sits inside the body, so the user can correct the fields and save again
        // without losing them.
        if (_err is not null)
        {
            __builder.OpenElement(339, "div");
            __builder.AddAttribute(340, "class", "modal-err");
            __builder.AddContent(341, _err);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(342, " ");

        __builder.OpenElement(343, "div");
        __builder.AddAttribute(344, "class", "modal-foot");
        __builder.OpenElement(345, "button");
        __builder.AddAttribute(346, "class", "btn");
        __builder.AddAttribute(347, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        __builder.AddContent(348, "Cancel");
        __builder.CloseElement();
        __builder.AddMarkupContent(349, " ");
        __builder.OpenElement(350, "button");
        __builder.AddAttribute(351, "class", "btn primary");
        // Reads the account id from the record passed in, not from the component parameter,
        // because the store methods take the record's own id.
        __builder.AddAttribute(352, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Save(rec.Id)));
        __builder.AddContent(353, _editKey is null ? "Create" : "Save");
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>One symbol's order-book cell: the BOOK on/off toggle in front of the venue's
    /// reported depth-level count. The toggle is its OWN stream flag — never derived from
    /// AUTO-SUB — and it is disabled (not hidden) where the book is not editable, the same
    /// treatment the AUTO-SUB toggle gets.</summary>
    private RenderFragment BookCell(string accountId, TcAccountStore.TcSymbolRow s, bool editable) => __builder =>
    {
        // The only case with no toggle: the venue says there is no book and BOOK is off. If BOOK
        // is still on, the toggle stays so it can be turned off.
        if (s.BookAvailable == TcAccountStore.BookAvailability.None && !s.AutoSubscribeOrderBook)
        {
            __builder.AddMarkupContent(0, "<span class=\"sub-pill dis\" "
                + "title=\"the broker publishes no order book for this symbol\">—</span>");
        }
        else
        {
            // The busy set is case-insensitive, so keys differing only in case share one busy
            // state.
            var busy = _bookBusy.Contains(s.SymbolKey);
            // Worked out at render time and captured by the handler. ToggleBook checks it again,
            // together with the busy set, before doing anything.
            var can = editable && !busy;
            var cls = "sub-pill cfg " + (s.AutoSubscribeOrderBook ? "on" : "off") + (can ? "" : " dis");
            // Busy wins over everything, then BOOK on, then the Unknown case explaining the
            // stopped account, then the plain off case.
            var title = busy ? "applying…"
                : s.AutoSubscribeOrderBook ? "BOOK is ON — click to stop streaming this symbol's order book"
                : s.BookAvailable == TcAccountStore.BookAvailability.Unknown
                    ? "BOOK is OFF — click to stream the order book from the next start (the account is stopped, "
                      + "so the venue has not said whether it has one)"
                : "BOOK is OFF — click to stream this symbol's order book";
            __builder.OpenElement(1, "span");
            __builder.AddAttribute(2, "class", cls);
            __builder.AddAttribute(3, "title", title);
            // The handler captures this render's row and its "can" flag. A click on a stale cell
            // acts on that snapshot.
            __builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => ToggleBook(accountId, s, can)));
            __builder.AddContent(5, busy ? "…" : s.AutoSubscribeOrderBook ? "YES" : "NO");
            __builder.CloseElement();
        }

        // The depth badge is independent of the toggle, e.g. 10 levels renders "L10", and zero or
        // fewer renders nothing.
        if (s.DepthLevels > 0)
        {
            __builder.OpenElement(6, "span");
            __builder.AddAttribute(7, "class", "sy-depth");
            __builder.AddAttribute(8, "title", $"the venue reports {Fmt.N0(s.DepthLevels)} depth levels for this symbol");
            __builder.AddContent(9, "L");
            __builder.AddContent(10, Fmt.F(s.DepthLevels, "0"));
            __builder.CloseElement();
        }
    };

    /// <summary>Asks the account to stream — or stop streaming — the symbol's order book,
    /// and shows the reason when the request does not take.</summary>
    private async Task ToggleBook(string accountId, TcAccountStore.TcSymbolRow s, bool can)
    {
        // HashSet.Add returns false for a key already present, which stops a second click on the
        // same symbol while the first request runs.
        if (!can || !_bookBusy.Add(s.SymbolKey)) return;
        // Clears the previous failure so the banner only ever describes the latest attempt.
        _bookNotice = null;
        // Inverts the row's flag as rendered, e.g. a row showing YES asks to stop streaming its
        // book.
        var want = !s.AutoSubscribeOrderBook;
        try
        {
            // The store call is synchronous and is pushed to the thread pool. Blazor re-renders at
            // this first await, which is when the cell shows "…".
            var result = await Task.Run(() => Tc.SetOrderBookSubscription(accountId, s.SymbolKey, want));
            // A refused request keeps its message as the notice, prefixed by the symbol key, e.g.
            // "EURUSD: reason".
            if (!result.Ok) _bookNotice = $"{s.SymbolKey}: {result.Message}";
        }
        finally
        {
            // Runs even when the store throws, so the key never stays busy. The exception then
            // propagates after the rows are refreshed.
            _bookBusy.Remove(s.SymbolKey);
            Refresh();
        }
    }

    private void OpenAdd()
    {
        _err = null;
        _editKey = null;
        _facts = null;
        // Suggest the next free ITASID — the common case is "next number in the venue list".
        var used = Rows.Select(r => r.Itasid).ToHashSet();
        // Walks up from 1 past each ITASID already used. Rows with 1, 2 and 4 suggest 3, and an
        // empty book suggests 1. The loop stops once it passes 65535.
        var suggest = 1;
        while (suggest <= ushort.MaxValue && used.Contains((ushort)suggest)) suggest++;
        // Only ITASID is suggested. Every other field takes EditModel's defaults.
        _edit = new EditModel { Itasid = suggest };
    }

    /// <summary>Opens the editor pre-filled, fetching the venue facts for the symbol once.</summary>
    private void OpenEdit(TcAccountStore.TcSymbolRow s)
    {
        // Resets any error left from an earlier open, so a new session starts clean.
        _err = null;
        _editKey = s.SymbolKey;
        // Fetched once here, so renders of the modal never call the venue. With no record the
        // section is simply not shown.
        _facts = Rec is { } r ? Tc.VenueFacts(r.Id, s.SymbolKey) : null;
        // Copies the row into a fresh model, so edits do not touch the displayed row until Save
        // succeeds.
        _edit = new EditModel
        {
            Itasid = s.Itasid, Ismid = s.Ismid, Name = s.Name, SymbolKey = s.SymbolKey,
            Digits = s.Digits, AutoSubscribe = s.AutoSubscribe
        };
    }

    /// <summary>
    /// Drops all modal state, including the facts, so the next OpenAdd or OpenEdit starts from
    /// nothing.
    /// </summary>
    private void Cancel() { _edit = null; _err = null; _facts = null; }

    /// <summary>
    /// Guards ReloadCatalog against overlapping runs, and flips the button label to "Reloading…"
    /// while set.
    /// </summary>
    private bool _reloading;
    /// <summary>Asks the connector to reload the venue catalog, then refreshes the rows.</summary>
    private async Task ReloadCatalog(string accountId)
    {
        // A second call during a reload returns at once, because the flag is set before the first
        // await.
        if (_reloading) return;
        _reloading = true;
        // The flag is cleared and the rows recopied in the finally, so a failed reload still
        // re-enables the button.
        try { await Tc.ReloadCatalogAsync(accountId); }
        finally { _reloading = false; Refresh(); }
    }

    private void Save(string accountId)
    {
        // Ignores a Save arriving after the modal has already closed.
        if (_edit is null) return;
        try
        {
            // Passes the original key, or null when adding, with the edited values. Saving an
            // edited key therefore targets the record under its old key.
            Tc.UpsertSymbol(accountId, _editKey,
                new TcAccountStore.TcSymbolEdit(_edit.Itasid, _edit.Ismid, _edit.Name,
                    _edit.SymbolKey, _edit.Digits, _edit.AutoSubscribe));
            // Closing and refreshing happen only after UpsertSymbol returns. On an exception these
            // lines are skipped and the modal stays open.
            _edit = null;
            _err = null;
            Refresh();
        }
        catch (Exception ex)
        {
            // Any exception's message is shown in the modal, and the typed values are kept for
            // another try.
            _err = ex.Message;
        }
    }

    /// <summary>
    /// Subscribing here, once per component instance, pairs with the unsubscribe in Dispose.
    /// </summary>
    protected override void OnInitialized() => Tc.Changed += OnChanged;
    /// <summary>
    /// Changed can be raised off the renderer's context, so InvokeAsync moves the refresh and
    /// re-render onto it before any component state is touched.
    /// </summary>
    private void OnChanged() => InvokeAsync(() => { Refresh(); StateHasChanged(); });
    /// <summary>
    /// Without this the store would keep a reference to a disposed component and keep calling its
    /// handler.
    /// </summary>
    public void Dispose() => Tc.Changed -= OnChanged;
}
