/*
 * Positional records holding one symbol's ask and bid levels, with prices and sizes as text.
 */
namespace MELRORO.Modules.Lighter.Models
{
    public record OrderBookUpdateResult(
        string Symbol,
        IReadOnlyList<OrderBookLevel> Asks,
        IReadOnlyList<OrderBookLevel> Bids);

    /// <summary>
    /// Record equality compares Price and Size as strings.
    /// </summary>
    public record OrderBookLevel(
        string Price,
        string Size);

}
