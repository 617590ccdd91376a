using System.Net.Sockets;
using com.dordevik.simple.Final.FBE;

namespace ProtoClient.Final
{
    /// <summary>
    /// TCP transport of the simple Final protocol: sends of the FinalClient go to the socket and the bytes read from
    /// it go to Receive. No reconnect of its own; make a new client to connect again.
    /// </summary>
    public class SimpleProtoClient : FinalClient, com.dordevik.FBE.Final.ISenderListener, com.dordevik.FBE.Final.IReceiverListener
    {
        private readonly string _host;
        private readonly int _port;
        private Socket? _socket;

        public event Action Connected = () => { };
        public event Action Disconnected = () => { };
        public event Action<string> ProtoLogger = message => { };

        public bool IsConnected { get; private set; }

        public SimpleProtoClient(string host, int port)
        {
            _host = host;
            _port = port;
        }

        /// <summary>
        /// Connects in the background, then raises Connected (IsConnected tells whether it worked) and reads until the
        /// connection ends.
        /// </summary>
        public void ConnectAndStart() => _ = Task.Run(async () =>
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(_host, _port).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                socket.Dispose();
                ProtoLogger($"Connect to {_host}:{_port} failed: {ex.Message}");
                Connected();
                return;
            }
            _socket = socket;
            IsConnected = true;
            Connected();

            var buffer = new byte[64 * 1024];
            try
            {
                int received;
                while ((received = await socket.ReceiveAsync(buffer, SocketFlags.None).ConfigureAwait(false)) > 0)
                    Receive(buffer, 0, received);
            }
            catch (Exception ex)
            {
                if (IsConnected)
                    ProtoLogger($"Connection to {_host}:{_port} lost: {ex.Message}");
            }
            DisconnectAndStop();
        });

        /// <summary>
        /// Closes the connection, fails the pending requests and raises Disconnected once per connection.
        /// </summary>
        public void DisconnectAndStop()
        {
            var socket = Interlocked.Exchange(ref _socket, null);
            socket?.Dispose();
            IsConnected = false;
            Reset();
            if (socket != null)
                Disconnected();
        }

        public long OnSend(byte[] buffer, long offset, long size) => _socket?.Send(buffer, (int)offset, (int)size, SocketFlags.None) ?? 0;

        public void OnSendLog(string message) => ProtoLogger("Send: " + message);

        public void OnReceiveLog(string message) => ProtoLogger("Receive: " + message);
    }
}
