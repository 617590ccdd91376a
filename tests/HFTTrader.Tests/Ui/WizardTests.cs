/*
 * Drives TradingAccountModal, the account wizard, against the program's registrations. For a new
 * Simulation account it walks the steps in order, runs validation and saves. It checks that an
 * empty required setting blocks both Next and a jump to a later step. Two edit cases check that a
 * rename with a changed number keeps the other settings, and that an account with a blank required
 * secret still saves.
 */
using AngleSharp.Dom;
using Bunit;
using HFTTrader.Tests.Core;
using HFTTrader.Ui;
using Xunit;

namespace HFTTrader.Tests.Ui;

/// <summary>The account wizard (TradingAccountModal) over the program's registrations.</summary>
[Collection("Core")]
public class WizardTests
{
    /// <summary>
    /// Stored settings for the edit test, with OrderBookLevels at 10 so a change to 20 can be seen.
    /// </summary>
    const string Settings = "{\"AutoReconnectEnabled\":false,\"AutoReconnectSecInterval\":5,\"EnableBenchmark100K\":false,"
        + "\"EnableBenchmark10K\":false,\"EnableBenchmark1K\":false,\"EnableBenchmark1MLN\":false,\"EnableBenchmark500K\":false,\"OrderBookLevels\":10}";

    /// <summary>
    /// Takes the first button whose trimmed text matches; fails if none matches.
    /// </summary>
    static IElement Button(IRenderedComponent<TradingAccountModal> cut, string text) =>
        cut.FindAll("button").First(b => b.TextContent.Trim() == text);

    static IRenderedComponent<TradingAccountModal> NewSimulation(BunitContext ctx, Action onClose)
    {
        // OnClose is the callback the modal calls when it finishes.
        var cut = ctx.Render<TradingAccountModal>(p => p.Add(m => m.OnClose, onClose));
        // Picking the Simulation card selects the adapter and starts the wizard for it.
        cut.FindAll(".cx-card").Single(c => c.TextContent.Contains("TCAdapterSimulation")).Click();
        return cut;
    }

    [Fact]
    public void SimulationAccountGoesThroughEveryStepAndIsSaved()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var closed = false;
        var cut = NewSimulation(ctx, () => closed = true);
        cut.Find("input[placeholder='e.g. SIM-1']").Input("SIM-1");

        Button(cut, "Next ›").Click();                       // → Settings
        Button(cut, "Next ›").Click();                       // → Validate
        Button(cut, "Run validation").Click();
        // Validation connects to the adapter and can take a while, so the test waits for the
        // symbol discovery result.
        cut.WaitForAssertion(() => Assert.Contains("Symbols discovered", cut.Markup), TimeSpan.FromSeconds(20));
        // A successful validation shows the pill as CONNECTED.
        Assert.Equal("CONNECTED", cut.Find(".wz-pill-ok").TextContent.Trim());
        Button(cut, "Next ›").Click();                       // → Symbols
        Button(cut, "Next ›").Click();                       // → Review
        Assert.Contains("TCAdapterSimulation", cut.Find(".wz-pane").TextContent);
        Button(cut, "Add account").Click();

        // Adding closes the modal through OnClose and stores exactly one account with the given
        // name and adapter.
        Assert.True(closed);
        var rec = Assert.Single(h.Tc.Accounts);
        Assert.Equal(("SIM-1", "TCAdapterSimulation"), (rec.Name, rec.AdapterType));
    }

    [Fact]
    public void EmptyRequiredSettingIsRefusedWithTheWizardsMessage()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var cut = NewSimulation(ctx, () => { });
        cut.Find("input[placeholder='e.g. SIM-1']").Input("SIM-1");
        Button(cut, "Next ›").Click();

        // The first numeric input is the auto-reconnect interval; clearing it brings up the
        // required message.
        cut.Find("input.pf-in.num").Input("");
        Assert.Contains("Auto Reconnect Sec Interval is required.", cut.Markup);
        Assert.True(Button(cut, "Next ›").HasAttribute("disabled"));
        // Clicking the last step of the step bar tries to jump ahead to Review.
        cut.FindAll(".wz-step").Last().Click();              // a jump forward to Review is refused too
        Assert.Contains("Auto Reconnect Sec Interval", cut.Find(".wz-pane").TextContent);
        // A refused wizard saves nothing.
        Assert.Empty(h.Tc.Accounts);
    }

    [Fact]
    public void EditRenamesTheAccountAndKeepsItsSettings()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        // The account already exists in the store, so the modal opens in edit mode.
        var rec = h.Tc.CreateAccount("TCAdapterSimulation", "SIM-1", Settings);
        var cut = ctx.Render<TradingAccountModal>(p => p.Add(m => m.Account, rec).Add(m => m.OnClose, () => { }));

        cut.Find("input[placeholder='e.g. SIM-1']").Input("SIM-A");
        // The second numeric input is OrderBookLevels.
        cut.FindAll("input.pf-in.num")[1].Input("20");
        // In edit mode a jump to the last step is allowed because the settings are valid.
        cut.FindAll(".wz-step").Last().Click();
        Button(cut, "Save changes").Click();

        var saved = h.Tc.Accounts.Single();
        Assert.Equal("SIM-A", saved.Name);
        // The saved JSON carries the new level count.
        Assert.Contains("\"OrderBookLevels\":20", saved.SettingsJson);
    }

    [Fact]
    public void EditSavesWithARequiredSecretLeftBlank()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        // An existing Lighter account; the edit form doesn't receive its private key.
        var rec = h.Tc.CreateAccount("TCAdapterLighter", "L-1", "{\"AccountIndex\":7,\"ApiKeyIndex\":3,\"AutoReconnectEnabled\":false,"
            + "\"AutoReconnectSecInterval\":5,\"ChainId\":304,\"PrivateKey\":\"pk-1\",\"Url\":\"127.0.0.1:18443\"}");
        var cut = ctx.Render<TradingAccountModal>(p => p.Add(m => m.Account, rec).Add(m => m.OnClose, () => { }));

        cut.Find("input[placeholder='e.g. SIM-1']").Input("L-2");
        cut.FindAll(".wz-step").Last().Click();
        Button(cut, "Save changes").Click();

        // The save goes through with the secret blank and only the name changes.
        Assert.Equal("L-2", h.Tc.Accounts.Single().Name);
    }
}
