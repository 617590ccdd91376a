using Newtonsoft.Json;

namespace MELRORO.Ark;

/// <summary>One broker of the listener platform's list.</summary>
internal sealed class BrokerModel
{
    public string CompanyName { get; set; } = "";
    /// <summary>v2 API with encrypted bodies when true.</summary>
    public bool IsSecure { get; set; }
    /// <summary>Gateway base URL.</summary>
    public string ServerURL { get; set; } = "";
    /// <summary>P-Redis (prices), "host:port".</summary>
    public string RedisURL { get; set; } = "";
    /// <summary>C-Redis (reflections), "host:port".</summary>
    public string CRedisURL { get; set; } = "";
    /// <summary>Redis password, stored encrypted; empty for none.</summary>
    public string RedisPW { get; set; } = "";
}

/// <summary>
/// The broker list of the listener platform: GET {host}/brokers. The host is the setting
/// ARK_BROKER_LIST_URL (environment), on this machine by default.
/// </summary>
internal static class LoadBrokers
{
    internal static string HttpHost => Environment.GetEnvironmentVariable("ARK_BROKER_LIST_URL") ?? "http://127.0.0.1:18600";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    internal static async Task<List<BrokerModel>> LoadAsync(string? httpHost, CancellationToken ct)
    {
        string json = await Http.GetStringAsync((httpHost ?? HttpHost).TrimEnd('/') + "/brokers", ct).ConfigureAwait(false);
        return JsonConvert.DeserializeObject<List<BrokerModel>>(json) ?? new List<BrokerModel>();
    }
}

/// <summary>One ARK currency (instrument) row of admin/currency.</summary>
internal sealed class Currency
{
    public int id { get; set; }
    public string name { get; set; } = "";
    /// <summary>1 = tradable.</summary>
    public int currencyTypeId { get; set; }
    public decimal bid { get; set; }
    public decimal ask { get; set; }
    public decimal lastBid { get; set; }
    public decimal lastAsk { get; set; }
    public int decimalDigits { get; set; }
    public bool spreadFromBid { get; set; }
    public double contractSize { get; set; }
    public int referenceCurrencyId { get; set; }
    public bool directCalculation { get; set; }
    [JsonProperty("refDirectCalculation")] public bool refDirectCalculation { get; set; }
    public int tradingStatus { get; set; }
    public long amountUnitId { get; set; }
}

/// <summary>One market open, posted inside {"multiNewMarketForm":[…]}.</summary>
internal sealed class RequestOpenTradeArk(decimal clientPrice, string lastPriceDateTime, long? posId, decimal posAmount,
    string posComment, int posCurrencyId, int posType, long userId)
{
    [JsonProperty("clientPrice")] public decimal ClientPrice { get; } = clientPrice;
    [JsonProperty("lastPriceDateTime")] public string LastPriceDateTime { get; } = lastPriceDateTime;
    [JsonProperty("posId")] public long? PosId { get; } = posId;
    [JsonProperty("posAmount")] public decimal PosAmount { get; } = posAmount;
    [JsonProperty("posComment")] public string PosComment { get; } = posComment;
    [JsonProperty("posCurrencyId")] public int PosCurrencyId { get; } = posCurrencyId;
    [JsonProperty("posType")] public int PosType { get; } = posType;
    [JsonProperty("userId")] public long UserId { get; } = userId;
}

/// <summary>One market close, posted inside {"multiCloseMarket":[…]}.</summary>
internal sealed class RequestCloseTradeArk(decimal clientPrice, decimal closeAmount, string closeComment,
    string lastPriceDateTime, long? posId, long openTicketID)
{
    [JsonProperty("clientPrice")] public decimal ClientPrice { get; } = clientPrice;
    [JsonProperty("closeAmount")] public decimal CloseAmount { get; } = closeAmount;
    [JsonProperty("closeComment")] public string CloseComment { get; } = closeComment;
    [JsonProperty("lastPriceDateTime")] public string LastPriceDateTime { get; } = lastPriceDateTime;
    [JsonProperty("posId")] public long? PosId { get; } = posId;
    [JsonProperty("openTicketID")] public long OpenTicketID { get; } = openTicketID;
}
