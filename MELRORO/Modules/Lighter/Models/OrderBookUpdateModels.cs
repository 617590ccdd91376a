/*
 * Records that System.Text.Json binds from an order-book message: a channel name and an order_book
 * holding ask and bid lists, with each level carrying price and size as strings.
 */
namespace MELRORO.Modules.Lighter.Models;

using System.Text.Json.Serialization;

public static class OrderBookUpdateModels
{
    public record WsMessage(
        [property: JsonPropertyName("channel")] string Channel,
        [property: JsonPropertyName("order_book")] OrderBookData OrderBook);

    public record OrderBookData(
        [property: JsonPropertyName("asks")] List<PriceLevel> Asks,
        [property: JsonPropertyName("bids")] List<PriceLevel> Bids);

    public record PriceLevel(
        [property: JsonPropertyName("price")] string Price,
        [property: JsonPropertyName("size")] string Size);
}
