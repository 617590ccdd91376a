/*
 * Reads ARK JSON loosely and turns it into policy and settings objects. ArkJson tries a list of
 * alternative field names in order, and its readers return 0 or null instead of throwing on
 * missing or odd values. ArkPolicyCurrency rows are built on those readers. ArkCurrencyPolicy keys
 * the rows by currency id from a details payload, and later update payloads produce new, merged
 * copies of it. ArkGenericPolicy and ArkSpaceStation read the hedge and offset settings and the
 * user's boolean feature flags from the same kind of tokens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELRORO.Ark
{
    // ---- json helpers ----------------------------------------------------------------------
    internal static class ArkJson
    {
        // Raw parse, no DateTime conversion: date stamps stay verbatim strings.
        internal static JObject ParseObject(string json)
        {
            // With DateParseHandling.None, date-like strings stay JTokenType.String, so Str
            // returns the server's exact text instead of a reformatted DateTime.
            using (var r = new JsonTextReader(new System.IO.StringReader(json)) { DateParseHandling = DateParseHandling.None })
                return JObject.Load(r);
        }

        /// <summary>
        /// Uses the same no-date-conversion rule as ParseObject, with invariant-culture settings.
        /// </summary>
        internal static T Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json, RawSettings);

        private static readonly JsonSerializerSettings RawSettings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None,
            Culture = CultureInfo.InvariantCulture,
        };

        /// <summary>
        /// The first listed name whose value converts wins. A string that neither parses as a long
        /// nor names an ArkPosType falls through to the next name, and the result is 0 when nothing
        /// matches.
        /// </summary>
        internal static long Long(JToken o, params string[] names)
        {
            foreach (string n in names)
            {
                JToken t = o?[n];
                if (t == null || t.Type == JTokenType.Null) continue;
                if (t.Type == JTokenType.Integer) return t.Value<long>();
                // Math.Round defaults to banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4.
                if (t.Type == JTokenType.Float) return (long)Math.Round(t.Value<double>());
                if (ArkFormat.TryParseLong(t.ToString(), out long v)) return v;
                // An ArkPosType member name such as "buy" is accepted in any case and maps to its
                // enum number.
                if (t.Type == JTokenType.String && Enum.TryParse(t.ToString(), ignoreCase: true, out ArkPosType pos)) return (int)pos;
            }
            return 0;
        }

        /// <summary>
        /// Numeric tokens are read directly as decimal, with a second attempt through double if
        /// that conversion throws. Strings are parsed as invariant floats, so "1e-3" gives 0.001
        /// but "1,5" is skipped. The result is 0 when no name yields a value.
        /// </summary>
        internal static decimal Dec(JToken o, params string[] names)
        {
            foreach (string n in names)
            {
                JToken t = o?[n];
                if (t == null || t.Type == JTokenType.Null) continue;
                if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)
                {
                    try { return t.Value<decimal>(); }
                    catch { return (decimal)t.Value<double>(); }
                }
                if (decimal.TryParse(t.ToString(), System.Globalization.NumberStyles.Float,
                                     CultureInfo.InvariantCulture, out decimal d)) return d;
            }
            return 0;
        }

        /// <summary>
        /// The first present, non-null token wins, even an empty string. An object or array token
        /// comes back as its JSON text.
        /// </summary>
        internal static string Str(JToken o, params string[] names)
        {
            foreach (string n in names)
            {
                JToken t = o?[n];
                if (t != null && t.Type != JTokenType.Null)
                    return t.ToString();
            }
            return null;
        }
    }

    // ---- per-currency policy (spread, margins) ---------------------------------------------

    /// <summary>
    /// One ARK currency inside a policy: spread, spread balance and type, and the required and
    /// holding margins with their types.
    /// </summary>
    internal sealed class ArkPolicyCurrency
    {
        internal long CurrencyId { get; init; }
        internal int Spread { get; init; }
        internal int SpreadBalance { get; init; }
        internal ArkSpreadType SpreadType { get; init; }
        internal decimal RequiredMargin { get; init; }
        internal decimal SellRequiredMargin { get; init; }
        internal ArkMarginType RequiredMarginType { get; init; }
        internal ArkMarginType SellRequiredMarginType { get; init; }
        internal decimal HoldingMargin { get; init; }
        internal decimal SellHoldingMargin { get; init; }
        internal ArkMarginType HoldingMarginType { get; init; }
        internal ArkMarginType SellHoldingMarginType { get; init; }

        /// <summary>Equal spread value, spread balance and spread type.</summary>
        internal bool SameSpread(ArkPolicyCurrency o)
            => o != null && o.Spread == Spread && o.SpreadBalance == SpreadBalance && o.SpreadType == SpreadType;

        /// <summary>
        /// Missing fields read as 0 here, so every enum cast then yields its zero value.
        /// </summary>
        internal static ArkPolicyCurrency Parse(JToken j) => new()
        {
            CurrencyId = ArkJson.Long(j, "currencyId"),
            Spread = (int)ArkJson.Long(j, "spread"),
            SpreadBalance = (int)ArkJson.Long(j, "spreadBalance"),
            SpreadType = (ArkSpreadType)(int)ArkJson.Long(j, "spreadTypeId"),
            RequiredMargin = ArkJson.Dec(j, "requiredMargin"),
            SellRequiredMargin = ArkJson.Dec(j, "sellRequiredMargin"),
            RequiredMarginType = (ArkMarginType)(int)ArkJson.Long(j, "requiredMarginTypeId"),
            SellRequiredMarginType = (ArkMarginType)(int)ArkJson.Long(j, "sellRequiredMarginType"),
            // A holding margin that is NaN, unparseable or negative maps to -1.
            HoldingMargin = NaToMinusOne(j?["buyHoldingMargin"]),
            SellHoldingMargin = NaToMinusOne(j?["sellHoldingMargin"]),
            HoldingMarginType = (ArkMarginType)(int)ArkJson.Long(j, "buyHoldingMarginType"),
            SellHoldingMarginType = (ArkMarginType)(int)ArkJson.Long(j, "sellHoldingMarginType"),
        };

        /// <summary>
        /// A missing or null holding margin gives 0, not -1. A NaN or infinite number becomes "NaN"
        /// or "Infinity", fails the decimal parse, and gives -1. So do -0.5 and "abc", while 2.5
        /// stays 2.5, round-tripped through double.
        /// </summary>
        private static decimal NaToMinusOne(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null)
                return 0;
            string s = t.Type == JTokenType.Float || t.Type == JTokenType.Integer
                ? Convert.ToString(t.Value<double>(), CultureInfo.InvariantCulture)   // NaN -> "NaN"
                : t.ToString();
            return decimal.TryParse(s, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out decimal d)
                ? (d < 0 ? -1 : (decimal)(double)d)
                : -1m;   // unparseable -> -1
        }
    }

    /// <summary>
    /// A whole currency policy: the per-currency rows keyed by currency id.
    /// </summary>
    internal sealed class ArkCurrencyPolicy
    {
        /// <summary>
        /// Rows keyed by currency id.
        /// </summary>
        private readonly Dictionary<long, ArkPolicyCurrency> _props;

        internal ArkCurrencyPolicy(long policyId, IEnumerable<ArkPolicyCurrency> rows)
        {
            PolicyId = policyId;
            _props = new Dictionary<long, ArkPolicyCurrency>();
            // On duplicate currency ids the last row wins, and null rows give an empty policy.
            foreach (ArkPolicyCurrency r in rows ?? Array.Empty<ArkPolicyCurrency>())
                _props[r.CurrencyId] = r;
        }

        internal long PolicyId { get; }
        internal IReadOnlyDictionary<long, ArkPolicyCurrency> Props => _props;

        /// <summary>The details shape: an array of rows, or an object carrying getCurrencyPolicyDetailDTOList.
        /// symbolExists rejects ids the available-symbols set doesn't know.</summary>
        internal static ArkCurrencyPolicy FromDetails(long policyId, JToken data, Func<long, bool> symbolExists)
        {
            // Any other shape, including null, yields a policy with no rows.
            IEnumerable<JToken> rows = data switch
            {
                JArray arr => arr,
                JObject o when o["getCurrencyPolicyDetailDTOList"] is JArray list => list,
                _ => Array.Empty<JToken>(),
            };
            // Non-object entries are dropped before parsing. A null symbolExists keeps every row.
            return new ArkCurrencyPolicy(policyId,
                rows.Where(r => r is JObject)
                    .Select(ArkPolicyCurrency.Parse)
                    .Where(r => symbolExists == null || symbolExists(r.CurrencyId)));
        }

        /// <summary>The update shape: { getCurrencyPolicyDetailDTOList: [...] }, applied to a
        /// copy; only currencies already known are replaced. spreadChanged reports the ids whose
        /// spread moved.</summary>
        internal ArkCurrencyPolicy WithUpdate(JToken policyData, out List<long> spreadChanged)
        {
            // spreadChanged is always a new list, empty when the payload has no row list.
            spreadChanged = new List<long>();
            // The merge works on a copy, so this policy stays unchanged and callers hold the
            // returned instance.
            var merged = new Dictionary<long, ArkPolicyCurrency>(_props);
            if (policyData?["getCurrencyPolicyDetailDTOList"] is JArray rows)
            {
                foreach (ArkPolicyCurrency r in rows.OfType<JObject>().Select(ArkPolicyCurrency.Parse))
                {
                    // Ids not already in the policy are ignored, so an update never adds
                    // currencies.
                    if (merged.TryGetValue(r.CurrencyId, out ArkPolicyCurrency old))
                    {
                        // Only spread, balance or type differences are reported. A row whose
                        // margins alone changed is still replaced, without a report. For example,
                        // if currency 7 goes from spread 3 to 5, 7 is listed, while a row with the
                        // same spread and a new margin is swapped in silently.
                        if (!old.SameSpread(r))
                            spreadChanged.Add(r.CurrencyId);
                        merged[r.CurrencyId] = r;
                    }
                }
            }
            return new ArkCurrencyPolicy(PolicyId, merged.Values);
        }
    }

    // ---- generic policy (hedge calculation, GMT offset) -------------------------------------

    /// <summary>
    /// The user's generic policy: the hedge calculation type and the GMT offset.
    /// </summary>
    internal sealed class ArkGenericPolicy
    {
        internal long PolicyId { get; init; }
        /// <summary>
        /// This default applies to instances built without Parse. Parse sets the field explicitly
        /// on every path.
        /// </summary>
        internal ArkHedgeCalculation HedgeCalculation { get; init; } = ArkHedgeCalculation.ComputeBothHedgePositions;
        internal string GmtOffset { get; init; }

        /// <summary>A missing hedgeCalculationTypeId means ComputeBothHedgePositions.</summary>
        internal static ArkGenericPolicy Parse(long policyId, JToken data) => new()
        {
            PolicyId = policyId,
            HedgeCalculation = data?["hedgeCalculationTypeId"] == null
                ? ArkHedgeCalculation.ComputeBothHedgePositions
                : (ArkHedgeCalculation)(int)ArkJson.Long(data, "hedgeCalculationTypeId"),
            GmtOffset = ArkJson.Str(data, "gmtOffset"),
        };
    }

    // ---- public settings (the user's feature flags) ------------------------------------------

    internal static class ArkSpaceStation
    {
        // Setting keys, matched case-insensitively.
        internal const string RefScriptFromPnL = "refscriptfrompnl";
        /// <summary>
        /// The keys are stored in lower case, but GetBool compares case-insensitively, so
        /// "CalculateHoldingMarginLive" also matches.
        /// </summary>
        internal const string CalculateHoldingMarginLive = "calculateholdingmarginlive";
        internal const string AmountScaleValue = "amountscalevalue";

        /// <summary>publicSettings is a JArray of {key,value,...}; a flag is "true" or a non-zero number.</summary>
        internal static bool GetBool(JToken publicSettings, string key)
        {
            // Anything that is not an array means every flag reads false.
            if (!(publicSettings is JArray arr))
                return false;
            foreach (JToken row in arr)
            {
                // The first row with a matching key decides the flag, and later duplicates are
                // never read.
                if (!string.Equals(ArkJson.Str(row, "key"), key, StringComparison.OrdinalIgnoreCase))
                    continue;
                string raw = ArkJson.Str(row, "value");
                // "True" or "false" in any case is parsed as a boolean. Otherwise a number counts,
                // so "1" is true and "0" is false. A value that parses as neither, or a missing
                // one, is false.
                if (bool.TryParse(raw, out bool b)) return b;
                return ArkFormat.TryParseDouble(raw, out double d) && d != 0;
            }
            return false;
        }
    }
}
