using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using MELRORO.Modules.Lighter.Models;
using static MELRORO.Modules.Lighter.Models.LighterModels;

namespace MELRORO.Modules.Lighter.Services;

public class LighterWebsocketClient : ILighterWebsocketClient
{
    public Action<LogEventArgs>? OnLog { get; set; }
    public Action<string, double, double>? OnQuote { get; set; }
    public Action<IReadOnlyList<LighterPosition>>? OnDownloadedPositions { get; set; }
    public Action<long, double> OnFill { get; set; } // fill(clientOrderId, price) – from account_all_trades

    private SemaphoreSlim _msgSemaphore = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Keyed by the symbol cut from the channel name; it is only touched from the receive loop
    /// through ProcessMd.
    /// </summary>
    private readonly Dictionary<string, OrderBookState> _orderBooks = new();
    private ClientWebSocket? _lighterWsApi;
    private CancellationTokenSource? _messageHandlerCts;
    private CancellationTokenSource? _heartbeatCts;
    private string _url;
    private Dictionary<string, string>? reversedSymbolMap;

    // Parsing: extract symbol from "order_book:SYMBOL"
    private const string ChannelPrefix = "order_book:";

    public LighterWebsocketClient(string url)
    {
        _url = url;
    }

    public async Task ConnectAsync()
    {
        _lighterWsApi = new ClientWebSocket();
        // Zero turns off the built-in keep-alive, so liveness depends on the JSON ping loop
        // started below.
        _lighterWsApi.Options.KeepAliveInterval = TimeSpan.Zero;

        _messageHandlerCts = new CancellationTokenSource();
        _heartbeatCts = new CancellationTokenSource();
        // The message-handler token also cancels the connect attempt itself.
        await _lighterWsApi.ConnectAsync(new Uri($"wss://{_url}/stream"), _messageHandlerCts.Token);
        // The receive loop is started without awaiting it, and it runs until its token is
        // cancelled, the server closes or an error ends it.
        ReceiveMessagesAsync();
        _ = Task.Run(() => StartHeartbeatAsync(_heartbeatCts.Token));
    }

    public async Task DisconnectAsync()
    {
        try
        {
            // Closing uses the message-handler token while it is still live; both tokens are
            // cancelled only afterwards, in the finally block.
            await _lighterWsApi.CloseAsync(WebSocketCloseStatus.NormalClosure, null, _messageHandlerCts.Token);
        }
        finally
        {
            _lighterWsApi.Dispose();

            await _messageHandlerCts.CancelAsync();
            await _heartbeatCts.CancelAsync();

            _messageHandlerCts.Dispose();
            _heartbeatCts.Dispose();
        }
    }

    private async Task ReceiveMessagesAsync()
    {
        // Each ReceiveAsync fills at most 8192 bytes, so longer messages arrive in several chunks
        // that are appended to messageBytes until EndOfMessage.
        byte[] buffer = new byte[8192];
        ArraySegment<byte> segment = new ArraySegment<byte>(buffer);
        try
        {
            while (!_messageHandlerCts.IsCancellationRequested)
            {
                using var messageBytes = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _lighterWsApi.ReceiveAsync(segment, _messageHandlerCts.Token);
                    // A close frame leaves the inner loop without writing data, and the check
                    // below answers it with a close and ends the loop.
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    messageBytes.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await _lighterWsApi.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing",
                        _messageHandlerCts.Token);
                    return;
                }

                // Frames are collected until the end of the message, so a message that spans
                // several frames is decoded as a whole.
                string receiveMessage = Encoding.UTF8.GetString(messageBytes.GetBuffer(), 0, (int)messageBytes.Length);


                try
                {
                    // Checks run in order and the first substring match wins, so an order-book
                    // update is handled as market data even if its text contains "ping";
                    // reordering the branches changes the routing.
                    if (receiveMessage.Contains("update/order_book"))
                        ProcessMd(receiveMessage);
                    else if (receiveMessage.Contains("ping"))
                        await SendAsync(_pongMsg, _messageHandlerCts.Token);
                    else if (receiveMessage.Contains("account_tx"))
                        OnLog?.Invoke(new LogEventArgs(receiveMessage, LogLevel.Debug));
                    else if (receiveMessage.Contains("account_all_orders"))
                        OnLog?.Invoke(new LogEventArgs(receiveMessage, LogLevel.Debug));
                    else if (receiveMessage.Contains("account_all_trades"))
                        ProcessAccountAllTrades(receiveMessage);
                    else if (receiveMessage.Contains("account_all_positions_fe"))
                        OnLog?.Invoke(new LogEventArgs(receiveMessage, LogLevel.Debug));
                    else if (receiveMessage.Contains(ChannelPrefix))
                        OnLog?.Invoke(new LogEventArgs(receiveMessage, LogLevel.Debug));
                    else
                        OnLog?.Invoke(new LogEventArgs("Unknown message type :" + receiveMessage, LogLevel.Debug));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failure in one message is logged and the loop moves on; cancellation is
                    // excluded so that it reaches the outer handler and stops the loop.
                    OnLog?.Invoke(new LogEventArgs($"Unexpected exception occured: {ex.Message}", LogLevel.Error, ex));
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other error, such as a socket failure, is logged and ends the receive loop.
            OnLog?.Invoke(new LogEventArgs($"Unexpected exception occured: {ex.Message}", LogLevel.Error, ex));
        }
    }

    /// <summary>
    /// Parses the account_all_trades channel update and invokes OnFill(clientOrderId, price) for the
    /// bid and ask client order ids of each trade.
    /// </summary>
    private void ProcessAccountAllTrades(string message)
    {
        // With no subscriber the message is not parsed at all.
        if (OnFill == null)
            return;
        try
        {
            using var doc = JsonDocument.Parse(message);
            var root = doc.RootElement;
            if (!root.TryGetProperty("trades", out var trades))
                return;
            
            // trades is an object whose properties each hold an array of trades; values that are
            // not arrays are skipped.
            foreach (var marketProperty in trades.EnumerateObject())
            {
                if (marketProperty.Value.ValueKind != JsonValueKind.Array)
                    continue;
                foreach (var trade in marketProperty.Value.EnumerateArray())
                {
                    if (!trade.TryGetProperty("price", out var priceElement))
                        continue;
                    var priceStr = priceElement.GetString();
                    // The price arrives as a string and is parsed with the invariant culture, so
                    // "1234.5" reads as 1234.5 on any machine locale; a missing or unparsable
                    // price skips that trade.
                    if (string.IsNullOrEmpty(priceStr) || !double.TryParse(priceStr, System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out var price))
                        continue;

                    // OnFill fires once for each id that is present, so up to twice per trade, and
                    // the subscriber must match the ids against its own orders.
                    if (trade.TryGetProperty("bid_client_id", out var bidElement))
                    {
                        // An id too large for a long throws FormatException, which is swallowed
                        // below and drops the rest of the message; a non-numeric id throws
                        // InvalidOperationException, which the receive loop logs.
                        var bidClientOrderId = bidElement.GetInt64();
                        OnFill(bidClientOrderId, price);
                    }
                    if (trade.TryGetProperty("ask_client_id", out var askElement))
                    {
                        var askClientOrderId = askElement.GetInt64();
                        OnFill(askClientOrderId, price);
                    }
                }
            }
        }
        catch (System.Text.Json.JsonException)
        {
        }
        catch (FormatException)
        {
            // skip unparseable message
        }
    }

    private void ProcessMd(string msg)
    {
        try
        {
            // Parse already returns null for invalid JSON or another channel; the catches below
            // drop what remains.
            var update = Parse(msg);
            if (update == null)
                return;

            ProcessOrderBookUpdate(update.Symbol, update.Asks, update.Bids);
        }
        catch (JsonException)
        {
            // skip malformed message
        }
        catch (FormatException)
        {
            // skip unparseable value
        }
        catch (ArgumentNullException)
        {
            // skip unexpected missing root/fields
        }
    }

    private void ProcessOrderBookUpdate(string symbol,
        IReadOnlyList<OrderBookLevel> asks,
        IReadOnlyList<OrderBookLevel> bids)
    {
        // The first update for a symbol creates its book, and later updates are merged into it by
        // ApplyLevels.
        if (!_orderBooks.TryGetValue(symbol, out var book))
        {
            book = new OrderBookState();
            _orderBooks[symbol] = book;
        }

        book.ApplyLevels(asks, bids);

        // A quote is published only once both sides have a best level, and it is passed as
        // (symbol, bid, ask).
        if (book.BestAsk != null && (book.BestBid != null))
            OnQuote?.Invoke(symbol, book.BestBid!.Value, book.BestAsk!.Value);
    }

    private async Task StartHeartbeatAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // A socket that is not open is logged and retried on the next tick, rather than
                // ending the loop.
                if (_lighterWsApi?.State == WebSocketState.Open)
                {
                    await SendAsync(_pingMsg, token);
                }
                else
                {
                    OnLog?.Invoke(new LogEventArgs("WebSocket is not open, skipping heartbeat.", LogLevel.Error));
                }
            }
            catch (OperationCanceledException)
            {
                // normal exit
            }
            catch (Exception ex)
            {
                OnLog?.Invoke(new LogEventArgs($"Unexpected error: {ex.Message}", LogLevel.Error, ex));
            }

            // The delay sits outside the try, so cancelling the token throws here and ends the
            // heartbeat task.
            await Task.Delay(TimeSpan.FromSeconds(5), token);
        }
    }
    
    /// <summary>
    /// Every send, including pings and pongs, waits on _msgSemaphore so that only one socket send
    /// is in flight, and each payload goes out as one complete text message.
    /// </summary>
    public async Task SendAsync(byte[] payload, CancellationToken ct)
    {
        await _msgSemaphore.WaitAsync(ct);
        try
        {
            await _lighterWsApi.SendAsync(
                new ArraySegment<byte>(payload),
                WebSocketMessageType.Text,
                endOfMessage: true,
                ct);
        }
        finally
        {
            // The lock is released in finally, so a failed send does not block later sends.
            _msgSemaphore.Release();
        }
    }

    public bool IsConnected()
    {
        // Also false before ConnectAsync, while the socket field is still null.
        return _lighterWsApi?.State == WebSocketState.Open;
    }

    /// <summary>
    /// Returns null for channels that do not start with "order_book:"; for "order_book:ETH" the
    /// symbol is "ETH". A missing channel or order_book property makes GetProperty throw
    /// KeyNotFoundException, which is handled by the receive loop's catch.
    /// </summary>
    public static OrderBookUpdateResult? Parse(string json)
    {
        try
        {
            var root = JsonDocument.Parse(json).RootElement;
            var channel = root.GetProperty("channel").GetString();
            if (string.IsNullOrEmpty(channel) || !channel.StartsWith(ChannelPrefix, StringComparison.Ordinal))
                return null;

            var symbol = channel.Substring(ChannelPrefix.Length);
            var orderBook = root.GetProperty("order_book");

            var asks = ParseLevels(orderBook, "asks");
            var bids = ParseLevels(orderBook, "bids");

            return new OrderBookUpdateResult(symbol, asks, bids);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static IReadOnlyList<OrderBookLevel> ParseLevels(JsonElement orderBook, string propertyName)
    {
        // A missing side, or one that is not an array, yields an empty list, so an update that
        // touches one side still applies.
        if (!orderBook.TryGetProperty(propertyName, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return Array.Empty<OrderBookLevel>();

        var levels = new List<OrderBookLevel>();
        foreach (var item in arr.EnumerateArray())
        {
            // Price and size stay as strings, and missing or null fields become empty strings;
            // conversion is left to OrderBookLevel and OrderBookState.
            var priceStr = item.TryGetProperty("price", out var p) ? p.GetString() ?? "" : "";
            var sizeStr = item.TryGetProperty("size", out var s) ? s.GetString() ?? "" : "";
            levels.Add(new OrderBookLevel(priceStr, sizeStr));
        }

        return levels;
    }

    /// <summary>
    /// The message is encoded to UTF-8 once, so each heartbeat and pong is sent without encoding it
    /// again.
    /// </summary>
    private static readonly byte[] _pingMsg =
        "{\"type\":\"ping\"}"u8.ToArray();

    private static readonly byte[] _pongMsg =
        "{\"type\":\"pong\"}"u8.ToArray();
}
