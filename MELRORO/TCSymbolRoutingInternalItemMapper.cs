/*
 * Builds, once per process, a fixed in-memory table of instruments grouped as indices,
 * commodities, forex pairs, stocks and crypto. Each entry is made from a name, a category string,
 * numeric values and a regular expression that can recognise the instrument in free text. The
 * static constructor fills the public list before any member of the class is first used, so both
 * lookups always see the complete table. The two lookups go from a routing name to its internal
 * number, and from a number back to its name and digit count. Each lookup scans the list linearly
 * in insertion order and takes the first match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MELRORO
{
    /// <summary>
    /// Static, so the table is shared process-wide. There is no instance state, and nothing here
    /// resets or reloads the list after the static constructor has run.
    /// </summary>
    public static class TCSymbolRoutingInternalItemMapper
    {
        /// <summary>
        /// The runtime calls this exactly once, before the first access to SymbolRoutings or either
        /// lookup. If any Regex constructor inside InitializeMap threw on a bad pattern, the
        /// exception would surface wrapped in TypeInitializationException, and every later use of
        /// the class would fail the same way. Any new pattern must therefore be valid .NET regex
        /// syntax.
        /// </summary>
        static TCSymbolRoutingInternalItemMapper()
        {
            InitializeMap();
        }

        /// <summary>
        /// The private setter only stops reassignment. The getter hands out the list object itself,
        /// so an Add, Remove or reorder done through it is seen by both lookups. A reorder also
        /// changes which entry FirstOrDefault returns when two entries compare equal.
        /// </summary>
        public static List<TCSymbolRoutingInternalItem> SymbolRoutings { get; private set; }

        /// <summary>
        /// Appends every entry in a fixed order: indices, commodities, forex, stocks, crypto. Order
        /// matters because both lookups return the first matching entry. Each Regex is built with
        /// default options, so a pattern is case-sensitive unless it starts with the inline (?i)
        /// flag. For example, the forex and crypto patterns reject 'eurusd' or 'bitcoin', while the
        /// stock patterns and most index patterns accept any case.
        /// </summary>
        private static void InitializeMap()
        {
            // Starts from an empty list and appends each entry below in turn, so an entry's
            // position in the list equals its position in this method.
            SymbolRoutings = new List<TCSymbolRoutingInternalItem>();

            // INDICIES (3001-3018)
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("NDX", "INDICIES", 2, 3001, 0.25, 0, new Regex(@"\b(NASDAQ|NDX|US100|US100(?=\b(?!_))|US.?100(?=\b(?!_))|NAS100USD|NAS100\s*\(.*\s*Nasdaq\s*100\))\b")));
            // The leading (?i) covers every alternative. The optional group accepts one or two of
            // '/', '|' or '.' followed by letters, digits or underscores, so 'US500.cash' and
            // 'us500/m' both match. 'SPX500 (CFD S&P 500)' matches through the last alternative,
            // which has no word bounds.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("SPX", "INDICIES", 2, 3002, 0.25, 0, new Regex(@"(?i)\bSPX\b|\b\.?US500(?:[\/|\.]{1,2}[a-zA-Z0-9_]*)?\b|SPX500\s*\(.*\s*S&P\s*500\)")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("WS30", "INDICIES", 0, 3003, 1, 0, new Regex(@"[^a-zA-Z0-9]*(WS[\/*|\.]?30|DJ[\/*|\.]?30|US[\/*|\.]?30|Wall[\s\.]*Street[\s\.]*30|Dow[\s\.]*Jones[\s\.]*30|DJIA[\/*|\.]?30)[^a-zA-Z0-9]*|US30\s*\(.*\s*Dow\s*Jones\s*30\)")));
            // Matches 'GDAXI', or 'DE' followed by 30 or 40 under the same one-character separator
            // rule, e.g. 'DE40' or 'DE.30'. 'GER40' counts only in the bracketed form, such as
            // 'GER40 (Cash Germany 40)'.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("GDAXI", "INDICIES", 2, 3004, 0.25, 0, new Regex(@"[^a-zA-Z0-9]*(GDAXI|DE[\/*|\.]?(30|40))[^a-zA-Z0-9]*|GER40\s*\(.*\s*Germany\s*40\)")));
            // 'JP225', 'JP.225' and 'JP/225' match directly. 'J225' needs the trailing '( ...
            // Japan 225)' text, and 'JPN225USD' must appear exactly as written because there is no
            // (?i).
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("J225", "INDICIES", 1, 3005, 0.25, 0, new Regex(@"[^a-zA-Z0-9]*JP[\.*|\/]?225[^a-zA-Z0-9]*|J225(\s*\(.*\s*Japan\s*225\))|JPN225USD")));
            // Whole-word match in any case. The \b on both ends means 'AUS200' inside 'XAUS2000'
            // fails, while 'ASX 200' or 'asx/200' succeed, because [\s\/]* allows any mix of
            // spaces and slashes, including none.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("AUS200", "INDICIES", 1, 3006, 0.25, 0, new Regex(@"(?i)\b(?:ASX[\s\/]*200|Australia[\s\/]*200|S&P[\s\/]*ASX[\s\/]*200|AUS200|Australian[\s\/]*200|XJO|AS51|AUS200\s*\(.*\s*Australia\s*200\))\b")));
            // The bare word 'CAC' is one of the alternatives, so any text with 'CAC' as a separate
            // word matches, whatever follows it.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("FCHI", "INDICIES", 1, 3007, 0.25, 0, new Regex(@"(?i)\b(?:CAC[\s\/]*40|France[\s\/]*40|FCHI|PX1|Euronext[\s\/]*Paris[\s\/]*CAC[\s\/]*40|CAC[\s\/]*Index|CAC|FRA40\s*\(.*\s*France\s*40\))\b")));
            // As in several patterns here, shorter alternatives such as 'HSI' or 'Hang Seng'
            // already match the longer ones like 'HSI Index'. Adding a longer variant alone
            // therefore does not widen what is recognised.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("HSI", "INDICIES", 1, 3008, 0.25, 0, new Regex(@"(?i)\b(?:Hang[\s]*Seng[\s]*Index|HSI|Hong[\s]*Kong[\s]*50|HK50|Hang[\s]*Seng|HSNG|HSI[\s]*Index|HK50\s*\(.*\s*Hong\s*Kong\s*50\))\b")));
            // 'ES35', 'I35' or a bare 'IBEX' word are each enough on their own, in any case. The
            // spaced forms accept any amount of whitespace between their words, including none.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("SPN35", "INDICIES", 2, 3009, 0.25, 0, new Regex(@"(?i)\b(?:IBEX[\s]*35|SPN35|Spain[\s]*35|IBEX|IBEX[\s]*Index|I35|Índice[\s]*Bursátil[\s]*Español[\s]*35|ES35|IBEX[\s]*Bolsa[\s]*de[\s]*Madrid|ES35\s*\(.*\s*Spain\s*35\))\b")));
            // This index entry has no bracketed alternative. 'EU50', 'SX5E' or 'Euro 50' each
            // match as whole words in any case.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("STOXX50E", "INDICIES", 2, 3010, 0.25, 0, new Regex(@"(?i)\b(?:EURO[\s]*STOXX[\s]*50|STOXX50E|Euro[\s]*50|Europe[\s]*50|SX5E|EU50|Eurozone[\s]*Blue[\s\-]*Chip[\s]*Index|STOXX[\s]*50|Indice[\s]*EURO[\s]*STOXX[\s]*50|EURO[\s]*STOXX)\b")));
            // A bare 'FTSE' word is enough, so any text where 'FTSE' is followed by a space,
            // punctuation or the end matches, e.g. 'FTSE 100' or 'FTSE, UK'.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("UK100", "INDICIES", 1, 3011, 0.25, 0, new Regex(@"(?i)\b(?:FTSE[\s]*100|UK100|FTSE[\s]*100[\s]*Index|UK100[\s]*Index|FTSE|Financial[\s]*Times[\s]*100|LSE[\s]*100|FTSE100|FTSE[\s]*Index)\b")));
            // Any-case whole-word forms, with or without a space in 'Netherlands 25'.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("NL25", "INDICIES", 3, 3012, 0.25, 0, new Regex(@"(?i)\b(?:NL25|Netherlands[\s]*25|Netherlands25|NL25[\s]*\(Netherlands[\s]*25\))\b")));
            // 'SING30DGD' is listed separately because \b after 'SING30' fails when 'D' follows.
            // The regex then backtracks into that longer alternative.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("SING30", "INDICIES", 2, 3013, 0.25, 0, new Regex(@"(?i)\b(?:SING30|SING30DGD|Singapore[\s]*30|SG30)\b")));
            // The single word 'TAIWAN' matches by itself, so the 'TAIWAN INDEX' alternative adds
            // nothing to a yes/no test.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("TWIX", "INDICIES", 1, 3014, 0.25, 0, new Regex(@"(?i)\b(?:TWIX|TAIWAN|TAIWAN[\s]*INDEX)\b")));
            // 'Russell' and 'RUT' alone are enough. The '\^RUT' form sits behind \b, which needs a
            // word character just before '^'. A lone '^RUT' is therefore recognised through the
            // plain 'RUT' alternative, starting one character later.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("US2000", "INDICIES", 2, 3015, 0.25, 0, new Regex(@"(?i)\b(?:US2000|US\s*Small\s*Cap\s*2000|Russell\s*2000|Russell|\^RUT|RUT)\b")));
            // 'CH20', 'CH 20' and 'SWISS20' each match as whole words in any case. The spaced form
            // accepts any whitespace, or none.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("CH20", "INDICIES", 2, 3016, 0.25, 0, new Regex(@"(?i)\b(?:CH20|CH\s*20|\(.*\s*Switzerland\s*20\)|Switzerland\s*20|Switzerland\s*Stock\s*Market\s*Index|SWISS20|Indeks\s*Swiss\s*Market)\b")));
            // 'CHINA A50', 'China 50' and 'CH50' match in any case. 'CHINA50' is the unspaced
            // spelling, while the spaced forms allow any amount of whitespace.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("CH50", "INDICIES", 0, 3017, 0.25, 0, new Regex(@"(?i)\b(?:CH50|CHINA50|China\s*Stock\s*Market\s*Index|CHINA\s*A50|CH50\s*\(.*\s*China\s*50\)|China\s*50)\b")));
            // 'S&P 400', 'S&P MidCap 400' and 'MidCap 400' match in any case, and the longer
            // alternatives contain these, so they do not widen the match. A spelling without '&',
            // such as 'SP400', is not matched.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("S&P400", "INDICIES", 2, 3018, 0.25, 0, new Regex(@"(?i)\b(?:S&P[\s]*400|S&P[\s]*MidCap[\s]*400|S&P[\s]*400[\s]*Index|MidCap[\s]*400|S&P[\s]*400[\s]*MidCap|S&P[\s]*MidCap[\s]*400[\s]*Index|S&P[\s]*400[\s]*MidCap[\s]*Index|S&P[\s]*MidCap[\s]*400)\b")));

            // COMMODITIES (2001-2020)
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("XAUUSD", "COMMODITIES", 2, 2001, 0.1, 0, new Regex(@"[^a-zA-Z0-9]*(XAU)[\s\/\.]?(USD)[\s\/\.]*(GOLD)?[^a-zA-Z0-9]*")));
            // Case-sensitive. 'XAG/USD', 'XAG USD' and 'XAGUSD Silver' match, with at most one
            // space, slash or dot between XAG and USD.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("XAGUSD", "COMMODITIES", 2, 2002, 0.1, 0, new Regex(@"[^a-zA-Z0-9]*XAG[\s\/\.]?USD([\s\/\.]*Silver)?[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("XTIUSD", "COMMODITIES", 3, 2003, 0.1, 0, new Regex(@"[^a-zA-Z0-9]*XTI[\s\/\.]?USD[\s\/\.]*OIL?[^a-zA-Z0-9]*")));
            // Two alternatives: 'XBR' and 'USD' with at most one space, slash or dot between them,
            // or the upper-case word 'BRENT' on its own. 'BRENT' therefore matches without any
            // USD.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("XBRUSD", "COMMODITIES", 3, 2004, 0.1, 0, new Regex(@"[^a-zA-Z0-9]*XBR[\s\/\.]?USD[\s\/\.]*|[^a-zA-Z0-9]*BRENT[^a-zA-Z0-9]*")));
            // 'XCU' and 'COPPER' match as whole words in any case, so 'Copper USD' adds nothing
            // beyond 'COPPER'.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("COPPER", "COMMODITIES", 2, 2005, 0.1, 0, new Regex(@"(?i)\b(?:COPPER|XCU|Copper\s*USD|Copper\s*Future)\b")));
            // In this entry and the next few, the bare name already matches in any case. The
            // 'Future', 'Index' and exchange-prefixed variants, some repeated in upper and mixed
            // case despite (?i), never change the result of a yes/no test.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("WHEAT", "COMMODITIES", 2, 2006, 0.1, 0, new Regex(@"(?i)\b(?:WHEAT|WHEAT\s*FUTURE|WHEAT\s*INDEX|Wheat\s*Future|Wheat\s*Index|CME\s*Wheat)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("CORN", "COMMODITIES", 2, 2007, 0.1, 0, new Regex(@"(?i)\b(?:CORN|CORN\s*FUTURE|CORN\s*INDEX|Corn\s*Future|Corn\s*Index|CME\s*CORN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("SOYBEANS", "COMMODITIES", 2, 2008, 0.1, 0, new Regex(@"(?i)\b(?:SOYBEANS|SOYBEAN\s*FUTURE|SOYBEAN\s*INDEX|Soybeans\s*Future|Soybeans\s*Index|CME\s*Soybeans)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("SUGAR", "COMMODITIES", 2, 2009, 0.1, 0, new Regex(@"(?i)\b(?:SUGAR|SUGAR\s*FUTURE|SUGAR\s*INDEX|Sugar\s*Future|Sugar\s*Index|CME\s*SUGAR)\b")));
            // 'NG US' needs both parts, because a bare 'NG' is not an alternative. 'NAT GAS' and
            // 'Natural Gas' allow any whitespace, including none.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("NatGasUS", "COMMODITIES", 2, 2010, 0.1, 0, new Regex(@"(?i)\b(?:NAT[\s]*GAS|NAT[\s]*GAS[\s]*US|NATGAS|Natural[\s]*Gas[\s]*US|Natural[\s]*Gas|NG[\s]*US)\b")));
            // 'XPD USD' matches with or without a space. The USDK and USDG forms are separate
            // alternatives because \b fails after 'USD' when a letter follows.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("PALLADIUM", "COMMODITIES", 2, 2011, 0.1, 0, new Regex(@"(?i)\b(?:PALLADIUM|PALLADIUM\s*FUTURE|PALLADIUM\s*INDEX|Palladium\s*Future|Palladium\s*Index|XPD[\s]*USD|XPD[\s]*USDK|XPD[\s]*USDG|Palladium\s*Spot|Palladium\s*Price)\b")));
            // Same shape as the palladium entry, with XPT in place of XPD, plus an explicit
            // unspaced 'XPTUSD'.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("PLATINUM", "COMMODITIES", 3, 2012, 0.1, 0, new Regex(@"(?i)\b(?:PLATINUM|PLATINUM\s*FUTURE|PLATINUM\s*INDEX|Platinum\s*Future|Platinum\s*Index|XPT[\s]*USD|XPTUSD|XPT[\s]*USDK|XPT[\s]*USDG|Platinum\s*Spot|Platinum\s*Price)\b")));
            // 'HO' on its own is an alternative, so any standalone 'ho' word in any case matches
            // this entry.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("HeatingOil", "COMMODITIES", 4, 2013, 0.1, 0, new Regex(@"(?i)\b(?:Heating[\s]*Oil|HEATING[\s]*OIL|HO|HO[\s]*FUTURE|Heating[\s]*Oil[\s]*Future|Heating[\s]*Oil[\s]*Price|Heating[\s]*Oil[\s]*Spot|NYMEX[\s]*HO)\b")));
            // Either 'RBOB' alone or 'Gasoline' alone is enough, in any case.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("Gasoline", "COMMODITIES", 4, 2014, 0.1, 0, new Regex(@"(?i)\b(?:Gasoline|GASOLINE|RBOB|RBOB[\s]*Gasoline|Gasoline[\s]*Future|Gasoline[\s]*Price|Gasoline[\s]*Spot|NYMEX[\s]*RBOB|RBOB[\s]*Future)\b")));
            // Both 'OAT' and 'OATS' are listed because \b after 'OAT' fails before 'S'. The
            // suffixed variants are covered by these two.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("OATS", "COMMODITIES", 2, 2015, 0.1, 0, new Regex(@"(?i)\b(?:OATS|OAT|OATS[\s]*FUTURE|OAT[\s]*FUTURE|OATS[\s]*INDEX|OAT[\s]*INDEX|OATS[\s]*Futures|OAT[\s]*Futures|OATS[\s]*Price|OAT[\s]*Price|OATS[\s]*Spot|OAT[\s]*Spot|CBOT[\s]*OATS|CBOT[\s]*OAT)\b")));
            // Accepts both 'ALUMINIUM' and 'ALUMINUM', plus 'ALUM' and 'ALIUSD' as whole words in
            // any case.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("ALUMINIUM", "COMMODITIES", 1, 2016, 0.1, 0, new Regex(@"(?i)\b(?:ALUMINIUM|ALUMINUM|ALUM|Aluminium[\s]*Index|Aluminum[\s]*Index|ALUM[\s]*US|ALUM[\s]*Equity|Aluminium[\s]*Futures|Aluminum[\s]*Futures|ALUM[\s]*Futures|ALIUSD)\b")));
            // 'ZIN' is an alternative of its own, so a standalone 'zin' word also matches.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("ZINC", "COMMODITIES", 4, 2017, 0.1, 0, new Regex(@"(?i)\b(?:ZINC|ZIN|Zinc[\s]*Index|LME[\s]*Zinc[\s]*Index|COMEX[\s]*Zinc[\s]*Futures|Zinc[\s]*Futures|Zinc[\s]*Price|ZINC[\s]*US|ZIN[\s]*Equity)\b")));
            // The short words 'LD' and 'LED' are alternatives, so text with 'led', 'ld' or 'lead'
            // as a separate word, in any case, matches.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("LEAD", "COMMODITIES", 1, 2018, 0.1, 0, new Regex(@"(?i)\b(?:LEAD|LD|Lead[\s]*Index|LME[\s]*Lead[\s]*Index|COMEX[\s]*Lead[\s]*Futures|Lead[\s]*Futures|Lead[\s]*Price|LEAD[\s]*US|LD[\s]*Equity|LED)\b")));
            // The two-letter 'NI' alternative means a standalone 'ni' in any case matches.
            // 'XNIUSD' is listed as its own form.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("NICKEL", "COMMODITIES", 2, 2019, 0.1, 0, new Regex(@"(?i)\b(?:NICKEL|NI|Nickel[\s]*Index|LME[\s]*Nickel[\s]*Index|COMEX[\s]*Nickel[\s]*Futures|Nickel[\s]*Futures|Nickel[\s]*Price|NICKEL[\s]*US|NI[\s]*Equity|XNIUSD)\b")));
            // Same shape as the gold/USD pattern, with EUR. 'XAU/EUR' and 'XAUEUR GOLD' match
            // case-sensitively.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("XAUEUR", "COMMODITIES", 2, 2020, 0.1, 0, new Regex(@"[^a-zA-Z0-9]*(XAU)[\s\/\.]?(EUR)[\s\/\.]*(GOLD)?[^a-zA-Z0-9]*")));

            // FOREX (1001-1037)
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("USDJPY", "FOREX", 3, 1001, 0.002, 0, new Regex(@"[^a-zA-Z0-9]*USD[\/*|\.]?JPY[^a-zA-Z0-9]*")));
            // Each forex pattern here has this shape: base code, at most one of '/', '*', '|' or
            // '.', then the quote code, all case-sensitive. 'CAD/JPY', 'CAD.JPY' and 'CADJPY'
            // match. 'CAD / JPY' fails because a space is not in the separator class, and 'cadjpy'
            // fails on case.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("CADJPY", "FOREX", 3, 1002, 0.002, 0, new Regex(@"[^a-zA-Z0-9]*CAD[\/*|\.]?JPY[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("AUDJPY", "FOREX", 3, 1003, 0.002, 0, new Regex(@"[^a-zA-Z0-9]*AUD[\/*|\.]?JPY[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("CHFJPY", "FOREX", 3, 1004, 0.002, 0, new Regex(@"[^a-zA-Z0-9]*CHF[\/*|\.]?JPY[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("EURJPY", "FOREX", 3, 1005, 0.002, 0, new Regex(@"[^a-zA-Z0-9]*EUR[\/*|\.]?JPY[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("GBPJPY", "FOREX", 3, 1006, 0.002, 0, new Regex(@"[^a-zA-Z0-9]*GBP[\/*|\.]?JPY[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("AUDNZD", "FOREX", 5, 1007, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*AUD[\/*|\.]?NZD[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("AUDUSD", "FOREX", 5, 1008, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*AUD[\/*|\.]?USD[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("EURCAD", "FOREX", 5, 1009, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*EUR[\/*|\.]?CAD[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("EURAUD", "FOREX", 5, 1010, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*EUR[\/*|\.]?AUD[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("EURCHF", "FOREX", 5, 1011, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*EUR[\/*|\.]?CHF[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("EURGBP", "FOREX", 5, 1012, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*EUR[\/*|\.]?GBP[^a-zA-Z0-9]*")));
            // The surrounding [^a-zA-Z0-9]* runs can match zero characters, so they never force a
            // boundary. 'EURUSD' is found inside 'EURUSDm' as well as inside 'EUR/USD'.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("EURUSD", "FOREX", 5, 1013, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*EUR[\/*|\.]?USD[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("GBPCAD", "FOREX", 5, 1014, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*GBP[\/*|\.]?CAD[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("GBPCHF", "FOREX", 5, 1015, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*GBP[\/*|\.]?CHF[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("GBPUSD", "FOREX", 5, 1016, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*GBP[\/*|\.]?USD[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("USDCAD", "FOREX", 5, 1017, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*USD[\/*|\.]?CAD[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("USDCHF", "FOREX", 5, 1018, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*USD[\/*|\.]?CHF[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("NZDUSD", "FOREX", 5, 1019, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*NZD[\/*|\.]?USD[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("AUDCAD", "FOREX", 5, 1020, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*AUD[\/*|\.]?CAD[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("EURNZD", "FOREX", 5, 1021, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*EUR[\/*|\.]?NZD[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("CADCHF", "FOREX", 5, 1022, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*CAD[\/*|\.]?CHF[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("GBPAUD", "FOREX", 5, 1023, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*GBP[\/*|\.]?AUD[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("GBPNZD", "FOREX", 5, 1024, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*GBP[\/*|\.]?NZD[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("NZDCAD", "FOREX", 5, 1025, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*NZD[\/*|\.]?CAD[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("NZDCHF", "FOREX", 5, 1026, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*NZD[\/*|\.]?CHF[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("EURCZK", "FOREX", 5, 1027, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*EUR[\/*|\.]?CZK[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("GBPCZK", "FOREX", 5, 1028, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*GBP[\/*|\.]?CZK[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("USDCZK", "FOREX", 5, 1029, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*USD[\/*|\.]?CZK[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("EURDKK", "FOREX", 5, 1030, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*EUR[\/*|\.]?DKK[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("GBPDKK", "FOREX", 5, 1031, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*GBP[\/*|\.]?DKK[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("USDDKK", "FOREX", 5, 1032, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*USD[\/*|\.]?DKK[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("EURHKD", "FOREX", 5, 1033, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*EUR[\/*|\.]?HKD[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("GBPHKD", "FOREX", 5, 1034, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*GBP[\/*|\.]?HKD[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("USDHKD", "FOREX", 5, 1035, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*USD[\/*|\.]?HKD[^a-zA-Z0-9]*")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("EURHUF", "FOREX", 5, 1036, 0.00002, 0, new Regex(@"[^a-zA-Z0-9]*EUR[\/*|\.]?HUF[^a-zA-Z0-9]*")));
            // Appended at the end of the forex block. Its position in the list, not its pair,
            // decides where it falls when the list is scanned.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("NZDJPY", "FOREX", 3, 1037, 0.002, 0, new Regex(@"[^a-zA-Z0-9]*NZD[\/*|\.]?JPY[^a-zA-Z0-9]*")));

            // STOCKS (4001-4033)
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("MMM.NYSE", "STOCKS", 2, 4001, 1, 0, new Regex(@"(?i)\b(?:3M[\s]*Company|3M[\s]*Inc\.|MMM|3M|Minnesota[\s]*Mining[\s]*and[\s]*Manufacturing[\s]*Company)\b")));
            // Stock patterns use (?i) and whole-word bounds, so the bare ticker in any case is
            // enough, e.g. 'baba' or 'Alibaba'. Suffixed forms such as 'BABA.NYSE' match too,
            // because \b holds between 'A' and '.'.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("BABA.NYSE", "STOCKS", 2, 4002, 1, 0, new Regex(@"(?i)\b(?:BABA\.NYSE|BABA|Alibaba[\s]*Group|Alibaba|Ali[\s]*Group|Alibaba[\s]*Group[\s]*Holding[\s]*Limited)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("BAC.NYSE", "STOCKS", 2, 4003, 1, 0, new Regex(@"(?i)\b(?:BAC\.NYSE|BAC|Bank[\s]*of[\s]*America|Bank[\s]*of[\s]*America[\s]*Corp\.|BofA)\b")));
            // The two-letter ticker 'BA' is itself an alternative, so any standalone 'ba' word in
            // any case matches.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("BA.NYSE", "STOCKS", 2, 4004, 1, 0, new Regex(@"(?i)\b(?:BA\.NYSE|BA|Boeing[\s]*Co\.|Boeing[\s]*Corporation|The[\s]*Boeing[\s]*Company)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("CAT.NYSE", "STOCKS", 2, 4005, 1, 0, new Regex(@"(?i)\b(?:CAT\.NYSE|CAT|Caterpillar[\s]*Inc\.)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("CVX.NYSE", "STOCKS", 2, 4006, 1, 0, new Regex(@"(?i)\b(?:CVX\.NYSE|CVX|Chevron[\s]*Corporation)\b")));
            // Likewise, a standalone 'ko' matches. The full name needs the hyphen in 'Coca-Cola'
            // followed by 'Company'.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("KO.NYSE", "STOCKS", 2, 4007, 1, 0, new Regex(@"(?i)\b(?:KO\.NYSE|KO|Coca-Cola[\s]*Company)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("XOM.NYSE", "STOCKS", 2, 4008, 1, 0, new Regex(@"(?i)\b(?:XOM\.NYSE|XOM|Exxon[\s]*Mobil|Exxon[\s]*Mobil[\s]*Corporation)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("GS.NYSE", "STOCKS", 2, 4009, 1, 0, new Regex(@"(?i)\b(?:GS\.NYSE|GS|Goldman[\s]*Sachs[\s]*Group|Goldman[\s]*Sachs)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("IBM.NYSE", "STOCKS", 2, 4010, 1, 0, new Regex(@"(?i)\b(?:IBM\.NYSE|IBM|International[\s]*Business[\s]*Machines|IBM[\s]*Corporation)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("JPM.NYSE", "STOCKS", 2, 4011, 1, 0, new Regex(@"(?i)\b(?:JPM\.NYSE|JPM|JPMorgan[\s]*Chase[\s]*&[\s]*Co\.?|JPMorgan[\s]*Chase|JPMorgan|JPM\.N|JPM[\s]*US|JPMorgan[\s]*Chase[\s]*&[\s]*Co\.[\s]*\(NYSE:[\s]*JPM\)|JPM[\s]*US[\s]*Equity)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("JNJ.NYSE", "STOCKS", 2, 4012, 1, 0, new Regex(@"(?i)\b(?:JNJ\.NYSE|JNJ|Johnson[\s]*&[\s]*Johnson|J&J|JNJ\.N|JNJ[\s]*US|Johnson[\s]*&[\s]*Johnson[\s]*\(NYSE:[\s]*JNJ\)|JNJ[\s]*US[\s]*Equity)\b")));
            // The apostrophe class accepts both the straight and the typographic form, so
            // 'McDonald's' and 'McDonald’s' both match.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("MCD.NYSE", "STOCKS", 2, 4013, 1, 0, new Regex(@"(?i)\b(?:MCD\.NYSE|MCD|McDonald['’]s[\s]*Corporation|McDonald['’]s|MCD\.N|MCD[\s]*US|McDonald['’]s[\s]*Corporation[\s]*\(NYSE:[\s]*MCD\)|MCD[\s]*US[\s]*Equity)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("MRK.NYSE", "STOCKS", 2, 4014, 1, 0, new Regex(@"(?i)\b(?:MRK\.NYSE|MRK|Merck[\s]*&[\s]*Co\.,?[\s]*Inc\.?|Merck[\s]*&[\s]*Co\.?|Merck|MRK\.N|MRK[\s]*US|Merck[\s]*&[\s]*Co\.,?[\s]*Inc\.[\s]*\(NYSE:[\s]*MRK\)|MRK[\s]*US[\s]*Equity)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("NKE.NYSE", "STOCKS", 2, 4015, 1, 0, new Regex(@"(?i)\b(?:NKE\.NYSE|NKE|Nike[\s]*Inc\.?|Nike|NKE\.N|NKE[\s]*US|Nike[\s]*Inc\.[\s]*\(NYSE:[\s]*NKE\)|NKE[\s]*US[\s]*Equity)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("PFE.NYSE", "STOCKS", 2, 4016, 1, 0, new Regex(@"(?i)\b(?:PFE\.NYSE|PFE|Pfizer[\s]*Inc\.?|Pfizer|PFE\.N|PFE[\s]*US|Pfizer[\s]*Inc\.[\s]*\(NYSE:[\s]*PFE\)|PFE[\s]*US[\s]*Equity)\b")));
            // The one-letter alternative 'V' means any standalone 'v' or 'V', bounded by spaces,
            // punctuation or the ends of the text, matches this entry.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("V.NYSE", "STOCKS", 2, 4017, 1, 0, new Regex(@"(?i)\b(?:V\.NYSE|V|Visa[\s]*Inc\.?|Visa|V\.N|V[\s]*US|Visa[\s]*Inc\.[\s]*\(NYSE:[\s]*V\)|V[\s]*US[\s]*Equity)\b")));
            // 'Wal-Mart Stores, Inc.' and 'WalMart Store Inc' both match. [-\s]* allows a hyphen,
            // spaces or nothing, 'Stores?' allows the singular, and the comma is optional.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("WMT.NYSE", "STOCKS", 2, 4018, 1, 0, new Regex(@"(?i)\b(?:WMT|Walmart[\s]*Inc\.?|Wal[-\s]*Mart[\s]*Stores?,?[\s]*Inc\.?|Walmart[\s]*Stores?,?[\s]*Inc\.?|Walmart[\s]*US|WMT[\s]*US|WMT[\s]*Equity|Walmart[\s]*\(NYSE:[\s]*WMT\))\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("DIS.NYSE", "STOCKS", 2, 4019, 1, 0, new Regex(@"(?i)\b(?:DIS|Disney[\s]*Inc\.?|The[\s]*Walt[\s]*Disney[\s]*Company|Walt[\s]*Disney|Disney[\s]*Enterprises?,?[\s]*Inc\.?|Disney[\s]*\(NYSE:[\s]*DIS\)|DIS[\s]*US|DIS[\s]*Equity)\b")));
            // Only 'GOOGL' is a ticker alternative, so 'GOOG' is not matched. 'Alphabet' alone is
            // enough, but 'Google' needs a following 'Inc'.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("GOOGL.NAS", "STOCKS", 2, 4020, 1, 0, new Regex(@"(?i)\b(?:GOOGL|Alphabet[\s]*Inc\.?|Google[\s]*Inc\.?|Alphabet|Google[\s]*\(Alphabet[\s]*Inc\.\)|GOOGL[\s]*US|GOOGL[\s]*Equity|Alphabet[\s]*\(NASDAQ:[\s]*GOOGL\))\b")));
            // A bare 'Amazon' is not an alternative. 'Amazon.com Inc' and 'Amazoncom Inc' both
            // pass, because the dot before 'com' is optional.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("AMZN.NAS", "STOCKS", 2, 4021, 1, 0, new Regex(@"(?i)\b(?:AMZN|Amazon[\s]*\.?com[\s]*Inc\.?|Amazon[\s]*Inc\.?|Amazon[\s]*\(Amazon\.com[\s]*Inc\.\)|AMZN[\s]*US|AMZN[\s]*Equity|Amazon[\s]*\(NASDAQ:[\s]*AMZN\))\b")));
            // Likewise, 'Apple' needs 'Inc' or 'Computer Inc' after it, while 'AAPL' in any case
            // is the short form.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("AAPL.NAS", "STOCKS", 2, 4022, 1, 0, new Regex(@"(?i)\b(?:AAPL|Apple[\s]*Inc\.?|Apple[\s]*Computer[\s]*Inc\.?|Apple[\s]*\(Apple[\s]*Inc\.\)|AAPL[\s]*US|AAPL[\s]*Equity|Apple[\s]*\(NASDAQ:[\s]*AAPL\))\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("BIDU.NAS", "STOCKS", 2, 4023, 1, 0, new Regex(@"(?i)\b(?:BIDU|Baidu[\s]*Inc\.?|Baidu\.com[\s]*Inc\.?|Baidu[\s]*\(Baidu[\s]*Inc\.\)|BIDU[\s]*US|BIDU[\s]*Equity|Baidu[\s]*\(NASDAQ:[\s]*BIDU\))\b")));
            // 'EA' alone is an alternative, so any standalone 'ea' word matches in any case.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("EA.NAS", "STOCKS", 2, 4024, 1, 0, new Regex(@"(?i)\b(?:EA|Electronic[\s]*Arts[\s]*Inc\.?|EA[\s]*Inc\.?|EA[\s]*Sports|Electronic[\s]*Arts[\s]*\(EA[\s]*Inc\.\)|EA[\s]*US|EA[\s]*Equity|Electronic[\s]*Arts[\s]*\(NASDAQ:[\s]*EA\))\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("INTC.NAS", "STOCKS", 2, 4025, 1, 0, new Regex(@"(?i)\b(?:INTC|Intel[\s]*Corporation|Intel[\s]*Corp\.?|Intel[\s]*Inc\.?|INTC[\s]*US|INTC[\s]*Equity|Intel[\s]*\(NASDAQ:[\s]*INTC\))\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("MSFT.NAS", "STOCKS", 2, 4026, 1, 0, new Regex(@"(?i)\b(?:MSFT|Microsoft[\s]*Corporation|Microsoft[\s]*Corp\.?|Microsoft[\s]*Inc\.?|MSFT[\s]*US|MSFT[\s]*Equity|Microsoft[\s]*\(NASDAQ:[\s]*MSFT\))\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("NFLX.NAS", "STOCKS", 2, 4027, 1, 0, new Regex(@"(?i)\b(?:NFLX|Netflix[\s]*Inc\.?|Netflix[\s]*\.?Inc\.?|NFLX[\s]*US|NFLX[\s]*Equity|Netflix[\s]*\(NASDAQ:[\s]*NFLX\))\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("NVDA.NAS", "STOCKS", 2, 4028, 1, 0, new Regex(@"(?i)\b(?:NVDA|NVIDIA[\s]*Corporation|NVIDIA[\s]*Corp\.?|NVIDIA[\s]*Inc\.?|NVDA[\s]*US|NVDA[\s]*Equity|NVIDIA[\s]*\(NASDAQ:[\s]*NVDA\))\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("PYPL.NAS", "STOCKS", 2, 4029, 1, 0, new Regex(@"(?i)\b(?:PYPL|PayPal[\s]*Holdings|PayPal[\s]*Inc\.?|PYPL[\s]*US|PYPL[\s]*Equity|PayPal[\s]*\(NASDAQ:[\s]*PYPL\))\b")));
            // 'PEP' alone matches as a word, so 'pep' does too.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("PEP.NAS", "STOCKS", 2, 4030, 1, 0, new Regex(@"(?i)\b(?:PEP|PepsiCo[\s]*Inc\.?|PepsiCo[\s]*,?[\s]*Inc\.?|PEP[\s]*US|PEP[\s]*Equity|PepsiCo[\s]*\(NASDAQ:[\s]*PEP\))\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("QCOM.NAS", "STOCKS", 2, 4031, 1, 0, new Regex(@"(?i)\b(?:QCOM|Qualcomm[\s]*Inc\.?|Qualcomm[\s]*Incorporated|QCOM[\s]*US|QCOM[\s]*Equity|Qualcomm[\s]*\(NASDAQ:[\s]*QCOM\))\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("SBUX.NAS", "STOCKS", 2, 4032, 1, 0, new Regex(@"(?i)\b(?:SBUX|Starbucks[\s]*Corporation|Starbucks[\s]*Inc\.?|SBUX[\s]*US|SBUX[\s]*Equity|Starbucks[\s]*\(NASDAQ:[\s]*SBUX\))\b")));
            // 'Tesla Motors' matches, but a bare 'Tesla' does not, because each Tesla alternative
            // requires a following word or bracket.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("TSLA.NAS", "STOCKS", 2, 4033, 1, 0, new Regex(@"(?i)\b(?:TSLA|Tesla[\s]*Inc\.?|Tesla[\s]*Motors|Tesla[\s]*\(Tesla[\s]*Inc\.\)|TSLA[\s]*US|TSLA[\s]*Equity|Tesla[\s]*\(NASDAQ:[\s]*TSLA\))\b")));

            // CRYPTO (9001-9041)
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("XBTUSD", "CRYPTO", 2, 9001, 0.00, 0, new Regex(@"\b(?:XBT|BTC)[T]?[\/|\.]?USD[T]?\b|\bBITCOIN\b")));
            // Crypto patterns have no (?i), which is why 'Ethereum' and 'ETHEREUM' are listed
            // separately. Lower-case 'ethereum' and a bare 'ETH' do not match here.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("XETUSD", "CRYPTO", 2, 9002, 0.00, 0, new Regex(@"\b(?:ETHUSD|Ethereum|ETHEREUM|XETUSD)\b")));
            // Multi-word forms such as 'LITECOIN CLASSIC' need exactly one space, and the bare
            // 'LITECOIN' already covers them in a yes/no test.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("XLCUSD", "CRYPTO", 3, 9003, 0.00, 0, new Regex(@"\b(?:XLCUSD|XLC|LITECOIN CLASSIC|LITECOIN CLASSIC TOKEN|LITECOIN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("XRPUSD", "CRYPTO", 5, 9004, 0.00, 0, new Regex(@"\b(?:XRPUSD|XRP|RIPPLE|RIPPLE TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("JUPUSD", "CRYPTO", 5, 9005, 0.00, 0, new Regex(@"\b(?:JUPUSD|JUP|Jupiter(?:\s+Token)?)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("COMPUSD", "CRYPTO", 2, 9006, 0.00, 0, new Regex(@"\b(?:COMPUSD|COMP|COMPOUND|COMPOUND TOKEN)\b")));
            // The bare 'AI' alternative matches any upper-case 'AI' that stands as a separate
            // word.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("AIUSD", "CRYPTO", 8, 9007, 0.00, 0, new Regex(@"\b(?:AIUSD|AI|ARTIFICIAL INTELLIGENCE TOKEN|AI TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("SUIUSD", "CRYPTO", 4, 9008, 0.00, 0, new Regex(@"\b(?:SUIUSD|SUI|SUI NETWORK|SUI TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("DOGEUSD", "CRYPTO", 5, 9009, 0.00, 0, new Regex(@"\b(?:DOGEUSD|DOGE|DOGECOIN|DOGECOIN TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("ICPUSD", "CRYPTO", 3, 9010, 0.00, 0, new Regex(@"\b(?:ICPUSD|ICP|INTERNET COMPUTER|INTERNET COMPUTER TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("EOSUSD", "CRYPTO", 2, 9011, 0.00, 0, new Regex(@"\b(?:EOSUSD|EOS|EOSIO|EOS TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("SOLUSD", "CRYPTO", 2, 9012, 0.00, 0, new Regex(@"\b(?:SOLUSD|SOL|SOLANA|SOLANA TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("UNIUSD", "CRYPTO", 3, 9013, 0.00, 0, new Regex(@"\b(?:UNIUSD|UNI|UNISWAP|UNISWAP TOKEN)\b")));
            // Text 'BITCOIN CASH' also satisfies the \bBITCOIN\b alternative of the first crypto
            // entry, so both this entry and that one match it.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("BCHUSD", "CRYPTO", 2, 9014, 0.00, 0, new Regex(@"\b(?:BCHUSD|BCH|BITCOIN CASH|BITCOIN CASH TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("XLMUSD", "CRYPTO", 6, 9015, 0.00, 0, new Regex(@"\b(?:XLMUSD|XLM|STELLAR|STELLAR LUMENS|STELLAR TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("BNBUSD", "CRYPTO", 1, 9016, 0.00, 0, new Regex(@"\b(?:BNBUSD|BNB|BINANCE COIN|BINANCE COIN TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("ARBUSD", "CRYPTO", 4, 9017, 0.00, 0, new Regex(@"\b(?:ARBUSD|ARB|ARBITRUM|ARBITRUM TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("ADAUSD", "CRYPTO", 3, 9018, 0.00, 0, new Regex(@"\b(?:ADAUSD|ADA|CARDANO|CARDANO TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("FILUSD", "CRYPTO", 3, 9019, 0.00, 0, new Regex(@"\b(?:FILUSD|FIL|FILECOIN|FILECOIN TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("DOTUSD", "CRYPTO", 3, 9020, 0.00, 0, new Regex(@"\b(?:DOTUSD|DOT|POLKADOT|POLKADOT TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("SEIUSD", "CRYPTO", 4, 9021, 0.00, 0, new Regex(@"\b(?:SEIUSD|SEI|SEI NETWORK|SEI TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("LPTUSD", "CRYPTO", 6, 9022, 0.00, 0, new Regex(@"\b(?:LPTUSD|LPT|LIVEPEER|LIVEPEER TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("TRXUSD", "CRYPTO", 8, 9023, 0.00, 0, new Regex(@"\b(?:TRXUSD|TRX|TRON|TRON TOKEN)\b")));
            // 'WIFI' as a word matches here, as well as 'WIF'.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("WIFUSDT", "CRYPTO", 3, 9024, 0.00, 0, new Regex(@"\b(?:WIFUSDT|WIF|WIFI TOKEN|WIFI)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("AVAXUSD", "CRYPTO", 2, 9025, 0.00, 0, new Regex(@"\b(?:AVAXUSD|AVAX|AVALANCHE|AVALANCHE TOKEN)\b")));
            // 'NOT' is an alternative, so any upper-case word 'NOT' in the text matches this
            // entry.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("NOTUSDT", "CRYPTO", 6, 9026, 0.00, 0, new Regex(@"\b(?:NOTUSDT|NOT|NOTIONAL TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("ATOMUSD", "CRYPTO", 3, 9027, 0.00, 0, new Regex(@"\b(?:ATOMUSD|ATOM|COSMOS|COSMOS TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("GALAUSD", "CRYPTO", 8, 9028, 0.00, 0, new Regex(@"\b(?:GALAUSD|GALA|GALA GAMES|GALA TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("DYMUSD", "CRYPTO", 8, 9029, 0.00, 0, new Regex(@"\b(?:DYMUSD|DYM|DYMENSION|DYMENSION TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("YGGUSD", "CRYPTO", 3, 9030, 0.00, 0, new Regex(@"\b(?:YGGUSD|YGG|YIELD GUILD GAMES|YIELD GUILD TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("PEOPLEUSDT", "CRYPTO", 5, 9031, 0.00, 0, new Regex(@"\b(?:PEOPLEUSDT|PEOPLE|CONSTITUTIONDAO|PEOPLE TOKEN)\b")));
            // 'OP' alone, as an upper-case word, is enough.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("OPUSD", "CRYPTO", 3, 9032, 0.00, 0, new Regex(@"\b(?:OPUSD|OP|OPTIMISM|OPTIMISM TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("MATICUSD", "CRYPTO", 4, 9033, 0.00, 0, new Regex(@"\b(?:MATICUSD|MATIC|POLYGON|POLYGON TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("LINKUSD", "CRYPTO", 3, 9034, 0.00, 0, new Regex(@"\b(?:LINKUSD|LINK|CHAINLINK|CHAINLINK TOKEN)\b")));
            // 'ETHEREUM CLASSIC' also contains the whole word 'ETHEREUM', which the ether entry
            // accepts, so both entries match that text.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("ETCUSD", "CRYPTO", 2, 9035, 0.00, 0, new Regex(@"\b(?:ETCUSD|ETC|ETHEREUM CLASSIC|ETHEREUM CLASSIC TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("APTUSD", "CRYPTO", 2, 9036, 0.00, 0, new Regex(@"\b(?:APTUSD|APT|APTOS|APTOS TOKEN)\b")));
            // \b holds between '3' and a following space but not before 'USD', which is why
            // 'API3USD' is a separate form.
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("API3USD", "CRYPTO", 6, 9037, 0.00, 0, new Regex(@"\b(?:API3USD|API3|API3 TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("SHIBUSD", "CRYPTO", 8, 9038, 0.00, 0, new Regex(@"\b(?:SHIBUSD|SHIB|SHIBA INU|SHIBA INU TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("WRDUSD", "CRYPTO", 2, 9039, 0.00, 0, new Regex(@"\b(?:WRDUSD|WRD|WERIDE INC|WERIDE TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("RUNEUSD", "CRYPTO", 8, 9040, 0.00, 0, new Regex(@"\b(?:RUNEUSD|RUNE|THORCHAIN|THORCHAIN TOKEN)\b")));
            SymbolRoutings.Add(new TCSymbolRoutingInternalItem("INJUSD", "CRYPTO", 3, 9041, 0.00, 0, new Regex(@"\b(?:INJUSD|INJ|INJECTIVE PROTOCOL|INJECTIVE TOKEN)\b")));
        }


        /// <summary>
        /// Scans the list from the start on every call. The earliest entry wins if two names
        /// compare equal, so the result depends on the order built in InitializeMap.
        /// </summary>
        public static ushort GetRoutingNrFromRoutingName(string name)
        {
            // Null, empty and all-whitespace names are rejected before the scan, so '  ' throws
            // ArgumentException rather than KeyNotFoundException.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Routing name cannot be null or empty.", nameof(name));
            }
            // OrdinalIgnoreCase ignores the current culture, so 'eurusd' finds the same entry as
            // 'EURUSD' on any thread. Nothing is trimmed, so ' EURUSD' with a leading space finds
            // nothing.
            var routing = SymbolRoutings.FirstOrDefault(sr => sr.RoutingName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (routing == null)
            {
                // Unknown names end here, including known names with surrounding spaces.
                throw new KeyNotFoundException($"No routing found for the given name: {name}");
            }
            return routing.InternalRouting;
        }

        /// <summary>
        /// Reverse lookup from a number to the entry's RoutingName and Digits. No argument check is
        /// needed because a ushort cannot be null, and 0 or any number not in the list throws
        /// KeyNotFoundException.
        /// </summary>
        public static (string routingName, int digits) GetRoutingNameAndDigitsByInternalRouting(ushort internalRouting)
        {
            // Plain equality on the ushort. If two entries shared a number, the one added first
            // would be returned.
            var routing = SymbolRoutings.FirstOrDefault(sr => sr.InternalRouting == internalRouting);
            if (routing == null)
            {
                throw new KeyNotFoundException($"No routing found for the given internal routing: {internalRouting}");
            }
            // Returned as a named tuple, so callers can read result.routingName and result.digits
            // or deconstruct it into two variables.
            return (routing.RoutingName, routing.Digits);
        }
    }
}
