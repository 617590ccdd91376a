using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MELRORO.Ark
{
    /// <summary>
    /// Places an ARK order over REST, priced from the quotes cached in ArkMarketData (or the
    /// symbol snapshot when there is no market data). The reply carries the confirmation only;
    /// the fill shows up later in the open positions.
    /// </summary>
    internal class ArkOrderProvider
    {
        // The two trading endpoints.
        internal const string OpenTradePath = "client/trading/new/market";
        internal const string CloseTradePath = "client/trading/close/market";

        private readonly ArkSession _session;
        private readonly ArkMarketData _marketData;
        private readonly ArkSymbolProvider _symbols;

        internal ArkOrderProvider(ArkSession session, ArkMarketData marketData, ArkSymbolProvider symbols = null)
        {
            _session = session;
            _marketData = marketData;
            _symbols = symbols;
        }

        /// <summary>
        /// ARK's lastPriceDateTime: the time of the instrument's last price refresh, from the
        /// market data (DateTime.MinValue if none yet), formatted by ArkFormat.
        /// </summary>
        internal string LastPriceDateTime(int symbolId)
        {
            DateTime dt;
            // With no market data or no refresh recorded, DateTime.MinValue is formatted, so the
            // request still carries a lastPriceDateTime.
            return ArkFormat.FormatLastPriceDateTime(_marketData != null && _marketData.TryGetLastRefresh(symbolId, out dt)
                ? dt
                : DateTime.MinValue);
        }

        /// <summary>
        /// The live bid/ask for the side being filled: a buy opens/closes at the ask, a sell at the
        /// bid. Zero when no price is cached yet.
        /// </summary>
        internal decimal ClientPrice(int symbolId, bool isBuy, bool isClose)
        {
            // A close fills on the opposite side of the position: closing a buy sells at the bid,
            // closing a sell buys at the ask.
            bool buy = isClose ? !isBuy : isBuy;

            if (_marketData != null)
            {
                // When market data exists, a missing quote returns 0 rather than falling back to
                // the symbol snapshot.
                if (!_marketData.Prices.TryGetQuote(symbolId, out decimal bid, out decimal ask))
                    return 0;
                return buy ? ask : bid;
            }

            // No market data: read the bid/ask from the available symbols.
            if (_symbols != null && _symbols.AvailableSymbolsById.TryGetValue(symbolId, out Currency c))
                return buy ? c.ask : c.bid;

            return 0;
        }

        internal ArkSession Session => _session;

        /// <summary>
        /// Falls back to 2 decimal places when the session or its info is not yet available.
        /// </summary>
        internal int AmountScale => _session?.Info?.AmountScale ?? 2;

        // ----- pure request construction (no I/O) -------------------------------------------

        /// <summary>
        /// The open envelope: { "multiNewMarketForm": [ order ] }, POSTed to OpenTradePath.
        /// </summary>
        internal static string BuildOpenBody(RequestOpenTradeArk request)
            => @"{""multiNewMarketForm"":[" + Newtonsoft.Json.JsonConvert.SerializeObject(request) + @"]}";

        /// <summary>
        /// The close envelope: { "multiCloseMarket": [ closeOrder ] }, POSTed to CloseTradePath.
        /// </summary>
        internal static string BuildCloseBody(RequestCloseTradeArk request)
            => @"{""multiCloseMarket"":[" + Newtonsoft.Json.JsonConvert.SerializeObject(request) + @"]}";

        internal RequestOpenTradeArk BuildOpenRequest(int symbolId, bool isBuy, decimal lots)
        {
            // posId stays null for a new order, and the amount is sent as given with no rounding
            // to AmountScale here.
            return new RequestOpenTradeArk(
                clientPrice: ClientPrice(symbolId, isBuy, false),
                lastPriceDateTime: LastPriceDateTime(symbolId),
                posId: null,
                posAmount: lots,
                posComment: string.Empty,
                posCurrencyId: symbolId,
                posType: isBuy ? (int)ArkPosType.Buy : (int)ArkPosType.Sell,
                userId: _session.UserId);
        }

        internal RequestCloseTradeArk BuildCloseRequest(long ticket, int symbolId, bool positionIsBuy, decimal lots)
        {
            // clientPrice takes the position's own side with isClose set, so the opposite quote is
            // used; posId stays null and the ticket identifies the position.
            return new RequestCloseTradeArk(
                clientPrice: ClientPrice(symbolId, positionIsBuy, true),
                closeAmount: lots,
                closeComment: string.Empty,
                lastPriceDateTime: LastPriceDateTime(symbolId),
                posId: null,
                openTicketID: ticket);
        }

        // ----- send ---------------------------------------------------------------------------

        internal async Task<ArkOrderReply> SendOpenOrderAsync(RequestOpenTradeArk request, CancellationToken ct = default)
        {
            ArkApiResponse resp = await _session.Rest
                .PostAsync("trading", OpenTradePath, BuildOpenBody(request), ct).ConfigureAwait(false);

            // The reply is parsed even on transport failure; Parse turns that into a rejected
            // reply, so this method does not throw for a failed POST.
            var reply = ArkOrderReply.Parse(resp);
            // Invariant culture keeps the logged amount and price dot-separated whatever the
            // machine locale.
            ArkLog.Info($"Open {request.PosCurrencyId} {(request.PosType == (int)ArkPosType.Buy ? "BUY" : "SELL")} " +
                        $"{request.PosAmount.ToString(CultureInfo.InvariantCulture)} @{request.ClientPrice.ToString(CultureInfo.InvariantCulture)} " +
                        $"(lastPriceDateTime {request.LastPriceDateTime}) -> {reply}");
            return reply;
        }

        internal async Task<ArkOrderReply> SendCloseOrderAsync(RequestCloseTradeArk request, CancellationToken ct = default)
        {
            ArkApiResponse resp = await _session.Rest
                .PostAsync("trading", CloseTradePath, BuildCloseBody(request), ct).ConfigureAwait(false);

            var reply = ArkOrderReply.Parse(resp);
            ArkLog.Info($"Close ticket {request.OpenTicketID} amount {request.CloseAmount.ToString(CultureInfo.InvariantCulture)} " +
                        $"@{request.ClientPrice.ToString(CultureInfo.InvariantCulture)} (lastPriceDateTime {request.LastPriceDateTime}) -> {reply}");
            return reply;
        }

        /// <summary>
        /// Re-reads the user's open positions from ARK.
        /// </summary>
        /// <returns>the position rows, or null on a transport failure (callers must then leave
        /// their last known state untouched instead of concluding the book is empty)</returns>
        internal async Task<JArray> GetOpenPositionsAsync(CancellationToken ct = default)
        {
            ArkApiResponse resp = await _session.Rest
                .GetAsync("trading", $"trading/{_session.UserId}", ct).ConfigureAwait(false);

            // A failure returns null, never an empty array, so callers can tell "could not read"
            // from "no positions".
            if (resp.Failed || resp.Json == null)
                return null;

            // A successful reply whose data is not an array is treated as an empty book.
            return resp.Data as JArray ?? new JArray();
        }

        /// <summary>
        /// One open position row by ticket, re-read from ARK (null when absent, and null when the
        /// read itself fails too).
        /// </summary>
        internal async Task<JObject> FindOpenPositionAsync(long ticket, CancellationToken ct = default)
        {
            JArray rows = await GetOpenPositionsAsync(ct).ConfigureAwait(false);
            if (rows == null)
                return null;

            // The ticket may arrive under ticketID, ticketId or id; a row with none of them reads
            // as 0 and will not match a real ticket.
            return rows.OfType<JObject>().FirstOrDefault(r => ArkJson.Long(r, "ticketID", "ticketId", "id") == ticket);
        }

        /// <summary>
        /// The user's trade history from fromServerTime onwards (ARK server time), as raw rows;
        /// null on a transport failure.
        /// </summary>
        internal async Task<JArray> GetHistoryAsync(DateTime fromServerTime, CancellationToken ct = default)
        {
            // DateTime.MaxValue as the upper bound asks for everything from fromServerTime
            // onwards.
            string path = $"user/{_session.UserId}/history" + BuildHistoryQuery(fromServerTime, DateTime.MaxValue);

            ArkApiResponse resp = await _session.Rest
                .GetAsync("trading", path, ct).ConfigureAwait(false);

            if (resp.Failed || resp.Json == null)
                return null;

            return resp.Data as JArray ?? new JArray();
        }

        /// <summary>The history query (fromDate/toDate/withOpen/withBonus).</summary>
        internal static string BuildHistoryQuery(DateTime from, DateTime to)
            => "?fromDate=" + System.Web.HttpUtility.UrlEncode(ArkFormat.FormatServerDateTime(from))
             + "&toDate=" + System.Web.HttpUtility.UrlEncode(ArkFormat.FormatServerDateTime(to))
             + "&withOpen=True&withBonus=False";
    }
}
