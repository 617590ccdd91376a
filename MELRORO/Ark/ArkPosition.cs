namespace MELRORO.Ark;

/// <summary>
/// Cached trade-mgmt row: one open position.
/// Exposure is <see cref="PosAmount"/> - <see cref="PosClosedAmount"/>.<br/>
/// <c>internal</c> class, not necessary for external use.
/// </summary>
internal sealed class ArkPosition
{
    /// <summary>Position ticket.</summary>
    internal long Ticket { get; init; }

    /// <summary>ArkServer 통화 식별자. MT4 심볼 문자열이 아니다.</summary>
    internal long CurrencyId { get; set; }

    /// <summary>0 buy, 1 sell.</summary>
    internal int PosType { get; set; }

    /// <summary>Total opened volume.</summary>
    internal decimal PosAmount { get; set; }

    /// <summary>Already-closed volume.</summary>
    internal decimal PosClosedAmount { get; set; }

    /// <summary>Open exposure = <c>PosAmount - PosClosedAmount</c>, never negative, rounded to <see cref="AmountScale"/>.</summary>
    internal decimal OpenAmount
    {
        // Exposure is clamped at zero, so closing more than was opened reads as 0, never as a
        // negative amount. Example: 1.005 opened, 0.2 closed gives 0.805, and at scale 2 that
        // rounds to 0.8 (banker's rounding).
        get
        {
            decimal raw = Math.Max(0m, PosAmount - PosClosedAmount);
            int scale = AmountScale;
            // A scale outside 0..8 falls back to 2. Without this guard a negative or oversized
            // AmountScale would make Math.Round throw.
            return Math.Round(raw, scale is >= 0 and <= 8 ? AmountScale : 2);
        }
    }

    /// <summary>Current price.</summary>
    internal decimal PosPrice { get; set; }

    /// <summary>Average entry price.</summary>
    internal decimal InitialPrice { get; set; }

    /// <summary>Open time, MT4 datetime text.</summary>
    internal string? PosDate { get; set; }

    /// <summary>USD commission charged at open.</summary>
    internal decimal OpenCommission { get; set; }

    /// <summary>Free-form comment shown in MT4 Trade tab.</summary>
    internal string? Comment { get; set; }

    /// <summary>Decimal places used to round <see cref="OpenAmount"/> (0..8, otherwise 2).</summary>
    internal int AmountScale { get; set; } = 2;

    /// <summary>Client currency bid/quote price used to convert P&amp;L to reference ccy.</summary>
    internal decimal UserCurrencyBidPrice { get; set; }

    /// <summary>Conversion rate from the position currency to reference currency.</summary>
    internal decimal RefCurrencyPrice { get; set; } = 1m;

    /// <summary>Last computed unrealized P&amp;L in reference currency.</summary>
    internal decimal PnL { get; set; }

    /// <summary>
    /// This is a shallow copy. Every member is a value type or an immutable string, so the clone
    /// can be edited without touching the cached row.
    /// </summary>
    internal ArkPosition Clone() => (ArkPosition)MemberwiseClone();
}
