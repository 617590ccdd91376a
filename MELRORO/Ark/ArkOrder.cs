namespace MELRORO.Ark;

/// <summary>
/// Cached pending row: one MT4 trade-management pending row (resting entry, fixed-close pending,
/// or attached SL/TP).
/// </summary>
internal sealed class ArkOrder
{
    /// <summary>
    /// This stays fixed for the row's lifetime (init-only). It is expected to match KeyFor(Kind,
    /// OrderId) so that lookups by key still work.
    /// </summary>
    internal string Key { get; init; }
    internal ArkOrderKind Kind { get; init; }
    internal long OrderId { get; init; }

    internal long CurrencyId { get; set; }
    internal int OrderType { get; set; }

    /// <summary>Current outstanding volume (may be reduced by fixed close fills).</summary>
    internal decimal Amount { get; set; }

    /// <summary>Original filled volume at request time (constant across edits).</summary>
    internal decimal OriginalAmount { get; set; }

    internal decimal Price { get; set; }
    internal decimal StopLoss { get; set; }
    internal decimal TakeProfit { get; set; }

    internal long OpenTicketId { get; set; }
    internal int PosType { get; set; }
    internal string? Date { get; set; }
    internal string? ExpiryDate { get; set; }
    internal string? Comment { get; set; }

    /// <summary>
    /// This copy is shallow, but every field is a value or a string, so changing the clone leaves
    /// the cache alone.
    /// </summary>
    internal ArkOrder Clone() => (ArkOrder)MemberwiseClone();

    /// <summary>
    /// The key prefix keeps the kinds apart, so the same id used for a pending open and for an
    /// SL/TP row gives two different keys. Any kind without its own case maps to "Entry#".
    /// </summary>
    internal static string KeyFor(ArkOrderKind kind, long id) => kind switch
    {
        ArkOrderKind.PendingOpen => $"New#{id}",
        ArkOrderKind.PendingClose => $"Close#{id}",
        ArkOrderKind.Sltp => $"SLTP#{id}",
        _ => $"Entry#{id}"
    };
}
