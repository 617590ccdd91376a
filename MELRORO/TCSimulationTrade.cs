/*
 * Value record describing one simulated trade: identity, product, direction, lot size, and open
 * price and time.
 */
namespace MELRORO;

using System;

/// <summary>
/// Close price, close time, profit/loss and comment are optional, defaulting to zero,
/// default(DateTime) and empty.
/// </summary>
public record struct TCSimulationTrade(
    string TradeID,
    string SymbolKey,
    string SymbolName,
    TCTradeDirection Direction,
    double LotSize,
    double OpenPrice,
    DateTime OpenTime,
    double ClosePrice = 0.0,
    DateTime CloseTime = default,
    double ProfitLoss = 0.0,
    string Comment = "");
