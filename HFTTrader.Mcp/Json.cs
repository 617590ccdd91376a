using System.Text.Json;
using System.Text.Json.Serialization;

namespace HFTTrader.Mcp;

internal static class Json
{
    /// <summary>snake_case keys mean a model sees the same field names the UIs and exports use; enums
    /// go out as their names, which an agent reads where a number means nothing.</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Every tool reply goes through these options, so field names and enum spellings stay the same
    /// across tools.
    /// </summary>
    public static string Of(object value) => JsonSerializer.Serialize(value, Options);
}
