/*
 * Renders the workspace home by hand through RenderTreeBuilder: four summary cards computed from
 * the trading-account store, then one row per account with its state, counts and action buttons.
 * Nothing is cached; every render reads Tc again, so the page shows the store as it is at that
 * render. OnInitialized subscribes to both stores' Changed events and Dispose removes them, and
 * that pairing is what keeps the page repainting. Add and Edit go up to the parent through
 * callbacks, while Connect, Disconnect and Delete call the store directly.
 */
using HFTTrader.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace HFTTrader.Ui.Views;

/// <summary>The workspace home: connection / symbol / subscription / throughput
/// cards and the trading-account table.</summary>
public class OverviewView : ComponentBase, IDisposable
{
    /// <summary>
    /// Md is never read while rendering; it is injected only so its Changed event can trigger
    /// repaints.
    /// </summary>
    [Inject] private MarketDataStore Md { get; set; } = default!;
    [Inject] private TcAccountStore Tc { get; set; } = default!;

    /// <summary>
    /// Raised by the add button with no payload; the parent decides what adding means.
    /// </summary>
    [Parameter] public EventCallback OnAdd { get; set; }
    /// <summary>
    /// Raised with the clicked row's record; this view never edits an account itself.
    /// </summary>
    [Parameter] public EventCallback<MELRORO.TCAccountRecord> OnEdit { get; set; }

    /// <summary>
    /// Recomputed on every access by mapping each account's state to a health value, so three
    /// accounts with one session Up render as "1 / 3 up".
    /// </summary>
    private int Up => Tc.Accounts.Count(a => SessionStatus.Of(Tc.State(a.Id)) == SessionHealth.Up);

    /// <summary>
    /// Wraps Tc.Start so a failing connect does not throw out of the click handler.
    /// </summary>
    private void Start(string id)
    {
        try { Tc.Start(id); } catch { /* the error is recorded on the row */ }
    }

    /// <summary>
    /// Sequence numbers are fixed literals that the diff uses to match old and new nodes, so each
    /// source position keeps its own number; inside the loop every row reuses 44–91, which is
    /// expected.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content");
        builder.AddMarkupContent(2, "<div class=\"view-label\">HFT TRADER · OVERVIEW</div>\n    ");
        builder.AddMarkupContent(3, "<h1 class=\"view-title\">Workspace</h1>\n    ");

        // summary cards
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "ws-cards");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "ws-card");
        builder.AddMarkupContent(8, "<div class=\"k\">Connections</div>");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "v");
        builder.AddContent(11, Up);
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "u");
        builder.AddContent(14, " / ");
        builder.AddContent(15, Tc.Accounts.Count);
        builder.AddContent(16, " up");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n        ");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "ws-card");
        builder.AddMarkupContent(20, "<div class=\"k\">Symbols loaded</div>");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "v");
        // Sums catalog counts over all accounts, so this card and the per-row symbols column use
        // the same source.
        builder.AddContent(23, Fmt.N0(Tc.Accounts.Sum(a => Tc.CatalogCount(a.Id))));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n        ");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "ws-card");
        builder.AddMarkupContent(27, "<div class=\"k\">Subscribed</div>");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "v");
        builder.AddContent(30, Fmt.N0(Tc.Accounts.Sum(a => Tc.SubscribedCount(a.Id))));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n        ");

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "ws-card");
        builder.AddMarkupContent(34, "<div class=\"k\">Msg / s</div>");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "v");
        // Sampled once per render, so this figure only moves when some Changed event causes a
        // repaint.
        builder.AddContent(37, Fmt.N0(Tc.MsgsPerSec()));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n\n    ");

        // trading-account table
        builder.AddMarkupContent(39, "<div class=\"ws-seclabel\">Trading accounts</div>\n    ");
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "utable");
        builder.AddAttribute(42, "style", "margin-bottom:18px");
        builder.AddMarkupContent(43,
            "<div class=\"uhead\"><span style=\"flex:0 0 140px\">account</span><span style=\"flex:1;min-width:0\">connector</span>\n"
            + "            <span style=\"flex:0 0 132px\">state</span>\n"
            + "            <span style=\"flex:0 0 68px;text-align:right\">symbols</span>\n"
            + "            <span style=\"flex:0 0 68px;text-align:right;padding-right:12px\">sub</span>\n"
            + "            <span style=\"flex:0 0 178px;display:flex;justify-content:flex-end\">actions</span></div>");

        foreach (var account in Tc.Accounts)
        {
            var state = Tc.State(account.Id);
            // AdapterType can return null for an unrecognised adapter string; the connector label
            // then falls back to the raw stored string.
            var type = TcAccountStore.AdapterType(account.AdapterType);
            var connector = type?.DisplayName ?? account.AdapterType;

            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "urow");

            builder.OpenElement(46, "span");
            builder.AddAttribute(47, "style", "flex:0 0 140px;color:var(--fg2);font-weight:600");
            builder.AddContent(48, account.Name);
            builder.CloseElement();
            builder.AddMarkupContent(49, "\n                ");

            builder.OpenElement(50, "span");
            builder.AddAttribute(51, "style", "flex:1;min-width:0;color:var(--fg-dim)");
            builder.AddContent(52, connector);
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n                ");

            builder.OpenElement(54, "span");
            builder.AddAttribute(55, "style", "flex:0 0 132px");
            // The tooltip combines name, connector and state, so hovering shows the full session
            // description even where the text column is narrow.
            builder.AddAttribute(56, "title", SessionStatus.Title(account.Name, connector, state));
            builder.OpenElement(57, "span");
            builder.AddAttribute(58, "class", SessionStatus.DotClass(state));
            builder.CloseElement();
            builder.AddContent(59, SessionStatus.Text(state));
            builder.CloseElement();
            builder.AddMarkupContent(60, "\n                ");

            var symbols = Tc.CatalogCount(account.Id);
            builder.OpenElement(61, "span");
            builder.AddAttribute(62, "style", "flex:0 0 68px;text-align:right");
            // Any count not above zero, including 0, shows an em dash instead of a number; the
            // subscribed column below follows the same rule.
            builder.AddContent(63, symbols > 0 ? Fmt.N0(symbols) : "—");
            builder.CloseElement();
            builder.AddMarkupContent(64, "\n                ");

            var subscribed = Tc.SubscribedCount(account.Id);
            builder.OpenElement(65, "span");
            builder.AddAttribute(66, "style", "flex:0 0 68px;text-align:right;padding-right:12px");
            builder.AddContent(67, subscribed > 0 ? Fmt.N0(subscribed) : "—");
            builder.CloseElement();
            builder.AddMarkupContent(68, "\n                ");

            builder.OpenElement(69, "span");
            builder.AddAttribute(70, "style", "flex:0 0 178px;display:flex;justify-content:flex-end;gap:8px");
            // Only one of the two buttons exists per row; they use separate sequence ranges (71–74
            // and 75–78), so when the state flips the diff replaces the button rather than
            // patching it.
            if (SessionStatus.IsLive(state))
            {
                builder.OpenElement(71, "button");
                builder.AddAttribute(72, "class", "ca-btn ca-stop");
                builder.AddAttribute(73, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => { Tc.Stop(account.Id); }));
                builder.AddMarkupContent(74, "■ Disconnect");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(75, "button");
                builder.AddAttribute(76, "class", "ca-btn ca-start");
                builder.AddAttribute(77, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => { Start(account.Id); }));
                builder.AddMarkupContent(78, "▶ Connect");
                builder.CloseElement();
            }

            builder.OpenElement(79, "button");
            builder.AddAttribute(80, "class", "uact");
            builder.AddAttribute(81, "title", "Edit " + account.Name);
            builder.AddAttribute(82, "aria-label", "Edit " + account.Name);
            builder.AddAttribute(83, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEdit.InvokeAsync(account)));
            builder.AddContent(84, Icons.Pencil(12, null));
            builder.CloseElement();
            builder.AddMarkupContent(85, "\n                    ");

            builder.OpenElement(86, "button");
            builder.AddAttribute(87, "class", "uact danger");
            builder.AddAttribute(88, "title", "Delete " + account.Name);
            builder.AddAttribute(89, "aria-label", "Delete " + account.Name);
            builder.AddAttribute(90, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { Tc.DeleteAccount(account.Id); }));
            builder.AddMarkupContent(91, "✕");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // The placeholder is added inside the table element after the empty loop, so the header
        // row still shows above it.
        if (Tc.Accounts.Count == 0)
            builder.AddMarkupContent(92, "<div class=\"uempty\">no trading accounts yet</div>");

        builder.CloseElement();
        builder.AddMarkupContent(93, "\n    ");

        // Sits outside the table, so it appears whether or not any accounts exist.
        builder.OpenElement(94, "button");
        builder.AddAttribute(95, "class", "btn-add");
        builder.AddAttribute(96, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAdd.InvokeAsync()));
        builder.AddMarkupContent(97, "＋ Add trading account");
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Both stores feed the same handler, so a change in either one re-renders the whole view.
        Tc.Changed += OnChanged;
        Md.Changed += OnChanged;
    }
    /// <summary>
    /// Store events may fire off the renderer's thread; InvokeAsync moves StateHasChanged onto the
    /// component's dispatcher, and the returned task is not awaited.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);
    public void Dispose()
    {
        // Unsubscribing here stops the long-lived stores from keeping this component alive and
        // calling it after disposal.
        Tc.Changed -= OnChanged;
        Md.Changed -= OnChanged;
    }
}
