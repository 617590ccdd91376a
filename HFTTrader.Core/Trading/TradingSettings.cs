namespace HFTTrader.Core.Trading;

/// <summary>
/// Whether trading is enabled and the maximum lots it takes.
/// </summary>
public readonly record struct TradingSettings (bool Enabled, double MaxLots);
