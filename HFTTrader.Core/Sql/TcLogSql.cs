using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace HFTTrader.Core.Sql;

/// <summary>
/// Building blocks for the SQL editor's MELRORO-logs query. The logs live in DuckDB's
/// `tc_logs` table and are queried there, not mirrored.
///
/// ALWAYS scoped to ONE account: tc_logs carries one log stream per connected account, and
/// an unscoped query would interleave connections.
/// </summary>
public static class TcLogSql
{
    /// <summary>Output columns, bare and in order — `ts` is returned as epoch milliseconds
    /// (`ts_ms`). No two columns share a name: a grid binding by header name would otherwise
    /// lose one of them.</summary>
    public const string Columns = "seq, epoch_ms(ts) AS ts_ms, level, level_code, origin, base_feature, function, message";

    /// <summary>Columns for the console query — <c>origin</c> and <c>base_feature</c> are what
    /// make a repeated message intelligible.</summary>
    public const string ConsoleColumns = "ts, level, origin, base_feature, function, message, seq";

    /// <summary>The `WHERE` terms for one refresh. `beforeSeq` pages back down from an older
    /// window boundary (`seq < x`).</summary>
    public static List<string> Where(
        long accountId,
        IReadOnlyCollection<int> levelCodes,
        IReadOnlyCollection<string> origins,
        string? search,
        long? beforeSeq)
    {
        // The account term always comes first and is never dropped, so every page stays scoped to
        // one account.
        var wh = new List<string> { "account_id = " + accountId.ToString(CultureInfo.InvariantCulture) };

        // Every level ticked gives "true", which is left out instead of becoming a no-op term.
        var level = LevelPredicate(levelCodes);
        if (level != "true") wh.Add(level);

        // Nothing ticked means nothing shown.
        if (origins.Count == 0) wh.Add("false");
        else if (origins.Count < Origins.Length)
            wh.Add("origin IN (" + string.Join(", ", origins.Select(Quote)) + ")");

        // A null, empty or all-whitespace search adds no term.
        var q = (search ?? "").Trim();
        if (q.Length > 0)
        {
            // `lower(x) LIKE '%q%'` rather than ILIKE.
            var probe = Quote("%" + q.ToLowerInvariant() + "%");
            // The same pattern is tested against each search field with OR, and the group is
            // wrapped in parentheses so the AND-joined terms around it keep it as one condition.
            wh.Add("(" + string.Join(" OR ", SearchFields.Select(f => $"lower({f}) LIKE {probe}")) + ")");
        }

        // Exclusive bound: the row with seq equal to the boundary is not shown again when paging
        // back.
        if (beforeSeq is { } before)
            wh.Add("seq < " + before.ToString(CultureInfo.InvariantCulture));

        // Never empty, since the account term is always present, so Page's WHERE always has at
        // least one term.
        return wh;
    }

    /// <summary>Collapses to `true` when every level is selected, so the common case reads as no
    /// condition at all instead of a five-element `IN` list.</summary>
    public static string LevelPredicate(IReadOnlyCollection<int> levelCodes)
    {
        // Nothing ticked shows nothing, matching the origins rule in Where.
        if (levelCodes.Count == 0) return "false";

        // Duplicates are dropped before counting, so {2,2,3,4} is still seen as the three codes
        // 2..4.
        var codes = levelCodes.Distinct().OrderBy(c => c).ToArray();
        // This compares counts, not values, so it relies on the codes being in 0..Levels.Length-1.
        if (codes.Length == Levels.Length) return "true";

        // A contiguous run ending at the highest level reads as a threshold ("WARN and above"
        // is `level_code >= 2`) rather than the IN list it reduces to.
        if (codes[^1] - codes[0] == codes.Length - 1 && codes[^1] == Levels.Length - 1)
            return "level_code >= " + codes[0].ToString(CultureInfo.InvariantCulture);

        // One code that is not the top level gives an equality, e.g. {1} gives "level_code = 1",
        // while {4} has already become ">= 4".
        if (codes.Length == 1) return "level_code = " + codes[0].ToString(CultureInfo.InvariantCulture);
        // Any other set is a sorted IN list, e.g. {3,0,1} gives "level_code IN (0, 1, 3)".
        return "level_code IN (" + string.Join(", ", codes.Select(c => c.ToString(CultureInfo.InvariantCulture))) + ")";
    }

    /// <summary>A single page: the newest `limit` rows matching the filter, older than
    /// `beforeSeq` when paging back.</summary>
    public static string Page(
        long accountId,
        IReadOnlyCollection<int> levelCodes,
        IReadOnlyCollection<string> origins,
        string? search,
        long? beforeSeq,
        int limit,
        string? columns = null)
        => $"SELECT {columns ?? Columns}\n"
           + "FROM tc_logs\n"
           + "WHERE " + string.Join("\n  AND ", Where(accountId, levelCodes, origins, search, beforeSeq)) + "\n"
           + "ORDER BY seq DESC\n"
           + "LIMIT " + Math.Max(1, limit).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The SQL console's seed for this account — the same filtered page, in the console column
    /// set, under a comment header naming the account.
    /// </summary>
    public static string ForConsole(
        long accountId,
        string accountName,
        IReadOnlyCollection<int> levelCodes,
        IReadOnlyCollection<string> origins,
        string? search,
        int limit)
        => "-- " + (string.IsNullOrWhiteSpace(accountName)
                ? "account " + accountId.ToString(CultureInfo.InvariantCulture)
                : accountName) + " · Logs — ts is naive UTC, ordered by seq (ms timestamps tie constantly)\n"
           + "-- level_code: 0 DEBUG · 1 INFO · 2 WARN · 3 ERROR · 4 FATAL\n"
           + Page(accountId, levelCodes, origins, search, beforeSeq: null, limit, ConsoleColumns)
           + ";";

    /// <summary>Single-quoted SQL string literal with embedded quotes doubled.</summary>
    public static string Quote(string s) => "'" + s.Replace("'", "''") + "'";

    /// <summary>Log levels by level_code, and the log origins.</summary>
    public static readonly string[] Levels = { "DEBUG", "INFO", "WARN", "ERROR", "FATAL" };
    /// <summary>
    /// An origin set smaller than this list becomes an IN filter; a set of the same size or larger
    /// adds no origin term.
    /// </summary>
    public static readonly string[] Origins = { "SYS", "MD", "TD" };

    /// <summary>The columns a &quot;contains&quot; search looks in.</summary>
    public static readonly string[] SearchFields = { "message", "function", "base_feature" };
}
