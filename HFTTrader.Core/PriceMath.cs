namespace HFTTrader.Core;

/// <summary>Pure price-math: one mid/digit convention shared by every candle builder.</summary>
public static class PriceMath
{
    /// <summary>digits+1 decimals is deliberate: the Ask and Bid each carry <c>digits</c> decimals, so their
    /// average can need one further decimal to be exact.</summary>
    public static int MidDigits(int digits) => Math.Clamp(digits, 0, 14) + 1;

    /// <summary>
    /// Example with digits 5: bid 1.10001 and ask 1.10002 average to 1.100015, kept at 6 decimals.
    /// Banker's rounding only decides ties beyond that sixth decimal.
    /// </summary>
    public static double Mid(double bid, double ask, int digits)
        => Math.Round((bid + ask) / 2.0, MidDigits(digits), MidpointRounding.ToEven);

    /// <summary>The assumed contract size for a symbol with <paramref name="digits"/> decimals.</summary>
    public static double AssumedContractSizeForDigits(int digits)
        => digits <= 0 ? 100_000.0 : Math.Pow(10, digits);
}
