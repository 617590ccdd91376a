using System.Net;
using System.Net.Sockets;
using ModelContextProtocol;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using HFTTrader.Core.Mcp;
using HFTTrader.Core.Services;
using HFTTrader.Mcp.Tools;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace HFTTrader.Mcp;

/// <summary>
/// The MCP server, inside the app.
///
/// A deliberately small ASP.NET host — Kestrel and routing only — that owns the
/// <c>/mcp</c> endpoint.
///
/// Transport is streamable HTTP, stateless: a client POSTs JSON-RPC and gets JSON
/// back, and nothing has to outlive a request.
///
/// Lifetime: the web server is only started and stopped when the user's setting
/// changes. Those control calls can arrive from any thread, so every method that
/// touches <c>_app</c> takes the gate — a start racing a second start, or a stop
/// arriving while the first call is still binding the port, must wait rather than fail.
/// </summary>
public sealed class McpHost : IAsyncDisposable
{
    /// <summary>Sent to the client's model on connect. It doubles as the tool-choice guide.</summary>
    public const string Instructions =
        "HFT Trader desktop app — trading accounts on MELRORO connectors (cTrader, MT4/MT5, ARK, " +
        "HFFast, RenlaZo, Lighter, Simulation), their live market data, connector logs and " +
        "captured ticks.\n" +
        "• Call app_info first: it says which instance this is (the user's desktop app or a " +
        "dev/test host) and which scopes are on.\n" +
        "• Refer to accounts by name or id. accounts_list gives every account with a health " +
        "verdict; account_health explains one.\n" +
        "• To add an account: connectors_list → connector_describe (settings schema) → " +
        "account_validate (draft) → account_create.\n" +
        "• Start/stop return quickly; use account_wait (or wait_seconds) to block until " +
        "READY, then account_health / account_quotes to prove data flows.\n" +
        "• When something fails, read account_logs (min_level WARN or ERROR) — the connector " +
        "says why there.\n" +
        "• Secrets (passwords, keys) are write-only: they are stored encrypted and never " +
        "returned. Do not echo them back to the user.\n" +
        "• Validating a RUNNING account opens a second session and can kick the live one; " +
        "stop it first.\n" +
        "• Manage tools need the Manage scope; order_open/position_close need the Trading " +
        "scope (off by default) plus the account's own trading switch, which only the user " +
        "sets in the app. These are real orders.\n" +
        "• Order books (market depth) are a stream of their own, off until asked: " +
        "account_orderbook_subscribe → account_orderbooks / orderbook_get; orderbook_watch " +
        "samples a book for a few seconds and judges it (connectors_list: features.order_book " +
        "says who supports it).\n" +
        "• capture_query runs read-only DuckDB SQL over the capture tables only " +
        "(capture_tables lists them). Timestamps are UTC.";

    private readonly IServiceProvider _root;
    private readonly McpControl _control;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private WebApplication? _app;

    public McpHost(IServiceProvider appServices)
    {
        _root = appServices;
        _control = appServices.GetRequiredService<McpControl>();
        // Raised on whatever thread changed the setting; the returned task is discarded, so
        // failures surface only through the state ApplyAsync sets, since it catches start errors
        // itself.
        _control.ConfigChanged += () => ApplyAsync();
    }

    /// <summary>
    /// Bring the server into the state the control currently asks for.
    /// </summary>
    public Task StartAsync() => ApplyAsync();

    /// <summary>
    /// Converge the running server onto the control's current intent: stop anything
    /// already running, then start if required. Serialised by the gate because the
    /// control raises this from whatever thread the user clicks on.
    /// </summary>
    private async Task ApplyAsync()
    {
        // One apply at a time: two overlapping applies could both see _app as null and bind the
        // same port twice.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Tear the old listener down first even when we are about to start a new one:
            // rebinding the same port while the previous Kestrel still holds it is what
            // turns a port change into a crash.
            await StopCoreAsync().ConfigureAwait(false);

            // Reached after the old listener is gone, so turning the server off and stopping it
            // are the same path.
            if (!_control.ShouldRun)
            {
                _control.SetState(McpServerState.Off,
                    _control.DisabledByEnvironment ? "disabled by HFTTRADER_MCP=0" : "turned off");
                return;
            }

            // Read once and reused for the bind, the guard's Host check and the error text, so all
            // three agree on one port even if the setting changes mid-start.
            int port = _control.EffectivePort;
            // Starting is published before the bind so the user sees progress while Kestrel opens
            // the port.
            _control.SetState(McpServerState.Starting, null);

            // Kept outside the try so a partly built app can still be disposed when StartAsync
            // throws.
            WebApplication? app = null;
            try
            {
                app = Build(_root, _control, port);
                await app.StartAsync().ConfigureAwait(false);
                // Assigned only after a successful start; a failed start leaves _app null, so the
                // next stop has nothing to tear down.
                _app = app;
                _control.SetState(McpServerState.Listening, null);
                AppLog.Info("mcp", $"MCP server listening on {_control.Url}");
            }
            catch (Exception ex)
            {
                // Build can throw before app is assigned, in which case there is nothing to
                // dispose.
                if (app != null)
                {
                    // A failed start must not leave a half-bound listener holding the port for the
                    // next attempt.
                    try { await app.DisposeAsync().ConfigureAwait(false); } catch { /* shutting down */ }
                }
                // The one failure a user can fix themselves is a taken port. Kestrel reports
                // it as a SocketException inside an IOException; matching the socket error
                // keeps that from depending on the message's exact wording.
                bool portInUse =
                    (ex.InnerException is SocketException se && se.SocketErrorCode == SocketError.AddressAlreadyInUse)
                    || ex.Message.Contains("address already in use", StringComparison.OrdinalIgnoreCase);
                // Any other failure passes its own message through unchanged, for example a bind
                // refused by permissions.
                string reason = portInUse ? $"port {port} is already in use — pick another port" : ex.Message;
                _control.SetState(McpServerState.Error, reason);
                AppLog.Warn("mcp", $"MCP server did not start: {reason}");
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Stop the web server if one is running. Caller holds the gate.</summary>
    private async Task StopCoreAsync()
    {
        // Cleared before stopping so that even if shutdown throws or times out, this instance is
        // never stopped twice or treated as running.
        var app = _app;
        _app = null;
        if (app == null) return;

        // Bounded, and never fatal: a stuck shutdown must not hang the app quit or the
        // control path that is trying to apply a new port.
        try
        {
            // Two seconds caps the wait for in-flight requests; requests still open after that are
            // cut off by the dispose below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await app.StopAsync(cts.Token).ConfigureAwait(false);
        }
        catch { /* already dead or timed out — Dispose below finishes the job */ }

        try { await app.DisposeAsync().ConfigureAwait(false); } catch { /* best effort */ }
    }

    /// <summary>
    /// Stop always ends in Off with reason "stopped", whatever the control's setting says; only a
    /// later apply can start it again.
    /// </summary>
    public async Task StopAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopCoreAsync().ConfigureAwait(false);
            _control.SetState(McpServerState.Off, "stopped");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Disposing goes through the gate too, so it waits for an apply that is still binding instead
    /// of racing it.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    /// <summary>
    /// Build the endpoint. Separate from <see cref="StartAsync"/> so a host can be
    /// constructed without binding a port.
    /// </summary>
    internal static WebApplication Build(IServiceProvider root, McpControl control, int port)
    {
        // The slim builder leaves out default configuration sources and logging providers that the
        // desktop app has no use for.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ApplicationName = "HFTTrader.Mcp",
            ContentRootPath = AppContext.BaseDirectory,
        });

        // Our log, not the console: stdout belongs to the desktop app. The provider only
        // keeps warnings and errors — request traces and the route table are for the
        // endpoint's own maintainer.
        builder.Logging.ClearProviders();
        // Only Warning and above reach the app log; lower levels are dropped at the provider.
        builder.Logging.AddProvider(new AppLogLoggerProvider(AppLogBuffer.Instance, LogLevel.Warning));

        // Loopback only, on a port of the user's choosing. An all-interfaces bind
        // would hand a trading surface to anything on every network the machine
        // joins.
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));

        // The owner of this object controls start and stop. A host lifetime that does
        // nothing keeps WebApplication from wiring SIGINT/SIGTERM itself, which would
        // otherwise duplicate the desktop app's handler underneath its own.
        builder.Services.AddSingleton<IHostLifetime, PassiveLifetime>();

        // Domain objects come from the root provider rather than being privately
        // constructed, so both surfaces see the same instances and the same changes.
        var s = builder.Services;
        // A service the root lacks is simply not registered; a tool that needs it then fails at
        // resolution, and that failure becomes a tool error in CallFiltered.
        Forward<ConfigDb>(s, root);
        Forward<TcAccountStore>(s, root);
        Forward<MarketDataStore>(s, root);
        Forward<DuckDbSink>(s, root);
        Forward<TcValidationService>(s, root);
        Forward<Core.Trading.TradingService>(s, root);
        Forward<MarketHistoryService>(s, root);
        // The buffer is the process's log; a host outside the app's DI tree (a test) still
        // needs somewhere to write.
        s.AddSingleton(root.GetService<AppLogBuffer>() ?? AppLogBuffer.Instance);
        // The same control instance the desktop UI holds, so scope toggles and token rotation take
        // effect on the next request with no restart.
        s.AddSingleton(control);
        s.AddSingleton<SecretScrubber>();
        // Tools take the HttpContext and its headers from here.
        s.AddHttpContextAccessor();

        // Adding or removing a tool class also needs a scope for its tool names in McpToolCatalog,
        // since both filters ask ScopeOf for every name.
        s.AddMcpServer(options =>
            {
                options.ServerInfo = new Implementation
                {
                    Name = "hfttrader",
                    Title = "HFT Trader",
                    Version = AppTools.Version,
                };
                // Sent to the client's model on connect — describing the sequence here is
                // far cheaper than hoping every description carries it and every client
                // fetches it.
                options.ServerInstructions = Instructions;
            })
            .WithHttpTransport(o => o.Stateless = true)
            .WithTools<AppTools>()
            .WithTools<ConnectorTools>()
            .WithTools<AccountTools>()
            .WithTools<FolderTools>()
            .WithTools<SymbolTools>()
            .WithTools<OrderBookTools>()
            .WithTools<LogTools>()
            .WithTools<CaptureTools>()
            .WithTools<TradingTools>()
            .WithTools<HistoryTools>()
            .WithRequestFilters(f =>
            {
                // Hiding a tool the active scope forbids keeps the model from being
                // offered it; the call filter behind it is what makes the restriction
                // real rather than cosmetic.
                f.AddListToolsFilter(next => async (ctx, ct) =>
                {
                    // The full list is built first and then trimmed; ToList copies the matches so
                    // Remove does not change the collection being enumerated.
                    var result = await next(ctx, ct);
                    foreach (var t in result.Tools
                                 .Where(t => !control.IsAllowed(McpToolCatalog.ScopeOf(t.Name)))
                                 .ToList())
                        result.Tools.Remove(t);
                    return result;
                });

                // The current control is read on every call, so turning a scope off refuses tools
                // at once even for a client that cached an older tool list.
                f.AddCallToolFilter(next => async (ctx, ct) => await CallFiltered(next, ctx, ct, control));
            });

        var app = builder.Build();

        // Every request passes the guards before it reaches the endpoint.
        app.Use(async (http, next) =>
        {
            // Runs before MapMcp, so a refused request never reaches the MCP handler or any tool.
            var denial = McpGuard.Check(
                http.Request.Host.Value,
                http.Request.Headers.Origin.ToString(),
                http.Request.Headers.Authorization.ToString(),
                control, port);

            if (denial is { } d)
            {
                http.Response.StatusCode = d.Status;
                // A 401 carries the Bearer challenge clients expect; a 403 for Host or Origin does
                // not, since no token would help.
                if (d.Status == StatusCodes.Status401Unauthorized)
                    http.Response.Headers.WWWAuthenticate = "Bearer realm=\"hfttrader\"";
                // Refusals are journaled under the "(http)" pseudo-tool with zero duration,
                // because no tool ran.
                control.Record(ClientName(http), "(http)",
                    $"{http.Request.Method} {http.Request.Path}", ok: false, error: d.Reason, ms: 0);
                await http.Response.WriteAsync(d.Reason);
                return;
            }

            await next();
        });

        app.MapMcp("/mcp");
        return app;
    }

    /// <summary>
    /// Register a domain service with the same instance the desktop app holds, when the
    /// app offers one — and register nothing when it does not, as in a test host.
    /// </summary>
    private static void Forward<T>(IServiceCollection s, IServiceProvider root) where T : class
    {
        // GetService rather than GetRequiredService: a missing service is expected in a test host,
        // not an error.
        if (root.GetService<T>() is { } instance)
            s.AddSingleton(instance);
    }

    /// <summary>
    /// Two things the SDK leaves to the caller: turning a thrown exception into text the
    /// model can read, and scrubbing what left the process before it is logged or replied.
    /// </summary>
    private static async ValueTask<CallToolResult> CallFiltered(
        McpRequestHandler<CallToolRequestParams, CallToolResult> next,
        RequestContext<CallToolRequestParams> ctx,
        CancellationToken ct,
        McpControl control)
    {
        // An empty name falls through to ScopeOf like any other and is recorded as given.
        string name = ctx.Params?.Name ?? "";

        // The scrubber gets a copy of the arguments to walk rather than the live map.
        var args = ctx.Params?.Arguments is { } a
            ? new Dictionary<string, System.Text.Json.JsonElement>(a)
            : null;

        var scrub = ctx.Services?.GetService<SecretScrubber>();
        var http = ctx.Services?.GetService<IHttpContextAccessor>()?.HttpContext;
        // Stateless transport carries no handshake, so the client's name comes from the
        // User-Agent each request sends anyway.
        string client = ctx.Server?.ClientInfo?.Name is { Length: > 0 } n ? n : ClientName(http);

        // Known stored secrets plus any secret values found in this call's arguments, so a
        // password just sent is masked even before it has been stored.
        var secrets = (scrub?.KnownSecrets() ?? new HashSet<string>())
            .Concat(SecretScrubber.SecretsIn(args))
            .ToList();
        string argText = scrub?.SummarizeArgs(args, secrets) ?? "";

        // Started before the scope check, so refusals are journaled with their real elapsed time
        // too.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        McpScope scope = McpToolCatalog.ScopeOf(name);

        // The per-call half of the scope gate — the list filter above is only hiding. The
        // result is a tool *error* the model can read and relay, not a fault, so it is
        // recorded as refusal and returned rather than thrown.
        if (!control.IsAllowed(scope))
        {
            string denied =
                $"The \"{scope.ToString().ToLowerInvariant()}\" scope is turned off in " +
                $"HFT Trader › MCP, so {name} is not available. Ask the user to enable it there.";
            control.Record(client, name, argText, ok: false, error: denied, ms: sw.Elapsed.TotalMilliseconds);
            return Error(denied);
        }

        CallToolResult result;
        try
        {
            // Only a cancellation caused by this request's own token is rethrown; other
            // cancellations become tool errors like any exception.
            result = await next(ctx, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // the client went away — there is nobody to answer
        }
        catch (Exception ex)
        {
            // An McpException's message is already meant for the model; anything else is prefixed
            // with the tool name so the model knows which call failed.
            result = Error(ex is McpException ? ex.Message : $"{name} failed: {ex.Message}");
        }

        // Scrubbing runs on error text too, because an exception message can quote a connection
        // string or a key.
        foreach (var block in result.Content)
            if (block is TextContentBlock tb)
                tb.Text = SecretScrubber.Scrub(tb.Text, secrets);

        bool isError = result.IsError == true;
        string? outcome = isError
            ? result.Content.OfType<TextContentBlock>().FirstOrDefault()?.Text
            : null;
        // Only the journal copy is cut, to 297 characters plus an ellipsis (300 in total); the
        // reply keeps the full text.
        if (outcome is { Length: > 300 })
            outcome = outcome[..297] + "…";

        control.Record(client, name, argText, ok: !isError, outcome, ms: sw.Elapsed.TotalMilliseconds);
        return result;
    }

    private static CallToolResult Error(string message) => new()
    {
        IsError = true,
        Content = [new TextContentBlock { Text = message }],
    };

    /// <summary>
    /// The first token of the client's User-Agent, as its HTTP client usually puts it
    /// (<c>claude-code/1.0.33</c>, <c>codex_cli_rs/0.120.0</c>), cut to 40 characters.
    /// </summary>
    private static string ClientName(HttpContext? http)
    {
        string ua = http?.Request.Headers.UserAgent.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(ua)) return "unknown";
        // Splits on the first space only: "claude-code/1.0.33 (linux)" gives "claude-code/1.0.33".
        string first = ua.Split(' ', 2)[0];
        return first.Length > 40 ? first[..40] : first;
    }
}

/// <summary>
/// The lifetime for a user-driven control. <c>WebApplication</c> defaults to
/// <c>ConsoleLifetime</c>, which listens for SIGINT/SIGTERM while it runs; the desktop
/// app keeps that handling to itself, so this lifetime does nothing.
/// </summary>
internal sealed class PassiveLifetime : IHostLifetime
{
    /// <summary>
    /// Returns at once so host start never waits on a console signal.
    /// </summary>
    public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
