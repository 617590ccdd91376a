using System.Runtime.CompilerServices;
using HFTTrader.Core;
using HFTTrader.Core.Mcp;
using HFTTrader.Core.Services;
using HFTTrader.Core.Sql;
using MELRORO;

namespace HFTTrader.Mcp;

/// <summary>One account's situation as an agent — or an operator watching the server log — reads it: a
/// verdict to branch on, the counters that justify the verdict, and the issues as sentences.
/// Everything quoted is read, never commanded: nothing here starts or stops a connector.</summary>
public sealed record AccountHealth(
    string Id, string Name, string Connector,
    string Verdict, IReadOnlyList<string> Issues,
    bool Running, string Connection, string Progress,
    double? UptimeSeconds,
    long CatalogSymbols, int SubscribedSymbols, int StreamingSymbols,
    long TicksTotal, long QuotesPerSecond, double? LastQuoteAgeSeconds,
    long LogErrors, long LogWarnings, long LogFatals, int RecentErrorLines,
    int UnmappedQuoteSymbols,
    double? LastPingMs, DateTime? LastPingAtUtc,
    string? Balance, string? Equity, string? Currency,
    int OrderBooksStreaming = 0, long OrderBooksPerSecond = 0)
{
    /// <summary>How long the feed may stay silent before the account is called degraded: a minute with
    /// subscribed symbols and no quote means the feed is stuck — or the market is genuinely closed,
    /// which the issue text leaves to the reader.</summary>
    public static readonly TimeSpan QuietAfter = TimeSpan.FromSeconds(60);

    /// <summary>After a start or reconnect no quote can exist yet, so the first minute's silence is not
    /// news: until this grace passes a symbol-bearing, non-Running account stays Starting.</summary>
    public static readonly TimeSpan StartGrace = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Each adapter read sits in its own try, so one failed counter leaves that field at its
    /// default and the rest of the report intact.
    /// </summary>
    public static AccountHealth Of(TCAccountRecord rec, TcAccountStore store, MarketDataStore md, DuckDbSink? sink = null)
    {
        var state = store.State(rec.Id);
        var adapter = store.Adapter(rec.Id);
        var itaid = TcAccountStore.Itaid(rec);
        var issues = new List<string>();

        double? uptime = null;
        long catalog = 0, qps = 0, logErr = 0, logWarn = 0, logFatal = 0;
        string? balance = null, equity = null, currency = null;
        if (adapter is not null)
        {
            try { uptime = adapter.Uptime.TotalSeconds; } catch { /* counter race */ }
            try { catalog = adapter.SymbolsCount; } catch { }
            try { qps = adapter.CounterQuotes?.ProcessedPerSecond ?? 0; } catch { }
            try
            {
                logErr = adapter.LogCounterError;
                logWarn = adapter.LogCounterWarn;
                logFatal = adapter.LogCounterFatal;
            }
            catch { }
            // the side-character gate, mirroring the UI: a quoted currency isn't an account currency.
            try
            {
                if (adapter.EnabledAccountBase && !string.IsNullOrEmpty(adapter.Currency))
                {
                    // Invariant "0.##" gives at most two decimals and no group separators: 1234.5
                    // gives "1234.5" and 10.006 gives "10.01".
                    balance = adapter.Balance.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                    equity = adapter.Equity.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                    currency = adapter.Currency;
                }
            }
            catch { }
        }

        // With no adapter, subscribed stays 0, so the quote-silence checks below never fire for
        // that account.
        int subscribed = adapter is null ? 0 : SafeCount(() => store.SubscribedCount(rec.Id));
        int streaming = md.StreamingCount(itaid);
        long ticksTotal = md.TicksFor(itaid);

        DateTime? lastQuote = null;
        foreach (var q in md.For(itaid))
            if (lastQuote is null || q.LastUtc > lastQuote) lastQuote = q.LastUtc;
        // A DateTime.MinValue stamp counts as never quoted; Math.Max clamps a stamp slightly in
        // the future to an age of 0.
        var quoteAge = lastQuote is { } ts && ts > DateTime.MinValue
            ? Math.Max(0, (DateTime.UtcNow - ts).TotalSeconds) : (double?)null;

        // the depth feed runs alongside quotes and its silence is not a verdict of its own, so it is
        // reported, not judged: an agent learns whether the feed is quiet (0/s across a streaming book)
        // from the same read.
        int booksStreaming = 0;
        long booksPerSecond = 0;
        if (adapter is not null)
            try
            {
                // foreach, not LINQ: OrderBooksPerSecond is the sum of ProcessedPerSecond over the books.
                foreach (var book in adapter.OrderBooks.Values)
                {
                    booksStreaming++;
                    booksPerSecond += book.Counter.ProcessedPerSecond;
                }
            }
            catch { /* counter race — an unreadable board is absent, never a crash */ }

        int dead = adapter is null ? 0 : SafeCount(() => store.DeadMessageSymbols(rec.Id).Count);

        // the connector's own complaints: ERROR/FATAL lines inside the last five minutes.
        int errLines = 0;
        if (sink is not null && adapter is not null)
            try
            {
                // At most 50 rows are read before the five-minute filter, so this count never
                // exceeds 50.
                errLines = sink.ReadTcLogs(itaid, [3 /*ERROR*/, 4 /*FATAL*/], TcLogSql.Origins, null, null, 50)
                    .Rows.Count(r => r.TsUtc >= DateTime.UtcNow.AddMinutes(-5));
            }
            catch { /* the log read may not fail the answer */ }

        string verdict;
        // The branches run from most to least severe: stopped, then down, then not yet running,
        // then judging the feed.
        if (!state.Running)
        {
            verdict = "stopped";
        }
        else if (state.Progress == TCConnectionProgressStatus.FAILED_TO_START
                 || state.Connection is TCConnectionStatus.DISCONNECTING or TCConnectionStatus.DISCONNECTED or TCConnectionStatus.ERROR)
        {
            verdict = "down";
            issues.Add(state.Progress == TCConnectionProgressStatus.FAILED_TO_START
                ? "the connector failed to start — read account_logs (min_level ERROR) for the reason"
                : $"connection is {state.Connection}");
        }
        else if (state.Progress != TCConnectionProgressStatus.READY)
        {
            // With a grace of 90 s, an uptime of 120 s gives degraded and 45 s gives starting; an
            // unknown uptime also stays starting.
            verdict = uptime is { } up && up > StartGrace.TotalSeconds ? "degraded" : "starting";
            if (verdict == "degraded")
                issues.Add($"still at {state.Progress} after {uptime:0} s");
        }
        else
        {
            verdict = "healthy";
            // This grace check must come before the stall check. Otherwise a freshly started
            // account with no quote yet would be reported as degraded.
            if (subscribed > 0 && quoteAge is null && qps == 0
                && uptime is { } upSoFar && upSoFar <= StartGrace.TotalSeconds)
            {
                verdict = "starting";
                issues.Add($"{subscribed} symbol(s) subscribed, waiting for the first quote");
            }
            else if (subscribed > 0 && (quoteAge is null || quoteAge > QuietAfter.TotalSeconds) && qps == 0)
            {
                verdict = "degraded";
                issues.Add(quoteAge is null
                    ? $"{subscribed} symbol(s) subscribed but no quote received yet (feed stalled, or the market is closed)"
                    : $"no quote for {quoteAge:0} s while {subscribed} symbol(s) are subscribed (feed stalled, or the market is closed)");
            }
        }

        // Error lines only turn healthy into degraded. They never change stopped, down or
        // starting, but the issue is still listed.
        if (state.Running && errLines > 0)
        {
            if (verdict == "healthy") verdict = "degraded";
            issues.Add($"{errLines} ERROR/FATAL log line(s) in the last 5 min");
        }
        // Off-catalog symbols are reported as an issue but never change the verdict.
        if (state.Running && dead > 0)
            issues.Add($"{dead} quote symbol(s) arrive that are not in the catalog");

        return new AccountHealth(rec.Id, rec.Name, rec.AdapterType,
            verdict, issues,
            state.Running, state.Connection.ToString(), state.Progress.ToString(),
            uptime, catalog, subscribed, streaming, ticksTotal, qps, quoteAge,
            logErr, logWarn, logFatal, errLines, dead, rec.LastPingMs, rec.LastPingAt,
            balance, equity, currency, booksStreaming, booksPerSecond);
    }

    /// <summary>An enumerating-while-inserted Dictionary on a dying adapter should cost a counter, not
    /// the whole answer.</summary>
    private static int SafeCount(Func<int> f) { try { return f(); } catch { return 0; } }
}
