using System.Globalization;

namespace HFTTrader.Core.Services;

/// <summary>
/// Locale-free rendering of a data-table cell value. Every well-known value type is formatted to an invariant-culture string here,
/// once, so the same value renders identically regardless of the current thread culture.
/// </summary>
public static class CellText
{
    public static string Of(object? v) => v switch
    {
        null   => "",
        string s => s,
        double d => Number(d),
        float f  => Number(f),
        decimal m => m.ToString(CultureInfo.InvariantCulture),
        DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        DateTimeOffset o => o.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        TimeSpan s => s.ToString("c", CultureInfo.InvariantCulture),
        bool b => b ? bool.TrueString : bool.FalseString,
        byte[] bytes => Convert.ToHexString(bytes),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _      => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "",
    };

    /// <summary>
    /// Invariant-culture rendering of a double. Non-finite values render as "NaN", "Infinity" or "-Infinity"; finite values use
    /// the round-trip form with any exponent ("1E+20", "4E-05") expanded to plain positional digits.
    /// </summary>
    public static string Number(double d)
    {
        if (double.IsNaN(d)) return "NaN";
        if (double.IsPositiveInfinity(d)) return "Infinity";
        if (double.IsNegativeInfinity(d)) return "-Infinity";
        return Positional(d.ToString("R", CultureInfo.InvariantCulture));
    }

    public static string Number(float f)
    {
        if (float.IsNaN(f)) return "NaN";
        if (float.IsPositiveInfinity(f)) return "Infinity";
        if (float.IsNegativeInfinity(f)) return "-Infinity";
        return Positional(f.ToString("R", CultureInfo.InvariantCulture));
    }

    internal static string Positional(string s)
    {
        var e = s.IndexOfAny(['E', 'e']);
        if (e < 0) return s;
        // A malformed exponent returns the input untouched rather than throwing.
        if (!int.TryParse(s.AsSpan(e + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var exp)) return s;
        var mant = s.AsSpan(0, e);
        // A leading plus is stripped but not echoed back; only minus is kept in the output.
        var neg = mant.Length > 0 && (mant[0] == '-' || mant[0] == '+');
        var sign = mant.Length > 0 && mant[0] == '-' ? "-" : "";
        if (neg) mant = mant[1..];
        var dot = mant.IndexOf('.');
        var digits = dot < 0 ? mant.ToString() : string.Concat(mant[..dot], mant[(dot + 1)..]);
        // Example: "1.5E-05" gives digits "15" and decStart 1 + -5 = -4, so the result is
        // "0.000015".
        var decStart = (dot < 0 ? mant.Length : dot) + exp; // index in digits[] where the decimal point lands
        var b = new System.Text.StringBuilder(sign, digits.Length + Math.Abs(decStart) + 3);
        if (decStart <= 0)
        {
            b.Append("0.");
            b.Append('0', -decStart);
            b.Append(digits);
        }
        else if (decStart >= digits.Length)
        {
            b.Append(digits);
            b.Append('0', decStart - digits.Length);
        }
        else
        {
            b.Append(digits, 0, decStart);
            b.Append('.');
            b.Append(digits, decStart, digits.Length - decStart);
        }
        return b.ToString();
    }
}
