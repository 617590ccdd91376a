/*
 * Defines raw FIX session states and ITCAdapter, the contract an adapter exposes to its host. The
 * contract is grouped by concern: logging with per-level counters and a log cache, connection
 * status and uptime, account figures, symbol metadata, quotes, order books, candles and tick
 * history, trades, trade history and orders, startup progress, and connection validation. Data is
 * pushed through settable Action callbacks and can also be read back from read-only dictionaries
 * keyed by string. Most groups carry an Enabled...Base flag with a setter.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MELRORO
{
    /// <summary>
    /// FIX session connection lifecycle.
    /// </summary>
    public enum FixRawSessionState
    {
        /// <summary>
        /// Numbered from Disconnected 0 to Established 3, so an unset field reads as Disconnected.
        /// </summary>
        Disconnected = 0,
        Connecting = 1,
        AwaitingLogon = 2,
        Established = 3
    }

    // ================================================================
    //  Session-level interface
    // ================================================================
    public interface ITCAdapter
    {
        // --------------------------------------------------------
        //  Common
        // --------------------------------------------------------
        TCAdapterBaseSettings Settings { get; }
        /// <summary>
        /// Unlike Settings, this id has a setter, so it can change after the adapter is created.
        /// </summary>
        int InternalTradingAccountId { get; set; }

        /// <summary>
        /// Each callback here is a property, not an event: assigning with = replaces any earlier
        /// handler, += combines through get and set, and the value can be null until assigned.
        /// </summary>
        Action<TCLogRecord> OnLog { get; set; }
        /// <summary>
        /// There is one counter per TCLogLevel member; ClearLogCounters and ClearCachedLogs are
        /// separate calls, so counters and cached records can be reset independently.
        /// </summary>
        long LogCounterDebug { get; }
        long LogCounterInfo  { get; }
        long LogCounterWarn  { get; }
        long LogCounterError { get; }
        long LogCounterFatal { get; }
        /// <summary>
        /// isAscending defaults to true; passing false asks for the cached records in descending
        /// order.
        /// </summary>
        TCLogRecord[] GetCachedLogs(bool isAscending = true);
        void ClearCachedLogs();
        void ClearLogCounters();

        /// <summary>
        /// Pushes each TCConnectionStatus change, while ConnectionStatus gives the same value on
        /// demand.
        /// </summary>
        Action<TCConnectionStatus> OnConnectionChange { get; set; }
        TCConnectionStatus ConnectionStatus { get; }
        DateTime TimestampStarted { get; }
        DateTime TimestampStopped { get; }
        TimeSpan Uptime { get; }

        /// <summary>
        /// These are awaitable, while Start and Stop further down are synchronous void methods;
        /// both pairs sit on the same contract.
        /// </summary>
        Task ConnectAsync();
        Task DisconnectAsync();

        // --------------------------------------------------------
        //  Account info
        // --------------------------------------------------------
        bool EnabledAccountBase { get; set; }

        /// <summary>
        /// The account figures have getters only, and the section's one method,
        /// LoadAccountInfoAsync, takes no arguments and returns no data, so results can only be
        /// read back through these properties.
        /// </summary>
        TCAccountType AccountType { get; }
        double Balance { get; }
        double Equity { get; }
        double Margin { get; }
        double FreeMargin { get; }
        double MarginLevelPercent { get; }
        int Leverage { get; }
        string Currency { get; }

        Task LoadAccountInfoAsync();

        // --------------------------------------------------------
        //  Symbol info
        // --------------------------------------------------------
        bool EnabledSymbolInfoBase { get; set; }

        /// <summary>
        /// Delivers the whole symbol map in one call rather than one symbol at a time.
        /// </summary>
        Action<IReadOnlyDictionary<string, TCSymbolInfo>> OnSymbolsUpdate { get; set; }

        IReadOnlyDictionary<string, TCSymbolInfo> Symbols { get; }
        long SymbolsCount { get; }
        /// <summary>
        /// symbolKey is the same string key used by Symbols, Quotes, OrderBooks and the subscribe
        /// methods.
        /// </summary>
        TCSymbolInfo GetSymbolInfo(string symbolKey);
        
        Task LoadSymbolInfoAsync();

        // --------------------------------------------------------
        //  Quotes
        // --------------------------------------------------------
        bool EnabledQuoteBase { get; set; }

        // Counters
        TCCounter CounterQuotes { get; }

        // Processed quotes handler & count
        Action<TCQuote> OnQuote { get; set; }

        // Symbols subscribe/unsubscribe handlers
        Action<TCQuoteItem, bool> OnSymbolSubscribe { get; set; }
        Action<TCQuoteItem, bool> OnSymbolUnsubscribe { get; set; }

        /// <summary>
        /// DeadMessageSymbols maps a symbol key to a long count beside the overall
        /// DeadMessageQuotesCount, and ClearDeadMessageSymbols has an overload that takes one
        /// symbolKey.
        /// </summary>
        IReadOnlyDictionary<string, TCQuoteItem> Quotes { get; }
        long ProcessedQuotesCount { get; }
        long DeadMessageQuotesCount { get; }
        IReadOnlyDictionary<string, long> DeadMessageSymbols { get; }

        /// <summary>
        /// Parameters come in the order bid, then ask, so swapping them silently inverts the
        /// spread.
        /// </summary>
        void UpdateQuote(string symbolKey, double bid, double ask);
        TCQuoteItem GetQuote(string symbolKey);
        
        /// <summary>
        /// The quote subscribe methods return void, unlike SubscribeOrderBook and
        /// UnsubscribeOrderBook, which return bool, so these four give the caller no result to
        /// check.
        /// </summary>
        void Subscribe(string symbolKey);
        void Unsubscribe(string symbolKey);
        void SubscribeAll();
        void UnsubscribeAll();

        void ClearDeadMessageSymbols();
        void ClearDeadMessageSymbols(string symbolKey);
        void ClearQuotesCounters();

        // --------------------------------------------------------
        //  OrderBook
        // --------------------------------------------------------
        bool EnabledOrderBookBase { get; set; }

        /// <summary>
        /// SupportsOrderBook covers the whole adapter, while SymbolSupportsOrderBook is asked per
        /// symbol key.
        /// </summary>
        bool SupportsOrderBook { get; }
        /// <summary>
        /// The contract sets no range for OrderBookMaxLevels, and it has a setter, so zero or
        /// negative values are not excluded by the type.
        /// </summary>
        int OrderBookMaxLevels { get; set; }

        // Counters
        TCCounter CounterOrderBooks { get; }
        long ProcessedOrderBooksCount { get; }
        long DeadMessageOrderBooksCount { get; }

        // Processed orderBooks handlers
        Action<TCOrderBook> OnOrderBook { get; set; }

        // OrderBooks subscribe/unsubscribe handlers
        Action<TCOrderBookItem, bool> OnOrderBookSubscribe { get; set; }
        Action<TCOrderBookItem, bool> OnOrderBookUnsubscribe { get; set; }

        IReadOnlyDictionary<string, TCOrderBookItem> OrderBooks { get; }

        /// <summary>
        /// SubscribeOrderBook and UnsubscribeOrderBook report a bool, while
        /// UnsubscribeAllOrderBooks returns nothing.
        /// </summary>
        bool SymbolSupportsOrderBook(string symbolKey);
        TCOrderBook GetOrderBook(string symbolKey);
        bool SubscribeOrderBook(string symbolKey);
        bool UnsubscribeOrderBook(string symbolKey);
        void UnsubscribeAllOrderBooks();

        // --------------------------------------------------------
        //  OHLCVs
        // --------------------------------------------------------
        bool EnabledOHLCVBase { get; set; }

        // Processed candles handler
        Action<TCOHLCV, bool> OnOHLCV { get; set; }

        /// <summary>
        /// OHLCVProcessingTimeMs is a double in milliseconds, kept apart from the
        /// ProcessedOHLCVCount tally.
        /// </summary>
        long ProcessedOHLCVCount { get; }
        double OHLCVProcessingTimeMs { get; }
        long DeadMessageOHLCVCount { get; }
        IReadOnlyDictionary<string, long> DeadMessageOHLCVs { get; }
        /// <summary>
        /// This lookup takes a symbol key and a DateTime named day, with no TCBarTimeframe
        /// argument.
        /// </summary>
        TCOHLCV GetOHLCV(string symbolKey, DateTime day);

        bool SupportsOHLCV { get; }

        /// <summary>
        /// Most recently computed venue offset from UTC.
        /// </summary>
        TimeSpan VenueTimeOffset { get; }
        Action<TCOHLCVHistory, bool> OnOHLCVHistory { get; set; }

        /// <summary>
        /// fromUtc and toUtc name a UTC range; progress defaults to null and cancellationToken to
        /// default, which is CancellationToken.None.
        /// </summary>
        Task<TCOHLCVHistory> LoadOHLCVHistoryAsync(
            string symbolKey,
            TCBarTimeframe timeframe,
            DateTime fromUtc,
            DateTime toUtc,
            IProgress<TCOHLCVHistoryProgress>? progress = null,
            CancellationToken cancellationToken = default);

        bool SupportsTickHistory { get; }
        Action<TCTickHistory, bool> OnTickHistory { get; set; }

        /// <summary>
        /// Besides the final TCTickHistory, onBatch can receive lists of TCQuote along the way;
        /// onBatch and progress both default to null.
        /// </summary>
        Task<TCTickHistory> LoadTickHistoryAsync(
            string symbolKey,
            DateTime fromUtc,
            DateTime toUtc,
            Action<IReadOnlyList<TCQuote>>? onBatch = null,
            IProgress<TCTickHistoryProgress>? progress = null,
            CancellationToken cancellationToken = default);

        void ClearDeadMessageOHLCVs();
        void ClearDeadMessageOHLCVs(string symbolKey);
        void ClearOHLCVCounters();

        // --------------------------------------------------------
        //  Trades and Orders
        // --------------------------------------------------------
        bool EnabledTradesBase { get; set; }
        /// <summary>
        /// OnTradesLoad passes an array plus a bool, while Trades exposes the same trades keyed by
        /// string.
        /// </summary>
        Action<TCTrade[], bool> OnTradesLoad { get; set; }
        IReadOnlyDictionary<string, TCTrade> Trades { get; }
        long TradesCount { get; }

        IReadOnlyDictionary<string, TCSymbolInfo> GetTradingSymbols();
        /// <summary>
        /// LoadTrades and LoadTradesHistory are synchronous void calls, unlike LoadAccountInfoAsync
        /// and LoadSymbolInfoAsync.
        /// </summary>
        void LoadTrades();

        bool EnabledTradesHistoryBase { get; set; }
        Action<TCTradeHistory[], bool> OnTradesHistoryLoad { get; set; }
        IReadOnlyDictionary<string, TCTradeHistory> TradesHistory { get; }
        long TradesHistoryCount { get; }

        void LoadTradesHistory();

        bool EnabledOrdersBase { get; set; }

        Action<TCOrder> OnOrder { get; set; }
        IReadOnlyDictionary<string, TCOrder> Orders { get; }
        /// <summary>
        /// LastOrders is a TCPreAllocatedCache of TCOrder, held separately from the Orders
        /// dictionary.
        /// </summary>
        TCPreAllocatedCache<TCOrder> LastOrders { get; }
        long ProcessedOrdersCount { get; }

        /// <summary>
        /// Returns a TCOrder directly rather than a Task. Only symbol, lotSize, price and direction
        /// are required; comment defaults to an empty string, timeInForce to Day, the origin
        /// sub-source values and fixExtras to null, and simulationOrderProcessingMs to 50. C# binds
        /// optional values from the static type at the call site, so calls made through ITCAdapter
        /// use these defaults even if an implementation declares others.
        /// </summary>
        TCOrder OpenTrade(string symbol, double lotSize, double price, TCTradeDirection direction, string comment = "", OrderOriginSourceEnum orderOriginSource = OrderOriginSourceEnum.Unknown, string orderOriginSubSource = null, string orderOriginSubSourceID = null, TCTimeInForce timeInForce = TCTimeInForce.Day, TCOpenTradeExtras fixExtras = null, bool isSimulation = false, int simulationOrderProcessingMs = 50);
        /// <summary>
        /// Names the trade only by orderID and price, with no lot size or direction, unlike
        /// IExternalApiClient.CloseTrade; its simulation defaults match OpenTrade.
        /// </summary>
        TCOrder CloseTrade(string orderID, double price, string comment = "", OrderOriginSourceEnum orderOriginSource = OrderOriginSourceEnum.Unknown, string orderOriginSubSource = null, string orderOriginSubSourceID = null, bool isSimulation = false, int simulationOrderProcessingMs = 50);

        // --------------------------------------------------------
        //  Connection progress
        // --------------------------------------------------------
        Action<TCConnectionProgressStatus> OnConnectionProgress { get; set; }
        TCConnectionProgressStatus ProgressStatus { get; }

        /// <summary>
        /// STARTING has only a timestamp, with no duration or result.
        /// </summary>
        DateTime TsProgressStatus_STARTING { get; }

        /// <summary>
        /// From CONNECTED to READY each stage exposes a timestamp, a TimeSpan duration and a
        /// TCConnectionProgressResult, whose default is NOT_STARTED.
        /// </summary>
        DateTime TsProgressStatus_CONNECTED { get; }
        TimeSpan DurationProgressStatus_CONNECTED { get; }
        TCConnectionProgressResult ResultProgressStatus_CONNECTED { get; }

        DateTime TsProgressStatus_ACCOUNT_LOADED { get; }
        TimeSpan DurationProgressStatus_ACCOUNT_LOADED { get; }
        TCConnectionProgressResult ResultProgressStatus_ACCOUNT_LOADED { get; }

        DateTime TsProgressStatus_SYMBOLS_LOADED { get; }
        TimeSpan DurationProgressStatus_SYMBOLS_LOADED { get; }
        TCConnectionProgressResult ResultProgressStatus_SYMBOLS_LOADED { get; }

        DateTime TsProgressStatus_TRADES_LOADED { get; }
        TimeSpan DurationProgressStatus_TRADES_LOADED { get; }
        TCConnectionProgressResult ResultProgressStatus_TRADES_LOADED { get; }

        DateTime TsProgressStatus_TRADES_HISTORY_LOADED { get; }
        TimeSpan DurationProgressStatus_TRADES_HISTORY_LOADED { get; }
        TCConnectionProgressResult ResultProgressStatus_TRADES_HISTORY_LOADED { get; }

        DateTime TsProgressStatus_SUBSCRIBED_QUOTES { get; }
        TimeSpan DurationProgressStatus_SUBSCRIBED_QUOTES { get; }
        TCConnectionProgressResult ResultProgressStatus_SUBSCRIBED_QUOTES { get; }

        DateTime TsProgressStatus_READY { get; }
        TimeSpan DurationProgressStatus_READY { get; }
        TCConnectionProgressResult ResultProgressStatus_READY { get; }

        // --------------------------------------------------------
        //  Execution
        // --------------------------------------------------------
        void Start();
        /// <summary>
        /// The overloads add a symbol list, then an order-book list as well;
        /// ResolveSubscribeSymbolKeysWhenNoSavedList below supplies symbols when that list is null
        /// or empty.
        /// </summary>
        void Start(List<string> symbolsToSubscribe);
        void Start(List<string> symbolsToSubscribe, List<string> orderBooksToSubscribe);

        /// <summary>
        /// Returns the list of symbols to subscribe to when the caller passes null or empty.
        /// </summary>
        Func<List<string>>? ResolveSubscribeSymbolKeysWhenNoSavedList { get; set; }
        void Stop();
        /// <summary>
        /// Takes no arguments and returns nothing, so all its effects show only through the
        /// adapter's state and callbacks.
        /// </summary>
        void ProcessOnOneSecond();

        // --------------------------------------------------------
        //  Connection validation (geo-location + ping)
        // --------------------------------------------------------
        /// <summary>
        /// Returns the IP address or hostname to use for geo-location checks,
        /// or null to skip the geo-check.
        /// </summary>
        string GetIpOrHostForGeoLocationCheck();

        /// <summary>
        /// Returns the TCP port to use for the ping/latency check, or 0 to skip.
        /// </summary>
        int GetPortForPing();

        /// <summary>
        /// Validates that the connection target is reachable and not geo-blocked.
        /// </summary>
        Task<TCValidationResult> ValidateConnectionAsync(CancellationToken cancellationToken);
    }
}
