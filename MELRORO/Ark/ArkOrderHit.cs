using System.Globalization;

namespace MELRORO.Ark;

/// <summary>
/// Raised when the server auto-converts a resting entry/SLTP order into a filled position.<br/>
/// <c>internal</c> class, not necessary for external use.
/// </summary>
internal sealed class ArkOrderHit
{
    internal int Token { get; init; }
    internal long OrderId { get; init; }
    internal long PositionTicket { get; init; }
    internal long CurrencyId { get; init; }
    internal int OrderType { get; init; }
    internal int PosType { get; init; }
    internal decimal Amount { get; init; }
    internal decimal OrderPrice { get; init; }
    internal decimal StopLoss { get; init; }
    internal decimal TakeProfit { get; init; }
    internal decimal HitPrice { get; init; }
    internal DateTime ReceivedUtc { get; init; }

    /// <summary>
    /// Only token 57 counts as an entry hit. Every other token is shown as an SL/TP hit, so
    /// PositionTicket is the relevant field there.
    /// </summary>
    internal bool IsEntry => Token == ArkAccountTokens.EntryOrderHit;

    /// <summary>
    /// Invariant culture keeps the HitPrice formatting the same on every locale.
    /// </summary>
    public override string ToString() =>
        IsEntry
            ? string.Create(CultureInfo.InvariantCulture, $"Entry order {OrderId} (type {OrderType}) hit at price {HitPrice}")
            : string.Create(CultureInfo.InvariantCulture, $"SL/TP order {OrderId} (ticket {PositionTicket}) hit at price {HitPrice}");
}
