/*
 * Renders TradingView on its pages (ticket, positions, order flow, history) for a started
 * Simulation. With trading on, one market buy is followed from fill to position, then to close,
 * order flow and history. With trading off, each page must show the switch and refuse actions.
 * Each page is a separate render of the same component, so state passes between them only through
 * the trading service behind the host.
 */
using Bunit;
using HFTTrader.Tests.Core;
using HFTTrader.Ui.Views;
using Xunit;

namespace HFTTrader.Tests.Ui;

[Collection("Core")]
public class TradingViewTests
{
    /// <summary>
    /// Upper bound for waits on fills, closes and page polls.
    /// </summary>
    static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The Page parameter selects which of the view's pages renders.
    /// </summary>
    static IRenderedComponent<TradingView> Page(BunitContext ctx, long itaid, string page) =>
        ctx.Render<TradingView>(p => p.Add(v => v.AccountId, itaid).Add(v => v.Page, page));

    /// <summary>Finds and clicks on the renderer's thread, so the page's poll cannot re-render in between.</summary>

    [Fact]
    public void BuyFromTheTicketIsAPositionUntilClosedThenInOrderFlowAndHistory()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var rec = h.StartSimulation();
        // Turns trading on for the account before any page renders.
        h.Trading.SetSettings(rec.Id, true, 0.1);
        var itaid = rec.InternalTradingAccountId;

        var ticket = Page(ctx, itaid, "neworder");
        // The submit button stays disabled until the ticket is ready.
        ticket.WaitForAssertion(() => Assert.False(ticket.Find("button.btn.primary").HasAttribute("disabled")), Patience);
        // The symbol the ticket has selected, used later to find the new position.
        var symbol = ticket.Find("select.pf-in").GetAttribute("value")!;
        ticket.Click("button.btn.primary");
        Assert.Contains("Confirm market order", ticket.Find(".modal").TextContent);
        // The last button of the modal footer confirms the order.
        ticket.Click(".modal-foot button:last-child");
        ticket.WaitForAssertion(() => Assert.Contains("FILLED", ticket.Find(".utable").TextContent), Patience);

        // The Simulation seeds positions of 1.00 and 0.50 lots; the new one is the 0.01 on the ticket's symbol.
        var positions = Page(ctx, itaid, "positions");
        // Captured inside the wait; it holds the trade id, read from the title of the position's
        // id cell.
        var trade = "";
        positions.WaitForAssertion(() => trade = positions.FindAll(".tk-r")
            .Single(r => r.QuerySelector(".p-sym")!.TextContent.StartsWith(symbol) && r.TextContent.Contains("0.01"))
            .QuerySelector(".p-id")!.GetAttribute("title")!, Patience);
        // Selects the row by trade id so later checks follow this one position.
        var row = $".tk-r:has(.p-id[title='{trade}'])";
        // A close waits out the service's pause between two orders on one account.
        positions.WaitForAssertion(() => Assert.False(positions.Find(row + " .act-link.danger").HasAttribute("disabled")), Patience);
        positions.Click(row + " .act-link.danger");
        Assert.Contains("Confirm close", positions.Find(".modal").TextContent);
        // Confirms the close, after which the row must disappear.
        positions.Click(".modal-foot button:last-child");
        positions.WaitForAssertion(() => Assert.Empty(positions.FindAll(row)), Patience);

        var flow = Page(ctx, itaid, "orders");
        flow.WaitForAssertion(() =>
        {
            var rows = flow.FindAll(".tk-r").Select(r => r.TextContent).Where(t => t.Contains(symbol)).ToList();
            // The flow must hold the close request, and a filled open reported through onorder.
            Assert.Contains(rows, t => t.Contains("request") && t.Contains("CLOSE"));
            Assert.Contains(rows, t => t.Contains("onorder") && t.Contains("OPEN") && t.Contains("FILLED"));
            // No row may carry a zero timestamp.
            Assert.DoesNotContain(rows, t => t.StartsWith("00:00:00.000"));
        }, Patience);

        var history = Page(ctx, itaid, "history");
        // The closed trade must appear in history by its id.
        history.WaitForAssertion(() => Assert.Contains(trade, history.Markup), Patience);
    }

    [Fact]
    public void WithTheSwitchOffThePagesSayTradingIsOff()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var rec = h.StartSimulation();
        // Turns trading off for this account.
        h.Trading.SetSettings(rec.Id, false, 0.1);

        var ticket = Page(ctx, rec.InternalTradingAccountId, "neworder");
        Assert.Contains("trading is off for this account", ticket.Markup);
        Assert.True(ticket.Find("button.btn.primary").HasAttribute("disabled"));
        var positions = Page(ctx, rec.InternalTradingAccountId, "positions");
        // Waits for the seeded positions, so their close buttons exist.
        positions.WaitForAssertion(() => Assert.NotEmpty(positions.FindAll(".act-link.danger")), Patience);
        Assert.Contains("TRADING OFF", positions.Find(".tk-meta").TextContent);
        // With trading off every close button is disabled.
        Assert.All(positions.FindAll(".act-link.danger"), b => Assert.True(b.HasAttribute("disabled")));
    }
}
