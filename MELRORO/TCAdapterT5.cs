using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using MELRORO;

namespace MELRORO
{
    public class TCAdapterT5 : TCAdapterBase
    {
        private mtapi.mt5.MT5API? _mt5Client;
        private bool _libLogHooked;
        private long _libLogSecond;
        private int _libLogInSecond;

        /// <summary>
        /// Days covered by one <c>DownloadQuoteHistory</c> request.
        /// </summary>
        private const int HistoryChunkDays = 7;

        public TCAdapterT5Settings Settings { get; }

        /// <summary>
        /// Serializes native library reconnect attempts.
        /// </summary>
        private readonly SemaphoreSlim _nativeReconnectGate = new(1, 1);

        private readonly object _subscribedSymbolsLock = new();
        private readonly HashSet<string> _subscribedSymbolKeys = new(StringComparer.Ordinal);


        /// <summary>
        /// Symbols whose order book is currently requested. Replayed after a transport
        /// reconnect, because <c>OrderBookSubscribe</c> does not survive one.
        /// Kept apart from <see cref="_subscribedSymbolKeys"/> so a failed book subscription never drops a
        /// quotes subscription that succeeded.
        /// </summary>
        private readonly HashSet<string> _bookSymbolKeys = new(StringComparer.Ordinal);

        /// <summary>
        /// Per symbol, when its book was last fully rebuilt, in <c>Stopwatch</c> ticks. A dirty book makes
        /// the venue send that symbol's whole image again, and it can happen in every second: the
        /// rebuild must not be allowed to feed itself.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _bookResyncAt = new(StringComparer.Ordinal);

        /// <summary>
        /// How long a quote stays usable as the bid/ask referee for the order book. An older quote
        /// must not keep deciding which book side a level sits on.
        /// </summary>
        internal static readonly TimeSpan BookQuoteRefereeMaxAge = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Minimum gap between two rebuilds of one symbol's book, so a rebuild cannot feed itself.
        /// </summary>
        internal static readonly TimeSpan BookResyncMinInterval = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Waiting windows of a <c>TickHistoryRequest</c>: the grace after the end-of-data marker,
        /// the silence allowed before the first tick arrives, and the silence after which an answer
        /// that already delivered ticks is treated as stalled.
        /// </summary>
        private static readonly TimeSpan TickHistoryQuiet = TimeSpan.FromMilliseconds(750);
        private static readonly TimeSpan TickHistorySilence = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan TickHistoryStall = TimeSpan.FromSeconds(15);

        public TCAdapterT5(TCAdapterT5Settings settings)
            : base(settings)
        {
            // TCAdapterBase ctor primes FeatureFlags from settings; this refreshes again from the embedded feature flags after other fields exist.
            LoadFeatureFlagsFromConfig();
            Settings = settings;
        }

        public override string GetIpOrHostForGeoLocationCheck()
        {
            return Settings?.Host;
        }

        public override int GetPortForPing()
        {
            return Settings?.Port ?? 0;
        }

        private void OnQuoteReceived(mtapi.mt5.MT5API api, mtapi.mt5.Quote quote)
        {
            UpdateQuote(quote.Symbol, quote.Bid, quote.Ask);
        }

        /// <summary>
        /// Schedules a native reconnect when the library reports a disconnect.
        /// </summary>
        private void Mt5_OnConnectProgress(mtapi.mt5.MT5API? sender, mtapi.mt5.ConnectEventArgs? args)
        {
            if (args == null || args.Progress != mtapi.mt5.ConnectProgress.Disconnect)
                return;

            LogWarn("MT5 OnConnectProgress reported Disconnect; scheduling native reconnect if allowed.", TCLogOrigin.SYS);
            _ = Task.Run(async () => await RunNativeReconnectWorkerAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Unhooks and disconnects the current native client, swallowing errors.
        /// </summary>
        private void TeardownMt5ClientQuietly()
        {
            try
            {
                var client = _mt5Client;
                if (client == null)
                    return;

                try
                {
                    // The handler is removed first so the Disconnect call below cannot raise
                    // OnConnectProgress and start a reconnect.
                    client.OnConnectProgress -= Mt5_OnConnectProgress;
                }
                catch
                {
                    /* best-effort */
                }

                client.OnQuote -= this.OnQuoteReceived;
                client.OnOrderProgress -= OnOrderProgress;
                client.OnOrderUpdate -= OnOrderUpdate;
                client.OnOrderBook -= OnOrderBookReceived;

                try
                {
                    client.Disconnect();
                }
                catch (Exception exDc)
                {
                    LogDebug($"MT5 Disconnect during teardown: {exDc.Message}", TCLogOrigin.SYS);
                }

                // The field is cleared only when teardown gets this far; a throw before it leaves
                // the old client in place, and that is logged below.
                _mt5Client = null;
            }
            catch (Exception ex)
            {
                LogError($"Error during MT5 client teardown: {ex.Message}", TCLogOrigin.SYS);
            }
        }

        private async Task RunNativeReconnectWorkerAsync()
        {
            // WaitAsync(0) does not wait: a disconnect that arrives while a reconnect loop is
            // running is dropped, not queued.
            if (!await _nativeReconnectGate.WaitAsync(0).ConfigureAwait(false))
                return;

            try
            {
                await RunNativeReconnectLoopAsync().ConfigureAwait(false);
            }
            finally
            {
                try
                {
                    _nativeReconnectGate.Release();
                }
                catch
                {
                    /* ignore double-release */
                }
            }
        }

        private async Task RunNativeReconnectLoopAsync()
        {
            // The retry delay is fixed, with no backoff, and is at least 1 s even if the setting
            // is 0 or negative.
            var delay = TimeSpan.FromSeconds(Math.Max(1, Settings.AutoReconnectSecInterval));
            int attempt = 0;

            // The loop keeps going until a connect succeeds or CanAttemptNativeTransportReconnect
            // turns false, for example after a user stop or with auto-reconnect disabled.
            while (CanAttemptNativeTransportReconnect)
            {
                attempt++;
                LogInfo(
                    $"MT5 native reconnect attempt {attempt} (next delay {delay.TotalSeconds}s)...",
                    TCLogOrigin.SYS);

                try
                {
                    SetStatus(TCConnectionStatus.ERROR);
                }
                catch
                {
                    /* ignore status hook issues */
                }

                // The old client is torn down before each attempt so its OnConnectProgress cannot
                // start another reconnect while ConnectAsync runs.
                TeardownMt5ClientQuietly();

                try
                {
                    await ConnectAsync().ConfigureAwait(false);
                    // Replay runs only after a successful connect, because Subscribe and
                    // SubscribeOrderBook are skipped while the client is not connected.
                    ReplayMt5BrokerSubscriptions();
                    LogInfo(
                        $"MT5 native reconnect succeeded after {attempt} attempt(s).",
                        TCLogOrigin.SYS);

                    return;
                }
                catch (Exception ex)
                {
                    LogError($"MT5 native reconnect attempt {attempt} failed: {ex.Message}", TCLogOrigin.SYS);
                }

                try
                {
                    await Task.Delay(delay).ConfigureAwait(false);
                }
                catch
                {
                    /* respect shutdown / cancellation */
                }
            }

            if (!Settings.AutoReconnectEnabled)
                LogDebug("MT5 native reconnect skipped (AutoReconnect disabled).", TCLogOrigin.SYS);
            else if (IsUserStopRequested)
                LogDebug("MT5 native reconnect stopped (user stop).", TCLogOrigin.SYS);
        }

        /// <summary>
        /// Re-issues the broker subscription for every symbol still in the shared active set.
        /// </summary>
        private void ReplayMt5BrokerSubscriptions()
        {
            List<string> keys;
            lock (_subscribedSymbolsLock)
            {
                // The set is copied under the lock so the broker calls below run without holding
                // it.
                keys = new List<string>(_subscribedSymbolKeys);
            }

            if (keys.Count == 0)
                return;

            foreach (var key in keys)
            {
                try
                {
                    if (_mt5Client != null && _mt5Client.Connected)
                        _mt5Client.Subscribe(key);
                }
                catch (Exception ex)
                {
                    LogWarn($"MT5 resubscribe failed for {key}: {ex.Message}", TCLogOrigin.SYS);
                }
            }

            LogInfo($"MT5 replayed {keys.Count} broker subscription(s).", TCLogOrigin.SYS);
            // Book replay follows quote replay because order books are tracked in their own set.
            ReplayMt5BookSubscriptions();
        }

        /// <summary>
        /// Re-issues <c>OrderBookSubscribe</c> for every symbol still due a book. Failures are logged
        /// per symbol.
        /// </summary>
        private void ReplayMt5BookSubscriptions()
        {
            List<string> keys;
            lock (_subscribedSymbolsLock)
            {
                keys = new List<string>(_bookSymbolKeys);
            }

            if (keys.Count == 0)
                return;

            foreach (var key in keys)
            {
                try
                {
                    if (_mt5Client != null && _mt5Client.Connected)
                        _mt5Client.SubscribeOrderBook(key);
                }
                catch (Exception ex)
                {
                    LogWarn($"MT5 order book resubscribe failed for {key}: {ex.Message}", TCLogOrigin.SYS);
                }
            }

            LogInfo($"MT5 replayed {keys.Count} order book subscription(s).", TCLogOrigin.SYS);
        }

        private static string GetOrderRejectionReason(string status, string? comment)
        {
            string reason = "Order Failed: " + status;
            string trimmedComment = comment?.Trim();
            if (!string.IsNullOrWhiteSpace(trimmedComment))
            {
                reason += ". " + trimmedComment;
            }
            return reason;
        }

        /// <summary>
        /// Handles order progress updates from MT5 API
        /// </summary>
        private void OnOrderProgress(mtapi.mt5.MT5API sender, mtapi.mt5.OrderProgress progress)
        {
            var result = progress.TradeResult;
            var update = progress.OrderUpdate;
            var request = progress.TradeRequest;

            LogDebug(
                "MT5 OrderProgress | " +
                $"Status={result.Status}, Ticket={result.TicketNumber}, " +
                $"PosId={result.PositionId}, ReqId={request.RequestId}, " +
                $"Type={request.OrderType}, Comment={request.Comment}",
                TCLogOrigin.SYS);

            // Determine if this is an acceptance (order was accepted/executed)
            bool isSuccess = result.Status.ToString() == "REQUEST_ACCEPTED" ||
                           result.Status.ToString() == "REQUEST_EXECUTED";

            // Determine OrderType and Direction
            TCOrderType orderType = TCOrderType.NONE;
            TCTradeDirection direction = TCTradeDirection.NONE;

            // Flags == 0 for opening, Flags == 1 for closing
            if (request.Flags == 0)
            {
                // Opening order
                if (result.Status.ToString() == "REQUEST_ACCEPTED")
                    orderType = TCOrderType.OPEN;
                else if (result.Status.ToString() == "REQUEST_EXECUTED" && result.PositionId > 0)
                    orderType = TCOrderType.OPEN;

                // Direction is taken from a substring of the order type name, so any type whose
                // name contains Buy or Sell maps to that side.
                if (request.OrderType.ToString().Contains("Buy"))
                    direction = TCTradeDirection.BUY;
                else if (request.OrderType.ToString().Contains("Sell"))
                    direction = TCTradeDirection.SELL;
            }
            else if (request.Flags == 1)
            {
                // Closing order
                if (result.Status.ToString() == "REQUEST_ACCEPTED")
                    orderType = TCOrderType.CLOSE;
                else if (result.Status.ToString() == "REQUEST_EXECUTED" && result.PositionId > 0)
                    orderType = TCOrderType.CLOSE;

                // When closing, invert direction
                if (request.OrderType.ToString().Contains("Buy"))
                    direction = TCTradeDirection.SELL;
                else if (request.OrderType.ToString().Contains("Sell"))
                    direction = TCTradeDirection.BUY;
            }

            // Create TCOrderResponse
            var response = new TCOrderResponse
            {
                OrderID = result.TicketNumber.ToString(),
                SymbolKey = request.Currency, // the trade request carries the symbol in Currency
                Price = result.OpenPrice > 0 ? result.OpenPrice : request.Price,
                LotSize = (double)result.Volume / 100000000.0,
                IsSuccess = isSuccess,
                ErrorMessage = !isSuccess ? GetOrderRejectionReason(result.Status.ToString(), result.Comment) : "",
                Comment = request.Comment,
                OrderType = orderType,
                Direction = direction,
                AdapterID = this.Settings.ID,
                AdapterType = GetType().Name
            };

            LogDebug($"MT5 TCOrderResponse: OrderID={response.OrderID}, Symbol={response.SymbolKey}, " +
                    $"Success={response.IsSuccess}, Type={response.OrderType}, Dir={response.Direction}",
                    TCLogOrigin.SYS);

            // Call parent method to process response
            ConsumeOrderResponse(response);
        }

        private void OnOrderUpdate(mtapi.mt5.MT5API sender, mtapi.mt5.OrderUpdate update)
        {
        }

        /// <summary>
        /// Caps library diagnostics at <see cref="LibLogPerSecond"/> per fixed one-second window.
        /// Warnings and errors never pass through this.
        /// </summary>
        private const int LibLogPerSecond = 20;

        private bool LibLogAllowed()
        {
            // The window is the whole second of TickCount64, and the counter is reset by whichever
            // caller first sees the new second.
            long second = Environment.TickCount64 / 1000;
            // The exchange and the reset are two separate steps, so a burst at a second boundary
            // can let a few more than 20 through.
            if (Interlocked.Exchange(ref _libLogSecond, second) != second)
                Interlocked.Exchange(ref _libLogInSecond, 0);
            return Interlocked.Increment(ref _libLogInSecond) <= LibLogPerSecond;
        }

        private void HookLibraryLog()
        {
            if (_libLogHooked) return;
            mtapi.mt5.Logger.OnMsgEx += OnLibraryLog;
            _libLogHooked = true;
        }

        private void UnhookLibraryLog()
        {
            if (!_libLogHooked) return;
            mtapi.mt5.Logger.OnMsgEx -= OnLibraryLog;
            _libLogHooked = false;
        }

        /// <summary>
        /// Forwards the MT5 wrapper's own diagnostics into the adapter log pipeline.
        /// Trace and Info diagnostics additionally pass a cap (<see cref="LibLogAllowed"/>);
        /// warnings and errors never do.
        /// </summary>
        private void OnLibraryLog(object sender, string msg, mtapi.mt5.Logger.MsgType type, Exception ex)
        {
            var current = _mt5Client;
            // The static Logger serves every MT5API instance in the process; only messages from
            // this adapter's current client, or process-wide ones whose sender is a string, are
            // kept.
            bool own = current != null && ReferenceEquals(sender, current);
            bool processWide = sender is string;
            if (!own && !processWide) return;

            // MsgType.None messages are dropped before any formatting.
            if (type == mtapi.mt5.Logger.MsgType.None) return;

            // The wrapper logs through one static Logger: this client's own messages pass, and from
            // the process-wide stream only warnings and errors.
            if (processWide && type < mtapi.mt5.Logger.MsgType.Warning) return;

            string line = "MT5 library" + (processWide ? $" ({sender}, process-wide)" : "") +
                          ": " + msg + (ex == null ? "" : " · " + ex.GetType().Name + ": " + ex.Message);

            switch (type)
            {
                case mtapi.mt5.Logger.MsgType.Trace:
                    if (LibLogAllowed()) LogDebug(line, TCLogOrigin.SYS);
                    break;
                case mtapi.mt5.Logger.MsgType.Info:
                    if (LibLogAllowed()) LogInfo(line, TCLogOrigin.SYS);
                    break;
                case mtapi.mt5.Logger.MsgType.Warning:
                    LogWarn(line, TCLogOrigin.SYS);
                    break;
                default: // Error, Critical
                    LogError(line, TCLogOrigin.SYS);
                    break;
            }
        }

        protected override void Connect()
        {
            try
            {
                // Validate settings before attempting connection
                if (string.IsNullOrWhiteSpace(Settings.Host))
                    throw new ArgumentException("Host is required for MT5 connection");

                if (Settings.Port <= 0 || Settings.Port > 65535)
                    throw new ArgumentException($"Invalid port number: {Settings.Port}. Must be between 1 and 65535");

                if (Settings.Username <= 0)
                    throw new ArgumentException($"Invalid username/account number: {Settings.Username}. Must be a positive number");

                if (string.IsNullOrWhiteSpace(Settings.Password))
                    throw new ArgumentException("Password is required for MT5 connection");

                LogInfo($"Connecting to MT5 server at {Settings.Host}:{Settings.Port}", TCLogOrigin.SYS);
                LogDebug($"MT5 Connection parameters: Account={(ulong)Settings.Username}, Host={Settings.Host}, Port={Settings.Port}", TCLogOrigin.SYS);

                _mt5Client = new mtapi.mt5.MT5API(
                    (ulong)Settings.Username,
                    Settings.Password,
                    Settings.Host,
                    Settings.Port);

                // Connect timeout of 10 s.
                _mt5Client.ConnectTimeout = 10000;
                _mt5Client.OnConnectProgress += new mtapi.mt5.OnConnectProgress(this.Mt5_OnConnectProgress);

                // Bind event handlers
                _mt5Client.OnQuote += new mtapi.mt5.OnQuote(this.OnQuoteReceived);
                _mt5Client.OnOrderProgress += new mtapi.mt5.OnOrderProgress(this.OnOrderProgress);
                _mt5Client.OnOrderUpdate += new mtapi.mt5.OnOrderUpdate(this.OnOrderUpdate);
                _mt5Client.OnOrderBook += new mtapi.mt5.OnOrderBook(this.OnOrderBookReceived);

                // Route the wrapper's internal diagnostics into the adapter log pipeline.
                HookLibraryLog();

                _mt5Client.Connect();
                
                LogInfo("Connected to MT5 server successfully", TCLogOrigin.SYS);
            }
            catch (Exception ex)
            {
                LogError($"Failed to connect to MT5 server: {ex.Message}", TCLogOrigin.SYS);
                // Cleanup on connection failure
                TeardownMt5ClientQuietly();
                throw; // Re-throw to allow proper error handling upstream
            }
        }

        protected override void Disconnect()
        {
            try
            {
                LogInfo("Disconnecting from MT5 server", TCLogOrigin.SYS);
                
                TeardownMt5ClientQuietly();
                
                // The library log is unhooked only on a full disconnect; reconnect teardowns keep
                // it attached.
                UnhookLibraryLog();

                LogInfo("Disconnected from MT5 server", TCLogOrigin.SYS);
            }
            catch (Exception ex)
            {
                LogError($"Error during disconnect: {ex.Message}", TCLogOrigin.SYS);
            }
        }

        public override void LoadAccountInfo()
        {
            try
            {
                LogInfo("Loading account info from MT5", TCLogOrigin.SYS);
                if (_mt5Client == null)
                {
                    LogWarn("LoadAccountInfo: MT5 client not connected.", TCLogOrigin.SYS);
                    return;
                }

                Balance = _mt5Client.AccountBalance;
                Equity = _mt5Client.AccountEquity;
                Margin = _mt5Client.AccountMargin;
                FreeMargin = _mt5Client.AccountFreeMargin;
                MarginLevelPercent = Margin > 0 ? (Equity / Margin) * 100 : 0;
                Leverage = _mt5Client.AccountLeverage;
                Currency = _mt5Client.AccountCurrency ?? "";
                AccountType = _mt5Client.AccountType == mtapi.mt5.AccountType.Demo
                    ? TCAccountType.DEMO
                    : TCAccountType.LIVE;
            }
            catch (Exception ex)
            {
                LogError($"Failed to load account info: {ex.Message}", TCLogOrigin.SYS);
            }
        }

        public override List<TCSymbolInfo> LoadSymbolInfo()
        {
            try
            {
                LogInfo("Loading symbol info from MT5", TCLogOrigin.SYS);
                var symbols = new List<TCSymbolInfo>();

                if (_mt5Client?.Symbols?.Infos != null)
                {
                    foreach (var kvp in _mt5Client.Symbols.Infos)
                    {
                        LogInfo($"Symbol: {kvp.Key}, Info: {kvp.Value}", TCLogOrigin.SYS);
                        var symbolInfo = kvp.Value;

                        symbols.Add(new TCSymbolInfo
                        {
                            SymbolKey = kvp.Key,
                            Name = kvp.Key,
                            Digits = symbolInfo.Digits, // Common parameter (int)
                            ContractSize = symbolInfo.ContractSize,
                            DepthLevels = symbolInfo.DepthOfMarket
                        });
                    }
                }

                LogInfo($"Symbol info loaded. Symbols count: {symbols.Count}", TCLogOrigin.SYS);
                return symbols;
            }
            catch (Exception ex)
            {
                LogError($"Failed to load symbol info: {ex.Message}", TCLogOrigin.SYS);
                return new List<TCSymbolInfo>();
            }
        }

        public override IEnumerable<TCTrade> LoadTradesFromSource()
        {
            try
            {
                LogInfo("Loading open trades from MT5", TCLogOrigin.SYS);
                var trades = new List<TCTrade>();

                // Get open orders once (withMtOrders = true)
                var openOrders = _mt5Client!.GetOpenedOrders(mtapi.mt5.OrderSort.OpenTime, true);
                
                foreach (var order in openOrders)
                {
                    trades.Add(new TCTrade
                    {
                        TradeID = order.Ticket.ToString(),
                        SymbolKey = order.Symbol,
                        LotSize = order.Lots,
                        OpenPrice = order.OpenPrice,
                        OpenTime = order.OpenTime,
                        Comment = order.Comment ?? "",
                        Direction = order.OrderType == mtapi.mt5.OrderType.Buy 
                            ? TCTradeDirection.BUY 
                            : (order.OrderType == mtapi.mt5.OrderType.Sell ? TCTradeDirection.SELL : TCTradeDirection.NONE),
                        AdapterID = this.Settings.ID,
                        AdapterType = this.GetType().Name
                    });
                }

                LogInfo($"Loaded {trades.Count} open trades", TCLogOrigin.SYS);
                return trades;
            }
            catch (Exception ex)
            {
                LogError($"Failed to load trades: {ex.Message}", TCLogOrigin.SYS);
                return new List<TCTrade>();
            }
        }

        public override IEnumerable<TCTradeHistory> LoadTradesHistoryFromSource()
        {
            var tradesHistory = new List<TCTradeHistory>();
            var orders = _mt5Client!.DownloadOrderHistory(DateTime.Now.AddDays(-360), DateTime.Now);
            foreach (var order in orders)
            {
                tradesHistory.Add(new TCTradeHistory(
                    order.Ticket.ToString(),
                    order.Symbol,
                    order.Symbol,
                    order.OrderType == mtapi.mt5.OrderType.Buy ? TCTradeDirection.BUY :
                    order.OrderType == mtapi.mt5.OrderType.Sell ? TCTradeDirection.SELL : TCTradeDirection.NONE,
                    order.Lots,
                    order.OpenPrice,
                    order.OpenTime,
                    order.ClosePrice,
                    order.CloseTime,
                    order.Comment,
                    Settings.ID,
                    GetType().Name,
                    false));
            }

            return tradesHistory;
        }

        public override void SubscribeSymbol(string symbolKey)
        {
            // The key is recorded before the broker call, so a failed or disconnected subscribe is
            // still replayed after a reconnect.
            lock (_subscribedSymbolsLock)
                _subscribedSymbolKeys.Add(symbolKey);

            try
            {
                LogInfo($"Subscribing to symbol: {symbolKey}", TCLogOrigin.SYS);
                _mt5Client?.Subscribe(symbolKey);
            }
            catch (Exception ex)
            {
                LogError($"Failed to subscribe to symbol {symbolKey}: {ex.Message}", TCLogOrigin.SYS);
            }
        }

        /// <summary>
        /// MT5 reports per-symbol depth, and a value of 0 means the symbol has no Market Book at all.
        /// Everything above 0 is requested; <see cref="OnOrderBookReceived"/> then delivers
        /// however many levels the venue actually built.
        /// </summary>
        protected override bool IsOrderBookAvailable(TCSymbolInfo info) => info.DepthLevels > 0;

        /// <summary>
        /// Raises <c>OrderBookSubscribe</c>. The answer arrives on <see cref="OnOrderBookReceived"/>,
        /// keyed by the symbol name, which is this adapter's symbol key.
        /// </summary>
        protected override void SubscribeOrderBookSymbol(string symbolKey)
        {
            var client = _mt5Client;
            if (client == null || !client.Connected)
                throw new InvalidOperationException("not connected");

            // The key is added before the call so a reconnect that races the subscribe still
            // replays it; the catch takes it back out on a synchronous failure.
            lock (_subscribedSymbolsLock)
                _bookSymbolKeys.Add(symbolKey);

            try
            {
                client.SubscribeOrderBook(symbolKey);
            }
            catch
            {
                // A synchronous failure leaves no subscription to remember.
                lock (_subscribedSymbolsLock)
                    _bookSymbolKeys.Remove(symbolKey);
                throw;
            }
        }

        /// <summary>
        /// Raises <c>OrderBookUnsubscribe</c>, and leaves the symbol out of <see cref="_bookSymbolKeys"/>
        /// first, so a reconnect cannot replay a subscription that was just given up.
        /// </summary>
        protected override void UnsubscribeOrderBookSymbol(string symbolKey)
        {
            // The key is removed even when the client is disconnected, so the next reconnect does
            // not replay it.
            lock (_subscribedSymbolsLock)
                _bookSymbolKeys.Remove(symbolKey);

            var client = _mt5Client;
            if (client != null && client.Connected)
                client.UnsubscribeOrderBook(symbolKey);
        }

        /// <summary>
        /// Turns a venue snapshot into a TC order book and hands it to the base class.
        /// </summary>
        /// <remarks>
        /// Bid and ask levels are told apart by <c>BookBar.Type</c>. A fresh quote, when there is one,
        /// referees levels that sit on the wrong side; a dirty book triggers a resync.
        /// </remarks>
        private void OnOrderBookReceived(mtapi.mt5.MT5API api, mtapi.mt5.SymbolBook book)
        {
            try
            {
                var key = book.Symbol;
                // Snapshots for symbols the base class no longer tracks are dropped, which covers
                // callbacks that arrive after an unsubscribe.
                if (!OrderBooks.ContainsKey(key))
                    return;

                double contractSize = Symbols.TryGetValue(key, out var info) ? info.ContractSize : 0;

                // Only a quote no older than BookQuoteRefereeMaxAge referees the book sides.
                double? quoteBid = null, quoteAsk = null;
                // Processed > 0 keeps a placeholder quote that never got a real update from acting
                // as referee.
                if (Quotes.TryGetValue(key, out var quote) && quote.Processed > 0 &&
                    DateTime.UtcNow - quote.TimestampLastUpdate <= BookQuoteRefereeMaxAge)
                {
                    quoteBid = quote.Bid;
                    quoteAsk = quote.Ask;
                }

                var (bids, asks, pruned) = MapMt5Book(book.Bars.Values, contractSize, quoteBid, quoteAsk);
                // The book is published before the dirty check, so consumers see it even when a
                // resync is then requested.
                UpdateOrderBook(key, bids, asks, prunedLevels: pruned);

                var dirty = DirtyReason(bids, asks, pruned);
                if (dirty != null)
                    ResyncBook(book, dirty);
            }
            catch (Exception ex)
            {
                LogError($"MT5 order book for {book?.Symbol}: {ex.Message}", TCLogOrigin.SYS);
            }
        }

        /// <summary>
        /// Why a mapped book is unfit to cache, or null when it is clean: negative levels, levels
        /// pruned as being on the wrong side of the quote, or a crossed book.
        /// </summary>
        internal static string? DirtyReason(TCBookLevel[] bids, TCBookLevel[] asks, int pruned)
        {
            // Negative volumes are checked first, and a negative level alone makes the book dirty.
            int negV = bids.Count(l => l.Volume < 0) + asks.Count(l => l.Volume < 0);
            if (negV > 0)
                return $"{negV} negative level(s)";
            if (pruned > 0)
                return $"{pruned} level(s) on the wrong side of the quote";

            // Only levels with positive volume take part in the cross check. An empty side falls
            // back to MinValue or MaxValue, so a one-sided book never counts as crossed.
            double bestBid = bids.Where(l => l.Volume > 0).Select(l => l.Price).DefaultIfEmpty(double.MinValue).Max();
            double bestAsk = asks.Where(l => l.Volume > 0).Select(l => l.Price).DefaultIfEmpty(double.MaxValue).Min();
            return bestBid >= bestAsk ? $"crossed ({bestBid} >= {bestAsk})" : null;
        }

        /// <summary>
        /// Asks the venue for a full snapshot of a symbol whose book has gone dirty, by cancelling the
        /// subscription and taking it back.
        /// Runs off the reader thread, at most once per <see cref="BookResyncMinInterval"/> per symbol.
        /// </summary>
        private void ResyncBook(mtapi.mt5.SymbolBook book, string reason)
        {
            string key = book.Symbol;

            // The cadence is gated on Stopwatch ticks, a monotonic clock.
            long now = Stopwatch.GetTimestamp();
            // The minimum gap in Stopwatch ticks is 5 s times Stopwatch.Frequency; a frequency of
            // 10 000 000 gives 50 000 000 ticks.
            long minGap = (long)(BookResyncMinInterval.TotalSeconds * Stopwatch.Frequency);
            // A stored 0 means never resynced, so the first dirty book for a symbol always passes
            // the gap check.
            long last = _bookResyncAt.GetOrAdd(key, 0L);
            if (last != 0 && now - last < minGap)
                return;
            // Compare-and-swap on the stored time: when two reader callbacks race, only the one
            // that still sees the old value schedules a resync.
            if (!_bookResyncAt.TryUpdate(key, now, last))
                return;

            CountOrderBookResync(key);
            LogInfo($"MT5 order book for {key} resynced: {reason}.", TCLogOrigin.SYS);
            _ = Task.Run(() =>
            {
                try
                {
                    // Clearing the library's bar cache makes the next snapshot be built only from
                    // the fresh image, not merged with the stale one.
                    book.Bars.Clear();
                    var client = _mt5Client;
                    bool wanted;
                    lock (_subscribedSymbolsLock)
                    {
                        wanted = _bookSymbolKeys.Contains(key);
                    }
                    // With no connected client the native reconnect's book replay resubscribes
                    // instead, so the symbol is not subscribed twice.
                    if (!wanted || client == null || !client.Connected)
                        return; // unsubscribed, or the client's reconnect replay answers instead
                    client.UnsubscribeOrderBook(key);
                    // Membership is read again after the unsubscribe so that an
                    // UnsubscribeOrderBookSymbol arriving in between is not undone.
                    lock (_subscribedSymbolsLock)
                    {
                        wanted = _bookSymbolKeys.Contains(key);
                    }
                    if (wanted)
                        client.SubscribeOrderBook(key);
                }
                catch (Exception ex)
                {
                    LogWarn($"MT5 order book resync for {key} failed: {ex.Message}", TCLogOrigin.SYS);
                }
            });
        }

        /// <summary>
        /// Maps book bars to bid and ask levels. Volumes are divided by the symbol's own
        /// ContractSize, falling back to 100 000 when it is unknown. Levels on the wrong side of the
        /// referee quote are counted as pruned.
        /// </summary>
        internal static (TCBookLevel[] Bids, TCBookLevel[] Asks, int Pruned) MapMt5Book(
            IEnumerable<mtapi.mt5.BookBar> bars, double contractSize, double? quoteBid, double? quoteAsk)
        {
            // With no ContractSize known, volume is divided by 100 000; a bar of 250 000 then maps
            // to 2.5.
            double size = contractSize > 0 ? contractSize : 100000d;
            var bids = new List<TCBookLevel>(32);
            var asks = new List<TCBookLevel>(32);

            int pruned = 0;
            foreach (var bar in bars)
            {
                double volume = bar.Volume / size;
                // Bar types other than the four listed are neither added nor counted as pruned.
                switch (bar.Type)
                {
                    case mtapi.mt5.BookBarType.BookLastSell:
                    case mtapi.mt5.BookBarType.BookSellMarket:
                        // An ask at or below the quote's bid is on the wrong side.
                        if (quoteBid is { } refBid && bar.Price <= refBid)
                        {
                            pruned++;
                            break;
                        }
                        asks.Add(new TCBookLevel(bar.Price, volume));
                        break;

                    case mtapi.mt5.BookBarType.BookLastBuy:
                    case mtapi.mt5.BookBarType.BookBuyMarket:
                        // A bid at or above the quote's ask is on the wrong side.
                        if (quoteAsk is { } refAsk && bar.Price >= refAsk)
                        {
                            pruned++;
                            break;
                        }
                        bids.Add(new TCBookLevel(bar.Price, volume));
                        break;
                }
            }

            return (bids.ToArray(), asks.ToArray(), pruned);
        }

        public override void UnsubscribeSymbol(string symbolKey)
        {
            lock (_subscribedSymbolsLock)
                _subscribedSymbolKeys.Remove(symbolKey);

            try
            {
                LogInfo($"Unsubscribing from symbol: {symbolKey}", TCLogOrigin.SYS);
                _mt5Client?.Unsubscribe(symbolKey);
            }
            catch (Exception ex)
            {
                LogError($"Failed to unsubscribe from symbol {symbolKey}: {ex.Message}", TCLogOrigin.SYS);
            }
        }

        /// <inheritdoc />
        /// <remarks>
        /// The MT5 server's time zone while connected, otherwise zero.
        /// </remarks>
        public override TimeSpan VenueTimeOffset
        {
            get
            {
                try
                {
                    var client = _mt5Client;
                    // ServerTimeZoneInMinutes is read only while connected; any failure gives a
                    // zero offset.
                    return client is { Connected: true }
                        ? TimeSpan.FromMinutes(client.ServerTimeZoneInMinutes)
                        : TimeSpan.Zero;
                }
                catch
                {
                    return TimeSpan.Zero;
                }
            }
        }

        /// <inheritdoc />
        /// <remarks>
        /// One M1 <c>DownloadQuoteHistory</c> request per <see cref="HistoryChunkDays"/> days of the range.
        /// The request is made in MT5 venue time; the bars are converted to UTC and filtered against
        /// the chunk bounds. The caller's cancellation stops the loop between chunks.
        /// </remarks>
        protected override IEnumerable<TCOHLCVPrice> LoadOHLCVRange(
            string symbolKey, DateTime fromUtc, DateTime toUtc, Action<DateTime, DateTime, int> chunkLoaded,
            CancellationToken cancellationToken)
        {
            if (_mt5Client == null || !_mt5Client.Connected)
                throw new InvalidOperationException("MT5 is not connected");

            int count = 0;
            // Each pass requests at most seven days, and the last chunk is cut to toUtc. Example:
            // a ten-day range makes one chunk of seven days and one of three.
            for (var cursor = fromUtc; cursor < toUtc;)
            {
                cancellationToken.ThrowIfCancellationRequested();

                DateTime chunkEnd = cursor.AddDays(HistoryChunkDays);
                if (chunkEnd > toUtc) chunkEnd = toUtc;

                var watch = Stopwatch.StartNew();
                // The trailing 1 selects the M1 timeframe; the bounds go out in venue time while
                // filtering below uses UTC.
                var bars = _mt5Client.DownloadQuoteHistory(symbolKey, ToVenueTime(cursor), ToVenueTime(chunkEnd), 1);
                var inRange = new List<TCOHLCVPrice>(bars?.Length ?? 0);
                foreach (var bar in bars ?? Array.Empty<mtapi.mt5.Bar>())
                {
                    // Re-checked in UTC against the exact bounds of the chunk.
                    DateTime time = ToUtc(bar.Time);
                    // Bars outside the chunk's UTC bounds are dropped, so a bar on a chunk
                    // boundary belongs only to the later chunk.
                    if (time < cursor || time >= chunkEnd) continue;

                    // Bar.Volume when present, otherwise TickVolume.
                    inRange.Add(new TCOHLCVPrice(time, bar.OpenPrice, bar.HighPrice, bar.LowPrice, bar.ClosePrice,
                        bar.Volume > 0 ? bar.Volume : bar.TickVolume));
                }

                count += inRange.Count;

                LogDebug(
                    $"MT5 DownloadQuoteHistory {symbolKey} M1 venue {ToVenueTime(cursor):yyyy-MM-dd HH:mm} → " +
                    $"{ToVenueTime(chunkEnd):yyyy-MM-dd HH:mm}: {bars?.Length ?? 0} bar(s) returned, " +
                    $"{inRange.Count} in range · {watch.ElapsedMilliseconds} ms",
                    TCLogOrigin.MD);

                foreach (var price in inRange)
                    yield return price;

                // The callback gets the running total across all chunks so far, not the count for
                // this chunk.
                chunkLoaded(cursor, chunkEnd, count);
                cursor = chunkEnd;
            }
        }

        /// <summary>
        /// Raw ticks come from <c>TickHistoryRequest</c>, and its delivery is asynchronous: one call
        /// may arrive as several <c>OnTickHistory</c> callbacks, followed by an empty callback that
        /// marks the end of the data. Ticks arrive in venue time and are converted to UTC; entries
        /// still missing a book side are skipped, since <see cref="TCQuote"/> cannot hold an invalid
        /// bid or ask.
        /// <para>
        /// When the first answer stops without its end marker, the newer part is asked again from the
        /// venue day of the newest tick received. If the range still cannot be completed, a
        /// <see cref="TimeoutException"/> describes what is missing.
        /// </para>
        /// </summary>
        protected override async Task LoadTickRangeAsync(
            string symbolKey, DateTime fromUtc, DateTime toUtc, Action<IReadOnlyList<TCQuote>> deliver,
            CancellationToken cancellationToken)
        {
            var api = _mt5Client;
            if (api == null || !api.Connected)
                throw new InvalidOperationException("MT5 is not connected");

            string name = Symbols.TryGetValue(symbolKey, out var info) ? info.Name ?? symbolKey : symbolKey;
            // The request travels in venue time; the ticks are filtered by the UTC range.
            DateTime startDay = ToVenueTime(fromUtc).Date, lastDay = ToVenueTime(toUtc).Date;

            var first = await RequestTicksAsync(api, symbolKey, name, startDay,
                    fromUtc, toUtc, deliver, cancellationToken)
                .ConfigureAwait(false);
            if (first.Ended) return;
            // The first request starts at startDay, so an oldest tick later than that start means
            // the beginning of the range may be missing.
            DateTime? missingOlder = first.OldestVenue > startDay ? first.OldestVenue : null;

            // An answer that stopped: everything since the newest tick is asked again from that tick's day.
            DateTime next = first.NewestVenue.Date;
            DateTime resumeUtc = ToUtc(first.NewestVenue).AddTicks(1);
            if (resumeUtc < fromUtc) resumeUtc = fromUtc;
            // Nothing is retried when the first answer delivered no ticks or when the next day
            // lies past the last venue day of the range.
            if (first.Received > 0 && next <= lastDay)
            {
                LogWarn(
                    $"MT5 tick history {symbolKey}: the answer from venue day {startDay:yyyy-MM-dd} " +
                    $"stopped after venue {first.NewestVenue:yyyy-MM-dd HH:mm}; asking again from " +
                    $"{next:yyyy-MM-dd} for the newer part",
                    TCLogOrigin.MD);

                var remaining = await RequestTicksAsync(api, symbolKey, name, next,
                        resumeUtc, toUtc, deliver, cancellationToken)
                    .ConfigureAwait(false);
                // If the retry also stalls, the older watermark is cleared so the message falls
                // back to the generic "some ticks are missing".
                if (!remaining.Ended)
                    missingOlder = null;
                else if (missingOlder == null)
                    // The newer part completed and nothing older is missing.
                    return;
            }

            // Ticks already passed to deliver stay delivered, so the caller has to treat the
            // exception as a partial result.
            string older = missingOlder is { } watermark
                ? $"Ticks before {ToUtc(watermark):yyyy-MM-dd HH:mm} UTC are missing; the newer part was " +
                  "fetched again. "
                : "Some ticks in the range are missing. ";
            throw new TimeoutException(
                $"MT5 stopped after {first.Containers} container(s) ({first.Received} ticks, venue " +
                $"{first.OldestVenue:yyyy-MM-dd HH:mm} → {first.NewestVenue:yyyy-MM-dd HH:mm}) without " +
                "its end-of-data marker — the MT5 library could not read the rest of the " +
                "answer (logged above as \"MT5 library: …\"). " + older +
                "A shorter range (or one closer to today) fits in one answer.");
        }

        private readonly record struct TickRequestOutcome(bool Ended, long Received,
            int Containers, DateTime OldestVenue, DateTime NewestVenue);

        /// <summary>
        /// One <c>TickHistoryRequest</c> for venue day <paramref name="venueDay"/>, run until the
        /// end-of-data marker arrives or the broker falls silent. Ticks in the requested UTC range are
        /// delivered as each block arrives.
        /// </summary>
        private async Task<TickRequestOutcome> RequestTicksAsync(
            mtapi.mt5.MT5API api, string symbolKey, string name, DateTime venueDay,
            DateTime fromUtc, DateTime toUtc, Action<IReadOnlyList<TCQuote>> deliver, CancellationToken cancellationToken)
        {
            long lastEvent = DateTime.UtcNow.Ticks;
            int ended = 0;
            int containers = 0;
            long received = 0;
            long oldestVenueTicks = long.MaxValue, newestVenueTicks = 0;
            object spanGate = new();

            var handler = new mtapi.mt5.OnTickHistory((_, e) =>
            {
                // One MT5API instance raises OnTickHistory for every symbol, so callbacks meant
                // for other requests are ignored here.
                if (!string.Equals(e.Symbol, symbolKey, StringComparison.Ordinal)) return;
                Interlocked.Exchange(ref lastEvent, DateTime.UtcNow.Ticks);

                var ticks = e.Bars;
                // A null or empty Bars array is the end-of-data marker, and it still counts as an
                // event for the quiet timer above.
                if (ticks == null || ticks.Length == 0)
                {
                    Volatile.Write(ref ended, 1);
                    LogDebug($"MT5 OnTickHistory {symbolKey}: end of data", TCLogOrigin.MD);
                    return;
                }

                Interlocked.Add(ref received, ticks.Length);
                Interlocked.Increment(ref containers);
                lock (spanGate)
                {
                    // Only the first and last tick of each block are compared, so the span assumes
                    // ticks within a block are in time order.
                    if (ticks[0].Time.Ticks < oldestVenueTicks) oldestVenueTicks = ticks[0].Time.Ticks;
                    if (ticks[^1].Time.Ticks > newestVenueTicks) newestVenueTicks = ticks[^1].Time.Ticks;
                }

                var inRange = new List<TCQuote>(ticks.Length);
                // Bid and ask carry forward only within one block; every callback starts again
                // from zero.
                double bid = 0, ask = 0;
                int incomplete = 0;
                foreach (var tick in ticks)
                {
                    // Aggregated blocks carry zeros on the side they did not move; the consumer
                    // needs a complete quote, so the last known bid/ask is carried forward.
                    if (tick.Bid > 0) bid = tick.Bid;
                    if (tick.Ask > 0) ask = tick.Ask;

                    DateTime time = ToUtc(tick.Time);
                    // The range is half-open, [fromUtc, toUtc), which matches the filter used for
                    // minute bars.
                    if (time >= toUtc || time < fromUtc) continue;
                    // A tick is dropped until both sides have been seen, because TCQuote cannot
                    // hold a bid or ask of zero or below.
                    if (bid <= 0 || ask <= 0)
                    {
                        incomplete++;
                        continue;
                    }

                    // Base-pair fields are left blank here, like the quotes feed.
                    inRange.Add(new TCQuote(time, symbolKey, name, bid, ask));
                }

                LogDebug(
                    $"MT5 OnTickHistory {symbolKey}: {ticks.Length} tick(s) venue " +
                    $"{ticks[0].Time:yyyy-MM-dd HH:mm:ss} → {ticks[^1].Time:yyyy-MM-dd HH:mm:ss}, " +
                    $"{inRange.Count} in range" +
                    (incomplete > 0 ? $", {incomplete} before the first full bid/ask skipped" : ""),
                    TCLogOrigin.MD);

                if (inRange.Count > 0) deliver(inRange);
            });

            api.OnTickHistory += handler;

            try
            {
                LogDebug($"MT5 TickHistoryRequest {symbolKey} from venue day {venueDay:yyyy-MM-dd}", TCLogOrigin.MD);
                api.TickHistoryRequest(symbolKey, venueDay.Year, venueDay.Month, venueDay.Day);

                TimeSpan quiet;
                while (true)
                {
                    await Task.Delay(100, cancellationToken).ConfigureAwait(false);

                    // Quiet time is measured from the last callback of any kind for this symbol,
                    // so every block that arrives resets all three windows.
                    quiet = DateTime.UtcNow - new DateTime(Interlocked.Read(ref lastEvent), DateTimeKind.Utc);
                    // After the end marker only a short grace is waited.
                    if (Volatile.Read(ref ended) == 1 && quiet > TickHistoryQuiet)
                        break;

                    bool any = Interlocked.Read(ref received) > 0;
                    // With nothing received yet, the broker gets the full TickHistorySilence of 60
                    // s before the request fails outright with a TimeoutException.
                    if (!any && quiet > TickHistorySilence)
                        throw new TimeoutException(
                            $"MT5 sent no tick history for {TickHistorySilence.TotalSeconds:0} s");
                    // Once ticks have arrived, 15 s of silence counts as a stall; the loop exits
                    // without an exception and the outcome reports Ended = false.
                    if (any && quiet > TickHistoryStall)
                        break;
                }
            }
            finally
            {
                // The handler is removed before TickHistoryStop so a late callback cannot deliver
                // into a range the caller already treats as finished.
                api.OnTickHistory -= handler;
                try { api.TickHistoryStop(symbolKey); } catch { /* already finished */ }
            }

            DateTime oldest, newest;
            lock (spanGate)
            {
                // When no block arrived, oldest stays at long.MaxValue and is reported as
                // DateTime.MinValue rather than an impossible date.
                oldest = new DateTime(oldestVenueTicks == long.MaxValue ? 0 : oldestVenueTicks);
                newest = new DateTime(newestVenueTicks);
            }
            bool sawEnd = Volatile.Read(ref ended) == 1;
            LogDebug(
                $"MT5 tick history {symbolKey} from {venueDay:yyyy-MM-dd}: " +
                $"{Interlocked.Read(ref received)} tick(s) in {Volatile.Read(ref containers)} container(s) · " +
                (sawEnd ? "venue end of data" : $"stalled {TickHistoryStall.TotalSeconds:0} s without the end marker"),
                TCLogOrigin.MD);

            return new TickRequestOutcome(sawEnd, Interlocked.Read(ref received),
                Volatile.Read(ref containers), oldest, newest);
        }

        private void ConsumeOrderResponse(TCOrderResponse response)
        {
            ProcessOrderResponse(response);
        }

        // ────────────────────────────── Trading ──────────────────────────────

        public override TCOrder OpenTradeFromSource(string symbol, double lotSize, double price,
                                                    TCTradeDirection direction, string comment = "",
                                                    OrderOriginSourceEnum orderOriginSource = OrderOriginSourceEnum.Unknown,
                                                    string orderOriginSubSource = null!,
                                                    string orderOriginSubSourceID = null!,
                                                    TCTimeInForce timeInForce = TCTimeInForce.Day,
                                                    TCOpenTradeExtras fixExtras = null!)
        {
            try
            {
                LogInfo($"Opening trade: {symbol}, Size: {lotSize}, Direction: {direction}", TCLogOrigin.SYS);

                mtapi.mt5.Order result;
                if (direction == TCTradeDirection.BUY)
                {
                    result = _mt5Client!.OrderSend(
                        symbol: symbol,
                        cmd: mtapi.mt5.OrderType.Buy,
                        volume: lotSize,
                        price: price,
                        sl: 0,
                        tp: 0,
                        ticket: 0,
                        comment: comment,
                        magic: 0,
                        fillType: mtapi.mt5.FillPolicy.FOK,
                        tradeType: mtapi.mt5.TradeType.Market,
                        slippage: 0,
                        expiration: null,
                        expert: 0,
                        placedType: mtapi.mt5.PlacedType.Default);
                }
                else if (direction == TCTradeDirection.SELL)
                {
                    result = _mt5Client!.OrderSend(
                        symbol: symbol,
                        cmd: mtapi.mt5.OrderType.Sell,
                        volume: lotSize,
                        price: price,
                        sl: 0,
                        tp: 0,
                        ticket: 0,
                        comment: comment,
                        magic: 0,
                        fillType: mtapi.mt5.FillPolicy.FOK,
                        tradeType: mtapi.mt5.TradeType.Market,
                        slippage: 0,
                        expiration: null,
                        expert: 0,
                        placedType: mtapi.mt5.PlacedType.Default);
                }
                else
                {
                    var s = $"{GetType().Name}.OpenTradeFromSource() only supports " +
                            $"TCTradeDirection.BUY and TCTradeDirection.SELL! " +
                            $"Symbol: {symbol}, LotSize: {lotSize}, Price: {price}, " +
                            $"Direction: {direction}, Comment: {comment}";

                    LogFatal(s, TCLogOrigin.SYS);
                    SetStatus(TCConnectionStatus.FATAL);
                    throw new NotSupportedException(s);
                }

                // Success only means OrderSend returned a non-null order; the OrderProgress
                // callback reports the broker's final status on its own.
                var tcOrder = new TCOrder
                {
                    IsSuccess = result != null,
                    ResponsePrice = result?.OpenPrice ?? 0,
                    ResponseLotSize = result?.Volume ?? 0
                };

                LogInfo($"Trade opened successfully. Price: {tcOrder.ResponsePrice}", TCLogOrigin.SYS);
                return tcOrder;
            }
            catch (Exception ex)
            {
                LogError($"Failed to open trade: {ex.Message}", TCLogOrigin.SYS);
                return new TCOrder { IsSuccess = false, ResponsePrice = 0, ResponseLotSize = 0 };
            }
        }

        public override TCOrder CloseTradeFromSource(string orderID, double price, string comment = "")
        {
            try
            {
                LogInfo($"Closing trade: OrderID={orderID}, Price={price}, Comment={comment}", TCLogOrigin.SYS);

                // A ticket that is not numeric throws here, and the catch turns it into a failed
                // TCOrder.
                var ticket = long.Parse(orderID);

                // Get all open orders
                var openOrders = _mt5Client!.GetOpenedOrders(mtapi.mt5.OrderSort.OpenTime, true);

                // Find the exact order by ticket
                var orderToClose = openOrders.FirstOrDefault(p => p.Ticket == ticket);

                if (orderToClose == null)
                {
                    LogError($"No open position found with Ticket: {orderID}", TCLogOrigin.SYS);
                    return new TCOrder { IsSuccess = false, ResponsePrice = 0 };
                }

                LogInfo($"Found position: Symbol={orderToClose.Symbol}, Lots={orderToClose.Lots}, OpenPrice={orderToClose.OpenPrice}", TCLogOrigin.SYS);

                // The close is sent asynchronously and not awaited, so IsSuccess only says the
                // request was issued; the outcome comes back through OnOrderProgress.
                _mt5Client!.OrderCloseAsync(
                    _mt5Client.GetRequestId(),
                    ticket,
                    orderToClose.Symbol,
                    price,
                    orderToClose.Lots,
                    orderToClose.OrderType,
                    0, // Position
                    mtapi.mt5.FillPolicy.FOK,
                    0, // Slippage
                    comment,
                    0, // ExpertId
                    mtapi.mt5.PlacedType.Default // PlacedType
                );

                var tcOrder = new TCOrder
                {
                    IsSuccess = true
                };

                LogInfo($"Trade closed successfully. Close Price: {tcOrder.ResponsePrice}", TCLogOrigin.SYS);
                return tcOrder;
            }
            catch (Exception ex)
            {
                LogError($"Failed to close trade: {ex.Message}", TCLogOrigin.SYS);
                return new TCOrder { IsSuccess = false, ResponsePrice = 0 };
            }
        }

        /// <summary>
        /// Broker servers, from <see cref="MtApiIoBrokerCatalog"/>.
        /// </summary>
        public static Task<IReadOnlyList<TCBrokerServer>> GetBrokerServersAsync(
            HttpClient http,
            CancellationToken cancellationToken = default)
            => MtApiIoBrokerCatalog.FetchMt5Async(http, cancellationToken);
    }
}
