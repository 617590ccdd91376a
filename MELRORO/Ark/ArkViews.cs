/*
 * Immutable records hold snapshots of an open position, a pending order and account financials,
 * each keyed by string identifiers and symbol keys. An init-only execution report class describes
 * one execution event and renders itself as a one-line summary.
 */
using System;
using System.Globalization;

namespace MELRORO.Ark;

internal sealed record ArkPositionView(
	string ProviderId,
	string SymbolKey,
	bool IsBuy,
	double LotSize,
	double OpenPrice,
	string OpenTime,
	double Commission,
	double Swap,
	double CurrentPrice,
	double PnL,
	string Comment);

internal sealed record ArkOrderView(
	string OrderId,
	string Kind,
	string SymbolKey,
	string OrderType,
	double LotSize,
	double Price,
	double StopLoss,
	double TakeProfit,
	string PositionProviderId,
	string Comment);

/// <summary>
/// UpdatedUtc marks the moment the financial figures were taken, in UTC.
/// </summary>
internal sealed record ArkFinancialsView(
	double Balance,
	double Credit,
	double Bonus,
	double PnL,
	double Equity,
	double UsedMargin,
	double HoldingMargin,
	double FreeMargin,
	double MarginLevel,
	string Currency,
	DateTime UpdatedUtc);

internal sealed class ArkExecutionReport
{
    internal DateTime TimestampUTC { get; init; }
    internal string Kind { get; init; }
    internal string Origin { get; init; }
    internal string OrderId { get; init; }
    internal string ProviderId { get; init; }
    internal string CloseProviderId { get; init; }
    internal string SymbolKey { get; init; }
    internal bool IsBuy { get; init; }
    internal double LotSize { get; init; }
    /// <summary>
    /// Nullable, unlike the other numeric fields, so a report can leave it unset instead of
    /// carrying zero.
    /// </summary>
    internal double? RemainingLots { get; init; }
    internal double Price { get; init; }
    internal double Commission { get; init; }
    internal double Profit { get; init; }
    internal string ServerTime { get; init; }
    internal string RelatedTradeId { get; init; }

    /// <summary>
    /// Invariant culture keeps doubles like 0.5 printing as "0.5" under any current culture; the
    /// close and order parts appear only when those ids are non-null.
    /// </summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{Origin} {Kind} {(IsBuy ? "Buy" : "Sell")} {LotSize} {SymbolKey} @ {Price} ticket {ProviderId}{(CloseProviderId != null ? " close " + CloseProviderId : "")}{(OrderId != null ? " order " + OrderId : "")}");
}
