// Stands in for the Lighter exchange (mainnet.zklighter.elliot.ai): REST /api/v1/orderBooks, nextNonce, sendTx
// (acting on the unsigned transaction JSON of the signer stand-in stubs/LighterSigner), account, trades, and the
// websocket /stream with order-book updates, pongs, account trades and the close handshake, over HTTPS and WSS on one
// loopback port. Its self-signed certificate is written as PEM to CertificateFile; a process trusts it with
// SSL_CERT_FILE=<that file>.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Venues;

public sealed class LighterVenue : IVenue
{
    /// <summary>The one account the venue keeps; any API key index of it is served.</summary>
    public const long AccountIndex = 7;
    private const int TxTypeCreateOrder = 14;
    // The other side of every fill.
    private const long MakerAccountIndex = 1;

    /// <summary>The markets: id, symbol, size and price decimals, the price they move around.</summary>
    public static readonly (int Id, string Symbol, int SizeDecimals, int PriceDecimals, double Base)[] Markets =
    {
        (0, "ETH", 4, 2, 3500.00), (1, "BTC", 5, 1, 65000.0), (2, "SOL", 3, 3, 150.000),
    };

    private readonly int _requestedPort;
    private readonly object _gate = new();
    private readonly Dictionary<int, long> _nonces = new();   // API key index -> next nonce of AccountIndex
    private readonly Dictionary<int, (decimal Size, decimal Entry)> _positions = new();   // market index -> signed size
    private readonly List<Dictionary<string, object>> _trades = new();
    private readonly ConcurrentDictionary<Session, byte> _sessions = new();
    private readonly CancellationTokenSource _stopping = new();
    private WebApplication _app;

    public LighterVenue() : this(18450, Path.Combine(Path.GetTempPath(), "lighter-venue.pem")) { }
    public LighterVenue(int port, string certificateFile) => (_requestedPort, CertificateFile) = (port, certificateFile);

    public string Name => $"Lighter exchange (HTTPS+WSS; SSL_CERT_FILE={CertificateFile})";
    public int Port { get; private set; }
    public string CertificateFile { get; }

    public void Start()
    {
        var certificate = SelfSignedCertificate();
        File.WriteAllText(CertificateFile, certificate.ExportCertificatePem());
        _app = WebVenue.Start(_requestedPort, MapRoutes, certificate);
        Port = WebVenue.PortOf(_app);
    }

    private void MapRoutes(WebApplication app)
    {
        app.UseWebSockets();
        app.MapGet("/api/v1/orderBooks", () => Results.Json(new
        {
            code = 200,
            order_books = Markets.Select(m => new
            {
                symbol = m.Symbol, market_id = m.Id, market_type = "perp", status = "active", taker_fee = "0.0000",
                maker_fee = "0.0000", min_base_amount = Format(1, m.SizeDecimals), supported_size_decimals = m.SizeDecimals,
                supported_price_decimals = m.PriceDecimals, supported_quote_decimals = 6,
            }),
        }));
        app.MapGet("/api/v1/nextNonce", (long account_index, int api_key_index) =>
        {
            if (account_index != AccountIndex) return Fail(21100, "account not found");
            lock (_gate) return Results.Json(new { code = 200, nonce = _nonces.GetValueOrDefault(api_key_index) });
        });
        app.MapPost("/api/v1/sendTx", async (HttpRequest request) => SendTx(await request.ReadFormAsync()));
        app.MapGet("/api/v1/account", (string by, long value) =>
        {
            if (by != "index" || value != AccountIndex) return Fail(21100, "account not found");
            lock (_gate)
                return Results.Json(new
                {
                    code = 200, total = 1,
                    accounts = new[] { new { account_index = AccountIndex, positions = _positions.Where(p => p.Value.Size != 0).Select(p => new
                    {
                        market_id = Markets[p.Key].Id, symbol = Markets[p.Key].Symbol, sign = Math.Sign(p.Value.Size),
                        position = Math.Abs(p.Value.Size).ToString(CultureInfo.InvariantCulture),
                        avg_entry_price = p.Value.Entry.ToString(CultureInfo.InvariantCulture),
                    }).ToList() } },
                });
        });
        app.MapGet("/api/v1/trades", (HttpRequest request, long account_index, string sort_by, int limit) =>
        {
            if (!Authorized(request.Headers.Authorization.ToString(), account_index))
                return Results.Json(new { code = 20001, message = "invalid auth" }, statusCode: 401);
            lock (_gate)
                return Results.Json(new { code = 200, trades = Enumerable.Reverse(_trades).Take(Math.Clamp(limit, 1, 100)).ToList() });
        });
        app.Map("/stream", Stream);
    }

    private static X509Certificate2 SelfSignedCertificate()
    {
        var request = new CertificateRequest("CN=Lighter stand-in", ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    private static IResult Fail(int code, string message) => Results.Json(new { code, message });

    // The signer stand-in's token is "deadline:account:apiKey:unsigned".
    private static bool Authorized(string token, long account)
    {
        // The token is only split and compared: a deadline still in the future, the account index
        // and a last part of exactly "unsigned" pass, and no signature is checked. Lighter instead
        // verifies that an auth token was signed with the account's API key.
        var parts = token.Split(':');
        return parts.Length == 4 && long.TryParse(parts[0], out var deadline) && deadline > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
               && parts[1] == account.ToString(CultureInfo.InvariantCulture) && parts[3] == "unsigned";
    }

    /// <summary>The mid price of Markets[index] at a time.</summary>
    private static double Mid(int index, long unixMs) =>
        Markets[index].Base * (1 + 0.002 * Math.Sin(unixMs / 60_000.0 / 7.3 + index) + 0.0003 * Math.Sin(unixMs / 1_700.0));

    /// <summary>Three levels a side, one price step apart around the mid; the best ones are [0].</summary>
    private static (decimal[] Asks, decimal[] Bids) Book(int index)
    {
        var step = (decimal)Math.Pow(10, -Markets[index].PriceDecimals);
        var mid = Math.Round((decimal)Mid(index, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), Markets[index].PriceDecimals);
        return (new[] { mid + step, mid + 2 * step, mid + 3 * step }, new[] { mid - step, mid - 2 * step, mid - 3 * step });
    }

    private static string Format(decimal value, int decimals) => value.ToString("F" + decimals, CultureInfo.InvariantCulture);

    private IResult SendTx(IFormCollection form)
    {
        // Only create-order transactions (type 14) are handled here, and every other type gets
        // code 21501. Lighter's sendTx also takes other transaction types, such as order cancels.
        if (form["tx_type"] != TxTypeCreateOrder.ToString(CultureInfo.InvariantCulture))
            return Fail(21501, $"tx type {form["tx_type"]} is not served here");
        // The transaction JSON is read field by field and no signature on it is verified. Lighter
        // rejects a transaction that the API key did not sign.
        var tx = JsonDocument.Parse(form["tx_info"].ToString()).RootElement;
        int apiKey = tx.GetProperty("ApiKeyIndex").GetInt32();
        long nonce = tx.GetProperty("Nonce").GetInt64();
        int index = Array.FindIndex(Markets, m => m.Id == tx.GetProperty("MarketIndex").GetInt32());
        long baseAmount = tx.GetProperty("BaseAmount").GetInt64();
        if (tx.GetProperty("AccountIndex").GetInt64() != AccountIndex) return Fail(21100, "account not found");
        if (index < 0) return Fail(21600, "invalid market index");
        if (baseAmount <= 0) return Fail(21701, "invalid order base amount");
        var market = Markets[index];
        bool isAsk = tx.GetProperty("IsAsk").GetInt32() == 1;
        long clientOrderIndex = tx.GetProperty("ClientOrderIndex").GetInt64();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(form["tx_info"].ToString()))).ToLowerInvariant();
        Dictionary<string, object> trade = null;
        lock (_gate)
        {
            long expected = _nonces.GetValueOrDefault(apiKey);
            if (nonce != expected) return Fail(21104, $"invalid nonce, expected {expected}");
            _nonces[apiKey] = expected + 1;
            // A market order fills at once at the best price of the other side; reduce-only only shrinks a position.
            var (asks, bids) = Book(index);
            // Every accepted order fills at once at the best level of the other side, against
            // MakerAccountIndex. The order's price and order type are never read. On Lighter, a
            // limit order that does not cross the book rests on it.
            decimal price = isAsk ? bids[0] : asks[0];
            decimal size = baseAmount / (decimal)Math.Pow(10, market.SizeDecimals);
            var (held, entry) = _positions.GetValueOrDefault(index);
            if (tx.GetProperty("ReduceOnly").GetInt32() == 1)
                size = held != 0 && held > 0 == isAsk ? Math.Min(size, Math.Abs(held)) : 0;
            if (size > 0)
            {
                decimal change = isAsk ? -size : size, after = held + change;
                entry = after == 0 ? 0 : held == 0 || Math.Sign(held) == Math.Sign(change)
                    ? (Math.Abs(held) * entry + size * price) / Math.Abs(after)
                    : Math.Sign(after) == Math.Sign(held) ? entry : price;
                _positions[index] = (after, Math.Round(entry, market.PriceDecimals));
                long tradeId = _trades.Count + 1;
                trade = new Dictionary<string, object>
                {
                    ["trade_id"] = tradeId, ["tx_hash"] = hash, ["type"] = "trade", ["market_id"] = market.Id,
                    ["size"] = Format(size, market.SizeDecimals), ["price"] = Format(price, market.PriceDecimals),
                    ["usd_amount"] = Format(size * price, 6), ["ask_id"] = 2 * tradeId, ["bid_id"] = 2 * tradeId + 1,
                    ["ask_client_id"] = isAsk ? clientOrderIndex : 0, ["bid_client_id"] = isAsk ? 0 : clientOrderIndex,
                    ["ask_account_id"] = isAsk ? AccountIndex : MakerAccountIndex, ["bid_account_id"] = isAsk ? MakerAccountIndex : AccountIndex,
                    ["is_maker_ask"] = !isAsk, ["block_height"] = tradeId, ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                };
                _trades.Add(trade);
            }
        }
        if (trade != null)
        {
            var message = JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["channel"] = $"account_all_trades:{AccountIndex}", ["type"] = "update/account_all_trades",
                ["trades"] = new Dictionary<string, object> { [market.Id.ToString(CultureInfo.InvariantCulture)] = new[] { trade } },
            });
            foreach (var session in _sessions.Keys.Where(s => s.TradesAccount == AccountIndex)) _ = session.Send(message);
        }
        return Results.Json(new { code = 200, message = "{\"ratelimit\": \"didn't use volume quota\"}", tx_hash = hash,
            predicted_execution_time_ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 1 });
    }

    private async Task Stream(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var session = new Session(socket);
        _sessions[session] = 0;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(_stopping.Token);
        var ticker = session.Tick(stop.Token);
        var buffer = new byte[4096];
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, stop.Token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return;
                }
                var request = JsonDocument.Parse(buffer.AsMemory(0, result.Count)).RootElement;
                string type = request.GetProperty("type").GetString();
                string channel = request.TryGetProperty("channel", out var c) ? c.GetString() ?? "" : "";
                if (type == "ping")
                    await session.Send("{\"type\":\"pong\"}");
                else if (channel.StartsWith("order_book/") && int.TryParse(channel[11..], out var id)
                         && Array.FindIndex(Markets, m => m.Id == id) is var index and >= 0)
                    session.Watch(index, type == "subscribe");
                else if (type == "subscribe" && channel == $"account_all_trades/{AccountIndex}")
                {
                    if (Authorized(request.TryGetProperty("auth", out var a) ? a.GetString() ?? "" : "", AccountIndex))
                        session.TradesAccount = AccountIndex;
                    else await session.Send("{\"type\":\"error\",\"message\":\"invalid auth\"}");
                }
            }
        }
        catch (Exception e) when (e is OperationCanceledException or WebSocketException) { }
        finally
        {
            stop.Cancel();
            _sessions.TryRemove(session, out _);
            await ticker;
        }
    }

    private sealed class Session(WebSocket socket)
    {
        private readonly SemaphoreSlim _sending = new(1, 1);
        // Watched market index -> the levels the client holds (price text -> side), so each update can remove old ones.
        private readonly ConcurrentDictionary<int, HashSet<string>> _books = new();
        public long? TradesAccount { get; set; }

        public void Watch(int index, bool on)
        {
            if (on) _books.TryAdd(index, new HashSet<string>());
            else _books.TryRemove(index, out _);
        }

        public async Task Send(string message)
        {
            await _sending.WaitAsync();
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (WebSocketException) { }
            finally { _sending.Release(); }
        }

        /// <summary>Every 200 ms, one update a watched book: the new levels, and size 0 for the levels that left.</summary>
        public async Task Tick(CancellationToken stop)
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    foreach (var (index, held) in _books)
                    {
                        var (asks, bids) = Book(index);
                        var market = Markets[index];
                        object Levels(decimal[] prices, bool ask) => prices.Select(p => new { price = Format(p, market.PriceDecimals),
                                size = Format(Random.Shared.Next(1, 100) * 0.1m, market.SizeDecimals) })
                            .Concat(held.Where(h => h[0] == (ask ? 'a' : 'b') && !prices.Any(p => h[1..] == Format(p, market.PriceDecimals)))
                                .Select(h => new { price = h[1..], size = "0" })).ToList();
                        var message = JsonSerializer.Serialize(new
                        {
                            channel = $"order_book:{market.Id}", type = "update/order_book",
                            order_book = new { asks = Levels(asks, true), bids = Levels(bids, false) },
                        });
                        held.Clear();
                        foreach (var p in asks) held.Add("a" + Format(p, market.PriceDecimals));
                        foreach (var p in bids) held.Add("b" + Format(p, market.PriceDecimals));
                        await Send(message);
                    }
                    await Task.Delay(200, stop);
                }
            }
            catch (OperationCanceledException) { }
        }
    }


    public void Dispose()
    {
        _stopping.Cancel();
        _app?.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
