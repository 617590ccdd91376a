using System.Globalization;

namespace HFTTrader.Core.Services;

/// <summary>One row of the TC's own order ledger.</summary>
public sealed record TcOrderRow
{
    /// <summary>
    /// Seq, TsUtc and IngestUtc default to 0 and MinValue.
    /// </summary>
    public long Seq { get; init; }
    public DateTime TsUtc { get; init; }
    public DateTime IngestUtc { get; init; }
    /// <summary>
    /// AccountId defaults to -1 rather than 0 when it is unset.
    /// </summary>
    public long AccountId { get; init; } = -1;
    public string Account { get; init; } = "";
    public string AdapterId { get; init; } = "";
    public string AdapterType { get; init; } = "";
    public string Event { get; init; } = "";
    public string UiTicketId { get; init; } = "";
    public string OrderId { get; init; } = "";
    public string BrokerTradeId { get; init; } = "";
    public string OrderType { get; init; } = "";
    public string Status { get; init; } = "";
    public string Symbol { get; init; } = "";
    public string Direction { get; init; } = "";
    public double? Lots { get; init; }
    public double? Price { get; init; }
    public double? ResponsePrice { get; init; }
    public double? ResponseLots { get; init; }
    public double? Slippage { get; init; }
    public double? DurationMs { get; init; }
    public bool? IsSuccess { get; init; }
    public bool? IsSimulation { get; init; }
    public string Origin { get; init; } = "";
    public string Comment { get; init; } = "";
    public string Error { get; init; } = "";
}

/// <summary>
/// More signals that further rows exist beyond this page. Error is null unless the fetch failed.
/// </summary>
public sealed class TcOrderPage
{
    public List<TcOrderRow> Rows = new();
    public bool More;
    public string? Error;
}

/// <summary>One period of the history report: a calendar day (UTC) or a calendar
/// month (UTC). The range is half-open — [<see cref="FromUtc"/>, <see cref="ToUtc"/>).</summary>
public readonly record struct HistoryPeriod(DateTime FromUtc, DateTime ToUtc, bool IsMonth)
{
    public static HistoryPeriod Day(DateTime dayUtc)
    {
        // The time of day is dropped and the kind is forced to Utc without any conversion. A Local
        // or Unspecified value therefore keeps its calendar date.
        var from = DateTime.SpecifyKind(dayUtc.Date, DateTimeKind.Utc);
        return new HistoryPeriod(from, Cap(from.AddDays(1)), false);
    }

    public static HistoryPeriod Month(int year, int month)
    {
        var from = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
        return new HistoryPeriod(from, Cap(from.AddMonths(1)), true);
    }

    public static HistoryPeriod Month(DateTime anyDayUtc)
        => Month(anyDayUtc.Year, anyDayUtc.Month);

    /// <summary>The period <paramref name="steps"/> away: ±1 day, or ±1 calendar month.</summary>
    public HistoryPeriod Shift(int steps)
        => IsMonth ? Month(FromUtc.AddMonths(steps)) : Day(FromUtc.AddDays(steps));

    /// <summary>Whether the period has begun.</summary>
    public bool HasStarted => FromUtc < DateTime.UtcNow;

    /// <summary>Short label for the period; sorts chronologically as text.</summary>
    public string Label => IsMonth
        ? FromUtc.ToString("yyyy-MM", CultureInfo.InvariantCulture)
        : FromUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Parses <c>yyyy-MM-dd</c> (day) or <c>yyyy-MM</c> (month) into a period;
    /// null when the text is neither.</summary>
    public static HistoryPeriod? Parse(string? s)
    {
        s = s?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        // The exact formats are tried longest first. The text "2024-03" fails the day format and
        // falls through to the month format.
        if (DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                   DateTimeStyles.None, out var d))
            return Day(d);
        if (DateTime.TryParseExact(s, "yyyy-MM", CultureInfo.InvariantCulture,
                                   DateTimeStyles.None, out var m))
            return Month(m);
        return null;
    }

    // A period that is still running ends now: there is nothing past the clock.
    private static DateTime Cap(DateTime end) => end > DateTime.UtcNow ? DateTime.UtcNow : end;
}

/// <summary>Culture-independent string interpolation: formats the
/// <see cref="FormattableString"/> under <see cref="CultureInfo.InvariantCulture"/>.</summary>
public static class InvariantText
{
    public static string Inv(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
