/*
 * Keeps one authenticated session against a broker's REST API. LoginAsync posts the credentials
 * and stores the returned token, redis key and user id, and the REST client reads the token
 * through a delegate, so each request uses the newest one. A timer started by StartHeartbeat calls
 * HeartbeatOnceAsync every minute. An unauthorized reply leads to ReloginAsync, which raises
 * Relogged on success or calls MarkExpired, and through it SessionLost, on failure. Logins are
 * serialized by a one-slot semaphore, and Dispose cancels the shared token source so that pending
 * logins give up and return false.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELRORO.Ark;

internal sealed class ArkSession : IDisposable
{
    internal const int HeartbeatIntervalMs = 60_000;
    internal const int ClientUserTypeId = 1;

    private readonly BrokerModel _broker;
    private readonly string _username;
    private readonly string _password;
    private readonly string _deviceType;
    /// <summary>
    /// Admits one login at a time, and WaitForLoginIdleAsync uses it to wait until no login is
    /// running.
    /// </summary>
    private readonly SemaphoreSlim _loginGate = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose; it is linked into login waits and passed to every heartbeat tick.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    private volatile string? _token;
    private volatile string? _redisKey;
    private long _userId;
    private Timer? _heartbeat;
    /// <summary>
    /// Set to 1 while a tick runs and 0 otherwise. It is swapped atomically, so a tick that lasts
    /// past the 60 s interval makes the next tick return at once instead of running in parallel.
    /// </summary>
    private int _heartbeatBusy;
    private volatile bool _disposed;
    /// <summary>
    /// Holds 0 or 1 and is set only by MarkExpired, never reset here; once it is 1, StartHeartbeat,
    /// ticks and ReloginAsync all return early.
    /// </summary>
    private int _expired;
    private DateTime _lastLoginUtc;

    internal ArkSession(BrokerModel broker, string username, string password,
        string deviceType, HttpClient? httpClient = null)
    {
        _broker = broker;
        _username = username;
        _password = password;
        _deviceType = deviceType;
        // Passes a lambda rather than the current value, so requests sent after a relogin carry
        // the new token without rebuilding the client.
        Rest = new ArkRestClient(broker, () => _token, httpClient);
    }

    internal ArkRestClient Rest { get; }
    /// <summary>Assigned from the login response's "token" field. Volatile so the
    /// heartbeat timer and other readers never see a stale pre-relogin token.</summary>
    internal string? Token => _token;
    internal string? RedisKey => _redisKey;
    /// <summary>
    /// Interlocked.Read because a 64-bit read is not guaranteed atomic on 32-bit platforms while a
    /// login may be writing it.
    /// </summary>
    internal long UserId => Interlocked.Read(ref _userId);
    internal string DeviceType => _deviceType;
    internal ArkLoginInfo? Info { get; private set; }
    internal string? LastLoginMessage { get; private set; }

    /// <summary>
    /// Fires after a successful relogin, passing the user id held before it.
    /// </summary>
    internal event Action<ArkSession, long>? Relogged;

    /// <summary>Fires once when the session is marked expired (for example after a
    /// failed relogin).</summary>
    internal event Action<ArkSession, string>? SessionLost;

    internal bool IsExpired => Volatile.Read(ref _expired) == 1;
    internal DateTime LastLoginUtc => _lastLoginUtc;

    internal static string BuildLoginBody(string username, string password,
        string companyName, string deviceType) =>
        JsonConvert.SerializeObject(new ArkLoginRequest
        {
            UserName = username,
            Password = password,
            CompanyName = companyName,
            DeviceType = deviceType
        });

    /// <summary>Perform a (re)login.</summary>
    internal async Task<bool> LoginAsync(CancellationToken ct = default)
    {
        if (_disposed) return false;
        // Linked so that either the caller's token or Dispose aborts both the gate wait and the
        // login request.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        // Cancellation during the wait returns false instead of throwing; the gate was never
        // acquired, so no Release is owed.
        try { await _loginGate.WaitAsync(linked.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return false; }
        try { return await LoginCoreAsync(linked.Token).ConfigureAwait(false); }
        finally { _loginGate.Release(); }
    }

    /// <summary>
    /// Resolves once any login/relogin in this process has finished. A caller that
    /// observed a failed request can use this to avoid logging in again if another
    /// call path just recovered the session.
    /// </summary>
    internal async Task WaitForLoginIdleAsync(CancellationToken ct = default)
    {
        // Acquiring and releasing at once completes only when no login holds the gate; it never
        // starts a login itself.
        await _loginGate.WaitAsync(ct).ConfigureAwait(false);
        _loginGate.Release();
    }

    private async Task<bool> LoginCoreAsync(CancellationToken ct)
    {
        var type = _deviceType;
        ArkLog.Info($"Login {_username}@{_broker.CompanyName} (API {Rest.ApiVersion}) as '{type}'");
        var body = BuildLoginBody(_username, _password, _broker.CompanyName, type);
        var response = await Rest.PostAsync("login", "login", body, ct).ConfigureAwait(false);

        // Dispose can run during the awaited request; the response is then dropped and no token is
        // stored.
        if (_disposed)
        {
            LastLoginMessage = "session stopped";
            return false;
        }

        // Success needs all three: no transport failure, the server's success flag, and a token in
        // the data. Otherwise the message falls back to the server text, then to the status, e.g.
        // "HTTP 401".
        if (response.Failed || !response.Success || response.Data?["token"] == null)
        {
            LastLoginMessage = response.Failed
                ? response.Error
                : (response.Message ?? $"HTTP {(int?)response.StatusCode}");
            // Scrub before logging: the failure message may echo the submitted credentials.
            ArkLog.Error("Login failed: " + ArkLog.Scrub(LastLoginMessage, _password));
            return false;
        }

        var data = response.Data;
        // Missing fields get defaults: id 0, terms accepted true, amount scale 2.
        var info = new ArkLoginInfo
        {
            UserId = data.Value<long?>("id") ?? 0,
            UserTypeId = data.Value<int?>("userTypeId") ?? 0,
            UserName = data.Value<string?>("userName"),
            GmtOffset = data["gmtOffset"]?.ToString(),
            ServerGmtOffset = data["serverGmtOffset"]?.ToString(),
            IsMultiSession = data.Value<bool?>("isMultiSession") ?? false,
            TermsAccepted = data.Value<bool?>("termsAccepted") ?? true,
            Demo = data.Value<bool?>("demo") ?? false,
            UserCurrencyId = data.Value<long?>("userCurrencyId") ?? 0,
            AmountScale = data.Value<int?>("amountScaleValue") ?? 2
        };
        _token = data.Value<string?>("token");
        _redisKey = data.Value<string?>("redisKey");
        Interlocked.Exchange(ref _userId, info.UserId);
        Info = info;
        LastLoginMessage = response.Message;
        _lastLoginUtc = DateTime.UtcNow;

        ArkLog.Info($"Login OK: userId={info.UserId} userTypeId={info.UserTypeId} " +
                    $"demo={info.Demo} multiSession={info.IsMultiSession} " +
                    $"message='{response.Message}'");
        // Mirror the official client checks: userTypeId Client==1, terms acceptance.
        if (info.UserTypeId != ClientUserTypeId)
            ArkLog.Warn($"Logged-in account is userTypeId={info.UserTypeId}, not a Client(1); " +
                        "session will not look like a trader terminal.");
        if (!info.TermsAccepted)
            ArkLog.Warn("Account has not accepted terms; the official client would show the terms gate.");
        return true;
    }

    internal void StartHeartbeat()
    {
        if (_disposed || IsExpired) return;
        // Replaces any earlier timer, so repeated calls leave one timer running; its first tick
        // comes 60 s after the call.
        _heartbeat?.Dispose();
        // The task is discarded, and HeartbeatTickAsync catches its own exceptions, so none go
        // unobserved.
        _heartbeat = new Timer(_ => _ = HeartbeatTickAsync(),
            null, HeartbeatIntervalMs, HeartbeatIntervalMs);
    }

    internal void StopHeartbeat()
    {
        // The exchange lets concurrent stop calls dispose the timer at most once.
        Interlocked.Exchange(ref _heartbeat, null)?.Dispose();
    }

    private async Task HeartbeatTickAsync()
    {
        if (_disposed || IsExpired) return;
        if (Interlocked.Exchange(ref _heartbeatBusy, 1) == 1) return; // tick overlap guard
        try
        {
            await HeartbeatOnceAsync(_cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ArkLog.Warn("Heartbeat error: " + ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _heartbeatBusy, 0);
        }
    }

    /// <summary>Keepalive: GET admin/currencyType; an unauthorized reply triggers a
    /// relogin.</summary>
    internal async Task<bool> HeartbeatOnceAsync(CancellationToken ct = default)
    {
        var resp = await Rest.GetAsync("admin", "currencyType", ct).ConfigureAwait(false);
        // A transport failure only logs and returns false; only an explicit unauthorized reply
        // triggers a relogin.
        if (resp.Failed)
        {
            ArkLog.Warn("Heartbeat failed: " + resp.Error);
            return false;
        }
        if (resp.IsUnauthorized)
        {
            ArkLog.Warn("Heartbeat: session unauthorized, relogging in.");
            return await ReloginAsync(ct).ConfigureAwait(false);
        }
        ArkLog.Info($"Heartbeat OK (HTTP {(int?)resp.StatusCode})");
        return true;
    }

    /// <summary>
    /// Relogin and, if that succeeds, tell the owner the previous user id so it can
    /// rebuild whatever depended on it. A failed relogin marks the session expired.
    /// </summary>
    internal async Task<bool> ReloginAsync(CancellationToken ct = default)
    {
        if (_disposed || IsExpired) return false;
        // Captured before the login overwrites _userId, so handlers get the previous id, e.g. 42
        // even if the new login returns 57.
        var oldUser = UserId;
        if (!await LoginAsync(ct).ConfigureAwait(false))
        {
            // After disposal the login fails from cancellation, so the session is not marked
            // expired in that case.
            if (!_disposed)
                MarkExpired("ARK relogin failed: " + ArkLog.Scrub(
                    LastLoginMessage, _password));
            return false;
        }
        if (_disposed) return false;
        // Handler exceptions are logged and swallowed, so the relogin still reports true.
        try { Relogged?.Invoke(this, oldUser); }
        catch (Exception ex) { ArkLog.Error("Relogin handler failed: " + ex.Message); }
        return true;
    }

    internal void MarkExpired(string reason)
    {
        // The exchange lets only the first caller proceed; later calls, or any call after
        // disposal, do nothing, so SessionLost fires at most once.
        if (_disposed || Interlocked.Exchange(ref _expired, 1) == 1) return;
        StopHeartbeat();
        ArkLog.Error("ARK session lost: " + reason);
        try { SessionLost?.Invoke(this, reason); }
        catch (Exception ex) { ArkLog.Error("SessionLost handler failed: " + ex.Message); }
    }

    void IDisposable.Dispose() => Dispose();
    internal void Dispose()
    {
        // Set first so that ticks, logins and MarkExpired that check it stop early from here on.
        _disposed = true;
        // Exceptions from Cancel are ignored so that the rest of the teardown still runs.
        try { _cts.Cancel(); } catch { }
        StopHeartbeat();
        // Clearing the events drops subscriber references; any later raise finds null and does
        // nothing.
        Relogged = null;
        SessionLost = null;
    }
}
