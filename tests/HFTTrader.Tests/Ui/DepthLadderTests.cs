/*
 * Tests the DepthLadder over a started Simulation account's EURUSD order book. Rows are compared
 * as text with levels formatted by OrderBookFmt. One test switches streaming on, checks the order
 * and number of levels and cuts the depth to 5. The other freezes the ladder, lets the book move,
 * checks that the markup stays the same, and then unfreezes it.
 */
using Bunit;
using HFTTrader.Tests.Core;
using HFTTrader.Ui;
using HFTTrader.Ui.Views;
using MELRORO;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace HFTTrader.Tests.Ui;

[Collection("Core")]
public class DepthLadderTests
{
    static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);

    /// <summary>A ladder on the EURUSD book of a started Simulation account, over the services the program registers.</summary>
    static IRenderedComponent<DepthLadder> Ladder(BunitContext ctx, CoreHost h, out TCAccountRecord rec)
    {
        rec = h.StartSimulation();
        var itaid = rec.InternalTradingAccountId;
        return ctx.Render<DepthLadder>(p => p.Add(l => l.AccountId, itaid).Add(l => l.SymbolKey, "EURUSD"));
    }

    /// <summary>
    /// Gives each row's full text for one side, "ask" or "bid", top to bottom.
    /// </summary>
    static string[] Rows(IRenderedComponent<DepthLadder> cut, string side) =>
        cut.FindAll(".l2-row." + side).Select(r => r.TextContent).ToArray();

    /// <summary>
    /// Price and lots are joined without a separator, matching the row's TextContent.
    /// </summary>
    static IEnumerable<string> Levels(IEnumerable<TCBookLevel> side, int digits) =>
        side.Select(l => OrderBookFmt.Price(l.Price, digits) + OrderBookFmt.Lots(l.Volume));

    [Fact]
    public void StreamOnShowsTheBookLevelsAndTheLevelsChoiceCutsThem()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var cut = Ladder(ctx, h, out var rec);
        Assert.Contains("not streaming", cut.Markup);

        // Clicking the off pill subscribes the ladder's symbol to the book.
        cut.Do(() => cut.Find(".sub-pill.off").Click());
        cut.WaitForAssertion(() =>
        {
            var b = h.Tc.OrderBookRow(rec.Id, "EURUSD")?.Last;
            Assert.NotNull(b);
            // Asks from the deepest shown level down to the best, then the bids best first.
            Assert.Equal(Levels(b.Asks.Take(10).Reverse(), b.Digits), Rows(cut, "ask"));
            Assert.Equal(Levels(b.Bids.Take(10), b.Digits), Rows(cut, "bid"));
        }, Patience);
        Assert.True(h.Tc.SymbolBook(rec.Id).Single(s => s.SymbolKey == "EURUSD").BookLive);
        Assert.NotNull(cut.Find(".sub-pill.on"));

        // Choosing the "5" depth pill cuts each side to five rows at once.
        cut.Do(() => cut.FindAll(".mpill").Single(x => x.TextContent == "5").Click());
        Assert.Equal(5, Rows(cut, "ask").Length);
        Assert.Equal(5, Rows(cut, "bid").Length);
    }

    [Fact]
    public void FrozenLadderKeepsItsRowsWhileTheBookMoves()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var cut = Ladder(ctx, h, out var rec);
        Assert.True(h.Tc.SetOrderBookSubscription(rec.Id, "EURUSD", true).Ok);
        // Subscribing through the store instead of the pill; ten rows per side is the default
        // depth.
        cut.WaitForAssertion(() => Assert.Equal(10, Rows(cut, "bid").Length), Patience);

        cut.Do(() => cut.Find("button.uact").Click());
        var frozen = cut.Find(".l2-ladder").InnerHtml;
        var seen = h.Tc.OrderBookRow(rec.Id, "EURUSD")!.Value.Processed;
        // Processed counts book updates; more than five new ones means the book has changed since
        // the freeze.
        Wait.For(() => h.Tc.OrderBookRow(rec.Id, "EURUSD")!.Value.Processed > seen + 5, "the book to move");
        // Forces a re-render, so the frozen markup is compared after a render has happened.
        cut.Render(_ => { });
        Assert.Equal(frozen, cut.Find(".l2-ladder").InnerHtml);
        Assert.Contains("FROZEN", cut.Find(".l2-sum").TextContent);

        cut.Do(() => cut.Find("button.uact").Click());
        // Unfreezing lets the next render show the book's current levels.
        cut.WaitForAssertion(() => Assert.NotEqual(frozen, cut.Find(".l2-ladder").InnerHtml), Patience);
    }
}
