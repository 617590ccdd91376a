/*
 * Drives CommandPalette with keys passed directly to its OnKey handler, plus typed input. Ctrl+K
 * opens the palette. The test first switches the focus account, then opens each view by its search
 * text, checking the AppState tab key every time. Last, it opens the cheat sheet with "?" and
 * closes it with Escape.
 */
using Bunit;
using HFTTrader.Tests.Core;
using HFTTrader.Ui;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace HFTTrader.Tests.Ui;

[Collection("Core")]
public class PaletteTests
{
    /// <summary>A key as palette.js reports it from the page's keydown listener.</summary>
    static void Key(IRenderedComponent<CommandPalette> cut, string key, bool ctrl = false) =>
        cut.InvokeAsync(() => cut.Instance.OnKey(key, ctrl, false, false, false, false)).GetAwaiter().GetResult();

    [Fact]
    public void CtrlKSwitchesAccountOpensItsViewsAndQuestionMarkShowsTheCheatSheet()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var itaid = h.StartSimulation().InternalTradingAccountId;
        var st = ctx.Services.GetRequiredService<AppState>();
        var cut = ctx.Render<CommandPalette>();

        // With the palette just opened and no text typed, the account switch is listed and the
        // view commands are not.
        Key(cut, "k", ctrl: true);
        Assert.Contains("Switch account: sim", cut.Find(".pal-list").TextContent);
        Assert.DoesNotContain("Open Live Quotes", cut.Markup);
        // Enter runs the first entry, which focuses the account and closes the palette.
        Key(cut, "Enter");
        Assert.Equal(itaid, st.FocusAccountId);
        Assert.Empty(cut.FindAll(".pal"));

        // Each pair is a search text and the tab key it must open. Account views use the form
        // "acct:<id>:<view>", while Overview and Settings keys carry no account.
        foreach (var (query, tab) in new[] { ("quotes", $"acct:{itaid}:quotes"), ("symbols", $"acct:{itaid}:symbols"),
                     ("order books", $"acct:{itaid}:books"), ("overview", "overview"), ("settings", "settings") })
        {
            // The palette has to be opened again for every command, because running one closes it.
            Key(cut, "k", ctrl: true);
            cut.InvokeAsync(() => cut.Find(".pal-input").Input(query)).GetAwaiter().GetResult();
            Key(cut, "Enter");
            Assert.Equal(tab, st.ActiveTabKey);
        }

        // "?" opens the cheat sheet and Escape closes it.
        Key(cut, "?");
        Assert.Contains("Hotkey cheat-sheet", cut.Markup);
        Key(cut, "Escape");
        Assert.DoesNotContain("Hotkey cheat-sheet", cut.Markup);
    }
}
