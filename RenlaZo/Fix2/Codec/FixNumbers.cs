using System;
using System.Buffers.Text;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;

namespace RenlaZo.Fix2.Codec;

public static class FixNumbers
{
    /// <summary>
    /// Goes up to 10^18, enough for FormatPrice scales 0..9.
    /// </summary>
    private static readonly ulong[] s_pow10U =
    {
        1UL, 10UL, 100UL, 1_000UL, 10_000UL, 100_000UL, 1_000_000UL, 10_000_000UL, 100_000_000UL,
        1_000_000_000UL, 10_000_000_000UL, 100_000_000_000UL, 1_000_000_000_000UL,
        10_000_000_000_000UL, 100_000_000_000_000UL, 1_000_000_000_000_000UL,
        10_000_000_000_000_000UL, 100_000_000_000_000_000UL, 1_000_000_000_000_000_000UL
    };
    /// <summary>
    /// Goes up to 1e22; TryParseDouble sends more fractional digits to Fallback.
    /// </summary>
    private static readonly double[] s_pow10D =
    {
        1e0, 1e1, 1e2, 1e3, 1e4, 1e5, 1e6, 1e7, 1e8, 1e9, 1e10, 1e11, 1e12, 1e13, 1e14, 1e15,
        1e16, 1e17, 1e18, 1e19, 1e20, 1e21, 1e22
    };

    /// <summary>Parse signed integer from ASCII digits (no allocation).</summary>
    public static bool TryParseInt(ReadOnlySpan<byte> s, out long value)
    {
        value = 0;
        int i = 0;
        bool neg = false;
        if (s.Length == 0) return false;
        // A lone "-" is rejected.
        if (s[0] == '-') { neg = true; i = 1; if (s.Length == 1) return false; }
        ulong acc = 0;
        for (; i < s.Length; i++)
        {
            uint d = (uint)(s[i] - (byte)'0');
            if (d > 9) return false;
            // Checks before multiplying so acc never wraps in ulong.
            if (acc > (ulong.MaxValue - d) / 10) return false; // overflow FIRST → cast below can't UB
            acc = acc * 10 + d;
        }
        if (neg)
        {
            // Lets the magnitude reach 2^63 so "-9223372036854775808" parses to long.MinValue.
            if (acc > (ulong)long.MaxValue + 1) return false; // long.MinValue magnitude
            value = -(long)acc; // magnitude ≤ 2^63 → -(MinValue) exact
        }
        else
        {
            if (acc > (ulong)long.MaxValue) return false;
            value = (long)acc;
        }
        return true;
    }

    /// <summary>
    /// Fast double parser for FIX price-shaped values (mantissa up to 18 digits + fractional part).
    /// Values exceeding 18 mantissa digits or 22 fractional digits fall back to Utf8Parser.
    /// Never throws. Rejects empty and mantissa-less inputs (".", "-").
    /// </summary>
    public static bool TryParseDouble(ReadOnlySpan<byte> s, out double value)
    {
        value = 0;
        if (s.Length == 0) return false;
        int i = 0;
        bool neg = false;
        if (s[0] == '-') { neg = true; i = 1; }
        ulong mant = 0;
        int mantDigits = 0;
        int fracDigits = 0;
        bool hasDot = false;
        bool hasDigit = false;
        for (; i < s.Length; i++)
        {
            byte c = s[i];
            if (c == (byte)'.')
            {
                if (hasDot) return false;
                hasDot = true;
                continue;
            }
            uint d = (uint)(c - (byte)'0');
            if (d > 9) return false;
            hasDigit = true;
            // Past 18 significant digits the ulong could overflow, so the slow parser takes over.
            if (mantDigits >= 18) return Fallback(s, neg, out value);
            mant = mant * 10 + d;
            // Leading zeros add nothing to mantDigits, so "0000.5" stays on the fast path.
            if (mant != 0 || d != 0) mantDigits++;
            if (hasDot) fracDigits++;
        }
        if (!hasDigit) return false;
        if (fracDigits > 22) return Fallback(s, neg, out value);
        double v = mant;
        // Dividing the exact integer by an exact power of ten rounds only once.
        if (fracDigits > 0) v /= s_pow10D[fracDigits];
        value = neg ? -v : v;
        return true;
    }

    /// <summary>
    /// Format signed integer into <paramref name="dst"/>. Returns bytes written, or -1 if too small.
    /// </summary>
    public static int FormatInt(Span<byte> dst, long value)
    {
        // ulong magnitude: for long.MinValue, -(value+1)+1 wraps back to long.MinValue,
        // which casts to 2^63 as ulong.
        ulong u = value < 0 ? (ulong)(-(value + 1) + 1) : (ulong)value;
        int digits = DigitCount(u);
        int needed = digits + (value < 0 ? 1 : 0);
        if (dst.Length < needed) return -1;
        int start = 0;
        if (value < 0) { dst[0] = (byte)'-'; start = 1; }
        WriteDigitsRightAligned(dst.Slice(start, digits), u);
        return needed;
    }

    /// <summary>
    /// Format a double with exactly <paramref name="digits"/> fractional digits
    /// by scaling it to an unsigned long integer to bypass all standard formatting overhead.
    /// Non-finite inputs and scaled magnitudes of 9e18 or more return -1.
    /// </summary>
    public static int FormatPrice(Span<byte> dst, double value, int digits)
    {
        if ((uint)digits > 9) return -1;
        if (!double.IsFinite(value)) return -1;
        bool neg = value < 0;
        double absVal = (neg ? -value : value) * s_pow10D[digits];
        // Keeps absVal + 0.5 below ulong range and intPart within 19 digits.
        if (absVal >= 9e18) return -1;
        // Rounds half up on the magnitude, so -1.005 at 2 digits rounds the same as 1.005.
        ulong scaled = (ulong)(absVal + 0.5);
        if (scaled == 0) neg = false; // -0.0 / sub-case rounding: never emit a "-0"/"-0.0000"
        ulong p = s_pow10U[digits];
        ulong intPart = scaled / p;
        // Example: 12.345 at 2 digits scales to 1235, giving intPart 12 and fracPart 35, written
        // "12.35".
        ulong fracPart = scaled - intPart * p;
        int intDigits = DigitCount(intPart);
        int written = (neg ? 1 : 0) + intDigits + (digits > 0 ? 1 + digits : 0);
        if (dst.Length < written) return -1;
        int off = 0;
        if (neg) dst[off++] = (byte)'-';
        WriteDigitsRightAligned(dst.Slice(off, intDigits), intPart);
        off += intDigits;
        if (digits > 0)
        {
            dst[off++] = (byte)'.';
            WriteDigitsRightAligned(dst.Slice(off, digits), fracPart);
        }
        return written;
    }
    /// <summary>
    /// Sum of all bytes modulo 256. Adds eight bytes at a time within a 64-bit word,
    /// then the remaining bytes one by one.
    /// </summary>
    public static byte Checksum(ReadOnlySpan<byte> frameWithoutTrailer)
    {
        ref byte src = ref MemoryMarshal.GetReference(frameWithoutTrailer);
        int len = frameWithoutTrailer.Length;
        uint sum = 0;
        int i = 0;
        for (; i + 8 <= len; i += 8)
        {
            ulong x = Unsafe.ReadUnaligned<ulong>(ref Unsafe.Add(ref src, i));
            // Adds byte pairs into 16-bit lanes; each lane is at most 510, so no carry crosses
            // lanes.
            ulong b = (x & 0x00FF00FF00FF00FFUL) + ((x >> 8) & 0x00FF00FF00FF00FFUL);
            ulong q = (b & 0x0000FFFF0000FFFFUL) + ((b >> 16) & 0x0000FFFF0000FFFFUL);
            // Low 32 bits add both 32-bit halves; each 8-byte step adds at most 2040, so a
            // 4096-byte frame cannot wrap the uint.
            sum += (uint)(q + (q >> 32));
        }
        for (; i < len; i++) sum += Unsafe.Add(ref src, i);
        // Sums mod 256 give the same low byte as the full sum.
        return unchecked((byte)sum);
    }
    internal static void WriteChecksumDigits(Span<byte> dst3, byte cs)
    {
        dst3[0] = (byte)('0' + cs / 100);
        dst3[1] = (byte)('0' + (cs / 10) % 10);
        dst3[2] = (byte)('0' + cs % 10);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static int DigitCount(ulong u)
    {
        int n = 1;
        while (u >= 10) { u /= 10; n++; }
        return n;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void WriteDigitsRightAligned(Span<byte> dst, ulong u)
    {
        // Writes exactly dst.Length digits, zero-padding on the left; higher digits that do not
        // fit are dropped.
        for (int i = dst.Length - 1; i >= 0; i--)
        {
            ulong q = u / 10;
            dst[i] = (byte)('0' + (u - q * 10));
            u = q;
        }
    }

    /// <summary>Slow path: full parse via Utf8Parser; the whole input must be consumed.</summary>
    internal static bool Fallback(ReadOnlySpan<byte> s, bool neg, out double value)
    {
        // Requiring all bytes consumed rejects trailing junk that Utf8Parser would stop before.
        if (Utf8Parser.TryParse(s, out double parsed, out int bytesConsumed) && bytesConsumed == s.Length)
        {
            value = parsed;
            return true;
        }
        value = 0;
        return false;
    }
}
