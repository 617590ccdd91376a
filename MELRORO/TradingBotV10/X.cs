/*
 * Holds two case-insensitive regexes that decide whether a trading-symbol string names a Uniswap
 * pair or an Axie Infinity pair.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using System.Collections.Immutable;
using TradingBotV10;
using System.Numerics;
using System.Security.Cryptography;
using System.Web;
using System.Xml.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Net.Security;
using System.Net.Sockets;
using StackExchange.Redis;

namespace TradingBotV10
{
    public partial class X
    {

        /// <summary>
        /// Matches an optional prefix character, UNI or UNISWAP, an optional USD, USDT or EUR
        /// quote, an optional suffix, up to two digits, extra segments and trailing +, ! or '; for
        /// example "#uni/usdt.pro" matches.
        /// </summary>
        [GeneratedRegex(@"(?i)^[\.#\$@+~]?(?:UNI|UNISWAP)[\s\/\._-]?(?:USD[T]?|EUR)?[\s\/\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\d]{0,2}(?:[._-][\w]+)*[+!']*$", RegexOptions.IgnoreCase)]
        private static partial Regex UniswapPairRegex();

        /// <summary>
        /// Accepts AXS or AXIE INFINITY with an optional separator between the words, so
        /// "AXIE_INFINITY-EUR" matches.
        /// </summary>
        [GeneratedRegex(@"(?i)^[\.#\$@+~]?(?:AXS|AXIE[\s\/\._-]?INFINITY)[\s\/\._-]?(?:USD[T]?|EUR)?[\s\/\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\d]{0,2}(?:[._-][\w]+)*[+!']*$", RegexOptions.IgnoreCase)]
        private static partial Regex AxsPairRegex();

    }
}
