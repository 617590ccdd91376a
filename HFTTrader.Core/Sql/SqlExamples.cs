/*
 * Holds the SQL editor's fixed catalog of example queries, built once when the type is first used,
 * plus a separate list of table names. Each entry in All is an SqlExample record whose Sql text is
 * either a one-line string with escaped newlines or a raw string literal; in a raw literal, the
 * closing quotes' indentation is stripped from every line, so the query text starts at column
 * zero. The queries rely on DuckDB features such as GROUP BY ALL, ILIKE, date_diff and first/last
 * with ORDER BY, so they are written for that engine. The only lookup is ById, which
 * SqlEditorModel.LoadExample uses to copy an entry's Sql and Id into the editor buffer.
 */
using System.Collections.Generic;
using System.Linq;

namespace HFTTrader.Core.Sql;

/// <summary>
/// SQL Editor example queries, aimed at DuckDB on the capture file: the capture tables
/// (ticks, orders, executions, tick_bars), MELRORO's per-interval tick counters, the
/// connector logs (`tc_logs`) and the trading journal (`tc_orders`).
/// </summary>
public static class SqlExamples
{
    /// <summary>
    /// Tables offered as whole-table starter queries — the capture tables, the tc_logs and
    /// tc_orders journals, and MELRORO's tick counters.
    /// </summary>
    public static readonly string[] Tables =
        { "ticks", "orders", "executions", "tick_bars", "tc_logs", "tc_orders", "melroro_tps", "melroro_tp5s", "melroro_tpm" };

    /// <summary>Every example, in sidebar order (ids are unique).</summary>
    public static readonly IReadOnlyList<SqlExample> All = new SqlExample[]
    {
        new SqlExample("melroro-tps", "MELRORO ticks per second", "MELRORO's own counter as stored — symbol '' is the account row",
            "SELECT ts, account_id, symbol, ticks\nFROM melroro_tps\nORDER BY ts DESC\nLIMIT 200;"),
        new SqlExample("melroro-tp5s", "MELRORO ticks per 5 seconds", "MELRORO's own counter as stored — symbol '' is the account row",
            "SELECT ts, account_id, symbol, ticks\nFROM melroro_tp5s\nORDER BY ts DESC\nLIMIT 200;"),
        new SqlExample("melroro-tpm", "MELRORO ticks per minute", "MELRORO's own counter as stored — symbol '' is the account row",
            "SELECT ts, account_id, symbol, ticks\nFROM melroro_tpm\nORDER BY ts DESC\nLIMIT 200;"),
        new SqlExample("recent-ticks", "Recent ticks", "the newest 200 ticks across every account",
            "SELECT ts, account_id, symbol, bid, ask, mid\nFROM ticks\nORDER BY ts DESC\nLIMIT 200;"),
        new SqlExample("ticks-per-symbol", "Ticks per symbol", "how many ticks each symbol has produced, busiest first", """
            SELECT symbol,
                   count(*)      AS ticks,
                   min(ts)       AS first_tick,
                   max(ts)       AS last_tick
            FROM ticks
            GROUP BY symbol
            ORDER BY ticks DESC;
            """),
        new SqlExample("spread-stats", "Spread statistics", "average / median / worst spread in points, per symbol", """
            -- spread in points: (ask - bid) scaled by the symbol's own digits
            SELECT symbol,
                   count(*)                                   AS ticks,
                   round(avg((ask - bid) * pow(10, digits)), 2)    AS avg_pts,
                   round(median((ask - bid) * pow(10, digits)), 2) AS median_pts,
                   round(max((ask - bid) * pow(10, digits)), 2)    AS worst_pts
            FROM ticks
            WHERE ask > 0 AND bid > 0
            GROUP BY symbol
            ORDER BY avg_pts DESC;
            """),
        new SqlExample("top-movers", "Top movers", "percentage move of each symbol over the captured window", """
            WITH edges AS (
              SELECT symbol,
                     first(mid ORDER BY ts) AS open_mid,
                     last(mid ORDER BY ts)  AS last_mid,
                     min(mid) AS low, max(mid) AS high, count(*) AS ticks
              FROM ticks
              GROUP BY symbol
            )
            SELECT symbol, open_mid, last_mid, low, high, ticks,
                   round((last_mid - open_mid) / nullif(open_mid, 0) * 100, 4) AS pct_move
            FROM edges
            ORDER BY abs(pct_move) DESC;
            """),
        new SqlExample("orders-with-fills", "Orders with fills", "every order joined to the executions it produced", """
            SELECT o.ts, o.account, o.symbol, o.side, o.type, o.status,
                   o.qty_units, o.price,
                   count(e.exec_id)     AS fills,
                   sum(e.last_qty_units) AS filled_units,
                   max(e.avg_px)        AS avg_px
            FROM orders o
            LEFT JOIN executions e ON e.cl_ord_id = o.cl_ord_id
            GROUP BY ALL
            ORDER BY o.ts DESC
            LIMIT 200;
            """),
        new SqlExample("execution-tape", "Execution tape", "the raw fill stream, newest first", """
            SELECT ts, symbol, side, exec_type, status,
                   last_qty_units, last_px, cum_qty_units, leaves_units, avg_px
            FROM executions
            WHERE last_qty_units > 0
            ORDER BY ts DESC
            LIMIT 200;
            """),
        new SqlExample("rejects", "Rejected orders", "orders the venue refused, with the reason text", """
            SELECT ts, account, symbol, side, type, qty_units, price, reject_text
            FROM orders
            WHERE status ILIKE '%reject%' OR reject_text IS NOT NULL
            ORDER BY ts DESC
            LIMIT 200;
            """),
        new SqlExample("capture-health", "Capture health", "rows, span and gaps per table — is the sink actually recording?", """
            SELECT 'ticks' AS table_name, count(*) AS rows,
                   min(ts) AS first_row, max(ts) AS last_row,
                   date_diff('second', min(ts), max(ts)) AS span_s
            FROM ticks
            UNION ALL
            SELECT 'orders', count(*), min(ts), max(ts), date_diff('second', min(ts), max(ts)) FROM orders
            UNION ALL
            SELECT 'executions', count(*), min(ts), max(ts), date_diff('second', min(ts), max(ts)) FROM executions
            UNION ALL
            SELECT 'tick_bars', count(*), min(bucket), max(bucket), date_diff('second', min(bucket), max(bucket)) FROM tick_bars;
            """),
        new SqlExample("silent-symbols", "Silent symbols", "subscribed symbols whose last tick is more than a minute old", """
            SELECT symbol,
                   max(ts)                                   AS last_tick,
                   date_diff('second', max(ts), now())       AS silent_s,
                   count(*)                                  AS ticks
            FROM ticks
            GROUP BY symbol
            HAVING date_diff('second', max(ts), now()) > 60
            ORDER BY silent_s DESC;
            """),
        new SqlExample("recent-logs", "Recent connector logs", "the newest 200 MELRORO log lines across every trading account", """
            SELECT ts, account, account_id, adapter_type, origin, level, base_feature, function, message
            FROM tc_logs
            ORDER BY seq DESC
            LIMIT 200;
            """),
        new SqlExample("log-errors", "Recent errors and worse", "every WARN / ERROR / FATAL a connector reported, newest first", """
            -- level_code: 0 DEBUG · 1 INFO · 2 WARN · 3 ERROR · 4 FATAL
            SELECT ts, account, adapter_type, origin, level, base_feature, function, message
            FROM tc_logs
            WHERE level_code >= 2
            ORDER BY seq DESC
            LIMIT 200;
            """),
        new SqlExample("log-fatals", "Fatals only", "the FATAL lines — the ones that took a connection down", """
            SELECT ts, account, account_id, adapter_type, origin, base_feature, function, message
            FROM tc_logs
            WHERE level = 'FATAL'
            ORDER BY seq DESC
            LIMIT 200;
            """),
        new SqlExample("log-one-account", "Logs for one account", "one connection's whole log stream — edit the account_id", """
            -- swap the id for the one you want (see: SELECT DISTINCT account_id, account FROM tc_logs)
            SELECT ts, level, origin, base_feature, function, message
            FROM tc_logs
            WHERE account_id = 1
            ORDER BY seq DESC
            LIMIT 500;
            """),
        new SqlExample("log-search", "Search log messages", "free-text search across every field of every log line", """
            -- case-insensitive substring search — change 'disconnect' to whatever you are chasing
            SELECT ts, account, adapter_type, origin, level, base_feature, function, message
            FROM tc_logs
            WHERE message ILIKE '%disconnect%'
               OR function ILIKE '%disconnect%'
               OR base_feature ILIKE '%disconnect%'
            ORDER BY seq DESC
            LIMIT 200;
            """),
        new SqlExample("log-volume", "Log volume by account and level", "who is logging what, and when they last said anything", """
            SELECT account_id, account, adapter_type, level,
                   count(*) AS lines,
                   min(ts)  AS first_line,
                   max(ts)  AS last_line
            FROM tc_logs
            GROUP BY ALL
            ORDER BY account_id, lines DESC;
            """),
        // `tc_orders` is the trading journal: one row per order event, with `ui_ticket_id`
        // tying a ticket's lifecycle back together.
        new SqlExample("tc-orders-latest", "Trading journal — latest", "every order event: request, MELRORO OnOrder, timeout, reconcile", """
            SELECT seq, ts, account, event, order_type, status, symbol, direction, lots,
                   price, response_price, response_lots, slippage, duration_ms, ui_ticket_id, order_id,
                   broker_trade_id, error
            FROM tc_orders
            ORDER BY seq DESC
            LIMIT 200;
            """),
        new SqlExample("tc-orders-ticket", "Trading journal — one ticket's story", "every row for the most recent ticket, in order", """
            SELECT seq, ts, event, status, order_id, broker_trade_id, response_price, slippage, duration_ms, error
            FROM tc_orders
            WHERE ui_ticket_id = (SELECT ui_ticket_id FROM tc_orders WHERE event = 'request' ORDER BY seq DESC LIMIT 1)
            ORDER BY seq;
            """),
        new SqlExample("tc-orders-fills", "Fills and slippage", "MELRORO-reported fills with its own slippage and duration", """
            SELECT ts, account, order_type, symbol, direction, lots, price, response_price,
                   response_lots, slippage, duration_ms
            FROM tc_orders
            WHERE event = 'onorder' AND status = 'FILLED'
            ORDER BY seq DESC
            LIMIT 200;
            """),
        new SqlExample("tc-orders-problems", "Rejects, errors and timeouts", "anything that did not fill cleanly", """
            SELECT seq, ts, account, event, order_type, status, symbol, direction, lots, error, ui_ticket_id
            FROM tc_orders
            WHERE status IN ('REJECTED', 'ERROR', 'TIMED_OUT', 'NO_CONFIRMATION', 'UNKNOWN', 'RECONCILED')
               OR event IN ('timeout', 'error', 'reconcile')
            ORDER BY seq DESC
            LIMIT 200;
            """),
    };

    /// <summary>
    /// A null id returns null without scanning. Otherwise the method scans All in sidebar order and
    /// returns the first entry whose Id matches exactly; the == comparison is ordinal and
    /// case-sensitive, so "Recent-Ticks" finds nothing while "recent-ticks" finds the Recent ticks
    /// entry. A miss returns null, and SqlEditorModel.LoadExample then returns false and leaves the
    /// buffer untouched. Because the scan stops at the first match, ids must stay unique for every
    /// entry to be reachable.
    /// </summary>
    public static SqlExample? ById(string? id)
        => id is null ? null : All.FirstOrDefault(e => e.Id == id);
}
