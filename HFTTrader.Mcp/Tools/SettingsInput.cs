using System.Text.Json;
using HFTTrader.Core.Services;
using MELRORO;

namespace HFTTrader.Mcp.Tools;

/// <summary>
/// Turns the JSON object a tool received into a connector's settings JSON, through
/// <see cref="TcSettingsForm"/> — so a value can never be typed into a field its connector
/// does not have, and a value it would reject fails the call instead of being stored.
/// </summary>
internal static class SettingsInput
{
    /// <summary>Creation: the form starts from the connector's defaults.</summary>
    public static string ForNew(TCAdapterTypeInfo info, JsonElement? settings)
    {
        // Starting from defaults means omitted fields take the connector's default values.
        var form = TcSettingsForm.ForNew(info);
        Apply(form, info, settings);
        var problems = form.Problems();
        // Every problem is reported in one message so the caller can fix all fields at once.
        if (problems.Count > 0) throw Fail.With("Settings rejected: " + string.Join(" ", problems));
        return form.ToSettingsJson();
    }

    /// <summary>
    /// Edit: the form is loaded from the stored JSON, so a stored secret the caller leaves
    /// empty is kept.
    /// </summary>
    public static string ForEdit(TCAdapterTypeInfo info, string? storedJson, JsonElement settings)
    {
        var form = TcSettingsForm.ForEdit(info, storedJson);
        Apply(form, info, settings);
        // The filter works by matching the message prefix to the field's display name, so it
        // depends on Problems() starting each message that way.
        var problems = form.Problems()
            // A secret arrives as "" on an edit meaning "keep the stored value": the requirement
            // is checked against that stored value, which is the whole point of write-only secrets.
            .Where(p => !info.Properties.Any(f =>
                f.IsSensitive && form[f.Name].Length == 0 && p.StartsWith(f.DisplayName, StringComparison.Ordinal)))
            .ToList();
        if (problems.Count > 0) throw Fail.With("Settings rejected: " + string.Join(" ", problems));
        return form.ToSettingsJson();
    }

    private static void Apply(TcSettingsForm form, TCAdapterTypeInfo info, JsonElement? settings)
    {
        // A missing or null settings value leaves the form untouched: defaults on create, stored
        // values on edit.
        if (settings is not { ValueKind: not JsonValueKind.Undefined and not JsonValueKind.Null } s) return;
        if (s.ValueKind != JsonValueKind.Object)
            throw Fail.With("settings must be a JSON object keyed by field name.");

        // Lookup ignores case but values are written under the schema's own name, so "apikey" sets
        // ApiKey.
        var byName = info.Properties.Where(p => !TcSettingsForm.IsSystemField(p))
                         .ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
        var unknown = new List<string>();
        foreach (var field in s.EnumerateObject())
        {
            // Unknown names are gathered rather than thrown one by one, so one error lists them
            // all together with the valid names.
            if (!byName.TryGetValue(field.Name, out var schema)) { unknown.Add(field.Name); continue; }
            form[schema.Name] = field.Value.ValueKind switch
            {
                JsonValueKind.String => field.Value.GetString() ?? "",
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Number => field.Value.GetRawText(),
                JsonValueKind.Null => "",
                _ => throw Fail.With($"{schema.Name} must be a {schema.PropertyType}, not {field.Value.ValueKind}."),
            };
        }
        // Known fields have already been written to the form, but the throw means nothing is
        // returned to be stored.
        if (unknown.Count > 0)
            throw Fail.With($"Unknown setting(s) for {info.TypeName}: {string.Join(", ", unknown)}. " +
                            $"Valid: {string.Join(", ", byName.Keys.OrderBy(k => k, StringComparer.Ordinal))}.");
    }
}
