namespace HFTTrader.Core.Services;

/// <summary>What one supplier claims to hold for one (symbol, timeframe) pair:
/// the first and last bar, the bar count and when it was downloaded.</summary>
public readonly record struct OhlcvCoverage(
    string WireId,
    string Symbol,
    string Timeframe,
    DateTime FirstUtc,
    DateTime LastUtc,
    long Bars,
    DateTime DownloadedUtc);
