using System;
using RenlaZo.Fix2.Codec;

namespace RenlaZo.Client.Internal;

/// <summary>The fields of one 35=W frame; symbol offsets are into the frame.</summary>
internal struct SnapshotFields
{
    public int SeqNum;
    public bool IsTick;
    public int SymbolOffset;
    public int SymbolLength;
    public double Bid;
    public double Ask;
    public double BidSize;
    public double AskSize;
    public ushort SourceId;
    public DateTime EntryTimeUtc;
}

/// <summary>
/// Reads MarketDataSnapshotFullRefresh frames as <see cref="SnapshotTemplate.Render"/> writes them.
/// One per client, used on the reader thread only.
/// </summary>
internal sealed class SnapshotDecoder
{
    private readonly FieldRef[] _fields = new FieldRef[FixMessageView.MaxFields];

    /// <summary>
    /// The byte length of the complete, valid 35=W frame at the head of <paramref name="window"/>, or 0
    /// for anything else, which the caller then parses the slow way.
    /// </summary>
    public int TryDecode(ReadOnlySpan<byte> window, ref SnapshotFields f)
    {
        var prefix = FixParser.BeginStringPrefix;
        if (!window.StartsWith(prefix)) return 0;
        int soh = window[prefix.Length..].IndexOf((byte)1);
        if (soh < 0 || !window[(prefix.Length + soh + 1)..].StartsWith("35=W\u0001"u8)) return 0;
        // The parser checks body length and checksum, which the slow path would otherwise do.
        if (FixParser.TryParse(window, _fields, out var v, out int consumed, out _) != FixParseStatus.Ok) return 0;
        Read(ref v, ref f);
        return consumed;
    }

    /// <summary>Fills <paramref name="f"/> afresh from one parsed 35=W.</summary>
    public void Read(ref FixMessageView v, ref SnapshotFields f)
    {
        f = default;
        f.SeqNum = v.MsgSeqNum;
        byte side = 0;
        bool price = false;
        DateTime date = default;
        for (int i = 0; i < v.FieldCount; i++)
        {
            var value = v.ValueAt(i);
            double d;
            switch (v.FieldAt(i).Tag)
            {
                case 55: f.SymbolOffset = v.FieldAt(i).Offset; f.SymbolLength = value.Length; break;
                case 269: side = value.Length == 1 ? value[0] : (byte)0; break;
                case 270:
                    if (!FixNumbers.TryParseDouble(value, out d)) break;
                    if (side == '0') { f.Bid = d; price = true; }
                    else if (side == '1') { f.Ask = d; price = true; }
                    break;
                case 271:
                    if (!FixNumbers.TryParseDouble(value, out d)) break;
                    if (side == '0') f.BidSize = d;
                    else if (side == '1') f.AskSize = d;
                    break;
                case 272:   // yyyyMMdd
                    if (value.Length == 8 && Digits(value, 0, 4, out int y) && Digits(value, 4, 2, out int mo)
                        && Digits(value, 6, 2, out int dd) && y >= 1 && mo is >= 1 and <= 12 && dd >= 1 && dd <= DateTime.DaysInMonth(y, mo))
                        date = new DateTime(y, mo, dd, 0, 0, 0, DateTimeKind.Utc);
                    break;
                case 273:   // HH:mm:ss.fff, on the date of 272
                    if (date != default && value.Length == 12 && Digits(value, 0, 2, out int h) && Digits(value, 3, 2, out int mi)
                        && Digits(value, 6, 2, out int s) && Digits(value, 9, 3, out int ms) && h < 24 && mi < 60 && s < 60)
                        f.EntryTimeUtc = date.AddMilliseconds(((h * 60 + mi) * 60 + s) * 1000L + ms);
                    break;
                case 1010:
                    if (FixNumbers.TryParseInt(value, out long source) && source is >= 0 and <= ushort.MaxValue)
                        f.SourceId = (ushort)source;
                    break;
            }
        }
        f.IsTick = f.SymbolLength > 0 && price;
    }

    private static bool Digits(ReadOnlySpan<byte> s, int at, int count, out int value)
    {
        value = 0;
        for (int i = at; i < at + count; i++)
        {
            uint d = (uint)(s[i] - '0');
            if (d > 9) return false;
            value = value * 10 + (int)d;
        }
        return true;
    }
}
