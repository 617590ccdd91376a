namespace HFTTrader.Core.Trading;

using MELRORO;

/// <summary>
/// A snapshot of one open position.
/// </summary>
public sealed record PositionRow (
    string           TradeId,
    string           SymbolKey,
    string           SymbolName,
    TCTradeDirection Direction,
    double           Lots,
    double           OpenPrice,
    DateTime         OpenTime,
    string           Comment,
    bool             IsSimulation);
