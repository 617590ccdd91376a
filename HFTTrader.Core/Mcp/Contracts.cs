namespace HFTTrader.Core.Mcp;

/// <summary>
/// MCP user-visible privilege classes.
/// </summary>
public enum McpScope
{
    /// <summary>READ — always allowed.</summary>
    Read,
    /// <summary>MANAGE — gated by the manage toggle.</summary>
    Manage,
    /// <summary>TRADING — order send/amend/cancel. DEFAULT OFF.</summary>
    Trading,
}

/// <summary>Server lifecycle for the Settings tab and status line.</summary>
public enum McpServerState { Off, Starting, Listening, Error }
