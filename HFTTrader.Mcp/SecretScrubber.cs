using System.Text.Json;
using System.Text.Json.Nodes;
using HFTTrader.Core.Mcp;
using HFTTrader.Core.Services;
using MELRORO;

namespace HFTTrader.Mcp;

/// <summary>
/// Keeps secrets out of what leaves the process: tool replies, the activity ring and the log.
/// Secrets are the sensitive settings of every account and the MCP token; a reply or argument
/// text carrying one of them gets it masked.
/// </summary>
public sealed class SecretScrubber(TcAccountStore store, McpControl control)
{
    /// <summary>Every stored secret value: each account's sensitive text settings, and the token.</summary>
    public HashSet<string> KnownSecrets()
    {
        var secrets = new HashSet<string>(StringComparer.Ordinal) { control.Token };
        foreach (var a in store.Accounts)
            secrets.UnionWith(Values(TCSensitiveSettings.Split(a.AdapterType, a.SettingsJson).secretsJson));
        return secrets;
    }

    /// <summary>The values of sensitive fields in a call's <c>settings</c> argument, whichever connector
    /// they are meant for.</summary>
    public static IEnumerable<string> SecretsIn(Dictionary<string, JsonElement>? args)
    {
        if (args is null || !args.TryGetValue("settings", out var settings) || settings.ValueKind != JsonValueKind.Object)
            return [];
        var sensitive = TCAdapterRegistry.GetAvailableAdapterTypes()
            .SelectMany(t => TCSensitiveSettings.SensitivePropertyNames(t.TypeName))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return settings.EnumerateObject()
            .Where(p => sensitive.Contains(p.Name) && p.Value.ValueKind == JsonValueKind.String)
            .Select(p => p.Value.GetString()!)
            .Where(v => v.Length > 0)
            .ToList();
    }

    /// <summary>The arguments as one line for the activity ring, secrets masked, cut to 300 characters.</summary>
    public string SummarizeArgs(Dictionary<string, JsonElement>? args, IEnumerable<string> secrets)
    {
        if (args is null || args.Count == 0) return "";
        var text = Scrub(string.Join(", ", args.Select(kv => $"{kv.Key}={kv.Value.GetRawText()}")), secrets);
        return text.Length > 300 ? text[..297] + "…" : text;
    }

    /// <summary>Every occurrence of a secret replaced by the redaction marker, longest secret first.</summary>
    public static string Scrub(string text, IEnumerable<string> secrets)
    {
        foreach (var s in secrets.Where(s => !string.IsNullOrEmpty(s)).Distinct().OrderByDescending(s => s.Length))
            text = text.Replace(s, TcSettingsSecrets.RedactedMarker, StringComparison.Ordinal);
        return text;
    }

    /// <summary>An account's settings with each sensitive field shown only as "set" or "not set".</summary>
    public static object RedactSettings(string adapterType, string settingsJson)
    {
        var (publicJson, secretsJson) = TCSensitiveSettings.Split(adapterType, settingsJson);
        var shown = JsonNode.Parse(publicJson)!.AsObject();
        var secrets = JsonNode.Parse(secretsJson)!.AsObject();
        foreach (var field in TCAdapterRegistry.GetAdapterType(adapterType)?.Properties.Where(p => p.IsSensitive) ?? [])
            shown[field.Name] = secrets.Any(kv => string.Equals(kv.Key, field.Name, StringComparison.OrdinalIgnoreCase)
                                                  && kv.Value?.ToString() is { Length: > 0 }) ? "set" : "not set";
        return shown;
    }

    private static IEnumerable<string> Values(string secretsJson)
        => (JsonNode.Parse(secretsJson) as JsonObject ?? [])
            .Where(kv => kv.Value?.GetValueKind() == JsonValueKind.String)
            .Select(kv => kv.Value!.GetValue<string>())
            .Where(v => v.Length > 0)
            .ToList();
}
