/*
 * Holds one immutable trade event whose properties are set once through init-only setters.
 * ReasonOrderId and ReasonKind re-parse Reason on every read through TryParseReason, and ToString
 * builds a one-line summary.
 */
using System;
using System.Globalization;

namespace MELRORO.Ark;

internal sealed class ArkFill
{
	internal ArkFillKind Kind { get; init; }

	internal int Token { get; init; }

	internal long UserId { get; init; }

	internal long TicketId { get; init; }

	internal long CloseTicketId { get; init; }

	internal long CurrencyId { get; init; }

	internal int PosType { get; init; }

	internal decimal ServerAmount { get; init; }

	internal decimal? RemainingServerAmount { get; init; }

	internal decimal Price { get; init; }

	internal decimal Commission { get; init; }

	internal decimal Profit { get; init; }

	internal string Comment { get; init; }

	internal string ServerTime { get; init; }

	internal DateTime ReceivedUtc { get; init; }

	internal bool Reconciled { get; init; }

	internal string Reason { get; init; }

	/// <summary>
	/// Falls back to 0 whenever Reason does not parse, for example null, "abc-SL" or "0-TP".
	/// </summary>
	internal long ReasonOrderId => TryParseReason(Reason, out var orderId, out _) ? orderId : 0;

	/// <summary>
	/// Null only when parsing fails, while "123" gives an empty kind.
	/// </summary>
	internal string ReasonKind => TryParseReason(Reason, out _, out var kind) ? kind : null;

	/// <summary>
	/// Reason is read as "&lt;orderId&gt;-&lt;kind&gt;"; only the first '-' splits it. For "123 -
	/// SL", orderId is 123 and kind is "SL". For "123", kind is empty rather than null. An order id
	/// of zero or below is rejected.
	/// </summary>
	internal static bool TryParseReason(string reason, out long orderId, out string kind)
	{
		orderId = 0L;
		kind = null;
		if (string.IsNullOrWhiteSpace(reason))
		{
			return false;
		}
		int dashIndex = reason.IndexOf('-');
		// A negative id fails here but may still be left in orderId, so callers must check the
		// return value.
		if (!ArkFormat.TryParseLong((dashIndex < 0 ? reason : reason[..dashIndex]).Trim(), out orderId) || orderId <= 0)
		{
			return false;
		}
		kind = ((dashIndex < 0) ? string.Empty : reason[(dashIndex + 1)..].Trim());
		return true;
	}

	internal bool IsOpen => Kind == ArkFillKind.Open;

	public override string ToString()
	{
		// closeTicket is printed only when positive, and invariant culture keeps '.' as the
		// decimal separator in amount and price.
		return $"{Kind} ticket={TicketId}{((CloseTicketId > 0) ? $" closeTicket={CloseTicketId}" : "")} ccy={CurrencyId} type={PosType} amount={ServerAmount.ToString(CultureInfo.InvariantCulture)} price={Price.ToString(CultureInfo.InvariantCulture)} at {ServerTime}{(Reconciled ? " (reconciled)" : "")}";
	}
}
