using HFTTrader.Core;

namespace HFTTrader.Ui;

/// <summary>
/// Thin indirection that keeps the CaptureDb file name literal out
/// of the UI. <see cref="App"/> owns the env lookup
/// and the open/close ordering against
/// WithCapture's service; the Logs and Data-tree panels take this
/// interface instead of the service so both windows observe the
/// single <see cref="CaptureDb"/> instance <see cref="WithCapture"/>
/// opened — the bucket-close force-dump and the two-writer rule need
/// that (two opens would be two CaptureDb instances in one engine
/// process).
/// </summary>
public interface ICaptureReads
{
    /// <summary>
    /// Mirrors <c>App.CaptureEnabled</c>. The Logs and Data-tree panels
    /// must re-check this themselves: WebApp's initial-render lifecycle
    /// calls reach the panels before App.OnInitialized attaches (or
    /// skips) the capture service, so a field read at init-render would
    /// see null on every boot and latch the capture-off branch for the
    /// page's whole lifetime.
    /// </summary>
    bool Enabled { get; }

    /// <summary>
    /// Highwater seq for the per-account <c>tclogs:{accountId}</c>
    /// cursor. Exposed so the Logs panel can detect self-flush and
    /// skip its native <c>tclog-persisted</c> reload — same intent as
    /// <see cref="WithCapture.LastFlushedTcLogSeq"/>.
    /// </summary>
    long TcLogsPersisted { get; }

    /// <summary>
    /// Filtered page query. Levels / origins are sets to match the
    /// panel's multi-select chip model. <paramref name="search"/> is
    /// the panel's "raw substring with LIKE-wildcard escape" semantic.
    /// </summary>
    TcLogPage ReadTcLogs(long accountId,
        IReadOnlyCollection<int> levelCodes,
        IReadOnlyCollection<string> origins,
        string? search,
        long? beforeSeq,
        int limit);

    /// <summary>
    /// Fetch closed-bar persistence rows for one melroro rate stream.
    /// <paramref name="table"/> is one of the "MELRORO*"-prefixed
    /// <see cref="CaptureDb.MelroroBarTables"/> names — validated
    /// internally before reaching SQL composition. Result rows are
    /// (<c>ts</c>, <c>ticks</c>) pairs as stored.
    /// </summary>
    List<(DateTime Ts, long Ticks)> ReadMelroroRates(
        string table, long accountId, string symbol, DateTime fromUtc);

    /// <summary>
    /// "What series do I have for this account?" companion to
    /// <see cref="ReadMelroroRates"/>.
    /// Returns the (<c>symbol</c>, <c>ts</c>, <c>ticks</c>)
    /// rows for the named account from one table, in UTC. The Data-tree panel UNIONs across both
    /// spot bar tables per its source filter, then groups
    /// mid-bar tables into a per-base rollup row.
    /// </summary>
    List<(string Symbol, DateTime Ts, long Ticks)> ReadMelroroSymbolRates(
        string table, long accountId, DateTime fromUtc);

    /// <summary>
    /// Distinct account ids that have any persisted melroro-rate row.
    /// Keeps the accounts sidebar's per-account dot truthful across engine
    /// restarts. Returns empty when the capture DB is the no-op
    /// <c>CaptureDb.Null</c>.
    /// </summary>
    List<long> MelroroRateAccounts();

    /// <summary>
    /// Filtered page query over every (account, event) row from
    /// real placements plus the synthetic engine rows the C++
    /// TCMESSAGE dispatch lib stalls through (per-account).
    /// </summary>
    HFTTrader.Core.Services.TcOrderPage ReadTcOrders(
        long accountId, string? search,
        IReadOnlyCollection<string> events, int limit);
}
