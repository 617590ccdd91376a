namespace HFTTrader.Core.Services;

using System.Collections.Concurrent;
using System.IO.Compression;
using MELRORO;

/// <summary>
/// One history request — a download/replay command, shown as one row of Who | What | From | To | State.
/// </summary>
public sealed class HistoryJob
{
    /// <summary>
    /// First ten hex digits of a new GUID; short enough to show in a row, but not guaranteed
    /// unique.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N")[..10];
    public required string AccountId { get; init; }
    /// <summary>
    /// A dashed time span after an earlier Stop, which sets the state but with a null StartedUtc,
    /// has no clear rule here.
    /// </summary>
    public required long Itaid { get; init; }
    /// <summary>Requested symbol key (e.g. EURUSD).</summary>
    public required string SymbolKey { get; init; }
    /// <summary>Symbol name as the server resolved it; may differ from the key.</summary>
    public required string Symbol { get; init; }
    public required TCBarTimeframe Timeframe { get; init; }
    public HistoryKind Kind { get; init; }
    /// <summary>Subject shown in the view — the operator's key, with the server name appended when they differ.</summary>
    public string Who => Symbol == SymbolKey ? SymbolKey : $"{SymbolKey} ({Symbol})";
    /// <summary>What the job fetches: the bar period, or <c>TICK</c> for a tick replay.</summary>
    public string What => Kind == HistoryKind.Ticks ? "TICK" : Timeframe.ToString();
    public required DateTime FromUtc { get; init; }
    public required DateTime ToUtc { get; init; }
    public DateTime QueuedUtc { get; } = DateTime.UtcNow;
    public HistoryJobState State { get; internal set; } = HistoryJobState.Queued;
    public double Percent { get; internal set; }
    public int Bars { get; internal set; }
    public string? Error { get; internal set; }
    public DateTime? StartedUtc { get; internal set; }
    public DateTime? FinishedUtc { get; internal set; }
    /// <summary>Wall-clock duration while running or once finished, null if it never started.</summary>
    public double? DurationMs => StartedUtc is { } s ? ((FinishedUtc ?? DateTime.UtcNow) - s).TotalMilliseconds : null;
    /// <summary>
    /// Queued and running jobs are not final; once final, the job is not expected to change state.
    /// </summary>
    public bool IsFinal => State is HistoryJobState.Done or HistoryJobState.Cancelled or HistoryJobState.Failed;
    internal CancellationTokenSource Cts { get; } = new();
}

/// <summary>Outcome of a history export.</summary>
public sealed record HistoryExport(string Symbol, string Kind, string Path, int Rows, DateTime? FirstUtc, DateTime? LastUtc, double Ms);
