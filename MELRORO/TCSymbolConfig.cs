/*
 * Symbol settings serialized to JSON with camelCase property names, with conversion to and from
 * TCSymbolInfo. The conversions carry only the key, name, digits, adapter type and adapter id. The
 * subscription and mapping fields exist only on the config.
 */
using System.Text.Json.Serialization;

namespace MELRORO;
public class TCSymbolConfig
{
    [JsonPropertyName("autoSubscribe")] 
    public bool AutoSubscribe { get; set; }

    [JsonPropertyName("autoSubscribeOrderBook")]
    public bool AutoSubscribeOrderBook { get; set; }

    [JsonPropertyName("mappingIsmid")] 
    public int MappingIsmid { get; set; }

    [JsonPropertyName("internalTradingAccountSymbolId")]
    public ushort InternalTradingAccountSymbolId { get; set; }

    /// <summary>
    /// Resets SymbolMapping to empty and MappingIsmid to 0. AutoSubscribeOrderBook and
    /// InternalTradingAccountSymbolId keep their defaults, false and 0. The source property
    /// AdapterID maps onto AdapterId.
    /// </summary>
    public static TCSymbolConfig FromSymbolInfo(TCSymbolInfo info, bool autoSubscribe = false) => new()
    {
        SymbolKey = info.SymbolKey,
        Name = info.Name,
        Digits = info.Digits,
        AutoSubscribe = autoSubscribe,
        SymbolMapping = "",
        MappingIsmid = 0,
        AdapterType = info.AdapterType,
        AdapterId = info.AdapterID
    };

    /// <summary>
    /// Drops every config-only field, so a config turned into info and back loses its mapping and
    /// subscription settings.
    /// </summary>
    public TCSymbolInfo ToSymbolInfo() => new()
    {
        SymbolKey = SymbolKey,
        Name = Name,
        Digits = Digits,
        AdapterType = AdapterType,
        AdapterID = AdapterId
    };

    [JsonPropertyName("symbolKey")] 
    public string SymbolKey { get; set; } = string.Empty;
    [JsonPropertyName("name")] 
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// When the JSON leaves this property out, deserialization keeps the initializer value of 5.
    /// </summary>
    [JsonPropertyName("digits")] 
    public int Digits { get; set; } = 5;
    [JsonPropertyName("symbolMapping")]
    public string SymbolMapping { get; set; } = string.Empty;
    [JsonPropertyName("adapterType")]
    public string AdapterType { get; set; } = string.Empty;
    [JsonPropertyName("adapterId")]
    public string AdapterId { get; set; } = string.Empty;
}
