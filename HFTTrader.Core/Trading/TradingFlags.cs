namespace HFTTrader.Core.Trading;

/// <summary>
/// The feeds a trading channel requests: orders, trades and history.
/// </summary>
public readonly record struct TradingFlags (bool Orders, bool Trades, bool History)
{
    /// <summary>True if any flag is set.</summary>
    public bool Any => Orders || Trades || History;

    /// <summary>True when trades or orders are requested.</summary>
    public bool Positions => Trades || Orders;

    /// <summary>True when trades are requested.</summary>
    public bool Reload => Trades;

    /// <summary>True when orders are requested.</summary>
    public bool OpenClose => Orders;
}
