/*
 * Bundles the account's open positions, trade history and pending orders with the time they were
 * copied and a count of failed copies.
 */
namespace HFTTrader.Core.Trading;

using MELRORO;

/// <summary>
/// The account's trading state, copied at <see cref="TakenUtc" />.
/// </summary>
public sealed record TradingSnapshot (
    IReadOnlyList<PositionRow>    Positions,
    IReadOnlyList<TCTradeHistory> History,
    IReadOnlyList<PendingRow>     Pending,
    DateTime                      TakenUtc,
    int                           FailedCopies)
{
    /// <summary>
    /// Holds empty lists, a default TakenUtc equal to DateTime.MinValue, and zero failed copies.
    /// </summary>
    public static readonly TradingSnapshot Empty = new(
        Array.Empty<PositionRow>(),
        Array.Empty<TCTradeHistory>(),
        Array.Empty<PendingRow>(),
        default, 0);
}
