/*
 * Round-trips one FIX frame through FixWriter and FixParser. A frame written with MsgType '0',
 * sequence 7 and tag 112 parses back whole, a truncated copy asks for more bytes, and a corrupted
 * checksum comes back as garbled with BadChecksum.
 */
using RenlaZo.Fix2.Codec;
using Xunit;

namespace HFTTrader.Tests.RenlaZo;

public class FixCodecTests
{
    private static byte[] Frame()
    {
        var buf = new byte[512];
        var w = new FixWriter(buf);
        w.BeginMessage((byte)'0', "CLIENT"u8, "SERVER"u8, default, default, 7, DateTime.UtcNow.Ticks);
        w.Tag(112); w.Ascii("ping");
        int n = w.EndMessage();
        return buf[..n];
    }

    [Fact]
    public void WrittenFrameParsesBackAndBadChecksumIsGarbled()
    {
        var frame = Frame();
        Span<FieldRef> fields = stackalloc FieldRef[FixMessageView.MaxFields];
        Assert.Equal(FixParseStatus.Ok, FixParser.TryParse(frame, fields, out var view, out int consumed, out _));
        Assert.Equal(frame.Length, consumed);
        Assert.Equal((byte)'0', view.MsgType);
        Assert.Equal(7, view.MsgSeqNum);
        Assert.True(view.TryGet(112, out var v));
        Assert.Equal("ping", System.Text.Encoding.ASCII.GetString(v));

        // Dropping the last three bytes cuts into the checksum trailer, so the parser must wait
        // for more input rather than fail.
        Assert.Equal(FixParseStatus.NeedMore, FixParser.TryParse(frame.AsSpan(0, frame.Length - 3), fields, out _, out _, out _));

        // Changes the last checksum digit but keeps it a digit ('9' wraps to '0'), so only the
        // checksum check can reject the frame.
        frame[^2] = (byte)(frame[^2] == (byte)'9' ? '0' : frame[^2] + 1);
        Assert.Equal(FixParseStatus.Garbled, FixParser.TryParse(frame, fields, out _, out _, out var err));
        Assert.Equal(FixParseError.BadChecksum, err);
    }
}
