using System.Collections.Generic;
using System.Text;

namespace HFTTrader.Core.Sql;

/// <summary>
/// Column lists for the editor's completion provider. Plain data on purpose: tests can
/// reference the exact lists the editor is handed.
/// </summary>
public static class SqlSchema
{
    /// <summary>Table name and its columns, in insert order, as named tuples.</summary>
    public static readonly IReadOnlyList<(string Table, string[] Columns)> Capture = new (string Table, string[] Columns)[]
    {
        ("ticks", new[]
        {
            "ts", "account_id", "wire_id", "symbol", "bid", "ask", "mid",
            "digits"
        }),
        ("orders", new[]
        {
            "ts", "cl_ord_id", "account_id", "account", "symbol", "wire_id", "side", "type", "tif",
            "status", "ticket", "position_id", "reject_text", "qty_units", "price", "filled_units", "avg_px"
        }),
        ("executions", new[]
        {
            "ts", "exec_id", "cl_ord_id", "ticket", "account_id",
            "symbol", "wire_id", "side", "exec_type", "status", "last_qty_units", "last_px",
            "cum_qty_units", "leaves_units", "avg_px"
        }),
        // `tc_logs`: every connector log line — level, origin and adapter_type are plain strings
        // (WHERE level = 'FATAL'), level_code/origin_code narrow by rank (>= 2 for WARN up).
        ("tc_logs", new[]
        {
            "seq", "ts", "ingest_ts", "account_id", "account", "adapter_id", "adapter_type",
            "origin", "origin_code", "level", "level_code", "base_feature", "function", "message"
        }),
        // `tc_orders`: the trading journal — one row per order event (request / onorder /
        // timeout / error / reconcile). ui_ticket_id ties a request to the fill that followed it.
        ("tc_orders", new[]
        {
            "seq", "ts", "ingest_ts", "account_id", "account", "adapter_id", "adapter_type", "event", "ui_ticket_id",
            "order_id", "broker_trade_id", "order_type", "status", "symbol", "direction", "lots",
            "price", "response_price", "response_lots", "slippage", "duration_ms",
            "is_success", "is_simulation", "origin",
            "comment", "error"
        }),
        // `tick_bars`: OHLC bars per bucket.
        ("tick_bars", new[] { "bucket", "account_id", "symbol", "o", "h", "l", "c", "ticks" }),
        // MELRORO's own per-second / per-5-second / per-minute tick counters, as stored;
        // the account row is symbol ''.
        ("melroro_tps", new[] { "ts", "account_id", "symbol", "ticks" }),
        ("melroro_tp5s", new[] { "ts", "account_id", "symbol", "ticks" }),
        ("melroro_tpm", new[] { "ts", "account_id", "symbol", "ticks" }),
    };

    /// <summary>
    /// The column lists as one JSON object: table name to column-name array.
    /// </summary>
    public static string ToCompletionJson()
    {
        // Table and column names are written unescaped; this holds only while the names contain no
        // quote or backslash, as the lists shown here do not.
        var sb = new StringBuilder("{");
        // Tables come out in Capture order and columns in insert order, e.g.
        // {"ticks":["ts","account_id",...],"orders":[...]}.
        for (var i = 0; i < Capture.Count; i++)
        {
            // A comma before every entry but the first keeps the JSON free of trailing commas.
            if (i > 0) sb.Append(',');
            sb.Append('"').Append(Capture[i].Table).Append("\":[");
            var cols = Capture[i].Columns;
            for (var j = 0; j < cols.Length; j++)
            {
                // Same leading-comma rule inside each column array.
                if (j > 0) sb.Append(',');
                sb.Append('"').Append(cols[j]).Append('"');
            }
            sb.Append(']');
        }
        // An empty Capture would still give a valid "{}".
        return sb.Append('}').ToString();
    }
}
