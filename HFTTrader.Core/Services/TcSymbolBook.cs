using System.Text.Json;
using MELRORO;

namespace HFTTrader.Core.Services;

/// <summary>
/// The symbol list of one adapter instance is stored as a JSON <i>document</i> of
/// <c>TCSymbolConfig</c>, because subscription needs the per-leg name, exchange and
/// the digits/mapping fields that <c>TCSymbolConfig</c> already serialises.
/// </summary>
public static class TcSymbolBook
{
    public static List<TCSymbolConfig> Read(string? symbolsJson)
    {
        // Empty text, a JSON null or unreadable JSON all read as an empty list, so callers never
        // get null.
        if (string.IsNullOrWhiteSpace(symbolsJson))
            return new List<TCSymbolConfig>();
        try
        {
            return JsonSerializer.Deserialize<List<TCSymbolConfig>>(symbolsJson, Json) ?? new List<TCSymbolConfig>();
        }
        catch
        {
            return new List<TCSymbolConfig>();
        }
    }

    public static string Serialize(List<TCSymbolConfig> list)
        => JsonSerializer.Serialize(list, Json);

    /// <summary>
    /// Applies the library's symbol mapping to one config, with no adapter reference,
    /// so it is usable before subscription. When the mapping yields no ISMID of its
    /// own, it is derived from the mapping text.
    /// </summary>
    public static void ApplyMapping(TCSymbolConfig c)
    {
        // Blank the mapping first, so a stale one is not carried over.
        c.SymbolMapping = "";
        // Mapping works on a list, so the single config is wrapped in one; it is changed in place.
        TCSymbolMapper.ApplySymbolMapping(new List<TCSymbolConfig> { c });
        // Only a mapping that is non-empty and still has no ISMID is derived here; a nonzero ISMID
        // from the mapping is kept.
        if (c.MappingIsmid == 0 && !string.IsNullOrEmpty(c.SymbolMapping))
            c.MappingIsmid = (int)TCSymbolMapper.GetMappingIsmidAndDigits(c.SymbolMapping).Ismid;
    }

    private static readonly JsonSerializerOptions Json = new();
}
