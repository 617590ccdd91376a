using System.Linq;
using Newtonsoft.Json.Linq;

namespace MELRORO.Ark
{
    /// <summary>
    /// The row of the client user data that belongs to the session: its account id, its
    /// currency and generic policy ids, and its trading type.
    /// </summary>
    internal sealed class ArkUserInfo
    {
        internal long UserId { get; init; }
        internal long AccountId { get; init; }
        internal long CurrencyPolicyId { get; init; }
        internal long GenericPolicyId { get; init; }
        internal int TradingType { get; init; }

        internal static ArkUserInfo FromUsers(JToken users, long userId)
        {
            if (!(users is JArray arr))
                return null;
            // The user may be keyed by id or userId; the first matching row is taken.
            JToken row = arr.FirstOrDefault(r => ArkJson.Long(r, "id", "userId") == userId);
            if (row == null)
                return null;
            return new ArkUserInfo
            {
                UserId = userId,
                AccountId = ArkJson.Long(row, "accountId"),
                CurrencyPolicyId = ArkJson.Long(row, "currencyPolicyId", "clientCurrencyPolicyId", "currenciesPolicyId"),
                GenericPolicyId = ArkJson.Long(row, "genericPolicyId"),
                TradingType = (int)ArkJson.Long(row, "tradingType"),
            };
        }
    }
}
