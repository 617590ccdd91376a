/*
 * Value-type snapshot of one symbol's bid and ask prices at one timestamp.
 */
namespace MELRORO;

/// <summary>
/// Two quotes compare equal only when all five fields match.
/// </summary>
public record struct TCQuote(DateTime Timestamp, string SymbolKey, string Name, double Bid, double Ask);
