// Stands in for an ARK Trader broker: the listener platform's broker list (GET /brokers) and the
// broker's REST gateway (/apigateway/{service}/api/v1/...), with a dealer that fills market orders.
// Prices ("messageQueue") and trade reflections ("clients_reflection_{userId}") go out on the
// broker's Redis: a real redis-server on 127.0.0.1 (6379 by default) is required.
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;

namespace Venues;

public sealed class ArkGatewayVenue : IVenue
{
    public const string Company = "LocalArk";
    public const string SecureCompany = "SecureArk";
    public const string Login = "trader";
    public const string Password = "secret";
    public const long UserId = 1001;
    public const int CurrencyPolicyId = 7;
    public const int GenericPolicyId = 9;
    /// <summary>The currency policy's fixed spread, in points of the last digit.</summary>
    public const int Spread = 20;
    // The same ids as route segments.
    private const string User = "1001", CurrencyPolicy = "7", GenericPolicy = "9";

    // Tradable currencies: id, name, digits, amount unit id, source spread in points.
    private static readonly (int Id, string Name, int Digits, int UnitId, int SourceSpread)[] Symbols =
        { (2, "EURUSD", 5, 1, 4), (3, "XAUUSD", 2, 2, 30) };
    private static readonly Dictionary<int, decimal> Units = new() { [1] = 100000m, [2] = 100m };

    private readonly int _port;
    private readonly string _redisEndpoint;
    private readonly object _gate = new();
    private readonly HashSet<string> _tokens = new();
    private readonly decimal[] _mid = { 1.08500m, 2350.00m };
    private readonly Dictionary<long, JsonObject> _open = new();
    private readonly List<JsonObject> _history = new();
    private decimal _balance = 10000m;
    private long _nextTicket = 5000;
    private WebApplication? _app;
    private ConnectionMultiplexer? _redis;
    private Timer? _pump;

    public ArkGatewayVenue() : this(18600) { }

    public ArkGatewayVenue(int port, string redisEndpoint = "127.0.0.1:6379")
    {
        _port = port;
        _redisEndpoint = redisEndpoint;
    }

    public string Name => "ARK gateway";
    public int Port { get; private set; }

    public void Start()
    {
        try { _redis = ConnectionMultiplexer.Connect(_redisEndpoint); }
        catch (Exception e) { throw new InvalidOperationException($"The ARK gateway stand-in needs Redis at {_redisEndpoint}: {e.Message}", e); }
        _app = WebVenue.Start(_port, MapRoutes);
        Port = WebVenue.PortOf(_app);
        _pump = new Timer(_ => PublishPrices(), null, 0, 250);
    }

    private void MapRoutes(WebApplication app)
    {
        app.MapGet("/brokers", () => Results.Text(Brokers().ToJsonString(), "application/json"));
        app.Map("/apigateway/{service}/api/v1/{**path}", Handle);
    }


    public void Dispose()
    {
        _pump?.Dispose();
        _app?.StopAsync().GetAwaiter().GetResult();
        _redis?.Dispose();
    }

    private JsonArray Brokers() => new(
        Broker(Company, false),
        Broker(SecureCompany, true));

    private JsonObject Broker(string company, bool secure) => new()
    {
        ["CompanyName"] = company, ["IsSecure"] = secure, ["ServerURL"] = $"http://127.0.0.1:{Port}",
        ["RedisURL"] = _redisEndpoint, ["CRedisURL"] = _redisEndpoint, ["RedisPW"] = ""
    };

    private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    private static decimal Point(int digits) => 1m / (decimal)Math.Pow(10, digits);

    private static IResult Reply(JsonNode? data, bool success = true, string message = "OK", int status = 200)
        => Results.Text(new JsonObject { ["success"] = success, ["message"] = message, ["data"] = data }.ToJsonString(),
            "application/json", statusCode: status);

    /// <summary>
    /// The source prices move by a few points and are published as one "messageQueue" array. Publishing
    /// is fire-and-forget: a blocking call on the timer's pool thread would starve the pool.
    /// </summary>
    private void PublishPrices()
    {
        var quotes = new JsonArray();
        lock (_gate)
        {
            for (int i = 0; i < Symbols.Length; i++)
            {
                var s = Symbols[i];
                _mid[i] += Random.Shared.Next(-3, 4) * Point(s.Digits);
                decimal bid = _mid[i] - s.SourceSpread / 2 * Point(s.Digits), ask = bid + s.SourceSpread * Point(s.Digits);
                string Text(decimal v) => Math.Round(v, s.Digits).ToString(CultureInfo.InvariantCulture);
                quotes.Add(new JsonObject
                {
                    ["ID"] = s.Id.ToString(CultureInfo.InvariantCulture), ["Bid"] = Text(bid), ["Ask"] = Text(ask),
                    ["LastPrice"] = Text(bid), ["TickTime"] = Now(), ["FeederName"] = "LocalArkFeed"
                });
            }
        }
        try { _redis!.GetSubscriber().Publish(RedisChannel.Literal("messageQueue"), quotes.ToJsonString(), CommandFlags.FireAndForget); }
        catch (Exception e) { Console.Error.WriteLine("ARK gateway price publish failed: " + e.Message); }
    }

    private void Reflect(int token, JsonObject data)
        => _redis!.GetSubscriber().Publish(RedisChannel.Literal("clients_reflection_" + UserId),
            new JsonObject { ["FUNCTION_TOKEN"] = token, ["AFFECTED_ID"] = UserId, ["data"] = data }.ToJsonString(),
            CommandFlags.FireAndForget);

    private async Task<IResult> Handle(HttpContext http, string service, string path)
    {
        string? body = http.Request.ContentLength > 0 || http.Request.Method == "POST"
            ? await new StreamReader(http.Request.Body).ReadToEndAsync() : null;
        if (service == "login" && path == "login")
            return LoginReply(JsonNode.Parse(body ?? "{}")!);
        string auth = http.Request.Headers.Authorization.ToString();
        lock (_gate)
        {
            if (!auth.StartsWith("Bearer ") || !_tokens.Contains(auth[7..]))
                return Results.Text("{\"success\":false,\"httpStatus\":\"Unauthorized\",\"message\":\"Unauthorized\"}",
                    "application/json", statusCode: 401);
            return (service, path) switch
            {
                ("admin", "currencyType") => Reply(new JsonArray(new JsonObject { ["id"] = 1, ["name"] = "Forex" })),
                ("admin", "user") => Reply(new JsonArray(new JsonObject
                    { ["id"] = UserId, ["currencyPolicyId"] = CurrencyPolicyId, ["genericPolicyId"] = GenericPolicyId })),
                ("admin", "currency") => Reply(Currencies()),
                ("admin", "amountUnit") => Reply(new JsonArray(Units.Select(u => (JsonNode)new JsonObject { ["id"] = u.Key, ["value"] = u.Value }).ToArray())),
                ("admin", "currency/policy/1") => Reply(new JsonArray(new JsonObject { ["id"] = CurrencyPolicyId })),
                ("admin", $"currency/policy/{CurrencyPolicy}/1") => Reply(PolicyRows()),
                ("admin", $"dealer/policy/1/{GenericPolicy}") => Reply(new JsonObject { ["hedgeCalculationTypeId"] = 3 }),
                ("financialStandings", $"userFinancials/{User}") => Reply(new JsonObject { ["balance"] = _balance, ["credit"] = 0, ["bonus"] = 0 }),
                ("trading", $"trading/{User}") => Reply(new JsonArray(_open.Values.Select(p => p.DeepClone()).ToArray())),
                ("trading", $"client/trading/getClientPendingOrders/{User}") => Reply(new JsonObject
                    { ["pendingOpenPositions"] = new JsonArray(), ["pendingClosePositions"] = new JsonArray() }),
                ("trading", $"user/{User}/history") => Reply(History(http.Request.Query["fromDate"], http.Request.Query["toDate"])),
                ("trading", "client/trading/new/market") => Reply(new JsonArray(JsonNode.Parse(body!)!["multiNewMarketForm"]!.AsArray()
                    .Select(r => (JsonNode)OpenMarket(r!)).ToArray())),
                ("trading", "client/trading/close/market") => Reply(new JsonArray(JsonNode.Parse(body!)!["multiCloseMarket"]!.AsArray()
                    .Select(r => (JsonNode)CloseMarket(r!)).ToArray())),
                // The remaining startup lists (public settings, branches, banks, mails, alerts, entry
                // and SL/TP orders) hold no rows here.
                _ when http.Request.Method == "GET" => Reply(new JsonArray()),
                _ => Reply(null, false, $"Unknown route {service}/{path}", 404)
            };
        }
    }

    private IResult LoginReply(JsonNode request)
    {
        if ((string?)request["userName"] != Login || (string?)request["password"] != Password || (string?)request["companyName"] != Company)
            return Reply(null, false, "Invalid username or password");
        string token = Guid.NewGuid().ToString("N");
        lock (_gate) _tokens.Add(token);
        return Reply(new JsonObject
        {
            ["token"] = token, ["redisKey"] = Guid.NewGuid().ToString("N"), ["id"] = UserId, ["userTypeId"] = 1,
            ["userName"] = Login, ["serverGmtOffset"] = "0", ["isMultiSession"] = true, ["termsAccepted"] = true,
            ["demo"] = true, ["userCurrencyId"] = 1, ["amountScaleValue"] = 2
        }, message: "Login successfully");
    }

    private JsonArray Currencies()
    {
        var rows = new JsonArray(new JsonObject { ["id"] = 1, ["name"] = "USD", ["currencyTypeId"] = 2, ["decimalDigits"] = 2 });
        for (int i = 0; i < Symbols.Length; i++)
        {
            var s = Symbols[i];
            rows.Add(new JsonObject
            {
                ["id"] = s.Id, ["name"] = s.Name, ["currencyTypeId"] = 1, ["decimalDigits"] = s.Digits,
                ["bid"] = _mid[i] - s.SourceSpread / 2 * Point(s.Digits), ["ask"] = _mid[i] + s.SourceSpread / 2 * Point(s.Digits), ["spreadFromBid"] = false,
                ["contractSize"] = 1, ["referenceCurrencyId"] = 1, ["directCalculation"] = true,
                ["refDirectCalculation"] = true, ["tradingStatus"] = 1, ["amountUnitId"] = s.UnitId
            });
        }
        return rows;
    }

    /// <summary>Fixed spread of <see cref="Spread"/> points and 1 % margin on every tradable currency.</summary>
    private static JsonArray PolicyRows() => new(Symbols.Select(s => (JsonNode)new JsonObject
    {
        ["currencyId"] = s.Id, ["spread"] = Spread, ["spreadBalance"] = 0, ["spreadTypeId"] = 1,
        ["requiredMargin"] = 1, ["requiredMarginTypeId"] = 2, ["sellRequiredMargin"] = 1, ["sellRequiredMarginType"] = 2,
        ["buyHoldingMargin"] = -1, ["sellHoldingMargin"] = -1
    }).ToArray());

    private JsonArray History(string? from, string? to)
        => new(_history.Where(h => string.CompareOrdinal((string?)h["dateTime"], from ?? "") >= 0
                                   && string.CompareOrdinal((string?)h["dateTime"], to ?? "9999") <= 0)
            .Select(h => h.DeepClone()).ToArray());

    /// <summary>The dealer fills at the client's price; the fill goes out as reflection 41.</summary>
    private JsonObject OpenMarket(JsonNode request)
    {
        int currencyId = (int)request["posCurrencyId"]!;
        decimal price = (decimal)request["clientPrice"]!, lots = (decimal)request["posAmount"]!;
        var symbol = Symbols.FirstOrDefault(s => s.Id == currencyId);
        if (symbol.Name == null || price <= 0 || lots <= 0)
            return new JsonObject { ["message"] = symbol.Name == null ? "Unknown currency" : "Invalid price or amount" };
        long ticket = ++_nextTicket;
        string date = Now();
        var data = new JsonObject
        {
            ["userId"] = UserId, ["ticketId"] = ticket, ["posCurrencyId"] = currencyId, ["posType"] = (int)request["posType"]!,
            ["posAmount"] = lots * Units[symbol.UnitId], ["posPrice"] = price, ["openCommission"] = 0,
            ["posComment"] = (string?)request["posComment"] ?? "", ["posDate"] = date,
            ["userCurrencyBidPrice"] = 1, ["refCurrencyPrice"] = 1
        };
        _open[ticket] = new JsonObject
        {
            ["ticketID"] = ticket, ["posCurrencyId"] = currencyId, ["posType"] = data["posType"]!.DeepClone(),
            ["posAmount"] = data["posAmount"]!.DeepClone(), ["posClosedAmount"] = 0m, ["posPrice"] = price,
            ["openCommission"] = 0, ["posComment"] = data["posComment"]!.DeepClone(), ["posDate"] = date,
            ["userCurrencyBidPrice"] = 1, ["refCurrencyPrice"] = 1
        };
        _history.Add(new JsonObject
        {
            ["historyType"] = 1, ["id"] = ticket, ["currencyId"] = currencyId, ["posType"] = data["posType"]!.DeepClone(),
            ["amount"] = data["posAmount"]!.DeepClone(), ["posPrice"] = price, ["dateTime"] = date
        });
        Reflect(41, data);
        return new JsonObject { ["userId"] = UserId, ["posCurrencyId"] = currencyId, ["posAmount"] = lots, ["message"] = "Your deal has been placed" };
    }

    /// <summary>Closes the amount at the client's price, books the profit; the fill goes out as reflection 42.</summary>
    private JsonObject CloseMarket(JsonNode request)
    {
        long ticket = (long)request["openTicketID"]!;
        decimal price = (decimal)request["clientPrice"]!;
        if (!_open.TryGetValue(ticket, out var pos) || price <= 0)
            return new JsonObject { ["openTicketID"] = ticket, ["message"] = pos == null ? "Position not found" : "Invalid price" };
        int currencyId = (int)pos["posCurrencyId"]!, posType = (int)pos["posType"]!;
        decimal unit = Units[Symbols.First(s => s.Id == currencyId).UnitId];
        decimal open = (decimal)pos["posAmount"]! - (decimal)pos["posClosedAmount"]!;
        decimal amount = Math.Min(open, (decimal)request["closeAmount"]! * unit);
        decimal profit = Math.Round((price - (decimal)pos["posPrice"]!) * amount * (posType == 1 ? 1 : -1), 2);
        long closeTicket = ++_nextTicket;
        string date = Now();
        _balance += profit;
        pos["posClosedAmount"] = (decimal)pos["posClosedAmount"]! + amount;
        if (open - amount <= 0) _open.Remove(ticket);
        _history.Add(new JsonObject
        {
            ["historyType"] = 2, ["id"] = closeTicket, ["openPositionId"] = ticket, ["currencyId"] = currencyId,
            ["closeAmount"] = amount, ["closePrice"] = price, ["commission"] = 0, ["closeProfit"] = profit,
            ["dateTime"] = date, ["comment"] = (string?)request["closeComment"] ?? ""
        });
        Reflect(42, new JsonObject
        {
            ["userId"] = UserId, ["openTicketId"] = ticket, ["closeTicketId"] = closeTicket, ["currencyId"] = currencyId,
            ["posType"] = posType, ["closeAmount"] = amount, ["openAmount"] = open - amount, ["closePrice"] = price,
            ["closeCommission"] = 0, ["closeProfit"] = profit, ["closeDate"] = date
        });
        return new JsonObject { ["openTicketID"] = ticket, ["closeAmount"] = amount, ["message"] = "Close market done successfully" };
    }
}
