/*
 * Renders MelroroRatesView and AccountLogsView for a started Simulation and checks them through
 * their rendered text. For the rates, Overlay and Row read the chart overlay and check the live
 * rate against a range. The log test steps through the level and text filters.
 */
using Bunit;
using HFTTrader.Core.Services;
using HFTTrader.Tests.Core;
using HFTTrader.Ui.Views;
using Microsoft.AspNetCore.Components;
using Xunit;

namespace HFTTrader.Tests.Ui;

/// <summary>The Metrics view (one account and all accounts) and an account's logs.</summary>
[Collection("Core")]
public class MetricsLogsTests
{
    /// <summary>
    /// Upper bound for waits on sampled rates and on log lines, which arrive over time.
    /// </summary>
    static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);

    /// <summary>The overlay's one row as "label rate", with the rate checked to be a live count and cut off.</summary>
    static string Row(IRenderedComponent<MelroroRatesView> cut, int min, int max)
    {
        // Splits the overlay on spaces; the last token is the rate. For "SIM-1 150" it checks that
        // 150 is within the range and returns "SIM-1". With a second row the " | " joiner stays in
        // the returned label, so the equality checks fail unless there is exactly one row.
        var row = Overlay(cut).Split(' ');
        Assert.InRange(int.Parse(row[^1]), min, max);
        return string.Join(' ', row[..^1]);
    }

    static string Overlay(IRenderedComponent<MelroroRatesView> cut) =>
        string.Join(" | ", cut.FindAll(".mx-ovl-row").Select(r => r.QuerySelector(".lb")!.TextContent + " " + r.QuerySelector("b")!.TextContent));

    [Fact]
    public void MetricsChartTheAccountItsSymbolsAsPickedAndAllAccounts()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        // The sampler feeds the rates the view charts; the using disposes it when the test ends.
        using var sampler = new MelroroRateSampler(h.Tc, h.Sink, h.Md);
        var rec = h.StartSimulation("SIM-1");
        var cut = ctx.Render<MelroroRatesView>(p => p.Add(v => v.AccountId, rec.InternalTradingAccountId));
        // With every symbol counted, the rate must fall between 90 and 270.
        cut.WaitForAssertion(() => Assert.Equal("SIM-1", Row(cut, 90, 270)), Patience);

        cut.Do(() => cut.FindAll("button").Single(b => b.TextContent == "Per symbol").Click());
        // Per-symbol mode starts with all 18 symbols picked.
        cut.WaitForAssertion(() => Assert.Equal("Symbols 18/18", cut.Find(".sympick-cur").TextContent), Patience);
        cut.Do(() => cut.Find(".mx-pick-btn").Click());
        // The picker's None clears the selection, and clicking the EURUSD row picks that symbol
        // alone, leaving 1 of 18.
        cut.Do(() => cut.Find(".mx-none").Click());
        cut.Do(() => cut.Find(".mx-pick-row[data-key='EURUSD']").Click());
        Assert.Equal("Symbols 1/18", cut.Find(".sympick-cur").TextContent);
        // With one symbol the rate drops into the range 1 to 20.
        cut.WaitForAssertion(() => Assert.Equal("EURUSD", Row(cut, 1, 20)), Patience);

        // AccountId 0 renders the all-accounts view, which with one Simulation shows the same
        // single row.
        var all = ctx.Render<MelroroRatesView>(p => p.Add(v => v.AccountId, 0));
        all.WaitForAssertion(() => Assert.Equal("SIM-1", Row(all, 90, 270)), Patience);
    }

    [Fact]
    public void LogsFilterByLevelAndText()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var rec = h.StartSimulation("SIM-1");
        var cut = ctx.Render<AccountLogsView>(p => p.Add(v => v.AccountId, rec.InternalTradingAccountId));
        // Waits until at least one DEBUG line has arrived, so the filter below has something to
        // hide.
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll(".logline .ll"), l => l.TextContent.Trim() == "DEBUG"), Patience);

        // Clicking the DEBUG level button hides DEBUG lines while the other levels stay.
        cut.Do(() => cut.FindAll("button").Single(b => b.TextContent == "DEBUG").Click());
        cut.WaitForAssertion(() => Assert.DoesNotContain(cut.FindAll(".logline .ll"), l => l.TextContent.Trim() == "DEBUG"), Patience);
        Assert.NotEmpty(cut.FindAll(".logline"));

        cut.Do(() => cut.Find("input.al-find").Input("Adapter is READY"));
        // Every line left after the text filter must contain the searched phrase.
        cut.WaitForAssertion(() => Assert.All(cut.FindAll(".logline"), l => Assert.Contains("Adapter is READY.", l.TextContent)), Patience);
        Assert.NotEmpty(cut.FindAll(".logline"));
    }
}
