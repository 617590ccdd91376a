/*
 * Renders the session overview of a started Simulation and checks its state, balance and stage
 * table.
 */
using Bunit;
using HFTTrader.Tests.Core;
using HFTTrader.Ui.Views;
using Xunit;

namespace HFTTrader.Tests.Ui;

/// <summary>An account's session overview.</summary>
[Collection("Core")]
public class SessionOverviewTests
{
    [Fact]
    public void StartedSimulationShowsItsFactsAndEveryStageUpToReadySucceeded()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var rec = h.StartSimulation("SIM-1");
        var cut = ctx.Render<SessionOverviewView>(p => p.Add(v => v.AccountId, rec.InternalTradingAccountId));

        Assert.Contains("READY", cut.Markup);
        // The Simulation's balance, formatted with thousands separators and its currency.
        Assert.Contains("100,000.00 USD", cut.Markup);
        // Pairs each stage row's name with its result.
        var stages = cut.FindAll(".tc-stages .sy-r").Select(r => (r.QuerySelector(".c-stage")!.TextContent, r.QuerySelector(".c-res")!.TextContent)).ToList();
        // The last stage must be READY and every stage must have succeeded.
        Assert.Equal(("READY", "SUCCESS"), stages.Last());
        Assert.All(stages, s => Assert.Equal("SUCCESS", s.Item2));
    }
}
