namespace HFTTrader.Core.Trading;

using MELRORO;

/// <summary>
/// A snapshot of one resting order.
/// </summary>
public sealed record PendingRow (
    string      OrderId,
    TCOrderType Type,
    string      SymbolKey,
    TCTradeDirection Direction,
    double      Lots,
    double      Price,
    DateTime    TimeUtc,
    string      TicketId,
    string      BrokerTradeId);
