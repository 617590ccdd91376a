/*
 * Signs in with email and password against the Firebase identity REST endpoint and returns the
 * account's localId, which is used as the FIX client id. Transport timeouts, throttling, refused
 * credentials and other HTTP failures each become a distinct RenlaZo exception. ErrorMessage
 * extracts Firebase's own message for the refused case only.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RenlaZo.Client.Internal;

/// <summary>
/// The HTTPS login before the FIX session: a Firebase password sign-in whose user id is the
/// SenderCompID. FIREBASE_AUTH_EMULATOR_HOST (host:port) sends it to an emulator, as Firebase's own SDKs do.
/// </summary>
internal static class FirebaseAuth
{
    /// <summary>Placeholder: the project's web-API key does not ship with the SDK.</summary>
    private const string WebApiKey = "YOUR_FIREBASE_WEB_API_KEY";

    /// <summary>
    /// Shared by all sign-ins; its 30-second timeout is the value the timeout message reports.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static async Task<string> ResolveClientIdAsync(string email, string password, CancellationToken ct)
    {
        var emulator = Environment.GetEnvironmentVariable("FIREBASE_AUTH_EMULATOR_HOST");
        var url = (string.IsNullOrEmpty(emulator) ? "https://" : $"http://{emulator}/")
            + "identitytoolkit.googleapis.com/v1/accounts:signInWithPassword?key=" + WebApiKey;
        HttpResponseMessage res;
        try
        {
            res = await Http.PostAsJsonAsync(url, new { email, password, returnSecureToken = true }, ct)
                .ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // The client's own timeout surfaces as a cancellation while the caller's token is
            // still live. A cancellation by the caller propagates unchanged.
            throw new RenlaZoTimeoutException($"Sign-in did not answer within {Http.Timeout.TotalSeconds:0} s.");
        }

        using (res)
        {
            var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A Retry-After given as a date has no delta, so the wait falls back to one minute.
            if (res.StatusCode == HttpStatusCode.TooManyRequests)
                throw new RenlaZoThrottledException("Sign-in refused: too many requests.",
                    res.Headers.RetryAfter?.Delta ?? TimeSpan.FromMinutes(1));
            if (res.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new RenlaZoAuthException($"Sign-in as {email} refused: {ErrorMessage(body)}");
            if (!res.IsSuccessStatusCode)
                throw new RenlaZoException($"Sign-in as {email} failed: HTTP {(int)res.StatusCode}");
            using var doc = JsonDocument.Parse(body);
            // A success body without localId makes GetProperty throw.
            return doc.RootElement.GetProperty("localId").GetString();
        }
    }

    // Firebase errors read {"error":{"message":"INVALID_LOGIN_CREDENTIALS",...}}.
    private static string ErrorMessage(string body)
    {
        // A body that is not JSON or lacks error.message is returned as it stands.
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.GetProperty("error").GetProperty("message").GetString();
        }
        catch (Exception) { return body; }
    }
}
