/*
 * Renders SettingsView and StatusBar over the test host. The settings test checks that each choice
 * reaches both the service and the stored setting. The status bar test checks the connection and
 * subscription counts and the theme toggle, including the setTheme interop call the toggle makes.
 */
using Bunit;
using HFTTrader.Core;
using HFTTrader.Core.Services;
using HFTTrader.Tests.Core;
using HFTTrader.Ui;
using HFTTrader.Ui.Views;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace HFTTrader.Tests.Ui;

/// <summary>The Settings view and the status bar.</summary>
[Collection("Core")]
public class SettingsTests
{

    [Fact]
    public void SettingsStoreTheUpdateChannelAndTheTelemetrySwitch()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var cut = ctx.Render<SettingsView>();
        // The view shows the path of the database in use.
        Assert.Contains(h.Db.DbPath, cut.Markup);

        cut.Click(".dd-btn");
        // The Beta item is clicked on the renderer's thread, after the dropdown has been opened.
        cut.InvokeAsync(() => cut.FindAll(".ctx-item").Single(i => i.TextContent.Contains("Beta")).Click()).GetAwaiter().GetResult();
        Assert.Equal(UpdateChannel.Beta, ctx.Services.GetRequiredService<UpdateService>().Channel);
        // The channel is stored in lowercase under "update.channel".
        Assert.Equal("beta", h.Db.GetSetting("update.channel"));
        Assert.Contains("Beta", cut.Find(".dd-btn").TextContent);

        // The telemetry switch is the last checkbox; the lambda finds it again after every render.
        var telemetry = () => cut.FindAll("input[type=checkbox]").Last();
        Assert.False(telemetry().HasAttribute("checked"));
        cut.InvokeAsync(() => telemetry().Change(true)).GetAwaiter().GetResult();
        // Turning the switch on stores "1" under "telemetry.enabled".
        Assert.Equal("1", h.Db.GetSetting("telemetry.enabled"));
        Assert.True(telemetry().HasAttribute("checked"));
    }

    [Fact]
    public void StatusBarCountsTheConnectedAccountAndTogglesTheTheme()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        // An account that is created but never started counts in the total and not as connected,
        // which gives 1/2.
        h.Tc.CreateAccount("TCAdapterSimulation", "idle", "{}");
        h.StartSimulation();
        var cut = ctx.Render<StatusBar>();
        cut.WaitForAssertion(() =>
        {
            Assert.Contains("1/2 connected", cut.Markup);
            // The started Simulation subscribes to all 18 of its symbols.
            Assert.Contains("18 subscribed", cut.Markup);
        }, TimeSpan.FromSeconds(10));

        var st = ctx.Services.GetRequiredService<AppState>();
        cut.Click(".sb-theme");
        // The theme toggles between "light" and the empty string, and the same value is passed to
        // hfttrader.setTheme.
        Assert.Equal("light", st.Theme);
        Assert.Equal("light", ctx.JSInterop.VerifyInvoke("hfttrader.setTheme").Arguments[0]);
        cut.Click(".sb-theme");
        Assert.Equal("", st.Theme);
        // VerifyInvoke with 2 expects exactly two calls; the second carries the value of the
        // second toggle.
        Assert.Equal("", ctx.JSInterop.VerifyInvoke("hfttrader.setTheme", 2)[1].Arguments[0]);
    }
}
