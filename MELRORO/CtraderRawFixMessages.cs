using System.Globalization;
using System.Text;

namespace MELRORO;

/// <summary>
/// Builds cTrader FIX 4.4 message bodies for the MD/TD raw sessions.
///   - Symbol is sent by name in tag 55=.
///   - Order qty 38= is volume in base-currency units, not lots.
/// </summary>
internal static class CtraderRawFixMessages
{
    /// <summary>
    /// SecurityListRequest (35=x) — asks the server to enumerate instruments.
    /// </summary>
    public static string SecurityListRequestBody(string securityReqId)
    {
        // Body only; the session layer adds the header, MsgType x and trailer, and swaps the |
        // separators as needed.
        StringBuilder sb = new StringBuilder();
        sb.Append($"320={securityReqId}|");        // SecurityReqID
        // Type 0 asks for every instrument; the reply (35=y) fills the MD session's SecurityList
        // cache.
        sb.Append("559=0|");                        // SecurityListRequestType = 0 (all)
        return sb.ToString();
    }

    /// <summary>
    /// Subscribes top-of-book bid and offer for one symbol; the caller must keep mdReqId, because
    /// unsubscribe has to quote it again.
    /// </summary>
    public static string MarketDataSubscribeBody(string mdReqId, string symbol)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append($"262={mdReqId}|");       // MDReqID
        sb.Append("263=1|");                // SubscriptionRequestType = 1 (subscribe)
        sb.Append("264=1|");                // MarketDepth = 1
        sb.Append("265=0|");                // MDUpdateType = 0 (full refresh)
        // 267=2 is the count of the repeating group that follows, so it must match the number of
        // 269 entries below.
        sb.Append("267=2|");                // NoMDEntryTypes
        sb.Append("269=0|");                // Bid
        sb.Append("269=1|");                // Offer
        // 146=1 is the count of the related-symbol group, so exactly one 55= may follow.
        sb.Append("146=1|");                // NoRelatedSym
        sb.Append($"55={symbol}|");         // Symbol by NAME
        return sb.ToString();
    }

    public static string MarketDataUnsubscribeBody(string mdReqId, string symbol)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append($"262={mdReqId}|");       // same MDReqID used at subscribe
        // Apart from 263=2, this body mirrors the subscribe body field for field.
        sb.Append("263=2|");                // SubscriptionRequestType = 2 (unsubscribe)
        sb.Append("264=1|");                // MarketDepth = 1
        sb.Append("265=0|");                // MDUpdateType = 0
        sb.Append("267=2|");                // NoMDEntryTypes
        sb.Append("269=0|");                // Bid
        sb.Append("269=1|");                // Offer
        sb.Append("146=1|");                // NoRelatedSym
        sb.Append($"55={symbol}|");         // Symbol by NAME
        return sb.ToString();
    }

    public static string NewOrderSingleBody(
        string clOrdId,
        string symbol,
        TCTradeDirection direction,
        long orderQtyUnits,
        TCTimeInForce timeInForce,
        string? positionId = null)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append($"11={clOrdId}|");
        sb.Append($"55={symbol}|");
        // Any direction other than BUY is sent as 54=2 (sell).
        sb.Append($"54={(direction == TCTradeDirection.BUY ? "1" : "2")}|");
        // TransactTime in UTC with milliseconds; the invariant culture keeps the format fixed
        // whatever the host locale is.
        sb.Append($"60={DateTime.UtcNow.ToString("yyyyMMdd-HH:mm:ss.fff", CultureInfo.InvariantCulture)}|");
        sb.Append($"38={orderQtyUnits}|");   // volume in base-currency units
        sb.Append("40=1|");                  // OrdType = Market
        sb.Append($"59={TCTimeInForceExtensions.ToFix59String(timeInForce)}|");

        // 721 is only sent for a server-side position id, so a close nets against that position;
        // ids with two or more dashes count as locally generated and are left out.
        if (!string.IsNullOrEmpty(positionId) && !IsClientGeneratedPositionId(positionId))
            sb.Append($"721={positionId}|");

        return sb.ToString();
    }

    public static string OrderCancelRequestBody(string clOrdId, string origClOrdId)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append($"11={clOrdId}|");
        sb.Append($"41={origClOrdId}|");
        sb.Append($"60={DateTime.UtcNow.ToString("yyyyMMdd-HH:mm:ss.fff", CultureInfo.InvariantCulture)}|");
        return sb.ToString();
    }

    /// <summary>
    /// Base-currency units per 1.00 lot from the SecurityList "Digits" value. Missing symbol
    /// info counts as 5 digits; Digits is clamped to [0..5] and then floored at 5.
    /// </summary>
    public static long VolumeUnitsPerLot(TCSymbolInfo info)
    {
        int digits = info?.Digits ?? 5;
        digits = Math.Max(0, Math.Min(5, digits)); // clamp 0..5
        digits = Math.Max(5, digits); // clamp floor 5
        return (long)Math.Pow(10, digits);
    }

    /// <summary>
    /// Only a dash count is checked, so a server id containing two dashes would also be taken as
    /// client-generated.
    /// </summary>
    private static bool IsClientGeneratedPositionId(string positionId)
    {
        return !string.IsNullOrEmpty(positionId) &&
               positionId.Count(c => c == '-') >= 2;
    }
}
