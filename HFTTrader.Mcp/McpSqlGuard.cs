using System.Text.Json;
using HFTTrader.Core.Services;

namespace HFTTrader.Mcp;

/// <summary>
/// What capture_query may run: DuckDB parses the statement (<c>json_serialize_sql</c>) and the parse
/// tree may name only the capture tables (or the query's own CTEs) — no table functions, no file
/// paths, no other schema or catalog.
/// </summary>
public static class McpSqlGuard
{
    /// <summary>Null to allow the statement, else the reason it is refused.</summary>
    public static string? Check(DuckDbSink sink, string sql)
    {
        var parsed = sink.SerializeSql(sql);
        if (!parsed.Ok || parsed.Rows.Count == 0 || parsed.Rows[0][0] is not { } text)
            return parsed.Error ?? "the statement could not be parsed";

        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        if (root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.True)
            return "DuckDB cannot parse it: " + (root.TryGetProperty("error_message", out var m) ? m.GetString() : "unknown error");

        var tables = sink.Catalog().Where(t => t.Schema == "main").Select(t => t.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var ctes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var named = new List<JsonElement>();
        string? refusal = null;
        Walk(root);
        if (refusal is not null) return refusal;

        foreach (var t in named)
        {
            var name = t.GetProperty("table_name").GetString() ?? "";
            foreach (var part in new[] { "schema_name", "catalog_name" })
                if (t.TryGetProperty(part, out var p) && p.GetString() is { Length: > 0 } s && s != "main")
                    return $"{part.Replace("_name", "")} \"{s}\" is not allowed — only the capture tables in main.";
            if (!tables.Contains(name) && !ctes.Contains(name))
                return $"\"{name}\" is not a capture table. Tables: {string.Join(", ", tables.Order(StringComparer.Ordinal))}.";
        }
        return null;

        // One pass over the parse tree: table functions refuse at once; base tables are checked after
        // every CTE name is known, since a CTE may be referenced before its definition is reached.
        void Walk(JsonElement e)
        {
            if (e.ValueKind == JsonValueKind.Array)
                foreach (var item in e.EnumerateArray()) Walk(item);
            if (e.ValueKind != JsonValueKind.Object) return;
            if (e.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String)
            {
                if (type.GetString() == "TABLE_FUNCTION")
                    refusal ??= "table functions (read_csv, read_parquet, …) are not allowed — only the capture tables.";
                else if (type.GetString() == "BASE_TABLE")
                    named.Add(e);
            }
            if (e.TryGetProperty("cte_map", out var cteMap) && cteMap.TryGetProperty("map", out var map))
                foreach (var entry in map.EnumerateArray())
                    if (entry.TryGetProperty("key", out var key) && key.GetString() is { } k) ctes.Add(k);
            foreach (var prop in e.EnumerateObject()) Walk(prop.Value);
        }
    }
}
