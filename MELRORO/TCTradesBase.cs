/*
 * Adds trade loading on top of the OHLCV adapter base. LoadTrades checks EnabledTradesBase and the
 * Overrides check, pulls trades from the subclass's LoadTradesFromSource, stores them by TradeID
 * in _trades and reports the outcome through OnTradesLoad. TCTradeOpenedNotification carries the
 * details of one opened trade for the OnTradeOpened callback.
 */
namespace MELRORO;

/// <summary>
/// The positional parameters initialise the explicitly declared settable properties, so a
/// notification can be changed after it is constructed.
/// </summary>
public record struct TCTradeOpenedNotification(string TradeID, string SymbolKey, string SymbolName, TCTradeDirection Direction, double LotSize,
    double OpenPrice, DateTime OpenTime, string Comment)
{
    public string TradeID { get; set; } = TradeID;
    public string SymbolKey { get; set; } = SymbolKey;
    public string SymbolName { get; set; } = SymbolName;
    public TCTradeDirection Direction { get; set; } = Direction;
    public double LotSize { get; set; } = LotSize;
    public double OpenPrice { get; set; } = OpenPrice;
    public DateTime OpenTime { get; set; } = OpenTime;
    public string Comment { get; set; } = Comment;
}

public abstract class TCTradesBase : TCOHLCVBase
{
    public bool EnabledTradesBase { get; set; }
    public TCTradesBaseSettings Settings { get; }
    /// <summary>
    /// Keyed by TradeID and rebuilt on every load; Trades and TradesCount read this same
    /// dictionary.
    /// </summary>
    public Dictionary<string, TCTrade> _trades = new Dictionary<string, TCTrade>();
    public Action<TCTrade[], bool> OnTradesLoad { get; set; } = null!;
    public Action<TCTradeOpenedNotification> OnTradeOpened { get; set; } = null!;
    public IReadOnlyDictionary<string, TCTrade> Trades => _trades;
    public long TradesCount => _trades.Count;
    protected TCTradesBase(TCTradesBaseSettings settings) : base(settings)
    {
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }
    public void LoadTrades()
    {
        // When trades are disabled or the Overrides check on LoadTradesFromSource fails, the call
        // only warns and reports an empty, unsuccessful load, and never reaches the throwing
        // default.
        if (!EnabledTradesBase || !Overrides(nameof(LoadTradesFromSource), typeof(TCTradesBase)))
        {
            this.LogWarn(GetType().Name + " does not support loading trades; LoadTrades ignored.", TCLogOrigin.SYS);
            OnTradesLoad?.Invoke([], false);
            return;
        }
        try
        {
            // Clearing happens before the source is called, so a failed load leaves no trades
            // rather than the previous result.
            _trades.Clear();
            this.LogDebug("Loading trades...", TCLogOrigin.SYS);
            var trades = LoadTradesFromSource();
            this.LogInfo($"Trades loaded. Trades count: {trades.Count()}", TCLogOrigin.SYS);
            // The first trade per TradeID wins and is stamped with this adapter's type name and
            // settings ID. For a source yielding A, B, A, only the first A and B are stored, yet
            // the callback below still receives all three.
            foreach (var trade in trades)
            {
                if (!_trades.ContainsKey(trade.TradeID))
                {
                    trade.AdapterType = GetType().Name;
                    trade.AdapterID = Settings.ID;
                    _trades.Add(trade.TradeID, trade);
                }
            }
            OnTradesLoad?.Invoke(trades.ToArray(), true);
        }
        catch (Exception ex)
        {
            this.LogError("Error loading trades : " + ex.Message, TCLogOrigin.SYS);
            SetStatus(TCConnectionStatus.ERROR);
            OnTradesLoad?.Invoke([], false);
            // Unlike LoadTradesHistory, the error is rethrown after the status and callback are
            // updated, so callers must handle it.
            throw;
        }
    }
    /// <summary>
    /// Default for adapters without a trade source: logs fatal, sets FATAL status and throws.
    /// </summary>
    public virtual IEnumerable<TCTrade> LoadTradesFromSource()
    {
        string errorMsg = $"{this.GetType().Name}.LoadTradesFromSource() method not implemented!";
        this.LogFatal(errorMsg, TCLogOrigin.SYS);
        SetStatus(TCConnectionStatus.FATAL);
        throw new NotImplementedException(errorMsg);
    }
    public IReadOnlyDictionary<string, TCSymbolInfo> GetTradingSymbols()
    {
        // Returns the base symbol map only while trades are enabled; otherwise it returns a new
        // empty dictionary.
        return EnabledTradesBase ? Symbols : new Dictionary<string, TCSymbolInfo>();
    }
}
