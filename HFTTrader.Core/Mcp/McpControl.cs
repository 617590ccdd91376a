using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using HFTTrader.Core.Services;

namespace HFTTrader.Core.Mcp;

/// <summary>
/// User-visible MCP server privileges (read / manage / trading), the client
/// ACTIVITY ring, and the token that bound authorization checks read.
/// Stored as plain settings, separate from the live configuration.
/// </summary>
public sealed class McpControl
{
    public McpControl(ConfigDb db, string head = "desktop", Func<string, string?>? env = null)
    {
        _db     = db;
        // A null env falls back to AppPaths.Env, so tests can inject a lookup without touching the
        // process environment.
        _env    = env ?? (n => AppPaths.Env(n));
        Head    = head;
    }

    public string Head { get; }

    /// <summary>Live state changed (toggle, token, listener, error/port edits).</summary>
    public event Action? Changed;

    /// <summary>CONFIG-relevant fields changed (Port / Enabled).</summary>
    public event Action? ConfigChanged;

    public const int    DefaultPort  = 46100;
    public const string EndpointPath = "/mcp";
    public const string ServerName   = "hfttrader";
    private const int   RingSize     = 300;
    private const string KeyEnabled  = "mcp.enabled";
    private const string KeyPort     = "mcp.port";
    private const string KeyToken    = "mcp.token";
    private const string KeyManage   = "mcp.scope.manage";
    private const string KeyTrading  = "mcp.scope.trading";
    /// <summary>Test seam: MCP=0 in the environment forces the server off regardless of the toggle.</summary>
    public bool DisabledByEnvironment => _env("MCP") == "0";

    public bool Enabled
    {
        get => _db.GetSetting(KeyEnabled) != "0";               // default ON
        set { _db.SetSetting(KeyEnabled, value ? "1" : "0"); Raise(config: true); }
    }

    /// <summary>
    /// The user's toggle, unless the environment kill-switch forbids it.
    /// </summary>
    public bool ShouldRun => Enabled && !DisabledByEnvironment;

    /// <summary>MCP_PORT from the environment, validated. It overrides the stored port
    /// for this run only.</summary>
    public int? PortFromEnvironment
    {
        // Missing, non-numeric or out-of-range MCP_PORT yields null, so EffectivePort falls back
        // to the stored port rather than failing.
        get { var s = _env("MCP_PORT"); return int.TryParse(s, out var p) && ValidPort(p) ? p : null; }
    }

    /// <summary>Stored loopback port.</summary>
    public int Port
    {
        // A corrupt or out-of-range stored value reads back as DefaultPort instead of throwing.
        get => int.TryParse(_db.GetSetting(KeyPort), out var p) && ValidPort(p) ? p : DefaultPort;
        set
        {
            // Validation happens before the write, so an invalid value never reaches the settings
            // store and no ConfigChanged fires.
            if (!ValidPort(value)) throw new ArgumentOutOfRangeException(nameof(value), "Port must be 1024–65535.");
            _db.SetSetting(KeyPort, value.ToString(CultureInfo.InvariantCulture));
            Raise(config: true);
        }
    }

    /// <summary>What actually binds and what clients are told: env override, else the stored port.</summary>
    public int EffectivePort => PortFromEnvironment ?? Port;

    /// <summary>
    /// Range excludes privileged ports below 1024; both ends are inclusive, so 1024 and 65535 pass.
    /// </summary>
    public static bool ValidPort(int p) => p is >= 1024 and <= 65535;

    /// <summary>
    /// MANAGE-SCOPE tools. Default on.
    /// </summary>
    public bool ManageEnabled
    {
        get => _db.GetSetting(KeyManage) != "0";                // default ON
        set { _db.SetSetting(KeyManage, value ? "1" : "0"); Raise(); }
    }

    /// <summary>ORDER-SEND tools.</summary>
    public bool TradingEnabled
    {
        // Unlike the other toggles, only an explicit "1" enables this; a missing or unexpected
        // value reads as off.
        get => _db.GetSetting(KeyTrading) == "1";               // default OFF — money path
        set { _db.SetSetting(KeyTrading, value ? "1" : "0"); Raise(); }
    }

    /// <summary>Live check. Every authorization path must consult this, never captured toggles.</summary>
    public bool IsAllowed(McpScope scope) => scope switch
    {
        McpScope.Read    => true,
        McpScope.Manage  => ManageEnabled,
        McpScope.Trading => TradingEnabled,
        _                => false,
    };

    /// <summary>The shared secret. Never logged, audited, or placed in the activity ring.</summary>
    public string Token
    {
        get
        {
            // The lock makes first-use generation happen once, so concurrent callers never persist
            // two different tokens.
            lock (_gate)
            {
                if (_token is not null) return _token;
                _token = _db.GetSecretSetting(KeyToken);
                if (_token is null) { _token = NewToken(); _db.SetSecretSetting(KeyToken, _token); }
                return _token;
            }
        }
    }

    public string RotateToken()
    {
        // Cache and store are updated under the same lock as the lazy getter, so a reader never
        // sees a token that differs from the persisted one.
        string t; lock (_gate) { t = _token = NewToken(); _db.SetSecretSetting(KeyToken, t); }
        Raise();
        return t;
    }

    /// <summary>
    /// 24 random bytes give 48 lowercase hex characters, so every token is 52 characters including
    /// the prefix.
    /// </summary>
    private static string NewToken()
        => "hft_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>Constant-time comparison against the current token.</summary>
    public bool TokenMatches(string? presented)
    {
        // Null or empty is rejected up front, so a blank header never reaches the comparison.
        if (string.IsNullOrEmpty(presented)) return false;
        var a = Encoding.UTF8.GetBytes(presented);
        var b = Encoding.UTF8.GetBytes(Token);
        // The length check returns early on mismatch; the fixed-time comparison only covers
        // equal-length inputs, and every token has the same length.
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }

    // ── state (maintained by the host, read by the UI) ──────────────────────
    public McpServerState    State        { get; private set; } = McpServerState.Off;
    public string?           StateDetail  { get; private set; }   // the error, when State == Error
    public DateTime?         ListeningSinceUtc { get; private set; }
    public string            Url          => $"http://127.0.0.1:{EffectivePort}{EndpointPath}";

    public void SetState(McpServerState state, string? detail = null)
    {
        State = state;
        StateDetail = detail;
        // Leaving Listening for any other state clears the timestamp; re-entering Listening
        // restarts it.
        ListeningSinceUtc = state == McpServerState.Listening ? DateTime.UtcNow : null;
        Raise();
    }

    // ── activity (ring) ─────────────────────────────────────────────────────
    private long _seq;
    public  long CallCount => Interlocked.Read(ref _seq);

    public IReadOnlyList<McpCall> Recent(int max = RingSize)
    { lock (_calls) return _calls.Take(max).ToList(); }

    /// <summary>Distinct client names seen, for the Client filter dropdown.</summary>
    public IReadOnlyList<string> RecentClients()
    { lock (_calls) return _calls.Select(c => c.Client).Where(c => c.Length > 0).Distinct().ToList(); }

    public McpCall Record(string client, string tool, string args, bool ok, string? error, double ms)
    {
        // The sequence counts every call ever recorded, so CallCount keeps growing after the ring
        // trims or is cleared.
        var call = new McpCall(Interlocked.Increment(ref _seq), DateTime.UtcNow, client, tool, args, ok, error, ms);
        lock (_calls)
        {
            // Newest first: Recent(max) returns the latest calls, and the oldest drop off the tail
            // once the count passes RingSize.
            _calls.AddFirst(call);
            while (_calls.Count > RingSize) _calls.RemoveLast();
        }
        // Only tool, client, time and error are logged; args stay in the ring only.
        if (ok) AppLog.Info ("mcp", $"{tool} · {client} · {ms:0} ms");
        else    AppLog.Warn ("mcp", $"{tool} · {client} · failed: {error}");
        Raise();
        return call;
    }

    public void ClearActivity()
    {
        lock (_calls) _calls.Clear();
        Raise();
    }

    // ── copy helpers ────────────────────────────────────────────────────────
    public string ClaudeCodeCommand =>
        $"claude mcp add --transport http {ServerName} {Url} --header \"Authorization: Bearer {Token}\"";

    public string JsonConfig =>
        "{\n  \"mcpServers\": {\n    \"" + ServerName + "\": {\n      \"type\": \"http\",\n" +
        $"      \"url\": \"{Url}\",\n" +
        "      \"headers\": { \"Authorization\": \"Bearer " + Token + "\" }\n    }\n  }\n}";

    private readonly ConfigDb _db;
    private readonly Func<string, string?> _env;
    private readonly object _gate = new();
    private string? _token;
    private readonly LinkedList<McpCall> _calls = new();
    /// <summary>
    /// Handler exceptions are swallowed so a faulty subscriber cannot fail a setter or Record;
    /// ConfigChanged still fires if Changed throws.
    /// </summary>
    private void Raise(bool config = false)
    {
        try { Changed?.Invoke(); }               catch { /* never throw into the service */ }
        if (config) try { ConfigChanged?.Invoke(); } catch { }
    }
}
