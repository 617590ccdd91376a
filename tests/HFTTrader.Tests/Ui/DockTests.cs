/*
 * Four bUnit tests, each of which builds a CoreHost and a bUnit context from UiServices.Context,
 * renders TradeDock or Shell, and drives it with clicks, inputs and key events. They then check
 * the markup, the ActiveTabKey in AppState, and the JS calls that the loose-mode interop records.
 * The SQL tests call Ticks first, so the ticks table already holds rows when a query runs. A
 * result grid is never read from the dock itself: ActiveResult renders a QueryResultView for
 * whatever tab key AppState holds, so each run has to set that key before the grid is inspected.
 */
using Bunit;
using HFTTrader.Core.Services;
using HFTTrader.Core.Sql;
using HFTTrader.Tests.Core;
using HFTTrader.Ui;
using HFTTrader.Ui.Views;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace HFTTrader.Tests.Ui;

/// <summary>The dock's SQL console and APP LOGS tab, and the result tabs and Data sidebar the console shares.</summary>
[Collection("Core")]
public class DockTests
{
    /// <summary>
    /// Upper bound for the WaitForAssertion waits on work that finishes off the test thread: a
    /// query run and the sidebar's table listing.
    /// </summary>
    static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

    /// <summary>A started Simulation account whose ticks have reached the capture store.</summary>
    static void Ticks(CoreHost h)
    {
        // Starts the Simulation, then waits through Wait.For until the capture store's ticks table
        // counts more than 200 rows, so the queries below have data to group and cap.
        h.StartSimulation();
        Wait.For(() => h.Count("ticks") > 200, "captured ticks");
    }

    /// <summary>
    /// Runs the async action on the renderer's dispatcher and blocks until it completes, so the
    /// state the action changes is rendered before the next assertion.
    /// </summary>
    static void Run<T>(IRenderedComponent<T> cut, Func<Task> act) where T : Microsoft.AspNetCore.Components.IComponent =>
        cut.InvokeAsync(act).GetAwaiter().GetResult();

    /// <summary>
    /// Renders a fresh result view for the tab key that is active right now; the active key is the
    /// tab the latest run or open produced.
    /// </summary>
    static IRenderedComponent<QueryResultView> ActiveResult(BunitContext ctx) =>
        ctx.Render<QueryResultView>(p => p.Add(v => v.TabKey, ctx.Services.GetRequiredService<AppState>().ActiveTabKey));

    [Fact]
    public void CtrlEnterRunsIntoAResultTabThatSortsFiltersCountsAndCopies()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        Ticks(h);
        // GROUP BY ALL groups on every non-aggregated column, here wire_id and symbol. The test
        // expects 18 rows, one for each Simulation symbol.
        const string sql = "SELECT wire_id, symbol, count(*) AS n FROM ticks GROUP BY ALL";
        // The editor's getText is answered with the same SQL, in case the dock reads the editor
        // rather than the argument.
        ctx.JSInterop.Setup<string>("hfttrader.sqlEditor.getText", _ => true).SetResult(sql);
        var dock = ctx.Render<TradeDock>();
        Run(dock, () => dock.Instance.RunFromEditor(sql));

        // Tabs that hold query results have keys beginning with "q:".
        Assert.StartsWith("q:", ctx.Services.GetRequiredService<AppState>().ActiveTabKey);
        var result = ActiveResult(ctx);
        Assert.Contains(sql, result.Find(".qr-head").TextContent);
        Assert.Equal(18, result.FindAll(".rg-r").Count);

        // The second header cell belongs to data column 0 (wire_id). After one click the texts in
        // that column must already be in ordinal ascending order.
        result.Click(".rg-h:nth-child(2)");
        var ids = result.FindAll(".rg-r .rg-c[data-col='0']").Select(c => c.TextContent).ToList();
        Assert.Equal(ids.Order(StringComparer.Ordinal), ids);

        result.Click("button[title='Per-column filters']");
        // The second filter input filters the symbol column; the input is raised on the renderer's
        // thread.
        result.InvokeAsync(() => result.FindAll(".rg-fi")[1].Input("Dollar")).GetAwaiter().GetResult();
        var names = result.FindAll(".rg-r .rg-c[data-col='1']").Select(c => c.TextContent).ToList();
        // The bounds of 1 to 17 prove that the filter kept some of the 18 rows and dropped at
        // least one.
        Assert.InRange(names.Count, 1, 17);
        Assert.All(names, n => Assert.Contains("Dollar", n));

        result.Click("button[title='Column statistics']");
        result.InvokeAsync(() => result.Find(".rg-r .rg-c[data-col='2']").MouseDown()).GetAwaiter().GetResult();
        // Spaces and newlines are stripped so the panel's layout doesn't matter. With 5 filtered
        // rows the text must hold "typeBigIntrows5nulls0", which shows that the statistics follow
        // the filter.
        Assert.Contains("typeBigIntrows" + names.Count + "nulls0", result.Find(".rg-aside").TextContent.Replace(" ", "").Replace("\n", ""));

        // Ctrl+A on the scroll area selects every row that is still visible after the filter.
        result.InvokeAsync(() => result.Find(".rg-scroll").KeyDown(new KeyboardEventArgs { Key = "a", CtrlKey = true })).GetAwaiter().GetResult();
        result.Click("button[title^='Copy the selection']");
        // The copy goes out through the hfttrader.gridCopy interop call; its first argument is the
        // tab-separated text.
        var tsv = (string)ctx.JSInterop.VerifyInvoke("hfttrader.gridCopy").Arguments[0]!;
        Assert.Equal("wire_id\tsymbol\tn", tsv.Split('\n')[0]);
        // The rows after the header line must carry the filtered symbols in the grid's order, so
        // the copy respects both the filter and the sort.
        Assert.Equal(names, tsv.Trim().Split('\n').Skip(1).Select(l => l.Split('\t')[1]));
    }

    [Fact]
    public void ExamplesLoadTheEditorAndTheRowCapTruncatesARun()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        Ticks(h);
        var dock = ctx.Render<TradeDock>();

        dock.Click("button[title='Example queries']");
        dock.Click(".sqlex-i");
        // Picking the first example sends its SQL as the second argument of setText.
        Assert.Equal(SqlExamples.All[0].Sql, ctx.JSInterop.VerifyInvoke("hfttrader.sqlEditor.setText").Arguments[1]);

        dock.Click(".sy-viewtog button:first-child");
        // The run button reads the editor through getText, so this stub decides which query runs.
        ctx.JSInterop.Setup<string>("hfttrader.sqlEditor.getText", _ => true).SetResult("SELECT * FROM ticks");
        dock.Click(".runbtn");
        // The run finishes asynchronously, so the test waits for a "q:" tab to become active.
        dock.WaitForAssertion(() => Assert.StartsWith("q:", ctx.Services.GetRequiredService<AppState>().ActiveTabKey), Patience);
        var result = ActiveResult(ctx);
        Assert.Contains("truncated at the 100-row cap", result.Find(".qr-cap").TextContent);
        // More than 200 ticks exist, so the grid stops at exactly 100 rows.
        Assert.Equal(100, result.FindAll(".rg-r").Count);
    }

    [Fact]
    public void DataSidebarListsTheCaptureTablesAndOpensOne()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        Ticks(h);
        var shell = ctx.Render<Shell>();
        shell.Click("button[title='Capture DB']");
        // The table list loads asynchronously after the Capture DB pane opens.
        shell.WaitForAssertion(() => Assert.Contains("tc_orders", shell.Find(".tree").TextContent), Patience);
        Assert.Contains("ticks", shell.FindAll(".tree .nlabel").Select(n => n.TextContent));

        shell.Click(".tree .node[title='Open ticks as a result tab']");
        // The first tab opened from the tree is numbered 1 and named after the table.
        shell.WaitForAssertion(() => Assert.Contains("Query #1 · ticks", shell.Find(".tab.active").TextContent), Patience);
        // The generated query names the table with its schema, both quoted.
        Assert.Contains("FROM \"main\".\"ticks\"", ActiveResult(ctx).Find(".qr-head").TextContent);
    }

    [Fact]
    public void AppLogsFilterByLevelAndTextAndClear()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        // AppLogBuffer.Instance is shared across the process, so a fresh GUID tag keeps this
        // test's lines apart from everyone else's.
        var tag = Guid.NewGuid().ToString("N");
        AppLog.Info("ui-test", "info line " + tag);
        AppLog.Warn("ui-test", "warn line " + tag);
        var dock = ctx.Render<TradeDock>();
        // The second dock tab is APP LOGS.
        dock.Click(".dock-tab:nth-child(2)");
        // Queries the lines again on every call, so each check sees the latest render.
        string Lines() => string.Join("\n", dock.FindAll(".logline").Select(l => l.TextContent));
        Assert.Contains("info line " + tag, Lines());

        dock.Click(".al-bar button[title='Warnings and errors']");
        // The warnings filter must hide the info line and keep the warn line.
        Assert.DoesNotContain("info line " + tag, Lines());
        Assert.Contains("warn line " + tag, Lines());

        dock.Click(".al-bar button[title='Every line']");
        dock.InvokeAsync(() => dock.Find(".al-find").Input("info line " + tag)).GetAwaiter().GetResult();
        // Back on every level, the text filter has to match exactly one line.
        Assert.Equal(1, dock.FindAll(".logline").Count);

        dock.Click(".al-bar button[title^='Drop every retained line']");
        Assert.Empty(dock.FindAll(".logline"));
        // Clearing drops the lines from the shared buffer, not only from the view.
        Assert.DoesNotContain(AppLogBuffer.Instance.Snapshot(), e => e.Message.Contains(tag));
    }
}
