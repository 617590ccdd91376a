/*
 * Builds the request paths and WebSocket subscription messages for a trading API. It fills
 * string.Format templates with account indexes, API key indexes, limits, symbol keys and auth
 * tokens. Public constants hold fixed REST paths, URL scheme prefixes, the stream path and bare
 * channel names. The private templates are reached only through the static builder methods. The
 * REST paths are relative and need a scheme and host added by the caller, except the explorer
 * template, which is already absolute. Nothing here keeps state.
 */
using MELRORO.Modules.Lighter.Models;
using static MELRORO.Modules.Lighter.Models.LighterModels;




namespace MELRORO.Modules.Lighter.Models
{
    public static class LighterApiConstants
{
    public const string TransactionRestApi = "/api/v1/sendTx";
    public const string OrderBookRestApi = "/api/v1/orderBooks";
    public const string AccountRestApi = "/api/v1/account";
    /// <summary>
    /// {0} is the account index and {1} the row limit; the server is asked to sort by trade_id.
    /// </summary>
    private const string TradeHistoryTemplate = "/api/v1/trades?account_index={0}&sort_by=trade_id&limit={1}";
    /// <summary>
    /// {0} is the account index and {1} the API key index, so each key of one account gets its own
    /// nonce sequence.
    /// </summary>
    private const string NextNonceTemplate = "/api/v1/nextNonce?account_index={0}&api_key_index={1}";
    private const string GetAccountInfoTemplate = "/api/v1/account?by=index&value={0}";
    /// <summary>
    /// An absolute URL, unlike the other REST paths, so it must not get a host prepended.
    /// </summary>
    private const string ExplorerPositionsTemplate = "https://explorer.elliot.ai/api/accounts/{0}/positions";
    /// <summary>
    /// Doubled braces are string.Format escapes for literal { and }, so the result is a JSON
    /// object. For example, account 5 with token t gives
    /// {"type":"subscribe","channel":"account_tx/5", "auth":"t"}. The token is inserted as-is, so
    /// it must not contain characters that need JSON escaping.
    /// </summary>
    private const string SubscribeAccountActiveTradesTemplate = "{{\"type\":\"subscribe\",\"channel\":\"account_tx/{0}\", \"auth\":\"{1}\"}}";
    private const string SubscribeAccountAllOrdersTemplate = "{{\"type\":\"subscribe\",\"channel\":\"account_all_orders/{0}\", \"auth\":\"{1}\"}}";
    private const string SubscribeAccountPositionsFeTemplate = "{{\"type\":\"subscribe\",\"channel\":\"account_all_positions_fe/{0}\", \"auth\":\"{1}\"}}";
    private const string SubscribeAccountTradesTemplate = "{{\"type\":\"subscribe\",\"channel\":\"account_all_trades/{0}\", \"auth\":\"{1}\"}}";
    private const string SubscribeAccountAllAssetsTemplate = "{{\"type\":\"subscribe\",\"channel\":\"account_all_assets/{0}\", \"auth\":\"{1}\"}}";
    private const string SubscribeAccountNotificationsTemplate = "{{\"type\":\"subscribe\",\"channel\":\"notification/{0}\", \"auth\":\"{1}\"}}";
    /// <summary>
    /// Same shape as the account templates above, for the user_stats channel.
    /// </summary>
    private const string SubscribeUsersStats = "{{\"type\":\"subscribe\",\"channel\":\"user_stats/{0}\", \"auth\":\"{1}\"}}";
    
    /// <summary>
    /// Order book channels carry no auth field, unlike the account channels.
    /// </summary>
    private const string SubscribeSymbolWsTemplate = "{{\"type\":\"subscribe\",\"channel\":\"order_book/{0}\"}}";
    /// <summary>
    /// Names the same channel string as the subscribe message, so pass the same symbol key to undo
    /// a subscription.
    /// </summary>
    private const string UnsubscribeSymbolWsTemplate = "{{\"type\":\"unsubscribe\",\"channel\":\"order_book/{0}\"}}";
    
    public const string StreamEndpoint = "/stream";

    public const string HttpPrefix = "https://";
    public const string WssPrefix = "wss://";

    /// <summary>
    /// These are channel names without the /{index} suffix that the subscribe templates append.
    /// </summary>
    public const string WsOrderBookUpdateMsg = "update/order_book";
    public const string WsAccountTxMsg = "account_tx";
    public const string WsAccountAllOrdersMsg = "account_all_orders";
    public const string WsAccountAllTradesMsg = "account_all_trades";
    public const string WsAccountAllPositionsFeMsg = "account_all_positions_fe";

    public const string PingMsg = "ping";

    /// <summary>
    /// NextNonceRestApi(12, 3) gives "/api/v1/nextNonce?account_index=12&amp;api_key_index=3".
    /// </summary>
    public static string NextNonceRestApi(long accountIndex, int apiKeyIndex)
        => string.Format(NextNonceTemplate, accountIndex, apiKeyIndex);

    public static string GetAccountInfoRestApi(long accountIndex)
        => string.Format(GetAccountInfoTemplate, accountIndex);

    /// <summary>
    /// The limit is inserted unchecked; any range rule is left to the server.
    /// </summary>
    public static string TradeHistoryRestApi(long accountIndex, int limit)
        => string.Format(TradeHistoryTemplate, accountIndex, limit);

    public static string ExplorerPositionRestApi(long accountIndex)
        => string.Format(ExplorerPositionsTemplate, accountIndex);
    
    /// <summary>
    /// The symbol key is formatted as-is, so "0" gives channel order_book/0.
    /// </summary>
    public static string SubscribeSymbolsWs(string symbolKey)
        => string.Format(SubscribeSymbolWsTemplate, symbolKey);
    public static string UnSubscribeSymbolsWs(string symbolKey)
        => string.Format(UnsubscribeSymbolWsTemplate, symbolKey);

    public static string SubscribeAccountActiveTradesWs(long accountIndex, string authToken)
        => string.Format(SubscribeAccountActiveTradesTemplate, accountIndex, authToken);

    public static string SubscribeAccountAllOrdersWs(long accountIndex, string authToken)
        => string.Format(SubscribeAccountAllOrdersTemplate, accountIndex, authToken);

    public static string SubscribeAccountPositionsFeWs(long accountIndex, string authToken)
        => string.Format(SubscribeAccountPositionsFeTemplate, accountIndex, authToken);

    public static string SubscribeAccountTradesWs(long accountIndex, string authToken)
        => string.Format(SubscribeAccountTradesTemplate, accountIndex, authToken);

    public static string SubscribeAccountAllAssetsWs(long accountIndex, string authToken)
        => string.Format(SubscribeAccountAllAssetsTemplate, accountIndex, authToken);

    public static string SubscribeAccountNotificationsWs(long accountIndex, string authToken)
        => string.Format(SubscribeAccountNotificationsTemplate, accountIndex, authToken);
    public static string SubscribeUsersStatsWs(long accountIndex, string authToken)
        => string.Format(SubscribeUsersStats, accountIndex, authToken);
}


}
