/*
 * A themed dropdown that renders a trigger button and, while open, a full-screen scrim plus a
 * listbox of Items. Open estimates the list height and asks the hftPop JS helper for the listbox's
 * position style. It also registers a .NET reference so JS can call ClosePopover, and sets a flag
 * that OnAfterRenderAsync uses to move focus into the list. Keyboard handlers move the highlighted
 * index or pick an item, which closes the list and raises ValueChanged. Close and DisposeAsync
 * unregister from JS, and every JS call swallows failures.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace HFTTrader.Ui;

/// <summary>
/// Themed select. Replaces native `select`, whose popup the OS paints: white
/// with a "✓" column, no scrollbar, and the item hover ignores our tokens.
///
/// The listbox uses the same context-menu popover styling the nav already uses
/// (.ctx-menu), and is positioned by JS (hftPop) at open time.
/// </summary>
public class Dropdown : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Pixel sizes used only to estimate listbox height. For example, 5 items with one separator
    /// give 10 + 5*26 + 9 = 149, while 20 items give 530, which is clamped to 420.
    /// </summary>
    private const int ItemPx = 26, SepPx = 9, PadPx = 10, MaxPx = 420;

    [Inject] private IJSRuntime Js { get; set; } = default!;

    [Parameter, EditorRequired]
    public IReadOnlyList<Item> Items { get; set; } = Array.Empty<Item>();

    /// <summary>The selected item's Value. `bind-Value` gives two-way binding.</summary>
    [Parameter] public string Value { get; set; } = "";

    [Parameter] public EventCallback<string> ValueChanged { get; set; }

    [Parameter] public string? Class { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public string Placeholder { get; set; } = "—";

    /// <summary>
    /// Value + Label are what callers read, what the listbox renders, and what
    /// the search-as-you-type loop compares (Label.TrimStart('＋', ' ', '—')).
    /// SeparatorBefore draws the rule above an item and costs 9 px inside that
    /// 420 px clamp.
    /// </summary>
    public sealed record Item(string Value, string Label, bool SeparatorBefore = false);

    /// <summary>
    /// Takes the first item whose Value matches, so duplicates resolve to the earliest one; when
    /// nothing matches, the button shows Placeholder.
    /// </summary>
    private Item? Current => Items.FirstOrDefault(i => i.Value == Value);

    private ElementReference _btn;
    private bool _open;
    /// <summary>
    /// One-shot flag set by Open and cleared in OnAfterRenderAsync, so focus moves only after the
    /// listbox exists in the rendered DOM.
    /// </summary>
    private bool _focusMenu;
    /// <summary>
    /// Index into Items of the highlighted option; it drives the "act" class and is what Enter or
    /// Space picks.
    /// </summary>
    private int _active;
    /// <summary>
    /// Inline style returned by JS for the listbox; it stays empty if that call throws.
    /// </summary>
    private string _pos = "";
    /// <summary>
    /// Created on first open, reused on later opens, and disposed in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<Dropdown>? _ref;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "dd-btn " + Class);
        builder.AddAttribute(3, "title", Title);
        builder.AddAttribute(4, "disabled", Disabled);
        builder.AddAttribute(5, "aria-haspopup", "listbox");
        builder.AddAttribute(6, "aria-expanded", _open ? "true" : "false");
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnTriggerKey));
        builder.AddElementReferenceCapture(9, r => _btn = r);
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "dd-lbl");
        builder.AddContent(12, Current?.Label ?? Placeholder);
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n    ");
        builder.AddMarkupContent(14, "<span class=\"cx\">▾</span>");
        builder.CloseElement();

        // When closed, only the button is rendered.
        if (!_open) return;

        // The scrim closes the list on a left or right click and refocuses the button; the context
        // menu's default is suppressed.
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "ctx-scrim");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Close(true)));
        builder.AddEventStopPropagationAttribute(18, "onclick", true);
        builder.AddAttribute(19, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, () => Close(true)));
        builder.AddEventPreventDefaultAttribute(20, "oncontextmenu", true);
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n    ");

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "ctx-menu tree-menu dd-menu");
        builder.AddAttribute(24, "style", _pos);
        builder.AddAttribute(25, "role", "listbox");
        builder.AddAttribute(26, "tabindex", "-1");
        builder.AddAttribute(27, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnMenuKey));
        // Default key handling is suppressed for every key on the list, so arrows and Space don't
        // scroll the page.
        builder.AddEventPreventDefaultAttribute(28, "onkeydown", true);
        builder.AddEventStopPropagationAttribute(29, "onclick", true);
        for (var n = 0; n < Items.Count; n++)
        {
            var item = Items[n];
            // Copies the loop variable: the lambdas below would otherwise all share n and see
            // Items.Count by the time they run.
            var idx = n;
            if (item.SeparatorBefore)
                builder.AddMarkupContent(30, "<div class=\"ctx-sep\"></div>");

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "ctx-item " + (idx == _active ? "act" : null));
            builder.AddAttribute(33, "role", "option");
            builder.AddAttribute(34, "aria-selected", item.Value == Value ? "true" : "false");
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(idx)));
            builder.AddAttribute(36, "onmousemove", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _active = idx; }));
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "ctx-chk");
            builder.AddContent(39, item.Value == Value ? "✓" : null);
            builder.CloseElement();
            builder.AddMarkupContent(40, "\n                ");
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "ctx-lbl");
            builder.AddContent(43, item.Label);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private async Task Toggle() { if (_open) await Close(true); else await Open(); }

    private async Task Open()
    {
        // Refusing to open with no items means the index and modulo arithmetic in OnMenuKey starts
        // with at least one item.
        if (Disabled || Items.Count == 0) return;

        int height = Math.Min(MaxPx, PadPx + Items.Count * ItemPx
                                    + Items.Count(i => i.SeparatorBefore) * SepPx);
        try { _pos = await Js.InvokeAsync<string>("hftPop.anchorFor", _btn, height); }
        catch { _pos = ""; }

        // FindIndex gives -1 when Value matches no item, and Math.Max turns that into 0, so the
        // first item is highlighted.
        _active = Math.Max(0, Items.ToList().FindIndex(i => i.Value == Value));
        _open = true;
        _focusMenu = true;

        _ref ??= DotNetObjectReference.Create(this);
        // Passes the reference so JS can call back into ClosePopover.
        try { await Js.InvokeVoidAsync("hftPop.watch", _ref); } catch { }
        StateHasChanged();
    }

    [JSInvokable]
    public Task ClosePopover() => InvokeAsync(() => Close(true));

    private async Task Close(bool refocus)
    {
        // The early return makes a second close, such as a scrim click followed by a JS callback,
        // do nothing.
        if (!_open) return;
        _open = false;
        try { await Js.InvokeVoidAsync("hftPop.unwatch"); } catch { }
        StateHasChanged();
        if (refocus) try { await _btn.FocusAsync(); } catch { }
    }

    private async Task Pick(int idx)
    {
        var next = Items[idx].Value;
        await Close(true);
        // The list closes first; ValueChanged fires only when the choice differs, so re-picking
        // the current item just closes.
        if (next != Value) await ValueChanged.InvokeAsync(next);
    }

    private async Task OnTriggerKey(KeyboardEventArgs e)
    {
        // Opens on either arrow key, and only while closed.
        if (!_open && e.Key is "ArrowDown" or "ArrowUp")
            await Open();
    }

    private async Task OnMenuKey(KeyboardEventArgs e)
    {
        switch (e.Key)
        {
            // Arrow movement is clamped at both ends rather than wrapping.
            case "ArrowDown": _active = Math.Min(Items.Count - 1, _active + 1); break;
            case "ArrowUp":   _active = Math.Max(0, _active - 1); break;
            case "Home":      _active = 0; break;
            case "End":       _active = Items.Count - 1; break;
            case "Enter":
            case " ":         await Pick(_active); return;
            case "Tab":
            case "Escape":    await Close(true); return;
            default:
                // Type-ahead handles only single-character keys. The scan starts after the active
                // item and wraps, so with 4 items and active 2 it checks 3, 0, 1, 2. The current
                // item is checked last, so repeating a key cycles through the matches.
                if (e.Key.Length != 1) break;
                for (var k = 1; k <= Items.Count; k++)
                {
                    var n = (_active + k) % Items.Count;
                    if (Items[n].Label.TrimStart('＋', ' ', '—')
                                      .StartsWith(e.Key, StringComparison.OrdinalIgnoreCase))
                    { _active = n; break; }
                }
                break;
        }
        // Only movement and type-ahead keys reach this point; pick and close keys return earlier.
        try { await Js.InvokeVoidAsync("hftPop.scrollActive"); } catch { }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_open && _focusMenu)
        {
            _focusMenu = false;
            try { await Js.InvokeVoidAsync("hftPop.focusList"); } catch { }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // JS is unwatched only while open, because Close already unwatched otherwise.
        if (_open) { try { await Js.InvokeVoidAsync("hftPop.unwatch"); } catch { } }
        _ref?.Dispose();
    }
}
