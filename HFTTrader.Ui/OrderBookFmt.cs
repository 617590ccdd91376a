using MELRORO;
using HFTTrader.Core.Services;

namespace HFTTrader.Ui;

/// <summary>
/// Formatting and health rules for the depth-of-market view. This file only
/// turns prices and volumes into text; it never reasons about which side wins.
/// </summary>
public static class OrderBookFmt
{
    /// <summary>Depth settings offered.</summary>
    public static readonly int[] LevelChoices = { 5, 10, 20 };

    /// <summary>Tooltip for the count strip.</summary>
    public const string CountsTitle =
        "D = levels MELRORO dropped (price or volume not > 0) · " +
        "P = levels the connector pruned by its own sanity rules · " +
        "X = books published crossed · " +
        "R = times the connector threw its book away and fetched a fresh one";

    /// <summary>A price at the symbol's own digits (clamped to 0–8).</summary>
    public static string Price(double v, int digits)
    {
        // Zero, negative and NaN prices render as a dash instead of a number that looks real.
        if (v <= 0 || double.IsNaN(v)) return "—";
        // Digits outside 0–8 are clamped, so a bad symbol setting like 12 still prints with 8
        // decimals.
        return Fmt.F(v, "F" + Math.Clamp(digits, 0, 8));
    }

    /// <summary>Volume in lots: two decimals below 1000, comma-grouped above.</summary>
    public static string Lots(double v)
    {
        // NaN fails every comparison, so it needs its own test alongside the sign check.
        if (v <= 0 || double.IsNaN(v)) return "—";
        // 999.5 prints as "999.50", while 1234.5 prints as "1,235" with no decimals.
        return v >= 1000 ? Fmt.N0(v) : Fmt.F(v, "0.00");
    }

    /// <summary>The top-of-book spread, in points.</summary>
    public static string Spread(TCOrderBook b) =>
        b.Bids.Length == 0 || b.Asks.Length == 0 ? "—" : Fmt.F(b.SpreadPoints, "0.#");

    /// <summary>Bid levels / ask levels, exactly as the connector delivered them.</summary>
    public static string Levels(TCOrderBook b) => Fmt.N0(b.Bids.Length) + "/" + Fmt.N0(b.Asks.Length);

    /// <summary>Share of the displayed depth on the bid, as a percentage.</summary>
    public static string SharePct(TCOrderBook b) =>
        Fmt.F(Math.Clamp(b.BidShare, 0, 1) * 100, "0.0");

    /// <summary>
    /// A level's depth-bar fill, as a 0–100 width string. The reference is the
    /// deepest level among those shown on either side.
    /// </summary>
    public static string BarPct(double volume, double max) =>
        max <= 0 ? "0" : Fmt.F(Math.Clamp(volume / max * 100, 0, 100), "0");

    /// <summary>The deepest level among the <i>shown</i> levels on either side.</summary>
    public static double MaxVolume(TCOrderBook b, int levels)
    {
        // Starting at 0 means an empty or all-nonpositive view yields 0, which BarPct turns into
        // an empty bar.
        double max = 0;
        // The bound is the smaller of the requested depth and the actual side length, so a short
        // side never overruns.
        for (int i = 0; i < Math.Min(levels, b.Bids.Length); i++) if (b.Bids[i].Volume > max) max = b.Bids[i].Volume;
        for (int i = 0; i < Math.Min(levels, b.Asks.Length); i++) if (b.Asks[i].Volume > max) max = b.Asks[i].Volume;
        return max;
    }

    /// <summary>How long ago the book was stamped — null before any book.</summary>
    public static TimeSpan? Age(TCOrderBook b, DateTime nowUtc) =>
        b is null ? null : ConnHealth.Age(b.Timestamp, nowUtc);

    /// <summary>
    /// True when the depth and the quote carry the same best prices, within half
    /// a unit of the symbol's last digit. <b>Diagnostic only.</b> Null without a
    /// quote or a book.
    /// </summary>
    public static bool? TopMatchesQuote(TcAccountStore.TcOrderBookRow r)
    {
        // Any missing piece gives null ("unknown"), kept apart from false ("mismatch").
        if (r.Last is not { } b || r.QuoteBid is not { } qb || r.QuoteAsk is not { } qa) return null;
        // A book with an empty side cannot match a two-sided quote, so it counts as a mismatch
        // rather than unknown.
        if (b.Bids.Length == 0 || b.Asks.Length == 0) return false;
        // For 5 digits, half is 0.000005; digits are clamped to 0–10 so Pow stays within a sane
        // range.
        double half = Math.Pow(10, -Math.Clamp(r.Digits, 0, 10)) / 2;
        return Math.Abs(b.BestBid - qb) <= half && Math.Abs(b.BestAsk - qa) <= half;
    }

    /// <summary>The per-symbol health colour class.</summary>
    public static string HealthDot(TcAccountStore.TcOrderBookRow r, DateTime nowUtc)
    {
        TCOrderBook b = r.Last;
        // The order of checks sets priority: no book first, then a crossed book, then stale or
        // earlier problems.
        if (b is null) return "sdot";
        if (b.IsCrossed) return "sdot bad";
        // Earlier crossed books or dropped levels downgrade to busy even when the current book is
        // clean.
        if (ConnHealth.IsStale(Age(b, nowUtc)) || r.CrossedBooks > 0 || r.DroppedLevels > 0) return "sdot busy";
        return "sdot up";
    }

    /// <summary>The tooltip for the health dot above.</summary>
    public static string HealthTitle(TcAccountStore.TcOrderBookRow r, DateTime nowUtc)
    {
        // The checks follow the same order as HealthDot so the tooltip always explains the colour
        // shown.
        TCOrderBook b = r.Last;
        if (b is null) return "waiting for the first book";
        if (b.IsCrossed) return "the latest book is CROSSED (best bid ≥ best ask) — published as the venue sent it";
        if (ConnHealth.IsStale(Age(b, nowUtc))) return $"no book update for more than {(int)ConnHealth.StaleAfter.TotalSeconds} s";
        if (r.CrossedBooks > 0 || r.DroppedLevels > 0) return "updating — earlier books were crossed or had bad levels dropped";
        return "updating cleanly";
    }

    /// <summary>The four per-symbol cumulative counters, terse enough for one line.</summary>
    public static string Counts(TcAccountStore.TcOrderBookRow r) =>
        $"D {Fmt.N0(r.DroppedLevels)} · P {Fmt.N0(r.PrunedLevels)} · X {Fmt.N0(r.CrossedBooks)} · R {Fmt.N0(r.Resyncs)}";
}
