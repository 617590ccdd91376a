using System;

namespace RenlaZo.Fix2.Codec;

/// <summary>
/// Zero-allocation, stack-only struct returned by <see cref="FixParser"/> for valid frames.
/// Contains tag offset table + body references — NO heap allocation.
/// </summary>
public ref struct FixMessageView
{
    /// <summary>
    /// Upper bound a parser-supplied field table needs; the parser fails with TooManyFields once
    /// the caller's storage is full, whatever its size.
    /// </summary>
    public const int MaxFields = 256;

    /// <summary>Raw frame bytes (slice of the caller's transport buffer). Valid only until transport memory is reused.</summary>
    private ReadOnlySpan<byte> _buffer;

    /// <summary>Inline field table, provided by the caller (stackalloc(FieldRef)[N]).
    /// Storage; _count is the logical field count.</summary>
    private Span<FieldRef> _fields;
    /// <summary>
    /// Count of filled entries in _fields; entries at or past it are stale and must never be read.
    /// </summary>
    private int _count;

    // --- Cached header shortcuts ---

    public byte MsgType;      // tag 35
    /// <summary>
    /// Set only after the frame fully validates; checked to fit in a non-negative int.
    /// </summary>
    public int MsgSeqNum;     // tag 34
    /// <summary>
    /// Equals the bytes the parser consumed, so a caller can advance its transport buffer by it.
    /// </summary>
    public int FrameLength;   // bytes consumed incl. trailer

    public FixMessageView(ReadOnlySpan<byte> buffer, Span<FieldRef> fieldStorage)
    {
        _buffer = buffer;
        _fields = fieldStorage;
        _count = 0;
        MsgType = 0;
        MsgSeqNum = 0;
        FrameLength = 0;
    }

    /// <summary>Number of tag→value references populated by the parser.</summary>
    public int FieldCount => _count;

    /// <summary>The frame's entire byte span.</summary>
    public ReadOnlySpan<byte> Buffer => _buffer;

    /// <summary>Try to get raw value bytes for a given tag.</summary>
    public bool TryGet(int tag, out ReadOnlySpan<byte> value)
    {
        // Linear scan over the parsed fields; with a 256-field cap this stays cheap and needs no
        // allocation.
        for (int i = 0; i < _count; i++)
        {
            if (_fields[i].Tag == tag)
            {
                // Offsets are relative to the frame start, so a slice of the frame is always in
                // range.
                value = _buffer.Slice(_fields[i].Offset, _fields[i].Length);
                return true;
            }
        }
        // On a miss the out value is an empty span, never a stale slice.
        value = default;
        return false;
    }

    /// <summary>Try to get an integer value for a given tag.</summary>
    public bool TryGetInt(int tag, out long value)
    {
        value = 0;
        if (!TryGet(tag, out var vspan)) return false;
        return FixNumbers.TryParseInt(vspan, out value);
    }

    /// <summary>Try to get a single-byte char for a numeric tag.</summary>
    public bool TryGetChar(int tag, out byte value)
    {
        value = 0;
        // Only a value of exactly one byte counts; an empty or longer value returns false with
        // value 0.
        if (!TryGet(tag, out var vspan) || vspan.Length != 1) return false;
        value = vspan[0];
        return true;
    }

    /// <summary>Try to parse a double value.</summary>
    public bool TryGetDouble(int tag, out double value)
    {
        value = 0;
        if (!TryGet(tag, out var vspan)) return false;
        return FixNumbers.TryParseDouble(vspan, out value);
    }

    /// <summary>Get field reference at index (0..FieldCount-1).</summary>
    public FieldRef FieldAt(int index) => _fields[index];

    /// <summary>Get a raw span for a field value by index.</summary>
    public ReadOnlySpan<byte> ValueAt(int index)
        => _buffer.Slice(_fields[index].Offset, _fields[index].Length);

    /// <summary>
    /// Returns the index of the first field with the given tag at or after <paramref name="start"/>,
    /// or -1 if not found.
    /// </summary>
    public int IndexOf(int tag, int start = 0)
    {
        // A start past the count simply returns -1, which lets repeating groups be walked by
        // calling again from index + 1.
        for (int i = start; i < _count; i++)
            if (_fields[i].Tag == tag) return i;
        return -1;
    }

    internal bool Add(int tag, int offset, int length)
    {
        // Returns false rather than growing, so the parser can reject the frame with
        // TooManyFields.
        if (_count >= _fields.Length) return false;
        _fields[_count++] = new FieldRef(tag, offset, length);
        return true;
    }
}
