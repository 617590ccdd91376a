using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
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
    static void Click(IRenderedComponent<McpView> cut, string selector) =>
        cut.InvokeAsync(() => cut.Find(selector).Click()).GetAwaiter().GetResult();

    [Fact]
    public async Task ListeningServerShowsPortTokenScopesSnippetAndTheCallsOfAClient()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var mcp = ctx.Services.GetRequiredService<McpControl>();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        mcp.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        await using var host = new McpHost(ctx.Services);
        await host.StartAsync();

        var cut = ctx.Render<McpView>();
        Assert.Contains("listening", cut.Find(".view-head-row").TextContent);
        Assert.Contains(mcp.Url, cut.Markup);
        var token = mcp.Token;
        Assert.DoesNotContain(token, cut.Markup);
        Click(cut, "button[title='Show the token']");
        Assert.Contains(token, cut.Markup);
        Click(cut, "button[title='Copy the token']");
        Assert.Equal(token, ctx.JSInterop.VerifyInvoke("hfttrader.copyText").Arguments[0]);
        Assert.Contains("claude mcp add --transport http hfttrader " + mcp.Url, cut.Markup);

        Click(cut, ".act-link.danger");
        Assert.Equal(token, mcp.Token);
        Click(cut, ".act-link.danger");
        Assert.NotEqual(token, mcp.Token);
        Assert.Contains(mcp.Token, cut.Markup);

        Assert.False(mcp.TradingEnabled);
        cut.InvokeAsync(() => cut.FindAll(".set-toggle input")[1].Change(true)).GetAwaiter().GetResult();
        Assert.True(mcp.TradingEnabled);

        using var http = new HttpClient();
        var req = new HttpRequestMessage(HttpMethod.Post, mcp.Url)
        {
            Content = new StringContent("""{"jsonrpc":"2.0","id":1,"method":"tools/call","params":{"name":"app_info","arguments":{}}}""", Encoding.UTF8, "application/json"),
        };
        req.Headers.Accept.ParseAdd("application/json");
        req.Headers.Accept.ParseAdd("text/event-stream");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", mcp.Token);
        Assert.True((await http.SendAsync(req)).IsSuccessStatusCode);
        cut.WaitForAssertion(() => Assert.Contains("app_info", cut.Find(".mcp-act").TextContent), TimeSpan.FromSeconds(10));
    }
}
