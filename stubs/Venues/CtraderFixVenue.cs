// Stands in for the cTrader FIX 4.4 servers (QUOTE and TRADE) that TCAdapterCtraderRaw connects to:
// two plain-TCP acceptors on 127.0.0.1 built on the project's own FixRaw codec, one account, a few
// instruments whose prices move on their own, and market orders filled at the current price.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MELRORO;

namespace Venues;

public sealed class CtraderFixVenue : IVenue
{
    /// <summary>The one account of this venue: Logon tags 553 (Username) and 554 (Password).</summary>
    public const string Username = "1001";
    public const string Password = "ctrader-demo";

    /// <summary>Symbol id (tag 55), name (1007), digits (1008) and the starting mid price in points.</summary>
    private static readonly (string Id, string Name, int Digits, long Mid)[] Listed =
        [("1", "EURUSD", 5, 108500), ("2", "GBPUSD", 5, 126500), ("4", "USDJPY", 3, 151200)];

    private readonly Dictionary<string, Instrument> _instruments = Listed.ToDictionary(l => l.Id, l => new Instrument(l.Id, l.Name, l.Digits, l.Mid));
    private readonly TcpListener _quoteListener;
    private readonly TcpListener _tradeListener;
    private readonly List<Session> _sessions = new();
    private readonly CancellationTokenSource _stop = new();
    private Timer? _ticker;
    private long _orderId;

    public CtraderFixVenue() : this(5211, 5212) { }

    public CtraderFixVenue(int quotePort, int tradePort)
    {
        _quoteListener = new TcpListener(IPAddress.Loopback, quotePort);
        _tradeListener = new TcpListener(IPAddress.Loopback, tradePort);
    }

    public string Name => $"cTrader FIX QUOTE (TRADE on 127.0.0.1:{TdPort})";
    /// <summary>The QUOTE (market data) acceptor.</summary>
    public int Port => ((IPEndPoint)_quoteListener.LocalEndpoint).Port;
    /// <summary>The TRADE acceptor.</summary>
    public int TdPort => ((IPEndPoint)_tradeListener.LocalEndpoint).Port;

    public void Start()
    {
        _quoteListener.Start();
        _tradeListener.Start();
        _ = AcceptLoop(_quoteListener, trading: false);
        _ = AcceptLoop(_tradeListener, trading: true);
        _ticker = new Timer(Tick, null, 200, 200);
    }

    private async Task AcceptLoop(TcpListener listener, bool trading)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(new Session(client, trading)));
        }
    }

    private void Serve(Session session)
    {
        lock (_sessions) _sessions.Add(session);
        var buffer = new FixRawMessageBuffer();
        var chunk = new byte[8192];
        try
        {
            var open = true;
            int read;
            while (open && (read = session.Stream.Read(chunk)) > 0)
                foreach (var raw in buffer.Append(chunk.AsSpan(0, read)))
                    if (open && FixParsedMessage.TryParse(raw, out var msg))
                        open = Handle(session, msg);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException) { }
        finally
        {
            lock (_sessions) _sessions.Remove(session);
            session.Client.Dispose();
        }
    }

    /// <summary>Answers one message; false ends the session.</summary>
    private bool Handle(Session s, FixParsedMessage msg)
    {
        if (msg.MsgType == "A")
            return Logon(s, msg);
        if (!s.LoggedOn)
        {
            Send(s, "5", "58=Logon required|");
            return false;
        }
        // Incoming MsgSeqNum (tag 34) is never checked against an expected value, so gaps and
        // repeats pass with no ResendRequest or Logout. Under FIX session rules, the acceptor
        // checks every incoming sequence number.
        switch (msg.MsgType)
        {
            case "0":
                break;
            // This answers a TestRequest with a Heartbeat. The stub never sends a Heartbeat on its
            // own schedule, whereas FIX session rules expect each side to send one whenever the
            // HeartBtInt agreed at Logon (tag 108) passes with no other traffic.
            case "1":
                Send(s, "0", $"112={msg.Get(112)}|");
                break;
            case "5":
                Send(s, "5", "");
                return false;
            case "x" when !s.Trading:
                var list = new StringBuilder($"320={msg.Get(320)}|322={msg.Get(320)}|560=0|146={_instruments.Count}|");
                foreach (var i in _instruments.Values)
                    list.Append($"55={i.Id}|1007={i.Name}|1008={i.Digits}|");
                Send(s, "y", list.ToString());
                break;
            case "V" when !s.Trading:
                MarketDataRequest(s, msg);
                break;
            case "D" when s.Trading:
                NewOrderSingle(s, msg);
                break;
            default:
                Send(s, "3", $"45={msg.Get(34)}|372={msg.MsgType}|58=Unsupported message type on this session|");
                break;
        }
        return true;
    }

    private static bool Logon(Session s, FixParsedMessage msg)
    {
        // Replies go back with the client's comp and sub ids swapped.
        s.SenderCompId = msg.Get(56);
        s.TargetCompId = msg.Get(49);
        s.SenderSubId = msg.Get(57);
        s.TargetSubId = msg.Get(50);
        if (msg.Get(553) != Username || msg.Get(554) != Password)
        {
            Send(s, "5", "58=Logon rejected: invalid username or password|");
            return false;
        }
        s.LoggedOn = true;
        Send(s, "A", $"98=0|108={msg.Get(108)}|" + (msg.Get(141) == "Y" ? "141=Y|" : ""));
        return true;
    }

    private void MarketDataRequest(Session s, FixParsedMessage msg)
    {
        var reqId = msg.Get(262);
        var symbol = msg.Get(55);
        if (!_instruments.TryGetValue(symbol, out var instrument))
        {
            Send(s, "Y", $"262={reqId}|281=0|58=Unknown symbol {symbol}|");
            return;
        }
        if (msg.Get(263) == "2")
        {
            lock (s.Subscriptions) s.Subscriptions.Remove(symbol);
            return;
        }
        lock (s.Subscriptions) s.Subscriptions[symbol] = reqId;
        var (bid, ask) = instrument.Quote();
        Send(s, "W", $"262={reqId}|55={symbol}|268=2|269=0|270={bid}|269=1|270={ask}|");
    }

    private void NewOrderSingle(Session s, FixParsedMessage msg)
    {
        var symbol = msg.Get(55);
        var side = msg.Get(54);
        var qty = msg.Get(38);
        var orderId = Interlocked.Increment(ref _orderId).ToString(CultureInfo.InvariantCulture);
        var head = $"37={orderId}|11={msg.Get(11)}|17={orderId}|55={symbol}|54={side}|38={qty}|";
        if (!_instruments.TryGetValue(symbol, out var instrument))
        {
            Send(s, "8", head + $"150=8|39=8|14=0|151=0|58=Unknown symbol {symbol}|");
            return;
        }
        // A buy fills at the ask, a sell at the bid.
        var (bid, ask) = instrument.Quote();
        var price = side == "1" ? ask : bid;
        Send(s, "8", head + $"150=F|39=2|31={price}|32={qty}|6={price}|14={qty}|151=0|");
    }

    /// <summary>Moves every price by a few points and sends the subscribed ones as incremental refreshes.</summary>
    private void Tick(object? state)
    {
        foreach (var instrument in _instruments.Values)
            instrument.Move();
        Session[] sessions;
        lock (_sessions) sessions = _sessions.ToArray();
        foreach (var s in sessions)
        {
            KeyValuePair<string, string>[] subscriptions;
            lock (s.Subscriptions) subscriptions = s.Subscriptions.ToArray();
            foreach (var (symbol, reqId) in subscriptions)
            {
                var (bid, ask) = _instruments[symbol].Quote();
                try
                {
                    Send(s, "X", $"262={reqId}|268=2|279=0|269=0|55={symbol}|270={bid}|279=0|269=1|55={symbol}|270={ask}|");
                }
                catch (Exception)
                {
                    // A dead socket: closing it ends the session's reader, which drops the session.
                    s.Client.Dispose();
                    break;
                }
            }
        }
    }

    private static void Send(Session s, string msgType, string body)
    {
        lock (s)
        {
            var wire = FixRawCodec.Build(msgType, s.SenderCompId, s.TargetCompId, ++s.SeqNum, body, s.SenderSubId, s.TargetSubId, true);
            s.Stream.Write(Encoding.ASCII.GetBytes(wire));
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _ticker?.Dispose();
        _quoteListener.Stop();
        _tradeListener.Stop();
        lock (_sessions)
            foreach (var s in _sessions)
                s.Client.Dispose();
    }

    private sealed class Session(TcpClient client, bool trading)
    {
        public TcpClient Client { get; } = client;
        public NetworkStream Stream { get; } = client.GetStream();
        public bool Trading { get; } = trading;
        public bool LoggedOn { get; set; }
        public int SeqNum { get; set; }
        public string SenderCompId { get; set; } = "";
        public string TargetCompId { get; set; } = "";
        public string? SenderSubId { get; set; }
        public string? TargetSubId { get; set; }
        /// <summary>Subscribed symbol id → its MDReqID.</summary>
        public Dictionary<string, string> Subscriptions { get; } = new();
    }

    private sealed class Instrument(string id, string name, int digits, long mid)
    {
        private long _mid = mid;
        public string Id => id;
        public string Name => name;
        public int Digits => digits;

        public void Move() => Interlocked.Add(ref _mid, Random.Shared.Next(-3, 4));

        /// <summary>Bid and ask one point either side of the mid, formatted with the symbol's digits.</summary>
        public (string Bid, string Ask) Quote()
        {
            var mid = Interlocked.Read(ref _mid);
            return (Price(mid - 1), Price(mid + 1));
        }

        private string Price(long points) => (points / Math.Pow(10, digits)).ToString("F" + digits, CultureInfo.InvariantCulture);
    }
}
