/*
 * Renders the History and Order Flow pages of the trading view and holds the order journal that
 * Order Flow lists. Both pages are render fragments built from the account record, capability
 * flags, settings, snapshot and session state that BuildRenderTree reads once per render. History
 * draws closed trades straight from the snapshot. Order Flow lists the snapshot's pending orders
 * and then the rows held in _journal. LoadJournal passes JournalStart to JournalQueries;
 * JournalStart captures the current account, search text and event filter, reads up to 300 rows,
 * and returns a step that stores the rows, the more-rows flag or an error, then repaints. Reload
 * asks the service to reload positions and keeps a busy flag and a message for the Positions page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using LightweightCharts.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using HFTTrader.Core;
using HFTTrader.Core.Services;
using HFTTrader.Core.Trading;
using MELRORO;

namespace HFTTrader.Ui.Views
{
    // History and Order Flow pages, the order journal reads and the positions reload.
    public partial class TradingView
    {
        // ---------------- trading mode: history ----------------

        RenderFragment History(TCAccountRecord rec, TradingFlags caps, TradingSettings set, TradingSnapshot snap, TcAccountState st) => __b =>
        {
            // Lot format with at least two and at most five decimals, trailing zeros dropped past
            // the second: 0.1 shows "0.10" and 0.12345 shows "0.12345".
            var fmtText = "0.00###";
            __b.OpenElement(0, "div");
            __b.AddAttribute(1, "class", "content flush");
            __b.AddAttribute(2, "style", "display:flex;flex-direction:row;min-height:0");
            __b.OpenElement(3, "div");
            __b.AddAttribute(4, "class", "tk-view his-grid");
            __b.AddAttribute(5, "style", "flex:1;min-width:0");

            __b.OpenElement(6, "div");
            __b.AddAttribute(7, "class", "tk-head");
            __b.OpenElement(8, "span");
            __b.AddAttribute(9, "class", "tk-name");
            __b.AddContent(10, "History ");
            // The count comes from the snapshot even when the connector lacks the History
            // capability, so an unsupported connector usually shows 0 here.
            __b.AddContent(11, Fmt.N0(snap.History.Count));
            __b.CloseElement();
            __b.OpenElement(12, "span");
            __b.AddAttribute(13, "class", "tk-sub");
            __b.AddContent(14, rec.Name.ToUpperInvariant());
            __b.AddMarkupContent(15, " · TRADING · HISTORY");
            __b.CloseElement();
            __b.OpenElement(16, "span");
            __b.AddAttribute(17, "class", "pos-acts");
            __b.OpenElement(18, "button");
            __b.AddAttribute(19, "class", "ca-btn");
            // Only raises OnEdit with this record; the parent component decides what editing
            // means.
            __b.AddAttribute(20, "onclick", EventCallback.Factory.Create(this, () => OnEdit.InvokeAsync(rec)));
            __b.AddContent(21, "Edit account");
            __b.CloseElement();
            __b.CloseElement();
            __b.CloseElement();

            // The CLOSED badge repeats the header count and has a null tip, so it gets no tooltip.
            __b.AddContent(22, Badges(rec, set, snap, st, ("CLOSED", Fmt.N0(snap.History.Count), null)));

            __b.OpenElement(23, "div");
            __b.AddAttribute(24, "class", "tk-table");
            // The header spans are fixed markup, and their order must stay the same as the per-row
            // spans emitted in the loop below.
            __b.AddMarkupContent(25, "<div class=\"tk-h\"><span class=\"p-id\">TRADE ID</span><span class=\"p-sym\">SYMBOL</span><span class=\"p-side\">SIDE</span>"
                + "<span class=\"p-num\">LOTS</span><span class=\"p-num\">OPEN</span><span class=\"p-num\">CLOSE</span>"
                + "<span class=\"p-num\" title=\"MELRORO's CloseTime, shown as reported (UTC)\">CLOSED UTC</span><span class=\"p-cmt\">COMMENT</span></div>");
            // Rows are drawn only when the connector reports history support; otherwise the
            // explanation below replaces them.
            if (caps.History)
            {
                // Newest close first; LINQ ordering is stable, so trades with equal CloseTime keep
                // their snapshot order. Every row reuses sequence numbers 26 to 58, which Blazor
                // accepts because each iteration emits the same structure.
                foreach (var h in snap.History.OrderByDescending(x => x.CloseTime))
                {
                    __b.OpenElement(26, "div");
                    __b.AddAttribute(27, "class", "tk-r");

                    __b.OpenElement(28, "span");
                    __b.AddAttribute(29, "class", "p-id");
                    __b.AddAttribute(30, "title", h.TradeID);
                    __b.AddContent(31, h.TradeID);
                    __b.CloseElement();

                    __b.OpenElement(32, "span");
                    __b.AddAttribute(33, "class", "p-sym c-sym");
                    // The tooltip uses the combined "key | name" label, while the cell shows the
                    // key and adds the name as a nested span only when SymName finds a distinct
                    // one.
                    __b.AddAttribute(34, "title", SymLabel(h.SymbolKey));
                    __b.AddContent(35, h.SymbolKey);
                    var sn = SymName(h.SymbolKey);
                    if (sn != null)
                    {
                        __b.OpenElement(36, "span");
                        __b.AddAttribute(37, "class", "p-symname");
                        __b.AddContent(38, sn);
                        __b.CloseElement();
                    }
                    __b.CloseElement();

                    __b.OpenElement(39, "span");
                    __b.AddAttribute(40, "class", "p-side");
                    // Only BUY gets the bid colour; every other direction is painted with the ask
                    // colour.
                    __b.AddAttribute(41, "style", "color:" + (h.Direction == TCTradeDirection.BUY ? "var(--bid)" : "var(--ask)"));
                    __b.AddContent(42, h.Direction);
                    __b.CloseElement();

                    __b.OpenElement(43, "span");
                    __b.AddAttribute(44, "class", "p-num");
                    __b.AddContent(45, Fmt.F(h.LotSize, fmtText));
                    __b.CloseElement();

                    __b.OpenElement(46, "span");
                    __b.AddAttribute(47, "class", "p-num");
                    // Digits 0 makes Px fall back to up to seven decimals without trailing zeros,
                    // and a zero price shows "—".
                    __b.AddContent(48, Px(h.OpenPrice, 0));
                    __b.CloseElement();

                    __b.OpenElement(49, "span");
                    __b.AddAttribute(50, "class", "p-num");
                    __b.AddContent(51, Px(h.ClosePrice, 0));
                    __b.CloseElement();

                    __b.OpenElement(52, "span");
                    __b.AddAttribute(53, "class", "p-num p-dim");
                    // An unset CloseTime shows "—"; any other value is formatted as reported,
                    // without a time-zone conversion, which matches the "CLOSED UTC" header.
                    __b.AddContent(54, h.CloseTime == default ? "—" : Fmt.Clock(h.CloseTime, "MM-dd HH:mm:ss"));
                    __b.CloseElement();

                    __b.OpenElement(55, "span");
                    __b.AddAttribute(56, "class", "p-cmt p-dim");
                    __b.AddAttribute(57, "title", h.Comment);
                    __b.AddContent(58, h.Comment);
                    __b.CloseElement();

                    __b.CloseElement();
                }
            }
            // Exactly one of three outcomes: no capability shows the explanation, capability with
            // zero trades shows "no closed trades reported", and capability with trades adds
            // nothing here.
            if (!caps.History)
            {
                __b.OpenElement(59, "div");
                __b.AddAttribute(60, "class", "uempty");
                __b.AddContent(61, "This connector does not provide closed-trade history");
                // The extra clause appears only when the current record's adapter type is exactly
                // "TCAdapterT5"; otherwise an empty string keeps the sentence intact before the
                // period on the next line.
                __b.AddContent(62, Rec?.AdapterType == "TCAdapterT5" ? " — MELRORO's MT5 history load is not implemented, so there is nothing to show here" : "");
                __b.AddContent(63, ".");
                __b.CloseElement();
            }
            else if (snap.History.Count == 0)
            {
                __b.AddMarkupContent(64, "<div class=\"uempty\">no closed trades reported</div>");
            }
            // Closes the tk-table; the provenance note after it is drawn in every case, including
            // when there are no rows.
            __b.CloseElement();

            __b.AddMarkupContent(65, "<div class=\"tk-note\">copied from MELRORO's TradesHistory book (loaded at connect, extended by this session's closes)</div>");
            __b.CloseElement();
            __b.CloseElement();
        };

        // ---------------- trading mode: order flow ----------------

        RenderFragment OrderFlow(TCAccountRecord rec, TradingFlags caps, TradingSettings set, TradingSnapshot snap, TcAccountState st) => __b =>
        {
            // The journal row count, with "+" appended when the read reported more rows than it
            // returned, as in "300+". The header and the JOURNAL badge both use this string.
            var count = Fmt.N0(_journal.Count) + (_more ? "+" : "");
            __b.OpenElement(0, "div");
            __b.AddAttribute(1, "class", "content flush");
            __b.AddAttribute(2, "style", "display:flex;flex-direction:row;min-height:0");
            __b.OpenElement(3, "div");
            __b.AddAttribute(4, "class", "tk-view ord-grid");
            __b.AddAttribute(5, "style", "flex:1;min-width:0");

            __b.OpenElement(6, "div");
            __b.AddAttribute(7, "class", "tk-head");
            __b.OpenElement(8, "span");
            __b.AddAttribute(9, "class", "tk-name");
            __b.AddContent(10, "Order Flow ");
            __b.AddContent(11, count);
            __b.CloseElement();
            __b.OpenElement(12, "span");
            __b.AddAttribute(13, "class", "tk-sub");
            __b.AddContent(14, rec.Name.ToUpperInvariant());
            __b.AddMarkupContent(15, " · TRADING · ORDERS");
            __b.CloseElement();

            __b.OpenElement(16, "span");
            __b.AddAttribute(17, "class", "sy-viewtog ord-events");
            __b.AddAttribute(18, "title", "Which journal events to show");
            // One toggle button per known event name. Each lambda captures its own ev because a
            // foreach variable is fresh per iteration, so every button flips only its own event.
            foreach (var ev in Events)
            {
                __b.OpenElement(19, "button");
                // A null class value leaves the attribute off, so only selected events carry "on".
                __b.AddAttribute(20, "class", _events.Contains(ev) ? "on" : null);
                __b.AddAttribute(21, "onclick", EventCallback.Factory.Create(this, () => ToggleEvent(ev)));
                __b.AddContent(22, ev);
                __b.CloseElement();
            }
            __b.CloseElement();

            __b.OpenElement(23, "span");
            __b.AddAttribute(24, "class", "tk-search");
            __b.AddContent(25, Icons.Search(11, null));
            __b.OpenElement(26, "input");
            __b.AddAttribute(27, "placeholder", "symbol, status, id, error…");
            __b.AddAttribute(28, "value", _search);
            // Every keystroke stores the text, with null turned into "", and starts a new journal
            // read; this handler does no debouncing.
            __b.AddAttribute(29, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _search = e.Value?.ToString() ?? ""; LoadJournal(); }));
            __b.CloseElement();
            __b.CloseElement();

            __b.OpenElement(30, "span");
            __b.AddAttribute(31, "class", "pos-acts");
            // New order is offered only when the connector can open and close; Go opens the New
            // Order tab rather than switching this component's page.
            if (caps.OpenClose)
            {
                __b.OpenElement(32, "button");
                __b.AddAttribute(33, "class", "ca-btn");
                __b.AddAttribute(34, "title", "Open the New Order page (the order ticket)");
                __b.AddAttribute(35, "onclick", EventCallback.Factory.Create(this, () => Go("neworder")));
                __b.AddContent(36, "New order");
                __b.CloseElement();
            }
            __b.OpenElement(37, "button");
            __b.AddAttribute(38, "class", "ca-btn");
            __b.AddAttribute(39, "title", "Load this query into the SQL console");
            // Copies the current filter into the SQL console; see OpenInConsole for how the query
            // differs from the one shown here.
            __b.AddAttribute(40, "onclick", EventCallback.Factory.Create(this, OpenInConsole));
            __b.AddContent(41, "Open in SQL console");
            __b.CloseElement();
            __b.OpenElement(42, "button");
            __b.AddAttribute(43, "class", "ca-btn");
            __b.AddAttribute(44, "onclick", EventCallback.Factory.Create(this, () => OnEdit.InvokeAsync(rec)));
            __b.AddContent(45, "Edit account");
            __b.CloseElement();
            __b.CloseElement();
            __b.CloseElement();

            // PENDING counts the snapshot's pending orders; JOURNAL reuses the count string, so it
            // shows the "+" suffix too.
            __b.AddContent(46, Badges(rec, set, snap, st,
                ("PENDING", Fmt.N0(snap.Pending.Count), "Orders MELRORO holds as pending (sent, not yet confirmed)"),
                ("JOURNAL", count, "Rows of the tc_orders journal shown (newest first)")));

            __b.OpenElement(47, "div");
            __b.AddAttribute(48, "class", "tk-table");
            __b.AddMarkupContent(49, "<div class=\"tk-h\"><span class=\"o-time\">TIME</span><span>EVENT</span><span>TYPE</span><span>STATUS</span>"
                + "<span class=\"p-sym\">SYMBOL</span><span>SIDE</span><span class=\"p-num\">LOTS</span><span class=\"p-num\">PRICE</span>"
                + "<span class=\"p-num\">FILL</span><span class=\"p-num\">MS</span><span class=\"p-cmt\">DETAIL</span></div>");

            // Pending orders come from the MELRORO snapshot, not from the journal, and are listed
            // above the journal rows, newest first.
            foreach (var o in snap.Pending.OrderByDescending(x => x.TimeUtc))
            {
                // Pending rows reuse sequence numbers 50 to 75 on each iteration. They fill the
                // same eleven columns as journal rows, with fixed PENDING text in the event and
                // status columns.
                __b.OpenElement(50, "div");
                __b.AddAttribute(51, "class", "tk-r ord-pending");
                __b.AddAttribute(52, "title", "Pending in MELRORO — MELRORO finalises an order still pending after its order timeout (30 s) as NO CONFIRMATION");
                __b.OpenElement(53, "span");
                __b.AddAttribute(54, "class", "o-time");
                // The UTC timestamp is shown in local time to the millisecond, as are the journal
                // rows, so both lists read on one clock.
                __b.AddContent(55, Fmt.Clock(o.TimeUtc.ToLocalTime(), "HH:mm:ss.fff"));
                __b.CloseElement();
                __b.AddMarkupContent(56, "<span>PENDING</span>");
                __b.OpenElement(57, "span");
                __b.AddContent(58, o.Type);
                __b.CloseElement();
                __b.AddMarkupContent(59, "<span style=\"color:var(--yellow)\">PENDING</span>");
                __b.OpenElement(60, "span");
                __b.AddAttribute(61, "class", "p-sym c-sym");
                __b.AddContent(62, o.SymbolKey);
                __b.CloseElement();
                __b.OpenElement(63, "span");
                __b.AddContent(64, o.Direction);
                __b.CloseElement();
                __b.OpenElement(65, "span");
                __b.AddAttribute(66, "class", "p-num");
                __b.AddContent(67, Fmt.F(o.Lots, "0.00###"));
                __b.CloseElement();
                __b.OpenElement(68, "span");
                __b.AddAttribute(69, "class", "p-num");
                // A zero price means none was given and leaves the cell blank.
                __b.AddContent(70, o.Price != 0 ? Fmt.F(o.Price, "0.#######") : "");
                __b.CloseElement();
                // Two empty cells stand in for FILL and MS, which a pending order does not have
                // yet, so the DETAIL cell stays in its column.
                __b.AddMarkupContent(71, "<span class=\"p-num\"></span><span class=\"p-num\"></span>");
                __b.OpenElement(72, "span");
                __b.AddAttribute(73, "class", "p-cmt p-dim");
                __b.AddAttribute(74, "title", o.OrderId);
                // For pending orders the detail column shows the order id.
                __b.AddContent(75, o.OrderId);
                __b.CloseElement();
                __b.CloseElement();
            }

            // Journal rows are drawn in the order _journal holds them; no re-sorting happens here.
            foreach (var r in _journal)
            {
                __b.OpenElement(76, "div");
                __b.AddAttribute(77, "class", "tk-r");
                // The row tooltip carries the fields that have no column: sequence, ticket, order
                // and trade ids, slippage, comment and error.
                __b.AddAttribute(78, "title", RowTitle(r));
                __b.OpenElement(79, "span");
                __b.AddAttribute(80, "class", "o-time");
                __b.AddContent(81, Fmt.Clock(r.TsUtc.ToLocalTime(), "HH:mm:ss.fff"));
                __b.CloseElement();
                __b.OpenElement(82, "span");
                __b.AddContent(83, r.Event);
                __b.CloseElement();
                __b.OpenElement(84, "span");
                __b.AddContent(85, r.OrderType);
                __b.CloseElement();
                __b.OpenElement(86, "span");
                __b.AddAttribute(87, "style", "color:" + StatusColor(r.Status));
                __b.AddContent(88, r.Status);
                __b.CloseElement();
                __b.OpenElement(89, "span");
                __b.AddAttribute(90, "class", "p-sym c-sym");
                __b.AddContent(91, r.Symbol);
                __b.CloseElement();
                __b.OpenElement(92, "span");
                __b.AddContent(93, r.Direction);
                __b.CloseElement();
                __b.OpenElement(94, "span");
                __b.AddAttribute(95, "class", "p-num");
                __b.AddContent(96, r.Lots.HasValue ? Fmt.F(r.Lots.Value, "0.00###") : "");
                __b.CloseElement();
                __b.OpenElement(97, "span");
                __b.AddAttribute(98, "class", "p-num");
                // Price is nullable. Null and 0 both render blank, and for example 1.0845 renders
                // as "1.0845" with up to seven decimals.
                __b.AddContent(99, r.Price is double price && price != 0 ? Fmt.F(price, "0.#######") : "");
                __b.CloseElement();
                __b.OpenElement(100, "span");
                __b.AddAttribute(101, "class", "p-num");
                __b.AddContent(102, r.ResponsePrice is double fill && fill != 0 ? Fmt.F(fill, "0.#######") : "");
                __b.CloseElement();
                __b.OpenElement(103, "span");
                __b.AddAttribute(104, "class", "p-num");
                // Duration is rounded to whole milliseconds, and 12.6 shows "13"; null or 0 stays
                // blank.
                __b.AddContent(105, r.DurationMs is double ms && ms != 0 ? Fmt.F(ms, "0") : "");
                __b.CloseElement();
                __b.OpenElement(106, "span");
                __b.AddAttribute(107, "class", "p-cmt");
                // Detail colour: dim when there is no error, yellow when a FILLED row still
                // carries an error text, red for an error on any other status.
                __b.AddAttribute(108, "style", "color:" + (string.IsNullOrEmpty(r.Error) ? "var(--fg-dim)" : r.Status == "FILLED" ? "var(--yellow)" : "var(--red)"));
                // Shows the error when there is one, otherwise the broker trade id, or the order
                // id when the trade id is null.
                __b.AddContent(109, !string.IsNullOrEmpty(r.Error) ? r.Error : r.BrokerTradeId ?? r.OrderId);
                __b.CloseElement();
                __b.CloseElement();
            }

            // The empty message shows only when both lists are empty. A journal read error takes
            // priority; otherwise "no journal rows match" appears when a search is typed or at
            // least one event is switched off, and the first-use hint appears otherwise.
            if (_journal.Count == 0 && snap.Pending.Count == 0)
            {
                __b.OpenElement(110, "div");
                __b.AddAttribute(111, "class", "uempty");
                __b.AddContent(112, _journalError ?? (_search.Length > 0 || _events.Count < Events.Length ? "no journal rows match" : "no orders yet — the journal records every request and every MELRORO order event"));
                __b.CloseElement();
            }
            __b.CloseElement();

            // Shown only when the last successful read reported more rows than it returned.
            if (_more)
            {
                __b.OpenElement(113, "div");
                __b.AddAttribute(114, "class", "tk-note");
                __b.AddContent(115, "showing the newest ");
                __b.AddContent(116, Fmt.N0(_journal.Count));
                __b.AddMarkupContent(117, " rows — use the SQL console for the rest");
                __b.CloseElement();
            }
            __b.CloseElement();
            __b.CloseElement();
        };

        /// <summary>
        /// Replaced as a whole list by the step that JournalStart returns, never edited in place
        /// here, so a render always sees one complete read.
        /// </summary>
        List<TcOrderRow> _journal = new List<TcOrderRow>();
        /// <summary>
        /// All known journal event names. When every one is selected the filter is passed as null,
        /// which means no event filter.
        /// </summary>
        static readonly string[] Events = { "request", "onorder", "trades_load", "history_load" };
        /// <summary>
        /// Starts with request and onorder, so trades_load and history_load rows are hidden until
        /// toggled on.
        /// </summary>
        readonly HashSet<string> _events = new(new[] { "request", "onorder" });
        string _search = "";
        /// <summary>
        /// Created lazily through JournalQueries; OnInitialized forces creation so the timer finds
        /// it, and Dispose disposes it.
        /// </summary>
        ViewQuery _jq;
        /// <summary>
        /// Built with this component's InvokeAsync and StateHasChanged, so the query object can run
        /// its callbacks on the renderer and repaint.
        /// </summary>
        internal ViewQuery JournalQueries => _jq ??= new ViewQuery(InvokeAsync, StateHasChanged);
        /// <summary>
        /// Passes the task returned by Run to JsForget.Forget instead of awaiting it, so callers
        /// such as the search input handler return at once.
        /// </summary>
        void LoadJournal() => JsForget.Forget(JournalQueries.Run(JournalStart));

        // The order flow journal is read from the capture reads store (at most 300 rows); it is loaded when the
        // page's parameters are set and when a filter changes, and the timer re-polls it while the page is open.
        string _journalError;
        /// <summary>
        /// Cached reader, set on first use of Reads.
        /// </summary>
        ICaptureReads _reads;
        /// <summary>
        /// Uses an ICaptureReads registered in the service provider when there is one, otherwise
        /// wraps the injected DuckDbSink in a DuckCaptureReads; the result is kept for later reads.
        /// </summary>
        ICaptureReads Reads => _reads ??= Sp.GetService(typeof(ICaptureReads)) as ICaptureReads ?? new DuckCaptureReads(Duck);

        /// <summary>
        /// Two-stage work item: the outer function does the read, and the function it returns
        /// applies the result to the component's fields and repaints.
        /// </summary>
        Func<Func<Task>> JournalStart()
        {
            // Returns null instead of a read on any page other than "orders", so the one-second
            // timer and parameter changes cost nothing elsewhere.
            if (Page != "orders") return null;
            // The filter is copied now, so a read already under way keeps the search text and
            // events it started with even if the user types or toggles meanwhile.
            var acct = AccountId; var search = _search;
            // null when all four events are selected; a copied list otherwise, so later toggles do
            // not change this read's filter.
            var events = _events.Count == Events.Length ? null : _events.ToList();
            var reads = Reads;
            return () =>
            {
                TcOrderPage page = null; string err = null;
                // An exception from the read is caught and only its message is kept; page stays
                // null.
                try { page = reads.ReadTcOrders(acct, search, events, 300); } catch (Exception e) { err = e.Message; }
                return () =>
                {
                    // Outcomes: a thrown read sets the error and keeps the old rows, a page with
                    // an error does the same, and a clean page clears the error and replaces both
                    // rows and _more. Earlier rows therefore stay on screen after a failed
                    // refresh.
                    if (page == null) _journalError = err; else { _journalError = page.Error; if (page.Error == null) { _journal = page.Rows; _more = page.More; } }
                    StateHasChanged(); return Task.CompletedTask;
                };
            };
        }
        /// <summary>
        /// Set only from a successful page; it drives the "+" suffix and the note under the table.
        /// </summary>
        bool _more;

        /// <summary>
        /// Remove returns false when the event was not selected, and then it is added, so one call
        /// flips membership; each toggle starts a new read.
        /// </summary>
        void ToggleEvent(string e) { if (!_events.Remove(e)) _events.Add(e); LoadJournal(); }
        /// <summary>
        /// Builds the SQL for the same account, search and event filter as the page, but with a
        /// limit of 500 instead of the 300 rows the page reads.
        /// </summary>
        void OpenInConsole()
        {
            // The same null-for-all-events rule as JournalStart, so the console query filters
            // exactly like the page.
            var sql = DuckDbSink.TcOrderSql(AccountId, _search,
                _events.Count == Events.Length ? null : _events.ToList(), 500);
            // The two replacements turn the epoch_ms projections back into the raw ts and
            // ingest_ts columns; they take effect only where the generated SQL contains those
            // exact texts.
            St.LoadSqlIntoEditor(sql
                .Replace("epoch_ms(ts) AS ts", "ts").Replace("epoch_ms(ingest_ts) AS ingest_ts", "ingest_ts"));
        }

        // ---------------- reload ----------------

        bool _reloading;
        /// <summary>
        /// Message returned by the last reload; the Positions page shows it in red while it is
        /// non-null, and the next reload clears it.
        /// </summary>
        string _reloadMsg;
        /// <summary>
        /// Runs as the Reload button's event callback, so Blazor repaints once more after the
        /// awaited call completes.
        /// </summary>
        async Task Reload()
        {
            var rec = Rec; if (rec == null) return;
            // The explicit repaint before the await shows "Reloading…" and disables the button
            // during the venue read, and clears any earlier message.
            _reloading = true; _reloadMsg = null; StateHasChanged();
            // Whatever the service returns becomes the note text; null shows nothing.
            _reloadMsg = await Svc.ReloadPositionsAsync(rec.Id);
            _reloading = false;
        }
    }
}
