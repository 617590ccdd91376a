using HFTTrader.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace HFTTrader.Ui.Views;

/// <summary>
/// One query-result tab's content, for every tab that isn't the live feed.
/// Renders the tab's frozen answer: the query that produced it, what it
/// returned, and the result grid. Re-run executes the stored SQL again and
/// freezes a fresh answer — using Duck directly, so it doesn't disturb the
/// SQL dock's latest-result pointer.
/// </summary>
public class QueryResultView : ComponentBase
{
    [Inject] private AppState St { get; set; } = default!;
    [Inject] private QueryTabs Tabs { get; set; } = default!;
    [Inject] private DuckDbSink Duck { get; set; } = default!;

    /// <summary>Which query-result tab this view renders.</summary>
    [Parameter] public string TabKey { get; set; } = "";

    /// <summary>
    /// Null means the key no longer resolves, which the view renders as a closed result.
    /// </summary>
    private QueryResultTab? _tab;
    private bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content flush");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "qr");

        // header: title, meta line, the SQL on one line
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "qr-head");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "qr-name");
        builder.AddContent(8, _tab?.Title ?? "Query");
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n            ");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "qr-sub mono");
        builder.AddContent(12, Meta());
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n            ");
        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "qr-src mono");
        // The full SQL appears in the tooltip, while the cell shows a flattened single line.
        builder.AddAttribute(16, "title", _tab?.Sql);
        builder.AddContent(17, OneLine(_tab?.Sql ?? ""));
        builder.CloseElement();
        builder.CloseElement();

        if (_tab == null)
        {
            builder.AddMarkupContent(18, "<div class=\"qr-msg mono\">this result was closed</div>");
        }
        else
        {
            var error = _tab.Result.Error;
            if (error != null)
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "qr-err mono");
                builder.AddMarkupContent(21, "<span class=\"qr-err-k\">QUERY FAILED</span> ");
                builder.AddContent(22, error);
                builder.CloseElement();
            }
            else
            {
                // A capped result still renders its rows, and the notice sits above the grid.
                if (_tab.Result.Capped)
                {
                    builder.OpenElement(23, "div");
                    builder.AddAttribute(24, "class", "qr-cap mono");
                    builder.AddMarkupContent(25, "\n                    truncated at the ");
                    builder.AddContent(26, Fmt.N0(_tab.Result.RowCap));
                    builder.AddMarkupContent(27, "-row cap — there is more data behind\n                    this result. Raise the cap in the SQL dock, or narrow the query.\n                ");
                    builder.CloseElement();
                }

                builder.OpenComponent<ResultGridView>(28);
                builder.AddComponentParameter(29, "Grid", _tab.Grid);
                builder.AddComponentParameter(30, "EmptyText", EmptyText());
                // Added as a raw attribute and not as a component parameter, so the toolbar
                // fragment is rebuilt and diffed on each render. While a re-run is busy the button
                // only gets the "off" class; the Rerun guard is what actually blocks a second run.
                builder.AddAttribute(31, "ToolbarExtras", (RenderFragment)(toolbar =>
                {
                    toolbar.OpenElement(32, "button");
                    toolbar.AddAttribute(33, "class", "uact " + (_busy ? "off" : null));
                    toolbar.AddAttribute(34, "title", "Re-run this query");
                    toolbar.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Rerun));
                    toolbar.AddContent(36, Icons.Refresh(13, null));
                    toolbar.CloseElement();
                }));
                builder.CloseComponent();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Re-resolved on every parameter set, so a tab closed elsewhere shows as closed on the next
    /// render.
    /// </summary>
    protected override void OnParametersSet() => _tab = Tabs.Get(TabKey);

    /// <summary>Rows · elapsed · when it ran — the tab-bar 'fresh answer' line,
    /// restated in full for the open result.</summary>
    private string Meta()
    {
        if (_tab == null) return "";
        var r = _tab.Result;
        if (!r.Ok)
            return "error · " + Fmt.F(r.ElapsedMs, "0.0") + " ms · ran "
                 + Fmt.Clock(_tab.RanUtc.ToLocalTime(), "HH:mm:ss");
        // The query error path returns first, so the cap flag only decorates successful results.
        var cap = r.Capped ? " (capped)" : "";
        return Fmt.N0(r.Rows.Count) + " rows" + cap + " · " + Fmt.F(r.ElapsedMs, "0.0")
             + " ms · ran " + Fmt.Clock(_tab.RanUtc.ToLocalTime(), "HH:mm:ss");
    }

    private string EmptyText()
    {
        var table = _tab?.Table;
        // A tab with a Table is a captured-table view, so an empty answer there means nothing has
        // been captured, not that a filter matched nothing.
        return table == null ? "the query ran and matched no rows"
                             : $"{table} is empty — nothing captured yet";
    }

    /// <summary>The SQL on one line, for the header's source cell.</summary>
    private static string OneLine(string sql) =>
        string.Join(' ', sql.Split('\n',
                StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim()));

    /// <summary>Execute the stored SQL again and freeze a fresh answer.</summary>
    private async Task Rerun()
    {
        // Drops clicks while a run is in flight, so one tab never has two overlapping queries.
        if (_tab == null || _busy) return;
        _busy = true;
        var tab = _tab; // the swap below reassigns _tab — act on a local
        var sql = tab.Sql;
        // The row cap is read once at click time. Changing it mid-run does not affect this run.
        var cap = St.SqlRowCap;
        // Runs the query off the UI thread. If it throws, _busy stays true and later clicks are
        // ignored.
        var r = await Task.Run(() => Duck.Query(sql, cap));
        // Refills the tab captured at click time, even if this view has since been moved to
        // another TabKey.
        Tabs.Refill(tab, r);
        _busy = false;
        await InvokeAsync(StateHasChanged);
    }
}
