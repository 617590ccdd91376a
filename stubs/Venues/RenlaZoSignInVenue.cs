// Stands in for Firebase's password sign-in (identitytoolkit.googleapis.com/v1/accounts:signInWithPassword) at the
// path the Firebase Auth emulator serves it; FIREBASE_AUTH_EMULATOR_HOST=127.0.0.1:9099 points the RenlaZo client
// and the history client here. It knows the one account of RenlaZoFixVenue and hands out idTokens the candles venue checks.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Venues;

public sealed class RenlaZoSignInVenue : IVenue
{
    // idToken -> expiry, of every token handed out and not revoked.
    private static readonly ConcurrentDictionary<string, DateTime> Tokens = new();

    private readonly int _requestedPort;
    private WebApplication _app;

    public RenlaZoSignInVenue() : this(9099) { }
    public RenlaZoSignInVenue(int port) => _requestedPort = port;

    public string Name => "RenlaZo sign-in (Firebase accounts:signInWithPassword)";
    public int Port { get; private set; }

    /// <summary>True for a token this venue handed out that is neither expired nor revoked.</summary>
    public static bool IsValid(string idToken) => Tokens.TryGetValue(idToken, out var until) && until > DateTime.UtcNow;

    /// <summary>Revokes every token handed out, as a password change does.</summary>
    public static void RevokeAll() => Tokens.Clear();

    public void Start()
    {
        _app = StartWeb(_requestedPort, app => app.MapPost(
            "/identitytoolkit.googleapis.com/v1/accounts:signInWithPassword", async (HttpRequest request) =>
            {
                using var body = await JsonDocument.ParseAsync(request.Body);
                string email = body.RootElement.TryGetProperty("email", out var e) ? e.GetString() : null;
                string password = body.RootElement.TryGetProperty("password", out var p) ? p.GetString() : null;
                if (email != RenlaZoFixVenue.Email || password != RenlaZoFixVenue.Password)
                    return Results.Json(new { error = new { code = 400, message = "INVALID_LOGIN_CREDENTIALS" } }, statusCode: 400);
                var idToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                Tokens[idToken] = DateTime.UtcNow.AddHours(1);
                return Results.Json(new { idToken, email, localId = RenlaZoFixVenue.UserId, expiresIn = "3600", registered = true });
            }));
        Port = PortOf(_app);
    }

    /// <summary>A loopback web server on <paramref name="port"/> (0 = any free one) with the routes <paramref name="map"/> adds.</summary>
    internal static WebApplication StartWeb(int port, Action<WebApplication> map)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        // The venues program handles Ctrl+C itself; the host's console lifetime would swallow SIGTERM.
        builder.Services.AddSingleton<IHostLifetime, HostLifetime>();
        var app = builder.Build();
        map(app);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    internal static int PortOf(WebApplication app) =>
        new Uri(app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port;

    private sealed class HostLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    public void Dispose() => _app?.DisposeAsync().AsTask().GetAwaiter().GetResult();
}
