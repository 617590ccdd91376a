namespace MELRORO;

/// <summary>
/// Livello di prezzo del book: prezzo, volume e numero di ordini.
/// </summary>
public readonly record struct TCBookLevel(double Price, double Volume, int Orders = 0);

/// <summary>
/// Snapshot aggregato del book.
/// Immutabile: i dati sono aggiornati tramite sostituzione del riferimento pubblicato da OrderBookItem.
/// </summary>
public sealed class TCOrderBook
{
    /// <summary>
    /// Symbol key.
    /// </summary>
    public required string SymbolKey { get; init; }

    /// <summary>
    /// Symbol name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Number of symbol digits.
    /// </summary>
    public int Digits { get; init; } = 0;

    /// <summary>
    /// Local reception timestamp in UTC.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.MinValue;

    /// <summary>
    /// Optional venue timestamp, when supported by the adapter.
    /// </summary>
    public DateTime? VenueTimestamp { get; init; } = null;

    /// <summary>
    /// Book sequence number after cleanup and publication.
    /// </summary>
    public long Sequence { get; init; } = 0;

    /// <summary>
    /// Bid side sorted by descending price.
    /// </summary>
    public required TCBookLevel[] Bids { get; init; }

    /// <summary>
    /// Ask side sorted by ascending price.
    /// </summary>
    public required TCBookLevel[] Asks { get; init; }

    /// <summary>
    /// Best bid, or NaN if the side is missing.
    /// </summary>
    public double BestBid { get; init; }

    /// <summary>
    /// Best ask, or NaN if the side is missing.
    /// </summary>
    public double BestAsk { get; init; }

    /// <summary>
    /// Best quote midpoint, or NaN if one side is missing.
    /// </summary>
    public double Mid { get; init; }

    /// <summary>
    /// Spread in price units.
    /// </summary>
    public double SpreadPoints { get; init; }

    /// <summary>
    /// Visible volume on the bid side.
    /// </summary>
    public double SumBidVolume { get; init; } = 0;

    /// <summary>
    /// Visible volume on the ask side.
    /// </summary>
    public double SumAskVolume { get; init; } = 0;

    /// <summary>
    /// Share of visible volume on the bid side, in [0; 1].
    /// </summary>
    public double BidShare { get; init; }

    /// <summary>
    /// True when the published book remains crossed. Adapters should not publish this condition.
    /// </summary>
    public bool IsCrossed { get; init; } = false;
}
