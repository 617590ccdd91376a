/*
 * Streams quotes and symbol lists from an HFFast server through a SimpleProtoClient and exposes
 * them through the TCAdapterBase contract. Connect builds a new client, attaches the quote,
 * connect, disconnect and log handlers, starts it, and blocks until OnConnectedEvent signals
 * success or 30 seconds pass. Incoming NewMdNotify messages go straight to UpdateQuote. Symbols
 * come from one GetSymbolRequest, and each numeric routing code is turned into a TCSymbolInfo
 * through TCSymbolRoutingInternalItemMapper. When the server drops a connection that was
 * CONNECTED, OnDisconnectedEvent sets ERROR and starts a background reconnect loop.
 */
using ProtoClient.Final;
using com.dordevik.simple.Final;

namespace MELRORO
{
    public class TCAdapterHFFastSettings : TCAdapterBaseSettings
    {
        public string Host { get; set; } = "<hostname>";


        public int Port { get; set; } = 443;


        /// <summary>
        /// Passes the adapter's runtime type to the base settings so the base can tell which
        /// adapter these settings build.
        /// </summary>
        public TCAdapterHFFastSettings() : base(typeof(TCAdapterHFFast)) { }
    }

    public class TCAdapterHFFast : TCAdapterBase
    {
        private SimpleProtoClient? _protoClient;
        private const int ConnectionTimeoutMs = 30000;

        public TCAdapterHFFastSettings Settings
        {
            get;
        }

        private ManualResetEvent _connectedEvent = new(false);
        private ManualResetEvent _disconnectedEvent = new(false);
        public TCAdapterHFFast(TCAdapterHFFastSettings settings) : base(settings)
        {
            // Runs before Settings is assigned, so Settings is still null while this call runs.
            LoadFeatureFlagsFromConfig();
            Settings = settings;
        }


        public override string? GetIpOrHostForGeoLocationCheck() => Settings?.Host;

        public override int GetPortForPing() => Settings?.Port ?? 0;

        private void NewMdNotifyQuote(com.dordevik.simple.Final.NewMdNotify quote)
        {
            // The symbol key goes through ToString, the same way MapProtoSymbolToSymbolInfo builds
            // SymbolKey, so quotes and symbol info share one key form.
            UpdateQuote(quote.symbolkey.ToString(), quote.bid, quote.ask);
        }

        protected override void Connect()
        {
            LogInfo("Connecting to HFFast server at " + Settings.Host + ":" + Settings.Port, TCLogOrigin.SYS);
            // A fresh unsignalled event per attempt, so a Set left over from an earlier connection
            // cannot end the wait below early.
            _connectedEvent = new ManualResetEvent(false);

            _protoClient = new SimpleProtoClient(Settings.Host, Settings.Port);
            // Handlers are attached before ConnectAndStart so a fast Connected callback is not
            // missed.
            _protoClient.ReceivedNotify_NewMdNotify += NewMdNotifyQuote;
            _protoClient.Connected += OnConnectedEvent;
            _protoClient.Disconnected += OnDisconnectedEvent;
            _protoClient.ProtoLogger += OnProtoLog;

            _protoClient.ConnectAndStart();

            // Blocks the caller for up to ConnectionTimeoutMs. The wait ends early only when
            // OnConnectedEvent sees IsConnected and sets the event.
            if (!_connectedEvent.WaitOne(ConnectionTimeoutMs))
            {
                LogError($"Connection to HFFast server at {Settings.Host}:{Settings.Port} timed out after {ConnectionTimeoutMs}ms", TCLogOrigin.SYS);
                throw new TimeoutException($"Failed to connect to HFFast server at {Settings.Host}:{Settings.Port} within {ConnectionTimeoutMs}ms");
            }
        }

        protected override void Disconnect()
        {
            LogInfo("Disconnecting from HFFast server", TCLogOrigin.SYS);
            _disconnectedEvent.Set();

            _protoClient!.DisconnectAndStop();
            _disconnectedEvent.WaitOne();

            // Handlers are removed only after the stop and the wait, so a Disconnected raised
            // while stopping still reaches OnDisconnectedEvent.
            _protoClient.ReceivedNotify_NewMdNotify -= NewMdNotifyQuote;
            _protoClient.Connected -= OnConnectedEvent;
            _protoClient.Disconnected -= OnDisconnectedEvent;
            _protoClient.ProtoLogger -= OnProtoLog;
        }

        public override void LoadAccountInfo()
        {
            // The server gives no account data, so fixed placeholders are set: a DEMO account in
            // USD with every amount at zero.
            LogInfo("HFFast adapter doesn't provide account information", TCLogOrigin.SYS);
            // Set default values
            AccountType = TCAccountType.DEMO;
            Balance = 0;
            Equity = 0;
            Margin = 0;
            FreeMargin = 0;
            MarginLevelPercent = 0;
            Leverage = 0;
            Currency = "USD";
        }

        /// <summary>
        /// Runs the async loader on the thread pool and blocks until it finishes, so the
        /// synchronous override returns the same list.
        /// </summary>
        public override List<TCSymbolInfo>? LoadSymbolInfo() => Task.Run(LoadSymbolInfoAsyncCore).GetAwaiter().GetResult();

        protected override async Task<List<TCSymbolInfo>?> LoadSymbolInfoAsyncCore()
        {
            try
            {
                LogInfo("Loading symbol info from HFFast!!!!", TCLogOrigin.SYS);
                return await GetSymbols().ConfigureAwait(false);
            }
            catch (Exception ex)
            {

                LogError("Failed to load symbol info: " + ex.Message, TCLogOrigin.SYS);
                // Any failure, including a null _protoClient, yields an empty list rather than
                // null, so callers see no symbols instead of an exception.
                return new List<TCSymbolInfo>();
            }
        }

        private async Task<List<TCSymbolInfo>?> GetSymbols()
        {
            // Sends one GetSymbolRequest and maps each returned routing code to a TCSymbolInfo.
            return (await _protoClient!.Request(com.dordevik.simple.Final.GetSymbolRequest.Default)).Symbols.Select(MapProtoSymbolToSymbolInfo).ToList();
        }

        private static TCSymbolInfo MapProtoSymbolToSymbolInfo(ushort internalRouting)
        {
            string symbolKey = internalRouting.ToString();
            // Used when the mapper has no entry. For an unknown code 42 the result is SymbolKey
            // "42", Name "42", Digits 5.
            var fallback = new TCSymbolInfo
            {
                SymbolKey = symbolKey,
                Name = symbolKey,
                Digits = 5
            };

            try
            {
                var (routingName, digits) = TCSymbolRoutingInternalItemMapper.GetRoutingNameAndDigitsByInternalRouting(internalRouting);
                return new TCSymbolInfo
                {
                    SymbolKey = symbolKey,
                    Name = routingName,
                    Digits = digits
                };
            }
            catch (KeyNotFoundException)
            {
                return fallback;
            }
        }

        public override void SubscribeSymbol(string symbolKey)
        {
            // Subscribing only logs here; quotes arrive for whatever the server pushes after
            // connect.
            LogInfo("Subscribing to symbol: " + symbolKey, TCLogOrigin.SYS);
        }

        public override void UnsubscribeSymbol(string symbolKey)
        {
            LogInfo("Unsubscribing from symbol: " + symbolKey, TCLogOrigin.SYS);
        }

        private void OnProtoLog(string protoLog)
        {
            LogDebug("HFFast ProtoLog: " + protoLog, TCLogOrigin.SYS);
        }
        public void OnConnectedEvent()
        {
            // The event is set only when the client reports it is connected, so a Connected
            // callback without a live link leaves Connect waiting until it times out.
            if (_protoClient!.IsConnected)
                _connectedEvent.Set();
            else
                LogError("HFFast connection failed", TCLogOrigin.SYS);
        }

        public void OnDisconnectedEvent()
        {
            if (!_protoClient!.IsConnected)
                _disconnectedEvent.Set();
            else
                LogError("HFFast disconnection failed", TCLogOrigin.SYS);

            // Still CONNECTED means the server closed the connection (an own Disconnect runs under DISCONNECTING).
            if (ConnectionStatus != TCConnectionStatus.CONNECTED)
                return;
            // The status is set to ERROR first, so the reconnect loop below runs until
            // ConnectAsync brings it back to CONNECTED.
            LogWarn("HFFast server closed the connection", TCLogOrigin.SYS);
            SetStatus(TCConnectionStatus.ERROR);
            // Fire-and-forget loop. It stops when CanAttemptNativeTransportReconnect turns false
            // or the status is CONNECTED again.
            _ = Task.Run(async () =>
            {
                while (CanAttemptNativeTransportReconnect && ConnectionStatus != TCConnectionStatus.CONNECTED)
                {
                    // The wait is at least one second. An interval of 0 still waits 1 s, and 10
                    // waits 10 s.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, Settings.AutoReconnectSecInterval)));
                    // Connect failures, including the 30 s timeout, are swallowed so the loop
                    // keeps retrying.
                    try { await ConnectAsync(); } catch { }
                }
            });
        }
    }
}
