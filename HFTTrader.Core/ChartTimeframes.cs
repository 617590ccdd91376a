namespace HFTTrader.Core;

/// <summary>The chart's timeframe menu order.</summary>
public static class ChartTimeframes
{
    /// <summary>True when <paramref name="key"/> maps to a known interval.</summary>
    public static bool IsValidKey(string key) => key is not null && Interval(key) is not null;

    /// <summary>Timeframe key → SQL interval text; null on an unknown key.</summary>
    public static string? Interval(string key) => (key ?? "").Trim() switch
    {
        "1m" => "1 minute",
        "5m" => "5 minutes",
        "15m" => "15 minutes",
        "1h" => "1 hour",
        "4h" => "4 hours",
        "1D" => "1 day",
        "1W" => "1 week",
        "1M" => "1 month",
        _ => null,
    };

    /// <summary>
    /// Start of the bar that holds <paramref name="utc"/>, bucketed as the bar query's time_bucket
    /// does: weeks start on Monday, months on the 1st, the rest on whole multiples of their width.
    /// </summary>
    public static DateTime BarStart(string key, DateTime utc) => key switch
    {
        "1M" => new DateTime(utc.Year, utc.Month, 1, 0, 0, 0, DateTimeKind.Utc),
        "1W" => DateTime.SpecifyKind(utc.Date.AddDays(-(((int)utc.DayOfWeek + 6) % 7)), DateTimeKind.Utc),
        _ => new DateTime(utc.Ticks - utc.Ticks % (key switch
        {
            "5m" => TimeSpan.FromMinutes(5),
            "15m" => TimeSpan.FromMinutes(15),
            "1h" => TimeSpan.FromHours(1),
            "4h" => TimeSpan.FromHours(4),
            "1D" => TimeSpan.FromDays(1),
            _ => TimeSpan.FromMinutes(1),
        }).Ticks, DateTimeKind.Utc),
    };

    /// <summary>Key order = the menu's order.</summary>
    public static readonly (ChartTimeframe Value, string Key, string Display)[] All =
    [
        (ChartTimeframe.M1, "1m", "M1"),
        (ChartTimeframe.M5, "5m", "M5"),
        (ChartTimeframe.M15, "15m", "M15"),
        (ChartTimeframe.H1, "1h", "H1"),
        (ChartTimeframe.H4, "4h", "H4"),
        (ChartTimeframe.D1, "1D", "D1"),
        (ChartTimeframe.W1, "1W", "W1"),
        (ChartTimeframe.MN1, "1M", "MN1"),
    ];
}
