using System.Text.RegularExpressions;

static partial class Regexes
{
    /// <summary>
    /// Case-insensitive full-symbol match for EUR/AUD with an optional leading marker, separators,
    /// account-type suffix, up to two digits and extra segments, so "#eur_aud.ecn" and "EURAUDm"
    /// both match.
    /// </summary>
    [GeneratedRegex(@"^[\.#\$@+~]?EUR[\s\/\._-]?AUD[\s\/\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\d]{0,2}(?:[._-][\w]+)*[+!']*$", RegexOptions.IgnoreCase)]
    public static partial Regex EURAUD();

    /// <summary>
    /// Same pattern with CAD as the quote currency.
    /// </summary>
    [GeneratedRegex(@"^[\.#\$@+~]?EUR[\s\/\._-]?CAD[\s\/\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\d]{0,2}(?:[._-][\w]+)*[+!']*$", RegexOptions.IgnoreCase)]
    public static partial Regex EURCAD();
}
