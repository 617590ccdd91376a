/*
 * Exposes the capture store to MCP clients as two read-only tools: one lists each table with its
 * row count and typed columns, the other runs a caller's SQL. Both first check the sink's Enabled
 * flag and fail with its InitError when it is off. A query goes through McpSqlGuard.Check before
 * the sink runs it, so the guard must stay ahead of Query. Results go back as JSON built by
 * Json.Of, and failures are thrown through Fail.With.
 */
using System.ComponentModel;
using HFTTrader.Core.Mcp;
using HFTTrader.Core.Services;
using ModelContextProtocol.Server;

namespace HFTTrader.Mcp.Tools;

/// <summary>
/// The capture store — ticks, connector logs, orders journal, rate tables. Read-only SQL,
/// checked by the SQL guard before it runs.
/// </summary>
[McpServerToolType]
public sealed class CaptureTools(DuckDbSink sink)
{
    private readonly DuckDbSink _sink = sink;

    [McpServerTool(Name = "capture_tables", Title = "Capture tables", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("The capture database's tables (ticks, tc_logs, tc_orders, melroro_tps/tp5s/tpm, tick_bars…) "
        + "with row and column counts, and each table's columns. Use before capture_query.")]
    public string CaptureTables()
    {
        if (!_sink.Enabled) throw Fail.With($"The capture store is disabled: {_sink.InitError}");
        // Each table costs one extra Columns lookup by schema and name, and each column is sent as
        // a single "name type" string.
        return Json.Of(new
        {
            tables = _sink.Catalog().Select(t => new
            {
                name = t.Name,
                rows = t.Rows,
                columns = _sink.Columns(t.Schema, t.Name).Select(c => $"{c.Name} {c.Type}").ToList(),
            }).ToList(),
            note = "Timestamps are naive UTC. Accounts are keyed by ITAID (account_id column = account id).",
        });
    }

    [McpServerTool(Name = "capture_query", Title = "Query captured data", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Run one read-only SQL SELECT (DuckDB dialect) against the capture tables — ticks, "
        + "connector logs, orders journal, rate tables. Only the capture tables may be referenced: "
        + "table functions and file paths are refused. Rows are capped.")]
    public string CaptureQuery(
        [Description("A single SELECT or WITH … SELECT statement.")] string sql,
        [Description("Max rows returned, 1–2000. Default 200.")] int maxRows = 200)
    {
        if (!_sink.Enabled) throw Fail.With($"The capture store is disabled: {_sink.InitError}");

        // A null verdict means the guard found nothing to refuse; any other value is its reason,
        // which is echoed to the caller.
        var verdict = McpSqlGuard.Check(_sink, sql);
        if (verdict is not null) throw Fail.With($"Query refused: {verdict}");

        // maxRows is clamped rather than rejected, so 0 becomes 1 and 5000 becomes 2000. The
        // sink's own Capped flag is passed through unchanged as capped.
        var result = _sink.Query(sql, Math.Clamp(maxRows, 1, 2000));
        if (!result.Ok) throw Fail.With($"Query failed: {result.Error}");

        return Json.Of(new
        {
            columns = result.Columns,
            rows = result.Rows,
            returned = result.Rows.Count,
            capped = result.Capped,
            elapsed_ms = Math.Round(result.ElapsedMs, 1),
        });
    }
}
