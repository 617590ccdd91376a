/*
 * Formats connection-health values for display: endpoint strings, ping, data age with a staleness
 * check, signed deltas with CSS classes, durations, local clock times and connection-stage
 * classes. Missing values render as an em dash. Fmt supplies the invariant-culture number and date
 * helpers these formatters use, so output does not vary with the user's locale.
 */
using System.Globalization;
using MELRORO;

namespace HFTTrader.Ui;

public static class ConnHealth
{
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(10);

    public static string Endpoint(string? host, string? ip, double? pingMs)
    {
        if (string.IsNullOrWhiteSpace(host) && string.IsNullOrWhiteSpace(ip) && pingMs is null)
            return "—";
        return $"{Dash(host)} · {Dash(ip)} · {Ping(pingMs)}";
    }

    public static string Ping(double? ms) => ms is { } v ? v.F("0.0") + " ms" : "—";

    private static string Dash(string? s) => string.IsNullOrWhiteSpace(s) ? "—" : s;

    /// <summary>
    /// Unset timestamps give null. A last time later than now is clamped to zero, so clock skew
    /// never yields a negative age.
    /// </summary>
    public static TimeSpan? Age(DateTime lastUtc, DateTime nowUtc) =>
        lastUtc == DateTime.MinValue || lastUtc == default ? null : nowUtc - lastUtc < TimeSpan.Zero ? TimeSpan.Zero : nowUtc - lastUtc;

    /// <summary>
    /// Only subscribed feeds can be stale, and only when the age is strictly greater than ten
    /// seconds. A null age is never stale.
    /// </summary>
    public static bool IsStale(TimeSpan? age, bool subscribed = true) => subscribed && age is { } a && a > StaleAfter;

    public static string AgeText(TimeSpan? age)
    {
        if (age is not { } a)
            return "—";
        // Tiers: under ten seconds shows tenths (3.46 gives 3.5s), under a minute shows whole
        // seconds, under an hour shows minutes and padded seconds (125 seconds gives 2m 05s),
        // otherwise hours and minutes.
        if (a.TotalSeconds < 10) return a.TotalSeconds.F("0.0") + "s";
        if (a.TotalSeconds < 60) return ((int)a.TotalSeconds).N0() + "s";
        if (a.TotalHours < 1) return a.Minutes.N0() + "m " + a.Seconds.F("00") + "s";
        return ((int)a.TotalHours).N0() + "h " + a.Minutes.F("00") + "m";
    }

    /// <summary>
    /// Both NaN and zero print 0. Positive values get a plus sign and at most one decimal, so 2.0
    /// prints +2 and 1.5 prints +1.5.
    /// </summary>
    public static string Delta(double v) => v == 0 || double.IsNaN(v) ? "0" : (v > 0 ? "+" : "") + v.F("0.#");

    /// <summary>
    /// NaN fails both comparisons and maps to zero.
    /// </summary>
    public static string DeltaClass(double v) => v > 0 ? "up" : v < 0 ? "dn" : "zero";

    public static string Span(TimeSpan d)
    {
        if (d <= TimeSpan.Zero)
            return "—";
        // At one hour or more, the leftover seconds are dropped: 3725 seconds gives 1h 02m.
        if (d.TotalHours >= 1)
            return ((int)d.TotalHours).N0() + "h " + d.Minutes.F("00") + "m";
        return d.Minutes.N0() + "m " + d.Seconds.F("00") + "s";
    }

    public static string Clock(DateTime utc) =>
        utc == DateTime.MinValue || utc == default ? "—" : utc.ToLocalTime().Clock("yyyy-MM-dd HH:mm:ss");

    public static string StageClass(TCConnectionProgressResult r) => r switch
    {
        TCConnectionProgressResult.SUCCESS => "cx-ok",
        TCConnectionProgressResult.FAILED => "cx-bad",
        _ => "cx-idle",
    };
}

public static class Fmt
{
    public static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

    public static string N0(this int v) => v.ToString("#,##0", Ci);
    public static string N0(this long v) => v.ToString("#,##0", Ci);
    public static string N0(this double v) => v.ToString("#,##0", Ci);

    public static string F(this double v, string format) => v.ToString(format, Ci);
    public static string F(this int v, string format) => v.ToString(format, Ci);
    public static string F(this long v, string format) => v.ToString(format, Ci);

    public static string Clock(this DateTime v, string format = "HH:mm:ss") => v.ToString(format, Ci);
}
