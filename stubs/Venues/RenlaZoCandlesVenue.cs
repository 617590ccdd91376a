// Stands in for RenlaZo's candles REST API (api.renlazo.com): GET /api/candles/symbols and
// /api/candles/symbols/{id}?tf=1m&limit=&before=, bearer idTokens of RenlaZoSignInVenue, 1-minute bars of
// RenlaZoFixVenue's price path over the last 30 days, paged backwards through nextBefore.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Venues;

public sealed class RenlaZoCandlesVenue : IVenue
{
    /// <summary>Bars per page at most: fewer than the 2000 the client asks for, so a day comes in two pages.</summary>
    public const int MaxPage = 1000;
    private const long MinuteMs = 60_000;
    private static readonly long DepthMs = (long)TimeSpan.FromDays(30).TotalMilliseconds;

    private readonly int _requestedPort;
    private WebApplication _app;

    public RenlaZoCandlesVenue() : this(9034) { }
    public RenlaZoCandlesVenue(int port) => _requestedPort = port;

    public string Name => "RenlaZo candles API";
    public int Port { get; private set; }

    public void Start()
    {
        _app = WebVenue.Start(_requestedPort, app =>
        {
            app.MapGet("/api/candles/symbols", (HttpRequest request) => !Authorized(request) ? Results.Unauthorized()
                : Results.Json(RenlaZoFixVenue.Symbols.Select(s => new { id = (int)s.Id, name = s.Name })));
            app.MapGet("/api/candles/symbols/{id:int}", (HttpRequest request, int id, string tf, int? limit, long? before) =>
            {
                if (!Authorized(request)) return Results.Unauthorized();
                int index = Array.FindIndex(RenlaZoFixVenue.Symbols, s => s.Id == id);
                if (index < 0) return Results.NotFound();
                if (tf != "1m") return Results.BadRequest(new { error = "only tf=1m" });
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                long first = (now - DepthMs) / MinuteMs * MinuteMs;
                // The newest bar starts before `before` and not after now; the current minute's bar is still forming.
                long newest = (Math.Min(before ?? long.MaxValue, now + 1) - 1) / MinuteMs * MinuteMs;
                long oldest = Math.Max(first, newest - (Math.Clamp(limit ?? MaxPage, 1, MaxPage) - 1) * MinuteMs);
                var bars = new List<double[]>();
                for (long t = oldest; t <= newest; t += MinuteMs) bars.Add(Bar(index, t));
                return Results.Json(new { bars, forming = newest + MinuteMs > now, nextBefore = bars.Count > 0 && oldest > first ? oldest : (long?)null });
            });
        });
        Port = WebVenue.PortOf(_app);
    }

    private static bool Authorized(HttpRequest request) =>
        request.Headers.Authorization.ToString() is { } auth && auth.StartsWith("Bearer ") && RenlaZoSignInVenue.IsValid(auth[7..]);

    // The documented 7-tuple [t, Open, High, Low, Close, Volume, Ticks], padded to the ten numbers the client reads
    // (it takes the volume from index 9).
    private static double[] Bar(int index, long t)
    {
        int digits = RenlaZoFixVenue.Symbols[index].Digits;
        var prices = Enumerable.Range(0, 7).Select(k => Math.Round(RenlaZoFixVenue.Mid(index, t + k * 9_999), digits)).ToArray();
        double ticks = 20 + t / MinuteMs % 37;
        double volume = ticks * 100_000;
        return new[] { t, prices[0], prices.Max(), prices.Min(), prices[^1], volume, ticks, 0, 0, volume };
    }

    public void Dispose() => _app?.DisposeAsync().AsTask().GetAwaiter().GetResult();
}
