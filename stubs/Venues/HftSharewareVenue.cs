// Stands in for the HFT Shareware quote feed server that TCAdapterHFTShareware reads: a loopback TCP
// feed with a token logon ("User Logon=<token>\r\n" → "OK!!!=#="), then binary quote frames for a few
// symbols whose prices move on their own, with a "Ping" frame as keep-alive.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Venues;

public sealed class HftSharewareVenue : IVenue
{
    /// <summary>The tokens this feed accepts.</summary>
    public static readonly string[] Tokens = ["HFT-SHAREWARE-DEMO-1", "HFT-SHAREWARE-DEMO-2"];

    private const string LogonPrefix = "User Logon=";

    /// <summary>Symbol, digits and the starting mid price in points.</summary>
    private static readonly (string Symbol, int Digits, long Mid)[] Listed =
        [("EURUSD", 5, 108500), ("USDJPY", 3, 151200), ("XAUUSD", 2, 235000)];

    private readonly long[] _mids = Listed.Select(l => l.Mid).ToArray();
    private readonly TcpListener _listener;
    /// <summary>Logged-on connections; also the gate that keeps frames of one tick together.</summary>
    private readonly List<Socket> _feeds = new();
    private Timer? _ticker;
    private int _ticks;

    public HftSharewareVenue() : this(9336) { }

    public HftSharewareVenue(int port) => _listener = new TcpListener(IPAddress.Loopback, port);

    public string Name => "HFT Shareware feed";
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _ = AcceptLoop();
        _ticker = new Timer(Tick, null, 100, 100);
    }

    private async Task AcceptLoop()
    {
        while (true)
        {
            Socket socket;
            try { socket = await _listener.AcceptSocketAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Logon(socket));
        }
    }

    /// <summary>Reads the logon line; a listed token joins the feed, any other is refused and closed.</summary>
    private void Logon(Socket socket)
    {
        try
        {
            socket.ReceiveTimeout = 10000;
            var line = new List<byte>();
            var one = new byte[1];
            while (line.Count < 256 && socket.Receive(one) == 1 && one[0] != (byte)'\n')
                line.Add(one[0]);
            var text = Encoding.ASCII.GetString(line.ToArray()).TrimEnd('\r');
            if (text.StartsWith(LogonPrefix, StringComparison.Ordinal) && Tokens.Contains(text[LogonPrefix.Length..]))
            {
                lock (_feeds)
                {
                    socket.Send("OK!!!=#="u8);
                    _feeds.Add(socket);
                }
                return;
            }
            socket.Send("Logon refused: unknown token\r\n"u8);
            socket.Shutdown(SocketShutdown.Both);
        }
        catch (SocketException) { }
        socket.Dispose();
    }

    /// <summary>Moves every price by a few points and sends one frame per symbol (and now and then a Ping) to every feed.</summary>
    private void Tick(object? state)
    {
        var frames = new List<byte>();
        for (var i = 0; i < Listed.Length; i++)
        {
            var (symbol, digits, _) = Listed[i];
            var mid = Interlocked.Add(ref _mids[i], Random.Shared.Next(-3, 4));
            var scale = Math.Pow(10, digits);
            frames.AddRange(Frame(symbol, (float)((mid - 1) / scale), (float)((mid + 1) / scale)));
        }
        if (Interlocked.Increment(ref _ticks) % 10 == 0)
            frames.AddRange(Frame("Ping", 0f, 0f));
        var bytes = frames.ToArray();
        lock (_feeds)
            foreach (var feed in _feeds.ToArray())
            {
                try { feed.Send(bytes); }
                catch (Exception)
                {
                    _feeds.Remove(feed);
                    feed.Dispose();
                }
            }
    }

    /// <summary>u32 0, u32 0, u32 1, 0x2A, n, 0, 0; the symbol as (char, 0) pairs; a 0 byte; float32 bid; float32 ask; "=#=".</summary>
    private static byte[] Frame(string symbol, float bid, float ask)
    {
        var n = symbol.Length;
        var frame = new byte[28 + 2 * n];
        frame[8] = 1;
        frame[12] = 0x2A;
        frame[13] = (byte)n;
        for (var i = 0; i < n; i++)
            frame[16 + 2 * i] = (byte)symbol[i];
        BinaryPrimitives.WriteSingleLittleEndian(frame.AsSpan(17 + 2 * n), bid);
        BinaryPrimitives.WriteSingleLittleEndian(frame.AsSpan(21 + 2 * n), ask);
        "=#="u8.CopyTo(frame.AsSpan(25 + 2 * n));
        return frame;
    }

    /// <summary>Closes every feed connection, as a feed restart does; new logons are still accepted.</summary>
    public void DropConnections()
    {
        lock (_feeds)
        {
            foreach (var feed in _feeds)
                feed.Dispose();
            _feeds.Clear();
        }
    }

    public void Dispose()
    {
        _ticker?.Dispose();
        _listener.Stop();
        DropConnections();
    }
}
