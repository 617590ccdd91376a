/*
 * Exposes MCP tools over venue market history: queuing M1-bar or tick downloads for a running
 * account, reporting stored coverage, listing and cancelling download jobs, exporting stored data
 * to per-symbol CSV files, and fetching bars live from the adapter without storing them. Each tool
 * first resolves the account through the account store, then maps user-supplied symbols to
 * symbol-book keys with SymbolKey before calling MarketHistoryService or the DuckDB sink. Period
 * and time arguments go through Window and ParseUtc, so every time handed on is UTC. Every tool
 * returns a JSON string built by Json.Of, and invalid input is reported by throwing Fail.With.
 */
using System.ComponentModel;
using System.Globalization;
using HFTTrader.Core.Mcp;
using HFTTrader.Core.Services;
using ModelContextProtocol.Server;
using MELRORO;

namespace HFTTrader.Mcp.Tools;

/// <summary>Stored venue history: the OHLCV bars (M1) and the venue ticks (TICK) downloaded from a TC adapter, plus reading them back and exporting them as TCHistoryCsv-format CSV files for backtesting.</summary>
[McpServerToolType]
public sealed class HistoryTools
{
    /// <summary>
    /// Source of account records, each account's symbol book, and the live adapter of a running
    /// account.
    /// </summary>
    private readonly TcAccountStore _store;
    /// <summary>
    /// Used here only to read bar and tick coverage rows.
    /// </summary>
    private readonly DuckDbSink _sink;
    /// <summary>
    /// Owns the download job queue, the job list, cancellation and the CSV export.
    /// </summary>
    private readonly MarketHistoryService _history;

    public HistoryTools(TcAccountStore store, DuckDbSink sink, MarketHistoryService history)
    {
        _store = store;
        _sink = sink;
        _history = history;
    }

    [McpServerTool(Name = "history_download", Title = "Download market history", OpenWorld = true)]
    [McpScope(McpScope.Manage)]
    [Description("Download market history from a RUNNING account's venue and STORE it in the capture database — the Market History page's Download. Only two kinds exist: timeframe M1 = 1-minute bars (table ohlcv_bars; MT4/MT5/RenlaZo/Simulation), per UTC day or per UTC month; timeframe TICK = the venue's bid/ask ticks (table venue_ticks; MT5/Simulation), per UTC day. Give period \"2026-10-22\" (a day) or \"2026-10\" (a month, M1 only); default today. from/to (UTC ISO 8601) narrow it further within the same limits. One job per symbol, queued per account and run one at a time; re-downloading replaces. Every step is logged in the account's TC log (account_logs, origin MD). With wait_seconds > 0 it waits for the jobs and reports each.")]
    public async Task<string> HistoryDownload(
        [Description("Account name or id (must be running).")] string account,
        [Description("Symbols — names or keys from account_symbols.")] string[] symbols,
        [Description("M1 or TICK. Default M1.")] string timeframe = "M1",
        [Description("\"yyyy-MM-dd\" for one UTC day, \"yyyy-MM\" for one UTC month (M1 only). Default: today.")] string? period = null,
        [Description("Optional start inside the period, UTC ISO 8601.")] string? from = null,
        [Description("Optional end inside the period, UTC ISO 8601.")] string? to = null,
        [Description("Seconds to wait for the jobs to finish, 0–600. Default 120.")] int waitSeconds = 120,
        CancellationToken ct = default)
    {
        TCAccountRecord acct = Resolve.Account(_store, account);
        // Only non-tick timeframes reach ParseTf, because ParseTf rejects anything but M1 and
        // would refuse "TICK".
        bool ticks = IsTick(timeframe);
        TCBarTimeframe tf = ticks ? TCBarTimeframe.M1 : ParseTf(timeframe);
        // A null symbols array becomes an empty list. Any unknown symbol throws before a job is
        // queued, so a bad name in the list queues nothing. Unlike the export tool, duplicates are
        // not removed here.
        List<string> keys = (symbols ?? Array.Empty<string>()).Select(sy => SymbolKey(acct, sy)).ToList();
        // Month periods are allowed only for bars; a tick download with a month period fails
        // inside Window.
        var (fromUtc, toUtc) = Window(period, from, to, allowMonth: !ticks);
        IReadOnlyList<HistoryJob> jobs;
        try
        {
            jobs = ticks ? _history.EnqueueTicks(acct.Id, keys, fromUtc, toUtc) : _history.Enqueue(acct.Id, keys, tf, fromUtc, toUtc);
        }
        catch (InvalidOperationException ex)
        {
            throw Fail.With(ex.Message);
        }

        // The && short-circuits, so waitSeconds of 0 or less skips waiting entirely and finished
        // stays false. Otherwise the wait is clamped to 1–600 seconds, e.g. 900 becomes 600. The
        // job list is returned whether or not the wait finished.
        bool finished = waitSeconds > 0 && await _history.WaitAsync(jobs, TimeSpan.FromSeconds(Math.Clamp(waitSeconds, 1, 600)), ct);
        return Json.Of(new
        {
            account = acct.Name,
            timeframe = ticks ? "TICK" : tf.ToString(),
            from_utc = fromUtc,
            to_utc = toUtc,
            finished,
            jobs = jobs.Select(JobView).ToList(),
        });
    }

    [McpServerTool(Name = "history_coverage", Title = "Stored market history", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("What venue history is stored for an account: bars (table ohlcv_bars) per symbol and timeframe, and ticks (table venue_ticks, timeframe TICK) — first and last row (UTC), the count and when it was downloaded. Query the rows themselves with capture_query.")]
    public string HistoryCoverage(
        [Description("Account name or id.")] string account,
        [Description("Only M1 or only TICK.")] string? timeframe = null)
    {
        TCAccountRecord acct = Resolve.Account(_store, account);
        long accountId = TcAccountStore.Itaid(acct);
        // IsTick is only evaluated when timeframe is non-null, because it calls Trim. "TICK" or
        // "TICKS" selects tick coverage; any other non-null value, and a null value, selects M1
        // bar coverage.
        List<OhlcvCoverage> rows = timeframe != null && IsTick(timeframe) ? _sink.ReadVenueTickCoverage(accountId) : _sink.ReadOhlcvCoverage(accountId, TCBarTimeframe.M1);
        if (timeframe == null)
        {
            // With no timeframe filter, tick coverage rows are appended after the bar rows, so
            // both kinds appear in one list.
            rows.AddRange(_sink.ReadVenueTickCoverage(accountId));
        }

        // symbols_with_history is the number of coverage rows, so a symbol that has both bars and
        // ticks is counted twice when no filter is given.
        return Json.Of(new
        {
            account = acct.Name,
            symbols_with_history = rows.Count,
            coverage = rows.Select(c => new { c.Symbol, c.WireId, c.Timeframe, first_utc = c.FirstUtc, last_utc = c.LastUtc, c.Bars, downloaded_utc = c.DownloadedUtc }).ToList(),
            query = "SQL: SELECT * FROM ohlcv_bars WHERE account_id = " + TcAccountStore.Itaid(acct) + " AND wire_id = '<key>' AND tf = 'M1' ORDER BY bucket",
        });
    }

    [McpServerTool(Name = "history_jobs", Title = "Market history jobs", ReadOnly = true, OpenWorld = false)]
    [Description("An account's history download jobs (queued, running with %, done, failed, cancelled), newest first.")]
    public string HistoryJobs(
        [Description("Account name or id.")] string account,
        [Description("Max rows. Default 50.")] int limit = 50)
    {
        TCAccountRecord acct = Resolve.Account(_store, account);
        return Json.Of(new
        {
            account = acct.Name,
            jobs = _history.Jobs(acct.Id).Take(Math.Clamp(limit, 1, 200)).Select(JobView).ToList(),
        });
    }

    [McpServerTool(Name = "history_cancel", Title = "Cancel history downloads", Idempotent = true, OpenWorld = false)]
    [McpScope(McpScope.Manage)]
    [Description("Cancel one history job (job_id from history_jobs) or every unfinished job of an account. Bars already received are kept.")]
    public string HistoryCancel(
        [Description("Account name or id.")] string account,
        [Description("One job id; omit to cancel all.")] string? jobId = null)
    {
        TCAccountRecord acct = Resolve.Account(_store, account);
        // Without a job id, every job of the account is cancelled and the service's count is
        // returned. With an id, the boolean result of Cancel becomes 1 or 0.
        int cancelled = jobId == null ? _history.CancelAll(acct.Id) : _history.Cancel(jobId) ? 1 : 0;
        return Json.Of(new
        {
            account = acct.Name,
            cancelled,
        });
    }

    [McpServerTool(Name = "history_export", Title = "Export market history to CSV", Idempotent = true, OpenWorld = false)]
    [McpScope(McpScope.Manage)]
    [Description("Write stored market data to CSV files for backtesting, in MELRORO's TCHistoryCsv format (UTC ISO-8601 times, comma separated: time_utc,open,high,low,close,volume — or time_utc,bid,ask for ticks). kind=bars exports the downloaded M1 venue bars (ohlcv_bars); kind=ticks exports the downloaded venue ticks (venue_ticks); kind=captured exports the ticks this app captured live. One file per symbol under the export folder (~/Downloads/HFTTrader/<account>/). The whole stored span unless from/to narrow it. Each export is logged in the account's TC log.")]
    public async Task<string> HistoryExport(
        [Description("Account name or id (need not be running).")] string account,
        [Description("Symbols — names or keys from account_symbols.")] string[] symbols,
        [Description("bars (M1), ticks (venue) or captured (this app's own ticks). Default bars.")] string kind = "bars",
        [Description("Range start, UTC ISO 8601. Default: everything stored.")] string? from = null,
        [Description("Range end, UTC ISO 8601. Default: everything stored.")] string? to = null)
    {
        TCAccountRecord acct = Resolve.Account(_store, account);
        // Kind is compared after trimming and lowercasing, so " Ticks " is accepted as ticks.
        string k = kind.Trim().ToLowerInvariant();
        if (k != "bars" && k != "ticks" && k != "captured")
        {
            throw Fail.With("kind must be bars, ticks or captured.");
        }

        // Both "ticks" and "captured" take the tick export path. The k == "ticks" argument below
        // tells the two apart: true selects downloaded venue ticks, false selects the app's
        // live-captured ticks.
        bool ticks = k != "bars";
        // Unlike downloads, from and to here are optional and unbounded. A missing end is passed
        // as null rather than defaulted.
        DateTime? fromUtc = from == null ? default(DateTime?) : ParseUtc(from, "from");
        DateTime? toUtc = to == null ? default(DateTime?) : ParseUtc(to, "to");
        // Distinct runs after mapping to keys, so a symbol given once by name and once by key is
        // exported only once.
        List<string> keys = (symbols ?? Array.Empty<string>()).Select(sy => SymbolKey(acct, sy)).Distinct().ToList();
        if (keys.Count == 0)
        {
            throw Fail.With("pick at least one symbol.");
        }

        List<object> files = new List<object>();
        // Symbols are exported one after another. An InvalidOperationException for one symbol is
        // recorded as that entry's error and the loop continues; any other exception aborts the
        // whole call.
        foreach (string key in keys)
        {
            try
            {
                // The export call is synchronous, so Task.Run moves it off the calling thread
                // while the tool awaits it.
                HistoryExport export = await Task.Run(() => ticks ? _history.ExportTicksCsv(acct.Id, key, k == "ticks", fromUtc, toUtc) : _history.ExportBarsCsv(acct.Id, key, fromUtc, toUtc));
                files.Add(new { key, kind = export.Kind, path = export.Path, rows = export.Rows, first_utc = export.FirstUtc, last_utc = export.LastUtc, elapsed_ms = Math.Round(export.Ms) });
            }
            catch (InvalidOperationException ex)
            {
                files.Add(new { key, error = ex.Message });
            }
        }

        return Json.Of(new
        {
            account = acct.Name,
            kind = k,
            timeframe = ticks ? "TICK" : "M1",
            root = _history.ExportRoot,
            files,
            format = ticks ? "time_utc,bid,ask" : "time_utc,open,high,low,close,volume",
        });
    }

    /// <summary>
    /// Shared JSON projection for the download and job-list tools. The state enum name is
    /// lowercased, percent and duration are rounded, both bars and sent carry j.Bars, and
    /// duration_ms is null while the job has no duration.
    /// </summary>
    private static object JobView(HistoryJob j) => new
    {
        id = j.Id,
        symbol = j.Symbol,
        key = j.SymbolKey,
        what = j.What,
        state = j.State.ToString().ToLowerInvariant(),
        percent = Math.Round(j.Percent),
        bars = j.Bars,
        sent = j.Bars,
        from_utc = j.FromUtc,
        to_utc = j.ToUtc,
        duration_ms = j.DurationMs.HasValue ? (double?)Math.Round(j.DurationMs.GetValueOrDefault()) : null,
        error = j.Error,
    };

    /// <summary>
    /// Matches "TICK" or "TICKS" in any case, ignoring surrounding whitespace. A null argument
    /// would throw on Trim, so callers must not pass null.
    /// </summary>
    private static bool IsTick(string timeframe) => timeframe.Trim().Equals("TICK", StringComparison.OrdinalIgnoreCase) || timeframe.Trim().Equals("TICKS", StringComparison.OrdinalIgnoreCase);

    private static TCBarTimeframe ParseTf(string timeframe)
    {
        // M1 is the only bar timeframe accepted; any other text, for example "H1", is rejected
        // here.
        if (!timeframe.Trim().Equals("M1", StringComparison.OrdinalIgnoreCase))
        {
            throw Fail.With("timeframe must be M1 (or TICK where ticks are meant) — only those two are downloaded.");
        }

        return TCBarTimeframe.M1;
    }

    private static (DateTime From, DateTime To) Window(string? period, string? from, string? to, bool allowMonth)
    {
        // A missing period means the current UTC day. A string that HistoryPeriod.Parse cannot
        // read (it returns null) becomes a tool error.
        HistoryPeriod historyPeriod = period == null ? HistoryPeriod.Day(DateTime.UtcNow) : HistoryPeriod.Parse(period) ?? throw Fail.With("period must be \"yyyy-MM-dd\" (a day) or \"yyyy-MM\" (a month).");
        if (historyPeriod.IsMonth && !allowMonth)
        {
            throw Fail.With("ticks are downloaded one day at a time — give period as \"yyyy-MM-dd\".");
        }

        // A period that has not started yet cannot be downloaded.
        if (!historyPeriod.HasStarted)
        {
            throw Fail.With(historyPeriod.Label + " has not started yet.");
        }

        // Missing from/to default to the period's own bounds. Given values must lie within those
        // bounds, with equality allowed; for example, a from one hour before a day period's start
        // is rejected.
        DateTime fromUtc = from == null ? historyPeriod.FromUtc : ParseUtc(from, "from");
        DateTime toUtc = to == null ? historyPeriod.ToUtc : ParseUtc(to, "to");
        if (fromUtc < historyPeriod.FromUtc || toUtc > historyPeriod.ToUtc)
        {
            throw Fail.With("from/to must lie inside " + historyPeriod.Label + " (UTC).");
        }

        return (fromUtc, toUtc);
    }

    private string SymbolKey(TCAccountRecord account, string symbol)
    {
        IReadOnlyList<TcAccountStore.TcSymbolRow> source = _store.SymbolBook(account.Id);
        // The first pass is an exact ordinal match on the key. A miss leaves text null, which
        // sends the lookup to the second pass. The exact key therefore wins over a row whose key
        // or name only matches when case is ignored.
        string? text = source.FirstOrDefault((TcAccountStore.TcSymbolRow r) => r.SymbolKey == symbol).SymbolKey;
        if (text == null)
        {
            // The second pass accepts the key or the display name, ignoring case, and takes the
            // first matching row in symbol-book order.
            text = source.FirstOrDefault((TcAccountStore.TcSymbolRow r) => string.Equals(r.SymbolKey, symbol, StringComparison.OrdinalIgnoreCase) || string.Equals(r.Name, symbol, StringComparison.OrdinalIgnoreCase)).SymbolKey;
        }

        return text ?? throw Fail.With($"\"{symbol}\" is not in {account.Name}'s symbol book (account_symbols lists it).");
    }

    [McpServerTool(Name = "ohlcv_history", Title = "Venue bar history", ReadOnly = true, OpenWorld = true)]
    [Description("Ask a RUNNING account's connector for OHLCV bar history from its venue (MT4/MT5/Simulation today) and return the M1 bars in UTC — nothing is stored. At most 31 days. Give either days (back from now) or from/to (UTC, ISO 8601). Returns the newest max_bars bars plus a summary.")]
    public async Task<string> OhlcvHistory(
        [Description("Account name or id (must be running).")] string account,
        [Description("Symbol name or key (from account_symbols).")] string symbol,
        [Description("M1 (the only bar timeframe). Default M1.")] string timeframe = "M1",
        [Description("How many days back from now (≤ 31). Default 1. Ignored when from is given.")] double days = 1.0,
        [Description("Range start, UTC ISO 8601 (e.g. 2026-10-20T00:00:00Z).")] string? from = null,
        [Description("Range end, UTC ISO 8601. Default now.")] string? to = null,
        [Description("Bars returned (newest), 1–2000. Default 200. The summary always counts all of them.")] int maxBars = 200,
        CancellationToken ct = default)
    {
        TCAccountRecord acct = Resolve.Account(_store, account);
        // A null adapter means the account is not running. The live fetch needs the adapter, so
        // nothing is read from storage as a fallback.
        ITCAdapter adapter = _store.Adapter(acct.Id) ?? throw Fail.With("\"" + acct.Name + "\" is not running — start it first.");
        if (!adapter.SupportsOHLCV)
        {
            throw Fail.With(acct.AdapterType + " does not provide OHLCV history.");
        }

        TCBarTimeframe tF = ParseTf(timeframe);
        string key = SymbolKey(acct, symbol);
        // The end defaults to now. Without from, the start is days before the end, with days
        // clamped to 0.01–31. For example, 45 gives 31 days and 0 gives 0.01 day, about 14.4
        // minutes. An explicit from is not limited to 31 days here.
        DateTime toUtc = to == null ? DateTime.UtcNow : ParseUtc(to, "to");
        DateTime fromUtc = from == null ? toUtc.AddDays(-Math.Clamp(days, 0.01, 31.0)) : ParseUtc(from, "from");
        TCOHLCVHistory history = await adapter.LoadOHLCVHistoryAsync(key, tF, fromUtc, toUtc, null, ct);
        // Returned bars are the last num entries of the array. For example, 1440 bars with maxBars
        // 200 skips the first 1240 and sets truncated to true. The totals and first/last times
        // still cover every bar.
        int num = Math.Clamp(maxBars, 1, 2000);
        return Json.Of(new
        {
            account = acct.Name,
            symbol = key,
            venue_name = history.Name,
            timeframe = tF.ToString(),
            requested_from_utc = history.FromUtc,
            requested_to_utc = history.ToUtc,
            complete = history.Complete,
            error = history.Error,
            total_bars = history.Bars.Length,
            first_bar_utc = history.Bars.Length == 0 ? default(DateTime?) : history.Bars[0].Time,
            last_bar_utc = history.Bars.Length == 0 ? default(DateTime?) : history.Bars[^1].Time,
            elapsed_ms = Math.Round(history.DurationMs),
            venue_utc_offset_minutes = adapter.VenueTimeOffset.TotalMinutes,
            truncated = history.Bars.Length > num,
            bars = history.Bars.Skip(Math.Max(0, history.Bars.Length - num)).Select(b => new object[] { b.Time, b.Open, b.High, b.Low, b.Close, b.Volume }).ToList(),
            columns = new[] { "time_utc", "open", "high", "low", "close", "volume" },
        });
    }

    private static DateTime ParseUtc(string s, string what)
    {
        // AssumeUniversal treats text without an offset as UTC, and AdjustToUniversal converts
        // text with an offset. For example, "10:00+02:00" becomes 08:00 UTC.
        if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime result))
        {
            throw Fail.With(what + " must be an ISO 8601 date/time (UTC).");
        }

        // Forces Kind to Utc on the result, so the value is UTC even when the parsed Kind was
        // something else.
        return DateTime.SpecifyKind(result, DateTimeKind.Utc);
    }
}
