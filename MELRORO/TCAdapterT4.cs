/*
 * Connects to an MT4 server through a QuoteClient and an OrderClient built on it, and turns their
 * quotes, account data, symbols, open and past orders, M1 bars and order-progress events into the
 * base adapter's types. Connect creates and wires both clients. Disconnect and each reconnect
 * attempt tear them down through one shared routine, which unhooks the handlers before dropping
 * the references. A quote-client disconnect starts a background worker that retries the base
 * ConnectAsync until it succeeds or reconnecting is no longer allowed, then resubscribes the
 * recorded symbols. Orders are sent without waiting, and their outcomes come back through the
 * order-progress handler.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TradingAPI.MT4Server;

namespace MELRORO
{
    public class TCAdapterT4 : TCAdapterBase
    {
        /// <summary>
        /// Read on every connect for host, port and credentials, and by the reconnect loop for its
        /// interval and enable flag.
        /// </summary>
        public TCAdapterT4Settings Settings { get; }

        /// <summary>
        /// Null before Connect and after teardown; each reconnect attempt replaces it with a new
        /// instance.
        /// </summary>
        QuoteClient _quoteClient;
        /// <summary>
        /// Built from the quote client in Connect, so it shares that connection; used to send and
        /// close orders.
        /// </summary>
        OrderClient _orderClient;

        /// <summary>
        /// Guards the key set, which is used both by caller threads and by the reconnect worker on
        /// the thread pool.
        /// </summary>
        readonly object _subscribedSymbolsLock = new object();
        /// <summary>
        /// Holds every key passed to SubscribeSymbol and not since unsubscribed, so the replay
        /// after a reconnect can subscribe them on the new client. Ordinal comparison keeps keys
        /// that differ only in case as separate entries.
        /// </summary>
        readonly HashSet<string> _subscribedSymbolKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// A single-slot gate: a disconnect that arrives while a reconnect loop is running finds
        /// the slot taken, and its worker exits instead of starting a second loop.
        /// </summary>
        readonly SemaphoreSlim _nativeReconnectGate = new SemaphoreSlim(1, 1);

        public TCAdapterT4(TCAdapterT4Settings settings) : base(settings)
        {

            // Runs before Settings is assigned, so this class's Settings property is still null at
            // this point.
            LoadFeatureFlagsFromConfig();

            Settings = settings;
        }

        public override string GetIpOrHostForGeoLocationCheck()
        {
            return Settings?.Host;
        }

        public override int GetPortForPing()
        {
            // Returns 0 when no settings object is present.
            return Settings?.Port ?? 0;
        }

        /// <summary>
        /// Passes each quote's symbol, bid and ask straight to UpdateQuote.
        /// </summary>
        void OnQuoteReceived(object sender, QuoteEventArgs quote)
        {
            UpdateQuote(quote.Symbol, quote.Bid, quote.Ask);
        }

        /// <summary>
        /// Teardown unhooks this handler before it calls Disconnect, so a disconnect made by this
        /// class does not schedule a reconnect.
        /// </summary>
        void QuoteClient_OnDisconnect(object sender, DisconnectEventArgs args)
        {
            LogWarn(
                "MT4 QuoteClient disconnected; scheduling native reconnect if allowed.",
                TCLogOrigin.SYS);

            // The task is discarded so the library's event thread returns at once. The worker's
            // gate stops overlapping loops if several disconnects fire.
            _ = Task.Run(async () =>
            {
                await RunNativeReconnectWorkerAsync().ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Unhooks the handlers and drops both clients, logging and swallowing errors so that
        /// Disconnect and each reconnect attempt can carry on. The order client is only unhooked
        /// and nulled; only the quote client gets a Disconnect call.
        /// </summary>
        void TeardownMt4ClientsQuietly()
        {
            try
            {
                if (_quoteClient != null)
                {
                    try
                    {
                        // Unhooked first, so the Disconnect call below cannot reach
                        // QuoteClient_OnDisconnect and start another reconnect.
                        _quoteClient.OnDisconnect -= QuoteClient_OnDisconnect;
                    }
                    catch
                    {
                        // ignored
                    }

                    // Stops quotes from the old client from reaching UpdateQuote once a new client
                    // exists.
                    _quoteClient.OnQuote -= OnQuoteReceived;
                    try
                    {
                        _quoteClient.Disconnect();
                    }
                    catch (Exception ex)
                    {
                        LogDebug(
                            "MT4 QuoteClient.Disconnect during teardown: " + ex.Message,
                            TCLogOrigin.SYS);
                    }

                    // With the field null, SubscribeSymbol, the replay and the other null checks
                    // treat the adapter as having no client until Connect assigns one.
                    _quoteClient = null;
                }

                if (_orderClient != null)
                {
                    try
                    {
                        _orderClient.OnOrderProgress -= oc_OnOrderProgress;
                    }
                    catch
                    {
                        // ignored
                    }

                    _orderClient = null;
                }
            }
            catch (Exception ex)
            {
                LogError(
                    "Error during MT4 client teardown: " + ex.Message,
                    TCLogOrigin.SYS);
            }
        }

        async Task RunNativeReconnectWorkerAsync()
        {
            // WaitAsync(0) tries the gate without waiting; false means another loop already holds
            // it.
            if (!await _nativeReconnectGate.WaitAsync(0).ConfigureAwait(false))
            {
                return;
            }

            try
            {
                await RunNativeReconnectLoopAsync().ConfigureAwait(false);
            }
            finally
            {
                try
                {
                    // Released in finally so the gate reopens even if the loop throws, letting a
                    // later disconnect start a new loop.
                    _nativeReconnectGate.Release();
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Each attempt tears down, reconnects and then replays subscriptions, and the first
        /// success ends the loop. Attempts repeat at a fixed interval while the base flag allows
        /// them.
        /// </summary>
        async Task RunNativeReconnectLoopAsync()
        {
            // The configured seconds are clamped to at least 1: a setting of 0 or -3 gives 1 s,
            // and 5 gives 5 s. The delay does not grow between attempts.
            var delay = TimeSpan.FromSeconds(
                (long)Math.Max(1, Settings.AutoReconnectSecInterval));
            var attempt = 0;

            // Checked again before every attempt, so a change to this flag takes effect after the
            // current delay.
            while (CanAttemptNativeTransportReconnect)
            {
                attempt++;

                LogInfo(
                    $"MT4 native reconnect attempt {attempt} (next delay {delay.TotalSeconds}s)...",
                    TCLogOrigin.SYS);

                try
                {
                    // Status is set to ERROR at the start of every attempt. SetStatus failures are
                    // ignored so they cannot end the loop.
                    SetStatus(TCConnectionStatus.ERROR);
                }
                catch
                {
                    // ignored
                }

                // Clears any half-built clients left by the previous attempt before new ones are
                // created.
                TeardownMt4ClientsQuietly();

                try
                {
                    await ConnectAsync().ConfigureAwait(false);
                    // Runs only after the connect completes without throwing, because it needs the
                    // new quote client.
                    ReplayMt4BrokerSubscriptions();
                    LogInfo(
                        $"MT4 native reconnect succeeded after {attempt} attempt(s).",
                        TCLogOrigin.SYS);

                    return;
                }
                catch (Exception ex)
                {
                    LogError(
                        $"MT4 native reconnect attempt {attempt} failed: {ex.Message}",
                        TCLogOrigin.SYS);
                }

                try
                {
                    await Task.Delay(delay).ConfigureAwait(false);
                }
                catch
                {
                    // ignored
                }
            }

            // Reached only when the loop condition turned false. These two checks log a likely
            // cause in this order; if neither flag is set, nothing is logged.
            if (!Settings.AutoReconnectEnabled)
            {
                LogDebug(
                    "MT4 native reconnect skipped (AutoReconnect disabled).",
                    TCLogOrigin.SYS);
            }
            else if (IsUserStopRequested)
            {
                LogDebug(
                    "MT4 native reconnect stopped (user stop).",
                    TCLogOrigin.SYS);
            }
        }

        /// <summary>
        /// Copies the keys under the lock and subscribes outside it, so no network call runs while
        /// the lock is held. A failure on one key is logged and the rest go on. The logged count is
        /// the number of keys tried, not the number that succeeded.
        /// </summary>
        void ReplayMt4BrokerSubscriptions()
        {
            List<string> keys;
            lock (_subscribedSymbolsLock)
            {
                keys = new List<string>(_subscribedSymbolKeys);
            }

            if (keys.Count == 0)
            {
                return;
            }

            foreach (var key in keys)
            {
                try
                {
                    // Checked for each key because the client's state can change during the
                    // replay; keys are skipped while it is absent or not connected.
                    if (_quoteClient != null && _quoteClient.Connected)
                    {
                        _quoteClient.Subscribe(key);
                    }
                }
                catch (Exception ex)
                {
                    LogWarn(
                        "MT4 resubscribe failed for " + key + ": " + ex.Message,
                        TCLogOrigin.SYS);
                }
            }

            LogInfo(
                $"MT4 replayed {keys.Count} broker subscription(s).",
                TCLogOrigin.SYS);
        }

        /// <summary>
        /// Builds a new QuoteClient, hooks both events before Connect, then builds the OrderClient
        /// on it. Errors are logged and rethrown, so a reconnect attempt that calls this counts as
        /// failed.
        /// </summary>
        protected override void Connect()
        {
            try
            {
                LogInfo($"Connecting to MT4 server at {Settings.Host}" +
                        $":{Settings.Port}", TCLogOrigin.SYS);

                _quoteClient = new QuoteClient();
                _quoteClient.Init(Settings.Username, Settings.Password,
                                  Settings.Host, Settings.Port);
                _quoteClient.OnQuote += OnQuoteReceived;
                _quoteClient.OnDisconnect += QuoteClient_OnDisconnect;
                _quoteClient.Connect();

                // The order client takes the quote client, so it is created only after that
                // client's Connect has returned.
                _orderClient = new OrderClient(_quoteClient);
                _orderClient.OnOrderProgress += oc_OnOrderProgress;

                LogInfo($"Connected to MT4 server successfully", TCLogOrigin.SYS);
            }
            catch (Exception ex)
            {
                LogError("Failed to connect to MT4 server: " + ex.Message, TCLogOrigin.SYS);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        protected override void Disconnect()
        {
            try
            {
                LogInfo("Disconnecting from MT4 server", TCLogOrigin.SYS);
                // Uses the same teardown as the reconnect loop; since it unhooks OnDisconnect
                // first, a deliberate disconnect does not start the reconnect worker.
                TeardownMt4ClientsQuietly();
                LogInfo("Disconnected from MT4 server", TCLogOrigin.SYS);
            }
            catch (Exception ex)
            {
                LogError("Error during disconnect: " + ex.Message, TCLogOrigin.SYS);
            }
        }

        public override void LoadAccountInfo()
        {
            LogInfo("Loading account info from MT4", TCLogOrigin.SYS);
            // Without a client, the account fields keep whatever values they held before.
            if (_quoteClient == null)
            {
                LogWarn("LoadAccountInfo: quote client not connected.",
                    TCLogOrigin.SYS);
                return;
            }

            try
            {
                Balance = _quoteClient.AccountBalance;
                Equity = _quoteClient.AccountEquity;
                Margin = _quoteClient.AccountMargin;
                FreeMargin = _quoteClient.AccountFreeMargin;
                // Margin level is equity over margin as a percentage: equity 10,500 and margin
                // 2,100 give 500. With no margin in use it is reported as 0 instead of dividing by
                // zero.
                MarginLevelPercent = Margin > 0 ? (Equity / Margin) * 100 : 0;
                Leverage = _quoteClient.AccountLeverage;
                Currency = _quoteClient.Account.currency ?? "";
                // Any account type other than Demo maps to LIVE.
                AccountType = _quoteClient.AccountType == TradingAPI.MT4Server.AccountType.Demo
                    ? TCAccountType.DEMO
                    : TCAccountType.LIVE;
            }
            catch (Exception ex)
            {
                LogError("Failed to load account info: " + ex.Message, TCLogOrigin.SYS);
            }
        }

        /// <summary>
        /// Fetches the details for each symbol one by one. Any exception throws away the partial
        /// list and returns an empty one.
        /// </summary>
        public override List<TCSymbolInfo> LoadSymbolInfo()
        {
            try
            {
                LogInfo("Loading symbol info from MT4", TCLogOrigin.SYS);
                var symbols = new List<TCSymbolInfo>();
                if (_quoteClient.Symbols != null)
                {
                    // Works on a copy of the client's symbol list, taken before the loop.
                    var symbolList = _quoteClient.Symbols.ToList().ToArray();
                    foreach (var symbol in symbolList)
                    {
                        TradingAPI.MT4Server.SymbolInfo originalInfo =
                            _quoteClient.GetSymbolInfo(symbol);

                        // When the extended info exists, contract size, point and bid tick value
                        // come from it. Otherwise the basic fields are used and TickValue stays 0.
                        TradingAPI.MT4Server.SymbolInfoEx originalInfoEx = originalInfo.Ex;
                        // The MT4 symbol name serves as both key and name, and the profit currency
                        // copies the symbol's Currency.
                        TCSymbolInfo newInfo = new TCSymbolInfo
                        {
                            SymbolKey = symbol,
                            Name = symbol,
                            Digits = originalInfo.Digits,
                            ContractSize = (originalInfoEx != null ? originalInfoEx.contract_size : originalInfo.ContractSize),
                            TickSize = (originalInfoEx != null ? originalInfoEx.point : originalInfo.Point),
                            TickValue = (originalInfoEx != null ? originalInfoEx.bid_tickvalue : 0),
                            Currency = originalInfo.Currency ?? "",
                            ProfitCurrency = originalInfo.Currency ?? "",
                            SpreadPoints = originalInfo.Spread
                        };

                        symbols.Add(newInfo);
                    }
                }

                LogInfo($"Symbol info loaded. Symbols count: {symbols.Count}", TCLogOrigin.SYS);

                return symbols;
            }
            catch (Exception ex)
            {
                LogError("Failed to load symbol info: " + ex.Message, TCLogOrigin.SYS);
                return new List<TCSymbolInfo>();
            }
        }

        public override IEnumerable<TCTrade> LoadTradesFromSource()
        {
            try
            {
                LogInfo("Loading open trades from MT4", TCLogOrigin.SYS);
                var trades = new List<TCTrade>();
                // Every opened order is returned. An order whose type is neither Op.Buy nor
                // Op.Sell gets direction NONE.
                var orders = _quoteClient.GetOpenedOrders();
                foreach (Order order in orders)
                {
                    // TradeID is the ticket in decimal form; CloseTradeFromSource matches order
                    // IDs against this same form.
                    var trade = new TCTrade
                    {
                        TradeID = order.Ticket.ToString(),
                        SymbolKey = order.Symbol, // T4 has no concept of instrument external IDs.
                        LotSize = order.Lots,
                        OpenPrice = order.OpenPrice,
                        OpenTime = order.OpenTime,
                        Comment = order.Comment,
                        Direction = order.Type == Op.Buy ? TCTradeDirection.BUY :
                                   order.Type == Op.Sell ? TCTradeDirection.SELL :
                                   TCTradeDirection.NONE,
                        AdapterID = Settings.ID,
                        AdapterType = GetType().Name,
                    };

                    trades.Add(trade);
                }

                LogInfo($"Loaded {trades.Count} open trades", TCLogOrigin.SYS);
                return trades;

            }
            catch (Exception ex)
            {
                LogError("Failed to load trades: " + ex.Message, TCLogOrigin.SYS);
                return new List<TCTrade>();
            }
        }

        public override IEnumerable<TCTradeHistory> LoadTradesHistoryFromSource()
        {
            var historicalTrades = new List<TCTradeHistory>();
            // The window is the last 360 days in local time, ending now.
            var from = DateTime.Now.AddDays(-360);
            var to = DateTime.Now;

            var orders = _quoteClient.DownloadOrderHistory(from, to);
            foreach (Order order in orders)
            {
                // The symbol is passed for both of the first two symbol arguments.
                var tradeHistory = new TCTradeHistory(
                    order.Ticket.ToString(),
                    order.Symbol,
                    order.Symbol,
                    order.Type == Op.Buy ? TCTradeDirection.BUY :
                    order.Type == Op.Sell ? TCTradeDirection.SELL : TCTradeDirection.NONE,
                    order.Lots,
                    order.OpenPrice,
                    order.OpenTime,
                    order.ClosePrice,
                    order.CloseTime,
                    order.Comment,
                    Settings.ID,
                    GetType().Name,
                    false);

                historicalTrades.Add(tradeHistory);
            }

            return historicalTrades;
        }

        /// <summary>
        /// Recorded even when no client exists, so a later reconnect replay includes it. Adding a
        /// key twice leaves one entry.
        /// </summary>
        public override void SubscribeSymbol(string symbolKey)
        {
            lock (_subscribedSymbolsLock)
            {
                _subscribedSymbolKeys.Add(symbolKey);
            }

            _quoteClient?.Subscribe(symbolKey);
        }

        /// <summary>
        /// Removing the key keeps it out of later replays; removing a key that is not present has
        /// no effect.
        /// </summary>
        public override void UnsubscribeSymbol(string symbolKey)
        {
            lock (_subscribedSymbolsLock)
            {
                _subscribedSymbolKeys.Remove(symbolKey);
            }

            _quoteClient?.Unsubscribe(symbolKey);
        }

        /// <summary>
        /// The client's ServerTimeZone is taken as minutes, so 120 gives +2 h. Returns zero when
        /// the client is not connected or the read throws.
        /// </summary>
        public override TimeSpan VenueTimeOffset
        {
            get
            {
                try
                {
                    // A local copy, so the connected check and the ServerTimeZone read both use
                    // the same client even if the field is cleared in between.
                    var client = _quoteClient;
                    return client is { Connected: true }
                        ? TimeSpan.FromMinutes(client.ServerTimeZone)
                        : TimeSpan.Zero;
                }
                catch
                {
                    return TimeSpan.Zero;
                }
            }
        }

        /// <summary>
        /// Builds one UTC day of M1 bars. Every failure path returns an empty bar set instead of
        /// throwing.
        /// </summary>
        public override TCOHLCV LoadOHLCV(string symbolKey, DateTime day)
        {
            // The date part of day is treated as a UTC date whatever its Kind: 17:40 on a given
            // day becomes 00:00 UTC of that date, and dayEnd is 00:00 UTC of the next date.
            var dayStart = DateTime.SpecifyKind(day.Date, DateTimeKind.Utc);
            var dayEnd   = dayStart.AddDays(1);
            // The name comes from the base Symbols map when the key is known; otherwise it is
            // empty.
            var symbolName = Symbols.TryGetValue(symbolKey, out var info) ? info.Name ?? "" : "";

            try
            {
                if (_quoteClient is not { Connected: true })
                {
                    LogWarn(
                        $"MT4 OHLCV {symbolKey} {dayStart:yyyy-MM-dd}: not connected, no bars",
                        TCLogOrigin.MD);
                    return new TCOHLCV(symbolKey, symbolName, dayStart, Array.Empty<TCOHLCVPrice>());
                }

                // This subscription is not added to the tracked key set, so a reconnect does not
                // replay it and this method never unsubscribes it.
                _quoteClient.Subscribe(symbolKey);

                // Polls every 20 ms for up to 10 s until the client reports a server time. This
                // blocks the calling thread.
                var wait = DateTime.UtcNow.AddSeconds(10);
                while (_quoteClient.ServerTime == default(DateTime) &&
                       DateTime.UtcNow < wait)
                {
                    Thread.Sleep(20);
                }

                // Without a server time, no history request is made.
                if (_quoteClient.ServerTime == default(DateTime))
                {
                    LogWarn(
                        $"MT4 OHLCV {symbolKey} {dayStart:yyyy-MM-dd}: ServerTime not available, cannot request quote history",
                        TCLogOrigin.MD);
                    return new TCOHLCV(symbolKey, symbolName, dayStart, Array.Empty<TCOHLCVPrice>());
                }

                var sw = Stopwatch.StartNew();
                // Asks for M1 bars starting at the venue-time form of the UTC day start. A null
                // result becomes an empty array.
                var bars = _quoteClient
                    .DownloadQuoteHistory(symbolKey, Timeframe.M1,
                        ToVenueTime(dayStart), 0)
                    ?? Array.Empty<global::TradingAPI.MT4Server.Bar>();

                // Each bar's time goes back through ToUtc. Bars outside [dayStart, dayEnd) are
                // dropped, and the rest are sorted by time.
                var prices = bars
                    .Select(b => new TCOHLCVPrice(
                        time:   ToUtc(b.Time),
                        open:   b.Open,
                        high:   b.High,
                        low:    b.Low,
                        close:  b.Close,
                        volume: b.Volume))
                    .Where(p => p.Time >= dayStart && p.Time < dayEnd)
                    .OrderBy(p => p.Time)
                    .ToArray();

                LogDebug(
                    $"MT4 DownloadQuoteHistory {symbolKey} M1 venue {ToVenueTime(dayStart):yyyy-MM-dd HH:mm}: " +
                    $"{bars.Length} bar(s) returned, {prices.Length} in UTC day {dayStart:yyyy-MM-dd} · {sw.ElapsedMilliseconds} ms",
                    TCLogOrigin.MD);

                return new TCOHLCV(symbolKey, symbolName, dayStart, prices);
            }
            catch (Exception ex)
            {
                LogError(
                    $"MT4 OHLCV {symbolKey} {dayStart:yyyy-MM-dd} failed: {ex.Message}",
                    TCLogOrigin.MD);
                return new TCOHLCV(symbolKey, symbolName, dayStart, Array.Empty<TCOHLCVPrice>());
            }
        }

        void ConsumeOrderResponse(TCOrderResponse response)
        {
            ProcessOrderResponse(response);
        }

        /// <summary>
        /// Only Exception, Timeout and Rejected produce text; any other type gives an empty string.
        /// A non-blank comment is trimmed and added, so Rejected with comment " no money " gives
        /// "Order Rejected. no money".
        /// </summary>
        static string GetOrderRejectionReason(global::TradingAPI.MT4Server.ProgressType responseType, string orderComment)
        {
            var header = responseType switch
            {
                global::TradingAPI.MT4Server.ProgressType.Exception => "Order Exception",
                global::TradingAPI.MT4Server.ProgressType.Timeout => "Order Timeout",
                global::TradingAPI.MT4Server.ProgressType.Rejected => "Order Rejected",
                _ => ""
            };

            if (string.IsNullOrWhiteSpace(header))
            {
                return "";
            }

            var details = orderComment?.Trim();
            return string.IsNullOrWhiteSpace(details)
                ? header
                : header + ". " + details;
        }

        /// <summary>
        /// Turns each progress event into a response. IsSuccess is true for the seven listed types.
        /// OrderType is OPEN for Opened and Accepted, CLOSE for Closed, ClosedBy and
        /// MultipleClosedBy, and NONE otherwise, which includes InProcess and Modified even though
        /// they count as success. Price is always the order's open price, close events included.
        /// </summary>
        void oc_OnOrderProgress(object sender, global::TradingAPI.MT4Server.OrderProgressEventArgs args)
        {
            var order = args.Order;
            var responseType = args.Type;
            var response = new TCOrderResponse
            {
                OrderID = order.Ticket.ToString(),
                SymbolKey = order.Symbol,
                Price = order.OpenPrice,
                LotSize = order.Lots,
                IsSuccess = responseType == global::TradingAPI.MT4Server.ProgressType.Accepted
                            || responseType == global::TradingAPI.MT4Server.ProgressType.InProcess
                            || responseType == global::TradingAPI.MT4Server.ProgressType.Opened
                            || responseType == global::TradingAPI.MT4Server.ProgressType.Closed
                            || responseType == global::TradingAPI.MT4Server.ProgressType.Modified
                            || responseType == global::TradingAPI.MT4Server.ProgressType.ClosedBy
                            || responseType == global::TradingAPI.MT4Server.ProgressType.MultipleClosedBy,
                ErrorMessage = GetOrderRejectionReason(responseType, order.Comment),
                Comment = order.Comment,
                OrderType = responseType == global::TradingAPI.MT4Server.ProgressType.Opened || responseType == global::TradingAPI.MT4Server.ProgressType.Accepted ? TCOrderType.OPEN :
                       responseType == global::TradingAPI.MT4Server.ProgressType.Closed || responseType == global::TradingAPI.MT4Server.ProgressType.ClosedBy || responseType == global::TradingAPI.MT4Server.ProgressType.MultipleClosedBy ? TCOrderType.CLOSE :
                       TCOrderType.NONE,
                Direction = order.Type == global::TradingAPI.MT4Server.Op.Buy ? TCTradeDirection.BUY :
                                       order.Type == global::TradingAPI.MT4Server.Op.Sell ? TCTradeDirection.SELL :
                                       TCTradeDirection.NONE,

                AdapterID = Settings.ID,
                AdapterType = GetType().Name
            };

            ConsumeOrderResponse(response);
        }

        /// <summary>
        /// Sends the order without waiting and at once returns success with the requested price and
        /// lots. The broker's result arrives later through oc_OnOrderProgress.
        /// </summary>
        public override TCOrder OpenTradeFromSource(string symbol, double lotSize,
            double price, TCTradeDirection direction, string comment = "",
            OrderOriginSourceEnum orderOriginSource = OrderOriginSourceEnum.Unknown,
            string orderOriginSubSource = null, string orderOriginSubSourceID = null,
            TCTimeInForce timeInForce = TCTimeInForce.Day,
            TCOpenTradeExtras fixExtras = null)
        {
            if (TCTradeDirection.BUY == direction)
            {
                _orderClient.OrderSendAsync(symbol, TradingAPI.MT4Server.Op.Buy, lotSize, price, 0, 0, 0, comment, 0);
                return new TCOrder() { IsSuccess = true, ResponsePrice = price, ResponseLotSize = lotSize };

            }
            else if (TCTradeDirection.SELL == direction)
            {
                _orderClient.OrderSendAsync(symbol, TradingAPI.MT4Server.Op.Sell, lotSize, price, 0, 0, 0, comment, 0);
                return new TCOrder() { IsSuccess = true, ResponsePrice = price, ResponseLotSize = lotSize };
            }

            // Any direction other than BUY or SELL is treated as fatal: it is logged, the status
            // is set to FATAL, and NotImplementedException is thrown.
            var message = $"{GetType().Name}.OpenTradeFromSource() only supports " +
              $"TCTradeDirection.BUY and TCTradeDirection.SELL! " +
              $"Symbol: {symbol}, LotSize: {lotSize}, Price: {price}, " +
              $"Direction: {direction}, Comment: {comment}";
            LogFatal(message, TCLogOrigin.SYS);

            SetStatus(TCConnectionStatus.FATAL);
            throw new NotImplementedException(message);
        }

        public override TCOrder CloseTradeFromSource(string orderID, double price, string comment = "")
        {
            try
            {
                LogInfo($"Closing trade: Order ID {orderID} at {price}", TCLogOrigin.SYS);
                // Finds the ticket among the orders open right now by comparing its decimal string
                // with orderID.
                var order = _quoteClient.GetOpenedOrders().FirstOrDefault(o => o.Ticket.ToString() == orderID);
                if (order == null)
                {
                    LogError("Order with ID " + orderID + " not found.", TCLogOrigin.SYS);
                    return new TCOrder { IsSuccess = false };
                }

                // A match above means orderID equals a ticket's string form, so int.Parse gives
                // back that ticket. The order's full lot size is closed, and success means the
                // close was sent, not that it was filled.
                _orderClient.OrderCloseAsync(order.Symbol, int.Parse(orderID), order.Lots, price, 0);
                return new TCOrder() { IsSuccess = true };
            }
            catch (Exception ex)
            {
                LogError("Failed to close trade: " + ex.Message, TCLogOrigin.SYS);
                return new TCOrder() { IsSuccess = false };
            }
        }

        /// <summary>
        /// Fetches the MT4 broker server catalog. Returned instances can be
        /// copied into <see cref="TCAdapterT4Settings"/>.
        /// </summary>
        public static Task<IReadOnlyList<TCBrokerServer>> GetBrokerServersAsync(
            HttpClient http,
            System.Threading.CancellationToken cancellationToken = default)
            => MtApiIoBrokerCatalog.FetchMt4Async(http, cancellationToken);
    }
}
