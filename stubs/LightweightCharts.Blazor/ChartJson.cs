// Stand-in for the wrapper package LightweightCharts.Blazor: how options and data items are written for
// wwwroot/lightweightChartsBlazor.js.
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;
using LightweightCharts.Blazor.Customization;

namespace LightweightCharts.Blazor;

internal static class ChartJson
{
    /// <summary>
    /// Unset (null) fields are left out, so every options object is a partial update of what the chart has.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase), new ColorConverter(), new JsDelegateConverter() },
    };

    /// <summary>Written by runtime type, so a derived options class or data item keeps all its fields.</summary>
    public static string Write(object value) => JsonSerializer.Serialize(value, value.GetType(), Options);

    private sealed class ColorConverter : JsonConverter<Color>
    {
        public override Color Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            Utilities.Extensions.ParseColorCode(reader.GetString() ?? "");

        public override void Write(Utf8JsonWriter writer, Color value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.A == 255
                ? $"#{value.R:x2}{value.G:x2}{value.B:x2}"
                : FormattableString.Invariant($"rgba({value.R},{value.G},{value.B},{value.A / 255.0:0.###})"));
    }

    /// <summary>A JS function named by its global path, looked up by the interop script.</summary>
    private sealed class JsDelegateConverter : JsonConverter<JsDelegate>
    {
        public override JsDelegate Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            throw new NotSupportedException();

        public override void Write(Utf8JsonWriter writer, JsDelegate value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteString("__jsDelegate", value.JsPath);
            writer.WriteEndObject();
        }
    }
}
