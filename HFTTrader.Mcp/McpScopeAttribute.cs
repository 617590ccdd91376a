using HFTTrader.Core.Mcp;

namespace HFTTrader.Mcp;

/// <summary>Marks an MCP tool method's scope.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class McpScopeAttribute(McpScope scope) : Attribute
{
    /// <summary>
    /// Tools are grouped by this scope when access is decided.
    /// </summary>
    public McpScope Scope { get; } = scope;
}
