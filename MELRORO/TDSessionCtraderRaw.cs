// CTRADER RAW TDSessionCtraderRaw.cs
// Low-level CTRADER RAW FIX trade (TD) session.
// Manages one TCP connection (optionally SSL); handles logon, sends NewOrderSingle/OrderCancel,
// routes ExecutionReports to pending tasks.
using System.Collections.Concurrent;
using System.Globalization;

namespace MELRORO
{
    /// <summary>
    /// Callers block in SendOpenOrderAndWait or SendCloseOrderAndWait while a background thread
    /// sends the queued orders. ExecutionReports arriving on the session's receive path complete
    /// the matching waiter by ClOrdID. GetSymbolInfo is used both when sending and when reading
    /// reports to convert between lots and the FIX volume units.
    /// </summary>
    public sealed class TDSessionCtraderRaw
    {
        // ── Constants ─────────────────────────────────────────────────────────────

        private const string SessionWireLabel = "CTRADER RAW TD";
        private const int OrderResponseTimeoutMs = 30000; // 30 s — generous for slow brokers

        // ── Event callbacks ───────────────────────────────────────────────────────

        public Func<string, TCSymbolInfo>?   GetSymbolInfo  { get; set; }
        public Action<TCOrderResponse>?      OnOrderResponse { get; set; }
        public Action<string>?              OnLogInfo       { get; set; }
        public Action<string>?              OnLogWarn       { get; set; }
        public Action<string>?              OnLogError      { get; set; }
        public Action<string>?              OnLogDebug      { get; set; }
        public Action<FixRawSessionState>?    OnStateChanged    { get; set; }

        // ── Connection state ──────────────────────────────────────────────────────

        private FixRawTcpSession? _session;

        // ── Async send loop ───────────────────────────────────────────────────────

        private readonly ConcurrentQueue<OrderRequest>                              _orderQueue        = new();
        /// <summary>
        /// Keyed by ClOrdID. An entry exists from enqueue until the first of these: a final
        /// ExecutionReport, the caller's timeout, or Disconnect. The send loop treats a missing
        /// entry as an abandoned order.
        /// </summary>
        private readonly ConcurrentDictionary<string, (TaskCompletionSource<TCOrderResponse> Tcs, TCOrderType Type)> _pendingResponses = new();
        /// <summary>Tracks when each order request was sent — used to compute server response time.</summary>
        private readonly ConcurrentDictionary<string, DateTime> _sendTimeByClOrdId = new();
        /// <summary>
        /// Volatile because Disconnect clears it on the caller's thread while the send thread reads
        /// it on every pass.
        /// </summary>
        private volatile bool       _sendLoopRunning;
        /// <summary>
        /// Compared with the current thread inside the loop, so any thread that is no longer the
        /// one stored here exits.
        /// </summary>
        private System.Threading.Thread _sendThread = null!;
        /// <summary>
        /// Incremented with Interlocked so concurrent callers never get the same suffix within one
        /// millisecond.
        /// </summary>
        private int _clOrdIdCounter;

        // ── Properties ────────────────────────────────────────────────────────────

        public bool IsConnected => _session?.IsEstablished == true;

        /// <summary>
        /// Combines Unix milliseconds times 1000 with a rising counter. At time T ms with counter 7
        /// the ID is the decimal text of T*1000+7.
        /// </summary>
        private string NextClOrdId() =>
            (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000
             + System.Threading.Interlocked.Increment(ref _clOrdIdCounter))
            .ToString(System.Globalization.CultureInfo.InvariantCulture);

        // ── Connect / Disconnect ──────────────────────────────────────────────────

        public void Connect(string host, int port, bool useSSL, int heartbeatIntervalSec,
                            string username, string password, string senderId, string targetId,
                            string senderSubId = "TRADE", string targetSubId = "TRADE",
                            Func<string, bool>? isFixLogEnabled = null)
        {
            // A second Connect first tears down the old session, which fails its pending orders
            // and stops its send thread.
            if (_session != null) Disconnect();

            // Log and state callbacks are wrapped in lambdas, so they read the current delegate
            // properties each time they fire rather than copying them once here.
            _session = new FixRawTcpSession
            {
                IsFixLogEnabled = isFixLogEnabled ?? CtraderRawFixLogPolicy.IsEnabled,
                OnLogInfo = s => OnLogInfo?.Invoke(s),
                OnLogWarn = s => OnLogWarn?.Invoke(s),
                OnLogError = s => OnLogError?.Invoke(s),
                OnLogDebug = s => OnLogDebug?.Invoke(s),
                OnStateChanged = state => OnStateChanged?.Invoke(state),
                OnApplicationMessage = ProcessApplicationMessage,
            };
            // Only the logon is sent here. IsConnected stays false until the session reports the
            // logon is established.
            _session.Connect(SessionWireLabel, host, port, useSSL, heartbeatIntervalSec,
                             username, password, senderId, targetId, senderSubId, targetSubId);
            OnLogInfo?.Invoke("cTrader RAW TD logon sent.");

            // The send thread starts right away. Until logon completes it polls IsEstablished
            // every 50 ms, and queued orders wait.
            _sendLoopRunning = true;
            _sendThread = new System.Threading.Thread(SendOrdersLoop) { IsBackground = true, Name = "ctrader-raw-td-send" };
            _sendThread.Start();
        }

        public void Disconnect()
        {
            _sendLoopRunning = false;
            // Clearing the thread reference makes the running loop fail its identity check and
            // exit, even if a later Connect sets _sendLoopRunning back to true.
            _sendThread = null!;

            var session = _session;
            if (session != null)
            {
                // The callbacks are detached before Dispose, so no reports or state changes reach
                // this object while the socket shuts down.
                session.OnApplicationMessage = null;
                session.OnStateChanged = null;
                session.Dispose();
            }
            _session = null;

            // Cancel all pending response tasks
            foreach (var key in _pendingResponses.Keys.ToArray())
            {
                // Waiters are completed with a failure response rather than cancelled, so blocked
                // callers return at once with IsSuccess false and "Session disconnected".
                if (_pendingResponses.TryRemove(key, out var pending))
                    pending.Tcs.TrySetResult(new TCOrderResponse(false, "", "", 0, 0, "Session disconnected", "", pending.Type, TCTradeDirection.BUY, "<adapter_id>", "<adapter_type>"));
            }
            OnLogInfo?.Invoke("cTrader RAW TD session stopped.");
        }

        // ── Application message dispatch ──────────────────────────────────────────

        private void ProcessApplicationMessage(FixParsedMessage msg)
        {
            switch (msg.MsgType)
            {
                // MsgType 8 is a FIX ExecutionReport.
                case "8": ProcessExecutionReport(msg); break;
                // MsgType 9 is an OrderCancelReject. It is only logged, because cancel requests
                // have no pending waiter.
                case "9": OnLogWarn?.Invoke($"OrderCancelReject: ClOrdID={msg.Get(11)} - {msg.Get(58)}"); break;
            }
        }

        private void ProcessExecutionReport(FixParsedMessage msg)
        {
            string broker   = msg.Get(37);   // OrderID (broker-assigned ID)
            string clOrdId  = msg.Get(11);   // ClOrdID
            string ordStatus = msg.Get(39);  // OrdStatus
            string symbol   = msg.Get(55);
            string side     = msg.Get(54);
            string text     = msg.Get(58);
            // LastPx (tag 31) is preferred. If it is absent or unparsable, AvgPx (tag 6) is used,
            // and if both fail the price stays 0.
            if (!double.TryParse(msg.Get(31), NumberStyles.Number, CultureInfo.InvariantCulture, out double lavPx))
                double.TryParse(msg.Get(6), NumberStyles.Number, CultureInfo.InvariantCulture, out lavPx);
            double.TryParse(msg.Get(14), NumberStyles.Number, CultureInfo.InvariantCulture, out double cumQty);
            // Without a symbol or a lookup, VolumeUnitsPerLot receives null.
            var symbolInfo = string.IsNullOrEmpty(symbol) ? null : GetSymbolInfo?.Invoke(symbol);
            long volumeUnitsPerLot = CtraderRawFixMessages.VolumeUnitsPerLot(symbolInfo);
            // Converts FIX units back to lots. With 100000 units per lot, a CumQty of 150000 gives
            // 1.5 lots. A non-positive unit count leaves CumQty unchanged.
            double lotSize = volumeUnitsPerLot > 0 ? cumQty / volumeUnitsPerLot : cumQty;
            // Side 1 is Buy in FIX. Every other value is treated as Sell.
            TCTradeDirection direction = side == "1" ? TCTradeDirection.BUY : TCTradeDirection.SELL;

            bool isFilled   = ordStatus == "2";   // Filled
            bool isRejected = ordStatus == "8";   // Rejected
            bool isCanceled = ordStatus == "4";   // Canceled

            // Only the final states complete a waiter. New, partially filled and similar reports
            // are logged and ignored, so a partial fill keeps the caller waiting.
            if (!isFilled && !isRejected && !isCanceled)
            {
                OnLogDebug?.Invoke($"ExecutionReport (intermediate): ClOrdID={clOrdId} OrdStatus={ordStatus} CumQty={cumQty}");
                return;
            }

            if (isRejected) OnLogWarn?.Invoke($"ExecutionReport rejected: ClOrdID={clOrdId} Text={text}");

            // Match back to pending async request via ClOrdID
            ValueTuple<TaskCompletionSource<TCOrderResponse>, TCOrderType>? pending = null;
            // TryRemove ensures only the first final report for a ClOrdID completes the waiter.
            // Later duplicates only reach OnOrderResponse.
            if (!string.IsNullOrEmpty(clOrdId) &&
                _pendingResponses.TryRemove(clOrdId, out var found))
                pending = found;

            // The local send time recorded for this ClOrdID, if any
            DateTime? sentAtUtc = null;
            // The send time is removed here, so each entry is read at most once.
            if (!string.IsNullOrEmpty(clOrdId) && _sendTimeByClOrdId.TryRemove(clOrdId, out var sentAt))
                sentAtUtc = sentAt;

            // A fill counts as success, while a reject or cancel counts as failure. A reject with
            // no Text gets "Rejected". When no waiter matched, for example after a timeout,
            // OrderType defaults to OPEN.
            var resp = new TCOrderResponse(
                IsSuccess:       !isRejected && !isCanceled,
                OrderID:         broker,
                SymbolKey:       symbol,
                Price:           lavPx,
                LotSize:             lotSize,
                ErrorMessage:    isRejected ? (string.IsNullOrEmpty(text) ? "Rejected" : text) : isCanceled ? "Canceled" : "",
                Comment:         "",
                OrderType:       pending?.Item2 ?? TCOrderType.OPEN,
                Direction:       direction,
                AdapterID:       "<adapter_id>",
                AdapterType:     "<adapter_type>",
                SentAtUtc:       sentAtUtc);   // local clock recorded at TrySendNewOrderSingle

            if (pending != null)
                pending.Value.Item1.TrySetResult(resp);

            // Every final report is also broadcast, whether or not a waiter matched, so reports
            // for timed-out or external orders still surface.
            OnOrderResponse?.Invoke(resp);
        }

        // ── Single-shot order methods ─────────────────────────────────────────────

        public TCOrderResponse SendOpenOrderAndWait(
            string symbolKey, double lotSize, double price,
            TCTradeDirection direction, string comment = "",
            TCTimeInForce timeInForce = TCTimeInForce.Day)
        {
            // The price argument is not placed in the request, so only the symbol, side, lot size
            // and time in force reach the order.
            var req = new OrderRequest
            {
                ClOrdId     = NextClOrdId(),
                SymbolKey   = symbolKey,
                Direction   = direction,
                LotSize     = lotSize,
                TimeInForce = timeInForce,
            };
            return EnqueueAndWait(req, TCOrderType.OPEN, comment);
        }

        public TCOrderResponse SendCloseOrderAndWait(
            string symbolKey, double lotSize, double price,
            TCTradeDirection direction, string? positionId = null, string comment = "")
        {
            // IsClose forces Day time in force when sent. PositionId, when given, is passed into
            // the order body.
            var req = new OrderRequest
            {
                ClOrdId    = NextClOrdId(),
                SymbolKey  = symbolKey,
                Direction  = direction,
                LotSize    = lotSize,
                PositionId = positionId,
                IsClose    = true,
            };
            return EnqueueAndWait(req, TCOrderType.CLOSE, comment);
        }

        private TCOrderResponse EnqueueAndWait(OrderRequest req, TCOrderType orderType, string comment)
        {
            var tcs = new TaskCompletionSource<TCOrderResponse>();
            // The waiter is registered before the order is queued, so the send loop's presence
            // check passes and a fast ExecutionReport always finds it.
            _pendingResponses[req.ClOrdId] = (tcs, orderType);
            _orderQueue.Enqueue(req);

            // Blocks the calling thread for up to 30 s. A result arrives from
            // ProcessExecutionReport or from Disconnect.
            if (tcs.Task.Wait(OrderResponseTimeoutMs))
                return tcs.Task.Result;

            // Removing the entry makes a still-queued order get dropped unsent, and makes a late
            // report complete no waiter.
            _pendingResponses.TryRemove(req.ClOrdId, out _);
            OnLogWarn?.Invoke($"Order timeout ({orderType}): ClOrdID={req.ClOrdId} Symbol={req.SymbolKey} Side={req.Direction} " +
                              $"LotSize={req.LotSize} — no ExecutionReport within {OrderResponseTimeoutMs}ms");
            return new TCOrderResponse(false, "", req.SymbolKey, 0, 0,
                "Timeout waiting for execution report", comment, orderType, req.Direction, "<adapter_id>", "<adapter_type>");
        }

        public bool CancelOrder(string origClOrdId)
        {
            if (_session?.IsEstablished != true) return false;
            try
            {
                // The cancel gets its own new ClOrdID and refers to the original through
                // OrigClOrdID.
                var clOrdId = NextClOrdId();
                var body = CtraderRawFixMessages.OrderCancelRequestBody(clOrdId, origClOrdId);
                // MsgType F is a FIX OrderCancelRequest.
                _session.SendBody("F", body, true);
                OnLogInfo?.Invoke("OrderCancelRequest: OrigClOrdID=" + origClOrdId + " ClOrdID=" + clOrdId);
                // True means only that the request was sent, not that the broker accepted it. The
                // outcome arrives as an ExecutionReport or an OrderCancelReject.
                return true;
            }
            catch (Exception ex)
            {
                OnLogError?.Invoke("CancelOrder failed: " + ex.Message);
                return false;
            }
        }

        // ── Async send loop ───────────────────────────────────────────────────────

        private void SendOrdersLoop()
        {
            // Both checks are needed. The flag stops the loop, and the thread identity check stops
            // an old loop after a reconnect starts a new thread.
            while (_sendLoopRunning && System.Threading.Volatile.Read(ref _sendThread) == System.Threading.Thread.CurrentThread)
            {
                try
                {
                    if (_session?.IsEstablished != true)
                    {
                        System.Threading.Thread.Sleep(50);
                        continue;
                    }

                    if (!_orderQueue.TryDequeue(out var req))
                    {
                        System.Threading.Thread.Sleep(10);
                        continue;
                    }

                    // An order whose caller already gave up (timeout or disconnect) is dropped unsent.
                    if (!_pendingResponses.ContainsKey(req.ClOrdId))
                        continue;

                    // A failed send puts the order back at the tail, so it may go out after orders
                    // queued later. Retries continue until the caller's timeout removes the
                    // pending entry.
                    if (!TrySendNewOrderSingle(req))
                    {
                        _orderQueue.Enqueue(req);
                        System.Threading.Thread.Sleep(20);
                    }
                }
                catch (Exception ex)
                {
                    OnLogError?.Invoke("SendOrdersLoop: " + ex.Message);
                    // The pause after an unexpected error keeps a repeating failure from spinning
                    // the thread.
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        private bool TrySendNewOrderSingle(OrderRequest req)
        {
            if (_session?.IsEstablished != true) return false;

            var symbolInfo = GetSymbolInfo?.Invoke(req.SymbolKey);
            long volumeUnits = CtraderRawFixMessages.VolumeUnitsPerLot(symbolInfo);
            // Converts lots to FIX units and rounds to the nearest unit. With 100000 units per
            // lot, 0.015 lots becomes 1500.
            long orderQtyUnits = (long)Math.Round(req.LotSize * volumeUnits);

            // Closing orders always use Day, whatever TimeInForce the request carries.
            var effectiveTif = req.IsClose || req.IsClosePart
                ? TCTimeInForce.Day
                : req.TimeInForce;

            var body = CtraderRawFixMessages.NewOrderSingleBody(
                req.ClOrdId, req.SymbolKey, req.Direction, orderQtyUnits, effectiveTif, req.PositionId);

            OnLogDebug?.Invoke($"Order send: Type={(req.IsClose ? "Close" : req.IsClosePart ? "ClosePart" : "Open")} " +
                              $"ClOrdID={req.ClOrdId} Symbol={req.SymbolKey} Side={req.Direction} LotSize={req.LotSize} " +
                              $"OrderQtyUnits={orderQtyUnits} (digits={symbolInfo?.Digits ?? 5}) TimeInForce={effectiveTif}");

            try
            {
                // MsgType D is a FIX NewOrderSingle. The send time is recorded only after SendBody
                // returns without throwing, so a failed attempt leaves no timestamp.
                _session.SendBody("D", body, true);
                // Track send timestamp (UTC) for response time calculation.
                _sendTimeByClOrdId[req.ClOrdId] = DateTime.UtcNow;
                return true;
            }
            catch (Exception ex)
            {
                OnLogError?.Invoke("NewOrderSingle send failed: " + ex.Message);
                return false;
            }
        }

        // ── Nested types ──────────────────────────────────────────────────────────

        private sealed class OrderRequest
        {
            public string            ClOrdId   { get; init; } = "";
            public string            SymbolKey { get; init; } = "";
            public TCTradeDirection  Direction { get; init; }
            public double            LotSize   { get; init; }
            public string?           PositionId { get; init; }
            public bool              IsClose      { get; init; }
            public bool              IsClosePart  { get; init; }
            public TCTimeInForce     TimeInForce  { get; init; }
        }
    }
}
