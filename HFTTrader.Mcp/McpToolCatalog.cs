using System.Reflection;
using HFTTrader.Core.Mcp;
using ModelContextProtocol.Server;

namespace HFTTrader.Mcp;

/// <summary>
/// What the app exposes — discovered from <c>[McpServerToolType]</c> /
/// <c>[McpServerTool]</c>, never hand-maintained.
/// The ids shown to an agent come from the attributes too, so docs cannot drift.
/// </summary>
public static class McpToolCatalog
{
    /// <summary>The classes that define tools.</summary>
    public static readonly IReadOnlyList<Type> ToolTypes = typeof(McpToolCatalog).Assembly.GetTypes()
        .Where(t => t.GetCustomAttribute<McpServerToolTypeAttribute>() != null)
        .OrderBy(t => t.Name, StringComparer.Ordinal)
        .ToList();

    /// <summary>Tool id → scope (the route's authorization contract).</summary>
    public static readonly IReadOnlyDictionary<string, McpScope> Scopes = ToolTypes
        .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
        .Select(m => (Method: m, Tool: m.GetCustomAttribute<McpServerToolAttribute>()))
        .Where(x => x.Tool != null)
        // The tool's id is its route segment — always named explicitly, never
        // inferred from the method name (the URL is a public contract).
        .ToDictionary(
            x => x.Tool!.Name ?? throw new InvalidOperationException($"{x.Method.Name}: every MCP tool names itself explicitly"),
            x => x.Method.GetCustomAttribute<McpScopeAttribute>()?.Scope ?? McpScope.Read,
            StringComparer.Ordinal);

    /// <summary>
    /// Unknown tool ids fall back to Read, the same default as a tool with no scope attribute,
    /// so a lookup never throws; ids are matched case-sensitively.
    /// </summary>
    public static McpScope ScopeOf(string tool) =>
        Scopes.TryGetValue(tool, out var scope) ? scope : McpScope.Read;
}
