using System.Text.Json;
using System.Text.Json.Nodes;
using MELRORO;

namespace HFTTrader.Core.Services;

/// <summary>
/// Merging an edited settings form into the stored settings without the silent-erasure
/// risk: a sensitive field submitted blank or still carrying the redaction marker must
/// not overwrite the real stored secret.
/// </summary>
public static class TcSettingsSecrets
{
    /// <summary>Compact JSON.</summary>
    private static readonly JsonSerializerOptions Compact = new JsonSerializerOptions { WriteIndented = false };

    /// <summary>The value a redacted sensitive setting carries.</summary>
    public const string RedactedMarker = "***REDACTED***";

    /// <summary>
    /// Merges an edit-form submission into the stored (decrypted) settings JSON.
    /// A sensitive field submitted blank or still carrying the redaction marker keeps
    /// the stored secret; any other submitted field overrides the stored value.<br/>
    /// Pure string->string, so it is unit-testable without WinForms or a database.
    /// </summary>
    public static string ApplyEdit(string adapterType, string storedJson, string? submittedJson)
    {
        // The sensitive names are resolved per adapter type; a field that is not in this set is
        // overwritten even when it is submitted blank.
        var secrets = TCSensitiveSettings.SensitivePropertyNames(adapterType);
        // Stored or submitted JSON that is empty, malformed or not an object is treated as an
        // empty object; nothing is thrown.
        var merged = Parse(storedJson);

        // Null values are skipped; every other submitted value is copied over.
        foreach (var kv in Parse(submittedJson))
        {
            // A submitted JSON null leaves the stored value as it is and does not clear it.
            if (kv.Value is null)
                continue;
            if (secrets.Contains(kv.Key) && IsBlankOrRedacted(kv.Value))
                continue; // keep the stored secret
            // The node is cloned because it still belongs to the submitted object and cannot be
            // added to a second parent.
            merged[kv.Key] = kv.Value.DeepClone();
        }
        return merged.ToJsonString(Compact);
    }

    private static bool IsBlankOrRedacted(JsonNode node)
    {
        if (node is not JsonValue v || !v.TryGetValue<string>(out var s))
            return false; // non-string on a sensitive field -> treat as a real (if odd) value
        // Whitespace-only text counts as blank, and the marker has to match exactly and
        // case-sensitively.
        return string.IsNullOrWhiteSpace(s) || s == RedactedMarker;
    }

    private static JsonObject Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new JsonObject();
        try
        {
            return JsonNode.Parse(json) as JsonObject ?? new JsonObject();
        }
        catch
        {
            return new JsonObject();
        }
    }
}
