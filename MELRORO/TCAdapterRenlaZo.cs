/*
 * Connects the platform to the RenlaZo price feed through RenlaZo.Client. Connect checks the
 * login, builds the client for the default or a custom host, points the client's tick, status,
 * subscribe, unsubscribe, error and optional FIX-message callbacks at this adapter, then starts
 * it. Ticks flow to UpdateQuote, LoadSymbolInfo fills a private cache from the client's security
 * list, and subscribe calls pass straight to the client. Historic 1-minute bars come from a
 * separate history client that is created lazily, shared, and disposed by Disconnect. Callbacks
 * and symbol calls catch and log errors, Connect sets FATAL and rethrows, and the history loader
 * lets errors and cancellation propagate.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;
using System.Reflection;
using RenlaZo.Client;
using System.Threading;

namespace MELRORO;

/// <summary>
/// Account settings the adapter reads: the login, an optional feed host and port, whether to log
/// FIX traffic, and the history API address and key. The base constructor receives the adapter
/// type.
/// </summary>
public class TCAdapterRenlaZoSettings : TCAdapterBaseSettings
{
    public string Email { get; set; } = "";

    public string Password { get; set; } = "";

    public string Host { get; set; } = "";

    /// <summary>
    /// Used only when Host is set. With an empty Host, Connect builds the client without a port and
    /// GetPortForPing reports 9030.
    /// </summary>
    public int Port { get; set; } = 9030;

    /// <summary>
    /// When true, Connect hooks OnFixMsg so that session messages reach the log, masked and
    /// filtered by FormatFixForLog.
    /// </summary>
    public bool LogFixSession { get; set; } = true;

    /// <summary>
    /// Handed to the history client only when it is first created, so a change takes effect only
    /// after Disconnect discards that client.
    /// </summary>
    public string HistoryApiUrl { get; set; } = "https://api.renlazo.com";

    public string FirebaseWebApiKey { get; set; } = "YOUR_FIREBASE_WEB_API_KEY";

    public TCAdapterRenlaZoSettings() : base(typeof(TCAdapterRenlaZo))
    {
    }
}

public class TCAdapterRenlaZo : TCAdapterBase
{
    /// <summary>
    /// Null until Connect and again after Disconnect; each feed method checks for null before using
    /// it.
    /// </summary>
    private RenlaZoClient _renlaZoClient;

    /// <summary>Finds the FIX password field (entries 554/96/925) in an outgoing message.</summary>
    private static readonly Regex SecretTags = new(@"(?<=(?:^|[\x01|])(?:554|925|96)=)[^\x01|]*", RegexOptions.Compiled);
    /// <summary>Finds the FIX MsgType (tag 35) of a message, whether it uses the gateway's SOH or plain '|' separator.</summary>
    private static readonly Regex MsgType = new(@"(?:^|[\x01|])35=([^\x01|]*)", RegexOptions.Compiled);

    /// <summary>
    /// Read with Volatile and swapped with Interlocked, so HistoryApi and Disconnect can race
    /// without a lock.
    /// </summary>
    private TCRenlaZoHistoryApi _historyApi;
    /// <summary>
    /// Hides the base Settings with the typed subclass so the RenlaZo fields can be reached; it is
    /// assigned after the base constructor has run.
    /// </summary>
    public new TCAdapterRenlaZoSettings Settings { get; }
    /// <summary>
    /// Build metadata after '+' is cut off, so "1.2.3+abc" becomes "1.2.3". The assembly version is
    /// used only when the attribute or its value is missing, and "unknown" when that is missing
    /// too.
    /// </summary>
    public static string SdkVersion { get; } =
        typeof(RenlaZoClient).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?
            .Split('+')[0]
        ?? typeof(RenlaZoClient).Assembly.GetName().Version?.ToString()
        ?? "unknown";

    public TCAdapterRenlaZo(TCAdapterRenlaZoSettings settings) : base(settings)
    {
        LoadFeatureFlagsFromConfig();
        Settings = settings;
    }

    /// <summary>The feed server to check for geolocation — null on the default server.</summary>
    public override string? GetIpOrHostForGeoLocationCheck()
    {
        return string.IsNullOrWhiteSpace(Settings.Host) ? null : Settings.Host;
    }

    /// <summary>The port the server ping should hit: the custom port, or 9030 on the default server.</summary>
    public override int GetPortForPing()
    {
        return string.IsNullOrWhiteSpace(Settings.Host) ? 9030 : Settings.Port;
    }

    protected override void Connect()
    {
        // Checked first but thrown only after the start line is logged, so the log still shows the
        // endpoint and which field is missing.
        bool emailMissing = string.IsNullOrEmpty(Settings.Email);
        bool passwordMissing = string.IsNullOrEmpty(Settings.Password);

        try
        {
            string endpoint = string.IsNullOrEmpty(Settings.Host)
                ? $"{"fix-server.renlazo.com"}:{9030} (default)"
                : $"{Settings.Host}:{Settings.Port}";
            LogInfo($"Starting RenlaZo Adapter connection · RenlaZo.Client {SdkVersion} · {endpoint} · " +
                $"email {(string.IsNullOrEmpty(Settings.Email) ? "NOT SET" : Settings.Email)} · " +
                $"password {(string.IsNullOrEmpty(Settings.Password) ? "NOT SET" : "set")} · " +
                $"auto-reconnect {(Settings.AutoReconnectEnabled ? "on" : "off")}", TCLogOrigin.SYS);
            if (emailMissing || passwordMissing)
            {
                // Example: an empty Email with a Password set gives "Email is not set — …".
                string which = emailMissing && passwordMissing ? "Email and Password are"
                    : emailMissing ? "Email is" : "Password is";
                throw new RenlaZoMissingCredentialsException($"{which} not set — edit the account and enter the RenlaZo login (the same as on renlazo.com)");
            }

            // An empty Host selects the client's own default server; otherwise the custom host and
            // port are passed in.
            if (string.IsNullOrEmpty(Settings.Host))
            {
                _renlaZoClient = new RenlaZoClient(Settings.Email, Settings.Password);
                LogInfo("Connecting to default RenlaZo server", TCLogOrigin.SYS);
            }
            else
            {
                _renlaZoClient = new RenlaZoClient(Settings.Email, Settings.Password, Settings.Host, Settings.Port);
                LogInfo($"Connecting to custom RenlaZo server: {Settings.Host}:{Settings.Port}", TCLogOrigin.SYS);
            }

            // Callbacks are wired before Start so that they are in place once the session opens.
            _renlaZoClient.OnNewTick = ProcessNewTick;
            _renlaZoClient.OnConnectionStatus = ProcessConnectionStatus;
            _renlaZoClient.OnSubscribe = ProcessSubscribe;
            _renlaZoClient.OnUnsubscribe = ProcessUnsubscribe;
            _renlaZoClient.OnError = ProcessError;
            if (Settings.LogFixSession)
            {
                _renlaZoClient.OnFixMsg = ProcessFixMessage;
            }
            _renlaZoClient.AutoReconnect = Settings.AutoReconnectEnabled;

            LogInfo("Signing in to RenlaZo and opening the FIX session...", TCLogOrigin.SYS);
            // The summary line after Start reads the client id, host, port, security list size and
            // heartbeat from the started client.
            _renlaZoClient.Start();
            LogInfo($"RenlaZo connected · client id {_renlaZoClient.ClientId} · " +
                $"{_renlaZoClient.Host}:{_renlaZoClient.Port} · {_renlaZoClient.GetSymbols().Length} symbol(s) in the security list · " +
                $"heartbeat {_renlaZoClient.HeartbeatSeconds}s", TCLogOrigin.SYS);
        }
        catch (RenlaZoMissingCredentialsException ex)
        {
            // A missing login is caught apart from other failures so that its own message is
            // logged as is, without the type name or Explain.
            LogFatal(ex.Message, TCLogOrigin.SYS);
            SetStatus(TCConnectionStatus.FATAL);
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is logged with its type and the hint from Explain. The status
            // becomes FATAL and the exception goes on to the caller.
            LogFatal("Failed to connect to RenlaZo (" + ex.GetType().Name + "): " + Explain(ex), TCLogOrigin.SYS);
            SetStatus(TCConnectionStatus.FATAL);
            throw;
        }
    }

    protected override void Disconnect()
    {
        try
        {
            // Teardown order: unsubscribe and stop while the client is still live, then clear
            // every callback so the client holds no reference to this adapter, then drop the
            // field.
            LogInfo("Stopping RenlaZo Adapter connection...", TCLogOrigin.SYS);
            if (_renlaZoClient != null)
            {
                _renlaZoClient.UnsubscribeAll();
                _renlaZoClient.Stop();
                _renlaZoClient.OnNewTick = null;
                _renlaZoClient.OnFixMsg = null;
                _renlaZoClient.OnConnectionStatus = null;
                _renlaZoClient.OnSubscribe = null;
                _renlaZoClient.OnUnsubscribe = null;
                _renlaZoClient.OnError = null;
                _renlaZoClient = null;
            }
            // Clearing the cache and the history client makes the next session reload symbols and
            // sign in to the history API again.
            _symbolsCache.Clear();
            // Exchange takes the client and nulls the field in one step, so a concurrent
            // HistoryApi call either sees the old client or builds a new one, never a disposed one
            // it just read.
            Interlocked.Exchange(ref _historyApi, null)?.Dispose();
            LogInfo("RenlaZo Adapter connection stopped", TCLogOrigin.SYS);
        }
        catch (Exception ex)
        {
            LogError("Error disconnecting from RenlaZo: " + ex.Message, TCLogOrigin.SYS);
        }
    }

    private void ProcessNewTick(Md tick)
    {
        try
        {
            // An error here is logged and swallowed so that one bad tick does not break the
            // client's tick callback.
            UpdateQuote(tick.Symbol, tick.Bid, tick.Ask);
        }
        catch (Exception ex)
        {
            LogError("Error processing new tick: " + ex.Message, TCLogOrigin.SYS);
        }
    }

    /// <summary>Turns an SDK exception into a message that says what went wrong and what to do.</summary>
    private static string Explain(Exception ex)
    {
        // The first matching arm wins. Example: a throttle with RetryAfter of 42.6 s reads "retry
        // after 43 s", because the "0" format rounds. Unknown types fall back to the raw message.
        return ex switch
        {
            RenlaZoAuthException => "RenlaZo rejected these credentials, or the plan is not active: " + ex.Message,
            RenlaZoLogoutException logout => logout.IsTooManySessions
                ? "this RenlaZo account is already connected somewhere else (one live session per account — " +
                  "e.g. HFTbridge or another HFT Trader). Disconnect it there first. (" + ex.Message + ")"
                : "RenlaZo logged us out: " + ex.Message,
            RenlaZoThrottledException throttled => $"too many connection attempts (the feed allows 6 per minute per IP) — retry after {throttled.RetryAfter.TotalSeconds:0} s. ({ex.Message})",
            RenlaZoTimeoutException => "RenlaZo did not answer in time: " + ex.Message,
            _ => ex.Message,
        };
    }

    private void ProcessFixMessage(string fixMsg)
    {
        // A null result means a market data message, which is dropped without any log line.
        var formatted = FormatFixForLog(fixMsg);
        if (formatted == null)
        {
            return; // a price message: far too many of them for a log line each
        }
        if (formatted.Value.Warn)
        {
            LogWarn(formatted.Value.Text, TCLogOrigin.SYS);
        }
        else
        {
            LogDebug(formatted.Value.Text, TCLogOrigin.SYS);
        }
    }

    /// <summary>
    /// Formats a FIX message RenlaZo.Client passes to OnFixMsg for the log:
    /// the credentials it carries are masked, and logouts and rejects are
    /// worth warning about. Returns null for market data messages.
    /// </summary>
    public static (string Text, bool Warn)? FormatFixForLog(string fixMsg)
    {
        // The separator before 35 keeps tags such as 135 from matching. For
        // "8=FIX.4.4|35=A|554=abc|" msgType is "A" and the text becomes "FIX Logon:
        // 8=FIX.4.4|35=A|554=***|".
        var match = MsgType.Match(fixMsg ?? "");
        string msgType = match.Success ? match.Groups[1].Value : "";
        // W and X are the FIX market data snapshot and incremental refresh types.
        if (msgType == "W" || msgType == "X")
        {
            return null;
        }
        // Masking runs before SOH is turned into '|', and the regex accepts either separator. A
        // message with no 35 tag is still logged, under "(no 35)".
        string text = SecretTags.Replace(fixMsg ?? "", "***").Replace('\x01', '|');
        // Logout (5), session Reject (3) and BusinessReject (j) are logged as warnings; everything
        // else is logged at debug level.
        return ($"FIX {Name(msgType)}: {text}",
            Warn: msgType == "5" || msgType == "3" || msgType == "j");
    }

    /// <summary>
    /// Unlisted types keep their raw code, so "B" is shown as "35=B".
    /// </summary>
    private static string Name(string type) => type switch
    {
        "A" => "Logon",
        "5" => "Logout",
        "0" => "Heartbeat",
        "1" => "TestRequest",
        "2" => "ResendRequest",
        "3" => "Reject",
        "4" => "SequenceReset",
        "j" => "BusinessReject",
        "V" => "MarketDataRequest",
        "Y" => "MarketDataRequestReject",
        "x" => "SecurityListRequest",
        "y" => "SecurityList",
        "" => "(no 35)",
        _ => "35=" + type,
    };

    private void ProcessConnectionStatus(ConnectionStatus status)
    {
        LogInfo($"RenlaZo connection status changed: {status}", TCLogOrigin.SYS);
    }

    /// <summary>
    /// Errors reported by the client are only logged; the adapter's status is not changed here.
    /// </summary>
    private void ProcessError(Exception ex)
    {
        LogError("RenlaZo error (" + ex.GetType().Name + "): " + ex.Message, TCLogOrigin.SYS);
    }

    private void ProcessSubscribe(string symbol)
    {
        LogInfo($"Successfully subscribed to symbol: {symbol}", TCLogOrigin.SYS);
    }

    private void ProcessUnsubscribe(string symbol)
    {
        LogInfo($"Successfully unsubscribed from symbol: {symbol}", TCLogOrigin.SYS);
    }

    /// <summary>
    /// Returns an empty list rather than null when there is no client or loading fails.
    /// </summary>
    public override List<TCSymbolInfo> LoadSymbolInfo()
    {
        try
        {
            LogInfo("Loading symbol info from RenlaZo...", TCLogOrigin.SYS);

            if (_renlaZoClient == null)
            {
                LogError("RenlaZo client is not connected", TCLogOrigin.SYS);
                return new List<TCSymbolInfo>();
            }

            var symbolsArray = _renlaZoClient.GetSymbols();
            var symbolsInfo = new List<TCSymbolInfo>();
            // The cache is cleared before it is refilled so that symbols dropped from the list do
            // not linger. A repeated SymbolKey keeps its last entry.
            _symbolsCache.Clear();

        foreach (var symbol in symbolsArray)
        {
            _symbolsCache[symbol.SymbolKey] = symbol;
            symbolsInfo.Add(new TCSymbolInfo
            {
                SymbolKey = symbol.SymbolKey,
                Name = symbol.SymbolName,
                Digits = (int)symbol.Digits
            });
        }
            
            LogInfo($"Symbol info loaded. Symbols count: {symbolsInfo.Count}", TCLogOrigin.SYS);
            
            return symbolsInfo;
        }
        catch (Exception ex)
        {
            LogError("Error loading symbol info: " + ex.Message, TCLogOrigin.SYS);
            return new List<TCSymbolInfo>();
        }
    }

    public override void SubscribeSymbol(string symbolKey)
    {
        try
        {
            // Called without a connection, this logs and returns instead of throwing. Unsubscribe
            // does the same but at warning level.
            if (_renlaZoClient == null)
            {
                LogError($"Cannot subscribe to {symbolKey}: RenlaZo client is not connected", TCLogOrigin.SYS);
                return;
            }

            LogInfo($"Subscribing to symbol: {symbolKey}", TCLogOrigin.SYS);
            _renlaZoClient.Subscribe(symbolKey);
        }
        catch (Exception ex)
        {
            LogError($"Error subscribing to symbol {symbolKey}: {ex.Message}", TCLogOrigin.SYS);
        }
    }

    public override void UnsubscribeSymbol(string symbolKey)
    {
        try
        {
            if (_renlaZoClient == null)
            {
                LogWarn($"Cannot unsubscribe from {symbolKey}: RenlaZo client is null", TCLogOrigin.SYS);
                return;
            }
            
            LogInfo($"Unsubscribing from symbol: {symbolKey}", TCLogOrigin.SYS);
            _renlaZoClient.Unsubscribe(symbolKey);
        }
        catch (Exception ex)
        {
            LogError($"Error unsubscribing from symbol {symbolKey}: {ex.Message}", TCLogOrigin.SYS);
        }
    }

    /// <summary>Test seam for the adapter's own history HTTP client.</summary>
    internal System.Net.Http.HttpMessageHandler? HistoryHttpHandler { get; set; }

    /// <summary>The adapter's history client over the price candles API. Created on first use and shared.</summary>
    private TCRenlaZoHistoryApi HistoryApi()
    {
        // Lazy, lock-free creation: the fast path returns the shared client. When two callers
        // race, the one whose CompareExchange loses disposes its own instance and uses the
        // winner's.
        var existing = Volatile.Read(ref _historyApi);
        if (existing != null)
        {
            return existing;
        }
        // The logger lambda maps DEBUG and INFO to their own levels; every other level is logged
        // as a warning, with MD as the origin.
        var api = new TCRenlaZoHistoryApi(Settings.HistoryApiUrl, Settings.FirebaseWebApiKey, Settings.Email, Settings.Password,
            (level, msg) => { if (level == TCLogLevel.DEBUG) LogDebug(msg, TCLogOrigin.MD); else if (level == TCLogLevel.INFO) LogInfo(msg, TCLogOrigin.MD); else LogWarn(msg, TCLogOrigin.MD); },
            HistoryHttpHandler);
        var raced = Interlocked.CompareExchange(ref _historyApi, api, null);
        if (raced != null)
        {
            api.Dispose();
            return raced;
        }
        return api;
    }

    /// <summary>Loads the range's 1-minute bars: the candles endpoint takes no from-time, so the range is built
    /// backwards — follow each page's NextBefore cursor down until the range's start is reached, then trim to the
    /// range. Each page is reported via chunkLoaded.</summary>
    protected override IEnumerable<TCOHLCVPrice> LoadOHLCVRange(string symbolKey, DateTime fromUtc, DateTime toUtc,
        Action<DateTime, DateTime, int> chunkLoaded, CancellationToken cancellationToken)
    {
        // Trace for the range 10:00–12:00: the first page before 12:00 starts at 11:00, so the
        // chunk 11:00–12:00 is reported and the loop moves back to NextBefore. A page starting at
        // 09:20 has its pre-10:00 bars filtered, reports 10:00–11:00, and ends the loop.
        var api = HistoryApi();
        // Uses the symbol's Name from Symbols when it has one; otherwise the key itself is sent to
        // SymbolId.
        string market = Symbols.TryGetValue(symbolKey, out var info) && !string.IsNullOrEmpty(info.Name) ? info.Name : symbolKey;
        int marketId = api.SymbolId(market);
        // Both bounds should have Kind Utc. A Local or Unspecified value is shifted by the
        // machine's offset before it becomes epoch milliseconds.
        long fromMs = new DateTimeOffset(fromUtc).ToUnixTimeMilliseconds();
        long toMs = new DateTimeOffset(toUtc).ToUnixTimeMilliseconds();
        var collected = new List<TCOHLCVPrice>();
        long before = toMs;
        DateTime pageTo = toUtc;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var page = api.Candles(marketId, "1m", before, TCRenlaZoHistoryApi.MaxPage);
            // When the page says its last bar is still forming, that bar is left out so only
            // closed bars are kept.
            var bars = page.Forming && page.Bars.Count > 0 ? page.Bars.Take(page.Bars.Count - 1).ToList() : page.Bars;
            // An empty page falls back to fromMs, which also ends the loop below.
            long page0 = bars.Count > 0 ? (long)bars[0][0] : fromMs;
            foreach (var b in bars)
            {
                long t = (long)b[0];
                // The range is half-open, [from, to). A bar needs at least ten elements because
                // element 9 is read as the last value of the price.
                if (t >= fromMs && t < toMs && b.Length >= 10)
                {
                    collected.Add(new TCOHLCVPrice(DateTimeOffset.FromUnixTimeMilliseconds(t).UtcDateTime, b[1], b[2], b[3], b[4], b[9]));
                }
            }
            // The reported chunk never starts before fromMs. Each chunk ends where the previous
            // one began, so together they tile the range backwards.
            var pageFrom = DateTimeOffset.FromUnixTimeMilliseconds(Math.Max(page0, fromMs)).UtcDateTime;
            chunkLoaded(pageFrom, pageTo, collected.Count);
            pageTo = pageFrom;
            // Stops on an empty page, on reaching the range's start, or when the cursor stops moving back.
            if (bars.Count == 0 || page0 <= fromMs) break;
            if (page.NextBefore == null || page.NextBefore >= before) break;
            // The cursor must strictly decrease; a null or non-decreasing NextBefore ends the loop
            // at the check above.
            before = page.NextBefore.Value;
        }
        // Pages arrive newest first, so the bars are sorted oldest first before they are returned.
        collected.Sort((a, b) => a.Time.CompareTo(b.Time));
        return collected;
    }

    /// <summary>
    /// Builds a fresh info from the cache filled by LoadSymbolInfo. Returns null when the key was
    /// not loaded or Disconnect has cleared the cache.
    /// </summary>
    private TCSymbolInfo? GetSymbolInfo(string symbolKey)
    {
        if (_symbolsCache.TryGetValue(symbolKey, out var symbol))
        {
            return new TCSymbolInfo
            {
                SymbolKey = symbol.SymbolKey,
                Name = symbol.SymbolName,
                Digits = (int)symbol.Digits
            };
        }

        return null;
    }

    // Хранилище для символов, полученных через SecurityList
    private Dictionary<string, RenlaZoSymbol> _symbolsCache = new();
}

/// <summary>Thrown when a run starts with no login on the account.</summary>
public sealed class RenlaZoMissingCredentialsException : InvalidOperationException
{
    /// <summary>
    /// A type of its own lets Connect tell a missing login apart from connection failures.
    /// </summary>
    public RenlaZoMissingCredentialsException(string message) : base(message)
    {
    }
}
