namespace MELRORO.Ark
{
    /// <summary>Result of a trade request to the dealer (open/close).</summary>
    internal sealed class ArkTradeResult
    {
        /// <summary>
        /// Success can be false together with OutcomeUnknown when a request timed out but may still
        /// execute.
        /// </summary>
        internal bool Success { get; init; }
        internal string ErrorCode { get; init; }
        internal string Message { get; init; } = string.Empty;
        /// <summary>Provider identifier of the error.</summary>
        internal string ProviderId { get; init; } = string.Empty;
        /// <summary>Execution confirmation (trade reflection) correlated with the request.</summary>
        internal ArkFill Fill { get; init; }
        /// <summary>The raw reply to the request.</summary>
        internal ArkOrderReply Reply { get; init; }
        /// <summary>Execution price.</summary>
        internal double Price { get; init; }
        /// <summary>Executed volume in lots.</summary>
        internal double FilledLots { get; init; }
        /// <summary>Volume left on the ticket, if known.</summary>
        internal double? RemainingLots { get; init; }
        /// <summary>Id of the trade request.</summary>
        internal long RequestId { get; init; }
        /// <summary>The outcome of the request is unknown (e.g. timeout): it may or may not have been executed.</summary>
        internal bool OutcomeUnknown { get; init; }
        /// <summary>The request is still pending at the dealer.</summary>
        internal bool Pending { get; init; }
        /// <summary>
        /// Set when the dealer keeps the request as pending; the same id lets the correlator
        /// tombstone live longer and be taken later.
        /// </summary>
        internal long? DealerPendingId { get; init; }
    }

    /// <summary>Result of a two-legged hedge request: the reply and the result of each leg.</summary>
    internal sealed class ArkHedgeResult
    {
        internal bool Success { get; init; }
        internal string Message { get; init; } = string.Empty;
        internal ArkWorkingOrderReply Reply { get; init; }
        /// <summary>
        /// Each leg carries its own fill, because a close-by hedge confirmation yields one fill per
        /// ticket.
        /// </summary>
        internal ArkTradeResult Leg1 { get; init; }
        internal ArkTradeResult Leg2 { get; init; }
        internal double RequestedLots { get; init; }
        internal bool OutcomeUnknown { get; init; }
    }
}
