using System.Text.Json.Nodes;
using MELRORO;

namespace HFTTrader.Core.Services;

/// <summary>
/// How one adapter's saved JSON round-trips through its form.
///
/// 1. <b>No silent erasure.</b> On edit, a sensitive field's stored value is
///    <b>dropped from the form model</b>, never merely hidden; left blank it is
///    omitted from the saved JSON, so the stored secret is kept.
///
/// 2. <b>Typed values.</b> <c>int</c>, <c>long</c>, <c>double</c> and <c>bool</c>
///    fields are validated and written as JSON values of their own type.
/// </summary>
public sealed class TcSettingsForm
{
    /// <summary>
    /// Every value is kept as text and only turned into a typed value when the JSON is built; a
    /// missing name reads as an empty string.
    /// </summary>
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

    private TcSettingsForm(TCAdapterTypeInfo info, bool isEdit)
    {
        Info = info;
        IsEdit = isEdit;
    }

    public TCAdapterTypeInfo Info { get; }
    public bool IsEdit { get; }

    public IReadOnlyList<TCAdapterPropertySchema> Fields => Info.Properties;

    /// <summary>
    /// Fields that have no default in the library's settings object start as empty strings.
    /// </summary>
    public static TcSettingsForm ForNew(TCAdapterTypeInfo info)
    {
        var form = new TcSettingsForm(info, isEdit: false);

        // Start from the library's default settings for this adapter type.
        var defaults = ReadProperties(TCAdapterRegistry.CreateDefaultSettings(info.TypeName), info);

        foreach (var f in info.Properties)
            form._values[f.Name] = defaults.TryGetValue(f.Name, out var v) ? v : "";
        return form;
    }

    /// <summary>
    /// Builds the form from a <b>decrypted</b> settings JSON — by hand, from
    /// <see cref="JsonNode"/>.
    /// </summary>
    public static TcSettingsForm ForEdit(TCAdapterTypeInfo info, string settingsJson)
    {
        // Settings JSON that is malformed or is not an object yields an empty form, not an
        // exception.
        var form = new TcSettingsForm(info, isEdit: true);
        var stored = ParseObject(settingsJson);

        foreach (var f in info.Properties)
        {
            // Sensitive -> blank: "leave blank to keep the current value".
            form._values[f.Name] = f.IsSensitive ? "" : (stored[f.Name]?.ToString() ?? "");
        }
        return form;
    }

    public string this[string name]
    {
        get => _values.TryGetValue(name, out var v) ? v : "";
        // Assigning null stores an empty string, so the indexer never returns null.
        set => _values[name] = value ?? "";
    }

    /// <summary>
    /// Any text other than a case-insensitive "true" or "false", including an empty one, reads as
    /// false.
    /// </summary>
    public bool Bool(string name) => bool.TryParse(this[name], out var b) && b;
    public void SetBool(string name, bool on) => _values[name] = on ? "true" : "false";

    /// <summary>ID is Manager chrome, not a form field.</summary>
    public static bool IsSystemField(TCAdapterPropertySchema f) => f.Name == "ID";

    /// <summary>
    /// The flat JSON of the form's values, typed per field.
    /// </summary>
    public string ToSettingsJson()
    {
        var obj = new JsonObject();
        foreach (var f in Info.Properties)
        {
            if (IsSystemField(f))
                continue; // left to DeserializeSettings's own defaults
            var raw = this[f.Name];
            // On a new form, a blank sensitive field is still written, as an empty string.
            if (f.IsSensitive && IsEdit && raw.Length == 0)
                // Left blank on edit: omitted, so the stored secret is kept.
                continue;
            // Text that does not parse is written as the type's zero or false; Problems reports
            // it, so it is meant to be checked before saving.
            obj[f.Name] = Typed(f, raw);
        }
        return obj.ToJsonString();
    }

    /// <summary>Validation shown inline in the dialog.</summary>
    public IReadOnlyList<string> Problems()
    {
        var list = new List<string>();
        foreach (var f in Info.Properties)
        {
            if (IsSystemField(f))
                continue;
            var v = this[f.Name];
            // A required field holding only whitespace counts as missing; an optional field that
            // is empty skips the type check.
            if (f.IsRequired && v.Trim().Length == 0 && !(f.IsSensitive && IsEdit && v.Length == 0))
            {
                list.Add(f.DisplayName + " is required.");
                continue;
            }
            if (v.Length == 0)
                continue;
            // An unrecognised PropertyType is accepted as-is and later written as a JSON string.
            var ok = f.PropertyType switch
            {
                "int"    => int.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _),
                "long"   => long.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _),
                "double" => double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _),
                "bool"   => bool.TryParse(v, out _),
                _        => true,
            };
            if (!ok)
                list.Add(f.DisplayName + $" must be a {f.PropertyType}.");
        }
        return list;
    }

    private static JsonNode Typed(TCAdapterPropertySchema f, string raw) => f.PropertyType switch
    {
        "int"    => JsonValue.Create(int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var i) ? i : 0)!,
        "long"   => JsonValue.Create(long.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var l) ? l : 0L)!,
        "double" => JsonValue.Create(double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0d)!,
        "bool"   => JsonValue.Create(bool.TryParse(raw, out var b) && b)!,
        _        => JsonValue.Create(raw)!,
    };

    // ------------------------------------------------------------------- plumbing

    /// <summary>
    /// Current values straight off an adapter's settings object, formatted with the
    /// invariant culture.
    /// </summary>
    private static Dictionary<string, string> ReadProperties(TCAdapterBaseSettings settings, TCAdapterTypeInfo info)
    {
        var output = new Dictionary<string, string>(StringComparer.Ordinal);
        var type = settings.GetType();
        foreach (var f in info.Properties)
        {
            var v = type.GetProperty(f.Name)?.GetValue(settings);
            // Numbers use the invariant culture so they parse again through the invariant parsing
            // in Problems and Typed; a comma decimal separator would fail.
            output[f.Name] = v switch
            {
                null             => "",
                bool b           => b ? "true" : "false",
                IFormattable fmt => fmt.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                _                => v.ToString() ?? "",
            };
        }
        return output;
    }

    private static JsonObject ParseObject(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new JsonObject();
        try
        {
            return JsonNode.Parse(json) as JsonObject ?? new JsonObject();
        }
        catch (System.Text.Json.JsonException)
        {
            return new JsonObject();
        }
    }
}
