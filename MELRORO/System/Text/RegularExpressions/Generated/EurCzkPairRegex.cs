/*
 * Source-generated, case-insensitive matcher that accepts whole EUR/CZK symbol strings.
 */
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions.Generated;

internal static partial class EurCzkPairRegex
{
    /// <summary>
    /// Permits an optional prefix mark, separators, a suffix word or letter, up to two digits and
    /// extra segments.
    /// </summary>
    [GeneratedRegex(@"^[\.#\$@+~]?EUR[\s\/\._-]?CZK[\s\/\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\d]{0,2}(?:[._-][\w]+)*[+!']*$", RegexOptions.IgnoreCase)]
    internal static partial Regex Instance();
}
