/*
 * Starts a real McpHost over the bUnit context's services on a free port, then renders McpView
 * against it. The test checks the listening state, the URL, the masked and revealed token, the
 * copy button, and the claude CLI snippet. It also covers a two-click token regeneration, the
 * trading toggle, and a real client call to app_info, which must appear in the activity list.
 */
using Bunit;
using HFTTrader.Core.Mcp;
using HFTTrader.Mcp;
using HFTTrader.Tests.Core;
using HFTTrader.Ui.Views;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace HFTTrader.Tests.Ui;

[Collection("Core")]
public class McpViewTests
{

    [Fact]
    public async Task ListeningServerShowsPortTokenScopesSnippetAndTheCallsOfAClient()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var mcp = ctx.Services.GetRequiredService<McpControl>();
        // The port is set before StartAsync, so the host binds to it.
        mcp.Port = Wait.FreePort();
        await using var host = new McpHost(ctx.Services);
        await host.StartAsync();

        var cut = ctx.Render<McpView>();
        Assert.Contains("listening", cut.Find(".view-head-row").TextContent);
        Assert.Contains(mcp.Url, cut.Markup);
        var token = mcp.Token;
        // The token stays masked until the user asks to show it.
        Assert.DoesNotContain(token, cut.Markup);
        cut.Click("button[title='Show the token']");
        Assert.Contains(token, cut.Markup);
        cut.Click("button[title='Copy the token']");
        Assert.Equal(token, ctx.JSInterop.VerifyInvoke("hfttrader.copyText").Arguments[0]);
        Assert.Contains("claude mcp add --transport http hfttrader " + mcp.Url, cut.Markup);

        // The first danger click only arms the regeneration, so the token is still the same; the
        // second click replaces it.
        cut.Click(".act-link.danger");
        Assert.Equal(token, mcp.Token);
        cut.Click(".act-link.danger");
        Assert.NotEqual(token, mcp.Token);
        Assert.Contains(mcp.Token, cut.Markup);

        Assert.False(mcp.TradingEnabled);
        // The second toggle switches trading over MCP, which starts off.
        cut.InvokeAsync(() => cut.FindAll(".set-toggle input")[1].Change(true)).GetAwaiter().GetResult();
        Assert.True(mcp.TradingEnabled);

        await new Mcp.McpClient { Url = mcp.Url, Token = mcp.Token }.Ok("app_info");
        // The client call arrives through the HTTP host, so its entry shows up only after a later
        // render.
        cut.WaitForAssertion(() => Assert.Contains("app_info", cut.Find(".mcp-act").TextContent), TimeSpan.FromSeconds(10));
    }
}
