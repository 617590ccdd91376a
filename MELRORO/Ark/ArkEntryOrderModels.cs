using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace MELRORO.Ark
{
    /// <summary>
    /// One create form in an entryOrderCreateForms batch. Every field is nullable and omitted when
    /// null.
    /// </summary>
    internal sealed class ArkMultiEntry
    {
        // Nullable everywhere: an "empty" entry serializes to `{}` rather than
        // zero-filled fields that would read as a live USD/BUY/0.01 order server-side.
        [JsonProperty("comment", NullValueHandling = NullValueHandling.Ignore)] internal string Comment { get; set; }
        [JsonProperty("currencyId", NullValueHandling = NullValueHandling.Ignore)] internal long? CurrencyId { get; set; }
        // Non-null for every logical order; "0" = GTC, otherwise yyyyMMddHHmmss.
        // Markets/stops with a GTC request send the equivalent valid-till band id ("100000").
        [JsonProperty("expiryDate", NullValueHandling = NullValueHandling.Ignore)] internal string ExpiryDate { get; set; }
        /// <summary>
        /// Whatever Message holds, EntryOrderType picks the order kind. Value 3 is never produced
        /// here.
        /// </summary>
        [JsonProperty("entryOrderType", NullValueHandling = NullValueHandling.Ignore)] internal int? EntryOrderType { get; set; }  // 0 market, 1 limit, 2 stop (stopLimit=3 not implemented)
        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)] internal string Message { get; set; }  // string(size) or "0"(buy)/"1"(sell)
        /// <summary>
        /// When an amount is sent, orderAmount is 0 and the size travels in Message as a string.
        /// </summary>
        [JsonProperty("orderAmount", NullValueHandling = NullValueHandling.Ignore)] internal decimal? OrderAmount { get; set; }  // 0 in amount mode
        [JsonProperty("orderSLPrice", NullValueHandling = NullValueHandling.Ignore)] internal decimal? OrderSlPrice { get; set; }
        [JsonProperty("orderTPPrice", NullValueHandling = NullValueHandling.Ignore)] internal decimal? OrderTpPrice { get; set; }
        [JsonProperty("price", NullValueHandling = NullValueHandling.Ignore)] internal decimal? Price { get; set; }  // market inputPrice
        [JsonProperty("userId", NullValueHandling = NullValueHandling.Ignore)] internal long? UserId { get; set; }
    }

    /// <summary>
    /// Request body: a list that starts empty, so serialization gives an empty array rather than
    /// null.
    /// </summary>
    internal sealed class ArkNewEntryOrderModel
    {
        [JsonProperty("entryOrderCreateForms")] internal List<ArkMultiEntry> EntryOrderCreateForms { get; set; } = new List<ArkMultiEntry>();
    }
}
