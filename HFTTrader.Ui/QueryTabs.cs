using System.Text.RegularExpressions;
using HFTTrader.Core.Services;

namespace HFTTrader.Ui;

/// <summary>
/// One query result shown in its own tab.
/// </summary>
public sealed class QueryResultTab
{
    public required string Key { get; init; }          // stable tab id
    public required int Index { get; init; }           // creation order — #n
    public required string Title { get; init; }        // "Query #3 · ticks"

    /// <summary>The statement that produced it — what re-run does, verbatim.</summary>
    public required string Sql { get; init; }

    /// <summary>Primary table, when there is one.</summary>
    public string? Table { get; init; }

    public DateTime RanUtc { get; set; } = DateTime.UtcNow;
    public DuckDbSink.QueryResult Result { get; set; } = new();
    public ResultGrid Grid { get; set; } = new([], Array.Empty<string[]>());
}

/// <summary>
/// The set of open result tabs, keyed by tab id.
/// </summary>
public sealed class QueryTabs
{
    private readonly Dictionary<string, QueryResultTab> _tabs = new(StringComparer.Ordinal);
    private int _next;

    public QueryResultTab Open(string sql, DuckDbSink.QueryResult result, string? table = null)
    {
        // Pre-increment makes the first tab #1, and numbers are never reused after a tab closes.
        int n = ++_next;
        var tab = new QueryResultTab { Key = $"q:{n}", Index = n, Title = TitleFor(n, sql, table), Sql = sql, Table = table };
        Fill(tab, result);
        // Indexer assignment, not Add, so writing the same key twice replaces the entry instead of
        // throwing.
        _tabs[tab.Key] = tab;
        return tab;
    }

    /// <summary>Re-run the statement in place — the tab keeps its place and its identity.</summary>
    public void Refill(QueryResultTab tab, DuckDbSink.QueryResult result)
    {
        Fill(tab, result);
        // Same key, same object: the tab keeps its number and title and only its contents change.
        _tabs[tab.Key] = tab;
    }

    private static void Fill(QueryResultTab tab, DuckDbSink.QueryResult result)
    {
        tab.Result = result;
        // The grid is rebuilt together with the result so both always describe the same run.
        tab.Grid = new ResultGrid(result.GridColumns(), result.Rows);
        tab.RanUtc = DateTime.UtcNow;
    }

    public QueryResultTab? Get(string key) => _tabs.TryGetValue(key, out var tab) ? tab : null;
    public void Close(string key) => _tabs.Remove(key);
    public int Count => _tabs.Count;

    /// <summary>
    /// A tab's title: the number plus the primary table, when one is known.
    /// <c>EXPLAIN SELECT … FROM ticks …</c> reads <c>Query #3 · ticks</c>; a
    /// statement without a recognised table reads <c>Query #3</c>.
    /// </summary>
    public static string TitleFor(int n, string sql, string? table = null)
    {
        // An explicit table wins over parsing, so callers can override a wrong guess from the
        // regex.
        string? primary = table ?? PrimaryTable(sql);
        return primary is null ? $"Query #{n}" : $"Query #{n} · {primary}";
    }

    /// <summary>
    /// Only the first FROM counts, so a subquery or join earlier in the text decides the title.
    /// </summary>
    private static readonly Regex FromRx = new(
        @"\bFROM\s+(?<t>""?[A-Za-z_][A-Za-z0-9_$]*""?(?:\.""?[A-Za-z_][A-Za-z0-9_$]*""?)*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string? PrimaryTable(string? sql)
    {
        if (string.IsNullOrWhiteSpace(sql)) return null;
        Match m = FromRx.Match(sql);
        if (!m.Success) return null;
        // Quotes are stripped and only the last dotted part is kept, e.g. "main"."ticks" gives
        // ticks.
        string t = m.Groups["t"].Value.Replace("\"", "");
        int dot = t.LastIndexOf('.');
        if (dot >= 0) t = t[(dot + 1)..];
        return t.Length > 0 ? t : null;
    }
}
