/*
 * Renders one symbol's order-book tab for one account: a header with the symbol, the account name,
 * the connector name and a live/offline marker, above a DepthLadder child that starts at ten
 * levels. The header is rebuilt on every render from the injected TcAccountStore, and a render is
 * requested whenever the store raises Changed. The handler is attached in OnInitialized and
 * detached in Dispose, so the store stops calling back once the tab is removed.
 */
using HFTTrader.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MELRORO;

namespace HFTTrader.Ui.Views;

// The ladder tab. A thin shell on the reusable DepthLadder component: one symbol's book for one
// account, starting with ten levels. Opened via TreeNodes.BookTab.
public class OrderBookView : ComponentBase, IDisposable
{
    /// <summary>
    /// Looked up with ByItaid on each render; the header then uses the returned account's own Id
    /// for state and connector lookups.
    /// </summary>
    [Parameter] public long AccountId { get; set; }
    [Parameter] public string SymbolKey { get; set; } = "";
    [Inject] private TcAccountStore Tc { get; set; } = null!;

    protected override void OnInitialized() => Tc.Changed += OnChanged;
    /// <summary>
    /// InvokeAsync puts StateHasChanged on the component's dispatcher, so this works whichever
    /// thread raises Changed.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);
    public void Dispose() => Tc.Changed -= OnChanged;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
#pragma warning disable 219, 414
        // account is null when ByItaid finds no match; every use below is guarded, so the name
        // shows "?", the connector shows "—" and live is false.
        var account = Tc.ByItaid(AccountId);
        bool live = account is not null && SessionStatus.IsLive(Tc.State(account.Id));
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "content flush");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "tk-view ob-ladder-view");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "tk-head");
        __builder.OpenElement(6, "span");
        __builder.AddAttribute(7, "class", "tk-name");
        __builder.AddContent(8, SymbolKey);
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\n            ");
        __builder.OpenElement(10, "span");
        __builder.AddAttribute(11, "class", "tk-sub");
        __builder.AddMarkupContent(12, "ORDER BOOK · ");
        __builder.AddContent(13, (account?.Name ?? "?").ToUpperInvariant());
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(14, "\n        ");
        __builder.OpenElement(15, "div");
        __builder.AddAttribute(16, "class", "tk-meta");
        __builder.OpenElement(17, "span");
        __builder.OpenElement(18, "span");
        // Gives "tk-fdot on" when live; otherwise null is appended, leaving "tk-fdot ".
        __builder.AddAttribute(19, "class", "tk-fdot " + ((live) ? "on" : null));
        __builder.CloseElement();
        __builder.OpenElement(20, "span");
        __builder.AddAttribute(21, "class", "tk-fname");
        // Uses the adapter type's DisplayName, falling back to the raw AdapterType string when the
        // lookup or its name is null.
        __builder.AddContent(22, account is null ? "—" : TcAccountStore.AdapterType(account.AdapterType)?.DisplayName ?? account.AdapterType);
        __builder.CloseElement();
        __builder.CloseElement();
        if (live)
            __builder.AddMarkupContent(23, "<span class=\"tk-live\">● LIVE</span>");
        else
            __builder.AddMarkupContent(24, "<span>○ OFFLINE</span>");
        __builder.AddMarkupContent(25, "<span class=\"tk-rate\" title=\"MELRORO aggregates each side by price, best first, and keeps the best levels only\">LOTS · AGGREGATED BY PRICE</span>");
        __builder.CloseElement();
        __builder.AddMarkupContent(26, "\n        ");
        __builder.OpenElement(27, "div");
        __builder.AddAttribute(28, "class", "ob-ladder-scroll");
        // The ladder gets the same AccountId and SymbolKey parameters as this view, not the
        // resolved account, plus a starting depth of ten levels.
        __builder.OpenComponent<DepthLadder>(29);
        __builder.AddComponentParameter(30, "AccountId", AccountId);
        __builder.AddComponentParameter(31, "SymbolKey", SymbolKey);
        __builder.AddComponentParameter(32, "InitialLevels", 10);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
#pragma warning restore 219, 414
    }
}
