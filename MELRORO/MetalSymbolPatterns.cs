using System.Text.RegularExpressions;

namespace MELRORO;

/// <summary>
/// Patterns that recognise broker spellings of spot gold and spot silver symbols,
/// including prefix sigils, account-type tags and trailing broker suffixes.
/// </summary>
internal static partial class MetalSymbolPatterns
{
    /// <summary>
    /// Anchored at both ends, so "XAUUSD.m", "#GOLD" and "XAUUSDpro+" match but a longer name
    /// merely containing XAU does not; XAU[sep]USD is tried before bare XAU.
    /// </summary>
    [GeneratedRegex(@"(?i)^[\.#\$@+~]?(?:XAU[\s\/\._-]?USD|GOLD[\s\/\._-]?(?:USD)?|GC|GLD|BULLION|XAU)[\s\/\._-]?(?:raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\d]{0,2}(?:[._-][\w]+)*[+!']*$", RegexOptions.IgnoreCase)]
    internal static partial Regex GoldSymbolRegex();

    /// <summary>
    /// Mirrors the gold pattern branch for branch; the inline (?i) duplicates IgnoreCase, so
    /// editing one pattern without the other makes gold and silver accept different suffixes.
    /// </summary>
    [GeneratedRegex(@"(?i)^[\.#\$@+~]?(?:XAG[\s\/\._-]?USD|SILVER[\s\/\._-]?(?:USD)?|SI|SLV|XAG)[\s\/\._-]?(?:raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\d]{0,2}(?:[._-][\w]+)*[+!']*$", RegexOptions.IgnoreCase)]
    internal static partial Regex SilverSymbolRegex();
}
