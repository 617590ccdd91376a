namespace MELRORO;

/// <summary>
/// One OHLCV bar; <see cref="Time"/> is the bar's open time.
/// </summary>
public readonly record struct TCOHLCVPrice
{
    public DateTime Time { get; init; }
    public double Open { get; init; }
    public double High { get; init; }
    public double Low { get; init; }
    public double Close { get; init; }
    public double Volume { get; init; }

    public TCOHLCVPrice(DateTime time, double open, double high, double low, double close, double volume)
    {
        Time = time;
        Open = open;
        High = high;
        Low = low;
        Close = close;
        Volume = volume;
    }
}

/// <summary>
/// Completed OHLCV history for one symbol, timeframe and inclusive UTC time interval.
/// </summary>
/// <param name="SymbolKey">Canonical symbol key.</param>
/// <param name="Name">Broker symbol name.</param>
/// <param name="Timeframe">Timeframe of <paramref name="Bars"/>.</param>
/// <param name="FromUtc">Inclusive requested start, UTC.</param>
/// <param name="ToUtc">Inclusive requested end, UTC.</param>
/// <param name="Bars">Bars ordered by ascending time.</param>
/// <param name="Complete">True when the full requested interval was read successfully.</param>
/// <param name="Error">Actionable error message, when incomplete.</param>
/// <param name="DurationMs">Elapsed adapter time for the read.</param>
public sealed record TCOHLCVHistory(
    string SymbolKey,
    string Name,
    TCBarTimeframe Timeframe,
    DateTime FromUtc,
    DateTime ToUtc,
    TCOHLCVPrice[] Bars,
    bool Complete,
    string? Error,
    double DurationMs);

/// <summary>
/// Progress update for an asynchronous OHLCV history read, reported per loaded chunk.
/// </summary>
/// <param name="SymbolKey">Canonical symbol key.</param>
/// <param name="ChunkFromUtc">Start of the chunk just loaded.</param>
/// <param name="ChunkToUtc">End of the chunk just loaded.</param>
/// <param name="BarsSoFar">Bars loaded so far.</param>
/// <param name="Percent">Estimated completion, clamped to 0-100.</param>
public readonly record struct TCOHLCVHistoryProgress(
    string SymbolKey,
    DateTime ChunkFromUtc,
    DateTime ChunkToUtc,
    int BarsSoFar,
    double Percent);
