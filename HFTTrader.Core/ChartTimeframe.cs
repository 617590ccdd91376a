namespace HFTTrader.Core;

/// <summary>The timeframes this viewer can draw.</summary>
public enum ChartTimeframe { M1, M5, M15, H1, H4, D1, W1, MN1 }

/// <summary>
/// Where a resolved contract size came from — surfaced so a wrong assumption is
/// visible rather than silently multiplied into every money number.
/// </summary>
public enum ContractSizeSource
{
    /// <summary>No template matched — the default.</summary>
    Assumed,
    /// <summary>The venue's per-symbol configuration.</summary>
    Venue,
    /// <summary>Matched a contract-size template.</summary>
    Template,
    /// <summary>
    /// The fourth source; the other sources say where the size came from.
    /// </summary>
    Override,
}
