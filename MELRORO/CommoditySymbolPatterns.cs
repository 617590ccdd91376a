/*
 * Generated case-insensitive regexes recognise gasoline and wheat symbol spellings, allowing one
 * leading mark, an optional separator with a currency or account suffix, up to two digits, and
 * trailing dotted tails or +!' marks.
 */
using System.Text.RegularExpressions;

namespace MELRORO
{
    internal static partial class CommoditySymbolPatterns
    {
        /// <summary>
        /// For example, "#XRB.ecn" matches: "#" is the leading mark, "." the separator and "ecn"
        /// the suffix.
        /// </summary>
        [GeneratedRegex(@"(?i)^[\.#\$@+~]?(?:GASOLINE|RBOB|GAS[\s\/\._-]?USD|XRB|RB)[\s\/\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\d]{0,2}(?:[._-][\w]+)*[+!']*$", RegexOptions.IgnoreCase)]
        public static partial Regex GasolineContractRegex();

        /// <summary>
        /// "ZW" alone matches, as does "WHEATUSD", read as WHEAT followed by the USD suffix.
        /// </summary>
        [GeneratedRegex(@"(?i)^[\.#\$@+~]?(?:WHEAT|ZW|WHEAT[\s\/\._-]?USD|WHEATUSD)[\s\/\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\d]{0,2}(?:[._-][\w]+)*[+!']*$", RegexOptions.IgnoreCase)]
        public static partial Regex WheatContractRegex();
    }
}
