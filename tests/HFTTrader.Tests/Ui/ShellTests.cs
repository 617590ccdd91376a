/*
 * Renders the whole Shell with no accounts and checks its main labels and status text.
 */
using Bunit;
using HFTTrader.Tests.Core;
using HFTTrader.Ui;
using Xunit;

namespace HFTTrader.Tests.Ui;

[Collection("Core")]
public class ShellTests
{
    [Fact]
    public void ShellRendersTitleBarSidebarDockAndStatusBar()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var cut = ctx.Render<Shell>();
        var text = cut.Markup;
        Assert.Contains("Overview", text);
        Assert.Contains("MELRORO", text);
        Assert.Contains("Trading Accounts", text);
        Assert.Contains("MCP", text);
        Assert.Contains("Settings", text);
        Assert.Contains("APP LOGS", text);
        // With no accounts created, the status bar reads 0/0.
        Assert.Contains("0/0 connected", text);
    }
}
