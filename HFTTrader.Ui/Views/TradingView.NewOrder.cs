/*
 * Renders the New Order page as two RenderFragments: a header row with the account's SIM/LIVE and
 * session pills, a market order ticket card, and a list of the latest tickets. The ticket keeps
 * its state in the component's fields (_sym, _side, _lots and _lotsText, _comment), which its
 * inputs write and each render reads back. The Review button is enabled only when both
 * OpenBlockedReason and ValidateOpen return null. Clicking it calls AskOpen, which copies the
 * ticket into a Pending so that BuildRenderTree draws the confirmation dialog, and Confirm then
 * submits that Pending through TradingService. When the account's capabilities lack OpenClose,
 * only the header and a notice are rendered.
 */
using System;
using System.Linq;
using LightweightCharts.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using HFTTrader.Core;
using HFTTrader.Core.Services;
using HFTTrader.Core.Trading;
using MELRORO;

namespace HFTTrader.Ui.Views
{
    // New Order page: the market order ticket and this session's last orders.
    public partial class TradingView
    {
        /// <summary>
        /// The ticket only validates; the order is sent from the confirmation dialog.
        /// </summary>
        RenderFragment NewOrder(TCAccountRecord rec, TradingFlags caps, TradingSettings set, TradingSnapshot snap, TcAccountState st) => __b =>
        {
            // The header, the ticket card and the notice all sit inside this one content div,
            // which is closed at the very end of the fragment.
            __b.OpenElement(0, "div");
            __b.AddAttribute(1, "class", "content");
            __b.OpenElement(2, "div");
            __b.AddAttribute(3, "class", "view-label");
            // The account name is upper-cased with the invariant culture, so the label does not
            // change with the user's locale.
            __b.AddContent(4, rec.Name.ToUpperInvariant());
            __b.AddMarkupContent(5, " · TRADING · NEW ORDER");
            __b.CloseElement();

            __b.OpenElement(6, "div");
            __b.AddAttribute(7, "class", "view-head-row");
            __b.AddMarkupContent(8, "<h1 class=\"view-title\">New Order</h1>");
            __b.OpenElement(9, "span");
            // Concatenating null leaves just "demopill ", so only a non-simulation connector gets
            // the extra "real" class.
            __b.AddAttribute(10, "class", "demopill " + (IsSim ? null : "real"));
            __b.AddAttribute(11, "title", IsSim ? "Simulation connector — no venue, no money" : "Every other connector sends to a real venue");
            __b.AddContent(12, IsSim ? "SIM" : "LIVE");
            __b.CloseElement();
            __b.OpenElement(13, "span");
            // This second pill shows the account's session state from TcAccountStore, separately
            // from whether the connector is simulated.
            __b.AddAttribute(14, "class", "demopill " + (SessionStatus.IsLive(st) ? "real" : "off"));
            __b.AddContent(15, SessionStatus.Text(st));
            __b.CloseElement();
            __b.AddMarkupContent(16, "<span class=\"sp\"></span>");
            __b.OpenElement(17, "button");
            __b.AddAttribute(18, "class", "ca-btn");
            __b.AddAttribute(19, "title", "Browse every order event (the tc_orders journal)");
            // Go maps "orders" to its default case, so this opens Order Flow as a new tab through
            // AppState instead of switching Page in place.
            __b.AddAttribute(20, "onclick", EventCallback.Factory.Create(this, () => Go("orders")));
            __b.AddContent(21, "Order flow");
            __b.CloseElement();
            __b.OpenElement(22, "button");
            __b.AddAttribute(23, "class", "btn");
            // The record is handed back to the parent through OnEdit, because this view does not
            // edit accounts itself.
            __b.AddAttribute(24, "onclick", EventCallback.Factory.Create(this, () => OnEdit.InvokeAsync(rec)));
            __b.AddContent(25, "Edit account");
            __b.CloseElement();
            __b.CloseElement();

            // The capabilities come from TradingService.Caps. Without OpenClose, neither the
            // ticket nor the list of recent tickets is rendered.
            if (caps.OpenClose)
            {
                // Both values are fetched again on every render, so they follow the service as it
                // changes. A non-null reason disables Review and hides the validation hint.
                var blocked = Svc.OpenBlockedReason(rec.Id);
                var symbols = Svc.TradableSymbols(rec.Id);
                // Keeps the selection only while the symbol stays tradable; otherwise the first
                // tradable symbol is selected, or null when there is none.
                if (_sym == null || !symbols.Contains(_sym)) _sym = symbols.FirstOrDefault();
                (double bid, double ask, bool live, int digits) q = _sym == null ? default : Svc.Quote(rec.Id, _sym);

                __b.OpenElement(26, "div");
                __b.AddAttribute(27, "class", "pf-card");
                __b.AddAttribute(28, "style", "max-width:760px;margin-bottom:18px");

                __b.OpenElement(29, "div");
                __b.AddAttribute(30, "class", "pf-head");
                __b.AddMarkupContent(31, "Market order ");
                __b.OpenElement(32, "span");
                __b.AddAttribute(33, "class", "pf-badge");
                __b.AddAttribute(34, "style", "--pfb:" + (IsSim ? "var(--yellow)" : "var(--green)"));
                __b.AddContent(35, IsSim ? "SIM" : "LIVE");
                __b.CloseElement();
                __b.OpenElement(36, "span");
                __b.AddAttribute(37, "class", "pf-badge");
                __b.AddAttribute(38, "style", "--pfb:" + (set.Enabled ? "var(--green)" : "var(--fg-faint)"));
                __b.AddAttribute(39, "title", "Per-account switch (Edit account › Review › Trading). Off by default.");
                __b.AddContent(40, "TRADING ");
                __b.AddContent(41, set.Enabled ? "ON" : "OFF");
                __b.CloseElement();
                __b.OpenElement(42, "span");
                __b.AddAttribute(43, "class", "pf-subtle");
                __b.AddMarkupContent(44, "— BUY / SELL at market · max ");
                __b.AddContent(45, Fmt.F(set.MaxLots, "0.00###"));
                __b.AddMarkupContent(46, " lots · confirmed before sending");
                __b.CloseElement();
                __b.CloseElement();

                if (blocked != null)
                {
                    __b.OpenElement(47, "div");
                    __b.AddAttribute(48, "class", "pf-row alt");
                    __b.OpenElement(49, "span");
                    __b.AddAttribute(50, "class", "pf-label");
                    __b.AddAttribute(51, "style", "color:var(--yellow)");
                    __b.AddContent(52, blocked);
                    __b.CloseElement();
                    __b.CloseElement();
                }

                __b.OpenElement(53, "div");
                __b.AddAttribute(54, "class", "pf-row");
                __b.AddMarkupContent(55, "<span class=\"pf-label\">Symbol <span class=\"pf-hint\">subscribed, with a live quote</span></span>");
                __b.OpenElement(56, "span");
                __b.AddAttribute(57, "class", "pf-ctl");
                __b.OpenElement(58, "select");
                __b.AddAttribute(59, "class", "pf-in ent");
                // The select shows _sym, and a change stores the new value. On the next render the
                // tradable check above replaces it if it has dropped out of the list.
                __b.AddAttribute(60, "value", _sym);
                __b.AddAttribute(61, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _sym = e.Value?.ToString(); }));
                // With no tradable symbols the select is disabled and shows one placeholder option
                // with an empty value.
                __b.AddAttribute(62, "disabled", symbols.Count == 0);
                // With no tradable symbols the select is disabled and shows a single placeholder
                // option whose value is empty.
                if (symbols.Count == 0)
                {
                    __b.OpenElement(63, "option");
                    __b.AddAttribute(64, "value");
                    __b.AddContent(65, "no live quotes");
                    __b.CloseElement();
                }
                // Each option's value is the symbol key; SymLabel appends " | " and the venue name
                // when a distinct name is known.
                foreach (var s in symbols)
                {
                    __b.OpenElement(66, "option");
                    __b.AddAttribute(67, "value", s);
                    __b.AddContent(68, SymLabel(s));
                    __b.CloseElement();
                }
                __b.CloseElement();
                __b.CloseElement();
                __b.CloseElement();

                __b.OpenElement(69, "div");
                __b.AddAttribute(70, "class", "pf-row alt");
                __b.AddMarkupContent(71, "<span class=\"pf-label\">Side</span>");
                __b.OpenElement(72, "span");
                __b.AddAttribute(73, "class", "pf-ctl");
                __b.OpenElement(74, "span");
                __b.AddAttribute(75, "class", "sy-viewtog");
                __b.AddAttribute(76, "style", "display:inline-flex");
                __b.OpenElement(77, "button");
                // A null class makes Blazor omit the attribute, so only the selected side carries
                // "on".
                __b.AddAttribute(78, "class", _side == TCTradeDirection.BUY ? "on" : null);
                __b.AddAttribute(79, "onclick", EventCallback.Factory.Create(this, () => { _side = TCTradeDirection.BUY; }));
                __b.AddContent(80, "BUY");
                __b.CloseElement();
                __b.OpenElement(81, "button");
                __b.AddAttribute(82, "class", _side == TCTradeDirection.SELL ? "on" : null);
                __b.AddAttribute(83, "onclick", EventCallback.Factory.Create(this, () => { _side = TCTradeDirection.SELL; }));
                __b.AddContent(84, "SELL");
                __b.CloseElement();
                __b.CloseElement();
                __b.CloseElement();
                __b.CloseElement();

                __b.OpenElement(85, "div");
                __b.AddAttribute(86, "class", "pf-row");
                __b.OpenElement(87, "span");
                __b.AddAttribute(88, "class", "pf-label");
                __b.AddContent(89, "Lots ");
                __b.OpenElement(90, "span");
                __b.AddAttribute(91, "class", "pf-hint");
                __b.AddContent(92, "max ");
                __b.AddContent(93, Fmt.F(set.MaxLots, "0.00###"));
                __b.AddContent(94, " per order");
                // Units is empty while the lots text does not parse (NaN).
                __b.AddContent(95, _sym == null ? "" : Units(_sym, _lots));
                __b.CloseElement();
                __b.CloseElement();
                __b.OpenElement(96, "span");
                __b.AddAttribute(97, "class", "pf-ctl");
                __b.OpenElement(98, "input");
                __b.AddAttribute(99, "class", "pf-in num");
                __b.AddAttribute(100, "type", "number");
                __b.AddAttribute(101, "step", "0.01");
                __b.AddAttribute(102, "min", "0");
                // The input is bound to the raw text rather than to _lots, so partial input such
                // as "0." stays exactly as typed.
                __b.AddAttribute(103, "value", _lotsText);
                // This fires on every keystroke. SetLots updates _lots, and the Review button is
                // validated again on the render that follows.
                __b.AddAttribute(104, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetLots(e.Value?.ToString())));
                __b.CloseElement();
                __b.CloseElement();
                __b.CloseElement();

                __b.OpenElement(105, "div");
                __b.AddAttribute(106, "class", "pf-row alt");
                __b.AddMarkupContent(107, "<span class=\"pf-label\">Comment <span class=\"pf-hint\">optional</span></span>");
                __b.OpenElement(108, "span");
                __b.AddAttribute(109, "class", "pf-ctl");
                __b.OpenElement(110, "input");
                __b.AddAttribute(111, "class", "pf-in");
                // Limits the comment to 31 characters in the browser only; the value itself is not
                // truncated here.
                __b.AddAttribute(112, "maxlength", "31");
                // The maxlength of 31 only limits typing in the browser; the value itself is not
                // truncated here.
                __b.AddAttribute(113, "value", _comment);
                // A null value becomes the empty string, so the Pending built by AskOpen always
                // carries a non-null comment.
                __b.AddAttribute(114, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _comment = e.Value?.ToString() ?? ""; }));
                __b.CloseElement();
                __b.CloseElement();
                __b.CloseElement();

                __b.OpenElement(115, "div");
                __b.AddAttribute(116, "class", "pf-row");
                __b.OpenElement(117, "span");
                __b.AddAttribute(118, "class", "pf-label");
                if (_sym != null)
                {
                    __b.OpenElement(119, "span");
                    __b.AddAttribute(120, "class", "pf-hint");
                    __b.AddAttribute(121, "style", "font-size:12px");
                    __b.AddContent(122, "bid ");
                    __b.OpenElement(123, "span");
                    __b.AddAttribute(124, "style", "color:var(--bid)");
                    // Px shows "—" for a zero price, and falls back to up to seven decimals when
                    // digits is zero or less.
                    __b.AddContent(125, Px(q.bid, q.digits));
                    __b.CloseElement();
                    __b.AddMarkupContent(126, " · ask ");
                    __b.OpenElement(127, "span");
                    __b.AddAttribute(128, "style", "color:var(--ask)");
                    __b.AddContent(129, Px(q.ask, q.digits));
                    __b.CloseElement();
                    __b.CloseElement();
                }
                // ValidateOpen receives the current symbol, side and lots. Null means the ticket
                // passes; any other string is the reason shown as the hint.
                var vp = TicketProblem(rec);
                // The validation hint is hidden while the account is blocked, since the blocked
                // reason is already shown above.
                if (vp != null && blocked == null)
                {
                    __b.OpenElement(130, "span");
                    __b.AddAttribute(131, "class", "pf-hint");
                    __b.AddAttribute(132, "style", "font-size:12px;color:var(--yellow);margin-left:10px");
                    __b.AddContent(133, vp);
                    __b.CloseElement();
                }
                __b.CloseElement();
                __b.OpenElement(134, "span");
                __b.AddAttribute(135, "class", "pf-ctl");
                __b.AddAttribute(136, "style", "text-align:right");
                __b.OpenElement(137, "button");
                __b.AddAttribute(138, "class", "btn primary");
                // Same conditions AskOpen checks again on click.
                __b.AddAttribute(139, "disabled", blocked != null || TicketProblem(rec) != null);
                // AskOpen only opens the confirmation dialog. The order is sent later, by Confirm,
                // at most once per dialog.
                __b.AddAttribute(140, "onclick", EventCallback.Factory.Create(this, AskOpen));
                __b.AddContent(141, "Review ");
                // The enum is rendered through ToString, so the button reads "Review BUY…" or
                // "Review SELL…".
                __b.AddContent(142, _side);
                __b.AddMarkupContent(143, "…");
                __b.CloseElement();
                __b.CloseElement();
                __b.CloseElement();

                // This closes the ticket card; the recent-ticket list is placed after the card,
                // not inside it.
                __b.CloseElement();
                // The list is rendered only in this branch, that is, only when the connector can
                // open and close positions.
                __b.AddContent(144, LastTickets(rec));
            }
            else
            {
                // Without OpenClose, the page consists of the header row and this notice only.
                __b.AddMarkupContent(145, "<div class=\"empty\">This connector cannot place orders.</div>");
            }
            // This closes the content div opened at the top of the fragment.
            __b.CloseElement();
        };

        /// <summary>
        /// A RenderFragment has its own sequence-number range, so numbering starts again at 0
        /// without clashing with NewOrder.
        /// </summary>
        RenderFragment LastTickets(TCAccountRecord rec) => __b =>
        {
            // The first three tickets the service returns for the account; nothing is rendered
            // when there are none.
            var t = Svc.Tickets(rec.Id).Take(3).ToList();
            if (t.Count > 0)
            {
                __b.AddMarkupContent(0, "<div class=\"ws-seclabel\" style=\"margin-top:18px\">This session's orders</div>");
                __b.OpenElement(1, "div");
                __b.AddAttribute(2, "class", "utable");
                __b.AddAttribute(3, "style", "max-width:980px;margin-bottom:18px");
                // Each ticket becomes one row: local time, phase badge, order summary and detail
                // text. The row's sequence numbers are reused on every loop pass, which Blazor
                // expects for repeated content.
                foreach (var e in t)
                {
                    __b.OpenElement(4, "div");
                    __b.AddAttribute(5, "class", "urow");
                    __b.AddAttribute(6, "style", "height:auto;min-height:31px;padding-top:5px;padding-bottom:5px");
                    // The hover text is the ticket id, followed by the ticket's message on a
                    // second line when that message is not empty.
                    __b.AddAttribute(7, "title", TicketTitle(e));

                    __b.OpenElement(8, "span");
                    __b.AddAttribute(9, "style", "flex:0 0 96px;color:var(--fg-dim)");
                    // CreatedUtc is converted with ToLocalTime, which uses the time zone of the
                    // process running the component, and is shown as HH:mm:ss.
                    __b.AddContent(10, Fmt.Clock(e.CreatedUtc.ToLocalTime(), "HH:mm:ss"));
                    __b.CloseElement();

                    __b.OpenElement(11, "span");
                    __b.AddAttribute(12, "style", "flex:0 0 150px");
                    __b.OpenElement(13, "span");
                    __b.AddAttribute(14, "class", "pf-badge");
                    __b.AddAttribute(15, "style", "--pfb:" + PhaseColor(e.Phase));
                    // The raw phase name is exposed as a data attribute, next to the colour chosen
                    // by PhaseColor.
                    __b.AddAttribute(16, "data-phase", e.Phase);
                    // PhaseText shows a filled close order as CLOSED instead of FILLED.
                    __b.AddContent(17, PhaseText(e));
                    __b.CloseElement();
                    __b.CloseElement();

                    __b.OpenElement(18, "span");
                    __b.AddAttribute(19, "style", "flex:0 0 220px;color:var(--fg2)");
                    // Close orders get a "CLOSE " prefix before the direction, lots and symbol;
                    // open orders show no prefix.
                    __b.AddContent(20, e.Kind == TCOrderType.CLOSE ? "CLOSE " : "");
                    __b.AddContent(21, e.Direction);
                    __b.AddContent(22, " ");
                    __b.AddContent(23, Fmt.F(e.Lots, "0.00###"));
                    __b.AddContent(24, " ");
                    __b.AddContent(25, e.Symbol);
                    __b.CloseElement();

                    __b.OpenElement(26, "span");
                    // The detail text turns red whenever the ticket carries an error, whatever its
                    // phase.
                    __b.AddAttribute(27, "style", "flex:1;min-width:0;white-space:normal;color:" + (e.Error == null ? "var(--fg-dim)" : "var(--red)"));
                    // TicketDetail chooses the text by phase; a filled ticket, for example, lists
                    // fill price, lots, slippage, duration and the broker trade id.
                    __b.AddContent(28, TicketDetail(e));
                    __b.CloseElement();

                    __b.CloseElement();
                }
                __b.CloseElement();
            }
        };
    }
}
