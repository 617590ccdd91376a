/*
 * Turns the many ways trading venues spell an instrument into one canonical name, and keeps a
 * fixed table of those names, each with an Ismid number, a digits value and an auto-subscribe
 * flag. GetCanonicalName tests a symbol against 151 anchored, case-insensitive patterns in a set
 * order and returns the name of the first pattern that matches. ApplySymbolMapping uses it to fill
 * blank SymbolMapping fields on TCSymbolConfig items. ApplyAutoSubscribeFromMapping reads only
 * SymbolMapping, so it sees names filled in by ApplySymbolMapping only if it runs after it. The
 * table is built once, on first use, behind two lazy fields: the list itself and a
 * case-insensitive index by name, which GetMappingIsmidAndDigits reads. A new symbol needs both a
 * check in GetCanonicalName and a table entry with the same name before its Ismid, digits and flag
 * can be found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace MELRORO
{
    public static partial class TCSymbolMapper
    {
        /// <summary>
        /// Tries the patterns one at a time in a fixed order and returns the canonical name of the
        /// first one that matches the whole input, or null when none does. Several patterns
        /// overlap, so the order is part of the behaviour: moving a check can change which name a
        /// symbol gets. The order and the returned names match the AddMapping calls in
        /// BuildMappingConfig one for one. An unknown symbol runs all 151 patterns before null
        /// comes back.
        /// </summary>
        public static string? GetCanonicalName(string symbol)
        {
            // Null, empty or whitespace input returns null before any pattern runs. The input is
            // not trimmed. A leading space makes every pattern fail, because none allows
            // whitespace before the name. A single trailing space is absorbed by the optional
            // separator after the name, so "EURUSD " still gives EURUSD.
            if (string.IsNullOrWhiteSpace(symbol)) return null;
            // Currency pairs are checked first. Each pair pattern requires both three-letter codes
            // in their listed order, so "USDEUR" is not read as EURUSD.
            if (EurusdRegex().IsMatch(symbol)) return "EURUSD";
            if (GbpusdRegex().IsMatch(symbol)) return "GBPUSD";
            if (UsdjpyRegex().IsMatch(symbol)) return "USDJPY";
            if (UsdchfRegex().IsMatch(symbol)) return "USDCHF";
            if (AudusdRegex().IsMatch(symbol)) return "AUDUSD";
            if (NzdusdRegex().IsMatch(symbol)) return "NZDUSD";
            if (UsdcadRegex().IsMatch(symbol)) return "USDCAD";
            if (EurgbpRegex().IsMatch(symbol)) return "EURGBP";
            if (EurjpyRegex().IsMatch(symbol)) return "EURJPY";
            if (EurchfRegex().IsMatch(symbol)) return "EURCHF";
            if (EuraudRegex().IsMatch(symbol)) return "EURAUD";
            if (EurcadRegex().IsMatch(symbol)) return "EURCAD";
            if (EurnzdRegex().IsMatch(symbol)) return "EURNZD";
            if (GbpjpyRegex().IsMatch(symbol)) return "GBPJPY";
            if (GbpchfRegex().IsMatch(symbol)) return "GBPCHF";
            if (GbpaudRegex().IsMatch(symbol)) return "GBPAUD";
            if (GbpcadRegex().IsMatch(symbol)) return "GBPCAD";
            if (GbpnzdRegex().IsMatch(symbol)) return "GBPNZD";
            if (AudjpyRegex().IsMatch(symbol)) return "AUDJPY";
            if (AudchfRegex().IsMatch(symbol)) return "AUDCHF";
            if (AudnzdRegex().IsMatch(symbol)) return "AUDNZD";
            if (AudcadRegex().IsMatch(symbol)) return "AUDCAD";
            if (NzdjpyRegex().IsMatch(symbol)) return "NZDJPY";
            if (NzdchfRegex().IsMatch(symbol)) return "NZDCHF";
            if (NzdcadRegex().IsMatch(symbol)) return "NZDCAD";
            if (CadjpyRegex().IsMatch(symbol)) return "CADJPY";
            if (CadchfRegex().IsMatch(symbol)) return "CADCHF";
            if (ChfjpyRegex().IsMatch(symbol)) return "CHFJPY";
            if (UsdcnhRegex().IsMatch(symbol)) return "USDCNH";
            if (UsdhkdRegex().IsMatch(symbol)) return "USDHKD";
            if (UsdmxnRegex().IsMatch(symbol)) return "USDMXN";
            if (UsdzarRegex().IsMatch(symbol)) return "USDZAR";
            if (UsdsgdRegex().IsMatch(symbol)) return "USDSGD";
            if (UsdnokRegex().IsMatch(symbol)) return "USDNOK";
            if (UsdsekRegex().IsMatch(symbol)) return "USDSEK";
            if (UsddkkRegex().IsMatch(symbol)) return "USDDKK";
            if (UsdthbRegex().IsMatch(symbol)) return "USDTHB";
            if (UsdhufRegex().IsMatch(symbol)) return "USDHUF";
            if (UsdplnRegex().IsMatch(symbol)) return "USDPLN";
            if (UsdtryRegex().IsMatch(symbol)) return "USDTRY";
            if (UsdrubleRegex().IsMatch(symbol)) return "USDRUB";
            if (EurplnRegex().IsMatch(symbol)) return "EURPLN";
            if (EurnokRegex().IsMatch(symbol)) return "EURNOK";
            if (EursekRegex().IsMatch(symbol)) return "EURSEK";
            if (EurtryRegex().IsMatch(symbol)) return "EURTRY";
            if (EurhufRegex().IsMatch(symbol)) return "EURHUF";
            if (EurczkRegex().IsMatch(symbol)) return "EURCZK";
            if (ZarjpyRegex().IsMatch(symbol)) return "ZARJPY";
            if (GbpzarRegex().IsMatch(symbol)) return "GBPZAR";
            if (EurzarRegex().IsMatch(symbol)) return "EURZAR";
            if (SgdjpyRegex().IsMatch(symbol)) return "SGDJPY";
            if (HkdjpyRegex().IsMatch(symbol)) return "HKDJPY";
            if (TryjpyRegex().IsMatch(symbol)) return "TRYJPY";
            if (MxnjpyRegex().IsMatch(symbol)) return "MXNJPY";
            if (NoksekRegex().IsMatch(symbol)) return "NOKSEK";
            if (NokjpyRegex().IsMatch(symbol)) return "NOKJPY";
            if (SekjpyRegex().IsMatch(symbol)) return "SEKJPY";
            // Index checks begin here, after every currency pair. Pair spellings such as "AUDUSD"
            // are therefore settled before the looser index alternates get a chance, such as the
            // bare AUS and ASX of the AUS200 pattern.
            if (NdxRegex().IsMatch(symbol)) return "NDX";
            // SPX is tried before SPN35, and its bare ES alternate would otherwise take "ES35" as
            // ES followed by two digits. The negative lookahead in SpxRegex rejects ES followed by
            // 35, with or without one separator. As a result "ES35" and "ES.35" fall through to
            // Spn35Regex and return SPN35.
            if (SpxRegex().IsMatch(symbol)) return "SPX";
            if (Ws30Regex().IsMatch(symbol)) return "WS30";
            if (GdaxiRegex().IsMatch(symbol)) return "GDAXI";
            if (J225Regex().IsMatch(symbol)) return "J225";
            if (Aus200Regex().IsMatch(symbol)) return "AUS200";
            if (FchiRegex().IsMatch(symbol)) return "FCHI";
            if (HsiRegex().IsMatch(symbol)) return "HSI";
            if (Spn35Regex().IsMatch(symbol)) return "SPN35";
            if (Stoxx50eRegex().IsMatch(symbol)) return "STOXX50E";
            // UK100 is checked before XBRUSD, CORN, RICE and SOYMEAL. That is why the lookaheads
            // in Uk100Regex matter: without them, "UK.OIL", "ZC", "ZR" and "ZM" would all stop
            // here as UK100.
            if (Uk100Regex().IsMatch(symbol)) return "UK100";
            if (Nl25Regex().IsMatch(symbol)) return "NL25";
            if (Sing30Regex().IsMatch(symbol)) return "SING30";
            if (TwixRegex().IsMatch(symbol)) return "TWIX";
            if (Us2000Regex().IsMatch(symbol)) return "US2000";
            if (Ch20Regex().IsMatch(symbol)) return "CH20";
            if (Ch50Regex().IsMatch(symbol)) return "CH50";
            if (Sp400Regex().IsMatch(symbol)) return "S&P400";
            if (Can60Regex().IsMatch(symbol)) return "CAN60";
            if (Ita40Regex().IsMatch(symbol)) return "ITA40";
            if (Kor200Regex().IsMatch(symbol)) return "KOR200";
            if (Ind50Regex().IsMatch(symbol)) return "IND50";
            if (Bra50Regex().IsMatch(symbol)) return "BRA50";
            if (Mex35Regex().IsMatch(symbol)) return "MEX35";
            if (SaRegex().IsMatch(symbol)) return "SA40";
            if (VixRegex().IsMatch(symbol)) return "VIX";
            if (UsdxRegex().IsMatch(symbol)) return "USDX";
            // Metals follow the indices. "GOLD", "GOLDUSD" and "GC" return XAUUSD. "GOLDEUR" does
            // not match this check, because after GOLD the pattern accepts only an optional USD, a
            // listed suffix or separated tails. It therefore reaches XaueurRegex.
            if (XauusdRegex().IsMatch(symbol)) return "XAUUSD";
            if (XagusdRegex().IsMatch(symbol)) return "XAGUSD";
            if (XaueurRegex().IsMatch(symbol)) return "XAUEUR";
            if (XauaudRegex().IsMatch(symbol)) return "XAUAUD";
            if (XaugbpRegex().IsMatch(symbol)) return "XAUGBP";
            if (XauchfRegex().IsMatch(symbol)) return "XAUCHF";
            if (XaujpyRegex().IsMatch(symbol)) return "XAUJPY";
            if (XageurRegex().IsMatch(symbol)) return "XAGEUR";
            if (XagaudRegex().IsMatch(symbol)) return "XAGAUD";
            if (PlatinumRegex().IsMatch(symbol)) return "XPTUSD";
            if (PalladiumRegex().IsMatch(symbol)) return "XPDUSD";
            if (CopperRegex().IsMatch(symbol)) return "COPPER";
            if (AluminiumRegex().IsMatch(symbol)) return "ALUMINIUM";
            if (ZincRegex().IsMatch(symbol)) return "ZINC";
            if (LeadRegex().IsMatch(symbol)) return "LEAD";
            if (NickelRegex().IsMatch(symbol)) return "NICKEL";
            if (IronRegex().IsMatch(symbol)) return "IRON";
            if (TinRegex().IsMatch(symbol)) return "TIN";
            // Energy checks follow, with WTI spellings before Brent. "CRUDE" and "CRUDEOIL" both
            // return XTIUSD, because OIL is optional after CRUDE.
            if (XtiusdRegex().IsMatch(symbol)) return "XTIUSD";
            if (XbrusdRegex().IsMatch(symbol)) return "XBRUSD";
            // Natural gas has to stay ahead of gasoline. GasolineRegex accepts GAS, an optional
            // separator and USD, so "GASUSD" would become Gasoline if this check moved below it.
            // Here it returns NatGasUS through the whole-word GASUSD alternate.
            if (NatGasUsRegex().IsMatch(symbol)) return "NatGasUS";
            if (HeatingOilRegex().IsMatch(symbol)) return "HeatingOil";
            if (GasolineRegex().IsMatch(symbol)) return "Gasoline";
            // Farm products start here. Each accepts its word, a short code and a USD form; for
            // example "WHEAT", "ZW" and "WHEATUSD" all give WHEAT.
            if (WheatRegex().IsMatch(symbol)) return "WHEAT";
            if (CornRegex().IsMatch(symbol)) return "CORN";
            if (SoybeansRegex().IsMatch(symbol)) return "SOYBEANS";
            if (SoymealRegex().IsMatch(symbol)) return "SOYMEAL";
            if (SoyoilRegex().IsMatch(symbol)) return "SOYOIL";
            if (SugarRegex().IsMatch(symbol)) return "SUGAR";
            if (CoffeeRegex().IsMatch(symbol)) return "COFFEE";
            if (CocoaRegex().IsMatch(symbol)) return "COCOA";
            if (CottonRegex().IsMatch(symbol)) return "COTTON";
            if (OatsRegex().IsMatch(symbol)) return "OATS";
            if (RiceRegex().IsMatch(symbol)) return "RICE";
            if (LumberRegex().IsMatch(symbol)) return "LUMBER";
            if (OrangeJuiceRegex().IsMatch(symbol)) return "OJ";
            if (LiveCattleRegex().IsMatch(symbol)) return "CATTLE";
            if (LeanHogsRegex().IsMatch(symbol)) return "HOGS";
            // Crypto comes last. Every crypto pattern lets the quote be USD, USDT or EUR, yet each
            // one returns a USD name, so "ETHEUR" gives ETHUSD.
            if (BtcusdRegex().IsMatch(symbol)) return "BTCUSD";
            if (EthusdRegex().IsMatch(symbol)) return "ETHUSD";
            if (LtcusdRegex().IsMatch(symbol)) return "LTCUSD";
            if (XrpusdRegex().IsMatch(symbol)) return "XRPUSD";
            if (BchusdRegex().IsMatch(symbol)) return "BCHUSD";
            if (DogeusdRegex().IsMatch(symbol)) return "DOGEUSD";
            if (SolusdRegex().IsMatch(symbol)) return "SOLUSD";
            if (AdausdRegex().IsMatch(symbol)) return "ADAUSD";
            if (DotusdRegex().IsMatch(symbol)) return "DOTUSD";
            if (LinkusdRegex().IsMatch(symbol)) return "LINKUSD";
            if (MaticusdRegex().IsMatch(symbol)) return "MATICUSD";
            if (AvaxusdRegex().IsMatch(symbol)) return "AVAXUSD";
            if (XmrusdRegex().IsMatch(symbol)) return "XMRUSD";
            if (BnbusdRegex().IsMatch(symbol)) return "BNBUSD";
            if (ShibusdRegex().IsMatch(symbol)) return "SHIBUSD";
            if (EtcusdRegex().IsMatch(symbol)) return "ETCUSD";
            if (XlmusdRegex().IsMatch(symbol)) return "XLMUSD";
            if (AtomRegex().IsMatch(symbol)) return "ATOMUSD";
            if (NearRegex().IsMatch(symbol)) return "NEARUSD";
            if (AlgoRegex().IsMatch(symbol)) return "ALGOUSD";
            if (ApeRegex().IsMatch(symbol)) return "APEUSD";
            if (FtmRegex().IsMatch(symbol)) return "FTMUSD";
            if (SandRegex().IsMatch(symbol)) return "SANDUSD";
            if (ManaRegex().IsMatch(symbol)) return "MANAUSD";
            if (AxsRegex().IsMatch(symbol)) return "AXSUSD";
            if (UniRegex().IsMatch(symbol)) return "UNIUSD";
            if (AaveRegex().IsMatch(symbol)) return "AAVEUSD";
            if (CompRegex().IsMatch(symbol)) return "COMPUSD";
            if (MkrRegex().IsMatch(symbol)) return "MKRUSD";
            // No pattern matched. ApplySymbolMapping reads null as "leave the config alone".
            return null;
        }
        /// <summary>
        /// Fills SymbolMapping in place for configs whose mapping is null, empty or whitespace. It
        /// tries SymbolKey first and then, for configs still blank, Name. A mapping that already
        /// has text is never replaced, even if it is not a known canonical name. Example: SymbolKey
        /// "#GBPJPY.pro" with a blank mapping becomes GBPJPY in the first pass. A config with
        /// SymbolKey "XYZ" and Name "gold" gets XAUUSD in the second pass.
        /// </summary>
        public static void ApplySymbolMapping(List<TCSymbolConfig> configs)
        {
            // Only null is tested; an empty list just runs two empty loops.
            if (configs == null) return;
            // First pass: when both SymbolKey and Name would resolve, the SymbolKey result is the
            // one kept, because the second pass skips configs that are already filled.
            foreach (TCSymbolConfig tcsymbolConfig in configs)
            {
                // IsNullOrWhiteSpace means a mapping of only spaces counts as blank and gets
                // overwritten. A blank SymbolKey skips the lookup instead of sending blank text to
                // GetCanonicalName.
                if (string.IsNullOrWhiteSpace(tcsymbolConfig.SymbolMapping) && !string.IsNullOrWhiteSpace(tcsymbolConfig.SymbolKey))
                {
                    string? canonicalName = TCSymbolMapper.GetCanonicalName(tcsymbolConfig.SymbolKey);
                    // A null result leaves the field as it was, which may still be whitespace, so
                    // the second pass sees it as blank too.
                    if (!string.IsNullOrEmpty(canonicalName))
                    {
                        tcsymbolConfig.SymbolMapping = canonicalName;
                    }
                }
            }
            // Second pass: it touches only configs the first pass left blank. No config's result
            // depends on another, so running it as a separate loop gives the same outcome as
            // falling back to Name inside the first loop.
            foreach (TCSymbolConfig tcsymbolConfig in configs)
            {
                // Same blank test as the first pass, now on Name.
                if (string.IsNullOrWhiteSpace(tcsymbolConfig.SymbolMapping) && !string.IsNullOrWhiteSpace(tcsymbolConfig.Name))
                {
                    string? canonicalName = TCSymbolMapper.GetCanonicalName(tcsymbolConfig.Name);
                    if (!string.IsNullOrEmpty(canonicalName))
                    {
                        tcsymbolConfig.SymbolMapping = canonicalName;
                    }
                }
            }
        }
        /// <summary>
        /// Overwrites AutoSubscribe on every config with the table's flag for its SymbolMapping,
        /// and discards any earlier value, including true on a config whose mapping is unknown.
        /// Example: a mapping of " eurusd " is trimmed to "eurusd", found case-insensitively as
        /// EURUSD, and sets true. "EURNZD" is in the table with the flag off and gives false. "FOO"
        /// is not in the table and gives false.
        /// </summary>
        public static void ApplyAutoSubscribeFromMapping(List<TCSymbolConfig> configs)
        {
            // A null or empty list returns before the table is touched, so this call does not
            // trigger the lazy build.
            if (configs == null || configs.Count == 0)
                return;
            // A fresh case-insensitive dictionary is made from the shared table on every call.
            // ToDictionary throws on duplicate keys, but every name added in BuildMappingConfig
            // differs from the others even when case is ignored, so it does not throw here.
            Dictionary<string, bool> mappingDict = TCSymbolMapper.GetMappingConfig()
                .ToDictionary(c => c.CanonicalName, c => c.AutoSubscribe, StringComparer.OrdinalIgnoreCase);
            foreach (var config in configs)
            {
                // Null becomes empty and surrounding whitespace is dropped, which is the same
                // trimming GetMappingIsmidAndDigits applies before its lookup.
                string canonicalName = (config.SymbolMapping ?? "").Trim();
                if (string.IsNullOrEmpty(canonicalName))
                {
                    // No mapping means no subscription; continue skips the lookup.
                    config.AutoSubscribe = false;
                    continue;
                }
                bool autoSubscribe;
                // True only when the name is in the table and its flag is set. An unknown name
                // gives false rather than keeping the old value.
                config.AutoSubscribe = mappingDict.TryGetValue(canonicalName, out autoSubscribe) && autoSubscribe;
            }
        }
        // Generated regex methods
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?EUR[\\s\\/\\._-]?USD[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex EurusdRegex();
        /// <summary>
        /// Same shape as the EURUSD pattern just above, which every pair pattern down to SEKJPY
        /// shares with only the codes changed. In order it allows: an optional lead character from
        /// . # $ @ + ~, the base code, an optional space, slash, dot, underscore or dash, the quote
        /// code, another optional separator, an optional listed suffix word or single letter, at
        /// most two digits, any number of dot, underscore or dash tails, and trailing + ! or '
        /// marks. Example: "$gbp/usd.ecn+" matches, since case is ignored. "GBPUSD123" fails,
        /// because only two digits are allowed and the third is not a tail.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?GBP[\\s\\/\\._-]?USD[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex GbpusdRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?USD[\\s\\/\\._-]?JPY[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex UsdjpyRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?USD[\\s\\/\\._-]?CHF[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex UsdchfRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?AUD[\\s\\/\\._-]?USD[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex AudusdRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?NZD[\\s\\/\\._-]?USD[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex NzdusdRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?USD[\\s\\/\\._-]?CAD[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex UsdcadRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?EUR[\\s\\/\\._-]?GBP[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex EurgbpRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?EUR[\\s\\/\\._-]?JPY[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex EurjpyRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?EUR[\\s\\/\\._-]?CHF[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex EurchfRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?EUR[\\s\\/\\._-]?AUD[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex EuraudRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?EUR[\\s\\/\\._-]?CAD[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex EurcadRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?EUR[\\s\\/\\._-]?NZD[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex EurnzdRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?GBP[\\s\\/\\._-]?JPY[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex GbpjpyRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?GBP[\\s\\/\\._-]?CHF[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex GbpchfRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?GBP[\\s\\/\\._-]?AUD[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex GbpaudRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?GBP[\\s\\/\\._-]?CAD[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex GbpcadRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?GBP[\\s\\/\\._-]?NZD[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex GbpnzdRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?AUD[\\s\\/\\._-]?JPY[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex AudjpyRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?AUD[\\s\\/\\._-]?CHF[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex AudchfRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?AUD[\\s\\/\\._-]?NZD[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex AudnzdRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?AUD[\\s\\/\\._-]?CAD[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex AudcadRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?NZD[\\s\\/\\._-]?JPY[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex NzdjpyRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?NZD[\\s\\/\\._-]?CHF[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex NzdchfRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?NZD[\\s\\/\\._-]?CAD[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex NzdcadRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?CAD[\\s\\/\\._-]?JPY[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex CadjpyRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?CAD[\\s\\/\\._-]?CHF[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex CadchfRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?CHF[\\s\\/\\._-]?JPY[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex ChfjpyRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?USD[\\s\\/\\._-]?CNH[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex UsdcnhRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?USD[\\s\\/\\._-]?HKD[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex UsdhkdRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?USD[\\s\\/\\._-]?MXN[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex UsdmxnRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?USD[\\s\\/\\._-]?ZAR[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex UsdzarRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?USD[\\s\\/\\._-]?SGD[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex UsdsgdRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?USD[\\s\\/\\._-]?NOK[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex UsdnokRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?USD[\\s\\/\\._-]?SEK[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex UsdsekRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?USD[\\s\\/\\._-]?DKK[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex UsddkkRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?USD[\\s\\/\\._-]?THB[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex UsdthbRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?USD[\\s\\/\\._-]?HUF[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex UsdhufRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?USD[\\s\\/\\._-]?PLN[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex UsdplnRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?USD[\\s\\/\\._-]?TRY[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex UsdtryRegex();
        /// <summary>
        /// Unlike the other pairs, the quote here is RU with an optional B, so "USDRU" and
        /// "USD/RUB" both give USDRUB. Because r is one of the single suffix letters, "USDRUR" also
        /// matches.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?USD[\\s\\/\\._-]?RU[B]?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex UsdrubleRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?EUR[\\s\\/\\._-]?PLN[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex EurplnRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?EUR[\\s\\/\\._-]?NOK[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex EurnokRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?EUR[\\s\\/\\._-]?SEK[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex EursekRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?EUR[\\s\\/\\._-]?TRY[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex EurtryRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?EUR[\\s\\/\\._-]?HUF[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex EurhufRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?EUR[\\s\\/\\._-]?CZK[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex EurczkRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?ZAR[\\s\\/\\._-]?JPY[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex ZarjpyRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?GBP[\\s\\/\\._-]?ZAR[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex GbpzarRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?EUR[\\s\\/\\._-]?ZAR[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex EurzarRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?SGD[\\s\\/\\._-]?JPY[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex SgdjpyRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?HKD[\\s\\/\\._-]?JPY[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex HkdjpyRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?TRY[\\s\\/\\._-]?JPY[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex TryjpyRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?MXN[\\s\\/\\._-]?JPY[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex MxnjpyRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?NOK[\\s\\/\\._-]?SEK[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex NoksekRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?NOK[\\s\\/\\._-]?JPY[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex NokjpyRegex();
        [System.Text.RegularExpressions.GeneratedRegex("^[\\.#\\$@+~]?SEK[\\s\\/\\._-]?JPY[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex SekjpyRegex();
        /// <summary>
        /// Index patterns list alternate names in place of the two currency codes. Their suffix
        /// list adds a currency code (here USD) and fut, and drops micro, mini, cent and fx. Bare
        /// short codes such as NQ and MNQ count as the index. Example: ".USTEC_cash" matches
        /// through USTEC and the cash suffix after an underscore; "NAS100m" matches through NAS100
        /// and the m letter.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:NASDAQ|NASDAQ[\\s\\/\\._-]?100|NDAQ[\\s\\/\\._-]?100|NDAQ|NDX|NDX[\\s\\/\\._-]?100|US[\\s\\/\\._-]?100|US[\\s\\/\\._-]?TECH|NAS[\\s\\/\\._-]?100|USTEC|TECH[\\s\\/\\._-]?100|USTECH|US[\\s\\/\\._-]?NDX|NQ[\\s\\/\\._-]?100|NQ|MNQ)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex NdxRegex();
        /// <summary>
        /// The lookahead on ES is what lets ES35 spellings pass on to Spn35Regex, which is checked
        /// after this one. MES and E-MINI S&amp;P spellings also give SPX, and the &amp; in S&amp;P
        /// is optional.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:SPX|SPX[\\s\\/\\._-]?500|US[\\s\\/\\._-]?500|S&?P[\\s\\/\\._-]?500|SP[\\s\\/\\._-]?500|ES(?![\\s\\/\\._-]?35)|MES|E[\\s\\/\\._-]?MINI[\\s\\/\\._-]?S&?P)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex SpxRegex();
        /// <summary>
        /// The spelled-out Wall Street 30 and Dow Jones forms allow any run of spaces or dots
        /// between words, so "Wall  Street 30" matches. Bare DOW, DJI, YM and MYM need no digits.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:WS[\\s\\/\\._-]?30|DJ[\\s\\/\\._-]?30|US[\\s\\/\\._-]?30|DOW[\\s\\/\\._-]?30|DJIA|DJI|YM|MYM|DOW|Wall[\\s\\.]*Street[\\s\\.]*30|Dow[\\s\\.]*Jones|DJI[\\s\\/\\._-]?30)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex Ws30Regex();
        /// <summary>
        /// DAX and the country prefixes accept either 30 or 40, so "GER40", "DE30" and "DAX40" all
        /// give GDAXI. EUR is the accepted currency suffix, as in "GER40EUR".
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:GDAXI|DAX|DAX[\\s\\/\\._-]?(?:30|40)|DE[\\s\\/\\._-]?(?:30|40)|GER[\\s\\/\\._-]?(?:30|40)|GERMANY[\\s\\/\\._-]?(?:30|40)|DEU[\\s\\/\\._-]?(?:30|40)|FDAX|GX)[\\s\\/\\._-]?(?:EUR|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex GdaxiRegex();
        /// <summary>
        /// Both USD and JPY are accepted as currency suffixes, so "JP225USD" and "JP225JPY" both
        /// give J225. Bare NK, NKY and NKD also count.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:JP[\\s\\/\\._-]?225|JPN[\\s\\/\\._-]?225|J[\\s\\/\\._-]?225|NIKKEI|NIKKEI[\\s\\/\\._-]?225|NIK[\\s\\/\\._-]?225|NKY|NKD|JAPAN[\\s\\/\\._-]?225|JAP[\\s\\/\\._-]?225|NK)[\\s\\/\\._-]?(?:USD|JPY|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex J225Regex();
        /// <summary>
        /// Bare AUS and ASX count as the index, as do AS51 and XJO. None of these alternates begins
        /// with AUD, so they do not compete with the AUD pairs settled earlier.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:AUS[\\s\\/\\._-]?200|ASX[\\s\\/\\._-]?200|AU[\\s\\/\\._-]?200|AUSTRALIA[\\s\\/\\._-]?200|XJO|SPI[\\s\\/\\._-]?200|AS51|ASX|AUS)[\\s\\/\\._-]?(?:AUD|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex Aus200Regex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:FCHI|CAC[\\s\\/\\._-]?40|FRA[\\s\\/\\._-]?40|FR[\\s\\/\\._-]?40|FRANCE[\\s\\/\\._-]?40|PX1|FCE|F40)[\\s\\/\\._-]?(?:EUR|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex FchiRegex();
        /// <summary>
        /// HONG KONG may stand alone or be followed by 50 or INDEX, with optional separators, so
        /// "HongKong" and "HONG_KONG_50" both give HSI. HKD is the currency suffix.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:HSI|HK[\\s\\/\\._-]?50|HK[\\s\\/\\._-]?INDEX|HANG[\\s\\/\\._-]?SENG|HONG[\\s\\/\\._-]?KONG[\\s\\/\\._-]?(?:50|INDEX)?|HSNG|HHI|HKG[\\s\\/\\._-]?33)[\\s\\/\\._-]?(?:HKD|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex HsiRegex();
        /// <summary>
        /// ES35 spellings reach this pattern only because SpxRegex declines them. Bare IBEX and I35
        /// also count.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:IBEX[\\s\\/\\._-]?35|SPN[\\s\\/\\._-]?35|ES[\\s\\/\\._-]?35|SPAIN[\\s\\/\\._-]?35|I35|ESP[\\s\\/\\._-]?35|IBEX)[\\s\\/\\._-]?(?:EUR|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex Spn35Regex();
        /// <summary>
        /// STOXX50E? accepts both STOXX50 and STOXX50E. "EUR50" and "EU50" also land here, since
        /// every pair pattern needs a second currency code after EUR.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:EURO[\\s\\/\\._-]?STOXX[\\s\\/\\._-]?50|STOXX50E?|EU[\\s\\/\\._-]?50|SX5E|EUROPE[\\s\\/\\._-]?50|EUR[\\s\\/\\._-]?50|FESX|STOXX|ESTX50)[\\s\\/\\._-]?(?:EUR|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex Stoxx50eRegex();
        /// <summary>
        /// Besides the UK 100 spellings, this pattern accepts the single letter "Z" and bare "UK".
        /// Any name that fits either of these, with a listed suffix or a dot, underscore or dash
        /// tail, resolves to UK100 unless an earlier check already took it. The farm codes ZC, ZR
        /// and ZM and the Brent spellings UK.OIL, UK_OIL and UK-OIL are left to their own patterns.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:UK[\\s\\/\\._-]?100|FTSE[\\s\\/\\._-]?100|FTSE|GB[\\s\\/\\._-]?100|GBR[\\s\\/\\._-]?100|UKX|Z(?![CRM])|UK(?![\\s\\/\\._-]?OIL))[\\s\\/\\._-]?(?:GBP|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex Uk100Regex();
        /// <summary>
        /// AEX and EOE are accepted bare; the other Dutch spellings need 25 after them.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:NL[\\s\\/\\._-]?25|AEX|NETH[\\s\\/\\._-]?25|NETHERLANDS[\\s\\/\\._-]?25|NTH[\\s\\/\\._-]?25|AMS[\\s\\/\\._-]?25|EOE)[\\s\\/\\._-]?(?:EUR|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex Nl25Regex();
        /// <summary>
        /// SINGAPORE may stand alone or take 30 or INDEX, and "SGD INDEX" also counts. Nothing here
        /// accepts SGD followed by JPY, which stays with the pair checks.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:SING[\\s\\/\\._-]?30|SG[\\s\\/\\._-]?30|SINGAPORE[\\s\\/\\._-]?(?:30|INDEX)?|STI|SGX|SGD[\\s\\/\\._-]?INDEX)[\\s\\/\\._-]?(?:SGD|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex Sing30Regex();
        /// <summary>
        /// TW must be followed by 50 or INDEX, whereas TAIWAN, TAIEX, TWI and TWSE stand alone. TWD
        /// is the currency suffix.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:TWIX|TW[\\s\\/\\._-]?(?:50|INDEX)|TAIWAN|TAIEX|TWI|TWSE)[\\s\\/\\._-]?(?:TWD|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex TwixRegex();
        /// <summary>
        /// RUT, RTY, M2K and R2K are bare codes. "US2000" is not taken earlier, because each US
        /// alternate in the NDX, SPX and WS30 patterns needs 100, TECH, NDX, 500 or 30 after US.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:US[\\s\\/\\._-]?2000|RUSSELL[\\s\\/\\._-]?2000|RUT|RTY|M2K|SMALL[\\s\\/\\._-]?CAP[\\s\\/\\._-]?2000|RUSS[\\s\\/\\._-]?2000|R2K)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex Us2000Regex();
        /// <summary>
        /// CH followed by 20 gives CH20 here; CH followed by 50 fails this pattern and is left to
        /// Ch50Regex, checked next. SMI may stand alone or take 20.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:CH[\\s\\/\\._-]?20|SMI|SWI[\\s\\/\\._-]?20|SWISS[\\s\\/\\._-]?20|SWITZERLAND[\\s\\/\\._-]?20|FSMI|SMI[\\s\\/\\._-]?20)[\\s\\/\\._-]?(?:CHF|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex Ch20Regex();
        /// <summary>
        /// Two currency suffixes, CNH and USD, are allowed, as in "CN50USD". A50 and XINHUA count
        /// on their own.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:CH[\\s\\/\\._-]?50|CHINA[\\s\\/\\._-]?50|CHINA[\\s\\/\\._-]?A50|CN[\\s\\/\\._-]?50|FTSE[\\s\\/\\._-]?CHINA[\\s\\/\\._-]?A50|A50|XINHUA|XIN[\\s\\/\\._-]?A50)[\\s\\/\\._-]?(?:CNH|USD|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex Ch50Regex();
        /// <summary>
        /// The canonical name keeps the ampersand, "S&amp;P400". S&amp;?P lets both "SP400" and
        /// "S&amp;P 400" reach it. SpxRegex runs first, but every S&amp;P alternate there needs
        /// 500.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:S&?P[\\s\\/\\._-]?400|MID[\\s\\/\\._-]?CAP[\\s\\/\\._-]?400|SP[\\s\\/\\._-]?400|MDY|EMD|US[\\s\\/\\._-]?MID[\\s\\/\\._-]?CAP)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex Sp400Regex();
        /// <summary>
        /// CANADA must be followed by 60 or INDEX; SXF stands alone. CAD is the currency suffix.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:CAN[\\s\\/\\._-]?60|TSX[\\s\\/\\._-]?60|CA[\\s\\/\\._-]?60|CANADA[\\s\\/\\._-]?(?:60|INDEX)|SPTSE[\\s\\/\\._-]?60|SXF)[\\s\\/\\._-]?(?:CAD|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex Can60Regex();
        /// <summary>
        /// Bare MIB and MIB40 both give ITA40, as do ITA40, IT40 and ITALY40 with optional
        /// separators.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:ITA[\\s\\/\\._-]?40|IT[\\s\\/\\._-]?40|ITALY[\\s\\/\\._-]?40|MIB[\\s\\/\\._-]?40|FTSE[\\s\\/\\._-]?MIB|MIB)[\\s\\/\\._-]?(?:EUR|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex Ita40Regex();
        /// <summary>
        /// KOREA must be followed by 200 or INDEX; KOSPI and KRX stand alone. KRW is the currency
        /// suffix.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:KOR[\\s\\/\\._-]?200|KOSPI[\\s\\/\\._-]?200|KOREA[\\s\\/\\._-]?(?:200|INDEX)|KS[\\s\\/\\._-]?200|KOSPI|KRX)[\\s\\/\\._-]?(?:KRW|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex Kor200Regex();
        /// <summary>
        /// NIFTY may stand alone or take 50; INR is the currency suffix.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:IND[\\s\\/\\._-]?50|INDIA[\\s\\/\\._-]?50|NIFTY[\\s\\/\\._-]?50|NIFTY|NSE[\\s\\/\\._-]?50|IN[\\s\\/\\._-]?50)[\\s\\/\\._-]?(?:INR|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex Ind50Regex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:BRA[\\s\\/\\._-]?50|BOVESPA|BRAZIL[\\s\\/\\._-]?(?:50|INDEX)|IBOV|BR[\\s\\/\\._-]?50)[\\s\\/\\._-]?(?:BRL|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex Bra50Regex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:MEX[\\s\\/\\._-]?35|IPC|MEXICO[\\s\\/\\._-]?(?:35|INDEX)|MX[\\s\\/\\._-]?35|BOLSA[\\s\\/\\._-]?MEX)[\\s\\/\\._-]?(?:MXN|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex Mex35Regex();
        /// <summary>
        /// This pattern returns SA40. SOUTH AFRICA and JSE must be followed by 40 or INDEX; TOP40
        /// and ZA40 also count.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:SA[\\s\\/\\._-]?40|SOUTH[\\s\\/\\._-]?AFRICA[\\s\\/\\._-]?(?:40|INDEX)|TOP[\\s\\/\\._-]?40|JSE[\\s\\/\\._-]?(?:40|INDEX)|ZA[\\s\\/\\._-]?40)[\\s\\/\\._-]?(?:ZAR|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex SaRegex();
        /// <summary>
        /// Besides VIX spellings, VXX and UVXY are accepted and return VIX.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:VIX|VOLATILITY[\\s\\/\\._-]?INDEX|CBOE[\\s\\/\\._-]?VIX|VXX|UVXY)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex VixRegex();
        /// <summary>
        /// It is checked after all pairs, so USD followed by a currency code never reaches it. "USD
        /// INDEX", "DXY" and bare "DX" give USDX.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:USDX|DXY|DOLLAR[\\s\\/\\._-]?INDEX|USD[\\s\\/\\._-]?INDEX|DX|BUCK[\\s\\/\\._-]?INDEX)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cash|cfd|fut|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex UsdxRegex();
        /// <summary>
        /// Metal patterns add spot to the suffix list and drop fut and the standalone currency
        /// suffix. GOLD may be followed by USD, so "GOLD", "GOLDUSD" and "GOLD.spot" all give
        /// XAUUSD, as do GC, GLD and BULLION.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:XAU[\\s\\/\\._-]?USD|GOLD[\\s\\/\\._-]?(?:USD)?|GC|GLD|BULLION|XAU)[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex XauusdRegex();
        /// <summary>
        /// Bare SI and SLV count as silver, alongside XAG and SILVER with an optional USD.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:XAG[\\s\\/\\._-]?USD|SILVER[\\s\\/\\._-]?(?:USD)?|SI|SLV|XAG)[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex XagusdRegex();
        /// <summary>
        /// Only the XAU and GOLD spellings with EUR count here. The same two-alternate form repeats
        /// below for AUD, GBP, CHF and JPY, and for silver with EUR and AUD.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:XAU[\\s\\/\\._-]?EUR|GOLD[\\s\\/\\._-]?EUR)[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex XaueurRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:XAU[\\s\\/\\._-]?AUD|GOLD[\\s\\/\\._-]?AUD)[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex XauaudRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:XAU[\\s\\/\\._-]?GBP|GOLD[\\s\\/\\._-]?GBP)[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex XaugbpRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:XAU[\\s\\/\\._-]?CHF|GOLD[\\s\\/\\._-]?CHF)[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex XauchfRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:XAU[\\s\\/\\._-]?JPY|GOLD[\\s\\/\\._-]?JPY)[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex XaujpyRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:XAG[\\s\\/\\._-]?EUR|SILVER[\\s\\/\\._-]?EUR)[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex XageurRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:XAG[\\s\\/\\._-]?AUD|SILVER[\\s\\/\\._-]?AUD)[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex XagaudRegex();
        /// <summary>
        /// Returns XPTUSD. PLAT and bare PL count, and USD is allowed after the word forms, as in
        /// "PLATINUMUSD".
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:XPT[\\s\\/\\._-]?USD|PLATINUM|PLAT|PL)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex PlatinumRegex();
        /// <summary>
        /// Returns XPDUSD; PALL and bare PA count besides PALLADIUM.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:XPD[\\s\\/\\._-]?USD|PALLADIUM|PALL|PA)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex PalladiumRegex();
        /// <summary>
        /// HG and CU are bare codes. "XCUUSD" is listed whole, and XCU with a USD suffix matches as
        /// well.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:COPPER|XCU|HG|COPPER[\\s\\/\\._-]?USD|XCUUSD|CU)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex CopperRegex();
        /// <summary>
        /// Both ALUMINIUM and ALUMINUM are accepted, along with ALUM, XAL and ALI USD.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:ALUMINIUM|ALUMINUM|ALUM|XAL|ALI[\\s\\/\\._-]?USD|ALIUSD)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex AluminiumRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:ZINC|ZIN|XZN|ZINC[\\s\\/\\._-]?USD)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex ZincRegex();
        /// <summary>
        /// LD and LED are accepted as lead besides LEAD and XPB.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:LEAD|LD|LED|XPB|LEAD[\\s\\/\\._-]?USD)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex LeadRegex();
        /// <summary>
        /// Bare NI counts as nickel, as do XNI USD and NICKEL USD.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:NICKEL|NI|XNI[\\s\\/\\._-]?USD|NICKEL[\\s\\/\\._-]?USD|XNIUSD)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex NickelRegex();
        /// <summary>
        /// IRON ORE, IRON and FE all give IRON.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:IRON[\\s\\/\\._-]?ORE|IRON|FE|IRON[\\s\\/\\._-]?USD)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex IronRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:TIN|SN|TIN[\\s\\/\\._-]?USD)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex TinRegex();
        /// <summary>
        /// USD appears inside the alternates (XTI USD, USO USD, WTICOUSD), so the suffix list has
        /// no currency word. CRUDE may take OIL, so "CRUDE" and "CRUDE_OIL" both give XTIUSD; bare
        /// CL and WTI count.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:XTI[\\s\\/\\._-]?USD|US[\\s\\/\\._-]?OIL|WTI|CRUDE[\\s\\/\\._-]?(?:OIL)?|CL|OIL[\\s\\/\\._-]?US|USOIL|USO[\\s\\/\\._-]?USD|LIGHT[\\s\\/\\._-]?CRUDE|WTICOUSD|USOILm)[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex XtiusdRegex();
        /// <summary>
        /// UK OIL spellings reach this pattern only because the bare UK alternate in Uk100Regex
        /// refuses a following OIL. BZ and BRN count, and BRENT may take OIL.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:XBR[\\s\\/\\._-]?USD|UK[\\s\\/\\._-]?OIL|BRENT[\\s\\/\\._-]?(?:OIL)?|BRN|OIL[\\s\\/\\._-]?UK|UKOIL|UKO[\\s\\/\\._-]?USD|BZ|BRENTCMDUSD|UKOILm)[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex XbrusdRegex();
        /// <summary>
        /// The suffix list adds US, so "NATGASUS" and "NG.US" give NatGasUS. The whole-word GASUSD
        /// alternate makes "GASUSD" natural gas ahead of GasolineRegex.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:NAT[\\s\\/\\._-]?GAS|NATGAS|NG|NGAS|NATURAL[\\s\\/\\._-]?GAS|GASUSD|XNG)[\\s\\/\\._-]?(?:US|USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex NatGasUsRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:HEATING[\\s\\/\\._-]?OIL|HO|HEAT[\\s\\/\\._-]?OIL|HEATINGOIL)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex HeatingOilRegex();
        /// <summary>
        /// In practice this gets GAS and USD only with a separator, as in "GAS_USD" or "GAS USD",
        /// because the unseparated "GASUSD" is taken by NatGasUsRegex first. RB, RBOB and XRB also
        /// count.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:GASOLINE|RBOB|GAS[\\s\\/\\._-]?USD|XRB|RB)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex GasolineRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:WHEAT|ZW|WHEAT[\\s\\/\\._-]?USD|WHEATUSD)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex WheatRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:CORN|ZC|CORN[\\s\\/\\._-]?USD|CORNUSD)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex CornRegex();
        /// <summary>
        /// SOYBEANS? takes the singular or plural. SOYA, SOY USD and SOYBEANSUSD also give
        /// SOYBEANS.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:SOYBEANS?|ZS|SOYA|SOY[\\s\\/\\._-]?USD|SOYUSD|SOYBEANSUSD)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex SoybeansRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:SOYMEAL|ZM|SOYBEAN[\\s\\/\\._-]?MEAL)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex SoymealRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:SOYOIL|ZL|SOYBEAN[\\s\\/\\._-]?OIL)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex SoyoilRegex();
        /// <summary>
        /// Bare SB counts as sugar, besides SUGAR and SUGARUSD.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:SUGAR|SB|SUGAR[\\s\\/\\._-]?USD|SUGARUSD)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex SugarRegex();
        /// <summary>
        /// KC and ARABICA count as coffee.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:COFFEE|KC|ARABICA|COFFEE[\\s\\/\\._-]?USD|COFFEEUSD)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex CoffeeRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:COCOA|CC|COCOA[\\s\\/\\._-]?USD|COCOAUSD)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex CocoaRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:COTTON|CT|COTTON[\\s\\/\\._-]?USD|COTTONUSD)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex CottonRegex();
        /// <summary>
        /// OATS? accepts OAT or OATS, with or without a USD part, and ZO is the short code.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:OATS?|ZO|OATS?[\\s\\/\\._-]?USD|OATSUSD)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex OatsRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:RICE|ZR|ROUGH[\\s\\/\\._-]?RICE|RICE[\\s\\/\\._-]?USD)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex RiceRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:LUMBER|LB|LUMBER[\\s\\/\\._-]?USD)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex LumberRegex();
        /// <summary>
        /// Returns OJ for ORANGE JUICE, OJ, OJ USD and FCOJ.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:ORANGE[\\s\\/\\._-]?JUICE|OJ|OJ[\\s\\/\\._-]?USD|FCOJ)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex OrangeJuiceRegex();
        /// <summary>
        /// Bare LE counts as cattle and returns CATTLE.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:LIVE[\\s\\/\\._-]?CATTLE|LE|CATTLE|CATTLE[\\s\\/\\._-]?USD)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex LiveCattleRegex();
        /// <summary>
        /// Bare HE counts as hogs and returns HOGS.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:LEAN[\\s\\/\\._-]?HOGS|HE|HOGS|HOGS[\\s\\/\\._-]?USD)[\\s\\/\\._-]?(?:USD|raw|pro|std|ecn|stp|sb|cfd|cash|spot|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex LeanHogsRegex();
        /// <summary>
        /// Crypto patterns differ from the others. An optional quote of USD, USDT or EUR sits
        /// between two optional separators before the suffix, and perp and perpetual are accepted.
        /// "BTC/USDT.perp" and "XBTEUR" both give BTCUSD. The lookahead keeps "BITCOIN_CASH" and
        /// "BITCOIN.CASH" from matching here as BITCOIN plus a tail, so they reach BchusdRegex.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:BTC|XBT|BITCOIN(?![\\s\\/\\._-]?CASH))[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex BtcusdRegex();
        /// <summary>
        /// ETHER, ETHEREUM and XET all give ETHUSD.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:ETH|XET|ETHEREUM|ETHER)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex EthusdRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:LTC|XLC|LITECOIN)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex LtcusdRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:XRP|RIPPLE)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex XrpusdRegex();
        /// <summary>
        /// BCASH and BITCOIN CASH, with an optional separator, give BCHUSD.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:BCH|BITCOIN[\\s\\/\\._-]?CASH|BCASH)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex BchusdRegex();
        /// <summary>
        /// Bare DOG also gives DOGEUSD.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:DOGE|DOG|DOGECOIN)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex DogeusdRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:SOL|SOLANA)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex SolusdRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:ADA|CARDANO)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex AdausdRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:DOT|POLKADOT)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex DotusdRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:LINK|CHAINLINK)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex LinkusdRegex();
        /// <summary>
        /// POL and POLYGON both count as MATICUSD.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:MATIC|POLYGON|POL)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex MaticusdRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:AVAX|AVALANCHE)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex AvaxusdRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:XMR|MONERO)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex XmrusdRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:BNB|BINANCE[\\s\\/\\._-]?COIN)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex BnbusdRegex();
        /// <summary>
        /// SHIBA INU, with an optional separator, gives SHIBUSD.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:SHIB|SHIBA[\\s\\/\\._-]?INU)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex ShibusdRegex();
        /// <summary>
        /// ETC and ETHEREUM CLASSIC give ETCUSD.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:ETC|ETHEREUM[\\s\\/\\._-]?CLASSIC)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex EtcusdRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:XLM|STELLAR|LUMEN)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex XlmusdRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:ATOM|COSMOS)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex AtomRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:NEAR|NEAR[\\s\\/\\._-]?PROTOCOL)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex NearRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:ALGO|ALGORAND)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex AlgoRegex();
        /// <summary>
        /// BORED APE, with an optional separator, is accepted besides APE and APECOIN.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:APE|APECOIN|BORED[\\s\\/\\._-]?APE)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex ApeRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:FTM|FANTOM)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex FtmRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:SAND|SANDBOX)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex SandRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:MANA|DECENTRALAND)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex ManaRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:AXS|AXIE[\\s\\/\\._-]?INFINITY)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex AxsRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:UNI|UNISWAP)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex UniRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:AAVE)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex AaveRegex();
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:COMP|COMPOUND)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex CompRegex();
        /// <summary>
        /// MAKER and MKR give MKRUSD; this is the last pattern GetCanonicalName tries.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("(?i)^[\\.#\\$@+~]?(?:MKR|MAKER)[\\s\\/\\._-]?(?:USD[T]?|EUR)?[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|perp|perpetual|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex MkrRegex();
        /// <summary>
        /// The list is built on first use and then shared. ExecutionAndPublication lets only one
        /// thread run BuildMappingConfig, and every later caller gets the same read-only wrapper.
        /// If the build throws, Lazy in this mode caches the exception and rethrows it on every
        /// later access.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<TCSymbolMappingConfigEntry>> s_mappingConfig = new Lazy<IReadOnlyList<TCSymbolMappingConfigEntry>>(() => BuildMappingConfig().AsReadOnly(), LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// A case-insensitive index over the same entries. Its factory reads s_mappingConfig.Value,
        /// so the first lookup through it also builds the list if that has not happened yet.
        /// </summary>
        private static readonly Lazy<Dictionary<string, TCSymbolMappingConfigEntry>> s_mappingByCanonical = new Lazy<Dictionary<string, TCSymbolMappingConfigEntry>>(() =>
        {
            Dictionary<string, TCSymbolMappingConfigEntry> byCanonicalName = new Dictionary<string, TCSymbolMappingConfigEntry>(StringComparer.OrdinalIgnoreCase);
            // TryAdd keeps the first entry for a name and silently skips later ones that differ
            // only in case. Every name in the current table is distinct, so all 151 entries are
            // indexed.
            foreach (TCSymbolMappingConfigEntry entry in TCSymbolMapper.s_mappingConfig.Value)
                byCanonicalName.TryAdd(entry.CanonicalName, entry);
            return byCanonicalName;
        }, LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Produces the 151 entries in the same order as the checks in GetCanonicalName. Ismid
        /// values run from 1001 for pairs, 2001 for indices, 3001 for metals, energy and farm
        /// goods, and 4001 for crypto, with gaps between blocks. 36 entries set the auto-subscribe
        /// flag.
        /// </summary>
        private static List<TCSymbolMappingConfigEntry> BuildMappingConfig()
        {
            List<TCSymbolMappingConfigEntry> list = new List<TCSymbolMappingConfigEntry>();
            // A local helper that appends to list. Digits default to 5 and autoSubscribe to false,
            // though every call below passes both. Regex.ToString returns only the pattern text,
            // not the IgnoreCase option from the attribute; the pair patterns carry no inline
            // (?i), so their stored text alone is case-sensitive.
            void AddMapping(ushort ismid, string name, Regex r, byte digits = 5, bool autoSubscribe = false)
            {
                list.Add(new TCSymbolMappingConfigEntry(name, r.ToString(), ismid, digits, autoSubscribe));
            }
            // The seven USD majors are auto-subscribed, along with twelve crosses below. Pairs use
            // 5 digits except the JPY-quoted ones and the two HUF pairs, which use 3.
            AddMapping(1001, "EURUSD", TCSymbolMapper.EurusdRegex(), 5, true);
            AddMapping(1002, "GBPUSD", TCSymbolMapper.GbpusdRegex(), 5, true);
            // USDJPY is the first 3-digit entry; every pair ending in JPY uses 3.
            AddMapping(1003, "USDJPY", TCSymbolMapper.UsdjpyRegex(), 3, true);
            AddMapping(1004, "USDCHF", TCSymbolMapper.UsdchfRegex(), 5, true);
            AddMapping(1005, "AUDUSD", TCSymbolMapper.AudusdRegex(), 5, true);
            AddMapping(1006, "NZDUSD", TCSymbolMapper.NzdusdRegex(), 5, true);
            AddMapping(1007, "USDCAD", TCSymbolMapper.UsdcadRegex(), 5, true);
            AddMapping(1010, "EURGBP", TCSymbolMapper.EurgbpRegex(), 5, true);
            AddMapping(1011, "EURJPY", TCSymbolMapper.EurjpyRegex(), 3, true);
            AddMapping(1012, "EURCHF", TCSymbolMapper.EurchfRegex(), 5, true);
            AddMapping(1013, "EURAUD", TCSymbolMapper.EuraudRegex(), 5, true);
            AddMapping(1014, "EURCAD", TCSymbolMapper.EurcadRegex(), 5, true);
            // EURNZD is the first pair with the flag off; 19 of the 28 entries up to CHFJPY have
            // it on.
            AddMapping(1015, "EURNZD", TCSymbolMapper.EurnzdRegex(), 5, false);
            AddMapping(1016, "GBPJPY", TCSymbolMapper.GbpjpyRegex(), 3, true);
            AddMapping(1017, "GBPCHF", TCSymbolMapper.GbpchfRegex(), 5, true);
            AddMapping(1018, "GBPAUD", TCSymbolMapper.GbpaudRegex(), 5, false);
            AddMapping(1019, "GBPCAD", TCSymbolMapper.GbpcadRegex(), 5, true);
            AddMapping(1020, "GBPNZD", TCSymbolMapper.GbpnzdRegex(), 5, false);
            AddMapping(1021, "AUDJPY", TCSymbolMapper.AudjpyRegex(), 3, true);
            AddMapping(1022, "AUDCHF", TCSymbolMapper.AudchfRegex(), 5, false);
            AddMapping(1023, "AUDNZD", TCSymbolMapper.AudnzdRegex(), 5, true);
            AddMapping(1024, "AUDCAD", TCSymbolMapper.AudcadRegex(), 5, false);
            AddMapping(1025, "NZDJPY", TCSymbolMapper.NzdjpyRegex(), 3, false);
            AddMapping(1026, "NZDCHF", TCSymbolMapper.NzdchfRegex(), 5, false);
            AddMapping(1027, "NZDCAD", TCSymbolMapper.NzdcadRegex(), 5, false);
            AddMapping(1028, "CADJPY", TCSymbolMapper.CadjpyRegex(), 3, true);
            AddMapping(1029, "CADCHF", TCSymbolMapper.CadchfRegex(), 5, false);
            AddMapping(1030, "CHFJPY", TCSymbolMapper.ChfjpyRegex(), 3, true);
            // Numbering jumps from 1030 to 1040 for the remaining pairs, none of which is
            // auto-subscribed.
            AddMapping(1040, "USDCNH", TCSymbolMapper.UsdcnhRegex(), 5, false);
            AddMapping(1041, "USDHKD", TCSymbolMapper.UsdhkdRegex(), 5, false);
            AddMapping(1042, "USDMXN", TCSymbolMapper.UsdmxnRegex(), 5, false);
            AddMapping(1043, "USDZAR", TCSymbolMapper.UsdzarRegex(), 5, false);
            AddMapping(1044, "USDSGD", TCSymbolMapper.UsdsgdRegex(), 5, false);
            AddMapping(1045, "USDNOK", TCSymbolMapper.UsdnokRegex(), 5, false);
            AddMapping(1046, "USDSEK", TCSymbolMapper.UsdsekRegex(), 5, false);
            AddMapping(1047, "USDDKK", TCSymbolMapper.UsddkkRegex(), 5, false);
            AddMapping(1048, "USDTHB", TCSymbolMapper.UsdthbRegex(), 5, false);
            // USDHUF and EURHUF use 3 digits, like the JPY-quoted pairs.
            AddMapping(1049, "USDHUF", TCSymbolMapper.UsdhufRegex(), 3, false);
            AddMapping(1050, "USDPLN", TCSymbolMapper.UsdplnRegex(), 5, false);
            AddMapping(1051, "USDTRY", TCSymbolMapper.UsdtryRegex(), 5, false);
            AddMapping(1052, "USDRUB", TCSymbolMapper.UsdrubleRegex(), 5, false);
            AddMapping(1053, "EURPLN", TCSymbolMapper.EurplnRegex(), 5, false);
            AddMapping(1054, "EURNOK", TCSymbolMapper.EurnokRegex(), 5, false);
            AddMapping(1055, "EURSEK", TCSymbolMapper.EursekRegex(), 5, false);
            AddMapping(1056, "EURTRY", TCSymbolMapper.EurtryRegex(), 5, false);
            AddMapping(1057, "EURHUF", TCSymbolMapper.EurhufRegex(), 3, false);
            AddMapping(1058, "EURCZK", TCSymbolMapper.EurczkRegex(), 5, false);
            AddMapping(1059, "ZARJPY", TCSymbolMapper.ZarjpyRegex(), 3, false);
            AddMapping(1060, "GBPZAR", TCSymbolMapper.GbpzarRegex(), 5, false);
            AddMapping(1061, "EURZAR", TCSymbolMapper.EurzarRegex(), 5, false);
            AddMapping(1062, "SGDJPY", TCSymbolMapper.SgdjpyRegex(), 3, false);
            AddMapping(1063, "HKDJPY", TCSymbolMapper.HkdjpyRegex(), 3, false);
            AddMapping(1064, "TRYJPY", TCSymbolMapper.TryjpyRegex(), 3, false);
            AddMapping(1065, "MXNJPY", TCSymbolMapper.MxnjpyRegex(), 3, false);
            AddMapping(1066, "NOKSEK", TCSymbolMapper.NoksekRegex(), 5, false);
            AddMapping(1067, "NOKJPY", TCSymbolMapper.NokjpyRegex(), 3, false);
            AddMapping(1068, "SEKJPY", TCSymbolMapper.SekjpyRegex(), 3, false);
            // All indices use 2 digits. The first eleven, NDX through UK100, are auto-subscribed;
            // the rest are not.
            AddMapping(2001, "NDX", TCSymbolMapper.NdxRegex(), 2, true);
            AddMapping(2002, "SPX", TCSymbolMapper.SpxRegex(), 2, true);
            AddMapping(2003, "WS30", TCSymbolMapper.Ws30Regex(), 2, true);
            AddMapping(2004, "GDAXI", TCSymbolMapper.GdaxiRegex(), 2, true);
            AddMapping(2005, "J225", TCSymbolMapper.J225Regex(), 2, true);
            AddMapping(2006, "AUS200", TCSymbolMapper.Aus200Regex(), 2, true);
            AddMapping(2007, "FCHI", TCSymbolMapper.FchiRegex(), 2, true);
            AddMapping(2008, "HSI", TCSymbolMapper.HsiRegex(), 2, true);
            AddMapping(2009, "SPN35", TCSymbolMapper.Spn35Regex(), 2, true);
            AddMapping(2010, "STOXX50E", TCSymbolMapper.Stoxx50eRegex(), 2, true);
            AddMapping(2011, "UK100", TCSymbolMapper.Uk100Regex(), 2, true);
            AddMapping(2012, "NL25", TCSymbolMapper.Nl25Regex(), 2, false);
            AddMapping(2013, "SING30", TCSymbolMapper.Sing30Regex(), 2, false);
            AddMapping(2014, "TWIX", TCSymbolMapper.TwixRegex(), 2, false);
            AddMapping(2015, "US2000", TCSymbolMapper.Us2000Regex(), 2, false);
            AddMapping(2016, "CH20", TCSymbolMapper.Ch20Regex(), 2, false);
            AddMapping(2017, "CH50", TCSymbolMapper.Ch50Regex(), 2, false);
            // The name keeps its ampersand so that it equals the string GetCanonicalName returns
            // for Sp400Regex.
            AddMapping(2018, "S&P400", TCSymbolMapper.Sp400Regex(), 2, false);
            AddMapping(2019, "CAN60", TCSymbolMapper.Can60Regex(), 2, false);
            AddMapping(2020, "ITA40", TCSymbolMapper.Ita40Regex(), 2, false);
            AddMapping(2021, "KOR200", TCSymbolMapper.Kor200Regex(), 2, false);
            AddMapping(2022, "IND50", TCSymbolMapper.Ind50Regex(), 2, false);
            AddMapping(2023, "BRA50", TCSymbolMapper.Bra50Regex(), 2, false);
            AddMapping(2024, "MEX35", TCSymbolMapper.Mex35Regex(), 2, false);
            AddMapping(2025, "SA40", TCSymbolMapper.SaRegex(), 2, false);
            AddMapping(2026, "VIX", TCSymbolMapper.VixRegex(), 2, false);
            AddMapping(2027, "USDX", TCSymbolMapper.UsdxRegex(), 2, false);
            // Gold uses 2 digits and silver 3, and both are auto-subscribed. The gold crosses keep
            // 2 digits and the silver crosses 3, all with the flag off.
            AddMapping(3001, "XAUUSD", TCSymbolMapper.XauusdRegex(), 2, true);
            AddMapping(3002, "XAGUSD", TCSymbolMapper.XagusdRegex(), 3, true);
            AddMapping(3003, "XAUEUR", TCSymbolMapper.XaueurRegex(), 2, false);
            AddMapping(3004, "XAUAUD", TCSymbolMapper.XauaudRegex(), 2, false);
            AddMapping(3005, "XAUGBP", TCSymbolMapper.XaugbpRegex(), 2, false);
            AddMapping(3006, "XAUCHF", TCSymbolMapper.XauchfRegex(), 2, false);
            AddMapping(3007, "XAUJPY", TCSymbolMapper.XaujpyRegex(), 2, false);
            AddMapping(3008, "XAGEUR", TCSymbolMapper.XageurRegex(), 3, false);
            AddMapping(3009, "XAGAUD", TCSymbolMapper.XagaudRegex(), 3, false);
            AddMapping(3010, "XPTUSD", TCSymbolMapper.PlatinumRegex(), 2, false);
            AddMapping(3011, "XPDUSD", TCSymbolMapper.PalladiumRegex(), 2, false);
            // COPPER is the only base metal with 3 digits; the others use 2.
            AddMapping(3012, "COPPER", TCSymbolMapper.CopperRegex(), 3, false);
            AddMapping(3013, "ALUMINIUM", TCSymbolMapper.AluminiumRegex(), 2, false);
            AddMapping(3014, "ZINC", TCSymbolMapper.ZincRegex(), 2, false);
            AddMapping(3015, "LEAD", TCSymbolMapper.LeadRegex(), 2, false);
            AddMapping(3016, "NICKEL", TCSymbolMapper.NickelRegex(), 2, false);
            AddMapping(3017, "IRON", TCSymbolMapper.IronRegex(), 2, false);
            AddMapping(3018, "TIN", TCSymbolMapper.TinRegex(), 2, false);
            // Numbering skips 3019. WTI and Brent are the only auto-subscribed energy entries.
            AddMapping(3020, "XTIUSD", TCSymbolMapper.XtiusdRegex(), 2, true);
            AddMapping(3021, "XBRUSD", TCSymbolMapper.XbrusdRegex(), 2, true);
            // NatGasUS, HeatingOil and Gasoline keep mixed-case names. Both dictionaries compare
            // names ignoring case, so lookups work in any case.
            AddMapping(3022, "NatGasUS", TCSymbolMapper.NatGasUsRegex(), 3, false);
            AddMapping(3023, "HeatingOil", TCSymbolMapper.HeatingOilRegex(), 2, false);
            AddMapping(3024, "Gasoline", TCSymbolMapper.GasolineRegex(), 2, false);
            // Farm goods start at 3030, all with 2 digits and none auto-subscribed.
            AddMapping(3030, "WHEAT", TCSymbolMapper.WheatRegex(), 2, false);
            AddMapping(3031, "CORN", TCSymbolMapper.CornRegex(), 2, false);
            AddMapping(3032, "SOYBEANS", TCSymbolMapper.SoybeansRegex(), 2, false);
            AddMapping(3033, "SOYMEAL", TCSymbolMapper.SoymealRegex(), 2, false);
            AddMapping(3034, "SOYOIL", TCSymbolMapper.SoyoilRegex(), 2, false);
            AddMapping(3035, "SUGAR", TCSymbolMapper.SugarRegex(), 2, false);
            AddMapping(3036, "COFFEE", TCSymbolMapper.CoffeeRegex(), 2, false);
            AddMapping(3037, "COCOA", TCSymbolMapper.CocoaRegex(), 2, false);
            AddMapping(3038, "COTTON", TCSymbolMapper.CottonRegex(), 2, false);
            AddMapping(3039, "OATS", TCSymbolMapper.OatsRegex(), 2, false);
            AddMapping(3040, "RICE", TCSymbolMapper.RiceRegex(), 2, false);
            AddMapping(3041, "LUMBER", TCSymbolMapper.LumberRegex(), 2, false);
            AddMapping(3042, "OJ", TCSymbolMapper.OrangeJuiceRegex(), 2, false);
            AddMapping(3043, "CATTLE", TCSymbolMapper.LiveCattleRegex(), 2, false);
            AddMapping(3044, "HOGS", TCSymbolMapper.LeanHogsRegex(), 2, false);
            // Only BTCUSD and ETHUSD are auto-subscribed among crypto. Digits vary from 2 to 8
            // across these entries.
            AddMapping(4001, "BTCUSD", TCSymbolMapper.BtcusdRegex(), 2, true);
            AddMapping(4002, "ETHUSD", TCSymbolMapper.EthusdRegex(), 2, true);
            AddMapping(4003, "LTCUSD", TCSymbolMapper.LtcusdRegex(), 2, false);
            AddMapping(4004, "XRPUSD", TCSymbolMapper.XrpusdRegex(), 5, false);
            AddMapping(4005, "BCHUSD", TCSymbolMapper.BchusdRegex(), 2, false);
            AddMapping(4006, "DOGEUSD", TCSymbolMapper.DogeusdRegex(), 5, false);
            AddMapping(4007, "SOLUSD", TCSymbolMapper.SolusdRegex(), 4, false);
            AddMapping(4008, "ADAUSD", TCSymbolMapper.AdausdRegex(), 5, false);
            AddMapping(4009, "DOTUSD", TCSymbolMapper.DotusdRegex(), 4, false);
            AddMapping(4010, "LINKUSD", TCSymbolMapper.LinkusdRegex(), 4, false);
            AddMapping(4011, "MATICUSD", TCSymbolMapper.MaticusdRegex(), 5, false);
            AddMapping(4012, "AVAXUSD", TCSymbolMapper.AvaxusdRegex(), 4, false);
            AddMapping(4013, "XMRUSD", TCSymbolMapper.XmrusdRegex(), 2, false);
            AddMapping(4014, "BNBUSD", TCSymbolMapper.BnbusdRegex(), 2, false);
            // SHIBUSD has the most digits in the table, 8.
            AddMapping(4015, "SHIBUSD", TCSymbolMapper.ShibusdRegex(), 8, false);
            AddMapping(4016, "ETCUSD", TCSymbolMapper.EtcusdRegex(), 2, false);
            AddMapping(4017, "XLMUSD", TCSymbolMapper.XlmusdRegex(), 5, false);
            AddMapping(4018, "ATOMUSD", TCSymbolMapper.AtomRegex(), 4, false);
            AddMapping(4019, "NEARUSD", TCSymbolMapper.NearRegex(), 4, false);
            AddMapping(4020, "ALGOUSD", TCSymbolMapper.AlgoRegex(), 5, false);
            AddMapping(4021, "APEUSD", TCSymbolMapper.ApeRegex(), 4, false);
            AddMapping(4022, "FTMUSD", TCSymbolMapper.FtmRegex(), 4, false);
            AddMapping(4023, "SANDUSD", TCSymbolMapper.SandRegex(), 5, false);
            AddMapping(4024, "MANAUSD", TCSymbolMapper.ManaRegex(), 5, false);
            AddMapping(4025, "AXSUSD", TCSymbolMapper.AxsRegex(), 4, false);
            AddMapping(4026, "UNIUSD", TCSymbolMapper.UniRegex(), 4, false);
            AddMapping(4027, "AAVEUSD", TCSymbolMapper.AaveRegex(), 4, false);
            AddMapping(4028, "COMPUSD", TCSymbolMapper.CompRegex(), 4, false);
            AddMapping(4029, "MKRUSD", TCSymbolMapper.MkrRegex(), 4, false);
            // The list is returned mutable; the s_mappingConfig factory wraps it with AsReadOnly
            // before anyone else sees it.
            return list;
        }
        /// <summary>
        /// Looks up a canonical name, trimmed and compared ignoring case, and returns its Ismid and
        /// digits. (0, 0) means no entry, since no entry uses Ismid 0. Example: " usdjpy " gives
        /// (1003, 3). "USDJPY.pro" gives (0, 0), because the keys are canonical names, not broker
        /// spellings; pass such text through GetCanonicalName first.
        /// </summary>
        public static (ushort Ismid, byte Digits) GetMappingIsmidAndDigits(string canonicalName)
        {
            // Blank input returns (0, 0) without building either lazy value.
            if (string.IsNullOrWhiteSpace(canonicalName))
                return new ValueTuple<ushort, byte>(0, 0);
            TCSymbolMappingConfigEntry item;
            // The first successful or failed lookup here builds both the index and the list it is
            // made from.
            return TCSymbolMapper.s_mappingByCanonical.Value.TryGetValue(canonicalName.Trim(), out item) ? new ValueTuple<ushort, byte>(item.Ismid, item.Digits) : new ValueTuple<ushort, byte>(0, 0);
        }
        
        /// <summary>
        /// Returns the shared list in BuildMappingConfig order. Every call returns the same
        /// instance, and the read-only wrapper rejects adding, removing or replacing entries
        /// through it.
        /// </summary>
        public static IReadOnlyList<TCSymbolMappingConfigEntry> GetMappingConfig()
        {
            return TCSymbolMapper.s_mappingConfig.Value;
        }
    }
}
