namespace HFTTrader.Core.Services;

using MELRORO;

/// <summary>
/// A TC2 account's live connection tuple — the authenticated connection status, the connection
/// progress status, and whether the toolkit reports the account as running.
/// </summary>
/// <remarks>
/// The three are read together, so they travel as one value rather than being re-derived from the
/// toolkit at each call site.
/// </remarks>
/// <param name="Connection">The account's authenticated connection status.</param>
/// <param name="Progress">The account's connection progress status.</param>
/// <param name="Running">Whether the toolkit reports the account as running.</param>
public readonly record struct TcAccountState(
    TCConnectionStatus Connection,
    TCConnectionProgressStatus Progress,
    bool Running);
