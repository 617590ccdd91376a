/*
 * Splits raw FIX bytes into whole messages and parses each one into an ordered list of tag/value
 * strings. FixRawMessageBuffer collects bytes across reads and yields one byte array per message
 * that ends in a 10= field. FixParsedMessage.TryParse turns such an array into fields. Its readers
 * then fetch single tags or rebuild market-data repeating groups as FixMdEntry rows. Every value
 * stays as raw text, with no type conversion.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace MELRORO;

/// <summary>
/// Parsed FIX message: tag=value fields split on the SOH (0x01) delimiter, kept in wire order.
/// </summary>
internal sealed class FixParsedMessage {
    /// <summary>
    /// Duplicate tags are kept, because the repeating-group parsers below depend on both the order
    /// of fields and their repeats.
    /// </summary>
    private readonly List<(int Tag, string Value)> _fields = new();

    public IReadOnlyList<(int Tag, string Value)> Fields => _fields;

    /// <summary>Tag 35 — the FIX message type (e.g. "W", "X", "AI").</summary>
    public string MsgType => TryGet(35, out var v) ? v : "";

    /// <summary>
    /// Returns false for empty input or when no part yields a field, but message is still assigned
    /// an empty instance in those cases.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> raw, out FixParsedMessage message) {
        message = new FixParsedMessage();
        if (raw.IsEmpty) return false;

        var text = Encoding.ASCII.GetString(raw);
        // RemoveEmptyEntries drops the empty piece after the trailing SOH and any doubled
        // delimiters.
        var parts = text.Split('\x01', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return false;

        foreach (var part in parts) {
            var eq = part.IndexOf('=');
            // eq <= 0 skips both parts with no '=' at all and parts such as "=x" that have no tag
            // before the '='.
            if (eq <= 0) continue;
            if (!int.TryParse(part.AsSpan(0, eq), out var tag)) continue;
            // The value is everything after the first '=', so "58=a=b" gives "a=b".
            var val = part.Substring(eq + 1);
            message._fields.Add((tag, val));
        }

        return message._fields.Count > 0;
    }

    /// <summary>
    /// Searches from the end, so the last occurrence of a repeated tag wins; GetAll returns every
    /// occurrence instead.
    /// </summary>
    public bool TryGet(int tag, out string value) {
        for (var i = _fields.Count - 1; i >= 0; i--) {
            if (_fields[i].Tag != tag) continue;
            value = _fields[i].Value;
            return true;
        }

        value = "";
        return false;
    }

    public string Get(int tag) => TryGet(tag, out var v) ? v : "";

    /// <summary>
    /// Returns every value for the tag in wire order, or an empty list when the tag is absent.
    /// </summary>
    public List<string> GetAll(int tag) {
        var list = new List<string>();
        foreach (var (fieldTag, value) in _fields)
            if (fieldTag == tag)
                list.Add(value);
        return list;
    }

    /// <summary>
    /// Each 279 (update action) opens a new entry and closes the previous one, and the listed tags
    /// fill the open entry. Fields before the first 279 are ignored. Example:
    /// 279=0,269=0,270=1.1,279=2,269=1 gives two entries, the second holding only an action and a
    /// type.
    /// </summary>
    public List<FixMdEntry> ParseMdIncrementalEntries() {
        var entries = new List<FixMdEntry>();
        FixMdEntry? current = null;

        foreach (var (tag, value) in _fields)
            switch (tag) {
                case 279:
                    if (current != null)
                        entries.Add(current);

                    current = new FixMdEntry { MdUpdateAction = value };
                    break;
                case 269 when current != null:
                    current.MdEntryType = value;
                    break;
                case 278 when current != null:
                    current.MdEntryId = value;
                    break;
                case 55 when current != null:
                    current.Symbol = value;
                    break;
                case 270 when current != null:
                    current.MdEntryPx = value;
                    break;
                case 271 when current != null:
                    current.MdEntrySize = value;
                    break;
                case 272 when current != null:
                    current.ValueDate = value;
                    break;
                case 299 when current != null:
                    current.QuoteEntryId = value;
                    break;
                case 290 when current != null:
                    current.MdEntryPositionNo = value;
                    break;
            }

        if (current != null)
            entries.Add(current);

        return entries;
    }

    /// <summary>
    /// Nothing is read until tag 268 appears; after that each 269 opens a new row and closes the
    /// previous one. Fields between 268 and the first 269 are dropped. Tags 279 and 272 are not
    /// captured here.
    /// </summary>
    public List<FixMdEntry> ParseMdSnapshotEntries() {
        var entries = new List<FixMdEntry>();
        var inGroup = false;
        FixMdEntry? current = null;

        foreach (var (tag, value) in _fields) {
            if (tag == 268) {
                inGroup = true;
                continue;
            }

            if (!inGroup)
                continue;

            switch (tag) {
                case 269 when current != null:
                    entries.Add(current);
                    current = new FixMdEntry { MdEntryType = value };
                    break;
                case 269:
                    current = new FixMdEntry { MdEntryType = value };
                    break;
                case 270 when current != null:
                    current.MdEntryPx = value;
                    break;
                case 271 when current != null:
                    current.MdEntrySize = value;
                    break;
                case 278 when current != null:
                    current.MdEntryId = value;
                    break;
                case 55 when current != null:
                    current.Symbol = value;
                    break;
                case 299 when current != null:
                    current.QuoteEntryId = value;
                    break;
                case 290 when current != null:
                    current.MdEntryPositionNo = value;
                    break;
            }
        }

        if (current != null)
            entries.Add(current);

        return entries;
    }
}

/// <summary>One MarketDataIncrementalRefresh (X) entry or Snapshot (W) bid/ask row.</summary>
internal sealed class FixMdEntry {
    /// <summary>
    /// Each property holds raw wire text; an empty string means the tag did not appear in that
    /// entry.
    /// </summary>
    public string MdUpdateAction { get; set; } = "";
    public string MdEntryType { get; set; } = "";
    public string MdEntryId { get; set; } = "";
    public string Symbol { get; set; } = "";
    public string MdEntryPx { get; set; } = "";
    public string MdEntrySize { get; set; } = "";
    public string ValueDate { get; set; } = "";
    public string QuoteEntryId { get; set; } = "";
    public string MdEntryPositionNo { get; set; } = "";
}
 
/// <summary>
/// Accumulates bytes across socket reads, since one read can hold part of a message or several
/// messages. Append returns every message that is complete after the new bytes, possibly none, and
/// keeps the remainder for the next call.
/// </summary>
internal sealed class FixRawMessageBuffer {
    private readonly List<byte> _buffer = new();

    public List<byte[]> Append(ReadOnlySpan<byte> chunk) {
        foreach (var b in chunk)
            _buffer.Add(b);

        var messages = new List<byte[]>();
        while (TryExtract(out var msg))
            messages.Add(msg);

        return messages;
    }

    /// <summary>
    /// Extracts at most one message per call; Append keeps calling until this returns false.
    /// </summary>
    private bool TryExtract(out byte[] message) {
        message = [];
        if (_buffer.Count == 0) return false;

        // FIX messages always end with "10=xxx\x01" — find that first, then work backwards
        // to find the start of its enclosing message.
        var span = CollectionsMarshal.AsSpan(_buffer);
        // The first "10=" in the buffer that starts a field (at the buffer start or right after an
        // SOH) is taken as the checksum tag.
        var checksumTag = "10="u8.ToArray();

        var ckStart = -1;
        for (var i = 0; i <= span.Length - checksumTag.Length; i++) {
            if (!span.Slice(i, checksumTag.Length).SequenceEqual(checksumTag))
                continue;

            // Requiring an SOH before "10=" (or the buffer start) stops tags such as 110= from
            // matching.
            if (i > 0 && span[i - 1] != 0x01)
                continue;

            ckStart = i;
            break;
        }

        if (ckStart < 0)
            return false;

        // Need to see the SOH that closes the 10= field before we treat this as a full message.
        var ckEnd = -1;
        // Until the closing SOH arrives, for example when the buffer ends in "10=12", this returns
        // false and waits for more bytes.
        for (var j = ckStart + checksumTag.Length; j < span.Length; j++) {
            if (span[j] != 0x01) continue;
            ckEnd = j;
            break;
        }

        if (ckEnd < 0)
            return false;

        // Find the first "8=FIX" before ckStart that begins this message.
        var beginTag = "8=FIX"u8.ToArray();
        var msgStart = 0;
        // Takes the earliest "8=FIX" at or before the checksum tag; if none is found, the message
        // starts at the buffer start.
        for (var back = 0; back <= ckStart; back++) {
            if (back + beginTag.Length > span.Length)
                continue;

            if (!span.Slice(back, beginTag.Length).SequenceEqual(beginTag))
                continue;

            msgStart = back;
            break;
        }

        var msgLen = ckEnd - msgStart + 1;
        message = _buffer.GetRange(msgStart, msgLen).ToArray();
        // Removing through ckEnd also drops any bytes before msgStart. Example:
        // "junk8=FIX...\x0110=123\x018=FIX" yields "8=FIX...10=123\x01" and keeps only the
        // trailing "8=FIX".
        _buffer.RemoveRange(0, ckEnd + 1);
        return true;
    }

    public void Clear() => _buffer.Clear();
}
