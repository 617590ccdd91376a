using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using StackExchange.Redis;

namespace MELRORO.Ark
{
    /// <summary>One decoded reflection message (the ARK admin "update").</summary>
    internal readonly record struct ArkReflection(int Token, long AffectedId, JToken Data);

    /// <summary>
    /// The two redis instances of one ARK broker and the pub/sub channels used for prices
    /// and reflections.
    /// </summary>
    internal sealed class ArkRedisStream : IDisposable
    {
        /// <summary>P-Redis: board-wide prices push.</summary>
        internal const string PricesChannel = "messageQueue";

        /// <summary>C-Redis: board-wide reflection push.</summary>
        internal const string PublicClientsChannel = "clients_reflection";

        private readonly BrokerModel _broker;
        /// <summary>
        /// The P connection carries prices and the C connection carries reflections; both are
        /// created with the same password.
        /// </summary>
        private ConnectionMultiplexer _pRedis;
        private ConnectionMultiplexer _cRedis;
        /// <summary>
        /// Written only under _gate, through Interlocked.Exchange.
        /// </summary>
        private long _privateUserId;
        private ChannelMessageQueue _privateQueue;
        private volatile bool _stopped;

        /// <summary>
        /// ARK session log sink to recover when a StackExchange.Redis callback (connection
        /// lost/restored, pub/sub message) runs on a connection-manager or pub/sub thread.
        /// </summary>
        private Action<string, string> _logSink;

        /// <summary>Price batches, raised from a pub/sub thread.</summary>
        internal event EventHandler<Quote[]> OnQuoteUpdate;

        /// <summary>Reflections on this session's private user channel.</summary>
        internal event EventHandler<ArkReflection> OnPrivateReflection;

        /// <summary>
        /// Reflections that affect the whole broker, regardless of the reflection message sender ids. Used for messages not tied to session identity.
        /// </summary>
        internal event EventHandler<ArkReflection> OnPublicReflection;

        private readonly object _gate = new object();

        internal ArkRedisStream(BrokerModel broker) { _broker = broker; }

        /// <summary>The private reflection channel name of a user.</summary>
        internal static string PrivateChannel(long userId) => PublicClientsChannel + "_" + userId;

        /// <summary>
        /// Connection options: AbortOnConnectFail=false, a generous retry/connect budget,
        /// SyncTimeout 100000, and the password decrypted from its stored form.
        /// </summary>
        internal static ConfigurationOptions BuildOptions(string hostPort, string encryptedPassword)
        {
            if (string.IsNullOrWhiteSpace(hostPort))
                throw new ArgumentException("Redis endpoint is empty");
            // Only host:port is accepted, so an IPv6 literal or an endpoint with extra options
            // fails here.
            var hp = hostPort.Split(':');
            if (hp.Length != 2 || !ArkFormat.TryParseInt(hp[1], out var port))
                throw new ArgumentException("Invalid redis endpoint '" + hostPort + "'");
            var options = new ConfigurationOptions
            {
                AbortOnConnectFail = false,
                ConnectRetry = 10,
                ConnectTimeout = 100000,
                SyncTimeout = 100000,
                Password = Encryption.decryptString(encryptedPassword)
            };
            options.EndPoints.Add(hp[0], port);
            return options;
        }

        /// <summary>Connect both levels and subscribe to the two channels. Throws if a connection cannot be established.</summary>
        internal async Task ConnectAsync()
        {
            // The caller's log sink is captured before any callback can fire, so WithSink can
            // restore it on library threads.
            _logSink = ArkLog.Current;
            _pRedis = await ConnectOneAsync("P-Redis", _broker.RedisURL).ConfigureAwait(false);
            try
            {
                _cRedis = await ConnectOneAsync("C-Redis", _broker.CRedisURL).ConfigureAwait(false);
            }
            catch
            {
                // If C fails, P is closed so a failed connect never leaves a half-open stream.
                CloseQuietly(_pRedis);
                _pRedis = null;
                throw;
            }
            SubscribePrices();
            SubscribePublicClientsReflection();
        }

        private async Task<ConnectionMultiplexer> ConnectOneAsync(string name, string endpoint)
        {
            ConnectionMultiplexer conn;
            try
            {
                conn = await ConnectionMultiplexer.ConnectAsync(BuildOptions(endpoint, _broker.RedisPW), null).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                throw new Exception($"ARK {name} ({endpoint}) connection error: {e.Message}", e);
            }
            // With AbortOnConnectFail false, ConnectAsync can return a multiplexer that is not
            // connected, so that case is checked and closed here.
            if (!conn.IsConnected)
            {
                CloseQuietly(conn);
                throw new Exception($"ARK {name} ({endpoint}) is not connected");
            }
            conn.ConnectionFailed += (_, e) => WithSink(() => ArkLog.Warn($"{name} connection lost ({e.ConnectionType}): {e.FailureType}"));
            conn.ConnectionRestored += (_, e) => WithSink(() => ArkLog.Info($"{name} connection restored ({e.ConnectionType})"));
            ArkLog.Info(name + " connected (" + endpoint + ")");
            return conn;
        }

        private void SubscribePrices()
        {
            _pRedis.GetSubscriber().Subscribe(RedisChannel.Literal(PricesChannel)).OnMessage(m => WithSink(() => HandlePrices(m.Message)));
            ArkLog.Info("Subscribed P-Redis " + PricesChannel);
        }

        private void SubscribePublicClientsReflection()
        {
            _cRedis.GetSubscriber().Subscribe(RedisChannel.Literal(PublicClientsChannel)).OnMessage(m => WithSink(() => HandlePublicReflection(m.Message)));
            ArkLog.Info("Subscribed C-Redis " + PublicClientsChannel);
        }

        /// <summary>
        /// Subscribe to the session-owned private reflection channel. Resubscribing for the same
        /// user reuses the existing queue instead of leaking a duplicate Subscribe.
        /// </summary>
        internal void SubscribePrivateClientsReflection(long userId)
        {
            if (_stopped || _cRedis == null)
                return;
            var subscriber = _cRedis.GetSubscriber();
            lock (_gate)
            {
                // The new user id is stored before the check; the early return needs an existing
                // queue, so a first call with the same id still subscribes.
                if (Interlocked.Exchange(ref _privateUserId, userId) == userId && _privateQueue != null)
                    return;
                if (_privateQueue != null)
                {
                    // The old queue is dropped even if unsubscribe fails, so the old user's
                    // messages stop reaching this session.
                    try { _privateQueue.Unsubscribe(); } catch { /* connection going down */ }
                    _privateQueue = null;
                }
                _privateQueue = subscriber.Subscribe(RedisChannel.Literal(PrivateChannel(userId)));
                _privateQueue.OnMessage(m => WithSink(() => HandlePrivateReflection(m.Message)));
            }
            ArkLog.Info("Subscribed C-Redis " + PrivateChannel(userId));
        }

        private void WithSink(Action a)
        {
            // ArkLog.Current looks thread- or context-bound, so each callback sets it before
            // logging.
            if (_logSink != null && ArkLog.Current != _logSink)
                ArkLog.Current = _logSink;
            a();
        }

        private void HandlePrices(RedisValue message)
        {
            try
            {
                var quotes = ParsePrices(message);
                // A null or unparsable batch is not raised; exceptions from handlers land in the
                // warning below and never reach the redis thread.
                if (quotes != null) OnQuoteUpdate?.Invoke(this, quotes);
            }
            catch (Exception e) { ArkLog.Warn("Price message ignored: " + e.Message); }
        }

        private void HandlePublicReflection(RedisValue message)
        {
            try
            {
                if (_stopped || !TryParseReflection(message, out var r))
                    return;
                OnPublicReflection?.Invoke(this, r);
            }
            catch (Exception e) { ArkLog.Warn("Public reflection ignored: " + e.Message); }
        }

        private void HandlePrivateReflection(RedisValue message)
        {
            try
            {
                if (_stopped || !TryParseReflection(message, out var r))
                    return;
                OnPrivateReflection?.Invoke(this, r);
            }
            catch (Exception e) { ArkLog.Warn("Private reflection ignored: " + e.Message); }
        }

        /// <summary>Parses a price message body as a Quote array.</summary>
        internal static Quote[] ParsePrices(string message)
        {
            return ArkJson.Deserialize<Quote[]>(message);
        }

        /// <summary>FUNCTION_TOKEN + AFFECTED_ID envelope; false on malformed input.</summary>
        internal static bool TryParseReflection(string message, out ArkReflection reflection)
        {
            reflection = default;
            if (string.IsNullOrWhiteSpace(message))
                return false;
            try
            {
                var obj = ArkJson.ParseObject(message);
                if (!ArkFormat.TryParseInt(obj["FUNCTION_TOKEN"]?.ToString(), out var token))
                    return false;
                // A missing or invalid AFFECTED_ID leaves 0; only FUNCTION_TOKEN is required.
                ArkFormat.TryParseLong(obj["AFFECTED_ID"]?.ToString(), out var affectedId);
                reflection = new ArkReflection(token, affectedId, obj["data"]);
                return true;
            }
            catch { return false; }
        }

        /// <summary>Stop: unsubscribe, close both redis connections.</summary>
        internal void Stop()
        {
            // Stop runs at most once per instance; Dispose goes through here.
            if (_stopped) return;
            _stopped = true;
            // The session that owns this stream is over: its callbacks must not run again.
            OnQuoteUpdate = null;
            OnPrivateReflection = null;
            OnPublicReflection = null;
            foreach (var mux in new[] { _pRedis, _cRedis })
            {
                if (mux == null) continue;
                try { mux.GetSubscriber().UnsubscribeAll(); } catch { /* connection going down */ }
                CloseQuietly(mux);
            }
            _pRedis = null;
            _cRedis = null;
            ArkLog.Info("Redis stopped");
        }

        /// <summary>
        /// Close a multiplexer without waiting for pending commands, then dispose it,
        /// ignoring errors.
        /// </summary>
        private static void CloseQuietly(ConnectionMultiplexer mux)
        {
            if (mux == null) return;
            try { mux.Close(false); } catch { /* already closed */ }
            try { mux.Dispose(); } catch { /* already disposed */ }
        }

        void IDisposable.Dispose() => Stop();

    }
}
