/*
 * Extends trade loading with closed-trade history. LoadTradesHistory checks
 * EnabledTradesHistoryBase and the Overrides check on LoadTradesHistoryFromSource, clears
 * _tradesHistory, fills it by TradeID from the subclass source and reports through
 * OnTradesHistoryLoad. TCTradeHistory is a record struct, so the dictionary and the callback array
 * hold copies rather than shared objects. Failures are logged, set the status to ERROR and are
 * reported only through the callback, not thrown.
 */
namespace MELRORO;

public abstract class TCTradesHistoryBaseSettings : TCTradesBaseSettings
{
    protected TCTradesHistoryBaseSettings() { }
}

/// <summary>
/// AdapterID and AdapterType default to placeholder strings and are not filled in by
/// LoadTradesHistory, so a source that needs them set must supply them itself.
/// </summary>
public record struct TCTradeHistory(
    string TradeID, 
    string SymbolKey, 
    string SymbolName, 
    TCTradeDirection Direction, 
    double LotSize,
    double OpenPrice,
    DateTime OpenTime,
    double ClosePrice,
    DateTime CloseTime,
    string Comment, 
    string AdapterID = "<adapter_id>",
    string AdapterType = "<adapter_type>", 
    bool IsSimulation = false)
{
    public string TradeID { get; set; } = TradeID;
    public string SymbolKey { get; set; } = SymbolKey;
    public string SymbolName { get; set; } = SymbolName;
    public TCTradeDirection Direction { get; set; } = Direction;
    public double LotSize { get; set; } = LotSize;
    public double OpenPrice { get; set; } = OpenPrice;
    public DateTime OpenTime { get; set; } = OpenTime;
    public double ClosePrice { get; set; } = ClosePrice;
    public DateTime CloseTime { get; set; } = CloseTime;
    public string Comment { get; set; } = Comment;
    public string AdapterID { get; set; } = AdapterID;
    public string AdapterType { get; set; } = AdapterType;
    public bool IsSimulation { get; set; } = IsSimulation;
}

public abstract class TCTradesHistoryBase : TCTradesBase
{
    public bool EnabledTradesHistoryBase { get; set; }
    /// <summary>
    /// Hides the base Settings with the history settings type; both properties hold the same object
    /// passed to the constructor.
    /// </summary>
    public TCTradesHistoryBaseSettings Settings { get; }
    public Dictionary<string, TCTradeHistory> _tradesHistory = new Dictionary<string, TCTradeHistory>();
    public Action<TCTradeHistory[], bool> OnTradesHistoryLoad { get; set; } = null!;
    public IReadOnlyDictionary<string, TCTradeHistory> TradesHistory => _tradesHistory;
    public long TradesHistoryCount => _tradesHistory.Count;
    protected TCTradesHistoryBase(TCTradesHistoryBaseSettings settings) : base(settings) 
    {
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }
    public void LoadTradesHistory()
    {
        // A disabled adapter, or one failing the Overrides check, gets a warning and an empty,
        // unsuccessful callback instead of the throwing default.
        if (!EnabledTradesHistoryBase || !Overrides(nameof(LoadTradesHistoryFromSource), typeof(TCTradesHistoryBase)))
        {
            this.LogWarn(GetType().Name + " does not support trades history; LoadTradesHistory ignored.", TCLogOrigin.SYS);
            OnTradesHistoryLoad?.Invoke([], false);
            return;
        }
        try
        {
            // Clearing before the source call means a failed load leaves the history empty rather
            // than holding the previous result.
            _tradesHistory.Clear();
            this.LogDebug("Loading trades history...", TCLogOrigin.SYS);
            var trades = LoadTradesHistoryFromSource();
            this.LogInfo($"Trades history loaded. Trades count: {trades.Count()}", TCLogOrigin.SYS);
            // Duplicate TradeIDs keep their first entry, but the callback still receives every
            // item the source yielded, duplicates included.
            foreach (var trade in trades)
            {
                if (!_tradesHistory.ContainsKey(trade.TradeID))
                {
                    _tradesHistory.Add(trade.TradeID, trade);
                }
            }
            OnTradesHistoryLoad?.Invoke(trades.ToArray(), true);
        }
        catch (Exception ex)
        {
            this.LogError("Error loading trades history : " + ex.Message, TCLogOrigin.SYS);
            SetStatus(TCConnectionStatus.ERROR);
            // There is no rethrow here: the caller sees the failure only through the false flag
            // and the ERROR status.
            OnTradesHistoryLoad?.Invoke([], false);
        }
    }
    /// <summary>
    /// The default marks the adapter FATAL and throws; subclasses that supply history replace it.
    /// </summary>
    public virtual IEnumerable<TCTradeHistory> LoadTradesHistoryFromSource()
    {
        string errorMsg = $"{this.GetType().Name}.LoadTradesHistoryFromSource() method not implemented!";
        this.LogFatal(errorMsg, TCLogOrigin.SYS);
        SetStatus(TCConnectionStatus.FATAL);
        throw new NotImplementedException(errorMsg);
    }
}
