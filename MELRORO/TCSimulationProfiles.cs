namespace MELRORO;

using System;
using System.Collections.Generic;

/// <summary>
/// Per–product simulation profile: the starting price the synthetic feed walks from,
/// the spread and the per–tick step, with the Digits fallback for products that
/// aren't in the table. The price is an anchor, not a fixed level — the quote model
/// works in log space around it, so the price wanders within a band around the anchor.
/// </summary>
internal static class TCSimulationProfiles
{
    /// <summary>
    /// Band is a log-space width; the quote model derives reversion and the clamp from it.
    /// </summary>
    internal readonly record struct Profile(double Price, double SpreadPoints, double StepPoints, double Band);

    // StepPoints is the per–tick step: sigma = StepPoints * point / anchor in log space.
    // Band sets the spread of the reverting walk around the anchor.
    private static readonly Dictionary<string, Profile> Table = new(StringComparer.OrdinalIgnoreCase)
    {
        ["EURUSD"] = new Profile(1.085, 8, 2.0, 0.005),
        ["GBPUSD"] = new Profile(1.2700, 12, 3.0, 0.005),
        ["AUDUSD"] = new Profile(0.6600, 10, 2.0, 0.005),
        ["NZDUSD"] = new Profile(0.6000, 15, 2.0, 0.005),
        ["USDCAD"] = new Profile(1.3600, 15, 2.0, 0.005),
        ["USDCHF"] = new Profile(0.8800, 15, 2.0, 0.005),
        ["EURGBP"] = new Profile(0.8500, 12, 2.0, 0.004),
        ["EURCHF"] = new Profile(0.9500, 20, 2.0, 0.004),
        ["GBPCHF"] = new Profile(1.1200, 30, 3.0, 0.005),
        ["USDJPY"] = new Profile(150.00, 12, 2.0, 0.005),
        ["EURJPY"] = new Profile(162.00, 15, 3.0, 0.005),
        ["GBPJPY"] = new Profile(190.00, 25, 4.0, 0.006),
        ["AUDJPY"] = new Profile( 99.00, 15, 3.0, 0.006),

        ["XAUUSD"] = new Profile(2300.00, 25, 5.0, 0.008),
        ["XAGUSD"] = new Profile(  28.00, 25, 3.0, 0.010),

        ["WS30"]   = new Profile(39000.0, 2, 1, 0.008),
        ["US30"]   = new Profile(39000.0, 2, 1, 0.008),
        ["DJ30"]   = new Profile(39000.0, 2, 1, 0.008),
        ["SPX500"] = new Profile( 5200.0, 5, 2, 0.008),
        ["US500"]  = new Profile( 5200.0, 5, 2, 0.008),
        ["NAS100"] = new Profile(18000.0, 10, 5, 0.010),
        ["USTEC"]  = new Profile(18000.0, 10, 5, 0.010),
        ["GER40"]  = new Profile(18000.0, 10, 5, 0.008),
        ["DE40"]   = new Profile(18000.0, 10, 5, 0.008),
        ["UK100"]  = new Profile( 8000.0, 10, 3, 0.008),
        ["JP225"]  = new Profile(38000.0, 10, 5, 0.010),

        ["BTCUSD"] = new Profile(65000.00, 2000, 500, 0.020),
        ["ETHUSD"] = new Profile( 3200.00,  150,  30, 0.020),

        ["XTIUSD"] = new Profile(78.00,  30, 5, 0.010),
        ["USOIL"]  = new Profile(78.00,  30, 5, 0.010),
    };

    // Keys starting with BENCHMARK get a whole-point synthetic product.
    private static readonly Profile Benchmark = new(1000.0, 2, 1, 0.010);

    // Fallback profile for products without a tuned entry, by Digits.
    internal static Profile Get(string symbolKey, int digits)
    {
        // A null key falls through to the prefix and Digits fallbacks rather than throwing.
        string key = symbolKey ?? "";
        // Lookup ignores case, so "eurusd" matches EURUSD.
        if (Table.TryGetValue(key, out Profile profile)) return profile;

        // Checked after the table so an exact entry wins over the BENCHMARK prefix.
        if (key.StartsWith("BENCHMARK", StringComparison.OrdinalIgnoreCase)) return Benchmark;

        // The fallback anchor is chosen by the number of decimals, so that a point is a plausible
        // fraction of the price, for example 1.0 at four or more digits and 100.0 at three.
        double price = digits switch
        {
            >= 4 => 1.0,
            3 => 100.0,
            2 => 1000.0,
            1 => 5000.0,
            _ => 30000.0,                                   // 0 and negative digits
        };

        // Untabled products share a 10 point spread, a 2 point step and a 0.005 band, differing
        // only in anchor.
        return new Profile(price, 10, 2.0, 0.005);
    }
}
