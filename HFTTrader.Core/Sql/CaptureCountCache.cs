using System;
using HFTTrader.Core.Services;

namespace HFTTrader.Core.Sql;

/// <summary>
/// Row counts for the capture tables without a COUNT on every clock tick. A baseline is
/// taken from one durable COUNT (<see cref="DuckDbSink.CaptureTableCounts"/>) together with
/// the sink's live counters (<see cref="DuckDbSink.CaptureStats"/>) at that moment. Every
/// later read adds the growth of the live counters on top of the baseline, so the readout
/// may over-state by the rows still pending a flush.
/// </summary>
public sealed class CaptureCountCache
{
    /// <summary>Force a recount once the last attempt is this old — even when nothing moved,
    /// so the baseline can only ever drift by `MaxAge` worth of inserts.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Baseline row counts from the last successful COUNT, one per capture table.
    /// </summary>
    private long _bTicks, _bOrders, _bExecs, _bTcLogs;
    /// <summary>
    /// Live counter values read at the same moment as the baseline; later reads subtract these to
    /// get growth since the COUNT.
    /// </summary>
    private long _sTicks, _sOrders, _sExecs, _sTcLogs;
    /// <summary>
    /// MinValue makes IsStale true on the very first check, so the first recount is due at once.
    /// </summary>
    private DateTime _lastAttemptUtc = DateTime.MinValue;

    /// <summary>False until the first COUNT lands — or after <see cref="Invalidate"/>.</summary>
    public bool HasBaseline { get; private set; }

    /// <summary>When the baseline was counted; the default value until it is.</summary>
    public DateTime AsOfUtc { get; private set; }

    /// <summary>
    /// Called before every recount. A stalled sink then costs one wasted read per
    /// <see cref="MaxAge"/> window instead of one per clock tick.
    /// </summary>
    public void MarkAttempt(DateTime nowUtc) => _lastAttemptUtc = nowUtc;

    /// <summary>Adopt a COUNT that succeeded: durable rows AND the in-memory counters
    /// read together, so the very next delta needs no further sink call.</summary>
    public void SetBaseline(DuckDbSink.CaptureTableCounts counts, DuckDbSink.CaptureStats stats)
    {
        // A failed read returns before any field changes, so baseline and snapshot stay a matched
        // pair.
        if (!counts.Ok) return; // never clobber a good baseline with a failed read
        _bTicks = counts.Ticks;
        _bOrders = counts.Orders;
        _bExecs = counts.Execs;
        _bTcLogs = counts.TcLogs;
        _sTicks = stats.Ticks;
        _sOrders = stats.Orders;
        _sExecs = stats.Execs;
        _sTcLogs = stats.TcLogs;
        // A count with no timestamp is stamped with the local clock, so AsOfUtc is never left at
        // the default once a baseline exists.
        AsOfUtc = counts.AsOfUtc == default ? DateTime.UtcNow : counts.AsOfUtc;
        HasBaseline = true;
    }

    /// <summary>The cached count for a capture table, or null when there is no baseline
    /// or the table has no live counterpart in the counters.</summary>
    public long? For(string table, DuckDbSink.CaptureStats live) => table switch
    {
        "ticks" => Value(_bTicks, _sTicks, live.Ticks),
        "orders" => Value(_bOrders, _sOrders, live.Orders),
        "executions" => Value(_bExecs, _sExecs, live.Execs),
        "tc_logs" => Value(_bTcLogs, _sTcLogs, live.TcLogs),
        _ => null,
    };

    /// <summary>
    /// Growth is clamped at zero, so a counter that went backwards never shrinks the count below
    /// the baseline; e.g. baseline 1000, snapshot 50, live 30 gives 1000, and live 80 gives 1030.
    /// </summary>
    private long? Value(long baseline, long atBaseline, long now)
        => HasBaseline ? baseline + Math.Max(0, now - atBaseline) : null;

    /// <summary>True when no count/recount has been attempted within <see cref="MaxAge"/>.</summary>
    public bool IsStale(DateTime nowUtc) => nowUtc - _lastAttemptUtc >= MaxAge;

    /// <summary>
    /// Discard the baseline so the next clock counts fresh — connection changes, file
    /// switches, or a forced recount.
    /// </summary>
    public void Invalidate()
    {
        // The stored counts are left in place but ignored, since Value returns null while
        // HasBaseline is false.
        HasBaseline = false;
        // Stale + no baseline: the next recount is due immediately.
        _lastAttemptUtc = DateTime.MinValue;
    }
}
