using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;

namespace RenlaZo.Fix2.Codec;

/// <summary>
/// Stateless frame parser; each call looks only at the head of the input span.
/// </summary>
public static class FixParser
{
    public const int MaxFrameBytes = 4096;
    private const byte Soh = 0x01;
    /// <summary>
    /// 12 bytes: "8=FIX.4.4" (9), SOH (1) and "9=" (2).
    /// </summary>
    private const int PrefixLength = 12; // "8=FIX.4.4\u00019="
    /// <summary>
    /// 7 bytes: "10=", three checksum digits and SOH.
    /// </summary>
    private const int TrailerLength = 7; // "10=NNN\u0001"

    /// <summary>Valid FIX frame prefix.</summary>
    public static ReadOnlySpan<byte> BeginStringPrefix => "8=FIX.4.4\u00019="u8;

    /// <summary>
    /// Only the start of a BeginString is searched for, so resync also stops at frames of another
    /// FIX version, which then fail the full prefix check.
    /// </summary>
    private static ReadOnlySpan<byte> ResyncMarker => "8=FIX"u8;

    /// <summary>
    /// Parse one complete FIX frame from the head of <paramref name="input"/>.
    /// Zero allocation, no exceptions, all offsets relative to <paramref name="input"/>.
    /// </summary>
    /// <param name="input">Transport bytes starting at a potential frame boundary.</param>
    /// <param name="fieldStorage">Caller-provided stackalloc span for tag offset storage (max 256 fields).</param>
    /// <param name="view">On Ok, populated with header fields and span references.</param>
    /// <param name="consumed">Bytes consumed from input (0 for NeedMore).</param>
    /// <returns>FixParseStatus.Ok on success, NeedMore on early data, Garbled on protocol violation.</returns>
    public static FixParseStatus TryParse(
        ReadOnlySpan<byte> input,
        Span<FieldRef> fieldStorage,
        out FixMessageView view,
        out int consumed,
        out FixParseError error)
    {
        view = default;
        consumed = 0;
        error = FixParseError.None;

        if (input.Length < PrefixLength)
        {
            // This branch sits inside Length < 12, so with MaxFrameBytes = 4096 it can never be
            // taken.
            if (input.Length > MaxFrameBytes)
            {
                return Garbled(input, FixParseError.FrameTooLarge, out consumed, out error);
            }
            return FixParseStatus.NeedMore;
        }

        // BeginString must be the first 12 bytes. If not, immediately resync instead of
        // waiting for more data behind poisoned framing.
        if (!input[..PrefixLength].SequenceEqual(BeginStringPrefix))
        {
            // Fails at once on a bad prefix; waiting for more bytes could not repair it.
            return Garbled(input, FixParseError.BadPrefix, out consumed, out error);
        }

        int pos = PrefixLength;

        // Tag 9 length until SOH.
        int bodyLength = 0;
        // At most 6 digits (999999), so bodyLength stays far below int overflow.
        int bodyLenDigits = 0;
        while (true)
        {
            // If the buffer ends mid-digits, wait for more unless it already holds more than a
            // full frame could.
            if (pos >= input.Length)
            {
                if (input.Length > MaxFrameBytes)
                {
                    return Garbled(input, FixParseError.FrameTooLarge, out consumed, out error);
                }
                // consumed stays 0, so the caller must keep these bytes and call again with more
                // appended.
                return FixParseStatus.NeedMore; // length digits / SOH not present yet
            }
            byte b = input[pos];
            if (b == Soh) break;
            uint d = (uint)(b - (byte)'0');
            if (d > 9 || bodyLenDigits >= 6)     // 32.9.4 bound
            {
                return Garbled(input, FixParseError.BadBodyLength, out consumed, out error);
            }
            bodyLength = bodyLength * 10 + (int)d;
            bodyLenDigits++;
            pos++;
        }
        // "9=" followed straight by SOH gives no length and is rejected.
        if (bodyLenDigits == 0)
        {
            return Garbled(input, FixParseError.BadBodyLength, out consumed, out error);
        }

        // body + trailer
        int bodyStart = pos + 1;
        // Example: "9=5" puts the body at bytes 14..18, so the checksum starts at 19 and the frame
        // ends at 26.
        int checksumStart = bodyStart + bodyLength;
        int frameEnd = checksumStart + TrailerLength;
        // Per 32.9.4 the hard ceiling is MAX_LENGTH (BodyLength digits). Values beyond it are
        // a protocol violation, not merely unsupported.
        if (frameEnd > MaxFrameBytes)
        {
            return Garbled(input, FixParseError.FrameTooLarge, out consumed, out error);
        }
        // Size is checked before completeness, so an oversized frame is rejected without buffering
        // it.
        if (input.Length < frameEnd)
        {
            return FixParseStatus.NeedMore;
        }

        // trailer is exactly tag 10, three digits, SOH at the final byte.
        // A non-empty body must end with SOH right before the checksum field.
        if (input[checksumStart] != '1' || input[checksumStart + 1] != '0' ||
            input[checksumStart + 2] != '=' || input[frameEnd - 1] != Soh ||
            (bodyLength > 0 && input[checksumStart - 1] != Soh))
        {
            // A wrong trailer position means BodyLength lied, so it is reported as a length error
            // and resyncs by scanning.
            return Garbled(input, FixParseError.BadBodyLength, out consumed, out error);
        }

        int cd0 = input[checksumStart + 3] - '0';
        int cd1 = input[checksumStart + 4] - '0';
        int cd2 = input[checksumStart + 5] - '0';
        if ((uint)cd0 > 9 || (uint)cd1 > 9 || (uint)cd2 > 9)
        {
            // From here on the frame bounds are known, so the whole frame is dropped instead of
            // resync scanning.
            return GarbledFrame(frameEnd, FixParseError.BadChecksum, out consumed, out error);
        }
        int expected = cd0 * 100 + cd1 * 10 + cd2;
        // Three digits reach 999, so values above 255 are rejected before comparing with the byte
        // sum.
        if (expected > 255 || FixNumbers.Checksum(input[..checksumStart]) != (byte)expected)
        {
            return GarbledFrame(frameEnd, FixParseError.BadChecksum, out consumed, out error);
        }

        var frame = input[..frameEnd];

        // Populate view with fixed-capacity header metadata.
        view = new FixMessageView(frame, fieldStorage);

        // Parse tag=value fields inside the frame. Indexed loop (not a cursor) so the SOH
        // walk occurs exactly once per field.
        int idx = 0;
        // Set only when a field starts exactly at the checksum offset, which proves the fields
        // tile the body with no overrun.
        bool bodyAligned = false;
        // The walk covers header, body and trailer, so tags 8, 9 and 10 also end up in the view.
        while (idx < frameEnd)
        {
            if (idx == checksumStart) bodyAligned = true;

            // Tag digits — at most 6 (fits int).
            int tag = 0;
            int tagDigits = 0;
            while (true)
            {
                if (idx >= frameEnd)
                {
                    return GarbledFrame(frameEnd, FixParseError.MalformedField, out consumed, out error);
                }
                byte b = frame[idx];
                if (b == (byte)'=') break;
                uint d = (uint)(b - (byte)'0');
                if (d > 9 || tagDigits >= 6)     // 32.9.6 bound
                {
                    return GarbledFrame(frameEnd, FixParseError.MalformedField, out consumed, out error);
                }
                tag = tag * 10 + (int)d;
                tagDigits++;
                idx++;
            }
            if (tagDigits == 0)
            {
                return GarbledFrame(frameEnd, FixParseError.MalformedField, out consumed, out error);
            }
            // Skips the '='; a value may be empty, giving a zero-length FieldRef.
            idx++;

            int valueStart = idx;
            // The trailer check put SOH at the last frame byte, so each search finds one inside
            // the frame.
            int soh = frame[valueStart..].IndexOf(Soh);
            if (soh < 0) return GarbledFrame(frameEnd, FixParseError.MalformedField, out consumed, out error);
            if (!view.Add(tag, valueStart, soh))
            {
                return GarbledFrame(frameEnd, FixParseError.TooManyFields, out consumed, out error);
            }
            idx = valueStart + soh + 1;
        }

        if (!bodyAligned)
        {
            return GarbledFrame(frameEnd, FixParseError.BadBodyLength, out consumed, out error);
        }

        // Populate header shortcuts; tag 35 must be non-empty, tag 34 a non-negative int.
        if (!view.TryGet(35, out var msgTypeSpan) || msgTypeSpan.Length == 0)
        {
            return GarbledFrame(frameEnd, FixParseError.MissingMsgType, out consumed, out error);
        }
        view.MsgType = msgTypeSpan[0];
        // A sequence number needs range checks because TryGetInt accepts any long, including
        // negatives.
        if (!view.TryGetInt(34, out var seq) || seq < 0 || seq > int.MaxValue)
        {
            return GarbledFrame(frameEnd, FixParseError.MissingSeqNum, out consumed, out error);
        }
        view.MsgSeqNum = (int)seq;
        view.FrameLength = frameEnd;

        consumed = frameEnd;
        return FixParseStatus.Ok;
    }

    /// <summary>
    /// Single source for Garbled classes that know an exact bounded span: consume it atomically.
    /// Scanning interior bytes for 8= could otherwise let a syntactically valid inner message
    /// be picked up from inside a rejected frame.
    /// </summary>
    private static FixParseStatus GarbledFrame(int frameEnd, FixParseError e, out int consumed,
        out FixParseError error)
    {
        // Drops exactly the rejected frame so no bytes inside it are parsed again.
        consumed = frameEnd;
        error = e;
        return FixParseStatus.Garbled;
    }

    /// <summary>
    /// Drop the garbled prefix and return consumed count such that remaining starts at a
    /// possible "8=FIX" boundary. If no marker is present, consume one byte to make progress.
    /// </summary>
    private static FixParseStatus Garbled(ReadOnlySpan<byte> input, FixParseError e, out int consumed,
        out FixParseError error)
    {
        error = e;
        // Search for the next possible message start; always make progress.
        var idx = input.Length > 1 ? input[1..].IndexOf(ResyncMarker) : -1;
        // Index is taken in input[1..], so adding 1 lands on the marker; without a marker one byte
        // is dropped so the caller always moves forward.
        consumed = idx < 0 ? 1 : idx + 1;
        return FixParseStatus.Garbled;
    }

}
