using System.Globalization;
using Newtonsoft.Json.Linq;

namespace MELRORO.Ark;

/// <summary>
/// Server-confirmed snapshot of the logged-in account.<br/>
/// <c>internal</c> class, not necessary for external use.
/// </summary>
internal sealed class ArkFinancials
{
    internal decimal Balance { get; init; }
    internal decimal Credit { get; init; }
    internal decimal Bonus { get; init; }

    /// <summary>Floating (unrealized) P&amp;L across opened positions, in account currency.</summary>
    internal decimal TotalPnL { get; init; }

    /// <summary>Total margin consumed by open positions.</summary>
    internal decimal UsedMargin { get; init; }

    /// <summary>Margin locked by resting limit orders.</summary>
    internal decimal HoldingMargin { get; init; }

    /// <summary>
    /// Equity as the MT4 client computes it:
    /// <c>Balance + Credit + Bonus + TotalPnL</c>, rounded to 2 decimals.
    /// </summary>
    internal decimal Equity => Math.Round(Balance + Credit + Bonus + TotalPnL, 2);
    /// <summary>
    /// This uses the already rounded Equity, so the result can differ by a cent from rounding
    /// Balance + Credit + Bonus + TotalPnL - UsedMargin just once.
    /// </summary>
    internal decimal FreeMargin => Math.Round(Equity - UsedMargin, 2);
    /// <summary>
    /// With no margin in use, the level is reported as 100 and the division by zero is avoided.
    /// Example: Equity 1500 over UsedMargin 1000 gives 150.00.
    /// </summary>
    internal decimal MarginLevel => UsedMargin == 0 ? 100m : Math.Round((Equity / UsedMargin) * 100m, 2);

    /// <summary>Raw reAccount JToken from the server, exposed for callers that want fields we don't model.</summary>
    internal JToken? Server { get; init; }

    internal DateTime UpdatedUtc { get; init; }

    /// <summary>
    /// Invariant culture keeps the decimal point as "." in logs whatever the machine locale is.
    /// </summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture,
            $"balance={Balance} credit={Credit} bonus={Bonus} pnl={TotalPnL} equity={Equity} usedMargin={UsedMargin} holdingMargin={HoldingMargin} freeMargin={FreeMargin} marginLevel={MarginLevel}");
}
