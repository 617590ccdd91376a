using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ProtoClient.Final;

namespace MELRORO
{
    /// <summary>
    /// Order bookkeeping shared by all connectors. Trades and history come from the base class;
    /// this layer owns pending orders, their matching to venue responses, simulated fills and the
    /// timeout watchdog.
    /// </summary>
    public abstract class TCOrdersBase : TCTradesHistoryBase
    {
        // Order-submission switch for this connector. When false, OpenTrade/CloseTrade
        // reject unsent with a clear "disabled" message instead of calling the
        // venue adapter.
        public bool EnabledOrdersBase { get; set; }

        // 1. orders container
        public Dictionary<string, TCOrder> _orders = [];
        // 1.1 processed orders count
        public long ProcessedOrdersCount { get { return _orders.Count; } }
        // 1.2 order sequence number
        public long OrderSeqNumber { get; protected set; }

        // 1.3 last orders
        public TCPreAllocatedCache<TCOrder> LastOrders { get; } = new(100);

        // 2. orders settings. Order settings (commissions etc.) are only meaningful
        //    when the connector itself is able to submit orders, so a settings
        //    object is mandatory here.
        public TCOrdersBaseSettings Settings { get; }

        /// <summary>
        /// A null settings object throws here, so Settings is never null in any derived connector.
        /// </summary>
        protected TCOrdersBase(TCOrdersBaseSettings settings) : base(settings)
        {
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        // 3. Orders callback (optional)
        public Action<TCOrder>? OnOrder { get; set; }

        // If an order/close request never gets a response we stop waiting after this
        // long and send a REJECTED response (IsSuccess=false/ErrorMessage) upstream, so a
        // consumer can clean up its pending state instead of waiting forever. This is a
        // safety/escape timeout, not a broker SLA, so the default is deliberately generous.
        // Set it to TimeSpan.Zero to disable the watchdog entirely.
        internal TimeSpan PendingOrderTimeout = TimeSpan.FromSeconds(30);

        // orders/_expiredOrderIds are shared between the venue response callback thread and
        // the watchdog thread (ExpirePendingOrders), so they are only touched under this
        // lock.
        private readonly object _ordersGate = new();

        // Ids of orders that were already rejected locally by the watchdog. If the venue
        // response turns up later it must not be processed again: _orders no longer holds the
        // id, so ProcessOrderResponse would fall through to its fuzzy match (symbol/direction/
        // type) and can close the wrong trade that happens to have the same shape.
        private readonly HashSet<string> _expiredOrderIds = [];

        // Watchdog only: the order still awaiting a venue response inside an
        // ExpirePendingOrders scope. Lets this order bypass the ownership gate only.
        private TCOrder? _expiringOrder;

        /// <summary>
        /// Read-only view for callers; writes go through _orders so the order lifecycle stays in
        /// this class.
        /// </summary>
        public IReadOnlyDictionary<string, TCOrder> Orders => _orders;

        /// <summary>
        /// Registers a PENDING order, fires OnOrder, then either rejects it unsent, schedules a
        /// simulated fill, or hands it to the adapter. The return value is the adapter's result (or
        /// a PENDING copy for simulation), not the tracked order itself.
        /// </summary>
        public TCOrder OpenTrade(string symbol, double lotSize, double price, TCTradeDirection direction, string comment = "",
            OrderOriginSourceEnum orderOriginSource = OrderOriginSourceEnum.Unknown , string? orderOriginSubSource=null, string? orderOriginSubSourceID=null,
            TCTimeInForce timeInForce = TCTimeInForce.Day, TCOpenTradeExtras? fixExtras = null, bool isSimulation = false, int simulationOrderProcessingMs = 50)
        {
            string internalOrderId;
            TCOrder pendingOrder;
            lock (_ordersGate)
            {
                // The sequence number is bumped before any validation, so rejected and failed requests
                // also consume a number.
                OrderSeqNumber++;
                // Example: sequence 7, EURUSD, BUY, 0.1 lots gives "ORDER|7|EURUSD|BUY|0.1".
                internalOrderId = $"ORDER|{OrderSeqNumber}|{symbol}|{direction}|{lotSize}";

                // The order is stored before the support check so that RejectUnsent can claim it
                // through TakePending like any other pending order.
                pendingOrder = new TCOrder()
                {
                    OrderType = TCOrderType.OPEN,
                    SequenceNumber = OrderSeqNumber,
                    Time = DateTime.UtcNow,
                    OrderID = internalOrderId,
                    SymbolKey = symbol,
                    LotSize = lotSize,
                    Price = price,
                    Direction = direction,
                    Comment = comment,
                    OrderOriginSource = orderOriginSource,
                    OrderOriginSubSource = orderOriginSubSource,
                    OrderOriginSubSourceID = orderOriginSubSourceID,
                    TimeInForce = timeInForce,
                    Status = TCOrderStatus.PENDING,
                    AdapterID = Settings.ID,
                    AdapterType = GetType().Name,
                    IsSimulation = isSimulation,
                };
                _orders[internalOrderId] = pendingOrder;
            }

            // Consumers see the PENDING state first; every later path fires OnOrder again with the
            // final state.
            OnOrder?.Invoke(pendingOrder);

            string? unsupportedReason = UnsupportedOpenReason(direction, isSimulation);
            if (unsupportedReason != null)
            {
                return RejectUnsent(internalOrderId, unsupportedReason);
            }

            try
            {
                if (isSimulation)
                {
                    // A zero or negative delay falls back to 50 ms.
                    int ms = simulationOrderProcessingMs <= 0 ? 50 : simulationOrderProcessingMs;
                    string capturedInternalOrderId = internalOrderId;
                    // The fill runs on a pool thread and re-enters through ProcessOrderResponse.
                    // The caller gets an immediate PENDING result and learns the outcome only via
                    // OnOrder.
                    Task.Run(() => CompleteSimulatedOpen(capturedInternalOrderId, ms));
                    return new TCOrder
                    {
                        IsSuccess = true,
                        OrderID = internalOrderId,
                        SymbolKey = symbol,
                        LotSize = lotSize,
                        Price = price,
                        Direction = direction,
                        OrderType = TCOrderType.OPEN,
                        Status = TCOrderStatus.PENDING,
                        Time = pendingOrder.Time,
                        Comment = comment,
                        OrderOriginSource = orderOriginSource,
                        OrderOriginSubSource = orderOriginSubSource,
                        OrderOriginSubSourceID = orderOriginSubSourceID,
                        TimeInForce = timeInForce,
                        AdapterID = Settings.ID,
                        AdapterType = GetType().Name,
                        IsSimulation = true
                    };
                }

                // The adapter reports its synchronous send result and, on success, its venue order ID.
                TCOrder orderResult = OpenTradeFromSource(symbol, lotSize, price, direction, comment, orderOriginSource, orderOriginSubSource, orderOriginSubSourceID, timeInForce, fixExtras);

                // On success the order stays PENDING in _orders until the adapter reports a
                // response or the watchdog expires it.
                if (orderResult.IsSuccess)
                {
                    LogInfo($"OpenTrade success. Symbol: {symbol}, LotSize: {lotSize}, " +
                              $"Price: {price}, Direction: {direction}, Comment: {comment}, " +
                              $"OrderID: {orderResult.OrderID}", TCLogOrigin.SYS);
                }
                else
                {
                    // Synchronous reject. Reject locally so consumers get a response instead
                    // of waiting out the watchdog timeout.
                    TCOrder? rejected = TakePending(internalOrderId);
                    // Null when a venue response or the watchdog already claimed the order; it is
                    // then finished and must not be rejected twice.
                    if (rejected != null)
                    {
                        rejected.Status          = TCOrderStatus.REJECTED;
                        rejected.ResponseTime    = DateTime.UtcNow;
                        rejected.OrderDuration   = rejected.ResponseTime - rejected.Time;
                        rejected.ResponsePrice   = 0.0;
                        rejected.ResponseLotSize = 0.0;
                        rejected.Slippage        = 0.0;
                        rejected.IsSuccess       = false;
                        rejected.ErrorMessage    = orderResult.ErrorMessage;
                        LastOrders.Add(rejected);
                        OnOrder?.Invoke(rejected);
                    }
                    LogError($"OpenTrade rejected. Symbol: {symbol}, LotSize: {lotSize}, " +
                             $"Price: {price}, Direction: {direction}, Comment: {comment}, " +
                             $"ErrorMessage: {orderResult.ErrorMessage}", TCLogOrigin.SYS);
                }

                // Callers get the adapter's own TCOrder, whose OrderID is the venue id on success,
                // not internalOrderId.
                return orderResult;
            }
            catch (Exception ex)
            {
                // An adapter exception marks the tracked order ERROR, removes it from pending,
                // reports it, flips the connection status to ERROR and rethrows.
                _orders[internalOrderId].Status = TCOrderStatus.ERROR;
                _orders[internalOrderId].IsSuccess = false;
                _orders[internalOrderId].ResponseTime = DateTime.UtcNow;
                _orders[internalOrderId].OrderDuration = _orders[internalOrderId].ResponseTime - _orders[internalOrderId].Time;
                _orders[internalOrderId].ResponsePrice = 0.0;
                _orders[internalOrderId].ResponseLotSize = 0.0;
                _orders[internalOrderId].Slippage = 0.0;
                _orders[internalOrderId].ErrorMessage = ex.Message;

                var errorOrder = _orders[internalOrderId];

                LastOrders.Add(errorOrder);
                lock (_ordersGate)
                {
                    _orders.Remove(internalOrderId);
                }
                OnOrder?.Invoke(errorOrder);

                SetStatus(TCConnectionStatus.ERROR);

                LogError($"OpenTrade failed. Symbol: {symbol}, LotSize: {lotSize}, " +
                          $"Price: {price}, Direction: {direction}, Comment: {comment}, " +
                          $"ErrorMessage: {ex.Message}", TCLogOrigin.SYS);
                throw; // rethrow original exception to preserve existing behavior
            }
        }

        /// <summary>
        /// Closes an open trade looked up by TradeID. Symbol, direction and lot size come from that
        /// trade, not from the caller.
        /// </summary>
        public TCOrder CloseTrade(string tradeID, double price, string comment = "",
            OrderOriginSourceEnum orderOriginSource = OrderOriginSourceEnum.Unknown , string? orderOriginSubSource=null, string? orderOriginSubSourceID=null,
            bool isSimulation = false, int simulationOrderProcessingMs = 50 )
        {
            // The sequence number is consumed even when the trade is not found and the call
            // throws.
            OrderSeqNumber++;

            // Find the open trade by TradeID
            var openTrade = _trades.Values.FirstOrDefault(t => t.TradeID == tradeID);
            // An unknown tradeID throws before any order is registered, so no OnOrder fires.
            if (openTrade == null)
            {
                string notFoundMsg = $"CloseTrade failed. TradeID: {tradeID} not found!";
                LogError(notFoundMsg, TCLogOrigin.SYS);
                throw new ArgumentException(notFoundMsg);
            }

            // Validate direction
            TCTradeDirection direction = openTrade.Direction;
            if (direction == TCTradeDirection.NONE)
            {
                string invalidDirMsg = $"CloseTrade failed. TradeID: {tradeID} has invalid direction!";
                LogError(invalidDirMsg, TCLogOrigin.SYS);
                throw new ArgumentException(invalidDirMsg);
            }

            // Symbol and lot size from open trade
            string symbol = openTrade.SymbolKey;
            double lotSize = openTrade.LotSize;

            // Example: sequence 8 closing trade "T1" gives "ORDER|8|CLOSE|T1".
            string internalOrderId = $"ORDER|{OrderSeqNumber}|CLOSE|{tradeID}";

            lock (_ordersGate) _orders[internalOrderId] = new TCOrder()
            {
                OrderType = TCOrderType.CLOSE,
                SequenceNumber = OrderSeqNumber,
                Time = DateTime.UtcNow,
                OrderID = internalOrderId,
                SymbolKey = symbol,
                LotSize = lotSize,
                Price = price,
                Direction = direction,
                Comment = comment,
                OrderOriginSource = orderOriginSource,
                OrderOriginSubSource = orderOriginSubSource,
                OrderOriginSubSourceID = orderOriginSubSourceID,
                Status = TCOrderStatus.PENDING,
                AdapterID = Settings.ID,
                AdapterType = GetType().Name,
                IsSimulation = isSimulation,
                // Request correlation: the tradeID being closed. The CLOSE path of
                // ProcessOrderResponse matches the open trade by it.
                BrokerTradeId = tradeID
            };

            OnOrder?.Invoke(_orders[internalOrderId]);

            string? unsupportedReason = UnsupportedCloseReason(isSimulation);
            if (unsupportedReason != null)
            {
                return RejectUnsent(internalOrderId, unsupportedReason);
            }

            try
            {
                // The simulated close is completed asynchronously in CompleteSimulatedClose; the
                // caller gets a PENDING copy.
                if (isSimulation)
                {
                    int ms = simulationOrderProcessingMs <= 0 ? 50 : simulationOrderProcessingMs;
                    string capturedOrderId = internalOrderId;
                    string capturedTradeId = tradeID;
                    Task.Run(() => CompleteSimulatedClose(capturedOrderId, capturedTradeId, ms));
                    return new TCOrder
                    {
                        IsSuccess = true,
                        OrderID = internalOrderId,
                        SymbolKey = symbol,
                        LotSize = lotSize,
                        Price = price,
                        Direction = direction,
                        OrderType = TCOrderType.CLOSE,
                        Status = TCOrderStatus.PENDING,
                        Time = _orders[internalOrderId].Time,
                        Comment = comment,
                        OrderOriginSource = orderOriginSource,
                        OrderOriginSubSource = orderOriginSubSource,
                        OrderOriginSubSourceID = orderOriginSubSourceID,
                        AdapterID = Settings.ID,
                        AdapterType = GetType().Name,
                        IsSimulation = true
                    };
                }

                // The adapter reports success/failure and the venue's response values (executed
                // price, lot size, ids) synchronously.
                TCOrder orderResult = CloseTradeFromSource(tradeID, price, comment);

                // A close is finished synchronously here, because the adapter reports no separate
                // response for it.
                if (orderResult.IsSuccess)
                {
                    // Complete the locally tracked order, record the executed price/lot
                    // and remove the closed trade - the adapter reports no further
                    // distinct response for a close.
                    TCOrder? closed = TakePending(internalOrderId);
                    if (closed != null)
                    {
                        closed.Status = TCOrderStatus.FILLED;
                        closed.IsSuccess = true;
                        closed.ResponseTime = DateTime.UtcNow;
                        closed.OrderDuration = closed.ResponseTime - closed.Time;
                        closed.ResponsePrice = orderResult.ResponsePrice;
                        closed.ResponseLotSize = orderResult.ResponseLotSize;
                        // Example: requested 1.1000, executed 1.1003 gives a slippage of 0.0003;
                        // it is always non-negative.
                        closed.Slippage = Math.Abs(closed.Price - closed.ResponsePrice);
                        // _trades is keyed by TradeID (see the open path in
                        // ProcessOrderResponseLocked), so the trade is removed directly by key.
                        _trades.Remove(tradeID);
                        LastOrders.Add(closed);
                        OnOrder?.Invoke(closed);
                    }

                    LogInfo($"CloseTrade success. TradeID: {tradeID}, Price: {price}, Comment: {comment}, " +
                            $"OrderID: {orderResult.OrderID}", TCLogOrigin.SYS);
                }
                else
                {
                    // Synchronous reject: just reject the pending order locally.
                    TCOrder? rejected = TakePending(internalOrderId);
                    if (rejected != null)
                    {
                        rejected.Status          = TCOrderStatus.REJECTED;
                        rejected.ResponseTime    = DateTime.UtcNow;
                        rejected.OrderDuration   = rejected.ResponseTime - rejected.Time;
                        rejected.ResponsePrice   = 0.0;
                        rejected.ResponseLotSize = 0.0;
                        rejected.Slippage        = 0.0;
                        rejected.IsSuccess       = false;
                        rejected.ErrorMessage    = orderResult.ErrorMessage;
                        LastOrders.Add(rejected);
                        OnOrder?.Invoke(rejected);
                    }
                    LogError($"CloseTrade rejected. Symbol: {symbol}, LotSize: {lotSize}, " +
                             $"Price: {price}, Direction: {direction}, Comment: {comment}, " +
                             $"ErrorMessage: {orderResult.ErrorMessage}", TCLogOrigin.SYS);
                }

                return orderResult;
            }
            catch (Exception ex)
            {
                // The catch path rebuilds the entry under the same id, with SymbolKey "NONE" and
                // lot 0, then marks it ERROR, reports it and removes it before rethrowing.
                internalOrderId = $"ORDER|{OrderSeqNumber}|CLOSE|{tradeID}";

                lock (_ordersGate) _orders[internalOrderId] = new TCOrder()
                {
                    OrderType = TCOrderType.CLOSE,
                    SequenceNumber = OrderSeqNumber,
                    Time = DateTime.UtcNow,
                    OrderID = internalOrderId,
                    SymbolKey = "NONE",
                    LotSize = 0.0,
                    Price = price,
                    Direction = direction,
                    Comment = comment,
                    Status = TCOrderStatus.PENDING
                };

                _orders[internalOrderId].Status = TCOrderStatus.ERROR;
                _orders[internalOrderId].IsSuccess = false;
                _orders[internalOrderId].ResponseTime = DateTime.UtcNow;
                _orders[internalOrderId].OrderDuration = _orders[internalOrderId].ResponseTime - _orders[internalOrderId].Time;
                _orders[internalOrderId].ResponsePrice = 0.0;
                _orders[internalOrderId].ResponseLotSize = 0.0;
                _orders[internalOrderId].Slippage = 0.0;
                _orders[internalOrderId].ErrorMessage = ex.Message;

                var errorOrder = _orders[internalOrderId];

                LastOrders.Add(errorOrder);
                lock (_ordersGate) _orders.Remove(internalOrderId);
                OnOrder?.Invoke(errorOrder);

                SetStatus(TCConnectionStatus.ERROR);

                LogError($"CloseTrade failed. TradeID: {tradeID}, Price: {price}, Comment: {comment}, " +
                          $"ErrorMessage: {ex.Message}", TCLogOrigin.SYS);
                throw; // rethrow original exception to preserve existing behavior
            }
        }

        /// <summary>
        /// BUY, BUY_LIMIT and BUY_STOP count as buys for picking the fill side of a simulated fill.
        /// </summary>
        private static bool IsBuyFillDirection(TCTradeDirection direction) =>
            direction is TCTradeDirection.BUY or TCTradeDirection.BUY_LIMIT or TCTradeDirection.BUY_STOP;

        /// <summary>
        /// Pool-thread body of a simulated open. It stops quietly if the order is gone or no longer
        /// a pending OPEN, for example after the watchdog already rejected it.
        /// </summary>
        private void CompleteSimulatedOpen(string internalOrderId, int delayMs)
        {
            try
            {
                Thread.Sleep(delayMs);
            }
            catch
            {
                return;
            }

            if (!_orders.TryGetValue(internalOrderId, out TCOrder? orderReq))
                return;
            if (orderReq.Status != TCOrderStatus.PENDING || orderReq.OrderType != TCOrderType.OPEN)
                return;

            double price;
            try
            {
                TCQuoteItem q = GetQuote(orderReq.SymbolKey);
                // Buys fill at the ask and sells at the bid.
                price = IsBuyFillDirection(orderReq.Direction) ? q.Ask : q.Bid;
            }
            catch (Exception ex)
            {
                // A quote lookup failure becomes a rejected response, so the order is still
                // resolved instead of waiting for the watchdog.
                LogError("Simulated open fill: no quote for " + orderReq.SymbolKey + ": " + ex.Message, TCLogOrigin.SYS);
                ProcessOrderResponse(new TCOrderResponse(
                    false,
                    internalOrderId,
                    orderReq.SymbolKey ?? "",
                    0.0,
                    orderReq.LotSize,
                    "Simulated fill failed: " + ex.Message,
                    orderReq.Comment ?? "",
                    TCOrderType.OPEN,
                    orderReq.Direction,
                    Settings.ID,
                    GetType().Name,
                    orderReq.Time));
                return;
            }

            // A zero or negative side means there is no usable quote, and it is rejected the same
            // way.
            if (price <= 0.0)
            {
                ProcessOrderResponse(new TCOrderResponse(
                    false,
                    internalOrderId,
                    orderReq.SymbolKey ?? "",
                    0.0,
                    orderReq.LotSize,
                    "Simulated fill failed: bid/ask not available",
                    orderReq.Comment ?? "",
                    TCOrderType.OPEN,
                    orderReq.Direction,
                    Settings.ID,
                    GetType().Name,
                    orderReq.Time));
                return;
            }

            ProcessOrderResponse(new TCOrderResponse(
                true,
                internalOrderId,
                orderReq.SymbolKey ?? "",
                price,
                orderReq.LotSize,
                "",
                orderReq.Comment ?? "",
                TCOrderType.OPEN,
                orderReq.Direction,
                Settings.ID,
                GetType().Name,
                orderReq.Time));
        }

        /// <summary>
        /// Simulated counterpart of a close, with the same guards as CompleteSimulatedOpen. The
        /// trade must still be open when the delay ends.
        /// </summary>
        private void CompleteSimulatedClose(string internalOrderId, string tradeId, int delayMs)
        {
            try
            {
                Thread.Sleep(delayMs);
            }
            catch
            {
                return;
            }

            if (!_orders.TryGetValue(internalOrderId, out TCOrder? orderReq))
                return;
            if (orderReq.Status != TCOrderStatus.PENDING || orderReq.OrderType != TCOrderType.CLOSE)
                return;

            // The trade may have been closed by another path during the delay; the close is then
            // rejected.
            TCTrade? openTrade = _trades.Values.FirstOrDefault(t => t.TradeID == tradeId);
            if (openTrade == null)
            {
                ProcessOrderResponse(new TCOrderResponse(
                    false,
                    internalOrderId,
                    orderReq.SymbolKey ?? "",
                    0.0,
                    orderReq.LotSize,
                    "Simulated close failed: trade " + tradeId + " not found",
                    orderReq.Comment ?? "",
                    TCOrderType.CLOSE,
                    orderReq.Direction,
                    Settings.ID,
                    GetType().Name,
                    orderReq.Time));
                return;
            }

            double price;
            try
            {
                TCQuoteItem q = GetQuote(openTrade.SymbolKey);
                // A close takes the opposite side of the open: a buy is closed at the bid and a
                // sell at the ask.
                price = IsBuyFillDirection(openTrade.Direction) ? q.Bid : q.Ask;
            }
            catch (Exception ex)
            {
                LogError("Simulated close fill: no quote for " + openTrade.SymbolKey + ": " + ex.Message, TCLogOrigin.SYS);
                ProcessOrderResponse(new TCOrderResponse(
                    false,
                    internalOrderId,
                    openTrade.SymbolKey ?? "",
                    0.0,
                    openTrade.LotSize,
                    "Simulated close failed: " + ex.Message,
                    orderReq.Comment ?? "",
                    TCOrderType.CLOSE,
                    orderReq.Direction,
                    Settings.ID,
                    GetType().Name,
                    orderReq.Time));
                return;
            }

            if (price <= 0.0)
            {
                ProcessOrderResponse(new TCOrderResponse(
                    false,
                    internalOrderId,
                    openTrade.SymbolKey ?? "",
                    0.0,
                    openTrade.LotSize,
                    "Simulated close failed: bid/ask not available",
                    orderReq.Comment ?? "",
                    TCOrderType.CLOSE,
                    orderReq.Direction,
                    Settings.ID,
                    GetType().Name,
                    orderReq.Time));
                return;
            }

            ProcessOrderResponse(new TCOrderResponse(
                true,
                internalOrderId,
                openTrade.SymbolKey ?? "",
                price,
                openTrade.LotSize,
                "",
                orderReq.Comment ?? "",
                TCOrderType.CLOSE,
                orderReq.Direction,
                Settings.ID,
                GetType().Name,
                orderReq.Time));
        }
        /// <summary>
        /// Called by adapters when order response is received
        /// </summary>
        protected void ProcessOrderResponse(TCOrderResponse response)
        {
            // Every response path, including simulated fills and adapter callbacks, serialises on
            // _ordersGate together with the watchdog.
            lock (_ordersGate)
            {
                ProcessOrderResponseLocked(response);
            }
        }

        /// <summary>
        /// The caller must hold _ordersGate. The watchdog calls this method directly while already
        /// holding the lock.
        /// </summary>
        private void ProcessOrderResponseLocked(TCOrderResponse response)
        {
            // The watchdog already rejected this order; the venue answered after all.
            // Do not let it fall through to the fuzzy match below, which can attach it
            // to an unrelated order with the same symbol/direction/lot.
            if (_expiringOrder == null && !string.IsNullOrEmpty(response.OrderID) &&
                _expiredOrderIds.Contains(response.OrderID))
            {
                LogWarn($"Late response ignored: order {response.OrderID} was already rejected " +
                        $"after {(int)PendingOrderTimeout.TotalSeconds} s without a venue response. " +
                        $"IsSuccess: {response.IsSuccess}, Price: {response.Price}, LotSize: {response.LotSize}",
                    TCLogOrigin.SYS);
                return;
            }

            if (response.IsSuccess)
            {
                LogInfo($"Order success. OrderID: {response.OrderID}, Symbol: {response.SymbolKey}, " +
                         $"Type: {response.OrderType}, Direction: {response.Direction}, " +
                         $"Price: {response.Price}, LotSize: {response.LotSize}, Comment: {response.Comment}",
                    TCLogOrigin.SYS);
            }
            else
            {
                LogError($"Order failed. OrderID: {response.OrderID}, Symbol: {response.SymbolKey}, " +
                          $"Type: {response.OrderType}, Direction: {response.Direction}, " +
                          $"Price: {response.Price}, LotSize: {response.LotSize}, " +
                          $"ErrorMessage: {response.ErrorMessage}, Comment: {response.Comment}",
                    TCLogOrigin.SYS);
            }

            TCOrder? foundOrder;
            // During expiry only the one stale order may be resolved. If something already
            // resolved it, nothing is matched.
            if (_expiringOrder != null)
            {
                // Watchdog path: only the order currently awaiting a response within this
                // ExpirePendingOrders scope may be matched — never a different pending
                // order that happens to match the response fields.
                foundOrder = _expiringOrder.Status == TCOrderStatus.PENDING
                    ? _expiringOrder
                    : null;
            }
            else
            {
                // 1) Exact correlation by OrderID. This removes the ambiguity when several
                //    orders are pending at once.
                foundOrder = !string.IsNullOrEmpty(response.OrderID)
                    ? _orders.Values.FirstOrDefault(o =>
                        o.Status == TCOrderStatus.PENDING && o.OrderID == response.OrderID)
                    : null;

                // 2) Fallback: heuristic matching by symbol/direction/type/lot, for
                //    responses that do not correlate by ID. Logged as a warning because
                //    it can mis-attach when orders overlap.
                if (foundOrder == null)
                {
                    // When rejecting, a response lot size of 0 matches any lot; a success needs an
                    // exact lot match. The first pending order in dictionary order wins.
                    foundOrder = _orders.Values.FirstOrDefault(o =>
                        o.SymbolKey == response.SymbolKey &&
                        o.Direction == response.Direction &&
                        o.OrderType == response.OrderType &&
                        o.Status == TCOrderStatus.PENDING &&
                        (response.IsSuccess
                            ? o.LotSize == response.LotSize
                            : response.LotSize == 0.0 || o.LotSize == response.LotSize));
                    if (foundOrder != null)
                    {
                        LogWarn($"ProcessOrderResponse: FALLBACK match for OrderID: {response.OrderID} " +
                                $"(response did not correlate) -> pending order {foundOrder.OrderID}. " +
                                $"Symbol: {response.SymbolKey}, Direction: {response.Direction}, Type: {response.OrderType}",
                            TCLogOrigin.SYS);
                    }
                }
            }

            if (foundOrder != null)
            {
                // Venue-assigned id set at open; close paths correlate against it.
                if (response.IsSuccess && foundOrder.OrderType == TCOrderType.OPEN &&
                    !string.IsNullOrEmpty(response.OrderID))
                {
                    foundOrder.BrokerTradeId = response.OrderID;
                }

                foundOrder.Status = response.IsSuccess ? TCOrderStatus.FILLED : TCOrderStatus.REJECTED;
                foundOrder.IsSuccess = response.IsSuccess;
                foundOrder.ResponseTime = DateTime.UtcNow;
                // Measures how long the request waited for the venue: from when the request was
                // sent to the venue when the response carries that stamp (SentAtUtc), otherwise
                // from when the order object was created (Time).
                foundOrder.OrderDuration = response.SentAtUtc.HasValue ? foundOrder.ResponseTime - response.SentAtUtc.Value
                 : foundOrder.ResponseTime - foundOrder.Time; 
                foundOrder.ResponsePrice = response.Price;
                foundOrder.ResponseLotSize = response.LotSize;
                foundOrder.ErrorMessage = response.ErrorMessage;
                // Refresh Slippage from the executed price. Do not require ResponsePrice != 0:
                // after a rejection the local copy is reused with ResponsePrice = 0, which
                // would leave a stale non-zero Slippage from the earlier price.
                foundOrder.Slippage = Math.Abs(foundOrder.Price - foundOrder.ResponsePrice);

                // Move to LastOrders
                LastOrders.Add(foundOrder);
                // Once removed, the order can no longer be matched, so a second response for it
                // falls to the fuzzy match or to the "no matching" log.
                _orders.Remove(foundOrder.OrderID);

                // Update trades container
                if (foundOrder.OrderType == TCOrderType.OPEN && response.IsSuccess)
                {
                    // The trade key is the response OrderID. For simulated opens that is the
                    // internal ORDER|... id, because the simulator echoes it.
                    TCTrade newTrade = new()
                    {
                        TradeID = response.OrderID,
                        SymbolKey = foundOrder.SymbolKey,
                        SymbolName = foundOrder.SymbolKey,
                        Direction = foundOrder.Direction,
                        LotSize = foundOrder.ResponseLotSize,
                        OpenPrice = foundOrder.ResponsePrice,
                        OpenTime = foundOrder.ResponseTime,
                        Comment = foundOrder.Comment,
                        AdapterID = Settings.ID,
                        AdapterType = GetType().Name,
                        IsSimulation = foundOrder.IsSimulation
                    };
                    _trades[newTrade.TradeID] = newTrade;
                }
                else if (foundOrder.OrderType == TCOrderType.CLOSE && response.IsSuccess)
                {
                    // Find the open trade and remove, then log to history. Match the open trade
                    // via the venue-assigned id when the response correlates to it: echoing
                    // the close order's own OrderID would leave the trade in _trades forever.
                    string closeTradeId = !string.IsNullOrEmpty(foundOrder.BrokerTradeId)
                        ? foundOrder.BrokerTradeId!
                        : response.OrderID;
                    TCTrade? openTrade = _trades.Values.FirstOrDefault(t => t.TradeID == closeTradeId);
                    // If no open trade matches, the order is still reported FILLED but no history
                    // entry is written.
                    if (openTrade != null)
                    {
                        _trades.Remove(openTrade.TradeID);
                        TCTradeHistory tradeHistory = new(
                            openTrade.TradeID,
                            openTrade.SymbolKey,
                            openTrade.SymbolName,
                            openTrade.Direction,
                            openTrade.LotSize,
                            openTrade.OpenPrice,
                            openTrade.OpenTime,
                            foundOrder.ResponsePrice,
                            foundOrder.ResponseTime,
                            openTrade.Comment + " | " + foundOrder.Comment,
                            "<adapter_id>",
                            "<adapter_type>",
                            openTrade.IsSimulation
                        );
                        _tradesHistory[tradeHistory.TradeID] = tradeHistory;
                    }
                }

                // OnOrder fires inside the lock, so a handler that blocks also holds up other
                // responses and the watchdog.
                OnOrder?.Invoke(foundOrder);
            }
            else
            {
                LogError($"No matching pending order found for OrderID: {response.OrderID}, " +
                         $"Symbol: {response.SymbolKey}, Direction: {response.Direction}, LotSize: {response.LotSize}",
                    TCLogOrigin.SYS);
            }
        }

        /// <summary>
        /// Watchdog: rejects every PENDING order that has waited longer than
        /// <see cref="PendingOrderTimeout"/> without a venue response, by routing a synthetic
        /// "no response within N seconds" failure (IsSuccess=false/ErrorMessage) through the
        /// normal response path (moves the order to LastOrders and fires OnOrder). A venue
        /// response that turns up later for such an order is recognised and ignored.
        /// Meant to be called periodically (cheap; a no-op when there are no pending orders
        /// or the timeout is disabled).
        /// </summary>
        internal void ExpirePendingOrders(DateTime nowUtc)
        {
            // A zero or negative timeout turns the watchdog off.
            if (PendingOrderTimeout <= TimeSpan.Zero)
                return;

            lock (_ordersGate)
            {
                if (_orders.Count == 0)
                    return;

                // ToArray snapshots the stale orders, because each rejection removes its order
                // from _orders during the loop.
                foreach (var stale in _orders.Values
                             .Where(o => o.Status == TCOrderStatus.PENDING &&
                                         nowUtc - o.Time >= PendingOrderTimeout)
                             .ToArray())
                {
                    // Example: a timeout of 30 s gives the message "No response from venue within
                    // 30 s".
                    int seconds = (int)Math.Round(PendingOrderTimeout.TotalSeconds);
                    // Setting _expiringOrder forces the matcher onto this exact order and bypasses
                    // the late-response guard for its id.
                    _expiringOrder = stale;
                    try
                    {
                        ProcessOrderResponseLocked(new TCOrderResponse(
                            false,
                            stale.OrderID,
                            stale.SymbolKey ?? "",
                            0.0,
                            stale.LotSize,
                            $"No response from venue within {seconds} s",
                            stale.Comment ?? "",
                            stale.OrderType,
                            stale.Direction,
                            Settings.ID,
                            GetType().Name,
                            null));
                    }
                    finally
                    {
                        // Cleared in finally so that a throwing handler cannot leave later real
                        // responses stuck on the watchdog path.
                        _expiringOrder = null;
                    }

                    // Remember the id so a venue response that turns up after the rejection is
                    // recognised and ignored instead of being fuzzy-matched against another order.
                    if (_expiredOrderIds.Count >= 10_000)
                        _expiredOrderIds.Clear();
                    _expiredOrderIds.Add(stale.OrderID);
                }
            }
        }

        /// <summary>
        /// Atomically claims a pending order: it returns it and removes it only if it is still
        /// PENDING, otherwise it returns null. That makes exactly one of the sync reply, async
        /// response and watchdog finish the order.
        /// </summary>
        private TCOrder? TakePending(string orderID)
        {
            lock (_ordersGate)
            {
                if (!_orders.TryGetValue(orderID, out TCOrder? o) ||
                    o.Status != TCOrderStatus.PENDING)
                    return null;
                _orders.Remove(orderID);
                return o;
            }
        }

        // Reject an order that was never sent. The caller must already hold _orders[orderID]
        // with OrderType/Direction/timestamps; TakePending claims it (no race with a late
        // venue response or a watchdog rejection).
        private TCOrder RejectUnsent(string orderID, string message)
        {
            LogWarn(message, TCLogOrigin.SYS);
            TCOrder? rejected = TakePending(orderID);
            if (rejected == null)
            {
                // Already claimed elsewhere: a detached rejected result is returned, and OnOrder
                // is not fired a second time.
                return new TCOrder
                {
                    OrderID = orderID,
                    IsSuccess = false,
                    Status = TCOrderStatus.REJECTED,
                    ErrorMessage = message
                };
            }
            rejected.Status = TCOrderStatus.REJECTED;
            rejected.IsSuccess = false;
            rejected.ResponseTime = DateTime.UtcNow;
            rejected.OrderDuration = rejected.ResponseTime - rejected.Time;
            rejected.ErrorMessage = message;
            LastOrders.Add(rejected);
            OnOrder?.Invoke(rejected);
            return rejected;
        }

        // Null when this connector may submit a market order: source dispatch enabled,
        // direction BUY/SELL, and (real orders) an adapter OpenTradeFromSource override.
        private string? UnsupportedOpenReason(TCTradeDirection direction, bool isSimulation)
        {
            string name = GetType().Name;
            if (!EnabledOrdersBase)
            {
                return name + " does not support trading (orders are disabled for this connector).";
            }
            // Limit and stop directions are refused here even though the simulated fill logic
            // handles buy-side variants.
            if (direction is not (TCTradeDirection.BUY or TCTradeDirection.SELL))
            {
                return $"{name}: only market BUY/SELL can be opened, not {direction}.";
            }
            // Real orders need a derived override, because the base implementation throws and sets
            // the connection status to FATAL. Simulation skips this check.
            if (!isSimulation && !Overrides(nameof(OpenTradeFromSource), typeof(TCOrdersBase)))
            {
                return name + " does not support opening trades.";
            }
            return null;
        }

        private string? UnsupportedCloseReason(bool isSimulation)
        {
            string name = GetType().Name;
            if (!EnabledOrdersBase)
            {
                return name + " does not support trading (orders are disabled for this connector).";
            }
            if (!isSimulation && !Overrides(nameof(CloseTradeFromSource), typeof(TCOrdersBase)))
            {
                return name + " does not support closing trades.";
            }
            return null;
        }

        /// <summary>
        /// Adapters implement this method to actually send order to source (TCP, HTTP, FIX, etc.).
        /// Each adapter is responsible for producing response messages and matching them back.
        /// </summary>
        public virtual TCOrder OpenTradeFromSource(string symbol, double lotSize, double price, TCTradeDirection direction, string comment = "",
            OrderOriginSourceEnum orderOriginSource = OrderOriginSourceEnum.Unknown , string? orderOriginSubSource=null, string? orderOriginSubSourceID=null, 
            TCTimeInForce timeInForce = TCTimeInForce.Day, TCOpenTradeExtras? fixExtras = null)
        {
            string errMsg = $"{GetType().Name}.OpenTradeFromSource() method not implemented! " +
                            $"Symbol: {symbol}, LotSize: {lotSize}, Price: {price}, " +
                            $"Direction: {direction}, Comment: {comment}";
            LogFatal(errMsg, TCLogOrigin.SYS);
            SetStatus(TCConnectionStatus.FATAL);
            throw new NotImplementedException(errMsg);
        }

        /// <summary>
        /// Receives the tradeID being closed, despite the parameter name. On success it must fill
        /// ResponsePrice and ResponseLotSize, because CloseTrade records them as the fill.
        /// </summary>
        public virtual TCOrder CloseTradeFromSource(string orderID, double price, string comment = "")
        {
            string errMsg = $"{GetType().Name}.CloseTradeFromSource() method not implemented! " +
                            $"OrderID: {orderID}, Price: {price}, Comment: {comment}";
            LogFatal(errMsg, TCLogOrigin.SYS);
            SetStatus(TCConnectionStatus.FATAL);
            throw new NotImplementedException(errMsg);
        }
    }
}
