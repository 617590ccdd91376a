using System;

namespace RenlaZo.Fix2.Codec;

/// <summary>
/// Pre-joined ASCII header spans for one session key. The static head is byte-identical to the
/// generic <see cref="FixWriter.BeginMessage"/> layout; only the seqnum and SendingTime are
/// written per message.
/// </summary>
public sealed class SnapshotTemplate
{
    /// <summary>
    /// Ends with "0000" SOH, the BodyLength placeholder FixWriter.EndMessage patches.
    /// </summary>
    private byte[] _head1 = Array.Empty<byte>(); // "8=FIX.4.4…9=" + "35=W…34=": everything before per-tick seqnum
    private byte[] _head2 = Array.Empty<byte>(); // "…49=snd[50=…]52=": after seqnum, before SendingTime
    private byte[] _head3 = Array.Empty<byte>(); // "56=tgt[57=…]" + SOH

    public SnapshotTemplate(ReadOnlySpan<byte> senderCompId, ReadOnlySpan<byte> targetCompId,
        ReadOnlySpan<byte> senderSubId, ReadOnlySpan<byte> targetSubId) => Build(senderCompId,
        targetCompId, senderSubId, targetSubId);

    /// <summary>
    /// Build one Level-1 (bid/ask) snapshot into <paramref name="dst"/>.
    /// Returns the message length, or -1 on overflow.
    /// </summary>
    public int Render(Span<byte> dst, int seqNum, long sendingTimeUtcTicks, ushort symbolId,
        ReadOnlySpan<byte> mdReqId, double bid, double ask, double bidSize, double askSize,
        int digits, long entryTsUtcTicks, ushort sourceId)
    {
        var w = new FixWriter(dst);
        w.BeginFromTemplate(_head1, seqNum, _head2, sendingTimeUtcTicks, _head3);
        // An empty mdReqId leaves out tag 262 entirely.
        if (!mdReqId.IsEmpty) { w.Tag(262); w.Bytes(mdReqId); }
        w.Tag(55); w.Int(symbolId);
        // Always exactly two entries, bid then ask, matching NoMDEntries = 2.
        w.Tag(268); w.Char((byte)'2');
        Entry(ref w, (byte)'0', bid, bidSize, digits, entryTsUtcTicks);
        Entry(ref w, (byte)'1', ask, askSize, digits, entryTsUtcTicks);
        w.Tag(1010); w.Int(sourceId);
        return w.EndMessage();
    }

    private void Build(ReadOnlySpan<byte> senderCompId, ReadOnlySpan<byte> targetCompId,
        ReadOnlySpan<byte> senderSubId, ReadOnlySpan<byte> targetSubId)
    {
        // Header order must match BeginMessage so template and generic output stay byte-identical.
        _head1 = Concat(
            FixParser.BeginStringPrefix,  // "8=FIX.4.4\u00019="
            "0000\u000135=W\u000134="u8);
        _head2 = senderSubId.IsEmpty
            ? Concat("49="u8, senderCompId, "\u000152="u8)
            : Concat("49="u8, senderCompId, "\u000150="u8, senderSubId, "\u000152="u8);
        _head3 = targetSubId.IsEmpty
            ? Concat("56="u8, targetCompId, "\u0001"u8)
            : Concat("56="u8, targetCompId, "\u000157="u8, targetSubId, "\u0001"u8);
    }

    /// <summary>269/270[/271][/272/273]; tags appended in ascending order.</summary>
    private static void Entry(ref FixWriter w, byte type, double px, double size, int digits,
        long entryTsUtcTicks)
    {
        w.Tag(269); w.Char(type);
        w.Tag(270); w.Price(px, digits);
        // A size of zero or less leaves out tag 271, so it is absent and not written as "0".
        if (size > 0) { w.Tag(271); w.Decimal(size); }
        // Ticks of zero or less leave out both 272 and 273.
        if (entryTsUtcTicks > 0) { w.Tag(272); w.UtcDate(entryTsUtcTicks); w.Tag(273); w.UtcTimeOnly(entryTsUtcTicks); }
    }

    private static byte[] Concat(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
        => Concat(a, b, default, default, default);

    private static byte[] Concat(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, ReadOnlySpan<byte> c)
        => Concat(a, b, c, default, default);

    private static byte[] Concat(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, ReadOnlySpan<byte> c,
        ReadOnlySpan<byte> d, ReadOnlySpan<byte> e)
    {
        var arr = new byte[a.Length + b.Length + c.Length + d.Length + e.Length];
        int p = 0;
        a.CopyTo(arr.AsSpan(p)); p += a.Length;
        b.CopyTo(arr.AsSpan(p)); p += b.Length;
        c.CopyTo(arr.AsSpan(p)); p += c.Length;
        d.CopyTo(arr.AsSpan(p)); p += d.Length;
        e.CopyTo(arr.AsSpan(p));
        return arr;
    }
}
