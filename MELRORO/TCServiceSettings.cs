/*
 * Converts loosely typed JSON values to booleans, mapping null, blank and unparseable input to
 * false, and holds service settings with a five-second validation timeout and auto start on by
 * default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MELRORO;

internal sealed class EmptyStringToFalseBooleanConverter : JsonConverter<bool>
{
    public override bool Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.True)
        {
            return true;
        }

        if (reader.TokenType == JsonTokenType.False)
        {
            return false;
        }

        if (reader.TokenType == JsonTokenType.Null)
        {
            return false;
        }

        if (reader.TokenType == JsonTokenType.String)
        {
            var stringValue = reader.GetString();
            // Blank strings count as false rather than as a parse failure.
            if (string.IsNullOrWhiteSpace(stringValue))
            {
                return false;
            }

            // bool.TryParse ignores case, so "TRUE" gives true, while "yes" fails to parse and
            // gives false.
            return bool.TryParse(stringValue, out var parsedValue) && parsedValue;
        }

        if (reader.TokenType == JsonTokenType.Number)
        {
            if (reader.TryGetInt64(out var numericValue))
            {
                return numericValue != 0;
            }

            // Numbers that are not integers fall through to double, so 0.5 reads as true.
            if (reader.TryGetDouble(out var floatValue))
            {
                return floatValue != 0d;
            }
        }

        return false;
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
    {
        // Output is always a JSON boolean, never the string or number forms accepted on read.
        writer.WriteBooleanValue(value);
    }
}
public class TCServiceSettings
{
  public TimeSpan ValidationTimeout { get; set; } = TimeSpan.FromSeconds(5);
  public bool AutoStartOnInit { get; set; } = true;
}
