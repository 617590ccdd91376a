/*
 * Serves one account's connector log lines from the capture sink as pages. The account is resolved
 * from a name or id and keyed by its ITAID. The level and origin filters become the arrays that
 * ReadTcLogs takes, and the sink applies them along with the text filter and the seq cursor. The
 * age filter runs afterwards, in memory, on the page already read. Paging works through
 * next_before_seq, which is the Seq of the last row returned and is passed back as beforeSeq.
 */
using System.ComponentModel;
using HFTTrader.Core;
using HFTTrader.Core.Services;
using HFTTrader.Core.Sql;
using ModelContextProtocol.Server;

namespace HFTTrader.Mcp.Tools;

/// <summary>
/// An account's connector log lines (session, trading, market data), read from the capture
/// database's tc_logs table.
/// </summary>
[McpServerToolType]
public sealed class LogTools(TcAccountStore store, DuckDbSink sink)
{
    private readonly TcAccountStore _store = store;
    private readonly DuckDbSink _sink = sink;

    [McpServerTool(Name = "account_logs", Title = "Connector logs", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Read an account's connector log (MELRORO's own lines, captured to the capture database) — "
        + "the place to find why an account failed to connect, dropped, or rejected something. Newest "
        + "first; page with before_seq.")]
    public string AccountLogs(
        [Description("Account name or id.")] string account,
        [Description("Lowest level: DEBUG, INFO, WARN, ERROR or FATAL. Default INFO.")] string? minLevel = null,
        [Description("Origins to include: SYS (session), MD (market data), TD (trading). Default all.")] string[]? origins = null,
        [Description("Only lines containing this text.")] string? contains = null,
        [Description("Only lines from the last N minutes.")] int? sinceMinutes = null,
        [Description("Continue below this seq (from a previous page's next_before_seq).")] long? beforeSeq = null,
        [Description("Max lines, 1–1000. Default 100.")] int limit = 100)
    {
        var a = Resolve.Account(_store, account);
        long itaid = TcAccountStore.Itaid(a);

        // minLevel is matched against TcLogSql.Levels, ignoring case. A null value defaults to
        // INFO, and an unknown name leaves FindIndex at -1, which fails below.
        var lvl = Array.FindIndex(TcLogSql.Levels,
            l => string.Equals(l, minLevel ?? "INFO", StringComparison.OrdinalIgnoreCase));
        if (lvl < 0)
            throw Fail.With($"min_level must be one of {string.Join(", ", TcLogSql.Levels)}.");
        // Levels are sent as indexes into TcLogSql.Levels: the chosen level plus every entry after
        // it. For example, a match at index 1 of five entries gives 1, 2, 3, 4.
        var levels = Enumerable.Range(lvl, TcLogSql.Levels.Length - lvl).ToArray();

        // Requested origins are upper-cased and unknown ones are dropped silently. The call fails
        // only when none survive. A null or empty array selects every origin.
        var want = origins is { Length: > 0 }
            ? origins.Select(o => o.ToUpperInvariant()).Where(o => TcLogSql.Origins.Contains(o)).ToArray()
            : TcLogSql.Origins;
        if (want.Length == 0)
            throw Fail.With($"origins must be among {string.Join(", ", TcLogSql.Origins)}.");

        var page = _sink.ReadTcLogs(itaid, levels, want, contains, beforeSeq, Math.Clamp(limit, 1, 1000));
        if (!page.Ok) throw Fail.With($"Capture store unavailable: {page.Error}");

        // Math.Abs makes a negative sinceMinutes count the same as a positive one. The cutoff only
        // trims the rows of this page, so fewer than limit lines can come back.
        DateTime? since = sinceMinutes.HasValue ? DateTime.UtcNow.AddMinutes(-Math.Abs(sinceMinutes.Value)) : null;
        // The cutoff is compared against TsUtc, so it assumes stored timestamps are UTC, matching
        // DateTime.UtcNow.
        var rows = page.Rows.Where(r => !since.HasValue || r.TsUtc >= since.Value).ToList();

        // more stays true only if no row was cut by the age filter. Once the cutoff has dropped a
        // line, further pages are reported as unneeded. When no rows remain, next_before_seq is
        // null, and the note uses AnyForAccount to tell an empty filter result from an account
        // that has never logged.
        return Json.Of(new
        {
            account = a.Name,
            returned = rows.Count,
            more = page.More && (since is null || rows.Count == page.Rows.Count),
            next_before_seq = rows.Count > 0 ? rows[^1].Seq : (long?)null,
            note = rows.Count == 0
                ? (page.AnyForAccount ? "no lines match the filter" : "this account has not logged anything yet")
                : null,
            rows = rows.Select(r => new
            {
                seq = r.Seq,
                ts = r.TsUtc,
                level = r.Level,
                origin = r.Origin,
                feature = r.BaseFeature,
                function = r.Function,
                message = r.Message,
            }).ToList(),
        });
    }
}
