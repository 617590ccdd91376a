namespace HFTTrader.Core.Mcp;

/// <summary>One logged MCP tool call.</summary>
public sealed record McpCall(long Seq, DateTime Utc, string Client, string Tool, string? Args, bool Ok, string? Error, double Ms);
