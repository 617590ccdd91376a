using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELRORO.Ark
{
    // ARK platform session: login, Redis stream, account selection, snapshot and order events.
    internal class ArkTraderApi : IDisposable
    {
        internal static readonly TimeSpan StartupTimeout = TimeSpan.FromMinutes(2);

        private readonly string _username;
        private readonly string _password;
        private readonly string _brokerCompanyName;
        private readonly HttpClient _httpClient;
        private BrokerModel _broker;
        private ArkRedisStream _redis;
        private ArkStartupSequence _startup;
        private volatile bool _stopped;
        private int _connectCalled;
        private ArkRefresh _refreshPending;
        private bool _refreshRunning;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        internal ArkAccountState Account { get; } = new ArkAccountState();
        internal ArkSymbolProvider Symbols { get; } = new ArkSymbolProvider();
        internal TimeSpan OrderHitGrace { get; set; } = TimeSpan.FromSeconds(3);
        internal TimeSpan OrderConfirmationTimeout { get; set; } = ArkTradeData.DefaultConfirmationTimeout;
        internal TimeSpan OrderRestTimeout { get; set; } = ArkTradeData.DefaultRestTimeout;
        private readonly ConcurrentDictionary<long, DateTime> _hitOrdersReported =
            new ConcurrentDictionary<long, DateTime>();

        // Testability seam: the test subclass supplies an in-memory Redis stream instead of TCP+WS.
        internal Func<BrokerModel, CancellationToken, Task<ArkRedisStream>> RedisFactory { get; set; } =
            async (b, ct) =>
            {
                ArkRedisStream r = new ArkRedisStream(b);
                await r.ConnectAsync().ConfigureAwait(false);
                return r;
            };

        private readonly object _refreshGate = new object();

        internal ArkTraderApi(string username, string password, string brokerName,
            string apiDevice = null, string apiVersion = null, string apiMacAddress = null,
            HttpClient httpClient = null)
        {
            _username = username;
            _password = password;
            _brokerCompanyName = brokerName;
            _httpClient = httpClient;
            DeviceType = ArkDeviceIdentity.Resolve(apiDevice, apiVersion, apiMacAddress, brokerName, username);
        }

        internal string DeviceType { get; }
        internal ArkSession Session { get; private set; }
        internal ArkMarketData MD { get; private set; }
        internal ArkTradeData TD { get; private set; }
        internal ArkRedisStream Redis { get { return _redis; } }
        internal ArkAccountBook Book { get; private set; }
        internal ArkServerClock ServerClock { get; private set; }
        internal ArkWorkingOrders Orders { get; private set; }
        internal IReadOnlyCollection<string> StartupCalls
        {
            get { return _startup?.CallLog.ToArray() ?? Array.Empty<string>(); }
        }

        // Fired when the account is gone and no login is pending (relogin failed or was disabled);
        // the facade turns this into TCTrader's DisconnectionReason/Disconnected path.
        internal event Action<string> SessionLost;

        // Orders placed from another session/device: a fill not matching any pending
        // order this instance placed — hedge/PnL events carrying a positionId, or a fill whose order
        // carried our Comment but isn't tracked here.
        internal event Action<ArkFill, ArkPendingOrder> ExternalFill;

        // Server-side execution confirmed for an order placed through this instance.
        internal event Action<ArkOrderHit> OrderHit;

        // The dealer rejected/failed an order this instance placed.
        internal event Action<ArkPendingOrder> DealerRejected;

        // Testability seam: the listener-platform host list; null uses the live HttpHost endpoint.
        internal Func<CancellationToken, Task<List<BrokerModel>>> BrokerSource { get; set; }

        // Login → Redis → account selection → snapshot.
        internal async Task ConnectAsync(CancellationToken ct = default(CancellationToken))
        {
            // Guards a second ConnectAsync even from a racing thread: Exchange returns the prior
            // value, so only the first caller sees 0 and proceeds. Stop cancels _cts for good, so
            // a reused instance could never connect again.
            if (Interlocked.Exchange(ref _connectCalled, 1) == 1)
                throw new InvalidOperationException("ArkTraderApi is single-use; create a new instance to reconnect");
            // The linked token ends the connect on either the caller's cancellation or Stop; it is
            // disposed when the connect ends, so later background work uses _cts.Token directly.
            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token))
            {
                // The broker came from the listener platform; without BrokerSource, LoadBrokers reads
                // the list from its HttpHost endpoint.
                List<BrokerModel> brokers = BrokerSource != null
                    ? await BrokerSource(linked.Token).ConfigureAwait(false)
                    : await LoadBrokers.LoadAsync(null, linked.Token).ConfigureAwait(false);
                // CompanyName must match exactly and case-sensitively; with duplicate names the
                // first in the list wins.
                _broker = brokers.FirstOrDefault(b => b.CompanyName == _brokerCompanyName)
                    ?? throw new Exception("ARK broker '" + _brokerCompanyName + "' not found");
                ArkLog.Info($"Broker {_broker.CompanyName}: IsSecure={_broker.IsSecure}");

                Session = new ArkSession(_broker, _username, _password, DeviceType, _httpClient);
                // The message is scrubbed of the password before it reaches an exception text that
                // may be logged or shown.
                if (!await Session.LoginAsync(linked.Token).ConfigureAwait(false))
                    throw new Exception("ARK login failed: " + ArkLog.Scrub(Session.LastLoginMessage, _password));

                // A null RedisFactory leaves _redis null; Wire and SelectAccountAsync then skip
                // the stream subscriptions instead of failing.
                _redis = RedisFactory != null ? await RedisFactory(_broker, linked.Token).ConfigureAwait(false) : null;
                // Wire must run before the startup sequence: RunStartupAsync uses _startup, Book
                // and MD, which Wire creates.
                Wire(_redis);
                await RunStartupAsync(linked.Token).ConfigureAwait(false);

                // Relogin events: re-fetch the whole startup snapshot;
                // a lost session surfaces through SessionLost.
                Session.Relogged += OnRelogged;
                Session.SessionLost += OnSessionLost;
                Session.StartHeartbeat();
                ArkLog.Info("ARK session ready");
            }
        }

        // Builds the per-session subsystems against an open Redis stream. Production reaches this
        // through ConnectAsync's RedisFactory; tests call it directly with an in-memory duplex pipe.
        internal void Wire(ArkRedisStream redis)
        {
            // Session must already be logged in or attached: Session.UserId and Session.Info are
            // read here and in the lambdas below.
            ServerClock = new ArkServerClock(ArkServerClock.ParseGmtOffset(Session.Info?.ServerGmtOffset));
            MD = new ArkMarketData(redis, Symbols);
            // AmountScale falls back to 2 when the login info is missing; SelectAccountAsync later
            // takes the server value when one is present.
            Book = new ArkAccountBook(Symbols, MD.Prices) { UserId = Session.UserId, AmountScale = Session.Info?.AmountScale ?? 2 };
            ArkOrderProvider orderProvider = new ArkOrderProvider(Session, MD, Symbols);
            TD = new ArkTradeData(redis, orderProvider, Symbols, () => Session?.UserId ?? 0,
                () => Account.Get("amountUnit"), () => Book.OpenTicketAmounts(), ServerClock)
            {
                ConfirmationTimeout = OrderConfirmationTimeout, RestTimeout = OrderRestTimeout
            };
            // Book is assigned after construction because ArkTradeData only needs it once events
            // start flowing.
            TD.Book = Book;
            TD.Correlator.UnmatchedFill += f => RaiseExternal(f, null);
            TD.Correlator.LateFill += (o, f) => RaiseExternal(f, o);
            TD.DealerRejected += o => Safe(() => DealerRejected?.Invoke(o), "DealerRejected");
            Orders = new ArkWorkingOrders(() => Session, Symbols, Book, () => Account.Get("amountUnit"),
                () => ServerClock);
            Book.PendingHandled += TD.OnDealerPendingHandled;
            Book.OrderHit += OnOrderHit;
            // Policy fetches go to the thread pool so the Redis reader thread that raised the
            // event never waits on HTTP.
            Book.GenericPolicyRefreshRequested += id => Task.Run(() => RefetchGenericPolicyAsync(id));
            Book.SpaceStationSettingChanged += OnSpaceStationSetting;
            Book.RefreshRequested += RequestRefresh;
            Book.SpreadsChanged += _ => MD.SetSpreadPolicy(Book.CurrencyPolicy);
            Book.ReselectRequested += (cp, gp) => Task.Run(() => ReselectAsync(cp, gp));
            if (redis != null)
            {
                redis.OnPrivateReflection += OnSessionReflection;
                redis.OnPrivateReflection += OnAccountReflection;
                redis.OnPrivateReflection += OnOrdersReflection;
                redis.OnPublicReflection += OnPublicAccountReflection;
            }
            // Created last so that its delegates capture the Symbols and Book instances that were
            // just wired.
            _startup = new ArkStartupSequence(Session, Account, Book)
            {
                CurrenciesLoaded = data => Symbols.Load(data),
                SymbolExists = id => Symbols.TryGet(id, out Currency _),
                RefreshAgain = RequestRefresh
            };
        }

        // Fully event-driven, no polling: each reflection updates only its own model.
        private void OnAccountReflection(object sender, ArkReflection r)
        {
            if (!_stopped) Book?.OnReflection(r);
        }

        // Account-level sub-channel events touch only server status — they
        // never replace balances/PnL, which come solely from the user channel.
        private void OnPublicAccountReflection(object sender, ArkReflection r)
        {
            if (!_stopped) Book?.OnPublicReflection(r);
        }

        private void OnOrdersReflection(object sender, ArkReflection r)
        {
            if (!_stopped) Orders?.OnPrivateReflection(sender, r);
        }

        // A fill caused by a server-side order hit is recorded so the delayed OrderHit for that
        // order is suppressed. Entries leave after 10 min.
        internal void RaiseExternal(ArkFill fill, ArkPendingOrder order)
        {
            // Only fills that carry a ReasonOrderId are recorded; that is the id a delayed
            // OrderHit is checked against.
            if (fill.ReasonOrderId > 0)
            {
                _hitOrdersReported[fill.ReasonOrderId] = DateTime.UtcNow;
                // Expired entries are swept on each recorded fill, so the map stays bounded
                // without a timer. With no new such fills, old entries simply stay.
                foreach (long k in _hitOrdersReported.Where(kv => DateTime.UtcNow - kv.Value > TimeSpan.FromMinutes(10))
                    .Select(kv => kv.Key).ToList())
                    _hitOrdersReported.TryRemove(k, out _);
            }
            Safe(() => ExternalFill?.Invoke(fill, order), "ExternalFill");
        }

        // A hit is raised after the grace window unless a fill already reported its order.
        internal void OnOrderHit(ArkOrderHit hit)
        {
            if (_stopped) return;
            // Runs off the caller's thread so the grace delay never blocks the Redis reader.
            Task.Run(async () =>
            {
                try
                {
                    // A fill that has already arrived skips the wait. Otherwise a fill has
                    // OrderHitGrace (3 s by default) to arrive and suppress the hit.
                    if (!_hitOrdersReported.ContainsKey(hit.OrderId))
                        await Task.Delay(OrderHitGrace, _cts.Token).ConfigureAwait(false);
                    if (_hitOrdersReported.ContainsKey(hit.OrderId))
                    {
                        ArkLog.Info($"{hit} already reported with its execution");
                        return;
                    }
                    Safe(() => OrderHit?.Invoke(hit), "OrderHit");
                }
                catch (OperationCanceledException) { }
            });
        }

        // Generic policy broadcasts carry only a policy id: fetch the policy detail
        // and hand it to the book. A plain-REST failure is logged and the last policy kept.
        private async Task RefetchGenericPolicyAsync(long policyId)
        {
            try
            {
                ArkApiResponse resp = await Session.Rest.GetAsync("admin", "dealer/policy/1/" + policyId, _cts.Token)
                    .ConfigureAwait(false);
                // The "is" pattern gives d only for an object payload; arrays and nulls are
                // treated as failure.
                if (resp.Failed || !resp.Success || !(resp.Data is Newtonsoft.Json.Linq.JObject d))
                {
                    // Swallowed read failure — the stale copy is kept, but a missed generic
                    // policy update is account-wide, so log it.
                    ArkLog.Warn($"Generic policy {policyId} re-read failed: {resp}");
                    return;
                }
                Book.OnGenericPolicyUpdate(policyId, d);
            }
            catch (Exception e) { if (!_stopped) ArkLog.Warn($"Generic policy {policyId} re-read failed: {e.Message}"); }
        }

        // AmountScale rides the setting broadcast; block wire totals use it.
        private void OnSpaceStationSetting(string key, string value)
        {
            // The key is compared case-insensitively. A value that does not parse, or missing
            // login info, leaves the scale unchanged.
            if (string.Equals(key, "amountscalevalue", StringComparison.OrdinalIgnoreCase)
                && ArkFormat.TryParseInt(value, out int scale) && Session?.Info != null)
                Session.Info.AmountScale = scale;
        }

        // Account-channel subscriber callbacks run on the Redis reader thread.
        private static void Safe(Action a, string what)
        {
            // Handler exceptions are logged and swallowed so that a faulty subscriber cannot end
            // the reader thread or the startup flow.
            try { a(); }
            catch (Exception e) { ArkLog.Error(what + " handler failed: " + e.Message); }
        }

        private async Task RunStartupAsync(CancellationToken ct)
        {
            // Whole-snapshot deadline: a hung HTTP step would otherwise stall ConnectAsync
            // with no terminal event. Abandons waiting, not the request's CancellationToken.
            try
            {
                // WaitAsync stops only the waiting after StartupTimeout (2 min); the startup task
                // itself runs on until ct or Stop cancels it.
                await _startup.RunAsync(SelectAccountAsync, ct).WaitAsync(StartupTimeout, ct).ConfigureAwait(false);
            }
            catch (TimeoutException) { throw new TimeoutException("ARK startup sequence timed out"); }
            // A snapshot that loads no symbols is a failed connect, even though every step
            // reported success.
            if (Symbols.AvailableSymbolsByName.Count == 0)
                throw new Exception("ARK returned no tradable symbols");
        }

        // Bind the user channel (narrow only), seed the book.
        internal Task SelectAccountAsync(ArkAccountSelection selection)
        {
            // The private channel is subscribed to before the book is seeded, so reflections for
            // the new user are not missed during the swap.
            _redis?.SubscribePrivateClientsReflection(selection.UserId);
            Book.UserId = selection.UserId;
            Book.User = selection.User;
            Book.GenericPolicy = selection.GenericPolicy;
            Book.CurrencyPolicy = selection.CurrencyPolicy;
            Book.RefScriptFromPnL = selection.RefScriptFromPnL;
            // A missing login info keeps the book's current scale instead of resetting it.
            Book.AmountScale = Session.Info?.AmountScale ?? Book.AmountScale;
            Book.CalculateHoldingMarginLive = selection.CalculateHoldingMarginLive;
            // The spread source: effective bound/cash spreads derive from the
            // active currency policy, not the (often zeroed) symbol ctrl.
            MD.SetSpreadPolicy(selection.CurrencyPolicy);
            ArkLog.Info($"Account {selection.UserId} selected: currencyPolicy={selection.CurrencyPolicy?.PolicyId} ({selection.CurrencyPolicy?.Props.Count ?? 0} currencies) genericPolicy={selection.GenericPolicy?.PolicyId} hedge={selection.GenericPolicy?.HedgeCalculation}");
            return Task.CompletedTask;
        }

        // One account refresh at a time: concurrent triggers do NOT run
        // in parallel — they coalesce into the widest pending scope and one follow-up refresh.
        internal void RequestRefresh(ArkRefresh scope)
        {
            // Requests made before Wire, or after Stop, are dropped. None is a no-op.
            if (scope == ArkRefresh.None || _stopped || _startup == null) return;
            lock (_refreshGate)
            {
                // Assumes ArkRefresh values are ordered so that larger means a wider scope; the
                // widest pending request wins.
                if (scope > _refreshPending) _refreshPending = scope;
                // A running loop will pick up the newly stored scope on its next pass, so no
                // second worker starts.
                if (_refreshRunning) return;
                _refreshRunning = true;
            }
            Task.Run(async () =>
            {
                for (; ; )
                {
                    ArkRefresh next;
                    lock (_refreshGate)
                    {
                        // Taking and clearing the pending scope under the lock means a request
                        // that arrives during the await triggers exactly one more pass.
                        next = _refreshPending;
                        _refreshPending = ArkRefresh.None;
                        // _refreshRunning is reset inside the same lock that checks for pending
                        // work, so a request can never be stranded with no worker running.
                        if (next == ArkRefresh.None || _stopped) { _refreshRunning = false; break; }  // don't refresh a stopped book
                    }
                    try { ArkLog.Info($"Account refresh ({next})"); await _startup.RefreshAccountAsync(Session.UserId, next, _cts.Token).ConfigureAwait(false); }
                    catch (Exception e) { if (!_stopped) ArkLog.Warn($"Account refresh ({next}) failed: {e.Message}"); }
                }
            });
        }

        // A policy-update broadcast carrying only the id: fetch the policy
        // detail by its tab and re-run selection logic with the account's userId.
        private async Task ReselectAsync(long? currencyPolicyId, long? genericPolicyId)
        {
            try
            {
                ArkRestClient rest = Session.Rest;
                ArkCurrencyPolicy cp = Book.CurrencyPolicy;
                ArkGenericPolicy gp = Book.GenericPolicy;
                // A policy is re-fetched only when its id differs from the one in use. On a failed
                // read the current policy is kept.
                if (currencyPolicyId.HasValue && currencyPolicyId > 0 && currencyPolicyId != cp?.PolicyId)
                {
                    ArkApiResponse cr = await rest.GetAsync("admin",
                        "currency/policy/" + currencyPolicyId + "/1", _cts.Token).ConfigureAwait(false);
                    if (!cr.Failed && cr.Success) cp = ArkCurrencyPolicy.FromDetails(
                        currencyPolicyId.Value, cr.Data, id => Symbols.TryGet(id, out Currency _));
                }
                if (genericPolicyId.HasValue && genericPolicyId > 0 && genericPolicyId != gp?.PolicyId)
                {
                    ArkApiResponse gr = await rest.GetAsync("admin",
                        "dealer/policy/1/" + genericPolicyId, _cts.Token).ConfigureAwait(false);
                    if (!gr.Failed && gr.Success) gp = ArkGenericPolicy.Parse(genericPolicyId.Value, gr.Data);
                }
                // Keeps the user, reference-script and margin flags from the book; only the two
                // policies can change.
                await SelectAccountAsync(new ArkAccountSelection
                {
                    UserId = Session.UserId, User = Book.User, CurrencyPolicy = cp, GenericPolicy = gp,
                    RefScriptFromPnL = Book.RefScriptFromPnL,
                    CalculateHoldingMarginLive = Book.CalculateHoldingMarginLive
                }).ConfigureAwait(false);
                // Cross-account displays share the now-swapped shared policies — recompute them.
                RequestRefresh(ArkRefresh.Financials);
            }
            catch (Exception e) { if (!_stopped) ArkLog.Warn("Account re-selection failed: " + e.Message); }
        }

        // Own-session redis-subscription reflections for our user only.
        // Token 7 (Login_Client_Office) is judged after any in-flight login, unless the account
        // is multi-session. Tokens 14 and 16 end this session unless they carry another redisKey.
        // 9 from our user is only an "update" for the total live-user count.
        internal void OnSessionReflection(object sender, ArkReflection r)
        {
            if (_stopped || Session == null) return;
            // Reflections for other users on the shared channel are ignored.
            long ours = Session.UserId;
            if (r.AffectedId != ours) return;
            switch (r.Token)
            {
                case ArkReflectionTokens.LoginClientOffice:
                    if (Session.Info?.IsMultiSession == true) return;  // multi-session counts aren't ours to judge
                    // Judging has to wait for any in-flight login, so it runs off the reader
                    // thread.
                    Task.Run(() => JudgeLoginReflectionAsync(r));
                    break;
                case ArkReflectionTokens.DisconnectClientOffice:
                case ArkReflectionTokens.DisconnectInsideClientOffice:
                    {
                        // Only payload-less reflections or those carrying our own redisKey end this session.
                        string rk = r.Data?["redisKey"]?.Type == JTokenType.String
                            ? r.Data["redisKey"].ToString() : null;
                        if (string.IsNullOrEmpty(rk) || rk == Session.RedisKey)
                            Task.Run(() => Session.MarkExpired("ARK server disconnected this session"));
                        break;
                    }
                case ArkReflectionTokens.LogoutClientOffice:
                    ArkLog.Info("Logout_Client_Office reflection for our user (live-users update only)");
                    break;
            }
        }

        // Serialized behind an in-flight login attempt: a login reflection carrying a foreign
        // redisKey — or none, outside the own-login grace window — means the account logged in
        // from another session.
        internal async Task JudgeLoginReflectionAsync(ArkReflection r)
        {
            try
            {
                // Waits until no login is in progress, so a reflection caused by our own relogin
                // is compared with the new RedisKey rather than the old one.
                await Session.WaitForLoginIdleAsync(_cts.Token).ConfigureAwait(false);
                if (_stopped) return;
                string rk = r.Data?["redisKey"]?.Type == JTokenType.String
                    ? r.Data["redisKey"].ToString() : null;
                if (!string.IsNullOrEmpty(rk))
                {
                    if (rk == Session.RedisKey) return;  // our own session's login confirmation
                }
                else if (DateTime.UtcNow - Session.LastLoginUtc < OwnLoginGrace)
                    // Defensive: a reflection without redisKey right after our own login belongs
                    // to our key.
                { ArkLog.Warn("Login_Client_Office without redisKey right after our own login; treating it as ours"); return; }
                // Any other case is treated as a login from another session.
                Session.MarkExpired("Session has expired: the account logged in from another session");
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { ArkLog.Error("Login reflection handling failed: " + e.Message); }
        }

        // While fresh from our own successful login, a login reflection without a redisKey is
        // taken as our own.
        internal static readonly TimeSpan OwnLoginGrace = TimeSpan.FromSeconds(15);

        // The account is gone: release any pending order waits with the session's own reason and
        // end the session explicitly for the facade.
        private void OnSessionLost(ArkSession session, string reason)
        {
            if (_stopped) return;
            // Pending order waits are failed before subscribers are told, so callers see the
            // session's reason and not a timeout.
            TD?.FailPending(reason);  // release any WaitFor* with the session's own reason
            try { SessionLost?.Invoke(reason); }
            catch (Exception e) { ArkLog.Error("SessionLost handler failed: " + e.Message); }
        }

        // Relogin is orchestrated by ArkSession — ArkTraderApi only reacts: afterwards the userId
        // may have changed, so re-run the startup snapshot; on failure the session is expired.
        private void OnRelogged(ArkSession session, long previousUserId)
        {
            if (_stopped) return;
            Task.Run(async () =>
            {
                try
                {
                    // The full startup snapshot is re-run because the userId can change on
                    // relogin; SelectAccountAsync then re-binds the private channel.
                    await _startup.RunAsync(SelectAccountAsync, _cts.Token).ConfigureAwait(false);
                    ArkLog.Info($"Relogin refresh done (userId {previousUserId} -> {session.UserId})");
                }
                catch (Exception e)
                {
                    if (_stopped) return;
                    ArkLog.Error("Relogin refresh failed: " + e.Message);
                    // A failed refresh expires the session, which leads to SessionLost. The cause
                    // is skipped when it comes from Stop cancelling.
                    session.MarkExpired("ARK relogin refresh failed: " + e.Message);
                }
            });
        }

        // Internal test hooks — exercise the real subscribe/startup paths without any network transport.
        internal void AttachSession(ArkSession session) { Session = session; }
        internal Task RunStartupForTestAsync()
        {
            return _startup.RunAsync(SelectAccountAsync, _cts.Token);
        }

        internal List<string> GetSymbols()
        {
            return Symbols.AvailableSymbolsByName.Keys.ToList();
        }

        // Idempotent: GUI-stop dispose can race AlgoManager's own disposal.
        internal void Stop()
        {
            // _stopped is volatile, but the check and set are not atomic; two racing callers can
            // both go on, and the steps below must tolerate running twice.
            if (_stopped) return;
            _stopped = true;
            // Cancel in-flight order round-trips so TD.Stop() can't strand a wait timeout.
            try { _cts.Cancel(); } catch { }
            if (Session != null)
            {
                Session.Relogged -= OnRelogged;
                Session.SessionLost -= OnSessionLost;
                // Handlers are detached before Session.Dispose, so a relogin or loss raised during
                // disposal does not come back in here.
                Session.Dispose();
            }
            if (_redis != null)
            {
                _redis.OnPrivateReflection -= OnSessionReflection;
                _redis.OnPrivateReflection -= OnAccountReflection;
                _redis.OnPrivateReflection -= OnOrdersReflection;
                _redis.OnPublicReflection -= OnPublicAccountReflection;
            }
            ExternalFill = null;  // unsubscribe the facade handlers so a live late fill can't fire
            OrderHit = null;      // into a disposing owner
            DealerRejected = null;
            // Detach the relisted-order refresh before the account drops its subscribers.
            Orders?.Stop(); TD?.Stop(); MD?.Stop(); _redis?.Stop();
            // Cleared last so that anything raised during the stop steps above can still reach the
            // facade.
            SessionLost = null;  // drop subscribers so no terminal callback fires after disposal
            ArkLog.Info("ARK session stopped");
        }

        void IDisposable.Dispose() { Stop(); }
    }

}
