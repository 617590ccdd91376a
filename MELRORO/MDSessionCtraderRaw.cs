/*
 * Runs the quote-side FIX session: Connect builds a FixRawTcpSession, forwards its log callbacks
 * to this class's own, and routes application messages into ProcessApplicationMessage. Whenever
 * the session reports Established, it requests the instrument list and then resends a subscription
 * for every symbol in _subscribedSymbols, so symbols added earlier are replayed; a sequence gap
 * triggers the same replay. SecurityList replies are merged into a locked cache that
 * GetSecurityListSnapshot copies out, and snapshot and incremental refreshes are folded into one
 * bid/ask pair per symbol before reaching OnQuote. Disconnect detaches the handlers, disposes the
 * session and clears all cached state.
 */
using System.Globalization;

namespace MELRORO;

/// <summary>
/// cTrader FIX 4.4 market-data session. Owns the raw QUOTE socket and session layer,
/// maintains the SecurityList instrument cache, and turns MarketDataIncrementalRefresh /
/// snapshot messages into the adapter's quote callback.
/// </summary>
public sealed class MDSessionCtraderRaw
{
    /// <summary>Wire-log label of the QUOTE socket.</summary>
    private const string SessionWireLabel = "CTRADER RAW MD";

    /// <summary>
    /// Null before the first Connect and after Disconnect; IsConnected, RequestSecurityList and
    /// SendMarketDataRequest all check it before use.
    /// </summary>
    private FixRawTcpSession? _session;

    /// <summary>
    /// Instrument cache merged from every SecurityList reply, matched case-insensitively on
    /// SymbolKey; it is only touched under _securityListLock.
    /// </summary>
    private readonly List<TCSymbolInfo> _securityListCache = new List<TCSymbolInfo>();
    private readonly object _securityListLock = new object();

    /// <summary>
    /// Symbols the caller wants quoted, kept for the life of the session so ResubscribeAll can
    /// replay them after Established or a sequence gap; guarded by _subscribedLock together with
    /// the next field.
    /// </summary>
    private readonly HashSet<string> _subscribedSymbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Latest MDReqID sent per symbol, needed because an unsubscribe has to quote the ID used at
    /// subscribe.
    /// </summary>
    private readonly Dictionary<string, string> _mdReqIdBySymbol = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private readonly object _subscribedLock = new object();

    /// <summary>
    /// Both counters are bumped with Interlocked, so IDs stay unique even when sends come from
    /// session callbacks and caller threads at once; the first ID issued is "1".
    /// </summary>
    private int _mdReqIdCounter;
    private int _securityReqIdCounter;

    /// <summary>
    /// Receives symbol, bid and ask; one side can be 0 when a message carried only the other side.
    /// </summary>
    public Action<string, double, double>? OnQuote { get; set; }

    public Action<string>? OnLogInfo { get; set; }
    public Action<string>? OnLogWarn { get; set; }
    public Action<string>? OnLogError { get; set; }
    public Action<string>? OnLogDebug { get; set; }
    public Action<FixRawSessionState>? OnStateChanged { get; set; }

    public bool IsConnected => _session?.IsEstablished ?? false;

    public IReadOnlyList<TCSymbolInfo> GetSecurityListSnapshot()
    {
        // Returns a copy so callers can enumerate it while later replies keep merging into the
        // cache.
        lock (_securityListLock)
            return _securityListCache.ToList();
    }

    public void Connect(string host, int port, bool useSSL, int heartbeatIntervalSec,
        string username, string password,
        string senderId, string targetId,
        string senderSubId = "QUOTE", string targetSubId = "QUOTE",
        Func<string, bool>? isFixLogEnabled = null)
    {
        // A second Connect first runs the full Disconnect reset, which also clears the cache, the
        // subscription list and OnQuote.
        if (_session != null)
            Disconnect();

        // When isFixLogEnabled is null, CtraderRawFixLogPolicy.IsEnabled is used, which skips raw
        // logging for heartbeat and market-data refresh message types.
        _session = new FixRawTcpSession
        {
            IsFixLogEnabled = isFixLogEnabled ?? CtraderRawFixLogPolicy.IsEnabled,
            OnLogInfo = s => OnLogInfo?.Invoke(s),
            OnLogWarn = s => OnLogWarn?.Invoke(s),
            OnLogError = s => OnLogError?.Invoke(s),
            OnLogDebug = s => OnLogDebug?.Invoke(s),
            OnApplicationMessage = ProcessApplicationMessage
        };

        // Every state change is forwarded, but only Established triggers the instrument request
        // and then the resubscription, in that order.
        _session.OnStateChanged = state =>
        {
            OnStateChanged?.Invoke(state);
            if (state != FixRawSessionState.Established)
                return;
            RequestSecurityList();
            ResubscribeAll();
        };

        // A gap can mean refreshes were missed, so every stored symbol is subscribed again, each
        // with a fresh MDReqID.
        _session.OnSequenceGap = (expected, received) =>
        {
            OnLogWarn?.Invoke($"{SessionWireLabel} seq gap expected={expected} got={received}; resubscribing.");
            ResubscribeAll();
        };

        _session.Connect(
            SessionWireLabel,
            host, port, useSSL, heartbeatIntervalSec,
            username, password,
            senderId, targetId,
            senderSubId, targetSubId,
            resetSeqNumOnLogon: true);

        // Logged as soon as Connect returns; establishment itself is reported later through
        // OnStateChanged.
        OnLogInfo?.Invoke("cTrader RAW MD logon sent.");
    }

    public void Disconnect()
    {
        // Dropping OnQuote first keeps quotes from reaching the caller while the session shuts
        // down.
        OnQuote = null;

        if (_session != null)
        {
            // Handlers are detached before Dispose so the old session's callbacks no longer reach
            // this instance during or after teardown.
            _session.OnApplicationMessage = null;
            _session.OnStateChanged = null;
            _session.OnSequenceGap = null;
            _session.Dispose();
        }
        _session = null;

        // Because subscriptions are cleared here, a later Connect has nothing to replay and
        // symbols must be subscribed again.
        lock (_securityListLock)
            _securityListCache.Clear();
        lock (_subscribedLock)
        {
            _subscribedSymbols.Clear();
            _mdReqIdBySymbol.Clear();
        }

        OnLogInfo?.Invoke("cTrader RAW MD session stopped.");
    }

    private void ProcessApplicationMessage(FixParsedMessage msg)
    {
        // Dispatch on MsgType: y is SecurityList, X incremental refresh, W snapshot, Y market-data
        // reject, logged with its MDReqID (262) and text (58). Any other type is ignored.
        switch (msg.MsgType)
        {
            case "y":
                ProcessSecurityList(msg);
                break;
            case "X":
                ProcessIncrementalRefresh(msg);
                break;
            case "W":
                ProcessSnapshotFullRefresh(msg);
                break;
            case "Y":
                OnLogWarn?.Invoke("MD Reject: MDReqID=" + msg.Get(262) + " - " + msg.Get(58));
                break;
        }
    }

    private void RequestSecurityList()
    {
        // Nothing is sent unless the session exists and is established.
        if (_session is not { IsEstablished: true })
            return;

        var securityReqId = Interlocked.Increment(ref _securityReqIdCounter).ToString(CultureInfo.InvariantCulture);
        _session.SendBody("x", CtraderRawFixMessages.SecurityListRequestBody(securityReqId));
        OnLogInfo?.Invoke("SecurityList requested (SecurityReqID=" + securityReqId + ").");
    }

    /// <summary>
    /// The reply is read as one flat field sequence: each 55= starts a new instrument, and the 1007
    /// and 1008 values after it belong to that instrument until the next 55=.
    /// </summary>
    private void ProcessSecurityList(FixParsedMessage msg)
    {
        var parsed = new List<TCSymbolInfo>();
        string? symbolId = null;
        string? name = null;
        string? digits = null;

        // Emits the instrument being collected, if any. Name falls back to the symbol ID, and
        // Digits falls back to 5 when missing or not plain digits; for example "-2" or "5.0" both
        // become 5 under NumberStyles.None.
        void FlushCurrent()
        {
            if (string.IsNullOrEmpty(symbolId))
                return;
            parsed.Add(new TCSymbolInfo
            {
                SymbolKey = symbolId,
                Name = string.IsNullOrEmpty(name) ? symbolId : name,
                Digits = int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var d) ? d : 5
            });
        }
        foreach (var (tag, value) in msg.Fields)
        {
            switch (tag)
            {
                // Flushing before overwriting keeps the previous instrument, and resetting name
                // and digits stops them carrying over to the next one.
                case 55:   // Symbol = symbolId in cTrader
                    FlushCurrent();
                    symbolId = value;
                    name = null;
                    digits = null;
                    break;
                case 1007:  // cTrader extension: symbol name
                    name = value;
                    break;
                case 1008:  // cTrader extension: digits
                    digits = value;
                    break;
            }
        }
        // Emits the last instrument, which no later 55= closes.
        FlushCurrent();

        // An empty or unparsable reply leaves the existing cache as it was.
        if (parsed.Count == 0)
        {
            OnLogWarn?.Invoke("SecurityList received with no parsable instruments.");
            return;
        }

        int total;
        lock (_securityListLock)
        {
            foreach (var info in parsed)
            {
                // An existing SymbolKey is replaced in place and a new one appended, so repeated
                // requests update entries rather than duplicate them; a symbol repeated within one
                // reply keeps its last entry.
                var idx = _securityListCache.FindIndex(s => string.Equals(s.SymbolKey, info.SymbolKey, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0)
                    _securityListCache[idx] = info;
                else
                    _securityListCache.Add(info);
            }
            total = _securityListCache.Count;
        }
        OnLogInfo?.Invoke($"SecurityList received: {parsed.Count} symbols (cache total: {total}).");
    }

    private void ProcessIncrementalRefresh(FixParsedMessage msg)
    {
        // Entries without their own 55= fall back to the message-level Symbol.
        var groupedBySymbol = GroupBySymbol(msg.ParseMdIncrementalEntries(), msg.Get(55));
        foreach (var kvp in groupedBySymbol)
            PublishQuote(kvp.Key, kvp.Value.Bid, kvp.Value.Ask);
    }

    private void ProcessSnapshotFullRefresh(FixParsedMessage msg)
    {
        // Snapshots with no message-level Symbol are dropped entirely, whereas incremental entries
        // can carry their own.
        var msgSymbol = msg.Get(55);
        if (string.IsNullOrEmpty(msgSymbol))
            return;

        var groupedBySymbol = GroupBySymbol(msg.ParseMdSnapshotEntries(), msgSymbol);
        foreach (var kvp in groupedBySymbol)
            PublishQuote(kvp.Key, kvp.Value.Bid, kvp.Value.Ask);
    }

    /// <summary>
    /// Folds entries into one (Bid, Ask) per symbol, case-insensitively, with later entries of the
    /// same side overwriting earlier ones. Example: 269=0 at 1.1000 and 269=1 at 1.1002 for one
    /// symbol give (1.1000, 1.1002); a lone 269=1 at 1.1002 gives (0, 1.1002).
    /// </summary>
    private static Dictionary<string, (double Bid, double Ask)> GroupBySymbol(IReadOnlyList<FixMdEntry> entries, string? fallbackSymbol)
    {
        var result = new Dictionary<string, (double Bid, double Ask)>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in entries)
        {
            // fallbackSymbol may be null here; the check below skips any entry left without a
            // symbol.
            var symbol = string.IsNullOrEmpty(e.Symbol) ? fallbackSymbol! : e.Symbol!;
            // Skips entries with no symbol, a price that does not parse under invariant culture,
            // or a price of zero or less.
            if (string.IsNullOrEmpty(symbol)
                || !double.TryParse(e.MdEntryPx, NumberStyles.Number, CultureInfo.InvariantCulture, out var price)
                || price <= 0)
            {
                continue;
            }
            // A missing key yields the default tuple (0, 0), so a side absent from the message
            // stays 0.
            result.TryGetValue(symbol, out var current);
            // 269=0 sets bid and 269=1 sets offer; any other entry type is skipped without
            // storing.
            if (e.MdEntryType == "0")
                current.Bid = price;
            else if (e.MdEntryType == "1")
                current.Ask = price;
            else
                continue;
            result[symbol] = current;
        }
        return result;
    }

    private void PublishQuote(string symbol, double bid, double ask)
    {
        // Drop ticks with no usable bid/ask.
        if (bid <= 0 && ask <= 0)
            return;
        OnQuote?.Invoke(symbol, bid, ask);
    }

    /// <summary>
    /// While not established this does nothing; SubscribeSymbol still records the symbol, so the
    /// request goes out when ResubscribeAll runs after Established.
    /// </summary>
    public void SendMarketDataRequest(string symbolKey, bool subscribe)
    {
        if (_session is not { IsEstablished: true })
            return;

        string body;
        if (subscribe)
        {
            // Each subscribe issues a new MDReqID and replaces the stored one, so the unsubscribe
            // later quotes the most recent ID.
            var mdReqId = Interlocked.Increment(ref _mdReqIdCounter).ToString(CultureInfo.InvariantCulture);
            lock (_subscribedLock)
                _mdReqIdBySymbol[symbolKey] = mdReqId;
            body = CtraderRawFixMessages.MarketDataSubscribeBody(mdReqId, symbolKey);
        }
        else
        {
            // Unsubscribe must quote the same MDReqID it used at subscribe; missing record is sent as "0".
            string mdReqId;
            lock (_subscribedLock)
                mdReqId = _mdReqIdBySymbol.GetValueOrDefault(symbolKey, "0");
            body = CtraderRawFixMessages.MarketDataUnsubscribeBody(mdReqId, symbolKey);
        }

        _session.SendBody("V", body);
    }

    /// <summary>
    /// Requires a session object but not an established one.
    /// </summary>
    public void SubscribeSymbol(string symbolKey)
    {
        if (_session == null)
        {
            OnLogError?.Invoke($"Cannot subscribe to {symbolKey}: session not connected.");
            return;
        }

        // The set makes repeat subscriptions harmless for the replay list, although every call
        // still sends a new request with a new MDReqID.
        lock (_subscribedLock)
            _subscribedSymbols.Add(symbolKey);
        SendMarketDataRequest(symbolKey, subscribe: true);
        OnLogInfo?.Invoke("Subscribed to symbol: " + symbolKey);
    }

    public void UnsubscribeSymbol(string symbolKey)
    {
        // The request is sent before the records are removed because SendMarketDataRequest looks
        // up the stored MDReqID.
        SendMarketDataRequest(symbolKey, subscribe: false);
        lock (_subscribedLock)
        {
            _subscribedSymbols.Remove(symbolKey);
            _mdReqIdBySymbol.Remove(symbolKey);
        }
        OnLogInfo?.Invoke("Unsubscribed from symbol: " + symbolKey);
    }

    private void ResubscribeAll()
    {
        List<string> symbols;
        // Copied under the lock so the sends below run without holding it.
        lock (_subscribedLock)
            symbols = _subscribedSymbols.ToList();
        foreach (var sym in symbols)
            SendMarketDataRequest(sym, subscribe: true);
    }
}
