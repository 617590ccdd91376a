/*
 * Renders a Blazor navigation tree by hand: a MELRORO header, symbol-mapping links,
 * trading-account folders and account rows, a metrics link and adapter-type nodes, each opening
 * tabs through AppState. Expansion state and the active tab live in AppState, while folders,
 * account order, session state and counts come from TcAccountStore, whose Changed event triggers a
 * rerender. Beside that the component keeps three pieces of state: the context menu (_menu and its
 * target id), the inline folder rename, and the current drag with its hover target, which
 * DropClass turns into CSS classes on each row. Drops and menu actions call the store to move,
 * reorder, rename or delete, then raise AppState. A treemenu.js module imported after the first
 * render focuses the rename box and can close the menu through CloseMenuFromJs, and Dispose undoes
 * both the event subscription and the script watch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HFTTrader.Core.Services;
using HFTTrader.Core.Trading;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MELRORO;

namespace HFTTrader.Ui;

// Trading Accounts tree (MELRORO): folders, accounts in user order, account types.
// Drag & drop reorders folders, reorders accounts within a folder and moves accounts
// between folders. Dropping onto a folder or onto the bottom tail moves the account to
// the end of that folder (or the top level).
//
// Right-clicking the branch, a folder or an account opens a local context menu with:
//   • Add trading account and New folder
//   • Start all / Stop all for the target folder
//   • Rename…, Move up / Move down and Delete for folders
//   • Connect/Disconnect, Edit and Move to… for accounts
public class TradingAccountTree : ComponentBase, IDisposable
{
    /// <summary>
    /// JS runtime, used only in OnAfterRenderAsync to import treemenu.js.
    /// </summary>
    [Inject] private IJSRuntime Js { get; set; } = default!;
    /// <summary>
    /// Shared UI state: expanded node keys, expanded folders and accounts, the active tab key,
    /// viewport size and OpenTab; most handlers here change it and then call St.Raise.
    /// </summary>
    [Inject] private AppState St { get; set; } = default!;
    /// <summary>
    /// Source of folders, ordered accounts, session state and counts; in this component every
    /// structural change goes through its methods, and its Changed event drives rerenders.
    /// </summary>
    [Inject] private TcAccountStore Tc { get; set; } = default!;

    // Add is the Settings page's job (it owns the editor); the tree just asks.
    [Parameter] public EventCallback OnAdd { get; set; }
    // Requests the Settings editor for one trading account.
    [Parameter] public EventCallback<TCAccountRecord> OnEdit { get; set; }

    // Structural changes happen elsewhere (editor Save), not on this component — react here.
    protected override void OnInitialized() => Tc.Changed += OnChanged;
    /// <summary>
    /// InvokeAsync moves the rerender onto the renderer's dispatcher, so the store may raise
    /// Changed from any thread; the returned task is not awaited.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    // Asks for a new account of the given adapter type.
    [Parameter] public EventCallback<string?> OnAddFor { get; set; }

    // Right-click context menu over the account list. A null `_menu` means closed.
    private List<TreeMenuItem>? _menu;
    private TreeMenuTarget _menuTarget;
    private string _menuId = ""; // folder id, or account id, the menu acts on
    /// <summary>
    /// Pointer position in viewport coordinates where the menu was requested; TreeMenu.Place turns
    /// it into the drawn position at render time. FolderKey sets it to 0,0 because a key press has
    /// no pointer.
    /// </summary>
    private double _menuX, _menuY;
    private bool _confirmDelete; // folder-delete confirmation on/off

    // Inline rename for a folder row, and deferred focus after the edit opens.
    private string? _renameId;
    private string _renameText = "";
    private ElementReference _renameBox;
    /// <summary>
    /// Set by BeginRename and consumed in OnAfterRenderAsync, because the input and _renameBox only
    /// exist after the render that shows the rename edit.
    /// </summary>
    private bool _focusRename;

    /// <summary>
    /// The drag in progress, None outside a drag; DropClass returns null while it is None, and the
    /// drop tail renders only during an account drag.
    /// </summary>
    private DragKind _drag = DragKind.None;
    /// <summary>
    /// Id of the dragged folder or account, meaningful only while _drag is not None; EndDrag resets
    /// it to empty.
    /// </summary>
    private string _dragId = "";
    // Current drop target being hovered — may be a folder or an account row.
    private string _hoverKind = ""; // "folder" | "account" | "branch" | "tail"
    private string _hoverId = "";
    /// <summary>
    /// Mode reported for the hovered target; DropClass maps Into, Before and After to CSS classes
    /// and anything else to dropno.
    /// </summary>
    private DropMode _hoverMode = DropMode.None;

    // treemenu.js module, imported on first render.
    private IJSObjectReference? _mod;
    /// <summary>
    /// Handle passed to the script's watch call so script can call CloseMenuFromJs on this
    /// instance; disposed in Dispose.
    /// </summary>
    private DotNetObjectReference<TradingAccountTree>? _self;

    /// <summary>
    /// Builds one account row at the given indent depth and, when expanded, its child links.
    /// Sequence numbers 248 to 421 are fixed per source position and kept apart from
    /// BuildRenderTree's and Disclosure's, because Blazor's diff matches elements by them; a new
    /// element needs its own unused number. Top-level accounts get depth 2, accounts in a folder
    /// depth 3.
    /// </summary>
    private RenderFragment Row(TCAccountRecord a, int depth) => __builder =>
    {
        // itaid keys both the expanded-account set and every tab key below, such as
        // acct:{itaid}:overview, so the row, its expansion and its tabs are tied by this one value
        // rather than by a.Id.
        long itaid = TcAccountStore.Itaid(a);
        bool exp = St.ExpandedAccounts.Contains(itaid);
        __builder.OpenElement(248, "div");
        // DropClass adds dragging and drop-indicator classes for this account during a drag, and
        // null outside one.
        __builder.AddAttribute(249, "class", "node indent-" + depth + " tcacct " + DropClass("account", a.Id));
        __builder.AddAttribute(250, "draggable", "true");
        // The lambdas capture a, so each handler acts on this row's account; the drag payload
        // lives in component fields, not in the browser's dataTransfer.
        __builder.AddAttribute(251, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => StartDrag(DragKind.Account, a.Id)));
        __builder.AddAttribute(252, "ondragend", EventCallback.Factory.Create<DragEventArgs>(this, EndDrag));
        __builder.AddAttribute(253, "ondragover", EventCallback.Factory.Create<DragEventArgs>(this, e => OverAccount(e, a.Id)));
        // Preventing the default on dragover is what lets the browser fire drop on this row.
        __builder.AddEventPreventDefaultAttribute(254, "ondragover", true);
        __builder.AddAttribute(255, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, () => ClearHover("account", a.Id)));
        __builder.AddAttribute(256, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, e => DropOnAccount(e, a.Id)));
        // A click anywhere on the row toggles expansion; the chevron and action buttons stop
        // propagation so they don't toggle it a second time.
        __builder.AddAttribute(257, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAccount(itaid)));
        __builder.AddAttribute(258, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => OpenMenu(e, TreeMenuTarget.Account, a.Id)));
        __builder.AddEventPreventDefaultAttribute(259, "oncontextmenu", true);
        __builder.AddContent(260, Disclosure(exp, () => ToggleAccount(itaid), a.Name));
        __builder.AddMarkupContent(261, " ");
        __builder.OpenElement(262, "span");
        __builder.AddAttribute(263, "class", "cl-sw");
        // Colour swatch from the store's per-account colour, turned into CSS by
        // AccountPalette.Css.
        __builder.AddAttribute(264, "style", "color:" + AccountPalette.Css(Tc.ColorOf(a.Id)));
        __builder.AddAttribute(265, "title", a.Name + " — chart colour");
        __builder.CloseElement();
        // An account whose adapter type isn't found gets the generic radio icon instead of a
        // connector icon.
        var atype = TcAccountStore.AdapterType(a.AdapterType);
        if (atype != null)
        {
            __builder.OpenElement(266, "span");
            __builder.AddAttribute(267, "class", "tcicon");
            __builder.OpenComponent<ConnectorIcon>(268);
            __builder.AddComponentParameter(269, "Type", atype);
            __builder.AddComponentParameter(270, "Size", 20);
            __builder.AddComponentParameter(271, "Title", atype.DisplayName);
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(272, "span");
            __builder.AddAttribute(273, "class", "nicon");
            __builder.AddContent(274, Icons.Radio(15));
            __builder.CloseElement();
        }
        __builder.OpenElement(275, "span");
        __builder.AddAttribute(276, "class", "nlabel");
        __builder.AddAttribute(277, "title", StateTitle(a));
        __builder.AddContent(278, a.Name);
        __builder.CloseElement();
        __builder.AddMarkupContent(279, " ");
        __builder.OpenElement(280, "span");
        __builder.AddAttribute(281, "class", "node-acts");
        __builder.OpenElement(282, "span");
        __builder.AddAttribute(283, "class", DotClass(a));
        __builder.AddAttribute(284, "title", StateTitle(a));
        __builder.CloseElement();
        // Exactly one of Disconnect or Connect is shown, chosen from the live session state;
        // Connect goes through Start, whose try/catch keeps a failing start from escaping the
        // click handler, while Disconnect calls the store directly.
        if (SessionStatus.IsLive(Tc.State(a.Id)))
        {
            __builder.OpenElement(285, "button");
            __builder.AddAttribute(286, "class", "uact");
            __builder.AddAttribute(287, "title", "Disconnect " + a.Name);
            __builder.AddAttribute(288, "aria-label", "Disconnect " + a.Name);
            __builder.AddAttribute(289, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tc.Stop(a.Id)));
            __builder.AddEventStopPropagationAttribute(290, "onclick", true);
            __builder.AddContent(291, Icons.StopCircle(13));
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(292, "button");
            __builder.AddAttribute(293, "class", "uact");
            __builder.AddAttribute(294, "title", "Connect " + a.Name);
            __builder.AddAttribute(295, "aria-label", "Connect " + a.Name);
            __builder.AddAttribute(296, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Start(a.Id)));
            __builder.AddEventStopPropagationAttribute(297, "onclick", true);
            __builder.AddContent(298, Icons.Play(13));
            __builder.CloseElement();
        }
        __builder.OpenElement(299, "button");
        __builder.AddAttribute(300, "class", "uact");
        __builder.AddAttribute(301, "title", "Edit " + a.Name);
        __builder.AddAttribute(302, "aria-label", "Edit " + a.Name);
        // Editing is handed to the parent through OnEdit with the full record.
        __builder.AddAttribute(303, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEdit.InvokeAsync(a)));
        __builder.AddEventStopPropagationAttribute(304, "onclick", true);
        __builder.AddContent(305, Icons.Pencil(13));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        // Child links render only while itaid is in St.ExpandedAccounts; each calls St.OpenTab
        // with a string key that Sel compares with the active tab key to mark the selected node.
        if (exp)
        {
            // Children sit one level deeper than the account and the Trading group's pages two
            // levels deeper: with depth 3, children get indent-4 and trading pages indent-5.
            string indent = "node indent-" + (depth + 1) + " ";
            // Account overview, titled with the account's name.
            __builder.OpenElement(306, "div");
            __builder.AddAttribute(307, "class", indent + Sel($"acct:{itaid}:overview"));
            __builder.AddAttribute(308, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.OpenTab($"acct:{itaid}:overview", "info", a.Name)));
            __builder.AddMarkupContent(309, "<span class=\"chev\"></span>");
            __builder.OpenElement(310, "span");
            __builder.AddAttribute(311, "class", "nicon");
            __builder.AddContent(312, Icons.Info(14));
            __builder.CloseElement();
            __builder.AddMarkupContent(313, "<span class=\"nlabel\">Overview</span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(314, " ");
            // The account's tradable-instrument list, with its cached count.
            __builder.OpenElement(315, "div");
            __builder.AddAttribute(316, "class", indent + Sel($"acct:{itaid}:symbols"));
            __builder.AddAttribute(317, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.OpenTab($"acct:{itaid}:symbols", "dollar", a.Name + " · Symbols")));
            __builder.AddMarkupContent(318, "<span class=\"chev\"></span>");
            __builder.OpenElement(319, "span");
            __builder.AddAttribute(320, "class", "nicon");
            __builder.AddAttribute(321, "style", "color:var(--acc-gold)");
            __builder.AddContent(322, Icons.Dollar(14));
            __builder.CloseElement();
            __builder.AddMarkupContent(323, "<span class=\"nlabel\">Symbols</span> ");
            __builder.OpenElement(324, "span");
            __builder.AddAttribute(325, "class", "badge");
            // A count of zero or less shows a dash instead of a number.
            __builder.AddContent(326, Tc.CatalogCount(a.Id) > 0 ? Fmt.N0(Tc.CatalogCount(a.Id)) : "—");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(327, " ");
            // Live quotes, badged with the subscribed symbol count.
            __builder.OpenElement(328, "div");
            __builder.AddAttribute(329, "class", indent + Sel($"acct:{itaid}:quotes"));
            __builder.AddAttribute(330, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.OpenTab($"acct:{itaid}:quotes", "activity", a.Name + " · Quotes")));
            __builder.AddMarkupContent(331, "<span class=\"chev\"></span>");
            __builder.OpenElement(332, "span");
            __builder.AddAttribute(333, "class", "nicon");
            __builder.AddAttribute(334, "style", "color:var(--live-green)");
            __builder.AddContent(335, Icons.Activity(14));
            __builder.CloseElement();
            __builder.AddMarkupContent(336, "<span class=\"nlabel\">Live Quotes</span> ");
            __builder.OpenElement(337, "span");
            __builder.AddAttribute(338, "class", "badge");
            // The badge turns green only when at least one symbol is subscribed; a null style
            // value leaves the attribute off.
            __builder.AddAttribute(339, "style", Tc.SubscribedCount(a.Id) > 0 ? "color:var(--green)" : null);
            __builder.AddContent(340, Tc.SubscribedCount(a.Id) > 0 ? Fmt.N0(Tc.SubscribedCount(a.Id)) : "—");
            __builder.CloseElement();
            __builder.CloseElement();
            // Order Books sit under Live Quotes, only for adapters that support them.
            if (Tc.SupportsOrderBook(a.Id))
            {
                // A missing adapter for this id counts as zero books, which renders a dash.
                int books = Tc.Adapter(a.Id)?.OrderBooks.Count ?? 0;
                __builder.OpenElement(341, "div");
                __builder.AddAttribute(342, "class", indent + Sel(TreeNodes.Books(itaid)));
                __builder.AddAttribute(343, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.OpenTab(TreeNodes.Books(itaid), "layers", a.Name + " · Order Books")));
                __builder.AddMarkupContent(344, "<span class=\"chev\"></span>");
                __builder.OpenElement(345, "span");
                __builder.AddAttribute(346, "class", "nicon");
                __builder.AddAttribute(347, "style", "color:var(--acc-steel)");
                __builder.AddContent(348, Icons.Layers(13));
                __builder.CloseElement();
                __builder.AddMarkupContent(349, "<span class=\"nlabel\">Order Books</span> ");
                __builder.OpenElement(350, "span");
                __builder.AddAttribute(351, "class", "badge");
                __builder.AddAttribute(352, "style", books > 0 ? "color:var(--green)" : null);
                __builder.AddContent(353, books > 0 ? Fmt.N0(books) : "—");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // Per-account metrics.
            __builder.OpenElement(354, "div");
            __builder.AddAttribute(355, "class", indent + Sel($"acct:{itaid}:metrics"));
            __builder.AddAttribute(356, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.OpenTab($"acct:{itaid}:metrics", "activity", a.Name + " · Metrics")));
            __builder.AddMarkupContent(357, "<span class=\"chev\"></span>");
            __builder.OpenElement(358, "span");
            __builder.AddAttribute(359, "class", "nicon");
            __builder.AddAttribute(360, "style", "color:var(--acc-teal)");
            __builder.AddContent(361, Icons.Activity(13));
            __builder.CloseElement();
            __builder.AddMarkupContent(362, "<span class=\"nlabel\">Metrics</span>");
            __builder.CloseElement();
            // Market History only for adapter types whose feature flags enable OHLCV bars.
            var adapterType = TCAdapterRegistry.GetAdapterType(a.AdapterType);
            // Comparing with true treats a missing adapter type, where the null-conditional yields
            // null, as no Market History.
            if (adapterType?.FeatureFlags.EnabledOHLCVBase == true)
            {
                __builder.OpenElement(363, "div");
                __builder.AddAttribute(364, "class", indent + Sel($"acct:{itaid}:markethistory"));
                __builder.AddAttribute(365, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.OpenTab($"acct:{itaid}:markethistory", "database", a.Name + " · Market History")));
                __builder.AddMarkupContent(366, "<span class=\"chev\"></span>");
                __builder.OpenElement(367, "span");
                __builder.AddAttribute(368, "class", "nicon");
                __builder.AddAttribute(369, "style", "color:var(--acc-teal)");
                __builder.AddContent(370, Icons.Database(13));
                __builder.CloseElement();
                __builder.AddMarkupContent(371, "<span class=\"nlabel\">Market History</span>");
                __builder.CloseElement();
            }
            // The account's own log.
            __builder.OpenElement(372, "div");
            __builder.AddAttribute(373, "class", indent + Sel($"acct:{itaid}:logs"));
            __builder.AddAttribute(374, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.OpenTab($"acct:{itaid}:logs", "scroll", a.Name + " · Logs")));
            __builder.AddMarkupContent(375, "<span class=\"chev\"></span>");
            __builder.OpenElement(376, "span");
            __builder.AddAttribute(377, "class", "nicon");
            __builder.AddContent(378, Icons.Scroll(13));
            __builder.CloseElement();
            __builder.AddMarkupContent(379, "<span class=\"nlabel\">Logs</span>");
            __builder.CloseElement();
            // Trading pages, as far as the adapter type's trading capabilities reach.
            TradingFlags caps = TradingService.CapsFor(a.AdapterType);
            // The Trading group appears only when the adapter type has some trading capability;
            // inside it Positions, New Order and History each need their own flag, while Order
            // Flow is listed whenever the group is expanded.
            if (caps.Any)
            {
                // The Trading group's expansion is stored in AppState under its own node key,
                // separate from the account's expansion in ExpandedAccounts.
                string tkey = TreeNodes.Trading(itaid);
                bool texp = St.IsNodeExpanded(tkey);
                string subIndent = "node indent-" + (depth + 2) + " ";
                __builder.OpenElement(380, "div");
                __builder.AddAttribute(381, "class", "node indent-" + (depth + 1));
                __builder.AddAttribute(382, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.ToggleNode(tkey)));
                __builder.AddContent(383, Disclosure(texp, () => St.ToggleNode(tkey), "Trading"));
                __builder.AddMarkupContent(384, " ");
                __builder.OpenElement(385, "span");
                __builder.AddAttribute(386, "class", "nicon");
                __builder.AddAttribute(387, "style", "color:var(--acc-gold)");
                __builder.AddContent(388, Icons.Ticket(13));
                __builder.CloseElement();
                __builder.AddMarkupContent(389, "<span class=\"nlabel\">Trading</span>");
                __builder.CloseElement();
                if (texp)
                {
                    if (caps.Positions)
                    {
                        __builder.OpenElement(390, "div");
                        __builder.AddAttribute(391, "class", subIndent + Sel(TreeNodes.Positions(itaid)));
                        __builder.AddAttribute(392, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.OpenTab(TreeNodes.Positions(itaid), "list", a.Name + " · Positions")));
                        __builder.AddMarkupContent(393, "<span class=\"chev\"></span>");
                        __builder.OpenElement(394, "span");
                        __builder.AddAttribute(395, "class", "nicon");
                        __builder.AddContent(396, Icons.List(13));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(397, "<span class=\"nlabel\">Positions</span>");
                        __builder.CloseElement();
                    }
                    if (caps.OpenClose)
                    {
                        __builder.OpenElement(398, "div");
                        __builder.AddAttribute(399, "class", subIndent + Sel(TreeNodes.NewOrder(itaid)));
                        __builder.AddAttribute(400, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.OpenTab(TreeNodes.NewOrder(itaid), "plus", a.Name + " · New Order")));
                        __builder.AddMarkupContent(401, "<span class=\"chev\"></span>");
                        __builder.OpenElement(402, "span");
                        __builder.AddAttribute(403, "class", "nicon");
                        __builder.AddContent(404, Icons.Plus(13));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(405, "<span class=\"nlabel\">New Order</span>");
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(406, "div");
                    __builder.AddAttribute(407, "class", subIndent + Sel(TreeNodes.Orders(itaid)));
                    __builder.AddAttribute(408, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.OpenTab(TreeNodes.Orders(itaid), "ticket", a.Name + " · Order Flow")));
                    __builder.AddMarkupContent(409, "<span class=\"chev\"></span>");
                    __builder.OpenElement(410, "span");
                    __builder.AddAttribute(411, "class", "nicon");
                    __builder.AddContent(412, Icons.Ticket(13));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(413, "<span class=\"nlabel\">Order Flow</span>");
                    __builder.CloseElement();
                    if (caps.History)
                    {
                        __builder.OpenElement(414, "div");
                        __builder.AddAttribute(415, "class", subIndent + Sel(TreeNodes.History(itaid)));
                        __builder.AddAttribute(416, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.OpenTab(TreeNodes.History(itaid), "scroll", a.Name + " · History")));
                        __builder.AddMarkupContent(417, "<span class=\"chev\"></span>");
                        __builder.OpenElement(418, "span");
                        __builder.AddAttribute(419, "class", "nicon");
                        __builder.AddContent(420, Icons.Scroll(13));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(421, "<span class=\"nlabel\">History</span>");
                        __builder.CloseElement();
                    }
                }
            }
        }
    };

    /// <summary>
    /// Output order: the MELRORO header, then while it is expanded the symbol-mapping group, the
    /// Trading Accounts branch with folders, top-level accounts and the drop tail, the Metrics link
    /// and the adapter types. The context menu and its scrim are appended last, outside the
    /// expanded block, whenever _menu is set. Sequence numbers 0 to 247 belong to this method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // MELRORO section: symbol mapping, trading accounts, metrics and account types.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "node tcsec");
        // String keys such as melroro and melroro:symbols identify the expansion entries in
        // AppState; these rows toggle through St.ToggleNode without a separate St.Raise call here.
        __builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.ToggleNode("melroro")));
        __builder.AddContent(3, Disclosure(St.IsNodeExpanded("melroro"), () => St.ToggleNode("melroro"), "MELRORO"));
        __builder.AddMarkupContent(4, " ");
        __builder.OpenElement(5, "span");
        __builder.AddAttribute(6, "class", "nicon");
        __builder.AddContent(7, Icons.Book(14));
        __builder.CloseElement();
        __builder.AddMarkupContent(8, " ");
        __builder.AddMarkupContent(9, "<span class=\"nlabel\" style=\"font-weight:600\">MELRORO</span>");
        __builder.CloseElement();
        if (St.IsNodeExpanded("melroro"))
        {
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "class", "node indent-1");
            __builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.ToggleNode("melroro:symbols")));
            __builder.AddContent(13, Disclosure(St.IsNodeExpanded("melroro:symbols"), () => St.ToggleNode("melroro:symbols"), "Symbol Mapping"));
            __builder.AddMarkupContent(14, " ");
            __builder.OpenElement(15, "span");
            __builder.AddAttribute(16, "class", "nicon");
            __builder.AddAttribute(17, "style", "color:var(--acc-purple)");
            __builder.AddContent(18, Icons.Sigma(14));
            __builder.CloseElement();
            __builder.AddMarkupContent(19, " ");
            __builder.AddMarkupContent(20, "<span class=\"nlabel\">Symbols Map</span>");
            __builder.CloseElement();
            if (St.IsNodeExpanded("melroro:symbols"))
            {
                __builder.OpenElement(21, "div");
                __builder.AddAttribute(22, "class", "node indent-2 " + Sel("symbolmap"));
                __builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.OpenTab("symbolmap", "table", "ISMIDs")));
                __builder.AddMarkupContent(24, "<span class=\"chev\"></span>");
                __builder.OpenElement(25, "span");
                __builder.AddAttribute(26, "class", "nicon");
                __builder.AddAttribute(27, "style", "color:var(--acc-purple)");
                __builder.AddContent(28, Icons.Table(14));
                __builder.CloseElement();
                __builder.AddMarkupContent(29, " ");
                __builder.AddMarkupContent(30, "<span class=\"nlabel\">ISMIDs</span>");
                __builder.CloseElement();
                __builder.AddMarkupContent(31, " ");
                __builder.OpenElement(32, "div");
                __builder.AddAttribute(33, "class", "node indent-2 " + Sel("mapplay"));
                __builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.OpenTab("mapplay", "dollar", "Symbol Mapping Playground")));
                __builder.AddMarkupContent(35, "<span class=\"chev\"></span>");
                __builder.OpenElement(36, "span");
                __builder.AddAttribute(37, "class", "nicon");
                __builder.AddAttribute(38, "style", "color:var(--acc-purple)");
                __builder.AddContent(39, Icons.Sigma(14));
                __builder.CloseElement();
                __builder.AddMarkupContent(40, " ");
                __builder.AddMarkupContent(41, "<span class=\"nlabel\">Symbol Mapping Playground</span>");
                __builder.CloseElement();
            }
            // The Trading Accounts branch row is itself a drop target: an account dropped on it
            // moves to the end of the top level, the same as on the tail below.
            __builder.OpenElement(42, "div");
            __builder.AddAttribute(43, "class", "node indent-1 " + DropClass("branch", ""));
            __builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAccountsBranch));
            __builder.AddAttribute(45, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => OpenMenu(e, TreeMenuTarget.Branch, "")));
            __builder.AddEventPreventDefaultAttribute(46, "oncontextmenu", true);
            // OverTopLevel gets kind branch here and tail on the drop tail, so each highlights
            // separately while hovered.
            __builder.AddAttribute(47, "ondragover", EventCallback.Factory.Create<DragEventArgs>(this, e => OverTopLevel(e, "branch")));
            __builder.AddEventPreventDefaultAttribute(48, "ondragover", true);
            __builder.AddAttribute(49, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, () => ClearHover("branch", "")));
            __builder.AddAttribute(50, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, e => DropTopLevel(e)));
            __builder.AddContent(51, Disclosure(St.TcTreeExpanded, ToggleAccountsBranch, "Trading Accounts"));
            __builder.AddMarkupContent(52, " ");
            __builder.OpenElement(53, "span");
            __builder.AddAttribute(54, "class", "nicon");
            __builder.AddContent(55, Icons.Radio(15));
            __builder.CloseElement();
            __builder.AddMarkupContent(56, " ");
            __builder.AddMarkupContent(57, "<span class=\"nlabel\">Trading Accounts</span> ");
            __builder.OpenElement(58, "span");
            __builder.AddAttribute(59, "class", "node-acts");
            __builder.OpenElement(60, "span");
            __builder.AddAttribute(61, "class", "badge");
            // The branch badge shows Tc.Accounts.Count, while folder badges use AccountsIn for
            // their own folder.
            __builder.AddContent(62, Fmt.N0(Tc.Accounts.Count));
            __builder.CloseElement();
            __builder.AddMarkupContent(63, " ");
            __builder.OpenElement(64, "button");
            __builder.AddAttribute(65, "class", "uact");
            __builder.AddAttribute(66, "title", "New folder");
            __builder.AddAttribute(67, "aria-label", "New folder");
            __builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewFolder));
            __builder.AddEventStopPropagationAttribute(69, "onclick", true);
            __builder.AddContent(70, Icons.Folder(13));
            __builder.CloseElement();
            __builder.AddMarkupContent(71, " ");
            __builder.OpenElement(72, "button");
            __builder.AddAttribute(73, "class", "uact");
            __builder.AddAttribute(74, "title", "Add trading account");
            __builder.AddAttribute(75, "aria-label", "Add trading account");
            __builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAdd.InvokeAsync()));
            __builder.AddEventStopPropagationAttribute(77, "onclick", true);
            __builder.AddContent(78, Icons.Plus(13));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            // Folders come first in store order, each followed by its accounts when expanded, then
            // the accounts with no folder; since top-level accounts sit after every folder, the
            // tail gives them a drop target at the bottom.
            if (St.TcTreeExpanded)
            {
                foreach (var folder in Tc.Folders)
                {
                    // fid is copied into a local so each lambda below captures this folder's id.
                    string fid = folder.Id; bool fexp = St.ExpandedTcFolders.Contains(fid);
                    __builder.OpenElement(79, "div");
                    // Folder rows are drag sources and drop targets for both folder and account
                    // drags.
                    __builder.AddAttribute(80, "class", "node indent-2 tcfolder " + DropClass("folder", fid));
                    // tabindex makes the folder focusable so FolderKey receives F2, Delete and
                    // Backspace.
                    __builder.AddAttribute(81, "tabindex", "0");
                    __builder.AddAttribute(82, "draggable", "true");
                    __builder.AddAttribute(83, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => StartDrag(DragKind.Folder, fid)));
                    __builder.AddAttribute(84, "ondragend", EventCallback.Factory.Create<DragEventArgs>(this, EndDrag));
                    __builder.AddAttribute(85, "ondragover", EventCallback.Factory.Create<DragEventArgs>(this, e => OverFolder(e, fid)));
                    __builder.AddEventPreventDefaultAttribute(86, "ondragover", true);
                    __builder.AddAttribute(87, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, () => ClearHover("folder", fid)));
                    __builder.AddAttribute(88, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, e => DropOnFolder(e, fid)));
                    __builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFolder(fid)));
                    __builder.AddAttribute(90, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => OpenMenu(e, TreeMenuTarget.Folder, fid)));
                    __builder.AddEventPreventDefaultAttribute(91, "oncontextmenu", true);
                    __builder.AddAttribute(92, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => FolderKey(e, fid, folder.Name)));
                    __builder.AddContent(93, Disclosure(fexp, () => ToggleFolder(fid), folder.Name));
                    __builder.AddMarkupContent(94, " ");
                    __builder.OpenElement(95, "span");
                    __builder.AddAttribute(96, "class", "nicon");
                    __builder.AddAttribute(97, "style", "color:var(--acc-gold)");
                    __builder.AddContent(98, Icons.Folder(14));
                    __builder.CloseElement();
                    // While this folder is being renamed, its label and count badge are replaced
                    // by the input; only one folder can be in rename at a time because _renameId
                    // holds a single id.
                    if (_renameId == fid)
                    {
                        __builder.OpenElement(99, "span");
                        __builder.AddAttribute(100, "class", "nrename");
                        // Stopping click propagation keeps clicks in the input from reaching the
                        // folder row's onclick.
                        __builder.AddEventStopPropagationAttribute(101, "onclick", true);
                        __builder.OpenElement(102, "input");
                        __builder.AddAttribute(103, "value", _renameText);
                        // oninput updates _renameText on every keystroke, so Enter and blur commit
                        // what was typed.
                        __builder.AddAttribute(104, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _renameText = e.Value?.ToString() ?? ""));
                        __builder.AddAttribute(105, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, RenameKey));
                        __builder.AddAttribute(106, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, CommitRename));
                        __builder.AddAttribute(107, "aria-label", "Folder name");
                        // Captures the input element for the focusRename script call in
                        // OnAfterRenderAsync.
                        __builder.AddElementReferenceCapture(108, value => _renameBox = value);
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.OpenElement(109, "span");
                        __builder.AddAttribute(110, "class", "nlabel");
                        __builder.AddContent(111, folder.Name);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(112, " ");
                        __builder.OpenElement(113, "span");
                        __builder.AddAttribute(114, "class", "badge");
                        __builder.AddContent(115, Fmt.N0(Tc.AccountsIn(fid).Count));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    if (fexp)
                    {
                        // Folder accounts use depth 3 and top-level accounts depth 2, so a
                        // folder's contents indent one level under it.
                        foreach (var a in Tc.AccountsIn(fid)) { __builder.AddContent(116, Row(a, 3)); }
                    }
                }
                foreach (var a in Tc.AccountsIn(null)) { __builder.AddContent(117, Row(a, 2)); }
                // Only account drags get the tail; folders render at one level here and have no
                // top-level target of their own.
                if (_drag == DragKind.Account)
                {
                    // Bottom tail: lets you drop an account onto top-level even when there
                    // are no folders at all (so no folder drop target is available).
                    __builder.OpenElement(118, "div");
                    __builder.AddAttribute(119, "class", "node indent-2 tcdroptail " + DropClass("tail", ""));
                    __builder.AddAttribute(120, "ondragover", EventCallback.Factory.Create<DragEventArgs>(this, e => OverTopLevel(e, "tail")));
                    __builder.AddEventPreventDefaultAttribute(121, "ondragover", true);
                    __builder.AddAttribute(122, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, () => ClearHover("tail", "")));
                    __builder.AddAttribute(123, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, e => DropTopLevel(e)));
                    __builder.AddMarkupContent(124, "<span class=\"chev\"></span>");
                    __builder.AddMarkupContent(125, "<span class=\"nlabel\">drop here for top level</span>");
                    __builder.CloseElement();
                }
                // The empty-state note needs both lists empty; a folder with no accounts still
                // counts as content.
                if (Tc.Accounts.Count == 0 && Tc.Folders.Count == 0)
                {
                    __builder.AddMarkupContent(126, "<div class=\"db-note\">no trading accounts yet</div>");
                }
            }
            __builder.OpenElement(127, "div");
            __builder.AddAttribute(128, "class", "node indent-1 " + Sel("metrics"));
            __builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.OpenTab("metrics", "activity", "Metrics")));
            __builder.AddMarkupContent(130, "<span class=\"chev\"></span> ");
            __builder.OpenElement(131, "span");
            __builder.AddAttribute(132, "class", "nicon");
            __builder.AddAttribute(133, "style", "color:var(--acc-teal)");
            __builder.AddContent(134, Icons.Activity(14));
            __builder.CloseElement();
            __builder.AddMarkupContent(135, " ");
            __builder.AddMarkupContent(136, "<span class=\"nlabel\">Metrics</span>");
            __builder.CloseElement();
            __builder.OpenElement(137, "div");
            __builder.AddAttribute(138, "class", "node indent-1");
            __builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.ToggleNode("melroro:types")));
            __builder.AddContent(140, Disclosure(St.IsNodeExpanded("melroro:types"), () => St.ToggleNode("melroro:types"), "Trading Account Types"));
            __builder.AddMarkupContent(141, " ");
            __builder.OpenElement(142, "span");
            __builder.AddAttribute(143, "class", "nicon");
            __builder.AddContent(144, Icons.List(14));
            __builder.CloseElement();
            __builder.AddMarkupContent(145, " ");
            __builder.AddMarkupContent(146, "<span class=\"nlabel\">Trading Account Types</span> ");
            __builder.OpenElement(147, "span");
            __builder.AddAttribute(148, "class", "node-acts");
            __builder.OpenElement(149, "span");
            __builder.AddAttribute(150, "class", "badge");
            // Adapter types come from a static list on TcAccountStore, independent of which
            // accounts exist.
            __builder.AddContent(151, Fmt.N0(TcAccountStore.AdapterTypes.Count));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            if (St.IsNodeExpanded("melroro:types"))
            {
                foreach (var type in TcAccountStore.AdapterTypes)
                {
                    // The type node's key comes from TreeNodes.Type, and its sub-tabs use DocTab,
                    // SchemaTab and FeaturesTab keys built from the same TypeName.
                    string key = TreeNodes.Type(type.TypeName);
                    // A blank display name falls back to the type name for the label and icon
                    // title; the raw type name stays available as the tooltip.
                    string label = string.IsNullOrWhiteSpace(type.DisplayName) ? type.TypeName : type.DisplayName;
                    __builder.OpenElement(152, "div");
                    __builder.AddAttribute(153, "class", "node indent-2");
                    __builder.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.ToggleNode(key)));
                    __builder.AddContent(155, Disclosure(St.IsNodeExpanded(key), () => St.ToggleNode(key), label));
                    __builder.AddMarkupContent(156, " ");
                    __builder.OpenElement(157, "span");
                    __builder.AddAttribute(158, "class", "tcicon");
                    __builder.OpenComponent<ConnectorIcon>(159);
                    __builder.AddComponentParameter(160, "Type", type);
                    __builder.AddComponentParameter(161, "Size", 20);
                    __builder.AddComponentParameter(162, "Title", label);
                    __builder.CloseComponent();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(163, " ");
                    __builder.OpenElement(164, "span");
                    __builder.AddAttribute(165, "class", "nlabel");
                    __builder.AddAttribute(166, "title", type.TypeName);
                    __builder.AddContent(167, label);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    if (St.IsNodeExpanded(key))
                    {
                        // Documentation, settings schema and feature flags of the adapter type;
                        // Add Account asks for a new account of this type.
                        __builder.OpenElement(168, "div");
                        __builder.AddAttribute(169, "class", "node indent-3 " + Sel(TreeNodes.DocTab(type.TypeName)));
                        __builder.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.OpenTab(TreeNodes.DocTab(type.TypeName), "readme", label + " · Documentation", type.TypeName + " README (MELRORO)")));
                        __builder.AddMarkupContent(171, "<span class=\"chev\"></span>");
                        __builder.OpenElement(172, "span");
                        __builder.AddAttribute(173, "class", "nicon");
                        __builder.AddContent(174, Icons.Book(14));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(175, "<span class=\"nlabel\">Documentation</span>");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(176, " ");
                        __builder.OpenElement(177, "div");
                        __builder.AddAttribute(178, "class", "node indent-3 " + Sel(TreeNodes.SchemaTab(type.TypeName)));
                        __builder.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.OpenTab(TreeNodes.SchemaTab(type.TypeName), "table", label + " · Schema", type.TypeName + " settings schema (MELRORO)")));
                        __builder.AddMarkupContent(180, "<span class=\"chev\"></span>");
                        __builder.OpenElement(181, "span");
                        __builder.AddAttribute(182, "class", "nicon");
                        __builder.AddAttribute(183, "style", "color:var(--acc-purple)");
                        __builder.AddContent(184, Icons.Table(14));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(185, "<span class=\"nlabel\">Schema</span> ");
                        __builder.OpenElement(186, "span");
                        __builder.AddAttribute(187, "class", "badge");
                        __builder.AddContent(188, Fmt.N0(type.Properties.Count));
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(189, " ");
                        __builder.OpenElement(190, "div");
                        __builder.AddAttribute(191, "class", "node indent-3 " + Sel(TreeNodes.FeaturesTab(type.TypeName)));
                        __builder.AddAttribute(192, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.OpenTab(TreeNodes.FeaturesTab(type.TypeName), "info", label + " · Features", type.TypeName + " feature flags (MELRORO)")));
                        __builder.AddMarkupContent(193, "<span class=\"chev\"></span>");
                        __builder.OpenElement(194, "span");
                        __builder.AddAttribute(195, "class", "nicon");
                        __builder.AddAttribute(196, "style", "color:var(--acc-gold)");
                        __builder.AddContent(197, Icons.Star(14));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(198, "<span class=\"nlabel\">Features</span>");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(199, " ");
                        __builder.OpenElement(200, "div");
                        __builder.AddAttribute(201, "class", "node indent-3");
                        // Add Account opens no tab: it sends the type name to the parent through
                        // OnAddFor and carries no Sel class.
                        __builder.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAddFor.InvokeAsync(type.TypeName)));
                        __builder.AddMarkupContent(203, "<span class=\"chev\"></span>");
                        __builder.OpenElement(204, "span");
                        __builder.AddAttribute(205, "class", "nicon");
                        __builder.AddContent(206, Icons.Plus(13));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(207, "<span class=\"nlabel\">Add Account</span>");
                        __builder.CloseElement();
                    }
                }
            }
        }
        if (_menu != null)
        {
            // Click-outside scrim. Right-click anywhere while open closes the menu rather
            // than opening the browser's own.
            var (mx, my) = TreeMenu.Place(_menuX, _menuY, TreeMenu.Height(_menu), St.ViewportWidth, St.ViewportHeight);
            __builder.OpenElement(208, "div");
            __builder.AddAttribute(209, "class", "ctx-scrim");
            __builder.AddAttribute(210, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenu));
            __builder.AddAttribute(211, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenu));
            __builder.AddEventPreventDefaultAttribute(212, "oncontextmenu", true);
            __builder.CloseElement();
            __builder.AddMarkupContent(213, " ");
            __builder.OpenElement(214, "div");
            __builder.AddAttribute(215, "class", "ctx-menu tree-menu");
            __builder.AddAttribute(216, "style", "left:" + mx + "px;top:" + my + "px");
            // In confirm mode the item list is replaced by a note, a Delete entry naming the
            // folder, and Cancel; only the Delete entry reaches ConfirmDeleteFolder.
            if (_confirmDelete)
            {
                __builder.AddMarkupContent(217, "<div class=\"ctx-note\">accounts inside move to the top level</div> ");
                __builder.OpenElement(218, "div");
                __builder.AddAttribute(219, "class", "ctx-item");
                __builder.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteFolder));
                __builder.AddMarkupContent(221, "<span class=\"ctx-chk\"></span>");
                __builder.OpenElement(222, "span");
                __builder.AddAttribute(223, "class", "ctx-lbl");
                __builder.AddAttribute(224, "style", "color:var(--red)");
                __builder.AddMarkupContent(225, "Delete “");
                // FolderName falls back to the raw id when no folder matches.
                __builder.AddContent(226, FolderName(_menuId));
                __builder.AddMarkupContent(227, "”");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(228, " ");
                __builder.OpenElement(229, "div");
                __builder.AddAttribute(230, "class", "ctx-item");
                __builder.AddAttribute(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenu));
                __builder.AddMarkupContent(232, "<span class=\"ctx-chk\"></span>");
                __builder.AddMarkupContent(233, "<span class=\"ctx-lbl\">Cancel</span>");
                __builder.CloseElement();
            }
            else
            {
                foreach (var it in _menu)
                {
                    // item is what the click lambda captures, so each menu row invokes its own
                    // entry.
                    TreeMenuItem item = it;
                    // Separators render a divider and get no click handler.
                    if (item.Separator)
                    {
                        __builder.AddMarkupContent(234, "<div class=\"ctx-sep\"></div>");
                        continue;
                    }
                    __builder.OpenElement(235, "div");
                    // Disabled items still render, with class off, and still get a click handler;
                    // Invoke ignores them by checking Enabled.
                    __builder.AddAttribute(236, "class", "ctx-item " + (item.Enabled ? null : "off"));
                    __builder.AddAttribute(237, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Invoke(item)));
                    __builder.OpenElement(238, "span");
                    __builder.AddAttribute(239, "class", "ctx-chk");
                    // Null content renders nothing, so unchecked items show an empty check column.
                    __builder.AddContent(240, item.Checked ? "✓" : null);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(241, " ");
                    __builder.OpenElement(242, "span");
                    __builder.AddAttribute(243, "class", "ctx-lbl");
                    __builder.AddContent(244, item.Label);
                    __builder.CloseElement();
                    // Key is optional; items without one get no key span.
                    if (item.Key != null)
                    {
                        __builder.OpenElement(245, "span");
                        __builder.AddAttribute(246, "class", "ctx-key");
                        __builder.AddContent(247, item.Key);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Chevron button used by each expandable row: the open class, title, aria-label and
    /// aria-expanded all follow open, and clicks run toggle. Its sequence numbers 422 to 430 are
    /// separate from those of the callers.
    /// </summary>
    private RenderFragment Disclosure(bool open, Action toggle, string label) => __builder2 =>
    {
        __builder2.OpenElement(422, "button");
        __builder2.AddAttribute(423, "class", "chev " + (open ? "open" : null));
        __builder2.AddAttribute(424, "type", "button");
        __builder2.AddAttribute(425, "title", open ? "Collapse " + label : "Expand " + label);
        __builder2.AddAttribute(426, "aria-label", open ? "Collapse " + label : "Expand " + label);
        __builder2.AddAttribute(427, "aria-expanded", open ? "true" : "false");
        __builder2.AddAttribute(428, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => toggle()));
        // Without stopping propagation the row's onclick, which toggles the same state, would also
        // run and the two toggles would cancel out.
        __builder2.AddEventStopPropagationAttribute(429, "onclick", true);
        __builder2.AddContent(430, Icons.Chevron(12));
        __builder2.CloseElement();
    };

    /// <summary>
    /// The branch's expansion is a plain flag on AppState, not a node key.
    /// </summary>
    private void ToggleAccountsBranch() { St.TcTreeExpanded = !St.TcTreeExpanded; St.Raise(); }
    // Clicks while renaming belong to the input, not the row behind it.
    private void ToggleFolder(string id)
    {
        // Checks _renameId rather than the folder id, so while any folder is in rename no folder
        // toggles.
        if (_renameId != null) return;
        // Remove returns false when the id wasn't there, so this pair flips membership: expanded
        // folders collapse, collapsed ones expand.
        if (!St.ExpandedTcFolders.Remove(id)) St.ExpandedTcFolders.Add(id);
        St.Raise();
    }

    private void Start(string id)
    {
        // Used by the Connect button and the menu's connect entry; any exception from starting
        // stays here instead of leaving the event handler.
        try { Tc.Start(id); } catch { /* best-effort */ }
    }

    // Live state dot for the account's session.
    private string DotClass(TCAccountRecord a) => SessionStatus.DotClass(Tc.State(a.Id));

    // Connection state under the name so a reconnect loop is read at a glance, not buried in logs.
    private string StateTitle(TCAccountRecord a) =>
        SessionStatus.Title(a.Name, TcAccountStore.AdapterType(a.AdapterType)?.DisplayName ?? a.AdapterType, Tc.State(a.Id));

    // Highlights the node whose tab is active.
    private string? Sel(string key) => St.ActiveTabKey == key ? "sel" : null;

    private void ToggleAccount(long itaid)
    {
        // Same flip as ToggleFolder, keyed by itaid instead of a folder id.
        if (!St.ExpandedAccounts.Remove(itaid)) St.ExpandedAccounts.Add(itaid);
        St.Raise();
    }

    // ---------- right-click context menu ----------
    private void OpenMenu(MouseEventArgs e, TreeMenuTarget target, string id)
    {
        // A rename in progress is dropped without saving; CommitRename then finds _renameId null
        // if the input's blur follows.
        CancelRename();
        _menuTarget = target; _menuId = id;
        // Client coordinates, not PageX/Y — the menu is position:fixed (viewport-anchored).
        _menuX = e.ClientX; _menuY = e.ClientY;
        // Each opening starts in normal list mode; only the delete entry or FolderKey switches to
        // confirmation.
        _confirmDelete = false;
        // Any target that isn't Branch or Folder is treated as an account.
        _menu = target switch
        {
            TreeMenuTarget.Branch  => TreeMenu.Branch(),
            TreeMenuTarget.Folder  => FolderMenu(id),
            _                      => AccountMenu(id),
        };
    }

    // The folder's position decides whether "Move up"/"Move down" apply.
    private List<TreeMenuItem> FolderMenu(string id)
    {
        // Linear scan for the folder's position; if an id occurred twice the last index would win,
        // and -1 means not found.
        var folders = Tc.Folders;
        int index = -1;
        for (int i = 0; i < folders.Count; i++)
        {
            if (folders[i].Id == id) { index = i; }
        }
        // Tc.RunCounts supplies the two counts used for the folder's Start all and Stop all
        // entries.
        var (starts, stops) = Tc.RunCounts(id);
        // The two flags mark first and last position. With three folders: index 0 passes true,
        // false; index 1 passes false, false; index 2 passes false, true; a missing id passes
        // true, true.
        return TreeMenu.Folder(index <= 0, index < 0 || index == folders.Count - 1, starts, stops);
    }

    private List<TreeMenuItem> AccountMenu(string id)
    {
        var a = Tc.Account(id);
        // The live flag is false when the account is gone, and a?.FolderId is null both for a
        // missing account and for a top-level one.
        return TreeMenu.Account(a != null && SessionStatus.IsLive(Tc.State(id)), Tc.Folders, a?.FolderId);
    }

    /// <summary>
    /// Falls back to the id itself when no folder matches, so callers get a string in every case.
    /// </summary>
    private string FolderName(string id) => Tc.Folders.FirstOrDefault(f => f.Id == id)?.Name ?? id;
    /// <summary>
    /// Closing also resets confirm mode, so the next opening starts with the normal list.
    /// </summary>
    private void CloseMenu() { _menu = null; _confirmDelete = false; }

    // Lets script close the menu.
    [JSInvokable]
    public void CloseMenuFromJs()
    {
        // Returns early when no menu is open, so script calls that change nothing cause no
        // rerender.
        if (_menu == null) { return; }
        CloseMenu();
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Dispatches a menu entry by its Id, reading the target from _menuId as set when the menu
    /// opened. Most entries close the menu first; delete keeps it open and switches to the
    /// confirmation view. Ids not listed here do nothing.
    /// </summary>
    private void Invoke(TreeMenuItem it)
    {
        if (!it.Enabled) return;
        string id = _menuId;
        switch (it.Id)
        {
            case "new-folder":   CloseMenu(); NewFolder(); break;
            case "add-account":  CloseMenu(); OnAdd.InvokeAsync(); break;
            // Start all and Stop all run on the thread pool and are not awaited, so the click
            // returns at once; any result or exception stays with the discarded task.
            case "start-all":    CloseMenu(); _ = Task.Run(() => Tc.StartAll(id)); break;
            case "stop-all":     CloseMenu(); _ = Task.Run(() => Tc.StopAll(id)); break;
            // The menu closes, then the rename edit opens on the folder; focus follows after the
            // next render.
            case "rename":       CloseMenu(); BeginRename(id); break;
            case "up":           CloseMenu(); MoveFolder(id, -1); break;
            case "down":         CloseMenu(); MoveFolder(id, +1); break;
            case "delete":       _confirmDelete = true; break;
            case "connect":      CloseMenu(); Start(id); break;
            case "disconnect":  CloseMenu(); Tc.Stop(id); break;
            case "edit": {
                CloseMenu();
                var acct = Tc.Account(id);
                // The account may be gone by the time Edit is chosen, so a null lookup does
                // nothing.
                if (acct != null) OnEdit.InvokeAsync(acct);
                break;
            }
            case "move":
                CloseMenu();
                // it.Arg holds the destination folder id, or null for the top level; int.MaxValue
                // is the same position value the drop handlers pass for the end of a folder.
                Tc.MoveAccount(id, it.Arg, int.MaxValue);
                // Landing inside a folder while it's collapsed would hide the move entirely.
                if (it.Arg is { } folderId) { St.ExpandedTcFolders.Add(folderId); }
                St.Raise();
                break;
        }
    }

    /// <summary>
    /// Reads _menuId before CloseMenu; the folder is dropped from the expanded set so its id
    /// doesn't linger there, then the store deletes it. The confirmation note says its accounts
    /// move to the top level.
    /// </summary>
    private void ConfirmDeleteFolder()
    {
        string id = _menuId;
        CloseMenu();
        St.ExpandedTcFolders.Remove(id);
        Tc.DeleteFolder(id);
        St.Raise();
    }

    /// <summary>
    /// Moves a folder by delta places from its current index; for example a folder at index 2 with
    /// delta -1 asks ReorderFolder for index 1. An id that isn't found leaves the order unchanged.
    /// </summary>
    private void MoveFolder(string id, int delta)
    {
        var folders = Tc.Folders;
        int index = -1;
        for (int i = 0; i < folders.Count; i++)
        {
            if (folders[i].Id == id) { index = i; }
        }
        if (index >= 0) { Tc.ReorderFolder(id, index + delta); }
    }

    /// <summary>
    /// Creates a folder, expands it and opens its rename edit, so the name can be typed straight
    /// away.
    /// </summary>
    private void NewFolder()
    {
        // Both the header button and the menu's new-folder entry land here; closing an already
        // closed menu only resets the two fields again.
        CloseMenu();
        // The new folder takes a placeholder name and opens its rename edit at once.
        var f = Tc.CreateFolder(UniqueFolderName());
        St.ExpandedTcFolders.Add(f.Id);
        St.Raise();
        BeginRename(f.Id);
    }

    /// <summary>
    /// Picks the first free name, compared case-insensitively: with New Folder and new folder 2
    /// taken it returns New Folder 3. The loop ends because the finite set of names cannot contain
    /// every numbered name.
    /// </summary>
    private string UniqueFolderName()
    {
        var taken = Tc.Folders.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains("New Folder")) { return "New Folder"; }
        for (int n = 2; ; n++)
        {
            string name = $"New Folder {n}";
            if (!taken.Contains(name)) { return name; }
        }
    }

    private void BeginRename(string id)
    {
        _renameId = id;
        // The edit starts from the current name, or from the id when no folder matches.
        _renameText = FolderName(id);
        _focusRename = true;
    }

    /// <summary>
    /// Leaves _renameText as it is; the next BeginRename overwrites it.
    /// </summary>
    private void CancelRename() { _renameId = null; _focusRename = false; }

    /// <summary>
    /// Runs on Enter and on blur. _renameId is cleared before the checks, so the edit closes even
    /// when nothing changes, and a blur that follows Enter, Escape or a menu opening finds null and
    /// returns. A trimmed empty name or one equal to the current name is not sent to the store; for
    /// example " Alpha " on a folder named Alpha saves nothing.
    /// </summary>
    private void CommitRename()
    {
        string? id = _renameId;
        if (id == null) { return; }
        string name = _renameText.Trim();
        _renameId = null;
        if (name.Length == 0 || name == FolderName(id)) { return; }
        Tc.RenameFolder(id, name);
    }

    /// <summary>
    /// Escape drops the edit without saving and Enter commits; other keys only reach oninput.
    /// </summary>
    private void RenameKey(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") { CancelRename(); return; }
        if (e.Key == "Enter") { CommitRename(); }
    }

    // F2 renames, Delete/Backspace asks to delete the folder.
    private void FolderKey(KeyboardEventArgs e, string id, string name)
    {
        // The input sits inside the folder row, so its key presses bubble here; returning while
        // any rename is open keeps Backspace in the input from asking to delete the folder.
        if (_renameId != null) { return; }
        if (e.Key == "F2") { BeginRename(id); return; }
        if (e.Key is "Delete" or "Backspace")
        {
            // A key press has no pointer, so the menu is set up at 0,0 and opens straight into the
            // delete confirmation, skipping the item list.
            _menuTarget = TreeMenuTarget.Folder; _menuId = id; _menuX = 0; _menuY = 0;
            _menu = FolderMenu(id);
            _confirmDelete = true;
        }
    }

    // ---------- drag & drop ----------
    private void StartDrag(DragKind kind, string id)
    {
        // Starting a drag closes the menu and drops any rename, so neither stays open while
        // dragging.
        CloseMenu();
        CancelRename();
        _drag = kind; _dragId = id;
    }
    /// <summary>
    /// Runs at the end of every drop handler as well as on dragend, so drag and hover state are
    /// reset whichever fires.
    /// </summary>
    private void EndDrag() { _drag = DragKind.None; _dragId = ""; ClearHoverAll(); }
    private void ClearHoverAll() { _hoverKind = ""; _hoverId = ""; _hoverMode = DropMode.None; }
    private void ClearHover(string kind, string id)
    {
        // Only clear when leaving the row we're currently hovering.
        if (_hoverKind == kind && _hoverId == id) ClearHoverAll();
    }
    /// <summary>
    /// Rerenders only when kind, id or mode changes; dragover fires repeatedly while the pointer
    /// moves, so repeats with the same values cost nothing.
    /// </summary>
    private void Hover(string kind, string id, DropMode mode)
    {
        if (_hoverKind == kind && _hoverId == id && _hoverMode == mode) return;
        _hoverKind = kind; _hoverId = id; _hoverMode = mode;
        StateHasChanged();   // repaint the drop indicator as the cursor moves row to row
    }
    /// <summary>
    /// Classes for a row during a drag: dragging marks the source row and a drop class marks the
    /// hovered target. Example: dragging account a1 over itself gives mode None, so its class is
    /// "dragging dropno"; a1 not hovered gives "dragging " trimmed to "dragging"; another account
    /// hovered with Before gives "dropbefore". Outside a drag it returns null.
    /// </summary>
    private string? DropClass(string kind, string id)
    {
        if (_drag == DragKind.None) return null;
        bool dragging = (_drag == DragKind.Folder && kind == "folder" && _dragId == id) ||
                        (_drag == DragKind.Account && kind == "account" && _dragId == id);
        string? hover = _hoverKind == kind && _hoverId == id
            ? _hoverMode switch
            {
                DropMode.Into   => "dropinto",
                DropMode.Before => "dropbefore",
                DropMode.After  => "dropafter",
                _               => "dropno",
            }
            : null;
        if (!dragging) return hover;
        return ("dragging " + hover).TrimEnd();
    }

    private void OverFolder(DragEventArgs e, string id)
    {
        // TreeDrag.OnFolder chooses the mode from the drag kind and the pointer's vertical offset
        // within the row; a folder dragged over itself is then forced to None.
        var mode = TreeDrag.OnFolder(_drag, e.OffsetY);
        if (_drag == DragKind.Folder && _dragId == id) mode = DropMode.None;
        Hover("folder", id, mode);
    }
    private void OverAccount(DragEventArgs e, string id)
    {
        // Hovering the dragged account over itself forces None; otherwise TreeDrag.OnAccount
        // decides from the drag kind and offset.
        var mode = (_dragId == id && _drag == DragKind.Account) ? DropMode.None
                 : TreeDrag.OnAccount(_drag, e.OffsetY);
        Hover("account", id, mode);
    }
    /// <summary>
    /// Top-level targets pass an empty id, and the mode comes from the drag kind alone; the event
    /// args are not read.
    /// </summary>
    private void OverTopLevel(DragEventArgs e, string kind) => Hover(kind, "", TreeDrag.OnTopLevel(_drag));

    /// <summary>
    /// Recomputes the mode from the drop event's offset rather than reading _hoverMode.
    /// </summary>
    private void DropOnFolder(DragEventArgs e, string id)
    {
        // A folder dropped before or after another folder reorders the folders.
        var mode = TreeDrag.OnFolder(_drag, e.OffsetY);
        // Any account dropped on a folder moves into it whatever the mode, and the folder is
        // expanded so the moved account stays visible.
        if (_drag == DragKind.Account)
        {
            // Dropping an account onto a folder moves it to the end of that folder.
            Tc.MoveAccount(_dragId, id, int.MaxValue);
            St.ExpandedTcFolders.Add(id);
            St.Raise();
        }
        else if (_drag == DragKind.Folder && _dragId != id &&
                 mode is DropMode.Before or DropMode.After)
        {
            // TreeDrag.IndexFor receives the current folder order, the dragged id, the target id
            // and Before or After, and returns the index handed to ReorderFolder. Folder drops
            // with mode Into or None, or onto the same folder, change nothing.
            var ids = Tc.Folders.Select(f => f.Id).ToList();
            Tc.ReorderFolder(_dragId, TreeDrag.IndexFor(ids, _dragId, id, mode));
        }
        EndDrag();
    }
    private void DropOnAccount(DragEventArgs e, string id)
    {
        // Only account drags onto a different account act here; a folder dropped on an account
        // only ends the drag.
        if (_drag == DragKind.Account && _dragId != id)
        {
            var over = Tc.Account(id);
            if (over != null)
            {
                // Lands beside the account dropped on, in that account's folder.
                var mode = TreeDrag.OnAccount(_drag, e.OffsetY);
                // Ids come from the target's folder, which may differ from the source's, so the
                // dragged account can change folders and land before or after the account under
                // the pointer.
                var ids = Tc.AccountsIn(over.FolderId).Select(a => a.Id).ToList();
                Tc.MoveAccount(_dragId, over.FolderId, TreeDrag.IndexFor(ids, _dragId, id, mode));
                St.Raise();
            }
        }
        EndDrag();
    }
    private void DropTopLevel(DragEventArgs e)
    {
        // Both the branch row and the tail call this; only account drags move, to the end of the
        // top-level list.
        if (_drag == DragKind.Account) { Tc.MoveAccount(_dragId, null, int.MaxValue); St.Raise(); }
        EndDrag();
    }

    /// <summary>
    /// On the first render imports treemenu.js and registers this component with watch; a failure
    /// leaves _mod null. On any render, a pending rename focus is sent to the script once the
    /// module exists.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (first)
        {
            try
            {
                _mod = await Js.InvokeAsync<IJSObjectReference>("import", "./_content/HFTTrader.Ui/treemenu.js");
                // The reference is created only after the import succeeds, and lets script call
                // CloseMenuFromJs on this instance.
                _self = DotNetObjectReference.Create(this);
                await _mod.InvokeVoidAsync("watch", _self);
            }
            catch { /* best-effort: the tree works without the module */ }
        }
        // _focusRename is cleared before the call, so a failed focus is not retried on later
        // renders; while _mod is null the flag stays set and no script focus happens.
        if (_focusRename && _mod != null)
        {
            _focusRename = false;
            try { await _mod.InvokeVoidAsync("focusRename", _renameBox); } catch { /* best-effort */ }
        }
    }

    /// <summary>
    /// Unsubscribes from the store so it stops calling into this component, releases the script
    /// reference and tells the module to unwatch. Dispose is synchronous, so the unwatch task goes
    /// to JsForget.Forget rather than being awaited.
    /// </summary>
    public void Dispose()
    {
        Tc.Changed -= OnChanged;
        _self?.Dispose();
        if (_mod != null) JsForget.Forget(_mod.InvokeVoidAsync("unwatch"));
    }
}
