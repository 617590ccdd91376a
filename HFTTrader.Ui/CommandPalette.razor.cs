/*
 * Renders a keyboard-driven command palette overlay and a separate hotkey cheat-sheet overlay,
 * shown by the _open and _cheat flags. On first render it imports a JavaScript module and passes
 * it a .NET object reference, and key presses come back through OnKey, which toggles, navigates,
 * runs or closes. The command list is rebuilt from account and focus state on every render and key
 * press, then narrowed by the typed query. The selection is an index into that filtered list.
 * Running a command closes the palette first and then awaits the command's delegate, which changes
 * the shared AppState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HFTTrader.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace HFTTrader.Ui;

/// <summary>
/// A command palette: switch accounts, open views, and the rest.
///
/// Opened with Ctrl+K (or Cmd+K) from anywhere, navigated with ↑↓ ↵ Esc and `?` for the
/// hotkey cheat-sheet.
///
/// The global key listener lives in a JavaScript module that calls back into <see cref="OnKey"/>.
/// </summary>
public class CommandPalette : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AppState St { get; set; } = null!;
    /// <summary>
    /// Supplies the account list, display names and order-book support that BuildCommands turns
    /// into commands.
    /// </summary>
    [Inject] private HFTTrader.Core.Services.TcAccountStore Tc { get; set; } = null!;

    /// <summary>
    /// Text is rendered as raw markup, so its &lt;b&gt; tags show as bold. Cls is appended to the
    /// key cap's class and is empty in every row, which gives "kc ".
    /// </summary>
    private static readonly (string Key, string Cls, string Text)[] CheatRows =
    {
        ("⌘K", "", "<b>Command</b> palette"),
        ("?", "", "<b>Help</b> — this cheat-sheet"),
        ("↑ ↓", "", "<b>Move</b> selection in palette"),
        ("↵", "", "<b>Run</b> highlighted command"),
    };

    private bool _open;
    /// <summary>
    /// Toggle clears this when it opens the palette, and the cheat command sets it after Run has
    /// closed the palette, so the cheat-sheet replaces the palette rather than stacking on it.
    /// </summary>
    private bool _cheat;
    private string _query = "";
    /// <summary>
    /// Index into the current Filtered() result. It is reset to 0 on open and on every keystroke
    /// because the list it points into changes.
    /// </summary>
    private int _sel;
    private ElementReference _input;
    /// <summary>
    /// Keeps this component reachable from JavaScript for the key callbacks. It is created on first
    /// render and disposed in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<CommandPalette>? _ref;
    /// <summary>
    /// Stays null until the first render's import finishes, so every caller checks it before use.
    /// </summary>
    private IJSObjectReference? _mod;
    /// <summary>
    /// Set by Toggle because the input does not exist until the palette has rendered.
    /// OnAfterRenderAsync consumes it.
    /// </summary>
    private bool _pendingFocus;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_open)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pal-overlay");
            // A click on the backdrop closes the palette.
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "pal");
            // Stops clicks inside the panel from bubbling to the backdrop's close handler.
            builder.AddEventStopPropagationAttribute(5, "onclick", true);

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "pal-in");
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "mag");
            builder.AddContent(10, Icons.Search(15, null));
            builder.CloseElement();
            builder.AddMarkupContent(11, "\n                ");
            builder.OpenElement(12, "input");
            builder.AddAttribute(13, "class", "pal-input");
            builder.AddAttribute(14, "placeholder", "Type a command, symbol or account…");
            builder.AddAttribute(15, "spellcheck", "false");
            builder.AddAttribute(16, "autocomplete", "off");
            // The value is bound one way. OnInput writes _query back, and an EventCallback bound
            // to this component re-renders it after the handler, so the list refreshes without an
            // explicit StateHasChanged.
            builder.AddAttribute(17, "value", _query);
            builder.AddAttribute(18, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
            builder.AddElementReferenceCapture(19, r => _input = r);
            builder.CloseElement();
            builder.AddMarkupContent(20, "\n                ");
            builder.AddMarkupContent(21, "<span class=\"pal-esc\">ESC</span>");
            builder.CloseElement();

            var list = Filtered();
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "pal-list");
            string? group = null;
            var index = 0;
            foreach (var c in list)
            {
                // A header is emitted whenever the group differs from the previous row's group.
                // BuildCommands adds all Accounts entries before all Views entries, and filtering
                // keeps that order, so each group gets one header.
                if (c.Group != group)
                {
                    group = c.Group;
                    builder.OpenElement(24, "div");
                    builder.AddAttribute(25, "class", "pal-grp");
                    builder.AddContent(26, c.Group);
                    builder.CloseElement();
                }
                // Copies the counter so each row's lambda captures its own position instead of the
                // counter's final value.
                var idx = index;
                builder.OpenElement(27, "div");
                // Unselected rows get "pal-row " with an empty suffix.
                builder.AddAttribute(28, "class", "pal-row " + (idx == _sel ? "act" : null));
                builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Run(c)));
                // Hovering moves the keyboard selection, so a later Enter runs the hovered row.
                builder.AddAttribute(30, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _sel = idx; }));
                builder.OpenElement(31, "span");
                builder.AddAttribute(32, "class", "pic");
                builder.AddContent(33, c.Icon);
                builder.CloseElement();
                builder.AddMarkupContent(34, "\n                        ");
                builder.OpenElement(35, "span");
                builder.AddAttribute(36, "class", "plab");
                builder.AddContent(37, c.Label);
                builder.OpenElement(38, "small");
                builder.AddContent(39, c.Sublabel);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(40, "\n                        ");
                builder.OpenElement(41, "span");
                builder.AddAttribute(42, "class", "pkey");
                builder.AddContent(43, c.Shortcut);
                builder.CloseElement();
                builder.CloseElement();
                index++;
            }
            if (list.Count == 0)
                builder.AddMarkupContent(44, "<div class=\"pal-none\">No matching command</div>");
            builder.CloseElement();

            builder.AddMarkupContent(45, "\n            ");
            builder.AddMarkupContent(46, "<div class=\"pal-foot\"><span><b>↑↓</b> navigate</span><span><b>↵</b> run</span><span><b>Esc</b> close</span><span><b>?</b> cheat-sheet</span></div>");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_cheat)
        {
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "pal-overlay");
            // A click on the backdrop hides the cheat-sheet.
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _cheat = false; }));
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "pal pal-cheat");
            builder.AddEventStopPropagationAttribute(52, "onclick", true);

            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "pal-in");
            builder.OpenElement(55, "span");
            builder.AddAttribute(56, "class", "mag");
            builder.AddContent(57, Icons.Search(15, null));
            builder.CloseElement();
            builder.AddMarkupContent(58, "<span class=\"pal-cheat-t\">Hotkey cheat-sheet</span>");
            builder.AddMarkupContent(59, "<span class=\"pal-esc\">ESC</span>");
            builder.CloseElement();

            builder.AddMarkupContent(60, "\n            ");
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "cheat");
            foreach (var (key, cls, text) in CheatRows)
            {
                builder.OpenElement(63, "div");
                builder.AddAttribute(64, "class", "cq");
                builder.OpenElement(65, "span");
                builder.AddAttribute(66, "class", "kc " + cls);
                builder.AddContent(67, key);
                builder.CloseElement();
                builder.OpenElement(68, "span");
                builder.AddAttribute(69, "class", "cl");
                // Wrapped in MarkupString so the bold tags in the static table render as HTML.
                builder.AddContent(70, new MarkupString(text));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _ref = DotNetObjectReference.Create(this);
            // Loads the key-listener module once, then hands it the object reference it calls back
            // into.
            _mod = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/HFTTrader.Ui/palette.js");
            await _mod.InvokeVoidAsync("init", _ref);
        }
        // Focusing has to wait until after a render, when the input element exists. Any failure to
        // focus is ignored.
        if (_pendingFocus)
        {
            _pendingFocus = false;
            try { await _input.FocusAsync(); }
            catch { }
        }
    }

    /// <summary>
    /// Synchronous, so the module is told the palette closed without awaiting that call. The
    /// re-render is scheduled through InvokeAsync so Close works both from UI events and from the
    /// JS-invoked OnKey.
    /// </summary>
    private void Close()
    {
        _open = false;
        if (_mod != null) JsForget.Forget(_mod.InvokeVoidAsync("setPaletteOpen", false));
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Checks run in order. Ctrl/Cmd+K toggles in any state. While the palette is open, only
    /// Escape, the arrows and Enter act, and other keys return without a re-render. While the
    /// cheat-sheet is open, only Escape acts. Otherwise "?" opens the cheat-sheet.
    /// </summary>
    [JSInvokable]
    public async Task OnKey(string key, bool ctrl, bool meta, bool alt, bool shift, bool editable)
    {
        // Ctrl+K toggles the palette from anywhere.
        if ((ctrl || meta) && string.Equals(key, "k", StringComparison.OrdinalIgnoreCase))
        {
            await Toggle();
            return;
        }
        if (_open)
        {
            switch (key)
            {
                case "Escape": Close(); break;
                // Move re-renders on its own, so this switch does not need to.
                case "ArrowDown": Move(1); break;
                case "ArrowUp": Move(-1); break;
                case "Enter": await RunSelected(); break;
                default: return;
            }
            return;
        }
        if (_cheat)
        {
            if (key == "Escape") { _cheat = false; await InvokeAsync(StateHasChanged); }
            return;
        }
        if (key == "?") { _cheat = true; await InvokeAsync(StateHasChanged); }
    }

    /// <summary>
    /// Opening resets the query and selection, hides the cheat-sheet and asks for input focus after
    /// the next render. A second call closes the palette.
    /// </summary>
    private async Task Toggle()
    {
        if (_open) { Close(); return; }
        _open = true; _cheat = false; _query = ""; _sel = 0; _pendingFocus = true;
        if (_mod is not null) await _mod.InvokeVoidAsync("setPaletteOpen", true);
        await InvokeAsync(StateHasChanged);
    }

    private void OnInput(ChangeEventArgs e)
    {
        _query = e.Value?.ToString() ?? "";
        _sel = 0;
    }

    private void Move(int d)
    {
        // Uses the filtered count, so arrows cycle only through visible rows. With no rows,
        // nothing changes.
        var count = Filtered().Count;
        if (count == 0) return;
        // Wraps in both directions. C#'s % keeps the dividend's sign, so count is added before the
        // second modulo. For count 5 and _sel 0, d = -1 gives (-1 + 5) % 5 = 4. For _sel 4, d = 1
        // gives 0.
        _sel = ((_sel + d) % count + count) % count;
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task RunSelected()
    {
        var list = Filtered();
        // The bounds check covers an empty list and any stale index.
        if (_sel >= 0 && _sel < list.Count) await Run(list[_sel]);
    }

    private async Task Run(Command c)
    {
        // Closes first so the palette hides even when the command throws. Exceptions from the
        // command are swallowed.
        Close();
        try { await c.Run(); }
        catch { }
    }

    // --------------------------------------------------------------------- commands

    private List<Command> BuildCommands()
    {
        // Builds one Accounts entry per account, then the Views entries. Focus-dependent views
        // come first, then Overview, Settings and the cheat-sheet.
        var list = new List<Command>();
        var acctId = St.FocusAccountId;

        foreach (var a in Tc.Accounts)
        {
            var aid = HFTTrader.Core.Services.TcAccountStore.Itaid(a);
            // Falls back to the raw adapter-type string when the type lookup returns null.
            var type = HFTTrader.Core.Services.TcAccountStore.AdapterType(a.AdapterType)?.DisplayName ?? a.AdapterType;
            list.Add(new Command($"acct.{aid}", "Accounts", $"Switch account: {a.Name}", type,
                "▦", "↵", () => SwitchAccount(aid)));
        }
        // The per-account views appear only when a focus account is set, meaning a nonzero id.
        // Their tab keys embed that id; for example, id 42 gives "acct:42:quotes".
        if (acctId != 0)
        {
            var name = Tc.NameOf(acctId);
            list.Add(new Command("view.quotes", "Views", "Open Live Quotes", "view", "▤", "↵", () => OpenView($"acct:{acctId}:quotes", "activity", $"{name} · Quotes")));
            list.Add(new Command("view.symbols", "Views", "Open Symbols", "view", "▨", "↵", () => OpenView($"acct:{acctId}:symbols", "dollar", $"{name} · Symbols")));
            var ar = Tc.ByItaid(acctId);
            // Order Books is offered only when the account record is found and the store reports
            // order-book support for it.
            if (ar != null && Tc.SupportsOrderBook(ar.Id))
                list.Add(new Command("view.books", "Views", "Open Order Books", "view", "▤", "↵", () => OpenView(TreeNodes.Books(acctId), "layers", $"{name} · Order Books")));
        }
        list.Add(new Command("view.overview", "Views", "Open Overview", "view", "▦", "↵", () => OpenView("overview", "grid", "Overview")));
        list.Add(new Command("view.settings", "Views", "Open Settings", "view", "⚙", "↵", () => OpenView("settings", "gear", "Settings")));
        list.Add(new Command("view.cheat", "Views", "Show cheat-sheet", "every keyboard shortcut", "?", "?", () => { _cheat = true; return InvokeAsync(StateHasChanged); }));
        return list;
    }

    /// <summary>
    /// An empty or blank query returns every command. Otherwise the query is split on spaces, and
    /// every term must occur, case-insensitively, somewhere in the label, sublabel or group. For
    /// example, "open sym" matches "Open Symbols" because both "open" and "sym" are substrings.
    /// </summary>
    private List<Command> Filtered()
    {
        var all = BuildCommands();
        var q = _query.Trim();
        if (q.Length == 0) return all;
        var parts = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return all.Where(c =>
        {
            var hay = (c.Label + " " + c.Sublabel + " " + c.Group).ToLowerInvariant();
            return parts.All(p => hay.Contains(p.ToLowerInvariant()));
        }).ToList();
    }

    private Task SwitchAccount(long id)
    {
        // Later BuildCommands calls read this id, so the per-account views then follow the new
        // account.
        St.FocusAccountId = id;
        St.Raise();
        return Task.CompletedTask;
    }

    /// <summary>Opens a dock view as a tab.</summary>
    private Task OpenView(string key, string icon, string title)
    {
        St.OpenTab(key, icon, title, "");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Asks the module to dispose, then releases the module reference. JS errors are swallowed so
    /// that the object reference is still disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_mod != null)
            {
                await _mod.InvokeVoidAsync("dispose");
                await _mod.DisposeAsync();
            }
        }
        catch { }
        _ref?.Dispose();
    }
}
