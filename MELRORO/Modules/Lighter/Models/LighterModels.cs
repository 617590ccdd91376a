/*
 * Holds nested model types: a live order book built from price-level deltas, a best-price pair,
 * and JSON-bound records for market metadata and nonce replies. OrderBookState parses prices and
 * sizes from strings and keeps one size per price on each side. The records map snake_case JSON
 * names through JsonPropertyName and keep fees and amounts as raw strings.
 */
using System.Globalization;
using System.Text.Json.Serialization;


namespace MELRORO.Modules.Lighter.Models;
public class LighterModels
{
    public class OrderBookState
    {
        /// <summary>
        /// Keyed by parsed double, so "1.50" and "1.5" land on the same level.
        /// </summary>
        private readonly Dictionary<double, double> _asks = new();
        private readonly Dictionary<double, double> _bids = new();

        /// <summary>
        /// Best ask is the lowest ask key and best bid the highest bid key, null when that side is
        /// empty. Each read scans every key.
        /// </summary>
        public double? BestAsk => _asks.Count > 0 ? _asks.Keys.Min() : null;
        public double? BestBid => _bids.Count > 0 ? _bids.Keys.Max() : null;

        /// <summary>
        /// Each level replaces the stored size at its price rather than adding to it. Asks
        /// [("100.5","2"),("101","0")] set 100.5 to 2 and delete 101. A null list leaves that side
        /// unchanged, and existing levels are never cleared, so a full snapshot only overwrites
        /// matching prices.
        /// </summary>
        public void ApplyLevels(IReadOnlyList<OrderBookLevel>? asks, IReadOnlyList<OrderBookLevel>? bids)
        {
            // The invariant culture makes "100.5" parse with a dot on any machine locale.
            var culture = CultureInfo.InvariantCulture;

            if (asks != null)
            {
                foreach (var l in asks)
                {
                    // A level is skipped silently if either its price or its size fails to parse.
                    // NumberStyles.Any also accepts exponents, signs and group separators.
                    if (double.TryParse(l.Price, NumberStyles.Any, culture, out var price) &&
                        double.TryParse(l.Size, NumberStyles.Any, culture, out var size))
                    {
                        // A size of zero deletes the level; removing a price that is absent does
                        // nothing.
                        if (size == 0) _asks.Remove(price);
                        else _asks[price] = size;
                    }
                }
            }

            if (bids != null)
            {
                foreach (var l in bids)
                {
                    if (double.TryParse(l.Price, NumberStyles.Any, culture, out var price) &&
                        double.TryParse(l.Size, NumberStyles.Any, culture, out var size))
                    {
                        if (size == 0) _bids.Remove(price);
                        else _bids[price] = size;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Holds copies of the two nullable prices. As a record struct it compares by value and is
    /// copied when assigned.
    /// </summary>
    public record struct BestPriceState
    {
        public double? BestAsk;
        public double? BestBid;
    }

    public record OrderBookInfo
    {
        [JsonPropertyName("symbol")]
        public string Symbol { get; set; } = string.Empty;


        [JsonPropertyName("market_id")]
        public int MarketId { get; set; }

        [JsonPropertyName("market_type")]
        public string MarketType { get; set; } = string.Empty;

        [JsonPropertyName("base_asset_id")]
        public int BaseAssetId { get; set; }

        [JsonPropertyName("quote_asset_id")]
        public int QuoteAssetId { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;

        /// <summary>
        /// Kept as the raw JSON strings; callers must parse them, ideally with the invariant
        /// culture.
        /// </summary>
        [JsonPropertyName("taker_fee")]
        public string TakerFee { get; set; } = string.Empty;

        [JsonPropertyName("maker_fee")]
        public string MakerFee { get; set; } = string.Empty;

        [JsonPropertyName("liquidation_fee")]
        public string LiquidationFee { get; set; } = string.Empty;

        [JsonPropertyName("min_base_amount")]
        public string MinBaseAmount { get; set; } = string.Empty;

        [JsonPropertyName("min_quote_amount")]
        public string MinQuoteAmount { get; set; } = string.Empty;


        [JsonPropertyName("order_quote_limit")]
        public string OrderQuoteLimit { get; set; } = string.Empty;


        /// <summary>
        /// The number of decimal places allowed for sizes on this market; the two properties below
        /// do the same for prices and quote amounts.
        /// </summary>
        [JsonPropertyName("supported_size_decimals")]
        public int SupportedSizeDecimals { get; set; }


        [JsonPropertyName("supported_price_decimals")]
        public int SupportedPriceDecimals { get; set; }

        [JsonPropertyName("supported_quote_decimals")]
        public int SupportedQuoteDecimals { get; set; }

        public override string ToString()
            => $"OrderBookInfo(Symbol={Symbol}, MarketId={MarketId}, MarketType={MarketType}, " +
               $"BaseAssetId={BaseAssetId}, QuoteAssetId={QuoteAssetId}, Status={Status}, " +
               $"TakerFee={TakerFee}, MakerFee={MakerFee}, LiquidationFee={LiquidationFee}, " +
               $"MinBaseAmount={MinBaseAmount}, MinQuoteAmount={MinQuoteAmount}, OrderQuoteLimit={OrderQuoteLimit}, " +
               $"SupportedSizeDecimals={SupportedSizeDecimals}, SupportedPriceDecimals={SupportedPriceDecimals}, " +
               $"SupportedQuoteDecimals={SupportedQuoteDecimals})";
    }

    public record OrderBooksResponse
    {
        /// <summary>
        /// It has no JsonPropertyName, unlike NonceResponse.Code, so whether it binds to "code"
        /// depends on the serializer's case and naming options.
        /// </summary>
        public int Code { get; set; }

        [JsonPropertyName("order_books")]
        public List<OrderBookInfo> OrderBooks { get; set; } = new();
    }
    public record NonceResponse
    {
        [JsonPropertyName("code")]
        public int Code {get;set;}

        [JsonPropertyName("nonce")]
        public int Nonce {get;set;}
    }
}
