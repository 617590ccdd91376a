using System.Text.RegularExpressions;

namespace InstrumentData
{
    /// <summary>
    /// Shared symbol parsing helpers for instrument sync.
    /// </summary>
    public static partial class InstrumentSymbolUtilities
    {
        /// <summary>
        /// Matches SEK/JPY symbols with optional prefix, separators and account-type suffix.
        /// </summary>
        [GeneratedRegex("^[\\.#\\$@+~]?SEK[\\s\\/\\._-]?JPY[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", RegexOptions.IgnoreCase)]
        internal static partial Regex SekJpyRegex();
    }
}
