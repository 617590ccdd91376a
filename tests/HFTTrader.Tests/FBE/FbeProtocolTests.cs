/*
 * Round-trips FBE messages through senders, receivers and a client, with the bytes captured in
 * memory instead of a socket. Catcher classes implement the receiver listener interfaces and
 * record each decoded message in arrival order; Wire records every byte a sender or client hands
 * to its listener. The client test pairs a FinalClient with a FinalSender playing the server,
 * feeding each side's bytes to the other through Receive.
 */
using com.dordevik.simple.Final;
using com.dordevik.simple.Final.FBE;
using Xunit;

namespace HFTTrader.Tests.FBE;

public class FbeProtocolTests
{
    /// <summary>Keeps every message the receiver hands on.</summary>
    private sealed class FinalCatcher : FinalReceiver, IFinalReceiverListener
    {
        public readonly List<object> Got = new();
        void IFinalReceiverListener.OnReceive(SimpleRequest value) => Got.Add(value);
        void IFinalReceiverListener.OnReceive(NewMdNotify value) => Got.Add(value);
        void IFinalReceiverListener.OnReceive(GetSymbolResponse value) => Got.Add(value);
    }

    private sealed class StandardCatcher : Receiver, IReceiverListener
    {
        public readonly List<object> Got = new();
        void IReceiverListener.OnReceive(SimpleReject value) => Got.Add(value);
        void IReceiverListener.OnReceive(GetSymbolResponse value) => Got.Add(value);
    }

    /// <summary>Collects the bytes a sender or client puts on the wire.</summary>
    private sealed class Wire : IFinalSenderListener, ISenderListener
    {
        public readonly List<byte> Bytes = new();
        /// <summary>
        /// Copies only the offset..size slice and reports all of it as sent.
        /// </summary>
        public long OnSend(byte[] buffer, long offset, long size) { Bytes.AddRange(buffer.Skip((int)offset).Take((int)size)); return size; }
    }

    private sealed class WireClient : FinalClient, com.dordevik.FBE.Final.ISenderListener
    {
        public readonly Wire Wire = new();
        public long OnSend(byte[] buffer, long offset, long size) => Wire.OnSend(buffer, offset, size);
    }

    [Fact]
    public void RequestWrittenBySenderIsReadBackByReceiver()
    {
        var sender = new FinalSender();
        var receiver = new FinalCatcher();
        var wire = new Wire();
        var request = new SimpleRequest(Guid.NewGuid(), "Grüße 1001");

        // 16 is the Guid's size and 12 is the UTF-8 length of the message, where ü and ß take two
        // bytes each against ten characters, so the size is counted in bytes.
        Assert.Equal(8 + 16 + 4 + 12, sender.SendListener(wire, request));
        receiver.Receive(wire.Bytes.ToArray(), 0, wire.Bytes.Count);

        var got = Assert.IsType<SimpleRequest>(Assert.Single(receiver.Got));
        Assert.Equal(request.id, got.id);
        Assert.Equal(request.Message, got.Message);
    }

    [Fact]
    public void FramesSplitAndJoinedInTheStreamAreEachHandedOnOnce()
    {
        var sender = new FinalSender();
        var wire = new Wire();
        sender.SendListener(wire, new GetSymbolResponse(new List<ushort> { 1001, 3001 }));
        sender.SendListener(wire, new NewMdNotify(1001, 150.25, 150.2));
        sender.SendListener(wire, new GetSymbolResponse(new List<ushort>()));
        // Pins the exact bytes of the first frame, so any change in the wire layout shows here.
        Assert.Equal(new byte[] { 16, 0, 0, 0, 8, 0, 0, 0, 2, 0, 0, 0, 0xE9, 0x03, 0xB9, 0x0B }, wire.Bytes.Take(16));

        var receiver = new FinalCatcher();
        var bytes = wire.Bytes.ToArray();
        // Five-byte chunks cut frames mid-header and put frame ends inside a chunk, so the
        // receiver must buffer partial input and still split joined frames; Math.Min trims the
        // last chunk.
        for (int i = 0; i < bytes.Length; i += 5)
            receiver.Receive(bytes, i, Math.Min(5, bytes.Length - i));

        Assert.Equal(3, receiver.Got.Count);
        Assert.Equal(new ushort[] { 1001, 3001 }, ((GetSymbolResponse)receiver.Got[0]).Symbols);
        var quote = (NewMdNotify)receiver.Got[1];
        Assert.Equal((1001, 150.25, 150.2), (quote.symbolkey, quote.ask, quote.bid));
        // The third frame, with an empty vector, still arrives as its own message.
        Assert.Empty(((GetSymbolResponse)receiver.Got[2]).Symbols);
    }

    [Fact]
    public void StandardFormatAndCloneKeepStringsAndVectors()
    {
        // The same round trip with the standard, non-Final Sender and Receiver pair.
        var sender = new Sender();
        var receiver = new StandardCatcher();
        var wire = new Wire();
        var reject = new SimpleReject(Guid.NewGuid(), "no such symbol");
        sender.SendListener(wire, reject);
        sender.SendListener(wire, new GetSymbolResponse(new List<ushort> { 2001 }));
        receiver.Receive(wire.Bytes.ToArray(), 0, wire.Bytes.Count);

        Assert.Equal(2, receiver.Got.Count);
        Assert.Equal(("no such symbol", reject.id), (((SimpleReject)receiver.Got[0]).Error, ((SimpleReject)receiver.Got[0]).id));
        Assert.Equal(new ushort[] { 2001 }, ((GetSymbolResponse)receiver.Got[1]).Symbols);
        Assert.Equal("hello", new SimpleRequest(Guid.NewGuid(), "hello").Clone().Message);
    }

    [Fact]
    public async Task ClientRequestEndsByResponseRejectOrReset()
    {
        var client = new WireClient();
        var server = new FinalSender();
        var toClient = new Wire();
        // Encodes a server message and feeds it to the client; clearing toClient first makes each
        // call deliver only its own frame.
        void Answer(object message)
        {
            toClient.Bytes.Clear();
            server.SendListener(toClient, message);
            client.Receive(toClient.Bytes.ToArray(), 0, toClient.Bytes.Count);
        }

        var answered = client.Request(new SimpleRequest(Guid.NewGuid(), "a"));
        var rejected = client.Request(new SimpleRequest(Guid.NewGuid(), "b"));
        var symbols = client.Request(GetSymbolRequest.Default);
        // The last eight bytes the client wrote belong to the third request,
        // GetSymbolRequest.Default.
        Assert.Equal(new byte[] { 8, 0, 0, 0, 7, 0, 0, 0 }, client.Wire.Bytes.TakeLast(8));

        var sent = new FinalCatcher();
        // Decoding the client's own output yields the request ids, which the answers echo so the
        // client can match them.
        sent.Receive(client.Wire.Bytes.ToArray(), 0, client.Wire.Bytes.Count);
        Answer(new SimpleResponse(((SimpleRequest)sent.Got[0]).id, 5, 7));
        Answer(new SimpleReject(((SimpleRequest)sent.Got[1]).id, "refused"));

        Assert.Equal(5u, (await answered).Length);
        Assert.Contains("refused", (await Assert.ThrowsAsync<Exception>(() => rejected)).Message);
        // Nothing answered this request, so it stays pending until Reset fails it.
        Assert.False(symbols.IsCompleted);
        client.Reset();
        Assert.Equal("Reset client!", (await Assert.ThrowsAsync<Exception>(() => symbols)).Message);
    }
}
