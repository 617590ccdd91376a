namespace MELRORO;

/// <summary>
/// Completed best quote tick history for one symbol and inclusive UTC time interval.
/// </summary>
/// <param name="SymbolKey">Canonical symbol key.</param>
/// <param name="Name">Broker symbol name.</param>
/// <param name="FromUtc">Inclusive requested start, UTC.</param>
/// <param name="ToUtc">Inclusive requested end, UTC.</param>
/// <param name="TickCount">Number of stored ticks.</param>
/// <param name="FirstUtc">Timestamp of the first stored tick, when present.</param>
/// <param name="LastUtc">Timestamp of the last stored tick, when present.</param>
/// <param name="Ticks">Stored ticks, ordered by ascending timestamp.</param>
/// <param name="Complete">True when the full requested interval was read successfully.</param>
/// <param name="Error">Actionable error message, when incomplete.</param>
/// <param name="DurationMs">Elapsed adapter time for the read.</param>
public sealed record TCTickHistory(
    string SymbolKey,
    string Name,
    DateTime FromUtc,
    DateTime ToUtc,
    long TickCount,
    DateTime? FirstUtc,
    DateTime? LastUtc,
    TCQuote[] Ticks,
    bool Complete,
    string Error,
    double DurationMs);

/// <summary>
/// Progress update for an asynchronous tick-history validation read.
/// </summary>
/// <param name="SymbolKey">Canonical symbol key.</param>
/// <param name="ThroughUtc">Latest tick timestamp loaded so far.</param>
/// <param name="TicksSoFar">Ticks loaded so far.</param>
/// <param name="Percent">Estimated completion, clamped to 0-100.</param>
public readonly record struct TCTickHistoryProgress(
    string SymbolKey,
    DateTime ThroughUtc,
    long TicksSoFar,
    double Percent);
