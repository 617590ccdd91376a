/*
 * Contract for request-based calls: a nonce per account and API key index, order-book metadata,
 * submitting a transaction as type and info strings, trade history and active positions.
 */
using MELRORO.Modules.Lighter.Models;

namespace MELRORO.Modules.Lighter.Services;

public interface ILighterRestApiClient
{
    Action<LogEventArgs>? OnLog { get; set; }

    Task<int> GetNextNonce(long accountIndex, int apiKeyIndex);

    Task<IReadOnlyList<LighterModels.OrderBookInfo>> GetOrderBooksAsync();

    Task<LighterTradeResponse> OpenTrade(string txType, string txInfo);

    /// <summary>
    /// limit defaults to 100 when the caller leaves it out.
    /// </summary>
    Task<IReadOnlyList<LighterTrade>> GetTradeHistory(
        long accountIndex,
        string authToken,
        int limit = 100);

    Task<IReadOnlyCollection<LighterPosition>> GetActivePositions(long accountIndex);
}
