/*
 * Reads candle history over HTTP. SymbolId loads a name-to-id map once and caches it, Candles
 * fetches one page of bars behind an optional before cursor, and both go through GetJson, which
 * adds a bearer token from Token. Token signs in with email and password at the Google identity
 * toolkit endpoint and keeps the id token until a minute before it expires. It holds a lock so
 * concurrent callers share one sign-in. A 401 clears that token and retries once; other HTTP
 * failures become InvalidOperationException.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace MELRORO;

// The two read-only HTTP calls behind native history (docs/HISTORY.md).
internal sealed class TCRenlaZoHistoryApi : IDisposable
{
    /// <summary>The hard ceiling of every endpoint, and what we ask for.</summary>
    public const int MaxPage = 2000;

    private readonly HttpClient _http;
    private readonly String _base, _webKey, _email, _password;
    private readonly Action<TCLogLevel, String> _log;
    private readonly Object _gate = new();
    /// <summary>
    /// Guarded by _gate, together with _tokenUntilUtc.
    /// </summary>
    private String? _token;
    private DateTime _tokenUntilUtc;
    /// <summary>
    /// Written without the lock, so concurrent first calls may each fetch the list; each builds a
    /// complete map before assigning it.
    /// </summary>
    private Dictionary<String, Int32>? _ids;

    /// <param name="handler">The socket handler in production; a fake in the fallback test.</param>
    public TCRenlaZoHistoryApi(
        String baseUrl, String webApiKey, String email, String password,
        Action<TCLogLevel, String> log, HttpMessageHandler? handler = null)
    {
        // With false, disposing the client leaves a supplied handler to its owner.
        _http = handler == null ? new HttpClient() : new HttpClient(handler, false);
        _http.Timeout = TimeSpan.FromSeconds(30);
        _base = baseUrl.TrimEnd('/');
        _webKey = webApiKey;
        _email = email;
        _password = password;
        _log = log;
    }

    /// <summary>RenlaZo's symbol ids, fetched once and cached. Unknown name = configuration
    /// error (wrong symbol, or the api token is forbidden from candles).</summary>
    public Int32 SymbolId(String symbolName)
    {
        var map = _ids;
        if (map == null)
        {
            using var doc = this.GetJson("/api/candles/symbols");
            map = new(StringComparer.OrdinalIgnoreCase);
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                // Entries lacking a name or id, or with an empty name, are skipped; a repeated
                // name keeps the last id.
                if (e.TryGetProperty("name", out var n) && e.TryGetProperty("id", out var id)
                    && n.GetString() is { Length: > 0 } name)
                    map[name] = id.GetInt32();
            }
            this._log(TCLogLevel.DEBUG, $"RenlaZo history: {map.Count} symbol(s) with candles");
            _ids = map;
        }
        // Matching ignores case because the map uses OrdinalIgnoreCase.
        return map.TryGetValue(symbolName, out var sid) ? sid
            : throw new InvalidOperationException(
                $"RenlaZo has no candles for \"{symbolName}\" (not in api/candles/symbols)");
    }

    public sealed record Page(List<Double[]> Bars, Boolean Forming, Int64? NextBefore);

    /// <summary>One page; <paramref name="beforeMs"/> 0 = the youngest. Values 7-tuples
    /// [t_ms, Open, High, Low, Close, Volume, Ticks] oldest first.</summary>
    public Page Candles(Int32 symbolId, String tf, Int64 beforeMs, Int32 limit)
    {
        // Limit 0 becomes 1 and 5000 becomes 2000; before is sent only when beforeMs is positive.
        var path = $"/api/candles/symbols/{symbolId}?tf={Uri.EscapeDataString(tf)}"
            + $"&limit={Math.Clamp(limit, 1, MaxPage)}"
            + (beforeMs > 0 ? "&before=" + beforeMs.ToString(CultureInfo.InvariantCulture) : "");
        using var doc = this.GetJson(path);
        var root = doc.RootElement;
        var bars = new List<Double[]>();
        if (root.TryGetProperty("bars", out var arr))
            foreach (var b in arr.EnumerateArray())
                bars.Add(b.EnumerateArray().Select(x => x.GetDouble()).ToArray());
        // Only a JSON true counts; a missing property or any other value gives false.
        var forming = root.TryGetProperty("forming", out var f) && f.ValueKind == JsonValueKind.True;
        // A missing, null or non-numeric nextBefore yields null.
        var next = root.TryGetProperty("nextBefore", out var nb) && nb.ValueKind == JsonValueKind.Number
            ? nb.GetInt64() : (Int64?)null;
        return new Page(bars, forming, next);
    }

    private JsonDocument GetJson(String path) {
        // Runs at most twice: only a 401 on the first attempt continues.
        for (var attempt = 0;; attempt++) {
        var sw = Stopwatch.StartNew();
        using var req = new HttpRequestMessage(HttpMethod.Get, this._base + path);
        // May block here on a fresh sign-in while another thread holds _gate.
        req.Headers.Authorization = new("Bearer", this.Token());
        using var res = this._http.SendAsync(req).GetAwaiter().GetResult();
        var body = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        this._log(TCLogLevel.DEBUG,
            $"RenlaZo history GET {path} → {(Int32)res.StatusCode} · " +
            $"{body.Length} bytes · {sw.ElapsedMilliseconds} ms");

        // A second 401 falls through to the generic non-success throw below.
        if (res.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
        {
            lock (this._gate) { this._token = null; }   // revoked early — re-issue once
            continue;
        }
        if (res.StatusCode == HttpStatusCode.Forbidden)
            throw new InvalidOperationException(
                $"RenlaZo refused {this._email}: candle history needs an RenlaZo plan in force");
        if (res.StatusCode == HttpStatusCode.NotFound)
            throw new InvalidOperationException(
                $"RenlaZo: {path} not found (the symbol is not one customers can see)");
        if (!res.IsSuccessStatusCode)
            throw new InvalidOperationException(
                $"RenlaZo history {path}: HTTP {(Int32)res.StatusCode} {Short(body)}");

        // The caller owns and must dispose the returned document.
        return JsonDocument.Parse(body);
        }
    }

    /// <summary>Cached firebase password sign-in. Needs Email/Password enabled on the
    /// project (docs/FIREBASE.md); persistence: memory; refreshed a minute before expiry.</summary>
    private String Token()
    {
        lock (this._gate)
        {
            if (this._token != null && DateTime.UtcNow < this._tokenUntilUtc)
                return this._token;
            if (String.IsNullOrEmpty(this._email) || String.IsNullOrEmpty(this._password))
                throw new InvalidOperationException(
                    "RenlaZo history needs the account's email and password");
            var sw = Stopwatch.StartNew();
            using var res = this._http.PostAsJsonAsync(
                (Environment.GetEnvironmentVariable("FIREBASE_AUTH_EMULATOR_HOST") is { Length: > 0 } emulator ? $"http://{emulator}/" : "https://") +
                $"identitytoolkit.googleapis.com/v1/accounts:signInWithPassword?key={Uri.EscapeDataString(this._webKey)}",
                new { email = this._email, password = this._password, returnSecureToken = true }
            ).GetAwaiter().GetResult();
            var body = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!res.IsSuccessStatusCode)
            {
                var msg = "sign-in failed";
                // Reading the error body is best effort; anything unparsable keeps "sign-in
                // failed".
                try
                {
                    using var e = JsonDocument.Parse(body);
                    msg = e.RootElement.GetProperty("error").GetProperty("message").GetString() ?? msg;
                }
                catch { }
                this._log(TCLogLevel.WARN, "RenlaZo history sign-in as " + this._email + " failed: " + msg);
                throw new InvalidOperationException("RenlaZo sign-in as " + this._email + " failed: " + msg);
            }
            using var doc = JsonDocument.Parse(body);
            this._token = doc.RootElement.GetProperty("idToken").GetString();
            // expiresIn is read as a JSON string; if it is missing or does not parse, 3600 seconds
            // is assumed.
            var secs = Int32.TryParse(doc.RootElement.TryGetProperty("expiresIn", out var ei) ? ei.GetString() : null, out var x) ? x : 3600;
            // For example, 3600 gives 3540 s of reuse; any value of 120 or less still gives 60 s.
            this._tokenUntilUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, secs - 60));
            this._log(TCLogLevel.INFO,
                $"RenlaZo history signed in as {this._email} · token valid until {this._tokenUntilUtc:HH:mm} UTC · {sw.ElapsedMilliseconds} ms");
            return this._token!;
        }
    }

    /// <summary>
    /// A 500-character body is logged as its first 200 characters plus an ellipsis.
    /// </summary>
    private static String Short(String s) => s.Length > 200 ? s[..200] + "…" : s;

    /// <summary>
    /// Also releases a handler the client created itself; a handler passed in stays open.
    /// </summary>
    public void Dispose() => this._http.Dispose();
}
