/*
 * Tests SymbolsView, QuotesView, OrderBooksView and OrderBookView against a started Simulation
 * with 18 symbols. View renders any of them with the account id. Stored reads the symbol straight
 * from the store, so every UI action is checked where it lands, not only on screen. Clicks go
 * through Do on the renderer's thread because these views re-render on their own beat.
 */
using AngleSharp.Dom;
using Bunit;
using HFTTrader.Core.Services;
using HFTTrader.Tests.Core;
using HFTTrader.Ui;
using HFTTrader.Ui.Views;
using MELRORO;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace HFTTrader.Tests.Ui;

/// <summary>An account's Symbols, Live Quotes and Order Books screens on a started Simulation.</summary>
[Collection("Core")]
public class SymbolsQuotesTests
{
    /// <summary>
    /// Upper bound for waits on ticks, subscriptions and catalog reloads.
    /// </summary>
    static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Sets the parameter by name, cast to long, so one helper serves each of these views.
    /// </summary>
    static IRenderedComponent<T> View<T>(BunitContext ctx, TCAccountRecord rec) where T : IComponent =>
        ctx.Render<T>(p => p.TryAdd("AccountId", (long)rec.InternalTradingAccountId));

    /// <summary>Finds and clicks on the renderer's thread, so a view's beat cannot re-render in between.</summary>

    static IElement Row(IRenderedComponent<SymbolsView> cut, string key) => cut.FindAll(".sy-r").Single(r => r.TextContent.Contains(key));

    /// <summary>
    /// Reads the symbol's stored row; Single fails if the key is missing or appears twice.
    /// </summary>
    static TcAccountStore.TcSymbolRow Stored(CoreHost h, TCAccountRecord rec, string key) => h.Tc.SymbolBook(rec.Id).Single(s => s.SymbolKey == key);

    [Fact]
    public void SubscribeTogglesAndSubscribeAllDriveTheConnector()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var rec = h.StartSimulation();
        var cut = View<SymbolsView>(ctx, rec);
        // The Simulation's catalog has 18 symbols.
        Assert.Equal(18, cut.FindAll(".sy-r").Count);

        // The pill in the auto column turns off auto-subscribe for that row only.
        cut.Do(() => Row(cut, "AUDJPY").QuerySelector(".c-auto .sub-pill")!.Click());
        Assert.False(Stored(h, rec, "AUDJPY").AutoSubscribe);
        // The stored flag changes at once, while the live stream stops later, so the test waits
        // for that.
        Wait.For(() => !Stored(h, rec, "AUDJPY").Live, "AUDJPY unsubscribed");

        cut.Do(() => cut.FindAll("button").Single(b => b.TextContent == "Subscribe all").Click());
        // Subscribe all turns auto-subscribe back on and the stream resumes.
        Wait.For(() => Stored(h, rec, "AUDJPY") is { AutoSubscribe: true, Live: true }, "AUDJPY subscribed again");
    }

    [Fact]
    public void SymbolIsEditedDeletedAndTheCatalogReloads()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var rec = h.StartSimulation();
        var cut = View<SymbolsView>(ctx, rec);

        cut.Do(() => Row(cut, "WS30").QuerySelector("button[title='Edit symbol']")!.Click());
        // The name input is found by its current value, changed, and then saved.
        cut.Do(() => cut.FindAll(".sy-edit-modal input").Single(i => i.GetAttribute("value") == "Wall Street 30").Change("Wall St 30"));
        cut.Do(() => cut.FindAll(".sy-edit-modal button").Single(b => b.TextContent == "Save").Click());
        Assert.Equal("Wall St 30", Stored(h, rec, "WS30").Name);

        cut.Do(() => Row(cut, "USDCHF").QuerySelector("button[title='Delete symbol']")!.Click());
        // The delete reaches the store and the grid, which drops from 18 to 17 rows.
        Assert.DoesNotContain(h.Tc.SymbolBook(rec.Id), s => s.SymbolKey == "USDCHF");
        Assert.Equal(17, cut.FindAll(".sy-r").Count);

        cut.Do(() => cut.FindAll("button").Single(b => b.TextContent == "Reload catalog").Click());
        // The button is disabled while the reload runs, so an enabled button means the reload has
        // finished.
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("button"), b => b.TextContent == "Reload catalog" && !b.HasAttribute("disabled")), Patience);
        Assert.Contains("USDCHF", Row(cut, "USDCHF").TextContent);   // the venue's catalog is merged in again
    }

    [Fact]
    public void QuotesTickWithCountersFilterSortShowTheBookAndDoubleClickOpensTheChart()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var rec = h.StartSimulation();
        var cut = View<QuotesView>(ctx, rec);

        // Each row's ticks-per-second must show a count from 1 to 20, which proves all rows are
        // ticking.
        cut.WaitForAssertion(() => Assert.All(cut.FindAll(".tk-r .c-tps"), c => Assert.InRange(int.Parse(c.TextContent), 1, 20)), TimeSpan.FromSeconds(20));
        Assert.Equal(18, cut.FindAll(".tk-r .c-tps").Count);
        var bid = cut.Find(".tk-r .c-bid").TextContent;
        // The bid in the first row must change, which proves the prices refresh.
        cut.WaitForAssertion(() => Assert.NotEqual(bid, cut.Find(".tk-r .c-bid").TextContent), Patience);

        cut.Do(() => cut.Find(".tk-search input").Input("euro"));
        // The search "euro" matches symbol names, not keys, and leaves the four "Euro vs" rows.
        Assert.Equal(4, cut.FindAll(".tk-r .c-sym").Count(s => s.TextContent.StartsWith("Euro vs")));
        Assert.All(cut.FindAll(".tk-r .c-sym"), s => Assert.StartsWith("Euro vs", s.TextContent));
        cut.Do(() => cut.FindAll(".tk-h .tk-sort")[2].Click());
        // The third sortable header is TPM and is marked sorted after a click.
        Assert.Contains("TPM", cut.Find(".tk-h .sorted").TextContent);

        cut.Do(() => cut.FindAll(".tk-r").Single(r => r.TextContent.Contains("Euro vs US Dollar")).Click());
        Assert.Empty(cut.FindAll(".l2-rail .l2-row"));
        // A selected symbol without a streaming book shows an empty ladder and a notice.
        Assert.Contains("not streaming", cut.Find(".l2-rail").TextContent);

        cut.Do(() => cut.FindAll(".tk-r").Single(r => r.TextContent.Contains("Euro vs US Dollar")).DoubleClick());
        var st = ctx.Services.GetRequiredService<AppState>();
        // A double-click opens the chart tab, whose key is built from the account id and the
        // symbol name.
        Assert.Equal($"sc:{rec.InternalTradingAccountId}:Euro vs US Dollar", st.ActiveTabKey);
    }

    [Fact]
    public void OrderBooksListsAStreamingBookAndOpensItsLadderTab()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var rec = h.StartSimulation();
        var cut = View<OrderBooksView>(ctx, rec);
        // No book streams until one is subscribed.
        Assert.Contains("no order books streaming", cut.Markup);

        // The book subscription is turned on through the store, and the call must succeed.
        Assert.True(h.Tc.SetOrderBookSubscription(rec.Id, "EURUSD", true).Ok);
        // The row's imbalance bar appears once the book has data.
        cut.WaitForAssertion(() => Assert.NotNull(cut.Find(".tk-r .o-imbar")), Patience);
        cut.Do(() => cut.Find(".tk-r button[title='Open the ladder']").Click());
        var st = ctx.Services.GetRequiredService<AppState>();
        Assert.Equal($"ob:{rec.InternalTradingAccountId}:EURUSD", st.ActiveTabKey);

        var tab = ctx.Render<OrderBookView>(p => p.Add(v => v.AccountId, rec.InternalTradingAccountId).Add(v => v.SymbolKey, "EURUSD"));
        // The ladder shows 10 bid levels.
        tab.WaitForAssertion(() => Assert.Equal(10, tab.FindAll(".l2-row.bid").Count), Patience);
    }
}
