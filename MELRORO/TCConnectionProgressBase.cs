using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MELRORO
{
    /// <summary>
    /// Base class for TC adapters that provides standardized connection progress tracking.
    /// Adds progress status properties and timing tracking on top of TCOrdersBase.
    /// </summary>
    public abstract class TCConnectionProgressBase : TCOrdersBase
    {
        /// <summary>
        /// Null means "use the resolver, or subscribe to all", which is different from an empty
        /// list, meaning "subscribe to none".
        /// </summary>
        private List<string> _symbolsToSubscribe;
        /// <summary>Order-book (Level II) subscriptions applied on start after the quote subscriptions.</summary>
        private List<string> _orderBooksToSubscribe;
        /// <summary>
        /// <c>true</c> after <see cref="Stop"/> so socket EOF / close does not try native auto-reconnect.
        /// </summary>
        private volatile bool _userStopRequested;

        /// <summary>
        /// Re-entrancy guard: when &gt; 0, native auto-reconnect is skipped because *we* initiated
        /// the disconnect. Incremented/decremented via <see cref="DisconnectAsyncSuppressNativeReconnect"/>.
        /// </summary>
        private int _suppressNativeAutoReconnectOps;

        public TCOrdersBaseSettings Settings { get; }


        // Progress timing fields for each step (initialized to NOT_STARTED, timestamps set when steps execute)
        public DateTime TsProgressStatus_STARTING { get; protected set; } = DateTime.MinValue;
        /// <summary>
        /// MinValue marks a step that has not run in the current run, and Zero is the matching
        /// duration.
        /// </summary>
        public DateTime TsProgressStatus_CONNECTED { get; protected set; } = DateTime.MinValue;
        /// <summary>Duration from STARTING to CONNECTED (UTC).</summary>
        public TimeSpan DurationProgressStatus_CONNECTED { get; protected set; } = TimeSpan.Zero;

        public DateTime TsProgressStatus_ACCOUNT_LOADED { get; protected set; } = DateTime.MinValue;
        public TimeSpan DurationProgressStatus_ACCOUNT_LOADED { get; protected set; } = TimeSpan.Zero;

        public DateTime TsProgressStatus_SYMBOLS_LOADED { get; protected set; } = DateTime.MinValue;
        public TimeSpan DurationProgressStatus_SYMBOLS_LOADED { get; protected set; } = TimeSpan.Zero;

        public DateTime TsProgressStatus_TRADES_LOADED { get; protected set; } = DateTime.MinValue;
        public TimeSpan DurationProgressStatus_TRADES_LOADED { get; protected set; } = TimeSpan.Zero;

        public DateTime TsProgressStatus_TRADES_HISTORY_LOADED { get; protected set; } = DateTime.MinValue;
        public TimeSpan DurationProgressStatus_TRADES_HISTORY_LOADED { get; protected set; } = TimeSpan.Zero;

        public DateTime TsProgressStatus_SUBSCRIBED_QUOTES { get; protected set; } = DateTime.MinValue;
        public TimeSpan DurationProgressStatus_SUBSCRIBED_QUOTES { get; protected set; } = TimeSpan.Zero;

        public DateTime TsProgressStatus_READY { get; protected set; } = DateTime.MinValue;
        public TimeSpan DurationProgressStatus_READY { get; protected set; } = TimeSpan.Zero;

        protected TCConnectionProgressBase(TCOrdersBaseSettings settings) : base(settings)
        {
            // The base constructor receives settings before this check runs.
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>
        /// Before the first Start this holds the enum's default value.
        /// </summary>
        public TCConnectionProgressStatus ProgressStatus { get; protected set; }
        public TCConnectionProgressResult ResultProgressStatus_CONNECTED { get; protected set; }
        public TCConnectionProgressResult ResultProgressStatus_ACCOUNT_LOADED { get; protected set; }
        public TCConnectionProgressResult ResultProgressStatus_SYMBOLS_LOADED { get; protected set; }
        public TCConnectionProgressResult ResultProgressStatus_TRADES_LOADED { get; protected set; }
        public TCConnectionProgressResult ResultProgressStatus_TRADES_HISTORY_LOADED { get; protected set; }
        public TCConnectionProgressResult ResultProgressStatus_SUBSCRIBED_QUOTES { get; protected set; }
        public TCConnectionProgressResult ResultProgressStatus_READY { get; protected set; }

        /// <summary>
        /// This is invoked on whichever thread runs the step, usually a thread-pool thread, so
        /// handlers that touch UI must marshal themselves.
        /// </summary>
        public Action<TCConnectionProgressStatus> OnConnectionProgress { get; set; }

        protected void SetProgressStatus(TCConnectionProgressStatus status)
        {
            ProgressStatus = status;
            // The callback runs synchronously on the step's thread before that step's timestamp
            // and result are assigned, so a handler reading them still sees the previous values.
            // An exception from the handler propagates into the step and is treated as that step
            // failing.
            OnConnectionProgress?.Invoke(status);
        }

        /// <summary>
        /// When <c>symbolsToSubscribe</c> is null in <c>StartProgressSubscribeQuotes</c>,
        /// returns the symbol keys to subscribe to instead.
        /// </summary>
        public Func<List<string>> ResolveSubscribeSymbolKeysWhenNoSavedList { get; set; }

        /// <summary>Set when <see cref="Stop"/> begins; cleared at the start of each <see cref="StartTask"/> run.</summary>
        protected bool IsUserStopRequested => _userStopRequested;

        /// <summary>Auto-reconnect is only applied while the adapter is fully connected and not stopping.</summary>
        protected bool CanAttemptNativeTransportReconnect =>
            Settings.AutoReconnectEnabled
            && !_userStopRequested
            && Volatile.Read(ref _suppressNativeAutoReconnectOps) == 0
            && ProgressStatus == TCConnectionProgressStatus.READY;

        /// <summary>
        /// Disconnects while suppressing native auto-reconnect
        /// (deliberate <c>DisconnectAsync</c>, e.g. during validation).
        /// </summary>
        protected void DisconnectAsyncSuppressNativeReconnect()
        {
            // The counter goes up before the disconnect so that any transport close handler fired
            // during it sees a nonzero value and skips native auto-reconnect. Interlocked is used
            // because Stop, validation and socket callbacks can run on different threads.
            Interlocked.Increment(ref _suppressNativeAutoReconnectOps);
            try
            {
                DisconnectAsync();
            }
            finally
            {
                // The decrement is in finally so a throwing disconnect cannot leave auto-reconnect
                // suppressed. A count rather than a flag lets overlapping suppressed disconnects
                // nest, with reconnect allowed again only when the last one finishes.
                Interlocked.Decrement(ref _suppressNativeAutoReconnectOps);
            }
        }

        #region Start and Stop Functions

        public void Start()
        {
            Start(null);
        }

        /// <summary>
        /// Starts the connection progress procedure.
        /// Steps: Connect → Load Account → Load Symbols → Load Trades → Load Trades History → Subscribe Quotes → Ready
        /// </summary>
        /// <param name="symbolsToSubscribe">List of symbol keys to subscribe to. If null, the resolver or a subscribe-all is used.</param>
        public void Start(List<string> symbolsToSubscribe)
        {
            Start(symbolsToSubscribe, null);
        }

        /// <summary>
        /// Starts the connection progress procedure.
        /// Steps: Connect → Load Account → Load Symbols → Load Trades → Load Trades History → Subscribe Quotes → Subscribe order books → Ready
        /// </summary>
        public void Start(List<string> symbolsToSubscribe, List<string> orderBooksToSubscribe)
        {
            // The lists are saved in fields and read later on the pool thread. Calling Start again
            // before the earlier run reaches the subscribe steps replaces the lists that run will
            // use.
            _symbolsToSubscribe = symbolsToSubscribe;
            _orderBooksToSubscribe = orderBooksToSubscribe;
            // This is fire-and-forget: Start returns before any step has run. Callers learn the
            // outcome only through ProgressStatus, the per-step results and OnConnectionProgress.
            // StartTask catches its own exceptions, so nothing escapes the discarded task.
            _ = Task.Run(() => StartTask());
        }

        /// <summary>
        /// Internal async task that runs the connection progress procedure with proper exception handling.
        /// </summary>
        private async Task StartTask()
        {
            // This is cleared at the start of every run so that an earlier Stop does not keep
            // native auto-reconnect disabled after a restart.
            _userStopRequested = false;
            try
            {
                // The reset must come first. Each step's duration is measured from the previous
                // step's timestamp, so stale values from an earlier run would give wrong
                // durations.
                PrepareConnectionProgressStart();

                // Step 1: Connect
                StartProgressConnection();

                // Step 2: Load Account Info
                StartProgressAccountInfo();

                // Step 3: Load Symbol Info
                await StartProgressSymbolInfoAsync();

                // Step 4: Load Trades
                StartProgressTrades();

                // Step 5: Load Trades History
                StartProgressTradesHistory();

                // Step 6: Subscribe to Quotes
                StartProgressSubscribeQuotes(_symbolsToSubscribe);

                // Step 7: Subscribe Level II order books
                SubscribeOrderBooksOnStart(_orderBooksToSubscribe);

                // Step 8: Ready
                StartProgressReady();
            }
            catch (Exception ex)
            {
                // Reaching this point after a step fails means that step has already set
                // FAILED_TO_START and its own FAILED result before rethrowing. Steps after it keep
                // NOT_STARTED, MinValue and Zero.
                LogError($"Failed to start connection: {ex.Message}", TCLogOrigin.SYS);
                SetProgressStatus(TCConnectionProgressStatus.FAILED_TO_START);
            }
        }

        public void Stop()
        {
            _ = Task.Run(() => StopTask());
        }

        /// <summary>
        /// Internal async task that runs the connection stop procedure with proper exception handling.
        /// </summary>
        private async Task StopTask()
        {
            try
            {
                LogDebug("Stopping connection...", TCLogOrigin.SYS);
                // User "Stop" is intentional: clear resolver and suppress native auto-reconnect until next Start.
                ResolveSubscribeSymbolKeysWhenNoSavedList = null;
                // The flag is set before DisconnectAsync so that close or EOF events raised by
                // this disconnect already see a user stop and do not reconnect.
                _userStopRequested = true;
                DisconnectAsync();
                LogInfo("Connection stopped.", TCLogOrigin.SYS);
                SetProgressStatus(TCConnectionProgressStatus.NOT_STARTED);
            }
            catch (Exception ex)
            {
                LogError($"Failed to stop connection: {ex.Message}", TCLogOrigin.SYS);
                // A failure while stopping is reported with the same FAILED_TO_START status as a
                // failed start.
                SetProgressStatus(TCConnectionProgressStatus.FAILED_TO_START);
            }
        }

        #endregion

        #region Progress Procedures Functions

        private void PrepareConnectionProgressStart()
        {
            LogDebug("Starting the connection progress procedure...", TCLogOrigin.SYS);

            SetProgressStatus(TCConnectionProgressStatus.STARTING);
            // This timestamp is the base for the CONNECTED duration and the total READY duration.
            TsProgressStatus_STARTING = DateTime.UtcNow;

            // Initialize all timing fields to zero/null (NOT_STARTED)
            // Timestamps will be set when steps execute
            TsProgressStatus_CONNECTED = DateTime.MinValue;
            DurationProgressStatus_CONNECTED = TimeSpan.Zero;
            ResultProgressStatus_CONNECTED = TCConnectionProgressResult.NOT_STARTED;

            TsProgressStatus_ACCOUNT_LOADED = DateTime.MinValue;
            DurationProgressStatus_ACCOUNT_LOADED = TimeSpan.Zero;
            ResultProgressStatus_ACCOUNT_LOADED = TCConnectionProgressResult.NOT_STARTED;

            TsProgressStatus_SYMBOLS_LOADED = DateTime.MinValue;
            DurationProgressStatus_SYMBOLS_LOADED = TimeSpan.Zero;
            ResultProgressStatus_SYMBOLS_LOADED = TCConnectionProgressResult.NOT_STARTED;

            TsProgressStatus_TRADES_LOADED = DateTime.MinValue;
            DurationProgressStatus_TRADES_LOADED = TimeSpan.Zero;
            ResultProgressStatus_TRADES_LOADED = TCConnectionProgressResult.NOT_STARTED;

            TsProgressStatus_TRADES_HISTORY_LOADED = DateTime.MinValue;
            DurationProgressStatus_TRADES_HISTORY_LOADED = TimeSpan.Zero;
            ResultProgressStatus_TRADES_HISTORY_LOADED = TCConnectionProgressResult.NOT_STARTED;

            TsProgressStatus_SUBSCRIBED_QUOTES = DateTime.MinValue;
            DurationProgressStatus_SUBSCRIBED_QUOTES = TimeSpan.Zero;
            ResultProgressStatus_SUBSCRIBED_QUOTES = TCConnectionProgressResult.NOT_STARTED;

            TsProgressStatus_READY = DateTime.MinValue;
            DurationProgressStatus_READY = TimeSpan.Zero;
            ResultProgressStatus_READY = TCConnectionProgressResult.NOT_STARTED;
        }

        /// <summary>
        /// Connect step: establish transport connection.
        /// </summary>
        public void StartProgressConnection()
        {
            LogInfo("Starting connection...", TCLogOrigin.SYS);

            try
            {
                ConnectAsync();

                SetProgressStatus(TCConnectionProgressStatus.CONNECTED);
                TsProgressStatus_CONNECTED = DateTime.UtcNow;
                // For example, STARTING at 10:00:00.000 and CONNECTED at 10:00:01.250 give a
                // duration of 1.25 s. The value is recorded on failure too, so it shows how long
                // the attempt took before failing.
                DurationProgressStatus_CONNECTED = TsProgressStatus_CONNECTED - TsProgressStatus_STARTING;
                ResultProgressStatus_CONNECTED = TCConnectionProgressResult.SUCCESS;

                LogInfo("Connection started.", TCLogOrigin.SYS);
            }
            catch (Exception ex)
            {
                SetProgressStatus(TCConnectionProgressStatus.FAILED_TO_START);
                TsProgressStatus_CONNECTED = DateTime.UtcNow;
                DurationProgressStatus_CONNECTED = TsProgressStatus_CONNECTED - TsProgressStatus_STARTING;
                ResultProgressStatus_CONNECTED = TCConnectionProgressResult.FAILED;

                LogError($"Failed to start connection: {ex.Message}", TCLogOrigin.SYS);
                throw;
            }
        }

        /// <summary>
        /// Account load step: load account information from the upstream.
        /// </summary>
        public void StartProgressAccountInfo()
        {
            LogDebug("Loading account info...", TCLogOrigin.SYS);

            if (!EnabledAccountBase)
            {
                SetProgressStatus(TCConnectionProgressStatus.ACCOUNT_LOADED);
                TsProgressStatus_ACCOUNT_LOADED = DateTime.UtcNow;
                // A disabled step still gets a timestamp so that the next step's duration is
                // measured from here rather than from MinValue, which would give a huge span.
                DurationProgressStatus_ACCOUNT_LOADED = TsProgressStatus_ACCOUNT_LOADED - TsProgressStatus_CONNECTED;
                ResultProgressStatus_ACCOUNT_LOADED = TCConnectionProgressResult.DISABLED;
                LogWarn("Account base is not enabled.", TCLogOrigin.SYS);
                return;
            }

            try
            {
                LoadAccountInfoAsync();

                SetProgressStatus(TCConnectionProgressStatus.ACCOUNT_LOADED);
                TsProgressStatus_ACCOUNT_LOADED = DateTime.UtcNow;
                DurationProgressStatus_ACCOUNT_LOADED = TsProgressStatus_ACCOUNT_LOADED - TsProgressStatus_CONNECTED;
                ResultProgressStatus_ACCOUNT_LOADED = TCConnectionProgressResult.SUCCESS;

                LogInfo("Account info loaded.", TCLogOrigin.SYS);
            }
            catch (Exception ex)
            {
                SetProgressStatus(TCConnectionProgressStatus.FAILED_TO_START);
                TsProgressStatus_ACCOUNT_LOADED = DateTime.UtcNow;
                DurationProgressStatus_ACCOUNT_LOADED = TsProgressStatus_ACCOUNT_LOADED - TsProgressStatus_CONNECTED;
                ResultProgressStatus_ACCOUNT_LOADED = TCConnectionProgressResult.FAILED;

                LogError($"Failed to load account info: {ex.Message}", TCLogOrigin.SYS);
                throw;
            }
        }

        /// <summary>
        /// Symbols load step: load symbol metadata from the upstream.
        /// Blocking wrapper for <see cref="StartProgressSymbolInfoAsync"/>.
        /// </summary>
        public void StartProgressSymbolInfo()
        {
            // This blocks the calling thread until the asynchronous load finishes.
            StartProgressSymbolInfoAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Symbols load step: load symbol metadata from the upstream (True Async version).
        /// </summary>
        public async Task StartProgressSymbolInfoAsync()
        {
            LogDebug("Loading symbol info...", TCLogOrigin.SYS);

            if (!EnabledSymbolInfoBase)
            {
                SetProgressStatus(TCConnectionProgressStatus.SYMBOLS_LOADED);
                TsProgressStatus_SYMBOLS_LOADED = DateTime.UtcNow;
                // This is measured from the account step's timestamp, which is always set once
                // that step has run, including when it is disabled.
                DurationProgressStatus_SYMBOLS_LOADED = TsProgressStatus_SYMBOLS_LOADED - TsProgressStatus_ACCOUNT_LOADED;
                ResultProgressStatus_SYMBOLS_LOADED = TCConnectionProgressResult.DISABLED;
                LogWarn("Symbol base is not enabled.", TCLogOrigin.SYS);
                return;
            }

            try
            {
                await LoadSymbolInfoAsync();

                SetProgressStatus(TCConnectionProgressStatus.SYMBOLS_LOADED);
                TsProgressStatus_SYMBOLS_LOADED = DateTime.UtcNow;
                DurationProgressStatus_SYMBOLS_LOADED = TsProgressStatus_SYMBOLS_LOADED - TsProgressStatus_ACCOUNT_LOADED;
                ResultProgressStatus_SYMBOLS_LOADED = TCConnectionProgressResult.SUCCESS;

                LogInfo("Symbols info loaded.", TCLogOrigin.SYS);
            }
            catch (Exception ex)
            {
                SetProgressStatus(TCConnectionProgressStatus.FAILED_TO_START);
                TsProgressStatus_SYMBOLS_LOADED = DateTime.UtcNow;
                DurationProgressStatus_SYMBOLS_LOADED = TsProgressStatus_SYMBOLS_LOADED - TsProgressStatus_ACCOUNT_LOADED;
                ResultProgressStatus_SYMBOLS_LOADED = TCConnectionProgressResult.FAILED;

                LogError($"Failed to load symbol info: {ex.Message}", TCLogOrigin.SYS);
                throw;
            }
        }

        /// <summary>
        /// Trades load step: load open trades from the upstream.
        /// </summary>
        public void StartProgressTrades()
        {
            LogDebug("Loading trades...", TCLogOrigin.SYS);

            if (!EnabledTradesBase)
            {
                SetProgressStatus(TCConnectionProgressStatus.TRADES_LOADED);
                TsProgressStatus_TRADES_LOADED = DateTime.UtcNow;
                // This is measured from the symbols step, whether that step loaded symbols or was
                // disabled.
                DurationProgressStatus_TRADES_LOADED = TsProgressStatus_TRADES_LOADED - TsProgressStatus_SYMBOLS_LOADED;
                ResultProgressStatus_TRADES_LOADED = TCConnectionProgressResult.DISABLED;
                LogWarn("Trades base is not enabled.", TCLogOrigin.SYS);
                return;
            }

            try
            {
                LoadTrades();

                SetProgressStatus(TCConnectionProgressStatus.TRADES_LOADED);
                TsProgressStatus_TRADES_LOADED = DateTime.UtcNow;
                DurationProgressStatus_TRADES_LOADED = TsProgressStatus_TRADES_LOADED - TsProgressStatus_SYMBOLS_LOADED;
                ResultProgressStatus_TRADES_LOADED = TCConnectionProgressResult.SUCCESS;

                LogInfo("Trades loaded.", TCLogOrigin.SYS);
            }
            catch (Exception ex)
            {
                SetProgressStatus(TCConnectionProgressStatus.FAILED_TO_START);
                TsProgressStatus_TRADES_LOADED = DateTime.UtcNow;
                DurationProgressStatus_TRADES_LOADED = TsProgressStatus_TRADES_LOADED - TsProgressStatus_SYMBOLS_LOADED;
                ResultProgressStatus_TRADES_LOADED = TCConnectionProgressResult.FAILED;

                LogError($"Failed to load trades: {ex.Message}", TCLogOrigin.SYS);
                throw;
            }
        }

        /// <summary>
        /// Trades history load step: load trades history from the upstream.
        /// </summary>
        public void StartProgressTradesHistory()
        {
            LogDebug("Loading trades history...", TCLogOrigin.SYS);

            if (!EnabledTradesHistoryBase)
            {
                SetProgressStatus(TCConnectionProgressStatus.TRADES_HISTORY_LOADED);
                TsProgressStatus_TRADES_HISTORY_LOADED = DateTime.UtcNow;
                DurationProgressStatus_TRADES_HISTORY_LOADED = TsProgressStatus_TRADES_HISTORY_LOADED - TsProgressStatus_TRADES_LOADED;
                ResultProgressStatus_TRADES_HISTORY_LOADED = TCConnectionProgressResult.DISABLED;
                LogWarn("Trades history base is not enabled.", TCLogOrigin.SYS);
                return;
            }

            try
            {
                LoadTradesHistory();

                SetProgressStatus(TCConnectionProgressStatus.TRADES_HISTORY_LOADED);
                TsProgressStatus_TRADES_HISTORY_LOADED = DateTime.UtcNow;
                DurationProgressStatus_TRADES_HISTORY_LOADED = TsProgressStatus_TRADES_HISTORY_LOADED - TsProgressStatus_TRADES_LOADED;
                ResultProgressStatus_TRADES_HISTORY_LOADED = TCConnectionProgressResult.SUCCESS;

                LogInfo("Trades history loaded.", TCLogOrigin.SYS);
            }
            catch (Exception ex)
            {
                SetProgressStatus(TCConnectionProgressStatus.FAILED_TO_START);
                TsProgressStatus_TRADES_HISTORY_LOADED = DateTime.UtcNow;
                DurationProgressStatus_TRADES_HISTORY_LOADED = TsProgressStatus_TRADES_HISTORY_LOADED - TsProgressStatus_TRADES_LOADED;
                ResultProgressStatus_TRADES_HISTORY_LOADED = TCConnectionProgressResult.FAILED;

                LogError($"Failed to load trades history: {ex.Message}", TCLogOrigin.SYS);
                throw;
            }
        }

        /// <summary>
        /// Subscribe quotes step: subscribe to instrument quotes from the upstream.
        /// </summary>
        /// <param name="symbolsToSubscribe">List of symbol keys to subscribe to. If null, the resolver's list is used, or all symbols when there is none.</param>
        public void StartProgressSubscribeQuotes(List<string> symbolsToSubscribe = null)
        {
            LogDebug("Subscribing to quotes...", TCLogOrigin.SYS);

            if (!EnabledQuoteBase)
            {
                SetProgressStatus(TCConnectionProgressStatus.SUBSCRIBED_QUOTES);
                TsProgressStatus_SUBSCRIBED_QUOTES = DateTime.UtcNow;
                // This is measured from the trades history step. Order book subscription is not
                // timed separately, so its time falls into the READY total.
                DurationProgressStatus_SUBSCRIBED_QUOTES = TsProgressStatus_SUBSCRIBED_QUOTES - TsProgressStatus_TRADES_HISTORY_LOADED;
                ResultProgressStatus_SUBSCRIBED_QUOTES = TCConnectionProgressResult.DISABLED;
                LogWarn("Quote base is not enabled.", TCLogOrigin.SYS);
                return;
            }

            try
            {
                var effectiveList = symbolsToSubscribe;
                // The resolver is consulted only when no list was passed. An empty list passed
                // explicitly means "subscribe to nothing" and is never replaced.
                if (effectiveList == null && ResolveSubscribeSymbolKeysWhenNoSavedList != null)
                {
                    try
                    {
                        effectiveList = ResolveSubscribeSymbolKeysWhenNoSavedList();
                    }
                    catch (Exception ex)
                    {
                        LogError($"ResolveSubscribeSymbolKeysWhenNoSavedList failed: {ex.Message}", TCLogOrigin.SYS);
                        // If the resolver fails, an empty list is used instead of null, so a
                        // resolver error leads to no subscriptions rather than a subscribe-all.
                        effectiveList = new List<string>();
                    }
                }

                // Null reaches here only when no list was passed and no resolver is set, or the
                // resolver itself returned null.
                if (effectiveList == null)
                {
                    LogInfo("No symbol subscription list; subscribing to all symbols.", TCLogOrigin.SYS);
                    SubscribeAll();
                }
                else if (effectiveList.Count > 0)
                {
                    LogInfo($"Subscribing to {effectiveList.Count} auto-subscribe symbols...", TCLogOrigin.SYS);
                    foreach (var symbolKey in effectiveList)
                    {
                        Subscribe(symbolKey);
                    }
                }
                else
                {
                    LogInfo("No auto-subscribe symbols selected; skipping quote subscriptions.", TCLogOrigin.SYS);
                }

                SetProgressStatus(TCConnectionProgressStatus.SUBSCRIBED_QUOTES);
                TsProgressStatus_SUBSCRIBED_QUOTES = DateTime.UtcNow;
                DurationProgressStatus_SUBSCRIBED_QUOTES = TsProgressStatus_SUBSCRIBED_QUOTES - TsProgressStatus_TRADES_HISTORY_LOADED;
                ResultProgressStatus_SUBSCRIBED_QUOTES = TCConnectionProgressResult.SUCCESS;

                // This counts the Quotes collection, which can differ from the requested list
                // size, for example after a subscribe-all or duplicate keys.
                LogInfo($"Subscribed to {Quotes.Count} quotes.", TCLogOrigin.SYS);
            }
            catch (Exception ex)
            {
                SetProgressStatus(TCConnectionProgressStatus.FAILED_TO_START);
                TsProgressStatus_SUBSCRIBED_QUOTES = DateTime.UtcNow;
                DurationProgressStatus_SUBSCRIBED_QUOTES = TsProgressStatus_SUBSCRIBED_QUOTES - TsProgressStatus_TRADES_HISTORY_LOADED;
                ResultProgressStatus_SUBSCRIBED_QUOTES = TCConnectionProgressResult.FAILED;

                LogError($"Failed to subscribe to quotes: {ex.Message}", TCLogOrigin.SYS);
                throw;
            }
        }

        /// <summary>
        /// Ready step: all initialization completed; adapter is ready for use.
        /// </summary>
        public void StartProgressReady()
        {
            LogDebug("Finalizing connection progress...", TCLogOrigin.SYS);

            try
            {
                SetProgressStatus(TCConnectionProgressStatus.READY);
                TsProgressStatus_READY = DateTime.UtcNow;
                // Unlike the other steps, this duration is the total from STARTING, not from the
                // previous step.
                DurationProgressStatus_READY = TsProgressStatus_READY - TsProgressStatus_STARTING;
                ResultProgressStatus_READY = TCConnectionProgressResult.SUCCESS;

                LogInfo("Adapter is READY.", TCLogOrigin.SYS);
            }
            catch (Exception ex)
            {
                SetProgressStatus(TCConnectionProgressStatus.FAILED_TO_START);
                TsProgressStatus_READY = DateTime.UtcNow;
                DurationProgressStatus_READY = TsProgressStatus_READY - TsProgressStatus_STARTING;
                ResultProgressStatus_READY = TCConnectionProgressResult.FAILED;

                LogError($"Failed to finalize connection: {ex.Message}", TCLogOrigin.SYS);
                throw;
            }
        }

        #endregion

        #region Async Validation

        /// <summary>
        /// Engine host / IP used for optional geo-location lookup in validation.
        /// Return <c>null</c> or whitespace to disable geo-location.
        /// </summary>
        public virtual string GetIpOrHostForGeoLocationCheck()
        {
            // By default geo-location is skipped. Override to supply a host or IP.
            return null;
        }

        /// <summary>
        /// TCP port for the ping probe (0 = skip ping).
        /// Default: <c>0</c> because the generic adapter does not know the engine port.
        /// </summary>
        public virtual int GetPortForPing()
        {
            // A value of zero makes the probe skip the TCP ping.
            return 0;
        }

        /// <summary>
        /// Asynchronously validates the connection configuration by performing a full connect sequence
        /// and retrieving all available symbols from the feed.
        /// After validation completes, the adapter is disconnected.
        /// </summary>
        /// <param name="cancellationToken">Token to cancel the validation operation.</param>
        /// <returns>Validation result with success status, symbols or error message.</returns>
        public async Task<TCValidationResult> ValidateConnectionAsync(CancellationToken cancellationToken)
        {
            DateTime startTime = DateTime.UtcNow;

            try
            {
                LogInfo("Starting validation process...", TCLogOrigin.SYS);

                // Use existing progress wrapper to initialize timing fields
                PrepareConnectionProgressStart();

                // Cancellation is checked only between steps, so a step already running is not
                // interrupted by the token.
                cancellationToken.ThrowIfCancellationRequested();

                // Step 1: Connect
                LogInfo("Validation: Connecting...", TCLogOrigin.SYS);
                StartProgressConnection();

                cancellationToken.ThrowIfCancellationRequested();

                // Step 2: Load Account (if enabled)
                LogInfo("Validation: Loading account info...", TCLogOrigin.SYS);
                // Validation stops after the symbols step. Trades, history, quotes, order books
                // and READY stay NOT_STARTED, so CanAttemptNativeTransportReconnect remains false
                // throughout.
                StartProgressAccountInfo();

                cancellationToken.ThrowIfCancellationRequested();

                // Step 3: Load Symbols
                LogInfo("Validation: Loading symbols...", TCLogOrigin.SYS);
                await StartProgressSymbolInfoAsync();

                cancellationToken.ThrowIfCancellationRequested();

                // Step 4: Collect result — apply mapping + auto-subscribe defaults so the
                // validation response reflects what the engine will actually expose.
                var symbols = Symbols.Values.Select(s => TCSymbolConfig.FromSymbolInfo(s, false)).ToList();
                // Mapping is applied before auto-subscribe defaults, because the auto-subscribe
                // defaults are derived from the mapping.
                TCSymbolMapper.ApplySymbolMapping(symbols);
                TCSymbolMapper.ApplyAutoSubscribeFromMapping(symbols);

                // Disconnect before returning the result
                LogInfo("Validation: Disconnecting...", TCLogOrigin.SYS);
                try
                {
                    // The disconnect happens while the token is not checked, so a cancellation
                    // arriving now only takes effect in the probe that follows.
                    DisconnectAsyncSuppressNativeReconnect();
                }
                catch (Exception ex)
                {
                    LogWarn($"Warning during disconnect: {ex.Message}", TCLogOrigin.SYS);
                    // Continue with validation result anyway
                }

                // Network probes (geo-location + TCP ping) run after transport disconnect.
                var targetProbe = await TCConnectionTargetProbe
                    .ProbeAsync(GetIpOrHostForGeoLocationCheck(), GetPortForPing(), cancellationToken)
                    .ConfigureAwait(false);

                // This duration covers the whole validation, including disconnect and probes,
                // measured from the start of this method rather than from STARTING.
                TimeSpan duration = DateTime.UtcNow - startTime;
                LogInfo($"Validation completed successfully in {duration.TotalMilliseconds:F0}ms. Found {symbols.Count} symbols.", TCLogOrigin.SYS);

                var result = TCValidationResult.Succeeded(
                    symbols,
                    GetCachedLogs(true),
                    duration,
                    EnabledAccountBase ? Balance : (double?)null,
                    EnabledAccountBase ? Equity : (double?)null,
                    EnabledAccountBase ? Margin : (double?)null,
                    EnabledAccountBase ? FreeMargin : (double?)null,
                    EnabledAccountBase ? Leverage : (int?)null,
                    EnabledAccountBase ? Currency : null,
                    EnabledAccountBase ? AccountType.ToString() : null,
                    ProgressStatus.ToString(),
                    ConnectionStatus.ToString());
                result.HostOrIp = targetProbe.HostOrIp;
                result.ResolvedIp = targetProbe.ResolvedIp;
                // The ping value is widened to double, and stays null when the probe produced no
                // ping.
                result.PingMs = targetProbe.PingMs.HasValue ? (double?)targetProbe.PingMs.Value : null;
                result.PingQueriedAt = targetProbe.PingQueriedAtUtc;
                return result;
            }
            catch (OperationCanceledException)
            {
                TimeSpan duration = DateTime.UtcNow - startTime;
                LogError("Validation timed out or was cancelled.", TCLogOrigin.SYS);
                try
                {
                    DisconnectAsyncSuppressNativeReconnect();
                }
                catch { }
                // The true flag marks a cancellation or timeout, as distinct from the general
                // failure below, which passes false.
                return TCValidationResult.Failed("Validation timed out", GetCachedLogs(true), duration, true, ProgressStatus.ToString(), ConnectionStatus.ToString());
            }
            catch (Exception ex)
            {
                TimeSpan duration = DateTime.UtcNow - startTime;
                LogError($"Validation failed: {ex.Message}", TCLogOrigin.SYS);
                try
                {
                    DisconnectAsyncSuppressNativeReconnect();
                }
                catch { }
                // ProgressStatus here shows the step that failed, since each step sets
                // FAILED_TO_START before rethrowing.
                return TCValidationResult.Failed(ex.Message, GetCachedLogs(true), duration, false, ProgressStatus.ToString(), ConnectionStatus.ToString());
            }
        }

        #endregion
    }
}
