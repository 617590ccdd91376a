/*
 * Contract for a trading client that reports logs and quotes through settable callbacks, loads
 * symbols, subscribes and unsubscribes by symbol key, connects and disconnects, and opens and
 * closes trades. OnQuote passes a symbol string and two doubles. Each trade call returns an
 * execution price together with a LighterTradeResponse, and OpenTrade also returns an order id.
 */
using MELRORO.Modules.Lighter.Models;

namespace MELRORO.Modules.Lighter.Services;

public interface IExternalApiClient
{
    Action<LogEventArgs>? OnLog { get; set; }

    Action<string, double, double>? OnQuote { get; set; }

    // ---------------------------------------------------------
    // Connection State
    // ---------------------------------------------------------

    bool IsClientConnected();

    Task Subscribe(string symbolKey);

    Task Unsubscribe(string symbolKey);

    Task<IReadOnlyList<TCSymbolInfo>> LoadSymbols ();

    // ---------------------------------------------------------
    // Lifecycle
    // ---------------------------------------------------------
    Task ConnectAsync();

    Task DisconnectAsync();

    // ---------------------------------------------------------
    // Trading
    // ---------------------------------------------------------
    Task<(long orderId, double executionPrice, LighterTradeResponse result)>
        OpenTrade(
            string symbol,
            double lotSize,
            double price,
            TCTradeDirection direction);

    /// <summary>
    /// Takes the order id as a string, although OpenTrade returns it as a long, so callers convert
    /// it between the two calls.
    /// </summary>
    Task<(double executionPrice, LighterTradeResponse result)>
        CloseTrade(
            string symbol,
            string orderId,
            double lotSize,
            double price,
            TCTradeDirection direction);

    // ---------------------------------------------------------
    // Positions / History
    // ---------------------------------------------------------
    Task<IEnumerable<TCTrade>>
        GetOpenTrades();

    Task<IEnumerable<TCTradeHistory>>
        LoadTradeHistory();
}
