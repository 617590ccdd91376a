/*
 * Source-generated, case-insensitive matcher that accepts whole ZAR/JPY symbol strings.
 */
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions.Generated;

internal static partial class ZarJpyPairRegex
{
    /// <summary>
    /// The pattern matches the EUR/CZK one with only the currency codes swapped, so ZARJPY.pro-1+
    /// matches.
    /// </summary>
    [GeneratedRegex(@"^[\.#\$@+~]?ZAR[\s\/\._-]?JPY[\s\/\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\d]{0,2}(?:[._-][\w]+)*[+!']*$", RegexOptions.IgnoreCase)]
    internal static partial Regex Instance();
}
