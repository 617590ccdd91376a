// Stands in for Firebase's password sign-in (identitytoolkit.googleapis.com/v1/accounts:signInWithPassword) at the
// path the Firebase Auth emulator serves it; FIREBASE_AUTH_EMULATOR_HOST=127.0.0.1:9099 points the RenlaZo client
// and the history client here. It knows the one account of RenlaZoFixVenue and hands out idTokens the candles venue checks.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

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
        _app = WebVenue.Start(_requestedPort, app => app.MapPost(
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
        Port = WebVenue.PortOf(_app);
    }

    public void Dispose() => _app?.DisposeAsync().AsTask().GetAwaiter().GetResult();
}
