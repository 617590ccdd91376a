/*
 * Source-generated, case-insensitive regexes recognise ticker symbols for live cattle and lean
 * hogs, allowing prefixes, separators, account suffixes, up to two digits and trailing markers.
 */
using System.Text.RegularExpressions;

namespace MELRORO;

public partial class Regexes
{
    /// <summary>
    /// For example, #LIVECATTLE.raw matches as the # prefix, LIVECATTLE, a dot separator, then the
    /// raw suffix.
    /// </summary>
    [GeneratedRegex(@"(?i)^[\.#\$@+~]?(?:LIVE[\s\/\._-]?CATTLE|LE|CATTLE|CATTLE[\s\/\._-]?USD)[\s\/\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\d]{0,2}(?:[._-][\w]+)*[+!']*$", RegexOptions.IgnoreCase)]
    public static partial Regex LiveCattleRegex();
    [GeneratedRegex(@"(?i)^[\.#\$@+~]?(?:LEAN[\s\/\._-]?HOGS|HE|HOGS|HOGS[\s\/\._-]?USD)[\s\/\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\d]{0,2}(?:[._-][\w]+)*[+!']*$", RegexOptions.IgnoreCase)]
    public static partial Regex LeanHogsRegex();
}
