/*
 * Renders the Positions page and the badge strip that heads each trading page. Positions lists the
 * snapshot's open positions newest first and pairs each one with the service's quote for its
 * symbol to show the price it would close at now. Each row's Close button leads through AskClose
 * into the confirmation dialog, and the _closing set, filled by Confirm, keeps that button busy
 * until the position leaves the snapshot or the service has nothing in flight. Badges is called by
 * History, Order Flow and Positions: it shows session state, venue kind, the trading switch, the
 * lot limit, caller-supplied extra badges and the snapshot's copy time.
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
    public partial class TradingView
    {
        // ---------------- trading mode: positions ----------------

        RenderFragment Positions(TCAccountRecord rec, TradingFlags caps, TradingSettings set, TradingSnapshot snap, TcAccountState st) => __b =>
        {
            // Same lot format as the other pages: two to five decimals.
            var fmtText = "0.00###";
            __b.OpenElement(0, "div");
            __b.AddAttribute(1, "class", "content flush");
            __b.AddAttribute(2, "style", "display:flex;flex-direction:row;min-height:0");
            __b.OpenElement(3, "div");
            __b.AddAttribute(4, "class", "tk-view pos-grid");
            __b.AddAttribute(5, "style", "flex:1;min-width:0");

            __b.OpenElement(6, "div");
            __b.AddAttribute(7, "class", "tk-head");
            __b.OpenElement(8, "span");
            __b.AddAttribute(9, "class", "tk-name");
            __b.AddContent(10, "Positions ");
            __b.AddContent(11, Fmt.N0(snap.Positions.Count));
            __b.CloseElement();
            __b.OpenElement(12, "span");
            __b.AddAttribute(13, "class", "tk-sub");
            __b.AddContent(14, rec.Name.ToUpperInvariant());
            __b.AddMarkupContent(15, " · TRADING · POSITIONS");
            __b.CloseElement();
            __b.OpenElement(16, "span");
            __b.AddAttribute(17, "class", "pos-acts");
            // Reload appears only for connectors that can load positions from the venue.
            if (caps.Reload)
            {
                __b.OpenElement(18, "button");
                __b.AddAttribute(19, "class", "ca-btn");
                // Disabled while a reload runs and whenever the account has no running adapter,
                // since the read goes through the connector.
                __b.AddAttribute(20, "disabled", _reloading || Tc.Adapter(rec.Id) == null);
                __b.AddAttribute(21, "title", "Ask the connector for its open positions (ITCAdapter.LoadTrades — a venue read)");
                __b.AddAttribute(22, "onclick", EventCallback.Factory.Create(this, Reload));
                __b.AddContent(23, _reloading ? "Reloading…" : "Reload");
                __b.CloseElement();
            }
            if (caps.OpenClose)
            {
                __b.OpenElement(24, "button");
                __b.AddAttribute(25, "class", "ca-btn");
                __b.AddAttribute(26, "title", "Open the New Order page (the order ticket)");
                __b.AddAttribute(27, "onclick", EventCallback.Factory.Create(this, () => Go("neworder")));
                __b.AddContent(28, "New order");
                __b.CloseElement();
            }
            __b.OpenElement(29, "button");
            __b.AddAttribute(30, "class", "ca-btn");
            __b.AddAttribute(31, "onclick", EventCallback.Factory.Create(this, () => OnEdit.InvokeAsync(rec)));
            __b.AddContent(32, "Edit account");
            __b.CloseElement();
            __b.CloseElement();
            __b.CloseElement();

            // The OPEN badge repeats the header count; PENDING counts orders sent but not yet
            // confirmed.
            __b.AddContent(33, Badges(rec, set, snap, st, ("OPEN", Fmt.N0(snap.Positions.Count), null),
                    ("PENDING", Fmt.N0(snap.Pending.Count), "Orders MELRORO holds as pending (sent, not yet confirmed)")));

            __b.OpenElement(34, "div");
            __b.AddAttribute(35, "class", "tk-table");
            // The header spans must stay in the same order as the nine cells each row emits below.
            __b.AddMarkupContent(36, "<div class=\"tk-h\"><span class=\"p-id\">TRADE ID</span><span class=\"p-sym\">SYMBOL</span><span class=\"p-side\">SIDE</span>"
                + "<span class=\"p-num\">LOTS</span><span class=\"p-num\">OPEN</span>"
                + "<span class=\"p-num\" title=\"MELRORO's OpenTime, shown as reported (UTC)\">OPEN TIME UTC</span>"
                + "<span class=\"p-num\" title=\"The price this position would close at now, from THIS symbol's live MELRORO quote: bid for a BUY, ask for a SELL. — when the symbol has no live quote.\">NOW</span>"
                + "<span class=\"p-cmt\">COMMENT</span><span class=\"p-act\"></span></div>");
            // Newest OpenTime first; positions with an unknown time carry DateTime.MinValue and so
            // sort last.
            foreach (var p in snap.Positions.OrderByDescending(x => x.OpenTime))
            {
                (double bid, double ask, bool live, int digits) q = Svc.Quote(rec.Id, p.SymbolKey);
                // A non-null value is the reason this position cannot be closed now; null means a
                // close is allowed.
                var closing = Svc.CloseBlockedReason(rec.Id, p);
                // True once Confirm has submitted a close for this trade and the id has not yet
                // been pruned from _closing.
                var busy = _closing.Contains(p.TradeId);
                __b.OpenElement(37, "div");
                __b.AddAttribute(38, "class", "tk-r");

                __b.OpenElement(39, "span");
                __b.AddAttribute(40, "class", "p-id");
                __b.AddAttribute(41, "title", p.TradeId);
                __b.AddContent(42, p.TradeId);
                __b.CloseElement();

                __b.OpenElement(43, "span");
                __b.AddAttribute(44, "class", "p-sym c-sym");
                __b.AddAttribute(45, "title", SymLabel(p.SymbolKey));
                __b.AddContent(46, p.SymbolKey);
                var sn = SymName(p.SymbolKey);
                if (sn != null)
                {
                    __b.OpenElement(47, "span");
                    __b.AddAttribute(48, "class", "p-symname");
                    __b.AddContent(49, sn);
                    __b.CloseElement();
                }
                __b.CloseElement();

                __b.OpenElement(50, "span");
                __b.AddAttribute(51, "class", "p-side");
                __b.AddAttribute(52, "style", "color:" + (p.Direction == TCTradeDirection.BUY ? "var(--bid)" : "var(--ask)"));
                __b.AddContent(53, p.Direction);
                __b.CloseElement();

                __b.OpenElement(54, "span");
                __b.AddAttribute(55, "class", "p-num");
                __b.AddContent(56, Fmt.F(p.Lots, fmtText));
                __b.CloseElement();

                __b.OpenElement(57, "span");
                __b.AddAttribute(58, "class", "p-num");
                // The open price uses the quote's digit count; with digits 5, a price of 1.2 shows
                // "1.20000". Without digits it falls back to up to seven decimals.
                __b.AddContent(59, Px(p.OpenPrice, q.digits));
                __b.CloseElement();

                __b.OpenElement(60, "span");
                __b.AddAttribute(61, "class", "p-num p-dim");
                // DateTime.MinValue marks an unknown open time and shows "—"; the time is shown as
                // MELRORO reported it, without conversion.
                __b.AddAttribute(62, "title", p.OpenTime == DateTime.MinValue ? "" : Fmt.Clock(p.OpenTime, "yyyy-MM-dd HH:mm:ss.fff") + " (as MELRORO reported it)");
                __b.AddContent(63, p.OpenTime == DateTime.MinValue ? "—" : Fmt.Clock(p.OpenTime, "MM-dd HH:mm:ss"));
                __b.CloseElement();

                __b.OpenElement(64, "span");
                __b.AddAttribute(65, "class", "p-num");
                // The NOW cell shows bid for a BUY and ask for a SELL, and "—" without a live
                // quote; the tooltip explains which case applies.
                __b.AddAttribute(66, "title", NowTitle(p, q));
                __b.AddContent(67, NowText(p, q));
                __b.CloseElement();

                __b.OpenElement(68, "span");
                __b.AddAttribute(69, "class", "p-cmt p-dim");
                __b.AddAttribute(70, "title", p.Comment);
                __b.AddContent(71, p.Comment);
                __b.CloseElement();

                __b.OpenElement(72, "span");
                __b.AddAttribute(73, "class", "p-act");
                // The action cell is always emitted, even empty, so the row keeps its column count
                // when closing is not supported.
                if (caps.OpenClose)
                {
                    __b.OpenElement(74, "button");
                    __b.AddAttribute(75, "class", "act-link danger");
                    // Disabled when the service blocks the close or a close for this trade is
                    // already in flight.
                    __b.AddAttribute(76, "disabled", closing != null || busy);
                    // Tooltip priority: in-flight state first, then the block reason, then a
                    // default wording that depends on whether the connector can reload positions.
                    __b.AddAttribute(77, "title", busy ? "closing…" : (closing ?? (caps.Reload ? "Close this position at market" : "Close (opened this session)")));
                    __b.AddAttribute(78, "style", closing != null || busy ? "opacity:.45;cursor:not-allowed" : null);
                    // Each lambda captures its own p. AskClose re-checks CloseBlockedReason, so a
                    // click that arrives anyway still does nothing while the close is blocked.
                    __b.AddAttribute(79, "onclick", EventCallback.Factory.Create(this, () => AskClose(p)));
                    __b.AddContent(80, busy ? "closing…" : "Close");
                    __b.CloseElement();
                }
                __b.CloseElement();

                __b.CloseElement();
            }
            // The empty text tells apart three cases: no running adapter, a connector that can
            // load positions but has none, and a connector that only knows positions opened in
            // this session.
            if (snap.Positions.Count == 0)
            {
                __b.OpenElement(81, "div");
                __b.AddAttribute(82, "class", "uempty");
                // Adapter is checked first, so a disconnected account always shows the
                // not-connected text whatever its capabilities.
                __b.AddContent(83, Tc.Adapter(rec.Id) == null ? "not connected — positions are read from the connector while it runs" : caps.Reload ? "no open positions" : "no positions opened from this app in this session");
                __b.CloseElement();
            }
            __b.CloseElement();

            // The reload result stays visible until the next Reload clears it.
            if (_reloadMsg != null)
            {
                __b.OpenElement(84, "div");
                __b.AddAttribute(85, "class", "tk-note");
                __b.AddAttribute(86, "style", "color:var(--red)");
                __b.AddContent(87, _reloadMsg);
                __b.CloseElement();
            }
            // This caveat stands beside the table whenever the connector cannot load positions,
            // even when the list has rows.
            if (!caps.Reload)
            {
                __b.AddMarkupContent(88, "<div class=\"tk-note\">this connector cannot load positions from the venue — shown are the positions opened from this app in this session</div>");
            }
            // Shown only when some snapshot copies failed; the count comes straight from the
            // snapshot.
            if (snap.FailedCopies > 0)
            {
                __b.OpenElement(89, "div");
                __b.AddAttribute(90, "class", "tk-note");
                __b.AddContent(91, snap.FailedCopies);
                __b.AddMarkupContent(92, " copy attempt(s) collided with a venue update — showing the last good copy");
                __b.CloseElement();
            }
            __b.CloseElement();
            __b.CloseElement();
        };

        /// <summary>
        /// Each extra badge is a (label, value, tooltip) tuple drawn after the fixed badges, in the
        /// order given.
        /// </summary>
        RenderFragment Badges(TCAccountRecord rec, TradingSettings set, TradingSnapshot snap, TcAccountState st, params (string k, string v, string tip)[] extra) => __b =>
        {
            // Decides both the status dot and whether the session text is drawn in the live style
            // or the faint style.
            var live = SessionStatus.IsLive(st);
            __b.OpenElement(0, "div");
            __b.AddAttribute(1, "class", "tk-meta");

            __b.OpenElement(2, "span");
            __b.OpenElement(3, "span");
            __b.AddAttribute(4, "class", "tk-fdot " + (live ? "on" : null));
            __b.CloseElement();
            __b.OpenElement(5, "span");
            __b.AddAttribute(6, "class", "tk-fname");
            // Falls back to the raw adapter type when the store has no display name for it.
            __b.AddContent(7, TcAccountStore.AdapterType(rec.AdapterType)?.DisplayName ?? rec.AdapterType);
            __b.CloseElement();
            __b.CloseElement();

            if (live)
            {
                __b.OpenElement(8, "span");
                __b.AddAttribute(9, "class", "tk-live");
                __b.AddMarkupContent(10, "● ");
                __b.AddContent(11, SessionStatus.Text(st));
                __b.CloseElement();
            }
            else
            {
                __b.OpenElement(12, "span");
                __b.AddAttribute(13, "style", "color:var(--fg-faint)");
                __b.AddMarkupContent(14, "○ ");
                __b.AddContent(15, SessionStatus.Text(st));
                __b.CloseElement();
            }

            __b.OpenElement(16, "span");
            __b.AddAttribute(17, "class", "tk-rate");
            // IsSim is true only for adapter type "TCAdapterSimulation"; every other adapter type
            // is labelled LIVE.
            __b.AddAttribute(18, "title", IsSim ? "Simulation connector — no venue, no money" : "Every other connector sends to a real venue");
            __b.AddContent(19, "VENUE ");
            __b.OpenElement(20, "b");
            __b.AddContent(21, IsSim ? "SIM" : "LIVE");
            __b.CloseElement();
            __b.CloseElement();

            __b.OpenElement(22, "span");
            __b.AddAttribute(23, "class", "tk-rate");
            __b.AddAttribute(24, "title", "Per-account switch (Edit account › Review › Trading). Off by default.");
            __b.AddContent(25, "TRADING ");
            __b.OpenElement(26, "b");
            // The per-account trading switch: "on" style when enabled, "pending" style when off.
            __b.AddAttribute(27, "class", set.Enabled ? "on" : "pending");
            __b.AddContent(28, set.Enabled ? "ON" : "OFF");
            __b.CloseElement();
            __b.CloseElement();

            __b.OpenElement(29, "span");
            __b.AddAttribute(30, "class", "tk-rate");
            __b.AddContent(31, "MAX LOTS / ORDER ");
            __b.OpenElement(32, "b");
            __b.AddContent(33, Fmt.F(set.MaxLots, "0.00###"));
            __b.CloseElement();
            __b.CloseElement();

            // A null tip leaves the title attribute off, so badges such as CLOSED and OPEN get no
            // tooltip.
            foreach (var e in extra)
            {
                __b.OpenElement(34, "span");
                __b.AddAttribute(35, "class", "tk-rate");
                // Blazor omits an attribute whose value is null, which is how a null tip renders
                // no tooltip.
                __b.AddAttribute(36, "title", e.tip);
                __b.AddContent(37, e.k);
                __b.AddContent(38, " ");
                __b.OpenElement(39, "b");
                __b.AddContent(40, e.v);
                __b.CloseElement();
                __b.CloseElement();
            }

            // An unset TakenUtc, that is no copy yet, hides the badge; otherwise the copy time is
            // shown in local time.
            if (snap.TakenUtc != default)
            {
                __b.OpenElement(41, "span");
                __b.AddAttribute(42, "class", "tk-owner");
                __b.AddAttribute(43, "title", "When MELRORO's books were last copied");
                __b.AddContent(44, "copied ");
                __b.AddContent(45, Fmt.Clock(snap.TakenUtc.ToLocalTime(), "HH:mm:ss"));
                __b.CloseElement();
            }
            __b.CloseElement();
        };
    }
}
