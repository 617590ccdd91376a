// Stands in for the RenlaZo FIX 4.4 market-data server (fix-server.renlazo.com:9030, plain TCP), built on 002's own
// FixParser, FixWriter and SnapshotTemplate: one account, the symbol list, subscribe/unsubscribe/snapshot and
// price messages that move on their own.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RenlaZo.Fix2.Codec;

namespace Venues;

public sealed class RenlaZoFixVenue : IVenue
{
    public const string Email = "trader@renlazo.test";
    public const string Password = "renlazo-pass";
    /// <summary>The account's user id: the sign-in's localId, which the client sends as SenderCompID.</summary>
    public const string UserId = "rz-user-1";

    /// <summary>The instruments: key (tag 55), name (1007), digits (1008), source (1009/1010), the price they move around.</summary>
    public static readonly (ushort Id, string Name, int Digits, ushort Source, double Base)[] Symbols =
    {
        (1, "EURUSD", 5, 1, 1.08500), (2, "GBPUSD", 5, 1, 1.27000), (3, "USDJPY", 3, 2, 151.500), (4, "XAUUSD", 2, 3, 2350.00),
    };

    /// <summary>The mid price of <see cref="Symbols"/>[index] at a time; the feed and the candles venue both follow it.</summary>
    public static double Mid(int index, long unixMs)
    {
        double minutes = unixMs / 60_000.0;
        return Symbols[index].Base * (1 + 0.002 * Math.Sin(minutes / 97 + index) + 0.0007 * Math.Sin(minutes / 7.3 + 2 * index)
            + 0.0002 * Math.Sin(unixMs / 1_700.0));
    }

    private readonly int _requestedPort;
    private readonly ConcurrentDictionary<Session, byte> _sessions = new();
    private TcpListener _listener;

    public RenlaZoFixVenue() : this(9030) { }
    public RenlaZoFixVenue(int port) => _requestedPort = port;

    public string Name => "RenlaZo FIX market data";
    public int Port { get; private set; }

    public void Start()
    {
        _listener = new TcpListener(IPAddress.Loopback, _requestedPort);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        new Thread(Accept) { IsBackground = true, Name = "renlazo-venue" }.Start();
    }

    private void Accept()
    {
        try
        {
            while (true)
            {
                var session = new Session(_listener.AcceptSocket(), this);
                _sessions[session] = 0;
                new Thread(session.Run) { IsBackground = true, Name = "renlazo-venue-session" }.Start();
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
    }

    public void Dispose()
    {
        _listener?.Stop();
        foreach (var session in _sessions.Keys) session.Close();
    }

    private sealed class Session
    {
        private delegate void Body(ref FixWriter w);

        private readonly Socket _socket;
        private readonly RenlaZoFixVenue _venue;
        private readonly object _sendLock = new();
        private readonly byte[] _tx = new byte[FixParser.MaxFrameBytes];
        // Subscribed symbol index -> the MDReqID that asked for it.
        private readonly Dictionary<int, byte[]> _streams = new();
        private byte[] _client = "?"u8.ToArray();
        private SnapshotTemplate _template;
        private int _seq = 1;
        private Timer _ticker;

        public Session(Socket socket, RenlaZoFixVenue venue) => (_socket, _venue) = (socket, venue);

        /// <summary>
        /// The FIX 4.4 session layer checks each inbound MsgSeqNum and sends a Heartbeat when
        /// HeartBtInt passes without traffic; this stub does neither, and only answers a
        /// TestRequest or streams snapshots.
        /// </summary>
        public void Run()
        {
            var rx = new byte[64 * 1024];
            var fields = new FieldRef[FixMessageView.MaxFields];
            int len = 0;
            try
            {
                while (true)
                {
                    int n = _socket.Receive(rx, len, rx.Length - len, SocketFlags.None);
                    if (n <= 0) return;
                    len += n;
                    int pos = 0;
                    while (true)
                    {
                        var status = FixParser.TryParse(rx.AsSpan(pos, len - pos), fields, out var v, out int consumed, out _);
                        if (status == FixParseStatus.NeedMore) break;
                        if (status == FixParseStatus.Ok && !Handle(ref v)) return;
                        pos += consumed;
                    }
                    Buffer.BlockCopy(rx, pos, rx, 0, len - pos);
                    len -= pos;
                }
            }
            catch (Exception) { }   // a dropped or garbled client ends its own session only
            finally { Close(); }
        }

        // False once the session is over.
        private bool Handle(ref FixMessageView v)
        {
            switch (v.MsgType)
            {
                case (byte)'A':
                    if (v.TryGet(49, out var sender)) _client = sender.ToArray();
                    _template = new SnapshotTemplate("FixServer"u8, _client, "QUOTE"u8, "QUOTE"u8);
                    if (Text(ref v, 553) != Email || Text(ref v, 554) != Password)
                    {
                        Send('5', (ref FixWriter w) => { w.Tag(58); w.Ascii("Invalid username or password"); });
                        return false;
                    }
                    long heartbeat = v.TryGetInt(108, out var hb) ? hb : 30;
                    Send('A', (ref FixWriter w) => { w.Tag(98); w.Int(0); w.Tag(108); w.Int(heartbeat); });
                    _ticker = new Timer(_ => Stream(), null, 100, 100);
                    return true;
                case (byte)'x':
                    var listId = Text(ref v, 320);
                    Send('y', (ref FixWriter w) =>
                    {
                        w.Tag(320); w.Ascii(listId);
                        w.Tag(560); w.Int(0);
                        w.Tag(146); w.Int(Symbols.Length);
                        foreach (var s in Symbols)
                        {
                            w.Tag(55); w.Int(s.Id); w.Tag(1007); w.Ascii(s.Name);
                            w.Tag(1008); w.Int(s.Digits); w.Tag(1009); w.Int(s.Source);
                        }
                    });
                    return true;
                case (byte)'V':
                    var mdReqId = v.TryGet(262, out var id) ? id.ToArray() : Array.Empty<byte>();
                    v.TryGetChar(263, out byte kind);
                    for (int i = v.IndexOf(55); i >= 0; i = v.IndexOf(55, i + 1))
                    {
                        var key = Encoding.ASCII.GetString(v.ValueAt(i));
                        int index = Array.FindIndex(Symbols, s => s.Id.ToString() == key);
                        if (index < 0)
                        {
                            Send('Y', (ref FixWriter w) => { w.Tag(262); w.Bytes(mdReqId); w.Tag(58); w.Ascii("Unknown symbol " + key); });
                            continue;
                        }
                        lock (_streams)
                        {
                            if (kind == '1') _streams[index] = mdReqId;
                            else if (kind == '2') _streams.Remove(index);
                        }
                        if (kind == '0') Snapshot(index, mdReqId);
                    }
                    return true;
                case (byte)'1':
                    var testReqId = Text(ref v, 112);
                    Send('0', (ref FixWriter w) => { w.Tag(112); w.Ascii(testReqId); });
                    return true;
                // A FIX 4.4 session answers a Logout with its own Logout before disconnecting;
                // here the session just ends and closes the socket.
                case (byte)'5':
                    return false;
                default:
                    return true;
            }
        }

        private void Stream()
        {
            KeyValuePair<int, byte[]>[] streams;
            lock (_streams) streams = _streams.ToArray();
            foreach (var (index, mdReqId) in streams) Snapshot(index, mdReqId);
        }

        private void Snapshot(int index, byte[] mdReqId)
        {
            var s = Symbols[index];
            long now = DateTime.UtcNow.Ticks;
            double mid = Mid(index, (now - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerMillisecond);
            double halfSpread = 5 * Math.Pow(10, -s.Digits);
            lock (_sendLock)
            {
                Write(_template.Render(_tx, _seq, now, s.Id, mdReqId, mid - halfSpread, mid + halfSpread,
                    Random.Shared.Next(1, 50) * 100_000, Random.Shared.Next(1, 50) * 100_000, s.Digits, now, s.Source));
            }
        }

        private void Send(char type, Body body)
        {
            lock (_sendLock)
            {
                var w = new FixWriter(_tx);
                w.BeginMessage((byte)type, "FixServer"u8, _client, "QUOTE"u8, "QUOTE"u8, _seq, DateTime.UtcNow.Ticks);
                body(ref w);
                Write(w.EndMessage());
            }
        }

        private void Write(int length)
        {
            if (length <= 0) return;
            try
            {
                _socket.Send(_tx, 0, length, SocketFlags.None);
                _seq++;
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { Close(); }
        }

        private static string Text(ref FixMessageView v, int tag) => v.TryGet(tag, out var t) ? Encoding.ASCII.GetString(t) : "";

        public void Close()
        {
            _ticker?.Dispose();
            try { _socket.Shutdown(SocketShutdown.Both); } catch { }
            _socket.Dispose();
            _venue._sessions.TryRemove(this, out _);
        }
    }
}
