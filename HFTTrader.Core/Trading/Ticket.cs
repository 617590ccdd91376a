namespace HFTTrader.Core.Trading;

using MELRORO;

/// <summary>
/// A trade request's lifecycle object: the intent built from typed fields, the
/// phase it is in, and the outcome it settles into.
/// </summary>
public sealed class Ticket
{
    /// <summary>Local, never-reused identifier.</summary>
    public string Id { get; } = Guid.NewGuid().ToString();

    /// <summary>Which account the intent targets.</summary>
    public required string AccountId { get; init; }

    /// <summary>The order's type.</summary>
    public required TCOrderType Kind { get; init; }

    /// <summary>Symbol to trade.</summary>
    public required string Symbol { get; init; }

    /// <summary>Side to take.</summary>
    public required TCTradeDirection Direction { get; init; }

    /// <summary>Lots requested.</summary>
    public required double Lots { get; init; }

    /// <summary>Price given with the request.</summary>
    public double RequestPrice { get; init; }

    /// <summary>The trade id the request names, if any.</summary>
    public string? TradeId { get; init; }

    /// <summary>Free-text note attached to the trade; empty when none is given.</summary>
    public string Comment { get; init; } = "";

    /// <summary>Lifecycle phase.</summary>
    public TicketPhase Phase { get; internal set; }

    /// <summary>When the ticket was created, in UTC.</summary>
    public DateTime CreatedUtc { get; } = DateTime.UtcNow;

    /// <summary>True while the order call has not returned.</summary>
    public bool CallRunning { get; internal set; } = true;

    /// <summary>
    /// Completed once with the order the call yields, so code can await the outcome instead of
    /// polling Phase. RunContinuationsAsynchronously makes awaiting continuations run on the thread
    /// pool rather than inline inside whichever thread calls SetResult, so that caller is not held
    /// up or re-entered by awaiter code while it is still updating the ticket. A
    /// TaskCompletionSource settles only once: a second SetResult, SetException or SetCanceled
    /// throws, while the TrySet forms return false, so any path that may race another completer
    /// should use TrySet. Phase and IsFinal are separate properties; completing this task does not
    /// change them.
    /// </summary>
    internal readonly TaskCompletionSource<TCOrder> Resolution = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Fill price; meaningful once filled.</summary>
    public double? FillPrice { get; internal set; }

    /// <summary>Filled quantity; meaningful once filled.</summary>
    public double? FillLots { get; internal set; }

    /// <summary>Requested-versus-filled miss in price units; may be negative.</summary>
    public double? Slippage { get; internal set; }

    /// <summary>Request-to-resolution time in milliseconds.</summary>
    public double? DurationMs { get; internal set; }

    /// <summary>The broker's trade id, if any.</summary>
    public string? BrokerTradeId { get; internal set; }

    /// <summary>Failure text when the request was rejected.</summary>
    public string? Error { get; internal set; }

    /// <summary>Human-readable result line.</summary>
    public string? Message { get; internal set; }

    /// <summary>Resolution time.</summary>
    public DateTime? ResolvedUtc { get; internal set; }

    /// <summary>True once the ticket has left the submitted phase.</summary>
    public bool IsFinal => Phase != TicketPhase.Submitted;
}
