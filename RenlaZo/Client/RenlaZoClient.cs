using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RenlaZo.Fix2.Codec;
using RenlaZo.Client.Internal;

namespace RenlaZo.Client
{
    /// <summary>
    /// Client for the FIX market-data server (TCP 9030, or 9031 for the alternate port).
    ///
    /// The receive side parses frames in place: <see cref="FixParser"/> yields value-type field
    /// views over the socket buffer and <see cref="Md"/> values are decoded straight from those spans.
    ///
    /// Threads (one socket):
    ///   reader thread   -- blocking Receive -> parse -> handlers/callbacks
    ///   timer callbacks -- heartbeat while the session is idle
    ///   reconnect thread -- only while <see cref="AutoReconnect"/> restores a dropped session
    /// Outbound writes share a single lock.
    /// </summary>
    public sealed class RenlaZoClient : IDisposable
    {
        public const string DefaultHost = "fix-server.renlazo.example";
        public const int DefaultPort = 9030;
        public const int AlternatePort = 9031;

        private static readonly byte[] ServerCompIdBytes = Encoding.ASCII.GetBytes("FixServer");
        private static readonly byte[] SubIdBytes = Encoding.ASCII.GetBytes("QUOTE");

        // Socket / threading knobs.
        // The rx buffer only needs to hold one receive burst; Drain compacts it to the front after
        // every pass.
        private const int RxBufferBytes = 64 * 1024;
        private const int TxBufferBytes = 8 * 1024;
        private const int ConnectTimeoutMs = 10000;       // TCP connect
        private const int HandshakeTimeoutMs = 10000;     // each of the Logon and SecurityList steps
        // How long a new connection waits for the previous receive thread to exit before giving up.
        private const int ReaderExitTimeoutMs = 10000;

        // Configuration, fixed at construction.
        private readonly string _email;
        private readonly string _password;
        private readonly string _host;
        private readonly int _port;

        // Transport state.
        private byte[] _clientCompIdBytes = Array.Empty<byte>();
        private string _clientId = string.Empty;   // SenderCompID; resolved by the HTTPS login when not given
        private int _rxLen;                        // bytes currently in the rx buffer
        private CancellationTokenSource _stopCts = new();

        // Threads. _lifecycleLock serializes Start/Stop.
        // _sendLock protects both _txBuf and the outbound sequence number.
        private readonly object _sendLock = new();
        private readonly object _lifecycleLock = new();
        private Socket _socket;
        private Thread _reader;
        private Timer _maintenance;
        private long _lastOutTicks;
        private volatile bool _stopRequested;
        private CancellationToken _readerStop;
        private volatile bool _disposed;

        // A reconnect runs on its own loop thread; at most one loop per Start.
        private ReconnectRun _reconnectRun;
        private readonly SemaphoreSlim _logonGate = new(1, 1); // one handshake at a time

        // Per-server connection pacing. By default every instance shares the same host-keyed pacer.
        internal ConnectionPacer PacerOverride;
        private ConnectionPacer Pacer => PacerOverride ?? ConnectionPacer.Shared;

        private readonly object _handshakeLock = new(); // guards _handshakeSocket/_handshakeClosed/_sessionSocket/_handshaking
        private Socket _handshakeSocket;        // the socket the handshake is using; its close must not be mistaken for the session ending
        private bool _handshakeClosed;          // set when the handshake socket closed before the handshake finished
        private Socket _sessionSocket;          // last published usable socket
        private bool _handshaking;              // suppresses the reconnect path while a handshake owns the close

        // Logon handshake: the server answers a bad Username/Password with a Logout.
        private readonly ManualResetEventSlim _logonEvent = new(false);
        private readonly ManualResetEventSlim _symbolsEvent = new(false);
        private volatile string _logoutText;

        // Message buffers, reused across every send / receive.
        private readonly byte[] _txBuf = new byte[TxBufferBytes];
        private readonly byte[] _rxBuf = new byte[RxBufferBytes];
        private readonly FieldRef[] _fields = new FieldRef[FixMessageView.MaxFields];
        private int _seqOut = 1;
        private int _seqInExpected = 1;
        /// <summary>
        /// Seeded from the clock so request ids differ across runs. The seed is below 100,000,000
        /// and increments from there.
        /// </summary>
        private long _mdReqId = DateTimeOffset.UtcNow.ToUnixTimeSeconds() % 100_000_000L;

        // Symbol universe delivered in the SecurityList handshake.
        private volatile RenlaZoSymbol[] _symbols = Array.Empty<RenlaZoSymbol>();
        private volatile HashSet<string> _symbolKeys = new(StringComparer.Ordinal);
        // Maps the numeric symbol id in a tick back to the advertised symbol key string.
        private volatile SymbolKeyIndex _symbolKeyById = SymbolKeyIndex.Empty;
        private readonly List<string> _subscribedSymbols = new();

        // --- Events surfaced to the host application -------------------------------------------

        /// <summary>
        /// Fired on the reader thread for every tick.
        ///
        /// By default (<see cref="ReuseTickObject"/> == false) the callback receives a fresh <see cref="Md"/>
        /// this client will never touch again, so it may be queued or retained freely.
        ///
        /// With reuse enabled the callback receives the SAME shared <see cref="Md"/>: it is valid ONLY for
        /// the duration of the invocation and is overwritten by the next tick. Copy any field you need
        /// before returning.
        /// </summary>
        public Action<Md> OnNewTick { get; set; }

        /// <summary>
        /// Reuse the SAME <see cref="Md"/> instance for every tick instead of allocating one each time.
        /// Off by default. When on, the callback receives a shared instance that is valid only for the
        /// duration of the invocation -- see <see cref="OnNewTick"/>.
        /// </summary>
        public bool ReuseTickObject { get; set; }

        /// <summary>Reconnect with backoff after an established session drops. Off by default.</summary>
        public bool AutoReconnect { get; set; }

        private readonly Md _reusableTick = new();
        private readonly SnapshotDecoder _decoder = new();
        /// <summary>Test hook: disable the MarketDataSnapshotFullRefresh fast path.</summary>
        internal bool FastSnapshotPath = true;
        /// <summary>
        /// Reconnect backoff base. It doubles, with jitter, after each attempt up to
        /// <see cref="ReconnectMaxDelayMs"/>. Defaults to 2 s.
        /// </summary>
        internal int ReconnectBaseDelayMs = 2_000;
        /// <summary>Cap for the reconnect backoff. The default is 30000 ms, or 30 s.</summary>
        internal int ReconnectMaxDelayMs = 30_000;
        public Action<string> OnFixMsg { get; set; }                  // every FIX line, both directions
        public Action<ConnectionStatus> OnConnectionStatus { get; set; }
        public Action<string> OnSubscribe { get; set; }
        public Action<string> OnUnsubscribe { get; set; }
        public Action<Exception> OnError { get; set; }

        // --- Tick rates -------------------------------------------------------------------------
        // Counted on the reader thread with plain increments into time buckets: 10 buckets of 100 ms
        // for TPS, 60 buckets of 1 s for TPM. The clock is read once per drain pass, not per tick.
        private readonly long[] _tpsCount = new long[10];
        private readonly long[] _tpsEpoch = new long[10];
        private readonly long[] _tpmCount = new long[60];
        private readonly long[] _tpmEpoch = new long[60];
        private long _rateClockMs = long.MinValue;

        // The current bucket of each window, cached per drain pass.
        private int _tpsSlot;
        private int _tpmSlot;

        /// <summary>
        /// Ticks over roughly the last second, summed over 100 ms buckets. Buckets age out as time passes
        /// even while no ticks arrive.
        /// </summary>
        public long TPS
        {
            get
            {
                return SumBuckets(this._tpsCount, this._tpsEpoch, 100, 10);
            }
        }

        /// <summary>Ticks over roughly the last minute, summed over 1 s buckets.</summary>
        public long TPM
        {
            get
            {
                return SumBuckets(this._tpmCount, this._tpmEpoch, 1000, 60);
            }
        }

        private void AdvanceRateBuckets()
        {
            long nowMs = Environment.TickCount64;
            // Two passes in the same millisecond keep the cached slots, because the bucket cannot
            // have changed.
            if (nowMs == this._rateClockMs)
            {
                return;
            }

            this._rateClockMs = nowMs;
            this._tpsSlot = Bucket(this._tpsCount, this._tpsEpoch, nowMs / 100, 10);
            this._tpmSlot = Bucket(this._tpmCount, this._tpmEpoch, nowMs / 1000, 60);
        }

        private static int Bucket(long[] count, long[] epoch, long e, int buckets)
        {
            // Normalises the remainder into 0..buckets-1 even for a negative period. For example,
            // period 1234 with 10 buckets gives slot 4.
            int index = (int)(((e % buckets) + buckets) % buckets);
            // A slot whose stored period differs is left over from an earlier lap, so its count
            // restarts at 0 before the slot is reused.
            if (Volatile.Read(ref epoch[index]) != e)
            {
                // The count is zeroed before the period is stamped, so a reader that sees the new
                // period never sees the previous lap's count.
                Volatile.Write(ref count[index], 0L);
                Volatile.Write(ref epoch[index], e);
            }

            return index;
        }

        private static long SumBuckets(long[] count, long[] epoch, long bucketMs, int buckets)
        {
            long now = Environment.TickCount64 / bucketMs;
            long sum = 0;
            for (int k = 0; k < buckets; k++)
            {
                // Only slots stamped with one of the last N periods count. Slots left from older
                // laps are skipped, which is how the rate decays with no ticks.
                long wanted = now - k;
                int index = (int)(((wanted % buckets) + buckets) % buckets);
                if (Volatile.Read(ref epoch[index]) == wanted)
                {
                    sum += Volatile.Read(ref count[index]);
                }
            }

            return sum;
        }

        // --- Lifecycle --------------------------------------------------------------------------

        public RenlaZoClient(string email, string password)
            : this(email, password, DefaultHost, DefaultPort) { }

        public RenlaZoClient(string email, string password, bool useAlternatePort)
            : this(email, password, DefaultHost, useAlternatePort ? AlternatePort : DefaultPort) { }

        public RenlaZoClient(string email, string password, string host, int port)
        {
            _email = email ?? throw new ArgumentNullException(nameof(email));
            _password = password ?? throw new ArgumentNullException(nameof(password));
            // Whitespace-only hosts are rejected along with null, because they cannot be resolved.
            _host = string.IsNullOrWhiteSpace(host) ? throw new ArgumentNullException(nameof(host)) : host;
            _port = port;
            ConnectionStatus = ConnectionStatus.DISCONNECTED;
        }

        /// <summary>Heartbeat interval sent in tag 108 and used by the idle heartbeat. Default 30 s.</summary>
        public int HeartbeatSeconds { get; set; } = 30;
        public ConnectionStatus ConnectionStatus { get; private set; }
        public bool Connected => ConnectionStatus == ConnectionStatus.CONNECTED;
        public bool IsConnected => Connected;
        /// <summary>
        /// Locked because subscribe calls and Stop change the list from other threads.
        /// </summary>
        public int SubscribedSymbolsCount { get { lock (_subscribedSymbols) return _subscribedSymbols.Count; } }
        /// <summary>Remote host.</summary>
        public string Host => _host;
        public int Port => _port;
        /// <summary>Id used as the FIX SenderCompID; set by Start.</summary>
        public string ClientId => _clientId;

        /// <summary>TCP receive-buffer size, 0 = OS default. Set before Start(); affects the next connection.</summary>
        public int ReceiveBufferSize { get => _receiveBufferSize; set => _receiveBufferSize = value >= 0 ? value : throw new ArgumentOutOfRangeException(nameof(value), "must be >= 0"); }
        private int _receiveBufferSize;

        /// <summary>Busy-poll budget before each blocking read, in microseconds; 0 disables (default). Set before Start().</summary>
        public int BusyPollMicroseconds { get => _busyPollMicroseconds; set => _busyPollMicroseconds = value >= 0 ? value : throw new ArgumentOutOfRangeException(nameof(value), "must be >= 0"); }
        private int _busyPollMicroseconds;

        public void Start() => StartAsync().GetAwaiter().GetResult();

        /// <summary>
        /// Connect and log on with an explicit client id as SenderCompID. Start() alone resolves one
        /// through the HTTPS login.
        /// </summary>
        public void Start(string clientId) => StartAsync(clientId).GetAwaiter().GetResult();

        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            // Decided before the login so a refused attempt costs no HTTPS round trip.
            var wait = Pacer.TimeUntilFree(_host);
            // Only a peek, with no slot taken. The real acquire happens inside ConnectAndLogon.
            if (wait > TimeSpan.Zero) throw Throttled(wait);

            var clientId = await FirebaseAuth.ResolveClientIdAsync(_email, _password, cancellationToken)
                .ConfigureAwait(false);
            await StartAsync(clientId, cancellationToken).ConfigureAwait(false);
        }

        public Task StartAsync(string clientId, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(clientId))
            {
                throw new ArgumentNullException(nameof(clientId));
            }

            ObjectDisposedException.ThrowIf(_disposed, this);
            _clientId = clientId;
            _clientCompIdBytes = Encoding.ASCII.GetBytes(clientId);
            CancellationToken stop;
            lock (_lifecycleLock)
            {
                _stopRequested = false;
                // A cancelled source cannot be reset, so a Start after Stop needs a new one. Loops
                // and readers that hold the old token stay stopped.
                if (_stopCts.IsCancellationRequested)
                {
                    _stopCts = new CancellationTokenSource();
                }

                stop = _stopCts.Token;
            }

            return Task.Run(() =>
            {
                using var startCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken, stop);
                // The linked token lets either the caller or a Stop abort the handshake.
                ConnectAndLogon(startCancellation.Token, null);
                StartMaintenance();
            }, cancellationToken);
        }

        public void Stop()
        {
            lock (_lifecycleLock)
            {
                _stopRequested = true;
                _stopCts.Cancel();
                _maintenance?.Dispose();
                _maintenance = null;

                // Logout then close.
                var sock = _socket;
                // A Logout is attempted only on a live socket. A failure is reported and does not
                // block the close.
                if (sock is not null && sock.Connected)
                {
                    try { SendLogout(); } catch (Exception e) { Report(e); }
                }

                CloseSocket(sock);
                lock (_subscribedSymbols) _subscribedSymbols.Clear();
                // Reset here as well, so a Start after Stop begins at 1 even if the handshake
                // reset is skipped.
                _seqOut = 1;
                _seqInExpected = 1;
                SetStatus(ConnectionStatus.DISCONNECTED);
            }
        }

        /// <summary>
        /// Runs <see cref="Stop"/> on a worker thread, for callers such as a UI thread that must not block.
        /// </summary>
        public Task StopAsync() => Task.Run(Stop);

        public void Dispose()
        {
            if (_disposed) return;
            // Set before Stop, so a close reported during Stop does not start a reconnect.
            _disposed = true;
            try { Stop(); } catch { }
        }

        public RenlaZoSymbol[] GetSymbols() => _symbols;   // valid once StartAsync() has completed

        // --- Subscribe --------------------------------------------------------------------------

        /// <summary>Subscribe to one instrument; it then streams quotes. Symbol key e.g. "1001".</summary>
        public void Subscribe(string symbolKey)
        {
            if (!CheckSymbol(symbolKey, OnSubscribe)) return;

            lock (_subscribedSymbols)
            {
                // The duplicate check, the send and the list update happen under one lock, so two
                // callers cannot both subscribe the same key.
                if (_subscribedSymbols.Contains(symbolKey))
                {
                    Raise(OnSubscribe, "Already subscribed: " + symbolKey);
                    return;
                }

                if (!SendMarketDataRequest('1', symbolKey)) return;
                // Added only after a successful send, so the list holds what the server was
                // actually asked for.
                _subscribedSymbols.Add(symbolKey);
            }

            Raise(OnSubscribe, "Subscribed: " + symbolKey);
        }

        /// <summary>Stop streaming a previously subscribed instrument.</summary>
        public void Unsubscribe(string symbolKey)
        {
            if (symbolKey is null) return;

            lock (_subscribedSymbols)
            {
                if (!_subscribedSymbols.Contains(symbolKey))
                {
                    Raise(OnUnsubscribe, "Not subscribed: " + symbolKey);
                    return;
                }

                // A failed send leaves the symbol listed as subscribed.
                if (!SendMarketDataRequest('2', symbolKey)) return;
                _subscribedSymbols.Remove(symbolKey);
            }

            Raise(OnUnsubscribe, "Unsubscribed: " + symbolKey);
        }

        /// <summary>
        /// Subscribe to every advertised instrument not yet subscribed, in one MarketDataRequest.
        /// </summary>
        public void SubscribeAll()
        {
            var symbols = _symbols;
            if (symbols.Length == 0)
            {
                Raise(OnSubscribe, "No symbols available yet");
                return;
            }

            int subscribed;
            lock (_subscribedSymbols)
            {
                var added = new List<string>(symbols.Length);
                foreach (var symbol in symbols)
                {
                    if (!_subscribedSymbols.Contains(symbol.SymbolKey)) added.Add(symbol.SymbolKey);
                }

                if (added.Count == 0)
                {
                    Raise(OnSubscribe, "Already subscribed: 0 new symbols");
                    return;
                }

                if (!SendMarketDataRequest('1', added)) return;
                _subscribedSymbols.AddRange(added);
                subscribed = _subscribedSymbols.Count;
            }

            Raise(OnSubscribe, $"Subscribed: {subscribed} symbols");
        }

        /// <summary>Stop all live streams in one request.</summary>
        public void UnsubscribeAll()
        {
            int count;
            lock (_subscribedSymbols)
            {
                if (_subscribedSymbols.Count == 0)
                {
                    Raise(OnUnsubscribe, "Unsubscribed: 0 symbols");
                    return;
                }

                // The whole current list goes out in one request under the same lock, so it cannot
                // change between the send and the Clear.
                if (!SendMarketDataRequest('2', _subscribedSymbols)) return;
                count = _subscribedSymbols.Count;
                _subscribedSymbols.Clear();
            }

            Raise(OnUnsubscribe, $"Unsubscribed: {count} symbols");
        }

        /// <summary>
        /// Request a single current quote (FIX SubscriptionRequestType=0, "snapshot").
        /// </summary>
        public void RequestSnapshot(string symbolKey)
        {
            if (!CheckSymbol(symbolKey, OnSubscribe)) return;
            SendMarketDataRequest('0', symbolKey);
        }

        private bool CheckSymbol(string symbolKey, Action<string> sink)
        {
            if (string.IsNullOrEmpty(symbolKey))
            {
                Raise(sink, "Wrong symbol key: <empty>");
                return false;
            }
            // Keys only exist after SecurityList; before that every key passes.
            if (_symbolKeys.Count > 0 && !_symbolKeys.Contains(symbolKey))
            {
                Raise(sink, "Wrong symbol key: " + symbolKey);
                return false;
            }
            return true;
        }

        // --- Connect + logon handshake ----------------------------------------------------------
        //
        // _logonGate serializes handshakes on this instance.
        // Returns with the socket published as the live session and the reader running.
        // Throws on connect, handshake, or socket-close failure; the failed socket is closed on that
        // path.
        private Socket ConnectAndLogon(CancellationToken ct, ConnectionPacer.Slot pacerSlot)
        {
            bool gateTaken = false;
            Socket attempt = null;
            bool promoted = false;

            try
            {
                _logonGate.Wait(ct);
                gateTaken = true;
                ct.ThrowIfCancellationRequested();

                // Connection attempts are paced per host, shared by every instance using that host.
                if (pacerSlot is null && !Pacer.TryAcquire(_host, out pacerSlot, out var wait))
                {
                    throw Throttled(wait);
                }

                // Set before the old socket is closed, so the old reader's OnSocketClosed does not
                // start a reconnect during this handshake.
                lock (_handshakeLock) _handshaking = true;

                // The previous reader must be gone before the receive buffer is reused.
                CloseSocket(_socket);
                WaitForPreviousReader();

                _logonEvent.Reset();
                _symbolsEvent.Reset();
                _logoutText = null;
                // Safe only after the old reader is gone, because it writes _rxLen and _rxBuf.
                _rxLen = 0;
                // The Logon carries ResetSeqNumFlag=Y, so both directions restart at 1 on each new
                // connection.
                _seqOut = 1;
                _seqInExpected = 1;

                // From here on Connect owns the slot.
                var connectSlot = pacerSlot;
                pacerSlot = null;
                attempt = Connect(ct, connectSlot);
                lock (_handshakeLock)
                {
                    _handshakeSocket = attempt;
                    _handshakeClosed = false;
                }
                // Published before the Logon is sent, because Flush sends on _socket.
                Interlocked.Exchange(ref _socket, attempt);
                ct.ThrowIfCancellationRequested();

                // The reader is bound to this exact socket. OnSocketClosed then tells a handshake
                // close from a session close by reference.
                var rxSocket = attempt;
                // Taken after the previous reader has exited, so that reader's view of its own
                // stop token is not replaced while it still runs.
                _readerStop = _stopCts.Token;
                _reader = new Thread(() => ReadLoop(rxSocket)) { IsBackground = true, Name = "renlazo-rx" };
                _reader.Start();

                SendLogon();
                AwaitHandshake(_logonEvent, "Logon", ct);

                SendSecurityListRequest();
                AwaitHandshake(_symbolsEvent, "SecurityList", ct);

                // Publish and clear the handshake role atomically with the _handshakeClosed check, so a
                // close right after the handshake is not lost.
                lock (_handshakeLock)
                {
                    if (_handshakeClosed)
                    {
                        // A close caused by Stop surfaces as cancellation instead of as a server
                        // refusal.
                        ct.ThrowIfCancellationRequested();
                        throw ClosedDuringHandshake("SecurityList");
                    }
                    _handshakeSocket = null;
                    _sessionSocket = attempt;
                    _handshaking = false;
                }

                promoted = true;

                SetStatus(ConnectionStatus.CONNECTED);
                // The reader may close the session between publishing and SetStatus. If the
                // session is no longer this socket, the status is put back so it does not stay
                // CONNECTED.
                bool currentSession;
                lock (_handshakeLock)
                {
                    currentSession = ReferenceEquals(_sessionSocket, attempt);
                }
                if (!currentSession)
                {
                    SetStatus(ConnectionStatus.DISCONNECTED);
                }
                return attempt;
            }
            finally
            {
                // Non-null only when the slot was never handed to Connect, for example when
                // WaitForPreviousReader threw.
                if (pacerSlot is not null)
                {
                    Pacer.Release(pacerSlot);
                }

                // Any failure clears _handshaking so later closes take the normal session path,
                // and closes the half-open socket.
                if (!promoted)
                {
                    lock (_handshakeLock)
                    {
                        _handshaking = false;
                    }

                    if (attempt is not null)
                    {
                        CloseSocket(attempt);
                    }
                }

                if (gateTaken)
                {
                    _logonGate.Release();
                }
            }
        }

        // A new reader must not run while the old one is still delivering into the same buffers.
        // Skipped when called from the previous reader's own thread.
        private void WaitForPreviousReader()
        {
            var previous = _reader;
            // Called from the reader's own thread, a join would wait for itself until the timeout.
            if (previous is null || ReferenceEquals(previous, Thread.CurrentThread)) return;
            bool exited;
            try
            {
                exited = previous.Join(ReaderExitTimeoutMs);
            }
            catch (ThreadStateException)
            {
                // The thread was never started, so there is nothing to wait for.
                exited = true;
            }
            if (!exited)
            {
                throw new RenlaZoException(
                    $"The previous connection's receive thread did not stop within {ReaderExitTimeoutMs} ms, " +
                    $"so no new connection was opened. A handler such as OnNewTick is probably still " +
                    $"running; return from it first.");
            }
        }

        private void AwaitHandshake(ManualResetEventSlim evt, string stage, CancellationToken ct)
        {
            bool signalled = evt.Wait(HandshakeTimeoutMs, ct);
            ct.ThrowIfCancellationRequested();
            // Checked before the closed flag. A Logout followed by a close is reported as the
            // Logout, so bad credentials are not mistaken for pacing refusals.
            ThrowIfLoggedOut();
            bool closed;
            lock (_handshakeLock) closed = _handshakeClosed;

            // A close without a Logout is how the server refuses an address that connects too often;
            // reporting it as a timeout would invite a retry loop.
            if (closed) throw ClosedDuringHandshake(stage);
            // An event can be set by a Logout or a close instead of by a real answer. Those cases
            // throw above, so reaching here signalled means the stage completed.
            if (!signalled)
            {
                throw new RenlaZoTimeoutException($"{stage} did not complete within {HandshakeTimeoutMs} ms " +
                                                  $"against {_host}:{_port}.");
            }
        }

        private void ThrowIfLoggedOut()
        {
            var text = _logoutText;
            if (text is not null)
            {
                throw new RenlaZoLogoutException(text);
            }
        }

        /// <summary>The server closed the connection during the handshake without a Logout.</summary>
        private RenlaZoException ClosedDuringHandshake(string stage)
        {
            return new RenlaZoException(
                $"{_host}:{_port} closed the connection before the {stage} completed, without a Logout. The server does this " +
                $"when an IP address makes more than 6 connection attempts per minute " +
                $"or is temporarily banned for doing so; if it keeps happening, wait a few minutes before connecting again.");
        }

        /// <summary>Refused by the pacer without opening a connection at all.</summary>
        private RenlaZoThrottledException Throttled(TimeSpan wait)
        {
            // Rounded up, so the caller never retries early. For example, 1.2 s becomes 2 s.
            var seconds = (int)Math.Ceiling(wait.TotalSeconds);
            var pacer = Pacer;
            return new RenlaZoThrottledException(
                $"Connection attempt to {_host} not made: the server allows 6 connection " +
                $"attempts per minute per IP address and bans addresses that exceed it, " +
                $"so this SDK allows {pacer.MaxAttempts} per {pacer.WindowMs / 1000.0:0.###} s, " +
                $"and this process has used them. Wait {seconds} s before calling Start again.",
                wait);
        }

        // The blocking connect runs on a worker thread so the timeout and the cancellation token can
        // preempt it. Once the caller has given up, a late connect result disposes its own socket.
        private Socket Connect(CancellationToken ct, ConnectionPacer.Slot slot)
        {
            var pacerRef = Pacer;
            var sock = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            ConnectAttempt attempt;
            try
            {
                // Must be set before Connect, because the buffer size applies to the new
                // connection.
                if (_receiveBufferSize > 0) sock.ReceiveBufferSize = _receiveBufferSize;
                attempt = new ConnectAttempt(sock, _host, _port, pacerRef);
                new Thread(attempt.Run) { IsBackground = true, Name = "renlazo-connect" }.Start();
            }
            catch
            {
                sock.Dispose();
                pacerRef.Release(slot);
                throw;
            }

            bool finished;
            try
            {
                finished = attempt.Done.Wait(ConnectTimeoutMs, ct);
            }
            catch (OperationCanceledException)
            {
                // Abandon succeeded, so Run will dispose the socket and charge the pacer if it
                // connected. Only the slot is returned here.
                if (attempt.Abandon()) pacerRef.Release(slot);
                else
                {
                    // The connect already finished.
                    if (attempt.Error is not null) pacerRef.Release(slot);
                    sock.Dispose();
                }
                throw;
            }

            // If Abandon fails after a timeout, the connect finished at that moment. Its result is
            // then used as if it had arrived in time.
            if (!finished && attempt.Abandon())
            {
                pacerRef.Release(slot);
                throw new RenlaZoTimeoutException($"Could not connect to {_host}:{_port} within {ConnectTimeoutMs} ms.");
            }

            if (attempt.Error is { } e)
            {
                sock.Dispose();
                pacerRef.Release(slot);
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e);
            }

            // On success the slot is never released, so the attempt stays counted in the pacer
            // window.
            return sock;
        }

        private sealed class ConnectAttempt
        {
            private readonly Socket _sock;
            private readonly string _host;
            private readonly int _port;
            private readonly ConnectionPacer _pacer;
            // 0 waiting, 1 connected, 2 abandoned (caller timed out or stopped waiting).
            private int _state;

            public ConnectAttempt(Socket sock, string host, int port, ConnectionPacer pacer)
            {
                _sock = sock; _host = host; _port = port; _pacer = pacer;
            }

            public ManualResetEventSlim Done { get; } = new(false);
            public Exception Error { get; private set; }

            public void Run()
            {
                try { _sock.Connect(_host, _port); }
                catch (Exception e) { Error = e; }

                // State moves from 0 to 1 unless the caller already moved it to 2. Exactly one
                // side, this thread or the waiter, then takes responsibility for the socket.
                if (Interlocked.CompareExchange(ref _state, 1, 0) == 2)
                {
                    // The caller gave up; nothing else will dispose this socket. A connection that
                    // succeeded anyway still counts against the pacer.
                    if (Error is null) _pacer.Charge(_host);
                    try { _sock.Dispose(); } catch { }
                    return;
                }

                Done.Set();
            }

            // true if the caller gave up before the connect finished.
            public bool Abandon() => Interlocked.CompareExchange(ref _state, 2, 0) == 0;
        }

        // --- Heartbeat maintenance --------------------------------------------------------------

        private void StartMaintenance()
        {
            // Runs every 250 ms, a granularity that is fine enough for a heartbeat measured in
            // seconds.
            _maintenance = new Timer(Maintain, null, period: 250, dueTime: 250);
        }

        /// <summary>Sends a Heartbeat once nothing has been sent for <see cref="HeartbeatSeconds"/>.</summary>
        private void Maintain(object state)
        {
            try
            {
                if (!Connected || _stopRequested) return;

                // Example: with HeartbeatSeconds 30, a Heartbeat goes out once 30000 ms pass with
                // no send. The 250 ms timer keeps it within about a quarter second of that.
                if (Environment.TickCount64 - Interlocked.Read(ref _lastOutTicks) >= HeartbeatSeconds * 1000L)
                {
                    SendHeartbeat(default);
                }
            }
            catch (Exception e) { Report(e); }
        }

        // --- Reader thread: receive + demux -----------------------------------------------------

        /// <summary>
        /// <paramref name="sock"/> is the socket this thread was started for, not whatever _socket
        /// refers to later.
        /// </summary>
        private void ReadLoop(Socket sock)
        {
            // Converts microseconds to Stopwatch ticks. For example, 50 µs at a 10 MHz frequency
            // gives 500 ticks.
            long budget = _busyPollMicroseconds * Stopwatch.Frequency / 1_000_000;
            try
            {
                while (true)
                {
                    // Drain leaves only a partial message at the front. A full buffer therefore
                    // means no frame fits, and reading with zero free space would return 0 and
                    // look like a close.
                    if (_rxLen == _rxBuf.Length)
                    {
                        // After Drain() the buffer holds only a trailing partial message, so it is full
                        // only if a single message is larger than the buffer or framing has been lost.
                        _rxLen = 0;
                        Report(new RenlaZoException("Receive buffer overflow: the stream is not framed FIX; buffer dropped."));
                    }

                    // Optional busy-poll phase before the blocking read.
                    if (budget > 0) SpinUntilReadable(sock, budget);

                    int n = sock.Receive(_rxBuf, _rxLen, _rxBuf.Length - _rxLen, SocketFlags.None);
                    // Receive returns 0 only on an orderly close. That ends the loop, and the
                    // finally block runs the close handling.
                    if (n <= 0) break;                      // orderly close
                    _rxLen += n;

                    Drain();
                }
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                // Only worth reporting when we still wanted to be connected.
                if (!_readerStop.IsCancellationRequested) Report(e);
            }
            catch (Exception e)
            {
                Report(e);
            }
            finally
            {
                // Always runs, so every reader exit reaches the handshake-or-session close logic
                // exactly once.
                OnSocketClosed(sock);
            }
        }

        // Spin until data is available or the budget runs out.
        private static void SpinUntilReadable(Socket sock, long budget)
        {
            long deadline = Stopwatch.GetTimestamp() + budget;
            do
            {
                if (sock.Available > 0) return;
            }
            while (Stopwatch.GetTimestamp() < deadline);
        }

        /// <summary>
        /// Parses every complete message at the front of the buffer and delivers it, then compacts the
        /// remainder. Fields are valid only for the duration of the handler call.
        /// </summary>
        private void Drain()
        {
            // Once per pass. All ticks in this burst land in the buckets taken here.
            AdvanceRateBuckets();

            int pos = 0;
            SnapshotFields burst = default;

            while (pos < _rxLen)
            {
                var window = _rxBuf.AsSpan(pos, _rxLen - pos);

                // Fast path: a 35=W message is decoded straight from the buffer. Skipped when OnFixMsg
                // is attached, because that needs the raw frame.
                if (FastSnapshotPath && OnFixMsg is null)
                {
                    // Returns the bytes consumed. Zero or less means this is not a frame the fast
                    // path handles, so the full parser takes it from the same position.
                    int n = _decoder.TryDecode(window, ref burst);
                    if (n > 0)
                    {
                        // Sequence tracking has to follow the fast path as well, or the next
                        // slow-path message would be flagged as out of order.
                        TrackInboundSequence(burst.SeqNum);
                        if (burst.IsTick)
                        {
                            EmitTick(window.Slice(burst.SymbolOffset, burst.SymbolLength), ref burst);
                        }

                        pos += n;
                        continue;
                    }
                }

                var status = FixParser.TryParse(window, _fields, out var v, out int consumed, out var parseError);
                // A partial frame stays in the buffer, and the compaction below moves it to the
                // front for the next Receive.
                if (status == FixParseStatus.NeedMore) break;  // wait for the rest of the message
                if (status == FixParseStatus.Garbled)
                {
                    // Skipping the garbled frame keeps the stream aligned. The pass continues with
                    // the next frame.
                    pos += consumed;                    // a complete frame, nothing to deliver from it
                    Report(new RenlaZoException("Garbled frame from server: " + parseError));
                    continue;
                }

                Handle(ref v);
                pos += consumed;
            }

            if (pos > 0)
            {
                // Example: with _rxLen 100 and 70 bytes consumed, 30 bytes move to offset 0 and
                // _rxLen becomes 30.
                if (pos < _rxLen)
                {
                    // Move the trailing partial message to the front.
                    Buffer.BlockCopy(_rxBuf, pos, _rxBuf, 0, _rxLen - pos);
                }

                _rxLen -= pos;
            }
        }

        // Test hooks.
        internal int InboundSeqExpectedForTest => _seqInExpected;
        internal bool JoinReaderForTest(int timeoutMs) => _reader?.Join(timeoutMs) ?? true;
        /// <summary>Feeds bytes through the same Drain() the reader thread uses, with no socket.</summary>
        internal void DrainForTest(ReadOnlySpan<byte> bytes)
        {
            // Must stay within the free space of _rxBuf, because the copy throws if the bytes do
            // not fit.
            bytes.CopyTo(_rxBuf.AsSpan(_rxLen));
            _rxLen += bytes.Length;
            Drain();
        }

        /// <summary>Handles one parsed message by type.</summary>
        private void Handle(ref FixMessageView v)
        {
            // Every inbound message reaches OnFixMsg before any type-specific handling.
            if (OnFixMsg is { } sink) SafeInvoke(sink, Encoding.ASCII.GetString(v.Buffer));

            TrackInboundSequence(v.MsgSeqNum);

            switch (v.MsgType)
            {
                case (byte)'A':             // Logon accepted
                    _logonEvent.Set();
                    return;

                case (byte)'1':             // TestRequest -> must echo in a Heartbeat or we get dropped
                    // If tag 112 is missing, testReqId stays empty and a plain Heartbeat is sent.
                    v.TryGet(112, out var testReqId);
                    SendHeartbeat(testReqId);
                    return;

                case (byte)'y':             // SecurityList -> completes the second half of the handshake
                    ReadSecurityList(ref v);
                    _symbolsEvent.Set();
                    return;

                case (byte)'W':             // MarketDataSnapshotFullRefresh
                    var snapshot = default(SnapshotFields);
                    _decoder.Read(ref v, ref snapshot);
                    if (snapshot.IsTick)
                        EmitTick(v.Buffer.Slice(snapshot.SymbolOffset, snapshot.SymbolLength), ref snapshot);
                    return;

                case (byte)'5':             // Logout: wrong credentials, or another session took the login
                    HandleLogout(ref v);
                    return;

                case (byte)'Y':             // MarketDataRequestReject -> raw text is the diagnostic (tag 58)
                    Report(new RenlaZoException("MarketDataRequest rejected: " + TextOf(ref v)));
                    return;

                case (byte)'3':             // session-level Reject
                    Report(new RenlaZoException("Session-level reject: " + TextOf(ref v)));
                    return;
            }
        }

        private void TrackInboundSequence(int seq)
        {
            if (seq == _seqInExpected)
            {
                _seqInExpected = seq + 1;
                return;
            }

            // A gap or a repeat does not stop the session. The expectation resyncs to the received
            // number.
            if (OnFixMsg is not null) SafeInvoke(OnFixMsg, $"Wrong sequence number: {seq}. Expected [{_seqInExpected}]");  // before the new expectation is set, so the message shows which value was wrong
            _seqInExpected = seq + 1;
        }

        private void HandleLogout(ref FixMessageView v)
        {
            var text = TextOf(ref v);
            _logoutText = text;
            _logonEvent.Set();      // wakes a handshake in progress so it can observe _logoutText
            _symbolsEvent.Set();

            // Skip the Report when the Logout merely drains behind our own Stop().
            if (!_readerStop.IsCancellationRequested) Report(new RenlaZoLogoutException(text));
            // The reader then sees the close and runs OnSocketClosed. Since _logoutText is set, no
            // reconnect follows.
            CloseSocket(_socket);
        }

        private static string TextOf(ref FixMessageView v) =>
            v.TryGet(58, out var t) ? Encoding.ASCII.GetString(t) : "(no text)";

        private void ReadSecurityList(ref FixMessageView v)
        {
            var list = new List<RenlaZoSymbol>(64);
            RenlaZoSymbol cur = null;

            for (int i = 0; i < v.FieldCount; i++)
            {
                var f = v.FieldAt(i);
                var value = v.ValueAt(i);

                switch (f.Tag)
                {
                    // Fields after a 55 belong to that symbol until the next 55. Fields before the
                    // first 55 are ignored.
                    case 55:                            // symbol key -- starts a new symbol block
                        if (cur is not null) list.Add(cur);
                        cur = new RenlaZoSymbol { SymbolKey = Encoding.ASCII.GetString(value) };
                        break;
                    case 1007: if (cur is not null) cur.SymbolName = Encoding.ASCII.GetString(value); break;
                    // A Digits value that does not parse leaves the symbol's previous Digits
                    // unchanged.
                    case 1008: if (cur is not null && FixNumbers.TryParseInt(value, out long d)) cur.Digits = d; break;
                    case 1009: if (cur is not null) cur.ActiveSource = Encoding.ASCII.GetString(value); break;
                }
            }
            if (cur is not null) list.Add(cur);

            var symbols = list.ToArray();
            var keys = new HashSet<string>(symbols.Length, StringComparer.Ordinal);
            foreach (var s in symbols) keys.Add(s.SymbolKey);

            // Built before the key set and the universe are published, so a tick that follows the
            // list resolves through the new index.
            _symbolKeyById = SymbolKeyIndex.Build(symbols);
            _symbolKeys = keys;        // publish the lookup before the universe itself
            _symbols = symbols;
        }

        private void EmitTick(ReadOnlySpan<byte> symbolBytes, ref SnapshotFields f)
        {
            // A shared instance is overwritten on each call, so the handler must copy what it
            // keeps.
            var md = ReuseTickObject ? _reusableTick : new Md();
            md.Symbol = ResolveSymbolKey(symbolBytes);
            md.Bid = f.Bid; md.Ask = f.Ask; md.BidSize = f.BidSize; md.AskSize = f.AskSize;
            md.SourceId = f.SourceId; md.EntryTimeUtc = f.EntryTimeUtc;

            // Plain increments are used because only the reader thread writes counts. Readers of
            // TPS and TPM may see a slightly stale sum.
            _tpsCount[_tpsSlot]++;
            _tpmCount[_tpmSlot]++;

            if (OnNewTick is { } sink)
            {
                // A throwing handler is reported, not allowed to abort the drain pass.
                InvokeTick(sink, md);
            }
        }

        private void InvokeTick(Action<Md> sink, Md md)
        {
            try { sink(md); }
            catch (Exception ex) { SafeReport(ex); }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private string ResolveSymbolKey(ReadOnlySpan<byte> raw)
        {
            // An id not in the index, or a non-numeric symbol, falls back to decoding the raw
            // bytes. The key is still delivered, just with an allocation.
            return SymbolId(raw, out int id)
                && _symbolKeyById.TryGet(id, out var key)
                    ? key
                    : Encoding.ASCII.GetString(raw);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static bool SymbolId(ReadOnlySpan<byte> raw, out int id)
        {
            // One- to nine-byte ASCII digits are below 10^9, which cannot exceed int.MaxValue.
            // Keep the exact numeric parser for every other shape.
            if ((uint)(raw.Length - 1) < 9)
            {
                int value = 0;
                bool allDigits = true;
                foreach (byte ch in raw)
                {
                    uint digit = (uint)(ch - '0');
                    if (digit > 9)
                    {
                        allDigits = false;
                        break;
                    }

                    // Nine digits at most give 999,999,999, so this cannot overflow int.
                    value = value * 10 + (int)digit;
                }

                if (allDigits)
                {
                    id = value;
                    // Id 0 counts as "no numeric id", so the raw bytes are decoded as the key
                    // instead.
                    return value > 0;
                }
            }

            // Covers longer keys, signs or non-digits. Only 1..int.MaxValue is accepted, so any id
            // that is returned fits the index and is positive.
            bool ok = FixNumbers.TryParseInt(raw, out long n) && n is > 0 and <= int.MaxValue;
            id = ok ? (int)n : 0;
            return ok;
        }

        // --- Outbound messages ------------------------------------------------------------------

        private void SendLogon()
        {
            lock (_sendLock)
            {
                var w = new FixWriter(_txBuf);
                w.BeginMessage((byte)'A', _clientCompIdBytes, ServerCompIdBytes, SubIdBytes, SubIdBytes,
                               _seqOut, DateTime.UtcNow.Ticks);
                w.Tag(98); w.Int(0L);                   // EncryptMethod=0
                w.Tag(108); w.Int(HeartbeatSeconds);    // HeartbeatInt
                w.Tag(141); w.Char((byte)'Y');          // ResetSeqNumFlag
                w.Tag(553); w.Ascii(_email);            // Username -- the e-mail
                w.Tag(554); w.Ascii(_password);
                Flush(ref w, hidePassword: true);
            }
        }

        private void SendLogout()
        {
            lock (_sendLock)
            {
                var w = new FixWriter(_txBuf);
                w.BeginMessage((byte)'5', _clientCompIdBytes, ServerCompIdBytes, SubIdBytes, SubIdBytes,
                               _seqOut, DateTime.UtcNow.Ticks);
                Flush(ref w);
            }
        }

        private void SendHeartbeat(ReadOnlySpan<byte> testReqId)
        {
            lock (_sendLock)
            {
                var w = new FixWriter(_txBuf);
                w.BeginMessage((byte)'0', _clientCompIdBytes, ServerCompIdBytes, SubIdBytes, SubIdBytes,
                               _seqOut, DateTime.UtcNow.Ticks);
                if (!testReqId.IsEmpty) { w.Tag(112); w.Bytes(testReqId); }  // echo
                Flush(ref w);
            }
        }

        /// <summary>SecurityListRequest: 320 = request id, 559 = 0 (all instruments).</summary>
        private void SendSecurityListRequest()
        {
            lock (_sendLock)
            {
                var w = new FixWriter(_txBuf);
                w.BeginMessage((byte)'x', _clientCompIdBytes, ServerCompIdBytes,
                               SubIdBytes, SubIdBytes, _seqOut, DateTime.UtcNow.Ticks);
                w.Tag(320); w.Int(Interlocked.Increment(ref _mdReqId));
                w.Tag(559); w.Int(0L);
                Flush(ref w);
            }
        }

        /// <summary>
        /// Single-instrument MarketDataRequest: 262 = request id, 263 = kind (0/1/2), 264 = depth 1,
        /// 267 = 2, 269 = bid+ask entry types, 146 = count, 55 = symbol.
        /// </summary>
        private bool SendMarketDataRequest(char kind, string symbol)
        {
            lock (_sendLock)
            {
                var w = new FixWriter(_txBuf);
                // Nothing is sent and no sequence number is used when not connected. The caller
                // sees false and leaves its symbol list unchanged.
                if (!BeginMarketDataRequest(ref w, kind, 1)) return false;
                w.Tag(55); w.Ascii(symbol);
                return Flush(ref w);
            }
        }

        /// <summary>MarketDataRequest with several 55 groups under one request id (146 = count).</summary>
        private bool SendMarketDataRequest(char kind, List<string> symbols)
        {
            lock (_sendLock)
            {
                var w = new FixWriter(_txBuf);
                if (!BeginMarketDataRequest(ref w, kind, symbols.Count)) return false;
                foreach (var s in symbols) { w.Tag(55); w.Ascii(s); }
                return Flush(ref w);
            }
        }

        private bool BeginMarketDataRequest(ref FixWriter w, char kind, int symbolCount)
        {
            if (!Connected)
            {
                Report(new RenlaZoException("Not connected: call Start() before subscribing."));
                return false;
            }

            w.BeginMessage((byte)'V', _clientCompIdBytes, ServerCompIdBytes, SubIdBytes, SubIdBytes,
                           _seqOut, DateTime.UtcNow.Ticks);
            w.Tag(262); w.Int(Interlocked.Increment(ref _mdReqId));
            w.Tag(263); w.Char((byte)kind);
            w.Tag(264); w.Int(1L);
            w.Tag(267); w.Int(2L);
            w.Tag(269); w.Char((byte)'0');          // bid
            w.Tag(269); w.Char((byte)'1');          // offer
            w.Tag(146); w.Int(symbolCount);
            return true;
        }

        /// <summary>
        /// Finalizes and sends, then advances MsgSeqNum. Returns false if the socket is gone or the frame
        /// could not be emitted. Assumes _sendLock is held.
        /// </summary>
        private bool Flush(ref FixWriter w, bool hidePassword = false)
        {
            int n = w.EndMessage();
            // A frame that does not fit leaves _seqOut unchanged, so no sequence gap is created.
            if (n <= 0) { Report(new RenlaZoException("Outbound frame did not fit the send buffer; message dropped.")); return false; }

            var sock = _socket;                 // capture -- the reader thread may null it at any moment
            if (sock is null) { Report(new RenlaZoException("Not connected: no socket.")); return false; }

            // Outbound copy built only when a subscriber is attached.
            if (OnFixMsg is { } sink)
            {
                var line = Encoding.ASCII.GetString(_txBuf, 0, n);
                // Masks the password only in the copy handed to OnFixMsg. The bytes on the wire
                // are untouched.
                if (hidePassword && _password.Length > 0) line = line.Replace("554=" + _password, "554=***");
                SafeInvoke(sink, line);
            }

            try
            {
                int sent = 0;
                while (sent < n) sent += sock.Send(_txBuf, sent, n - sent, SocketFlags.None);
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                if (!_stopRequested) Report(e);
                return false;
            }

            // The number advances only after the whole frame was sent. A failed send reuses it.
            _seqOut++;
            // Records the last send time. The idle check in Maintain measures from here.
            Interlocked.Exchange(ref _lastOutTicks, Environment.TickCount64);
            return true;
        }

        // --- Lifecycle helpers ------------------------------------------------------------------

        /// <summary>
        /// Called by the reader thread when its socket is gone. A close during the handshake wakes the
        /// handshake waiters; a close of the live session reports DISCONNECTED and may start a reconnect.
        /// </summary>
        private void OnSocketClosed(Socket sock)
        {
            bool handshaking;
            lock (_handshakeLock)
            {
                // The socket still belongs to a handshake. Only the flag and the waiters are
                // touched; the status and reconnect are left to ConnectAndLogon.
                if (ReferenceEquals(sock, _handshakeSocket))
                {
                    // Release the waiters now rather than letting them run out their timeout.
                    _handshakeClosed = true;
                    _logonEvent.Set();
                    _symbolsEvent.Set();
                    return;
                }

                // A close of an old or replaced socket is ignored, so it cannot tear down the
                // current session.
                if (!ReferenceEquals(sock, _sessionSocket))
                {
                    return;
                }

                _sessionSocket = null;
                handshaking = _handshaking;
            }
            SetStatus(ConnectionStatus.DISCONNECTED);

            // ConnectAndLogon owns a failed handshake and reports its own failure.
            if (handshaking)
            {
                return;
            }

            // A requested stop, AutoReconnect being off, or disposal means the close was expected.
            if (_readerStop.IsCancellationRequested || _stopRequested || !AutoReconnect || _disposed) return;
            // A session ended by a Logout is not re-entered automatically; that takes an explicit Start.
            if (_logoutText is not null) return;

            // Reconnecting blocks, so it runs on its own thread.
            StartReconnectLoop();
        }

        private void StartReconnectLoop()
        {
            // Read once, so the cancellation check and the owner recorded below refer to the same
            // source.
            var stopSource = _stopCts;
            if (stopSource.IsCancellationRequested)
            {
                return;
            }

            // Loops belong to one stop source. After Stop and a new Start, _stopCts is a new
            // source, so a stale loop does not block a new one.
            var current = Volatile.Read(ref _reconnectRun);
            if (current is not null && ReferenceEquals(current.Owner, stopSource))
            {
                return; // a disconnect handler must not stack concurrent reconnect loops
            }

            var run = new ReconnectRun(stopSource);
            // Two disconnect paths can race here. Only the one whose compare-exchange wins starts
            // a thread.
            if (!ReferenceEquals(
                Interlocked.CompareExchange(ref _reconnectRun, run, current), current))
            {
                return;
            }

            new Thread(() => ReconnectLoop(run)) { IsBackground = true, Name = "renlazo-reconnect" }.Start();
        }

        /// <summary>
        /// Reconnect until a session sticks. Backs off exponentially with jitter, and every attempt goes
        /// through the pacer. There is no attempt cap. A Logout during the reconnect ends the loop.
        /// </summary>
        private void ReconnectLoop(ReconnectRun run)
        {
            var stop = run.Owner.Token;
            try
            {
                int attempt = 0;
                while (!stop.IsCancellationRequested && AutoReconnect && !_disposed)
                {
                    // Example with base 2000 ms: attempt 0 gives 2000, attempt 3 gives 16000, and
                    // attempt 4 gives 32000, capped at 30000. Capping the shift at 20 keeps 2000
                    // << 20, about 2.1e9, inside long, even for a large base.
                    long ceiling = Math.Min(ReconnectMaxDelayMs, (long)ReconnectBaseDelayMs << Math.Min(attempt, 20));
                    // The delay is drawn uniformly from half the ceiling up to the full ceiling.
                    // For a 30000 ms ceiling that is 15000..30000 ms, so clients that dropped
                    // together do not retry in step.
                    int delay = (int)(ceiling / 2 + Random.Shared.NextInt64(ceiling / 2 + 1));
                    // A Stop during the backoff wakes this wait at once and ends the loop without
                    // using a pacer slot.
                    if (WaitForStop(stop, TimeSpan.FromMilliseconds(delay))) break;
                    attempt++;

                    // Wait for a free pacer slot.
                    ConnectionPacer.Slot reconnectSlot;
                    TimeSpan wait;
                    // Spins on the pacer until a slot frees up. Each pass sleeps for the wait the
                    // pacer reports, and wakes early on Stop.
                    while (!Pacer.TryAcquire(_host, out reconnectSlot, out wait))
                    {
                        if (WaitForStop(stop, wait)) return;
                    }

                    // Re-checked after the pacing wait: a Stop() that landed meanwhile must cost no
                    // connection at all.
                    if (!AutoReconnect || _disposed)
                    {
                        Pacer.Release(reconnectSlot);
                        return;
                    }

                    Socket sock;
                    try
                    {
                        // The slot passes to ConnectAndLogon, which releases it or hands it to
                        // Connect. This loop never releases it after this call.
                        sock = ConnectAndLogon(stop, reconnectSlot);
                        ResubscribeAll();
                    }
                    catch (RenlaZoLogoutException loggedOut)
                    {
                        // The server refused the login; report it once and stop retrying.
                        Report(loggedOut);
                        return;
                    }
                    catch (Exception e)
                    {
                        // Any other failure keeps backing off. Only deliberate teardown ends the loop.
                        if (stop.IsCancellationRequested) break;
                        Report(e);
                        continue;
                    }

                    // Clears the run marker before checking the session. A disconnect that lands
                    // from here on can start a fresh loop instead of being swallowed.
                    System.Threading.Interlocked.CompareExchange(ref _reconnectRun, null, run);
                    // Done if the new session is still the live one, or if it ended by Logout or Stop.
                    bool published;
                    lock (_handshakeLock) published = ReferenceEquals(_sessionSocket, sock);
                    // The new socket is no longer the session, because it closed right after
                    // logon. The loop goes round again only if nothing deliberate ended it.
                    if (published || _logoutText is not null || _stopRequested)
                    {
                        break;
                    }

                    // Re-claims the marker to keep looping. If another disconnect already started
                    // its own loop in between, this one steps aside so that only one runs.
                    if (System.Threading.Interlocked.CompareExchange(ref _reconnectRun, run, null) is not null)
                    {
                        break;
                    }
                }
            }
            finally
            {
                // Clears the marker only if it is still this run's, never another loop's.
                System.Threading.Interlocked.CompareExchange(ref _reconnectRun, null, run);
            }
        }

        /// <summary>
        /// True means the stop token fired. False means the full timeout elapsed.
        /// </summary>
        private static bool WaitForStop(CancellationToken stop, TimeSpan timeout)
            => stop.WaitHandle.WaitOne(timeout);

        internal bool ReconnectLoopRunningForTest => Volatile.Read(ref _reconnectRun) is not null;

        /// <summary>
        /// Re-issue every subscription after a reconnect, in one MarketDataRequest.
        /// </summary>
        private void ResubscribeAll()
        {
            List<string> copy;
            lock (_subscribedSymbols)
            {
                // With nothing to restore, no request is sent and no confirmation is raised.
                if (_subscribedSymbols.Count == 0) return;
                copy = new List<string>(_subscribedSymbols);
            }

            lock (_sendLock)
            {
                var w = new FixWriter(_txBuf);
                // False when not connected, for example when the session dropped again right after
                // logon. The stored list is kept for the next attempt.
                if (!BeginMarketDataRequest(ref w, '1', copy.Count))
                {
                    return;
                }

                foreach (var symbol in copy)
                {
                    w.Tag(55);
                    w.Ascii(symbol);
                }

                Flush(ref w);
            }

            Raise(OnSubscribe, $"Resubscribed: {copy.Count} symbols");
        }

        private void CloseSocket(Socket sock)
        {
            if (sock is null) return;
            // Clears _socket only if it still refers to this socket, so a newer connection is
            // never dropped.
            if (ReferenceEquals(sock, _socket)) _socket = null;
            try { sock.Shutdown(SocketShutdown.Both); } catch { }
            try { sock.Dispose(); } catch { }
        }

        private void SetStatus(ConnectionStatus status)
        {
            // Repeated transitions are dropped, so handlers see each change once.
            if (ConnectionStatus == status) return;
            ConnectionStatus = status;
            if (OnConnectionStatus is { } sink) SafeInvoke(sink, status);
        }

        private void SafeInvoke<T>(Action<T> sink, T arg)
        {
            try { sink(arg); }
            catch (Exception ex) { SafeReport(ex); }
        }

        /// <summary>Confirmation message: informational, not an error.</summary>
        private void Raise(Action<string> sink, string message)
        {
            if (sink is null || message is null) return;
            SafeInvoke(sink, message);
        }

        private void Report(Exception ex)
        {
            if (OnError is { } sink)
            {
                // A throwing error handler is swallowed. Reporting has nowhere further to go.
                try { sink(ex); }
                catch { }
            }
        }

        private void SafeReport(Exception ex)
        {
            Report(ex);
        }

        private sealed class ReconnectRun
        {
            public ReconnectRun(CancellationTokenSource owner) => Owner = owner;

            public CancellationTokenSource Owner { get; }
        }

        /// <summary>
        /// Keys are normally small numbers. Ids up to 65535 are held in a direct array; larger ids go to
        /// a dictionary.
        /// </summary>
        private sealed class SymbolKeyIndex
        {
            public static readonly SymbolKeyIndex Empty =
                new(Array.Empty<string>(), null);

            private readonly string[] _byId;
            private readonly Dictionary<int, string> _wide;

            private SymbolKeyIndex(string[] byId, Dictionary<int, string> wide)
                => (_byId, _wide) = (byId, wide);

            public static SymbolKeyIndex Build(RenlaZoSymbol[] symbols)
            {
                int maxId = -1;
                foreach (var symbol in symbols)
                {
                    // Only ids in the direct range size the array. For example, keys "7" and
                    // "1001" give an array of 1002 slots.
                    if (int.TryParse(symbol.SymbolKey, out int id)
                        && id is >= 0 and <= 65535
                        && id > maxId)
                    {
                        maxId = id;
                    }
                }

                // If no key is a number in 0..65535, maxId stays -1 and the array is empty. Every
                // lookup then falls through to the dictionary or misses.
                var byId = new string[maxId + 1];
                Dictionary<int, string> wide = null;
                foreach (var symbol in symbols)
                {
                    if (!int.TryParse(symbol.SymbolKey, out int id))
                    {
                        continue;
                    }

                    if (id is >= 0 and <= 65535)
                    {
                        byId[id] = symbol.SymbolKey;
                    }
                    else
                    {
                        (wide ??= new Dictionary<int, string>())[id] = symbol.SymbolKey;
                    }
                }

                return new SymbolKeyIndex(byId, wide);
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            public bool TryGet(int id, out string key)
            {
                var byId = _byId;
                // The uint cast sends negative ids and ids past the array end to the same branch,
                // avoiding a separate sign check.
                if ((uint)id < (uint)byId.Length)
                {
                    key = byId[id];
                    return key is not null;
                }

                // An id of 65535 or less that is not in the array was never advertised, so the
                // dictionary is skipped for it.
                if (_wide is not null && id > 65535)
                {
                    return _wide.TryGetValue(id, out key);
                }

                key = null;
                return false;
            }
        }
    }
}
