using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace RenlaZo.Fix2.Codec;

/// <summary>
/// Forward-only FIX message builder writing into a caller-provided
/// fixed span. Overflow of the destination span
/// latches <see cref="Overflowed"/> (checked at <see cref="EndMessage"/>).
/// BodyLength and CheckSum are filled in by <c>EndMessage</c>.
/// </summary>
public ref struct FixWriter
{
    private Span<byte> _buf;
    private int _pos;
    private const byte Soh = 0x01;
    /// <summary>
    /// Always 12, directly after the BeginString prefix.
    /// </summary>
    private int _bodyLenPos;     // index in _buf where the BodyLength placeholder starts
    private int _bodyStart;      // first byte that belongs to the body

    /// <summary>Set when the whole message does not fit in the supplied span.</summary>
    public bool Overflowed;

    public FixWriter(Span<byte> buffer)
    {
        _buf = buffer;
        _pos = 0;
        _bodyLenPos = 0;
        _bodyStart = 0;
        Overflowed = false;
    }

    /// <summary>Current write position (total message length after EndMessage).</summary>
    public int Position => _pos;

    /// <summary>The written prefix of the destination span (valid until reset/next message).</summary>
    public ReadOnlySpan<byte> Written => _buf[.._pos];

    /// <summary>
    /// Begin a new message: BeginString, placeholder BodyLength, MsgType, MsgSeqNum, SenderCompID,
    /// optional SenderSubID, SendingTime, TargetCompID and optional TargetSubID.
    /// </summary>
    public void BeginMessage(byte msgType,
        ReadOnlySpan<byte> senderCompId, ReadOnlySpan<byte> targetCompId,
        ReadOnlySpan<byte> senderSubId, ReadOnlySpan<byte> targetSubId,
        int seqNum, long sendingTimeUtcTicks)
    {
        _pos = 0;
        Overflowed = false;
        Raw(FixParser.BeginStringPrefix);
        // Four digits allow body lengths up to 9999, more than any 4096-byte frame needs.
        _bodyLenPos = _pos;          // 5 placeholder bytes follow; patched in EndMessage
        Raw("0000\u0001"u8); // prefix placeholder; 4 digits + SOH
        _bodyStart = _pos;
        // Header order is fixed at 35, 34, 49, 50, 52, 56, 57; BeginFromTemplate must produce the
        // same bytes.
        Raw("35="u8); Char(msgType);
        Raw("34="u8); Int(seqNum);
        Raw("49="u8); Bytes(senderCompId);
        if (!senderSubId.IsEmpty) { Raw("50="u8); Bytes(senderSubId); }
        Raw("52="u8); UtcTimestamp(sendingTimeUtcTicks);
        Raw("56="u8); Bytes(targetCompId);
        if (!targetSubId.IsEmpty) { Raw("57="u8); Bytes(targetSubId); }
    }

    /// <summary>Write the tag number followed by '='.</summary>
    public FixWriter Tag(int tag)
    {
        WriteTagEquals(tag);
        // Returns a copy of this struct; writes must go through the original, so callers ignore
        // the result.
        return this;
    }

    /// <summary>Integer value.</summary>
    public void Int(long value)
    {
        int written = FixNumbers.FormatInt(_buf[_pos..], value);
        // Checks room for the digits plus SOH; on overflow _pos is left unchanged.
        if (written < 0 || _buf.Length - _pos < written + 1)
        {
            Overflowed = true;
            return;
        }
        _pos += written;
        _buf[_pos++] = Soh;
    }

    /// <summary>Single-byte char value (e.g. MsgType, Side).</summary>
    public void Char(byte value)
    {
        if (_buf.Length - _pos < 2) { Overflowed = true; return; }
        _buf[_pos++] = value;
        _buf[_pos++] = Soh;
    }

    /// <summary>Raw ASCII/UTF-8 string value.</summary>
    public void Bytes(ReadOnlySpan<byte> value)
    {
        if (_buf.Length - _pos < value.Length + 1) { Overflowed = true; return; }
        value.CopyTo(_buf[_pos..]);
        _pos += value.Length;
        _buf[_pos++] = Soh;
    }

    /// <summary>Convenience: write a value from a C# string, one byte per char.</summary>
    public void Ascii(string value)
    {
        if (_buf.Length - _pos < value.Length + 1) { Overflowed = true; return; }
        for (int i = 0; i < value.Length; i++)
            _buf[_pos + i] = (byte)value[i];
        _pos += value.Length;
        _buf[_pos++] = Soh;
    }

    /// <summary>Fixed-scale decimal value (price). <paramref name="digits"/> = scale.</summary>
    public void Price(double value, int digits)
    {
        int written = FixNumbers.FormatPrice(_buf[_pos..], value, digits);
        if (written < 0 || _buf.Length - _pos < written + 1)
        {
            Overflowed = true;
            return;
        }
        _pos += written;
        _buf[_pos++] = Soh;
    }

    /// <summary>UTCTimestamp with ms precision (YYYYMMDD-HH:MM:SS.sss SOH).</summary>
    public void UtcTimestamp(long utcTicks)
    {
        // 22 bytes: 8 date, '-', 12 time and SOH.
        if (_buf.Length - _pos < 22) { Overflowed = true; return; }
        WriteDate(_buf.Slice(_pos, 8), utcTicks);
        _buf[_pos + 8] = (byte)'-';
        WriteTime(_buf.Slice(_pos + 9, 12), utcTicks);
        _buf[_pos + 21] = Soh;
        _pos += 22;
    }

    /// <summary>UTCDateOnly (YYYYMMDD SOH).</summary>
    public void UtcDate(long utcTicks)
    {
        if (_buf.Length - _pos < 9) { Overflowed = true; return; }
        WriteDate(_buf.Slice(_pos, 8), utcTicks);
        _buf[_pos + 8] = Soh;
        _pos += 9;
    }

    /// <summary>UTCTimeOnly with ms precision (HH:MM:SS.sss SOH).</summary>
    public void UtcTimeOnly(long utcTicks)
    {
        if (_buf.Length - _pos < 13) { Overflowed = true; return; }
        WriteTime(_buf.Slice(_pos, 12), utcTicks);
        _buf[_pos + 12] = Soh;
        _pos += 13;
    }

    /// <summary>
    /// Patch the BodyLength (tag 9) placeholder with the actual body length and append
    /// the 7-byte trailer (10=CCC SOH). Returns total message length, or -1 on overflow.
    /// </summary>
    public int EndMessage()
    {
        // Once overflow latches, bytes already written are partial and must not be sent.
        if (Overflowed) return -1;
        int bodyLen = _pos - _bodyStart;
        // Bodies of 10000 bytes or more cannot fit the 4-digit placeholder and count as overflow.
        int lenDigits = bodyLen < 10 ? 1 : bodyLen < 100 ? 2 : bodyLen < 1000 ? 3 : bodyLen < 10000 ? 4 : 0;
        if (lenDigits == 0)
        {
            Overflowed = true;
            return -1;
        }

        // Close the gap left by unused placeholder digits.
        int shift = 4 - lenDigits;
        if (shift > 0)
        {
            // Copying left over an overlapping range is allowed because Span.CopyTo handles
            // overlap.
            _buf.Slice(_bodyStart, bodyLen).CopyTo(_buf.Slice(_bodyStart - shift));
            _pos -= shift;
        }

        FixNumbers.WriteDigitsRightAligned(_buf.Slice(_bodyLenPos, lenDigits), (ulong)bodyLen);
        _buf[_bodyLenPos + lenDigits] = Soh;

        // The checksum runs after the length patch and shift, because both change the summed
        // bytes.
        if (_buf.Length - _pos < 7) { Overflowed = true; return -1; }
        byte cs = FixNumbers.Checksum(_buf[.._pos]);
        _buf[_pos] = (byte)'1'; _buf[_pos + 1] = (byte)'0'; _buf[_pos + 2] = (byte)'=';
        FixNumbers.WriteChecksumDigits(_buf.Slice(_pos + 3, 3), cs);
        _buf[_pos + 6] = Soh;
        _pos += 7;
        return _pos;
    }

    /// <summary>
    /// Template fast path: the constant header pieces are pre-joined and only the seqnum
    /// and sending time are written per message.
    /// Output bytes are identical to <see cref="BeginMessage"/>+<see cref="EndMessage"/>.
    /// </summary>
    internal void BeginFromTemplate(ReadOnlySpan<byte> head1, int seqNum,
        ReadOnlySpan<byte> head2, long sendingTimeUtcTicks, ReadOnlySpan<byte> head3)
    {
        _pos = 0;
        Overflowed = false;
        Raw(head1);
        // Fixed offsets assume head1 starts with the 12-byte BeginString prefix and a "0000" SOH
        // placeholder, as SnapshotTemplate builds it.
        _bodyLenPos = 12;  // 5 placeholder bytes at 12..16; body begins at 17
        _bodyStart = 17;
        Int(seqNum);
        Raw(head2);
        UtcTimestamp(sendingTimeUtcTicks);
        Raw(head3);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void WriteTagEquals(int tag)
    {
        ulong u = (ulong)tag;
        int digits = FixNumbers.DigitCount(u);
        if (_buf.Length - _pos < digits + 1)
        {
            Overflowed = true;
            return;
        }
        FixNumbers.WriteDigitsRightAligned(_buf.Slice(_pos, digits), u);
        _pos += digits;
        _buf[_pos++] = (byte)'=';
    }

    /// <summary>
    /// Price-shaped decimal with trailing zeros stripped ("100" / "100.5" / "99.995001").
    /// Formatted at scale 8; values too large for that scale latch <see cref="Overflowed"/>.
    /// </summary>
    internal void Decimal(double value)
    {
        int written = FixNumbers.FormatPrice(_buf[_pos..], value, 8);
        if (written < 0 || _buf.Length - _pos < written + 1)
        {
            Overflowed = true;
            return;
        }
        int end = _pos + written;
        while (_buf[end - 1] == (byte)'0') end--;
        if (_buf[end - 1] == (byte)'.') end--;
        _pos = end;
        _buf[_pos++] = Soh;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void Raw(ReadOnlySpan<byte> s)
    {
        // Raw writes nothing on overflow, so later appends may still fit and corrupt the layout;
        // EndMessage rejects the message by the latch.
        if (_buf.Length - _pos < s.Length) { Overflowed = true; return; }
        s.CopyTo(_buf[_pos..]);
        _pos += s.Length;
    }

    // The date digits are cached per thread, so concurrent sessions never share writer state.
    // The day is stored +1 so that 0 means empty.
    private const long TicksPerMs = TimeSpan.TicksPerMillisecond;
    private const long TicksPerDay = TimeSpan.TicksPerDay;
    /// <summary>
    /// Stored plus one so the default 0 never matches day 0 of tick time.
    /// </summary>
    [ThreadStatic] private static long t_cachedDayPlusOne;
    [ThreadStatic] private static ulong t_cachedDateDigits;

    // Ticks are taken as UTC; all digits are derived from the tick value without a time zone lookup.
    private static void WriteDate(Span<byte> dst8, long utcTicks)
    {
        long day = utcTicks / TicksPerDay;
        if (t_cachedDayPlusOne != day + 1)
        {
            var d = new DateTime(day * TicksPerDay, DateTimeKind.Utc);
            Span<byte> tmp = stackalloc byte[8];
            FixNumbers.WriteDigitsRightAligned(tmp.Slice(0, 4), (ulong)d.Year);
            FixNumbers.WriteDigitsRightAligned(tmp.Slice(4, 2), (ulong)d.Month);
            FixNumbers.WriteDigitsRightAligned(tmp.Slice(6, 2), (ulong)d.Day);
            // Keeps all 8 date digits in one ulong so a cache hit is one 8-byte store.
            t_cachedDateDigits = BinaryPrimitives.ReadUInt64LittleEndian(tmp);
            t_cachedDayPlusOne = day + 1;
        }
        BinaryPrimitives.WriteUInt64LittleEndian(dst8, t_cachedDateDigits);
    }

    private static void WriteTime(Span<byte> dst12, long utcTicks)
    {
        // Takes the time of day from ticks mod one day; ms truncates, so 999.9 ms writes as 999.
        long msTotal = utcTicks % TicksPerDay / TicksPerMs;
        long ms = msTotal % 1000;
        long secTotal = msTotal / 1000;
        long sec = secTotal % 60L;
        long minTotal = secTotal / 60L;
        long min = minTotal % 60L;
        long hour = minTotal / 60L;
        dst12[0] = (byte)('0' + hour / 10); dst12[1] = (byte)('0' + hour % 10); dst12[2] = (byte)':';
        dst12[3] = (byte)('0' + min / 10); dst12[4] = (byte)('0' + min % 10); dst12[5] = (byte)':';
        dst12[6] = (byte)('0' + sec / 10); dst12[7] = (byte)('0' + sec % 10); dst12[8] = (byte)'.';
        dst12[9] = (byte)('0' + ms / 100);
        dst12[10] = (byte)('0' + ms / 10 % 10);
        dst12[11] = (byte)('0' + ms % 10);
    }
}
