// Stand-in for the HFFast feed server (proprietary, unknown host; FBE final frames of com.dordevik.simple.Final):
// answers every GetSymbolRequest with the routing numbers of TCSymbolRoutingInternalItemMapper and pushes NewMdNotify
// quotes for them four times a second, each price a small random step with ask above bid.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using com.dordevik.simple.Final;
using com.dordevik.simple.Final.FBE;
using MELRORO;

namespace Venues;

public sealed class HFFastVenue : IVenue
{
    public const int DefaultPort = 18443;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentDictionary<Session, byte> _sessions = new();

    public HFFastVenue() : this(DefaultPort) { }
    public HFFastVenue(int port) { _listener = new TcpListener(IPAddress.Loopback, port); }

    public string Name => "HFFast";
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                var session = new Session(await _listener.AcceptSocketAsync(_stop.Token));
                _sessions[session] = 0;
                _ = session.Run(_stop.Token).ContinueWith(run => _sessions.TryRemove(session, out _));
            }
        });
    }

    /// <summary>Closes every open connection from the server side; the listener keeps accepting.</summary>
    public void DropConnections()
    {
        foreach (var session in _sessions.Keys)
            session.Close();
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        DropConnections();
    }

    /// <summary>One client connection: reads requests through 006's FinalReceiver, writes through its FinalSender.</summary>
    private sealed class Session : FinalReceiver, IFinalReceiverListener, IFinalSenderListener
    {
        private readonly Socket _socket;
        private readonly FinalSender _sender = new();
        private readonly Random _random = new();
        private readonly Dictionary<ushort, double> _mids = TCSymbolRoutingInternalItemMapper.SymbolRoutings.ToDictionary(r => r.InternalRouting, r => 100.0);

        public Session(Socket socket) { _socket = socket; }

        public async Task Run(CancellationToken stop)
        {
            _ = PushQuotes(stop);
            var buffer = new byte[4096];
            try
            {
                int received;
                while ((received = await _socket.ReceiveAsync(buffer, SocketFlags.None, stop)) > 0)
                    Receive(buffer, 0, received);
            }
            catch (Exception) { }
            Close();
        }

        private async Task PushQuotes(CancellationToken stop)
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250));
            try
            {
                while (await timer.WaitForNextTickAsync(stop))
                    foreach (var routing in TCSymbolRoutingInternalItemMapper.SymbolRoutings)
                    {
                        var mid = _mids[routing.InternalRouting] *= 1 + (_random.NextDouble() - 0.5) / 1000;
                        var halfSpread = Math.Pow(10, -routing.Digits);
                        Send(new NewMdNotify(routing.InternalRouting, Math.Round(mid + halfSpread, routing.Digits), Math.Round(mid - halfSpread, routing.Digits)));
                    }
            }
            catch (Exception) { }
        }

        private void Send(object message)
        {
            lock (_sender)
                _sender.SendListener(this, message);
        }

        public void Close() => _socket.Dispose();

        void IFinalReceiverListener.OnReceive(GetSymbolRequest value) =>
            Send(new GetSymbolResponse(TCSymbolRoutingInternalItemMapper.SymbolRoutings.Select(r => r.InternalRouting).ToList()));

        public long OnSend(byte[] buffer, long offset, long size) => _socket.Send(buffer, (int)offset, (int)size, SocketFlags.None);
    }
}
