/*
 * Separates an adapter's settings JSON into a public object and a secrets object, and recombines
 * them. SensitivePropertyNames decides from the adapter's schema which top-level keys are secret.
 * Split moves those keys out, and Merge copies them back on top of the public object. Blank or
 * malformed JSON is treated as an empty object throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace MELRORO;

/// <summary>
/// Splits adapter settings JSON into public (config) and secret (vault) parts.
/// </summary>
public static class TCSensitiveSettings {
    private static readonly JsonSerializerOptions Compact = new() { WriteIndented = false };

    /// <summary>Property names (C# or JSON) that must live in the vault.</summary>
    public static HashSet<string> SensitivePropertyNames(string? adapterType) {
        // The set is case-insensitive and holds both the C# property name and any
        // JsonPropertyName, so either spelling of a key matches. An unknown adapter yields an
        // empty set, which leaves every key public in Split.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var adapter = TCAdapterRegistry.GetAdapterType(adapterType);
        if (adapter == null)
            return names;

        foreach (var schemaProp in adapter.Properties) {
            if (schemaProp.IsSensitive == false)
                continue;

            names.Add(schemaProp.Name);
            var clrProp = adapter.SettingsType.GetProperty(schemaProp.Name);
            var jsonName = clrProp?.GetCustomAttributes(typeof(JsonPropertyNameAttribute), true)
                .OfType<JsonPropertyNameAttribute>().FirstOrDefault();
            if (jsonName != null)
                names.Add(jsonName.Name);
        }

        return names;
    }

    /// <returns>(public JSON, secrets JSON)</returns>
    public static (string publicJson, string secretsJson) Split(string?adapterType, string? settingsJson) {
        var sensitive = SensitivePropertyNames(adapterType);
        var root = Parse(settingsJson);
        var publicRoot = new JsonObject();
        var secretRoot = new JsonObject();

        // Keys are copied to a list first, because the loop removes entries from root as it goes;
        // root itself becomes the public output.
        foreach (var key in root.Select(kv => kv.Key).ToList()) {
            if (sensitive.Contains(key) == false)
                continue;

            var node = root[key];
            root.Remove(key);
            // A sensitive key whose value is JSON null is removed from the public side and is not
            // written to the secrets.
            if (node != null)
                secretRoot[key] = node.DeepClone();
        }

        return (root.ToJsonString(Compact), secretRoot.ToJsonString(Compact));
    }

    /// <summary>Merges vault secrets onto public settings JSON (secrets win on conflict).</summary>
    public static string Merge(string?publicJson, string? secretsJson) {
        var merged = Parse(publicJson);
        foreach (var kv in Parse(secretsJson)) {
            // A null secret is skipped, so it cannot blank out a public value stored under the
            // same key.
            if (kv.Value == null)
                continue;

            // The node is cloned because a JsonNode can belong to only one parent, and this one
            // still belongs to the parsed secrets object.
            merged[kv.Key] = kv.Value.DeepClone();
        }

        return merged.ToJsonString(Compact);
    }

    private static JsonObject Parse(string?json) {
        if (string.IsNullOrWhiteSpace(json))
            return new JsonObject();

        try {
            // Both non-object JSON such as "[1]" and unparsable text yield an empty object.
            return JsonNode.Parse(json) as JsonObject ?? new JsonObject();
        } catch {
            return new JsonObject();
        }
    }
}
