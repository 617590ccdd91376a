using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MELRORO;

/// <summary>Converts the historical data to and from CSV: the adapter <c>History</c> columns,
/// together with the native MT tick and bar exports.</summary>
/// <remarks>
/// The MT layout is recognised by a <c>&lt;DATE&gt;</c> header, matched case-insensitively.
/// The separator is taken from the header line: a tab, a semicolon or a comma.
/// </remarks>
public static class TCHistoryCsv
{
    /// <summary>The header every row carries its bar in.</summary>
    public const string OHLCVHeader = "time_utc,open,high,low,close,volume";

    /// <summary>The header every row carries its tick under.</summary>
    public const string QuoteHeader = "time_utc,bid,ask";

    /// <summary>
    /// Every number and time is formatted and parsed with the invariant culture, so a decimal comma
    /// in the host culture never changes a written file or breaks a read.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The accepted time spellings. A trailing Z marks the time as UTC.</summary>
    private static readonly string[] TimeFormats =
    [
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF",
        "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm",
        "yyyy.MM.dd HH:mm:ss.FFFFFFF", "yyyy.MM.dd HH:mm",
    ];

    /// <summary>Writes a bar series to a writer. Returns the bar count.</summary>
    public static int WriteOHLCV(TextWriter w, IEnumerable<TCOHLCVPrice> bars, int digits = -1)
    {
        // The header is always written, so an empty series still yields a file that ReadOHLCV
        // reads back as zero bars.
        w.Write(OHLCVHeader);
        w.Write('\n');
        var n = 0;

        foreach (var b in bars)
        {
            // Bars are written to the second and quotes to the millisecond; a bar time with
            // milliseconds loses them on the way out.
            w.Write(Time(b.Time, false)); w.Write(',');
            w.Write(Px(b.Open, digits)); w.Write(',');
            w.Write(Px(b.High, digits)); w.Write(',');
            w.Write(Px(b.Low, digits)); w.Write(',');
            w.Write(Px(b.Close, digits)); w.Write(',');
            w.Write(b.Volume.ToString(Inv));
            w.Write('\n');
            n++;
        }

        return n;
    }

    /// <summary>
    /// Writes a quote series to a writer. Returns the row count.
    /// </summary>
    public static int WriteQuotes(TextWriter w, IEnumerable<TCQuote> quotes, int digits = -1)
    {
        w.Write(QuoteHeader);
        w.Write('\n');
        var n = 0;

        foreach (var q in quotes)
        {
            w.Write(Time(q.Timestamp, true)); w.Write(',');
            w.Write(Px(q.Bid, digits)); w.Write(',');
            w.Write(Px(q.Ask, digits));
            w.Write('\n');
            n++;
        }

        return n;
    }

    /// <summary>Reads a bar series: an <c>History</c> file, ours or MT5's native one.</summary>
    public static IEnumerable<TCOHLCVPrice> ReadOHLCV(TextReader r, TimeSpan venueOffset = default)
    {
        foreach (var (n, f, layout) in Rows(r))
            if (layout == Layout.MetaTrader)
            {
                Need(f, 7, n);
                var vol = Num(f[6], n);
                // The real-volume column is preferred when present and non-zero; otherwise tick
                // volume is used, so a file with real_volume 0 still carries volume.
                var rv = f.Length > 7 ? Num(f[7], n) : 0; // Volume, real_volume
                // Date and time are separate MT columns and are joined with a space to match the
                // "yyyy.MM.dd HH:mm" formats.
                yield return new(When(f[0] + " " + f[1], n, venueOffset),
                    Num(f[2], n), Num(f[3], n), Num(f[4], n), Num(f[5], n),
                    rv != 0 ? rv : vol);
            }
            else
            {
                Need(f, 5, n);
                yield return new(When(f[0], n, venueOffset),
                    Num(f[1], n), Num(f[2], n), Num(f[3], n), Num(f[4], n),
                    f.Length > 5 ? Num(f[5], n) : 0);
            }
    }

    /// <summary>
    /// Reads a quote series, carrying each side's last value forward across empty cells. A row
    /// is returned once both sides are known.
    /// </summary>
    public static IEnumerable<TCQuote> ReadQuotes(TextReader r, string symbolKey = "", TimeSpan venueOffset = default)
    {
        // These carry across rows: an empty bid or ask cell keeps the previous value instead of
        // resetting it.
        double bid = 0, ask = 0;

        foreach (var (n, f, layout) in Rows(r))
        {
            // The offset is the column index of bid: MT splits date and time into two columns,
            // ours has one time column.
            var o = layout == Layout.MetaTrader ? 2 : 1; // after date and time
            Need(f, o + 2, n);
            var t = layout == Layout.MetaTrader ? When(f[0] + " " + f[1], n, venueOffset) : When(f[0], n, venueOffset);
            if (f[o].Length > 0) bid = Num(f[o], n);
            if (f[o + 1].Length > 0) ask = Num(f[o + 1], n);
            // Zero means "not yet seen", so rows before both sides appear are dropped, and a
            // genuine zero price is never emitted.
            if (bid != 0 && ask != 0) yield return new(t, symbolKey, symbolKey, bid, ask);
        }
    }

    /// <summary>
    /// <c>&lt;SYMBOL&gt;_&lt;TIMEFRAME&gt;_&lt;yyyyMMdd from&gt;-&lt;yyyyMMdd to&gt;.csv</c>, with every
    /// symbol character other than a letter, a digit, '-' or '.' written as '_', and the
    /// TimeFrame <c>TICKS</c> when there is none.
    /// </summary>
    /// <remarks>Pure function.</remarks>
    public static string FileName(string symbol, TCBarTimeframe? tf, DateTime fromUtc, DateTime toUtc)
    {
        // Unsafe characters map one for one, so "EUR/USD" becomes "EUR_USD"; a null symbol throws
        // here.
        var safe = new string(symbol.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' ? c : '_').ToArray());
        // An empty symbol falls back to "SYMBOL" so the name never starts with an underscore.
        return $"{(safe.Length == 0 ? "SYMBOL" : safe)}_{tf?.ToString() ?? "TICKS"}_{fromUtc:yyyyMMdd}-{toUtc:yyyyMMdd}.csv";
    }

    // helpers

    private static IEnumerable<(int Line, string[] Fields, Layout Layout)> Rows(TextReader r)
    {
        var layout = Layout.Ours;
        var sep = ',';
        string? raw;
        var line = 0;

        while ((raw = r.ReadLine()) != null)
        {
            // Counting happens before the skips, so blank and comment lines still advance the
            // number reported in errors.
            line++; // the physical line, so error messages point where they should

            if (string.IsNullOrWhiteSpace(raw) || raw.TrimStart().StartsWith('#')) continue;

            // Only the first two lines can be headers: line 1 always sets the separator, line 2
            // only when it does not start with a digit, which allows one preamble line before the
            // header.
            if (line == 1 || (line <= 2 && !char.IsDigit(raw.TrimStart()[0])))
            {
                // MT5 writes a tab here; ours a comma.
                sep = raw.Contains('\t') ? '\t' : raw.Contains(';') ? ';' : ',';
                // The MT header row is consumed here and switches every later row to the MT
                // layout.
                if (raw.Contains("<DATE>", StringComparison.OrdinalIgnoreCase)) { layout = Layout.MetaTrader; continue; }
                // A first line starting with a digit is data, not a header, and falls through to
                // be returned.
                if (!char.IsDigit(raw.TrimStart()[0])) continue; // our header
            }

            // Fields are trimmed, so padding around separators does not reach the number parser.
            yield return (line, raw.Split(sep).Select(x => x.Trim()).ToArray(), layout);
        }
    }

    private static void Need(string[] f, int count, int line)
    {
        if (f.Length < count) throw new FormatException($"line {line}: expected {count} columns, found {f.Length}");
    }

    private static double Num(string s, int line) =>
        double.TryParse(s, NumberStyles.Float, Inv, out var x)
            ? x : throw new FormatException($"line {line}: '{s}' is not a number");

    /// <summary>The instant as the file wrote it: a <c>Z</c> there, a venue wall clock otherwise.</summary>
    private static DateTime When(string s, int line, TimeSpan venueOffset) =>
        DateTime.TryParseExact(s, TimeFormats, Inv, DateTimeStyles.None, out var t)
            ? DateTime.SpecifyKind(s.EndsWith('Z') ? t : t - venueOffset, DateTimeKind.Utc)
            : throw new FormatException($"line {line}: '{s}' is not a time");

    /// <summary>
    /// Local times are converted to UTC before the Z suffix is written; Unspecified and Utc are
    /// written as they are.
    /// </summary>
    private static string Time(DateTime t, bool millis) =>
        (t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : t).ToString(
            millis ? "yyyy-MM-dd'T'HH:mm:ss.fff'Z'" : "yyyy-MM-dd'T'HH:mm:ss'Z'", Inv);

    /// <summary>
    /// A negative digits value writes the shortest round-trip form; otherwise a fixed number of
    /// decimals, e.g. 1.23456 with 3 gives "1.235".
    /// </summary>
    private static string Px(double v, int digits) =>
        digits < 0 ? v.ToString(Inv) : v.ToString("F" + digits, Inv);

    private enum Layout { Ours, MetaTrader }

}
