using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace HFTTrader.Core.Services;

/// <summary>
/// Interactive-chart facade over TickChartService and TcAccountStore: account
/// name lookups for the picker + header, live subscription check, digits
/// resolution, and tick/bar page loads. This facade stays thin and disposes
/// nothing it is given.
/// </summary>
public sealed class SymbolChartService(TickChartService chart, TcAccountStore tc)
{
    /// <summary>
    /// Handlers attach directly to the underlying service, so unsubscribing here detaches them
    /// there.
    /// </summary>
    public event Action? Changed
    {
        add => chart.Changed += value;
        remove => chart.Changed -= value;
    }

    public bool Enabled => chart.Enabled;

    /// <summary>TC account name by ITAID — header breadcrumb + symbol-picker
    /// group label.</summary>
    public string? AccountName(long accountId) => tc.NameOf(accountId);

    /// <summary>Display digits for the symbol, as resolved by
    /// TickChartService.</summary>
    public int DigitsFor(long accountId, string symbol) => chart.DigitsFor(accountId, symbol);

    /// <summary>Ensure a live tick subscription for (account, symbol) — the
    /// "start live ticks" toggle. No-op when already subscribed or unknown.</summary>
    public Task EnsureSubscribedAsync(long accountId, string symbol)
    {
        // Account lookup is by ITAID, while the store calls below take the internal Id.
        var acc = tc.ByItaid(accountId);
        if (acc is null) return Task.CompletedTask;
        // Symbol names match case-insensitively, and the first catalog match wins.
        var sym = tc.Catalog(acc.Id)
            .FirstOrDefault(s => s.Name.Equals(symbol, StringComparison.OrdinalIgnoreCase));
        if (sym is null) return Task.CompletedTask;
        // Already-subscribed symbols are left untouched rather than resubscribed.
        if (tc.IsSubscribed(acc.Id, sym.WireId)) return Task.CompletedTask;
        tc.SetSubscription(acc.Id, sym.WireId, true);
        // The work is synchronous, and the returned Task only fits async callers.
        return Task.CompletedTask;
    }

    /// <summary>The newest 2,000 rows for the symbol (initial chart paint).</summary>
    public List<ChartTickRow> LoadRecentTicks(long accountId, string symbol) =>
        chart.LoadRecentTicks(accountId, symbol, TickChartService.PageRowCap);

    /// <summary>Up to 2,000 rows before the given UTC instant — the
    /// window-scroll / zoom-out backfill page.</summary>
    public List<ChartTickRow> LoadOlderTicks(long accountId, string symbol, DateTime beforeUtc) =>
        chart.LoadOlderTicks(accountId, symbol, beforeUtc, TickChartService.PageRowCap);

    /// <summary>The db's live edge as reported by TickChartService — the
    /// anchor that history backfill pages older than.</summary>
    public DateTime LiveEdgeUtc => chart.LiveEdgeUtc;

    /// <summary>One page of history before the given instant, optionally
    /// bounded by <paramref name="beforeMs"/> as well.</summary>
    public ChartTickPage LoadTickPage(long accountId, string symbol, DateTime beforeUtc, long beforeMs = long.MaxValue) =>
        chart.LoadTickPage(accountId, symbol, beforeUtc, beforeMs);

    /// <summary>Open the live-tail query for (account, symbol). May return
    /// null, e.g. when the engine is disabled or the account unknown.
    /// Caller must dispose.</summary>
    public TickChartService.LiveTicks? OpenLive(long accountId, string symbol) =>
        chart.OpenLive(accountId, symbol);

    /// <summary>Read the initial tail from the live query. Caller owns
    /// <paramref name="live"/>.</summary>
    public ChartTickPage? LoadInitial(TickChartService.LiveTicks? live) => chart.LoadInitial(live);

    /// <summary>Re-read the live query past the supplied timestamp. Caller
    /// owns <paramref name="live"/>.</summary>
    public ChartTickPage ReadLive(TickChartService.LiveTicks? live, long lastMs) =>
        chart.ReadLive(live, lastMs, null);

    /// <summary>Bar-overlay load: at most 500 of the newest bars for the
    /// timeframe. Caller owns threading.</summary>
    public List<ChartBarRow> LoadRecentBars(long accountId, string symbol, string timeframe) =>
        chart.LoadRecentBars(accountId, symbol, timeframe, 500);

    /// <summary>Up to 500 bars before <paramref name="beforeUtc"/>, same
    /// source as <see cref="LoadRecentBars"/> — the window-scroll / zoom-out
    /// backfill page.</summary>
    public List<ChartBarRow> LoadOlderBars(long accountId, string symbol, string timeframe, DateTime beforeUtc) =>
        chart.LoadOlderBars(accountId, symbol, timeframe, beforeUtc, 500);

    /// <summary>Which history source settles this account, symbol and
    /// timeframe — the source the bar loads would read.</summary>
    public (DateTime? ChartDateUtc, MELRORO.TCBarTimeframe? Timeframe, DateTime? RunFinishedUtc) BarSources(long accountId, string symbol, string timeframe) =>
        chart.BarSources(accountId, symbol, timeframe);

    /// <summary>The newest tick row for the symbol, used as a live mark
    /// fallback. Null when there is none.</summary>
    public ChartTickRow? LiveTail(long accountId, string symbol) =>
        chart.LiveTail(accountId, symbol);
}
