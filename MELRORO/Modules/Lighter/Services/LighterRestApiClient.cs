using System.Text.Json;
using MELRORO.Modules.Lighter.Models;
using static MELRORO.Modules.Lighter.Models.LighterModels;

namespace MELRORO.Modules.Lighter.Services;

public class LighterRestApiClient : ILighterRestApiClient
{
    public Action<LogEventArgs>? OnLog { get; set; }
    /// <summary>
    /// One static client is shared by every instance, so all instances use the same connection pool
    /// and the JSON Accept header set in CreateHttpClient.
    /// </summary>
    private static readonly HttpClient _httpClient = CreateHttpClient();
    private Dictionary<string, OrderBookInfo>? _orderBookDictionary;
    private readonly string _transactionEndpoint;

    private bool _initialized;
    private readonly string _baseUrl;

    private static HttpClient CreateHttpClient()
    {
        return new HttpClient
        {
            DefaultRequestHeaders =
            {
                Accept =
                {
                    new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json")
                }
            }
        };
    }

    public LighterRestApiClient(string url)
    {
        _baseUrl = "https://" + url;
    }

    public async Task<int> GetNextNonce(long accountIndex, int apiKeyIndex)
    {
        var url = _baseUrl + LighterApiConstants.NextNonceRestApi(accountIndex, apiKeyIndex);
        using var response = await _httpClient.GetAsync(url);
        // A non-2xx status throws HttpRequestException before the body is read, so
        // LighterNonceException only covers bodies that arrive.
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync();
        // A JSON null body deserializes to null and is reported with code -1, since there is no
        // server code to pass on.
        var nonceResponse = await JsonSerializer.DeserializeAsync<NonceResponse>(stream) ??
                      throw new LighterNonceException("Nonce response was null.", -1);

        // The body carries its own status code, so a transport success whose Code is not 200 is
        // still a failure, and that code goes into the exception.
        if (nonceResponse.Code != 200)
            throw new LighterNonceException("Unexpected error during fetching Nonce Value",nonceResponse.Code);

        return nonceResponse.Nonce;
    }


    public async Task<IReadOnlyList<OrderBookInfo>> GetOrderBooksAsync()
    {
        var url = _baseUrl + "/api/v1/orderBooks";
        using var response = await _httpClient.GetAsync(url);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync();
        // A missing or null orderBooks property is treated the same as a null body.
        var symbols = await JsonSerializer.DeserializeAsync<OrderBooksResponse>(stream);
        if (symbols?.OrderBooks == null)
            throw new LighterSymbolException("OrderBooks response was null.");

        return symbols.OrderBooks;
    }
    
    public async Task<LighterTradeResponse> OpenTrade(string txType, string txInfo)
    {
        try
        {
            var url = _baseUrl + "/api/v1/sendTx";
            using var form = new MultipartFormDataContent();
            // tx_type and tx_info are passed through unchanged as form fields, so the caller must
            // supply an already-built transaction.
            form.Add(new StringContent(txType), "tx_type");
            form.Add(new StringContent(txInfo), "tx_info");
            form.Add(new StringContent("false"), "price_protection");

            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = form
            };
            request.Headers.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            using var response = await _httpClient.SendAsync(request);
            // The body is read before the status check so it can be logged and put into the error
            // text on both the HTTP and the API failure paths.
            var responseBody = await response.Content.ReadAsStringAsync();
            
            OnLog?.Invoke(new LogEventArgs($"Trade message: {responseBody}", LogLevel.Info));
            
            if (!response.IsSuccessStatusCode)
            {
                // For example, a 400 Bad Request with a non-empty body gives "HTTP 400 Bad
                // Request. Response: " followed by the body.
                var statusMessage = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
                if (!string.IsNullOrWhiteSpace(responseBody))
                    statusMessage += $". Response: {responseBody}";

                OnLog?.Invoke(new LogEventArgs($"Trade error: {statusMessage}", LogLevel.Error));
                throw new LighterTradeException($"Open trade failed: {statusMessage}");
            }

            var tradeResponse = JsonSerializer.Deserialize<LighterTradeResponse>(responseBody);
            if (tradeResponse == null)
                throw new LighterTradeException($"Trade response is null. Response: {responseBody}");

            if (tradeResponse.Code != 200)
            {
                // When the API gives no message, the raw body is included instead, so the
                // rejection can still be diagnosed.
                var errorDetail = string.IsNullOrWhiteSpace(tradeResponse.Message)
                    ? $"Code {tradeResponse.Code}. Response: {responseBody}"
                    : $"Code {tradeResponse.Code}: {tradeResponse.Message}";
                OnLog?.Invoke(new LogEventArgs($"Trade API error: {errorDetail}", LogLevel.Error));
                throw new LighterTradeException($"Lighter rejected order: {errorDetail}");
            }

            return tradeResponse;
        }
        catch (LighterTradeException)
        {
            // Exceptions thrown above pass through as they are, so the broader handlers below do
            // not wrap them a second time.
            throw;
        }
        catch (HttpRequestException ex)
        {
            var msg = $"HTTP error while opening trade: {ex.Message}";
            OnLog?.Invoke(new LogEventArgs($"Trade error: {msg}", LogLevel.Error));
            throw new LighterTradeException(msg, ex);
        }
        catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
        {
            // Only cancellations whose inner exception is a TimeoutException, that is client
            // timeouts, are converted; any other cancellation propagates unchanged.
            var msg = "Open trade request timed out.";
            OnLog?.Invoke(new LogEventArgs($"Trade error: {msg}", LogLevel.Error));
            throw new LighterTradeException(msg, ex);
        }
        catch (JsonException ex)
        {
            var msg = $"Invalid JSON while opening trade: {ex.Message}";
            OnLog?.Invoke(new LogEventArgs($"Trade error: {msg}", LogLevel.Error));
            throw new LighterTradeException(msg, ex);
        }
    }

    public async Task<IReadOnlyCollection<LighterPosition>> GetActivePositions(long accountIndex)
    {
        var uri = _baseUrl + LighterApiConstants.GetAccountInfoRestApi(accountIndex);
        using var response = await _httpClient.GetAsync(uri);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync();
        var accountInfoResponse = await JsonSerializer.DeserializeAsync<LighterAccountResponse>(stream);

        if (accountInfoResponse?.Accounts == null)
            throw new LighterSymbolException("AcccountInfo response was null.");

        // Prefers the account whose AccountIndex matches and otherwise falls back to the first
        // account returned; an empty list gives no account.
        var account = accountInfoResponse.Accounts
                          .FirstOrDefault(a => a.AccountIndex == accountIndex)
                      ?? accountInfoResponse.Accounts.FirstOrDefault();
        // A missing account and a null Positions both yield an empty collection rather than null.
        return account?.Positions ?? [];
    }    
    
    public async Task<IReadOnlyList<LighterTrade>> GetTradeHistory(long accountIndex, string authToken, int limit = 100)
    {
        // Lighter API max limit is 100
        if (limit > 100)
            throw new LighterTradeException("Max trade query limit is 100");
        
        // Limits of zero or below pass the check above and are sent to the server as given.
        var uri = _baseUrl + LighterApiConstants.TradeHistoryRestApi(accountIndex, limit);

        var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Accept.Add(
            new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        // TryAddWithoutValidation sends the token exactly as given, without the header parser
        // checking its format.
        request.Headers.TryAddWithoutValidation("authorization", authToken);

        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync();
        var tradesResponse = await JsonSerializer.DeserializeAsync<LighterTradesResponse>(stream);

        // A missing trades property is reported as LighterSymbolException, the same as the other
        // null-body cases.
        if (tradesResponse?.Trades == null)
            throw new LighterSymbolException("Lighter trades response was null.");

        return tradesResponse.Trades;
    }
}
