using Newtonsoft.Json.Linq;

namespace MELRORO.Ark;

/// <summary>
/// Account state kept per key as the raw JSON payload, so consumers read the
/// server's own field names.
/// </summary>
internal sealed class ArkAccountState
{
    /// <summary>
    /// These values are the JSON keys under which the server payloads are stored, not display
    /// names.
    /// </summary>
    internal const string PublicSettings = "publicSettings";
    internal const string Users = "user";
    internal const string Currencies = "currency";
    internal const string Branches = "branch";
    internal const string Banks = "bank";
    internal const string ClientGenericPolicy = "clientGenericPolicy";
    internal const string ClientCurrencyPolicies = "clientCurrencyPolicies";
    internal const string ClientCurrencyPolicyDetails = "clientCurrencyPolicyDetails";
    internal const string AmountUnits = "amountUnit";
    internal const string Mails = "email";
    internal const string Financials = "userFinancials";
    internal const string OpenPositions = "openPositions";
    internal const string EntryOrders = "entryOrders";
    internal const string SltpOrders = "sltpOrders";
    internal const string PendingOrders = "pendingOrders";
    internal const string PriceAlerts = "priceAlerts";
    internal const string FrequentAlerts = "frequentAlerts";

    /// <summary>
    /// A concurrent dictionary lets session and consumer threads call Set and Get without a lock.
    /// Set replaces any earlier payload for the same key.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, JToken>
        _data = new();

    internal void Set(string key, JToken data) => _data[key] = data;
    /// <summary>
    /// A key that was never set yields null, not an exception.
    /// </summary>
    internal JToken? Get(string key) => _data.TryGetValue(key, out var v) ? v : null;
    /// <summary>
    /// Keys is a snapshot array, so callers can iterate it while other threads add keys.
    /// </summary>
    internal IReadOnlyCollection<string> Keys => _data.Keys.ToArray();
}

/// <summary>
/// The logged-in user selected from the account state, with the policies that apply to it.
/// </summary>
internal sealed class ArkAccountSelection
{
    /// <summary>
    /// UserId is kept apart from User, so a selection states which id it was made for.
    /// </summary>
    internal long UserId { get; init; }
    internal ArkUserInfo User { get; init; }
    internal ArkCurrencyPolicy CurrencyPolicy { get; init; }
    internal ArkGenericPolicy GenericPolicy { get; init; }
    internal bool RefScriptFromPnL { get; init; }
    internal bool CalculateHoldingMarginLive { get; init; }
}
