/*
 * Hosts the trading pages of one account, chosen by the AccountId and Page parameters.
 * BuildRenderTree reads the capabilities, settings, snapshot and session state once per render,
 * hands them to the selected page fragment, and then draws the confirmation dialog whenever
 * _confirm is set. AskOpen and AskClose fill _confirm only after re-checking the service's
 * validation; Confirm submits through the service, and CancelConfirm clears it. The service and
 * the account store report changes through events that OnChanged turns into at most one repaint
 * per 150 ms; a one-second timer also repaints and lets the journal query poll, and Dispose undoes
 * both. Formatting helpers at the end turn quotes, venue facts, journal statuses and tickets into
 * display text.
 */
using System;
using System.Linq;
using System.Threading;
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
    // The trading mode pages of the per-account tree: Positions, History, Order Flow and New Order.
    //   * Every order goes through the TradingService of the owning account. Positions and history are the
    //     service's copy of MELRORO's books; Reload asks the connector for its open positions.
    //   * Every order is reviewed in a confirmation dialog first and is sent once, never retried.
    public partial class TradingView : ComponentBase, IDisposable
    {
        /// <summary>
        /// Resolved through Tc.ByItaid on every use of Rec.
        /// </summary>
        [Parameter] public long AccountId { get; set; }
        /// <summary>
        /// Any value other than the three named pages renders Order Flow, which is also the page
        /// the journal reads run for ("orders").
        /// </summary>
        [Parameter] public string Page { get; set; } = "positions";
        [Parameter] public EventCallback<TCAccountRecord> OnEdit { get; set; }
        [Inject] IServiceProvider Sp { get; set; }
        [Inject] AppState St { get; set; }
        [Inject] DuckDbSink Duck { get; set; }
        [Inject] TcAccountStore Tc { get; set; }

        TradingService _svc;
        /// <summary>
        /// The ??= resolves again while the result is null, so a host without TradingService gets
        /// the "not available" message instead of an exception.
        /// </summary>
        TradingService Svc => _svc ??= Sp.GetService(typeof(TradingService)) as TradingService;
        /// <summary>
        /// Not cached: each access queries the store again, so a removed account turns into null on
        /// the next render.
        /// </summary>
        TCAccountRecord Rec => Tc.ByItaid(AccountId);
        /// <summary>
        /// Simulation is recognised only by this exact adapter type string; the badges and the
        /// dialog label everything else as LIVE.
        /// </summary>
        bool IsSim => Rec?.AdapterType == "TCAdapterSimulation";

        /// <summary>
        /// Symbol chosen on the order ticket; AskOpen does nothing while it is null.
        /// </summary>
        string _sym;
        /// <summary>
        /// Non-null while the confirmation dialog is open; it holds exactly what Confirm will
        /// submit.
        /// </summary>
        Pending _confirm;
        string _confirmError;
        bool _confirmBusy;
        /// <summary>
        /// Trade ids of submitted closes. OnParametersSet drops ids whose position left the
        /// snapshot, and OnChanged empties the set once the service has nothing in flight for the
        /// account.
        /// </summary>
        readonly HashSet<string> _closing = new();
        /// <summary>
        /// One-second repaint and journal poll timer, created in OnInitialized and disposed in
        /// Dispose.
        /// </summary>
        Timer _tick;
        /// <summary>
        /// Environment.TickCount64 value of the last repaint that OnChanged scheduled, read and
        /// written with Interlocked because change events may come from other threads.
        /// </summary>
        long _lastPaint;

        protected override void BuildRenderTree(RenderTreeBuilder __b)
        {
            // Both the missing account and the missing service end in the same placeholder, with a
            // message that names which one is missing.
            if (Rec == null || Svc == null)
            {
                __b.OpenElement(0, "div");
                __b.AddAttribute(1, "class", "content");
                __b.OpenElement(2, "div");
                __b.AddAttribute(3, "class", "empty");
                __b.AddContent(4, Rec == null ? "account not found" : "trading is not available in this host");
                __b.CloseElement();
                __b.CloseElement();
            }
            else
            {
                // All values are read once here, so every part of the page draws from the same
                // snapshot during this render.
                var rec = Rec;
                var caps = Svc.Caps(rec.Id);
                var set = Svc.Settings(rec.Id);
                var snap = Svc.Snapshot(rec.Id);
                var st = Tc.State(rec.Id);
                // Each case uses its own sequence number, which lets Blazor replace the page
                // content when Page changes.
                switch (Page)
                {
                    case "positions": __b.AddContent(5, Positions(rec, caps, set, snap, st)); break;
                    case "history": __b.AddContent(6, History(rec, caps, set, snap, st)); break;
                    case "neworder": __b.AddContent(7, NewOrder(rec, caps, set, snap, st)); break;
                    // The default branch also covers the "orders" page.
                    default: __b.AddContent(8, OrderFlow(rec, caps, set, snap, st)); break;
                }
            }

            // ---------------- confirmation dialog ----------------
            var c = _confirm;
            // The dialog is drawn after the page as a sibling overlay; with nothing to confirm,
            // rendering stops here.
            if (c == null) return;
            var r = Rec;
            // If the account disappeared while the dialog was open, the dialog is simply not
            // drawn.
            if (r == null) return;

            __b.OpenElement(9, "div");
            __b.AddAttribute(10, "class", "modal-overlay");
            __b.OpenElement(11, "div");
            __b.AddAttribute(12, "class", "modal");
            __b.AddAttribute(13, "style", "width:520px");

            __b.OpenElement(14, "div");
            __b.AddAttribute(15, "class", "modal-head");
            __b.OpenElement(16, "h3");
            // Kind decides the heading; the other rows are laid out the same for opens and closes.
            __b.AddContent(17, c.Kind == TCOrderType.OPEN ? "Confirm market order" : "Confirm close");
            __b.CloseElement();
            __b.OpenElement(18, "button");
            __b.AddAttribute(19, "class", "x");
            __b.AddAttribute(20, "onclick", EventCallback.Factory.Create(this, CancelConfirm));
            __b.AddMarkupContent(21, "×");
            __b.CloseElement();
            __b.CloseElement();

            __b.OpenElement(22, "div");
            __b.AddAttribute(23, "class", "modal-body");
            (double bid, double ask, bool live, int digits) q = Svc.Quote(r.Id, c.Symbol);
            __b.OpenElement(24, "div");
            __b.AddAttribute(25, "class", "kv");

            __b.OpenElement(26, "div");
            __b.AddAttribute(27, "class", "kv-row");
            __b.AddMarkupContent(28, "<div class=\"kv-k\">Account</div>");
            __b.OpenElement(29, "div");
            __b.AddAttribute(30, "class", "kv-v");
            __b.AddContent(31, r.Name);
            __b.CloseElement();
            __b.CloseElement();

            __b.OpenElement(32, "div");
            __b.AddAttribute(33, "class", "kv-row");
            __b.AddMarkupContent(34, "<div class=\"kv-k\">Connector</div>");
            __b.OpenElement(35, "div");
            __b.AddAttribute(36, "class", "kv-v");
            __b.AddContent(37, TcAccountStore.AdapterType(r.AdapterType)?.DisplayName ?? r.AdapterType);
            __b.AddContent(38, " ");
            __b.OpenElement(39, "span");
            __b.AddAttribute(40, "class", "demopill " + (IsSim ? null : "real"));
            __b.AddContent(41, IsSim ? "SIM" : "LIVE");
            __b.CloseElement();
            __b.CloseElement();
            __b.CloseElement();

            __b.OpenElement(42, "div");
            __b.AddAttribute(43, "class", "kv-row");
            __b.AddMarkupContent(44, "<div class=\"kv-k\">Symbol</div>");
            __b.OpenElement(45, "div");
            __b.AddAttribute(46, "class", "kv-v");
            __b.AddContent(47, SymLabel(c.Symbol));
            __b.CloseElement();
            __b.CloseElement();

            __b.OpenElement(48, "div");
            __b.AddAttribute(49, "class", "kv-row");
            __b.AddMarkupContent(50, "<div class=\"kv-k\">Side</div>");
            __b.OpenElement(51, "div");
            __b.AddAttribute(52, "class", "kv-v");
            __b.AddAttribute(53, "style", "color:" + (c.Side == TCTradeDirection.BUY ? "var(--bid)" : "var(--ask)"));
            // A close shows the side of the position being closed, for example "close BUY".
            __b.AddContent(54, c.Kind == TCOrderType.CLOSE ? $"close {c.Side}" : c.Side.ToString());
            __b.CloseElement();
            __b.CloseElement();

            __b.OpenElement(55, "div");
            __b.AddAttribute(56, "class", "kv-row");
            __b.AddMarkupContent(57, "<div class=\"kv-k\">Lots</div>");
            __b.OpenElement(58, "div");
            __b.AddAttribute(59, "class", "kv-v");
            __b.AddContent(60, Fmt.F(c.Lots, "0.00###"));
            // Appends the size in units when the venue reports a contract size, and nothing
            // otherwise.
            __b.AddContent(61, Units(c.Symbol, c.Lots));
            __b.CloseElement();
            __b.CloseElement();

            if (c.TradeId != null)
            {
                __b.OpenElement(62, "div");
                __b.AddAttribute(63, "class", "kv-row");
                __b.AddMarkupContent(64, "<div class=\"kv-k\">Position</div>");
                __b.OpenElement(65, "div");
                __b.AddAttribute(66, "class", "kv-v");
                __b.AddContent(67, c.TradeId);
                __b.CloseElement();
                __b.CloseElement();
            }

            __b.OpenElement(68, "div");
            __b.AddAttribute(69, "class", "kv-row");
            __b.AddMarkupContent(70, "<div class=\"kv-k\">Bid / ask now</div>");
            __b.OpenElement(71, "div");
            __b.AddAttribute(72, "class", "kv-v");
            __b.AddContent(73, Px(q.bid, q.digits));
            __b.AddContent(74, " / ");
            __b.AddContent(75, Px(q.ask, q.digits));
            __b.AddContent(76, q.live ? "" : " · NOT LIVE");
            __b.CloseElement();
            __b.CloseElement();

            // A buy opens at the ask and a close of a buy sells at the bid (and the other way round).
            var notional = Notional(c.Symbol, c.Lots, (c.Side == TCTradeDirection.BUY) ^ (c.Kind == TCOrderType.CLOSE) ? q.ask : q.bid);
            // Notional is null when venue facts, a positive contract size or a positive price are
            // missing, and then the row is left out.
            if (notional != null)
            {
                __b.OpenElement(77, "div");
                __b.AddAttribute(78, "class", "kv-row");
                __b.AddMarkupContent(79, "<div class=\"kv-k\">Notional</div>");
                __b.OpenElement(80, "div");
                __b.AddAttribute(81, "class", "kv-v");
                __b.AddContent(82, notional);
                __b.CloseElement();
                __b.CloseElement();
            }

            // This wording matches what Confirm sends: one market order, or one close, with no
            // SL/TP and no retry.
            __b.AddMarkupContent(83, "<div class=\"kv-row\"><div class=\"kv-k\">Type</div><div class=\"kv-v\">market · no SL/TP · sent once, never retried</div></div>");
            __b.CloseElement();

            // Holds the message of the exception thrown by the last submit; it stays visible until
            // the dialog is cancelled or reopened.
            var err = _confirmError;
            if (err != null)
            {
                __b.OpenElement(84, "div");
                __b.AddAttribute(85, "class", "modal-err");
                __b.AddContent(86, err);
                __b.CloseElement();
            }
            __b.CloseElement();

            __b.OpenElement(87, "div");
            __b.AddAttribute(88, "class", "modal-foot");
            __b.OpenElement(89, "button");
            __b.AddAttribute(90, "class", "btn");
            __b.AddAttribute(91, "onclick", EventCallback.Factory.Create(this, CancelConfirm));
            __b.AddContent(92, "Cancel");
            __b.CloseElement();
            __b.OpenElement(93, "button");
            __b.AddAttribute(94, "class", "btn primary");
            // Prevents a second click while the submit call is running; Confirm also checks the
            // flag itself.
            __b.AddAttribute(95, "disabled", _confirmBusy);
            __b.AddAttribute(96, "onclick", EventCallback.Factory.Create(this, Confirm));
            __b.AddContent(97, "Confirm");
            __b.CloseElement();
            __b.CloseElement();

            __b.CloseElement();
            __b.CloseElement();
        }

        /// <summary>
        /// Opens the matching tree node as a tab through AppState. Unknown page names map to Order
        /// Flow in all three switches, so node, icon and label always agree.
        /// </summary>
        void Go(string page)
        {
            var rec = Rec; if (rec == null) return;
            var node = page switch
            {
                "positions" => TreeNodes.Positions(AccountId),
                "history" => TreeNodes.History(AccountId),
                "neworder" => TreeNodes.NewOrder(AccountId),
                _ => TreeNodes.Orders(AccountId),
            };
            var icon = page switch
            {
                "positions" => "list",
                "history" => "scroll",
                "neworder" => "plus",
                _ => "ticket",
            };
            var label = page switch
            {
                "positions" => "Positions",
                "history" => "History",
                "neworder" => "New Order",
                _ => "Order Flow",
            };
            // The tab title is "<account name> · <page label>", for example "Main · Positions" for
            // an account named Main.
            St.OpenTab(node, icon, rec.Name + " · " + label, "");
        }

        // ---------------- new order ----------------
        TCTradeDirection _side = TCTradeDirection.BUY;
        /// <summary>
        /// Parsed lot size, NaN when the text does not parse; validation decides what NaN means.
        /// </summary>
        double _lots = 0.01;
        /// <summary>
        /// The raw input text is kept separately so the field shows exactly what was typed, even
        /// when it does not parse.
        /// </summary>
        string _lotsText = "0.01";
        string _comment = "";
        /// <summary>
        /// Parsing uses invariant culture with NumberStyles.Float: "0.5" gives 0.5 and "1e-2" gives
        /// 0.01, while "0,5" fails because thousands and comma decimals are not allowed and gives
        /// NaN.
        /// </summary>
        void SetLots(string s) { _lotsText = s ?? ""; _lots = double.TryParse(_lotsText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : double.NaN; }

        /// <summary>
        /// Null means the ticket is valid; any other value is the reason it is not.
        /// </summary>
        string TicketProblem(TCAccountRecord rec) => Svc.ValidateOpen(rec.Id, _sym, _side, _lots);

        /// <summary>
        /// Opens the dialog only when the ticket validates and the service reports no block;
        /// otherwise it returns silently and the page shows the reason.
        /// </summary>
        void AskOpen()
        {
            var rec = Rec; if (rec == null || _sym == null) return;
            // Re-checked here because the state may have changed since the button was drawn.
            if (TicketProblem(rec) != null || Svc.OpenBlockedReason(rec.Id) != null) return;
            _confirmError = null;
            // An open carries no trade id and no position; the ticket's comment travels with it.
            _confirm = new Pending(TCOrderType.OPEN, _sym, _side, _lots, null, null, _comment);
        }

        /// <summary>
        /// The dialog for a close is filled entirely from the position row: its symbol, direction,
        /// full lot size and trade id.
        /// </summary>
        void AskClose(PositionRow p)
        {
            var rec = Rec; if (rec == null) return;
            // Returns silently when a close is blocked, so clicks on a disabled button have no
            // effect.
            if (Svc.CloseBlockedReason(rec.Id, p) != null) return;
            _confirmError = null;
            // The close comment is empty; Confirm passes its own empty comment to SubmitClose.
            _confirm = new Pending(TCOrderType.CLOSE, p.SymbolKey, p.Direction, p.Lots, p.TradeId, p, "");
        }

        /// <summary>
        /// Closing the dialog also clears any submit error, so it does not reappear the next time.
        /// </summary>
        void CancelConfirm() { _confirm = null; _confirmError = null; }

        /// <summary>
        /// Submits once and never retries. On success the dialog closes; on an exception the dialog
        /// stays open with the message, and nothing is resent.
        /// </summary>
        void Confirm()
        {
            // The busy flag guards against a second submit of the same order from a repeated
            // click.
            var c = _confirm; var rec = Rec; if (c == null || rec == null || _confirmBusy) return;
            _confirmBusy = true;
            try
            {
                // A trade id enters _closing only after SubmitClose returns without throwing, so a
                // failed close never leaves its row stuck in "closing…".
                if (c.Kind == TCOrderType.OPEN) Svc.SubmitOpen(rec.Id, c.Symbol, c.Side, c.Lots, c.Comment, "HFTTrader");
                else { Svc.SubmitClose(rec.Id, c.Pos, "", "HFTTrader"); _closing.Add(c.TradeId); }
                // Cleared only on success; after an exception the same order can be confirmed
                // again by hand.
                _confirm = null;
            }
            catch (Exception ex) { _confirmError = ex.Message; }
            finally { _confirmBusy = false; }
        }

        // ---------------- lifecycle ----------------

        protected override void OnInitialized()
        {
            // Subscribes to service changes only when the service exists; Dispose unsubscribes
            // from the same instance.
            var svc = Svc;
            if (svc != null) svc.Changed += OnChanged;
            Tc.Changed += OnChanged;
            // Forces creation of the journal query object so the timer callback finds it.
            _ = JournalQueries;
            // Starts after one second and repeats every second. The callback runs on a timer
            // thread and is marshalled through InvokeAsync, repainting every second even without
            // change events.
            _tick = new Timer(_ => JsForget.Forget(InvokeAsync(() =>
            {
                StateHasChanged();
                var jq = _jq;
                // After Dispose, or before the query exists, the beat is skipped.
                if (jq == null || jq.Disposed) return Task.CompletedTask;
                return jq.Beat(JournalStart);
            })), null, 1000, 1000);
        }

        /// <summary>
        /// Runs on each parameter change, for example a new AccountId or Page, and reloads the
        /// journal, which does nothing unless Page is "orders".
        /// </summary>
        protected override void OnParametersSet()
        {
            LoadJournal();
            // Drops ids whose trade no longer appears among the snapshot's open positions, which
            // means the close went through.
            _closing.RemoveWhere(id =>
            {
                var rec = Rec;
                return rec != null && Svc.Snapshot(rec.Id).Positions.All(p => p.TradeId != id);
            });
        }

        // Repaints at most every 150 ms however often the service or the account store report a change.
        void OnChanged()
        {
            // Throttle: with changes at 0, 100 and 200 ms, only 0 and 200 repaint. A dropped
            // change is picked up by the next one or by the timer's one-second repaint.
            var now = Environment.TickCount64;
            // Interlocked keeps the 64-bit read and write whole when change events arrive from
            // several threads.
            if (now - Interlocked.Read(ref _lastPaint) < 150) return;
            Interlocked.Exchange(ref _lastPaint, now);
            _ = InvokeAsync(() =>
            {
                var rec = Rec;
                if (rec != null)
                {
                    var svc = Svc;
                    // The predicate ignores id, so all pending close markers are cleared at once
                    // when the service has nothing in flight for the account, and none otherwise.
                    if (svc != null) _closing.RemoveWhere(id => svc.InFlight(rec.Id) == null);
                }
                StateHasChanged();
            });
        }

        /// <summary>
        /// Unsubscribes from both change sources so the service and the store stop calling into a
        /// removed component.
        /// </summary>
        public void Dispose()
        {
            _jq?.Dispose();
            _tick?.Dispose();
            var svc = _svc;
            if (svc != null) svc.Changed -= OnChanged;
            Tc.Changed -= OnChanged;
        }

        // ---------------- formatting helpers ----------------

        string SymName(string key)
        {
            // Looks up the venue's symbol facts for this account; the result is null when there is
            // no account.
            var rec = Rec;
            var info = rec == null ? null : Tc.VenueFacts(rec.Id, key);
            // No name is shown when the venue's name is missing, repeats the key, or is the
            // literal "NONE".
            if (info == null || string.IsNullOrEmpty(info.Name) || info.Name == key || info.Name == "NONE") return null;
            return info.Name;
        }

        string SymLabel(string key)
        {
            var name = SymName(key);
            // With key "K" and venue name "N" the label is "K | N"; without a distinct name it is
            // just "K".
            return name == null ? key : key + " | " + name;
        }

        /// <summary>
        /// Zero means no price and shows "—".
        /// </summary>
        static string Px(double v, int digits)
        {
            if (v == 0) return "—";
            // With digits 5, 1.2 gives "1.20000"; with digits 0 or less, 1.2 gives "1.2", with at
            // most seven decimals.
            return digits <= 0 ? Fmt.F(v, "0.#######") : Fmt.F(v, "F" + digits);
        }

        /// <summary>
        /// Returns "" when facts, a positive contract size or a numeric lot size are missing, so
        /// unparsable input adds no text.
        /// </summary>
        string Units(string key, double lots)
        {
            var rec = Rec;
            var info = rec == null ? null : Tc.VenueFacts(rec.Id, key);
            if (info == null || info.ContractSize <= 0 || double.IsNaN(lots)) return "";
            // Example: 0.5 lots with contract 100000 gives 50000 units. Commas produced by the
            // grouping format are replaced with spaces, so a comma-grouping culture shows "50
            // 000".
            return $" · {lots * info.ContractSize:#,##0.##} units (contract {info.ContractSize:#,##0.##})".Replace(",", " ");
        }

        /// <summary>
        /// Needs a positive price; a zero bid or ask from a missing quote yields null, and the row
        /// is left out.
        /// </summary>
        string Notional(string key, double lots, double price)
        {
            var rec = Rec;
            var info = rec == null ? null : Tc.VenueFacts(rec.Id, key);
            // Returns null rather than a partial figure, which is what hides the Notional row in
            // the dialog.
            if (info == null || info.ContractSize <= 0 || price <= 0) return null;
            var ccy = info.ProfitCurrency;
            // Example: 0.5 lots × 100000 × 1.1 = 55000, followed by the profit currency when known
            // and the formula in parentheses.
            return Fmt.F(lots * info.ContractSize * price, "#,##0.00") + (string.IsNullOrEmpty(ccy) ? "" : " " + ccy) + " (lots × MELRORO contract size × price)";
        }

        /// <summary>
        /// Maps journal statuses to colours: success green, failures red, unresolved outcomes
        /// yellow, anything unrecognised neutral.
        /// </summary>
        static string StatusColor(string s) => s switch
        {
            "FILLED" or "LOADED" => "var(--green)",
            "FAILED" or "REJECTED" or "ERROR" => "var(--red)",
            "NO_CONFIRMATION" or "UNKNOWN" or "TIMED_OUT" => "var(--yellow)",
            _ => "var(--tx2)",
        };

        /// <summary>
        /// Any phase other than Filled, Rejected or Submitted gets yellow.
        /// </summary>
        static string PhaseColor(TicketPhase p) => p switch
        {
            TicketPhase.Filled => "var(--green)",
            TicketPhase.Rejected => "var(--red)",
            TicketPhase.Submitted => "var(--fg-dim)",
            _ => "var(--yellow)",
        };

        /// <summary>
        /// A filled close reads "CLOSED"; every phase not named here reads "NO CONFIRMATION".
        /// </summary>
        static string PhaseText(Ticket t) => t.Phase switch
        {
            TicketPhase.Submitted => "SUBMITTED",
            TicketPhase.Filled => t.Kind == TCOrderType.CLOSE ? "CLOSED" : "FILLED",
            TicketPhase.Rejected => "REJECTED",
            TicketPhase.Unknown => "UNKNOWN — CHECK POSITIONS",
            _ => "NO CONFIRMATION",
        };

        /// <summary>
        /// Builds one detail line per ticket phase; the default case covers any phase without its
        /// own case.
        /// </summary>
        static string TicketDetail(Ticket t)
        {
            switch (t.Phase)
            {
                case TicketPhase.Submitted:
                    return "sent — waiting for the connector";
                case TicketPhase.Filled:
                    // Missing fill values interpolate as empty text, so a fill without a price
                    // reads "fill  · 0.01 lots …" rather than throwing.
                    var fill = $"fill {(t.FillPrice.HasValue ? Fmt.F(t.FillPrice.Value, "0.#######") : null)} · {(t.FillLots.HasValue ? Fmt.F(t.FillLots.Value, "0.00###") : null)} lots · slippage {(t.Slippage.HasValue ? Fmt.F(t.Slippage.Value, "0.#######") : null)} · {(t.DurationMs.HasValue ? Fmt.F(t.DurationMs.Value, "0") : null)} ms";
                    return fill + (t.BrokerTradeId != null ? " · trade " + t.BrokerTradeId : "");
                case TicketPhase.Rejected:
                    return t.Error ?? "rejected";
                case TicketPhase.NoConfirmation:
                    // Without an error the default wording is used, and every variant ends with
                    // the instruction to check the venue.
                    return (t.Error ?? "No confirmation — not retried") + " — check the venue.";
                default:
                    return t.Message + (t.Error != null ? " · " + t.Error : "");
            }
        }

        /// <summary>
        /// The message, when present, goes on a second tooltip line under the ticket id.
        /// </summary>
        static string TicketTitle(Ticket t) => "ticket " + t.Id + (string.IsNullOrEmpty(t.Message) ? "" : "\n" + t.Message);

        /// <summary>
        /// A BUY closes at the bid and a SELL at the ask; without a live quote the text is "—".
        /// </summary>
        public static string NowText(PositionRow p, (double bid, double ask, bool live, int digits) q)
            => q.live ? Px(p.Direction == TCTradeDirection.BUY ? q.bid : q.ask, q.digits) : "—";

        static string NowTitle(PositionRow p, (double bid, double ask, bool live, int digits) q)
        {
            // The not-live text reads the age limit from TradingService.QuoteMaxAge, so changing
            // that limit updates the tooltip.
            if (!q.live) return $"{p.SymbolKey} has no live quote (not subscribed, one-sided or older than {TradingService.QuoteMaxAge.TotalSeconds:0} s)";
            return $"{p.SymbolKey} {(p.Direction == TCTradeDirection.BUY ? "bid" : "ask")} (the side that closes a {p.Direction}) · bid {Px(q.bid, q.digits)} / ask {Px(q.ask, q.digits)}";
        }

        /// <summary>
        /// Null fields interpolate as empty text, so a row without an error just ends after its
        /// comment.
        /// </summary>
        static string RowTitle(TcOrderRow r)
            => $"seq {r.Seq} · ticket {r.UiTicketId} · order {r.OrderId} · trade {r.BrokerTradeId} · slippage {r.Slippage} · {r.Comment} {r.Error}";

        /// <summary>
        /// Everything Confirm needs to submit: Pos and TradeId are set only for closes, and Comment
        /// is sent only with opens.
        /// </summary>
        sealed record Pending(TCOrderType Kind, string Symbol, TCTradeDirection Side, double Lots, string TradeId, PositionRow Pos, string Comment);
    }
}
