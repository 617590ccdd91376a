/*
 * Exposes trading-account management as MCP tools. Each tool resolves its account or connector
 * from a name or id, acts through the account store, the validation service or the trading
 * service, and returns a JSON string built by Json.Of. Start, restart, wait and create-with-start
 * share WaitFor, which polls the store's account state every 200 ms until a target state, a
 * failure, the timeout or cancellation, then takes a health snapshot. Validation results are
 * shaped by ValidationView for both account_validate and account_create, and probes of stored
 * accounts are written back to the store. Store start, stop, restart and delete calls run through
 * Task.Run so they are awaited rather than run inline.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using HFTTrader.Core.Mcp;
using HFTTrader.Core.Services;
using ModelContextProtocol.Server;
using MELRORO;

namespace HFTTrader.Mcp.Tools;

/// <summary>Account lifecycle and observability: list, inspect, health, start/stop, validate, create, update, delete.</summary>
[McpServerToolType]
public sealed class AccountTools(
    TcAccountStore store, MarketDataStore md, DuckDbSink sink,
    TcValidationService validation, HFTTrader.Core.Trading.TradingService trading)
{
    /// <summary>
    /// Upper bound for every wait that goes through WaitFor: a caller asking for 500 seconds waits
    /// at most 180. AccountValidate uses its own 5–120 range instead.
    /// </summary>
    public const int MaxWaitSeconds = 180;

    [McpServerTool(Name = "accounts_list", Title = "Trading accounts", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("List the trading accounts with their live state and a health verdict (healthy / " +
                 "degraded / down / starting / stopped). Use account_health for the full picture of one account.")]
    public string AccountsList(
        [Description("Only accounts in this folder (name or id; \"root\" = not in a folder).")] string? folder = null,
        [Description("Only accounts on this connector type.")] string? connector = null,
        [Description("Only accounts with this verdict.")] string? verdict = null)
    {
        // The filters stack lazily on this sequence and run once, at ToList, so health is computed
        // only for accounts that pass the folder and connector filters.
        IEnumerable<TCAccountRecord> accounts = store.Accounts;
        // If the folder resolves to null, f?.Id is null and only accounts whose FolderId is null
        // are kept, so that case selects unfiled accounts.
        if (folder is not null) { var f = Resolve.Folder(store, folder); accounts = accounts.Where(a => a.FolderId == f?.Id); }
        // Matching uses the resolved connector's TypeName, not the caller's raw text, so any input
        // Resolve.Connector accepts selects the same accounts.
        if (connector is not null) { var t = Resolve.Connector(connector); accounts = accounts.Where(a => a.AdapterType == t.TypeName); }

        // Builds the id-to-name map once so each row's folder name is a dictionary lookup instead
        // of a scan of Folders per account.
        var folders = store.Folders.ToDictionary(f => f.Id, f => f.Name);
        // Health uses the three-argument overload without the capture sink, unlike account_get and
        // account_health. The verdict match ignores case, so "Healthy" matches "healthy". Uptime
        // is rounded to whole seconds (12.6 becomes 13), and an empty issues list is emitted as
        // null.
        var rows = accounts
            .Select(a => (a, h: AccountHealth.Of(a, store, md)))
            .Where(x => verdict is null || string.Equals(x.h.Verdict, verdict, StringComparison.OrdinalIgnoreCase))
            .Select(x => new
            {
                account_id = x.a.Id,
                name = x.a.Name,
                connector = x.a.AdapterType,
                folder = x.a.FolderId is { } fid && folders.TryGetValue(fid, out var fn) ? fn : null,
                auto_start_on_boot = x.a.AutoStartOnBoot,
                verdict = x.h.Verdict,
                running = x.h.Running,
                connection = x.h.Connection,
                progress = x.h.Progress,
                uptime_seconds = x.h.UptimeSeconds is { } u ? Math.Round(u) : (double?)null,
                catalog_symbols = x.h.CatalogSymbols,
                subscribed_symbols = x.h.SubscribedSymbols,
                quotes_per_second = x.h.QuotesPerSecond,
                issues = x.h.Issues.Count == 0 ? null : x.h.Issues,
            })
            .ToList();
        // count is taken after the verdict filter, so it equals the number of rows returned.
        return Json.Of(new { count = rows.Count, accounts = rows });
    }

    [McpServerTool(Name = "account_get", Title = "Account details", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("One account's stored configuration (secrets shown only as set / not set), folder, " +
                 "auto-start, last measured endpoint/ping, trading capabilities and switches, and its " +
                 "current health.")]
    public string AccountGet([Description("Account name or id.")] string account)
    {
        // Resolve.Account accepts a name or an id. The record's Id then keys the
        // trading-capability and trading-settings lookups below.
        var rec = Resolve.Account(store, account);
        var caps = trading.Caps(rec.Id);
        var settings = trading.Settings(rec.Id);
        // Settings pass through SecretScrubber.RedactSettings before output. symbol_mode reports
        // "explicit list" whenever SymbolsJson is non-null, whatever it holds. A FolderId that
        // matches no current folder yields a null folder name.
        return Json.Of(new
        {
            account_id = rec.Id,
            internal_id = rec.InternalTradingAccountId,
            name = rec.Name,
            connector = rec.AdapterType,
            folder = rec.FolderId is null ? null : store.Folders.FirstOrDefault(f => f.Id == rec.FolderId)?.Name,
            auto_start_on_boot = rec.AutoStartOnBoot,
            symbol_mode = rec.SymbolsJson is null ? "all (MELRORO default)" : "explicit list",
            settings = SecretScrubber.RedactSettings(rec.AdapterType, rec.SettingsJson),
            last_host = rec.LastHostOrIp,
            last_resolved_ip = rec.LastResolvedIp,
            last_ping_ms = rec.LastPingMs,
            last_ping_at = rec.LastPingAt,
            created_at = rec.CreatedAt,
            updated_at = rec.UpdatedAt,
            trading = new
            {
                capabilities = new { orders = caps.Orders, trades = caps.Trades, history = caps.History },
                order_entry_enabled = settings.Enabled,
                max_lots = settings.MaxLots,
                note = "The per-account trading switch and max lots are set by the user in the app, not over MCP.",
            },
            health = AccountHealth.Of(rec, store, md, sink),
        });
    }

    /// <summary>
    /// Returns the full health record, built with the capture sink as in account_get, for a single
    /// resolved account.
    /// </summary>
    [McpServerTool(Name = "account_health", Title = "Is the account working?", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Answer \"is this account working?\": a verdict (healthy / degraded / down / starting / " +
                 "stopped) with the reasons, plus the evidence — connection and pipeline stage, uptime, " +
                 "catalog/subscribed/streaming symbol counts, quotes per second, age of the last quote, " +
                 "log error counters and recent error lines, unmapped symbols, last ping, order books " +
                 "streaming (and books per second), and balance/equity where the connector reports them.")]
    public string AccountHealthTool([Description("Account name or id.")] string account)
        => Json.Of(AccountHealth.Of(Resolve.Account(store, account), store, md, sink));

    [McpServerTool(Name = "account_start", Title = "Start account", Idempotent = true, OpenWorld = true), McpScope(HFTTrader.Core.Mcp.McpScope.Manage),
     Description("Start (connect) an account. Returns immediately unless wait_seconds > 0, in which case " +
                 "it waits until the connector is READY (or fails) and returns its health. Starting an " +
                 "already-running account does nothing.")]
    public async Task<string> AccountStart(
        [Description("Account name or id.")] string account,
        [Description("Seconds to wait for READY, 0–180. Default 0 (don't wait).")] int waitSeconds = 0,
        CancellationToken ct = default)
    {
        // Running is read before starting so the reply can tell a fresh start from an
        // already-running account. Only a stopped account is started.
        var rec = Resolve.Account(store, account);
        var wasRunning = store.State(rec.Id).Running;
        if (!wasRunning) await Task.Run(() => store.Start(rec.Id), ct);

        // With no wait the health is sampled right after Start returns, so it can still show an
        // early connection stage.
        if (waitSeconds <= 0)
            return Json.Of(new { started = !wasRunning, already_running = wasRunning, health = AccountHealth.Of(rec, store, md) });

        // WaitFor clamps the wait to 1–180 seconds, so a request for 500 waits at most 180. If the
        // account is not running when polling begins, it ends at once with the "not running"
        // outcome.
        var outcome = await WaitFor(rec, "ready", waitSeconds, ct);
        return Json.Of(new
        {
            started = !wasRunning,
            already_running = wasRunning,
            reached = outcome.Reached,
            waited_seconds = outcome.WaitedSeconds,
            outcome = outcome.Outcome,
            health = outcome.Health,
        });
    }

    [McpServerTool(Name = "account_stop", Title = "Stop account", Idempotent = true, OpenWorld = true), McpScope(HFTTrader.Core.Mcp.McpScope.Manage),
     Description("Stop (disconnect) a running account. Its quotes stop; its configuration is kept. " +
                 "Stopping a stopped account does nothing.")]
    public async Task<string> AccountStop([Description("Account name or id.")] string account, CancellationToken ct = default)
    {
        // Stop is called only when the account is running. stopped and already_stopped are always
        // opposites of each other.
        var rec = Resolve.Account(store, account);
        var wasRunning = store.State(rec.Id).Running;
        if (wasRunning) await Task.Run(() => store.Stop(rec.Id), ct);
        return Json.Of(new { stopped = wasRunning, already_stopped = !wasRunning, health = AccountHealth.Of(rec, store, md) });
    }

    [McpServerTool(Name = "account_restart", Title = "Restart account", OpenWorld = true), McpScope(HFTTrader.Core.Mcp.McpScope.Manage),
     Description("Stop then start an account (picks up changed settings). Optionally waits for READY " +
                 "like account_start.")]
    public async Task<string> AccountRestart(
        [Description("Account name or id.")] string account,
        [Description("Seconds to wait for READY after the start, 0–180. Default 0.")] int waitSeconds = 0,
        CancellationToken ct = default)
    {
        var rec = Resolve.Account(store, account);
        // Stop and Start run in one Task.Run delegate so the start follows the stop in order. This
        // happens even when the account was not running.
        await Task.Run(() => { store.Stop(rec.Id); store.Start(rec.Id); }, ct);

        // Without a wait, restarted is reported true as soon as Start has returned.
        if (waitSeconds <= 0)
            return Json.Of(new { restarted = true, health = AccountHealth.Of(rec, store, md) });

        var outcome = await WaitFor(rec, "ready", waitSeconds, ct);
        return Json.Of(new { restarted = true, reached = outcome.Reached, waited_seconds = outcome.WaitedSeconds,
                             outcome = outcome.Outcome, health = outcome.Health });
    }

    /// <summary>
    /// The until value is checked inside WaitFor, so an unknown mode fails before any polling.
    /// </summary>
    [McpServerTool(Name = "account_wait", Title = "Wait for account state", ReadOnly = true, OpenWorld = false),
     Description("Block until an account reaches a state, or the timeout passes. until = ready (MELRORO " +
                 "pipeline READY), connected, streaming (new quotes are arriving), or stopped. Fails fast " +
                 "if the connector reports FAILED_TO_START or FATAL. Use after account_start/restart " +
                 "instead of polling.")]
    public async Task<string> AccountWait(
        [Description("Account name or id.")] string account,
        [Description("ready | connected | streaming | stopped. Default ready.")] string until = "ready",
        [Description("Timeout in seconds, 1–180. Default 30.")] int timeoutSeconds = 30,
        CancellationToken ct = default)
    {
        var rec = Resolve.Account(store, account);
        var outcome = await WaitFor(rec, until, timeoutSeconds, ct);
        return Json.Of(new
        {
            until = until,
            reached = outcome.Reached,
            waited_seconds = outcome.WaitedSeconds,
            outcome = outcome.Outcome,
            health = outcome.Health,
        });
    }

    /// <summary>
    /// Result of WaitFor: whether the target was reached, elapsed seconds rounded to two places,
    /// the outcome text and a health snapshot taken after polling ends.
    /// </summary>
    internal sealed record WaitResult(bool Reached, double WaitedSeconds, string Outcome, AccountHealth Health);

    /// <summary>
    /// Polls the store's state for rec until the requested mode is met or polling has to stop.
    /// Every exit path still returns a WaitResult with fresh health; only an invalid mode throws.
    /// </summary>
    internal async Task<WaitResult> WaitFor(TCAccountRecord rec, string until, int timeoutSeconds, CancellationToken ct)
    {
        // A null until means "ready", and case and surrounding spaces are ignored, so " Ready "
        // selects ready.
        var mode = (until ?? "ready").Trim().ToLowerInvariant();
        if (mode is not ("ready" or "connected" or "streaming" or "stopped"))
            throw Fail.With("until must be ready, connected, streaming or stopped.");

        // Clamps to 1–MaxWaitSeconds: 0 becomes 1 second and 500 becomes 180.
        var timeout = TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds, 1, MaxWaitSeconds));
        var itaid = TcAccountStore.Itaid(rec);
        // The tick baseline is taken before polling, so "streaming" needs ticks that arrive after
        // the call. Ticks already counted do not satisfy it.
        var baselineTicks = md.TicksFor(itaid);
        var sw = Stopwatch.StartNew();
        // Stays "timeout" if the loop ends by elapsed time or by cancellation, so a cancelled wait
        // reports timeout instead of throwing.
        var outcome = "timeout";

        while (sw.Elapsed < timeout && !ct.IsCancellationRequested)
        {
            var state = store.State(rec.Id);

            if (mode == "stopped")
            {
                // In stopped mode only Running is checked. A failed progress or a FATAL connection
                // does not end the wait early.
                if (!state.Running) { outcome = "reached"; break; }
            }
            else if (!state.Running)
            {
                // For every other mode, an account that is not running cannot progress, so the
                // wait ends at once instead of sitting out the timeout.
                outcome = "not running — start it first";
                break;
            }
            else if (state.Progress == TCConnectionProgressStatus.FAILED_TO_START)
            {
                outcome = "failed: FAILED_TO_START";
                break;
            }
            else if (state.Connection == TCConnectionStatus.FATAL)
            {
                outcome = "failed: connection FATAL";
                break;
            }
            else
            {
                // ready and connected compare status values. streaming succeeds once the tick
                // count for the account's itaid has grown past the baseline.
                var reached = mode switch
                {
                    "ready" => state.Progress == TCConnectionProgressStatus.READY,
                    "connected" => state.Connection == TCConnectionStatus.CONNECTED,
                    "streaming" => md.TicksFor(itaid) > baselineTicks,
                    _ => false,
                };
                if (reached) { outcome = "reached"; break; }
            }

            // Polls every 200 ms, so a 1-second timeout checks about five times. Cancellation
            // during the delay leaves the loop.
            try { await Task.Delay(200, ct); } catch (OperationCanceledException) { break; }
        }

        // Reached is true only for the "reached" outcome. Elapsed time keeps two decimals (3.14159
        // s becomes 3.14), and health is sampled with the capture sink after the loop.
        return new WaitResult(outcome == "reached", Math.Round(sw.Elapsed.TotalSeconds, 2), outcome,
            AccountHealth.Of(rec, store, md, sink));
    }

    [McpServerTool(Name = "account_validate", Title = "Validate connection", OpenWorld = true), McpScope(HFTTrader.Core.Mcp.McpScope.Manage),
     Description("Test a connection exactly like the add-account wizard: connect with the settings, walk " +
                 "MELRORO's stages, then disconnect. Either validate an existing account (optionally with " +
                 "setting overrides, which are NOT saved), or validate a draft (connector + settings) " +
                 "before account_create. Returns success, the stage reached, the error, symbols found, " +
                 "balance where reported, endpoint/ping, and the connector's log lines. An existing " +
                 "account's measured endpoint/ping is recorded.")]
    public async Task<string> AccountValidate(
        [Description("Existing account name or id. Omit to validate a draft.")] string? account = null,
        [Description("Connector type for a draft (from connectors_list).")] string? connector = null,
        [Description("Settings JSON object. For a draft: the full settings (omitted fields take defaults). " +
                     "For an existing account: only the fields to try differently.")] JsonElement? settings = null,
        [Description("Timeout in seconds, 5–120. Default 30.")] int timeoutSeconds = 30,
        [Description("Validate an account that is running. Off by default: a second logon with the same " +
                     "credentials can kick the live session.")] bool allowWhileRunning = false,
        CancellationToken ct = default)
    {
        TCAccountRecord? rec = null;
        string typeName, json;

        // An account name or id takes precedence. When both account and connector are given, the
        // connector is ignored.
        if (!string.IsNullOrWhiteSpace(account))
        {
            rec = Resolve.Account(store, account);
            // Refuses a running account unless allowWhileRunning is set, and throws before any
            // connection is made.
            if (store.State(rec.Id).Running && !allowWhileRunning)
                throw Fail.With($"\"{rec.Name}\" is running. Validating it opens a second session with the " +
                                $"same credentials, which many venues answer by dropping the live one. Stop it " +
                                $"first, use account_health instead, or pass allowWhileRunning=true.");

            // Any settings value that is not a JSON object, including an absent one, validates the
            // stored settings unchanged. The merged JSON is only local here and is never written
            // back to the account.
            typeName = rec.AdapterType;
            // An edit: only the supplied fields change; everything else keeps its stored value.
            json = settings is { ValueKind: JsonValueKind.Object } s
                ? TcSettingsSecrets.ApplyEdit(typeName, rec.SettingsJson,
                    SettingsInput.ForEdit(Resolve.Connector(typeName), rec.SettingsJson, s))
                : rec.SettingsJson;
        }
        else
        {
            // Without an account, a connector is required. Draft settings go through
            // SettingsInput.ForNew, which fills in the omitted fields.
            if (string.IsNullOrWhiteSpace(connector))
                throw Fail.With("Give either an existing account, or a connector + settings for a draft.");
            var info = Resolve.Connector(connector);
            typeName = info.TypeName;
            json = SettingsInput.ForNew(info, settings);
        }

        // Timeout is clamped to 5–120 seconds: 2 becomes 5 and 300 becomes 120.
        var result = await validation.ValidateAsync(typeName, json, timeout: TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds, 5, 120)), ct: ct);

        // A probe result is a real measurement of the venue: record it for an existing account.
        var recorded = rec is not null && store.RecordValidationProbe(rec.Id, result);
        // rec?.Name is null for a draft, so the view's account field is null.
        return Json.Of(ValidationView(result, rec?.Name, recorded));
    }

    /// <summary>
    /// Flattens a validation result into the reply shape. Duration is rounded to whole
    /// milliseconds, and only the last 60 log entries are kept, each as a time-of-day line with
    /// level, origin, function and message.
    /// </summary>
    internal static object ValidationView(TCValidationResult result, string? account, bool recorded)
        => new
        {
            account = account,
            success = result.Success,
            error = result.ErrorMessage,
            timed_out = result.TimedOut,
            duration_ms = Math.Round(result.Duration.TotalMilliseconds),
            final_progress = result.FinalProgressStatus,
            final_connection = result.FinalConnectionStatus,
            symbols_count = result.SymbolsCount,
            account_type = result.AccountType,
            balance = result.Balance,
            equity = result.Equity,
            currency = result.Currency,
            leverage = result.Leverage,
            host = result.HostOrIp,
            resolved_ip = result.ResolvedIp,
            ping_ms = result.PingMs,
            endpoint_recorded = recorded,
            logs = result.Logs.TakeLast(60).Select(l => $"{l.Ts:HH:mm:ss.fff} {l.Level} {l.Origin} {l.Function}: {l.Message}").ToList(),
        };

    [McpServerTool(Name = "account_create", Title = "Create account", OpenWorld = true), McpScope(HFTTrader.Core.Mcp.McpScope.Manage),
     Description("Create a trading account on a connector — the same path as the add-account wizard. " +
                 "Settings are checked against the connector's schema (connector_describe); omitted " +
                 "fields take defaults; secrets are stored encrypted and never returned. By default " +
                 "the connection is validated first and nothing is saved if it fails. Optionally start " +
                 "it right away.")]
    public async Task<string> AccountCreate(
        [Description("Connector type (from connectors_list).")] string connector,
        [Description("Unique account name.")] string name,
        [Description("Settings JSON object keyed by field name (see connector_describe).")] JsonElement? settings = null,
        [Description("Folder name or id to put it in. Default: root.")] string? folder = null,
        [Description("Start this account automatically when the app launches. Default false.")] bool autoStartOnBoot = false,
        [Description("Validate the connection before saving; abort if it fails. Default true.")] bool validateFirst = true,
        [Description("Start the account after creating it. Default false.")] bool start = false,
        [Description("When starting, seconds to wait for READY (0–180). Default 0.")] int waitSeconds = 0,
        CancellationToken ct = default)
    {
        var info = Resolve.Connector(connector);
        // A null name becomes empty and the name is trimmed, so "  Main " is stored as "Main". A
        // blank name is refused.
        var n = (name ?? "").Trim();
        if (n.Length == 0) throw Fail.With("The account needs a name.");
        // Uniqueness is checked on the trimmed name before any validation, so a duplicate name
        // costs no connection attempt.
        if (!store.NameAvailable(n)) throw Fail.With($"An account named \"{n}\" already exists.");
        // A null folder goes to Resolve.Folder as well. A null result puts the account at the root
        // through fld?.Id.
        var fld = Resolve.Folder(store, folder);

        // Settings are built once and the same JSON is used for both validation and creation.
        var json = SettingsInput.ForNew(info, settings);

        object? validated = null;
        TCAccountRecord rec;

        if (validateFirst)
        {
            // Uses the service's default timeout; the caller cannot change it here.
            var result = await validation.ValidateAsync(info.TypeName, json, timeout: TcValidationService.DefaultTimeout, ct: ct);
            // recorded is passed as false because no account exists yet. The probe is stored only
            // after creation, so endpoint_recorded in this view stays false.
            validated = AccountTools.ValidationView(result, n, false);
            // A failed validation returns created = false instead of throwing, and nothing reaches
            // the store.
            if (!result.Success)
                return Json.Of(new { created = false, error = "validation failed — nothing was saved", validation = validated });

            rec = store.CreateAccount(info.TypeName, n, json, fld?.Id, autoStartOnBoot);
            // The probe is a real connection: keep its measured endpoint and ping.
            store.RecordValidationProbe(rec.Id, result);
            return await AfterCreate(rec, validated, start, waitSeconds, ct);
        }

        // With validateFirst off, the account is saved without any connection attempt and no
        // endpoint or ping is recorded.
        rec = store.CreateAccount(info.TypeName, n, json, fld?.Id, autoStartOnBoot);
        return await AfterCreate(rec, null, start, waitSeconds, ct);
    }

    /// <summary>
    /// Finishes a create. It returns at once unless start is set, and only waits for READY when
    /// waitSeconds is positive. validated is null when validation was skipped.
    /// </summary>
    private async Task<string> AfterCreate(TCAccountRecord rec, object? validated, bool start, int waitSeconds, CancellationToken ct)
    {
        if (!start)
            return Json.Of(new { created = true, account_id = rec.Id, name = rec.Name, validation = validated });

        // A start failure that throws here propagates after the account has already been saved.
        await Task.Run(() => store.Start(rec.Id), ct);
        if (waitSeconds <= 0)
            return Json.Of(new { created = true, account_id = rec.Id, name = rec.Name, started = true, validation = validated });

        // The waited reply includes reached, outcome and health but no waited_seconds, unlike
        // account_start.
        var outcome = await WaitFor(rec, "ready", waitSeconds, ct);
        return Json.Of(new
        {
            created = true,
            account_id = rec.Id,
            name = rec.Name,
            started = true,
            validation = validated,
            reached = outcome.Reached,
            outcome = outcome.Outcome,
            health = outcome.Health,
        });
    }

    [McpServerTool(Name = "account_update", Title = "Update account", OpenWorld = false), McpScope(HFTTrader.Core.Mcp.McpScope.Manage),
     Description("Change an account: rename it, change some settings (only the fields given; a secret " +
                 "given blank stays unchanged), move it to a folder, or toggle auto-start. A running " +
                 "account keeps its old settings until restarted — pass restart=true to apply now.")]
    public async Task<string> AccountUpdate(
        [Description("Account name or id.")] string account,
        [Description("New name.")] string? name = null,
        [Description("Settings JSON object with only the fields to change.")] JsonElement? settings = null,
        [Description("Folder name or id to move it to (\"root\" = out of any folder).")] string? folder = null,
        [Description("Start automatically when the app launches.")] bool? autoStartOnBoot = null,
        [Description("If running, restart it so new settings apply. Default false.")] bool restart = false,
        CancellationToken ct = default)
    {
        // Changed-field names are collected as each input is seen, so the reply lists what was
        // requested, not what actually differed.
        var rec = Resolve.Account(store, account);
        var changed = new List<string>();

        string? json = null;
        // Only a JSON object counts. Each top-level key is listed, so {"host":"x","port":1} adds
        // settings.host and settings.port even if the values are unchanged.
        if (settings is { ValueKind: JsonValueKind.Object } s)
        {
            json = SettingsInput.ForEdit(Resolve.Connector(rec.AdapterType), rec.SettingsJson, s);
            changed.AddRange(s.EnumerateObject().Select(p => $"settings.{p.Name}"));
        }
        // A non-null name is listed even when it equals the current name.
        if (name is not null) changed.Add("name");
        if (autoStartOnBoot is not null) changed.Add("auto_start_on_boot");

        // Store rejections of these two exception types become tool failures carrying the store's
        // message. Because the move comes after, a rejected update leaves the folder unchanged.
        try { store.UpdateAccount(rec.Id, name: name, settingsJson: json, autoStartOnBoot: autoStartOnBoot); }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException) { throw Fail.With(e.Message); }

        if (folder is not null)
        {
            // Resolve.Folder can return null, and a null id moves the account out of any folder.
            var fld = Resolve.Folder(store, folder);    // null = unfile
            store.MoveAccount(rec.Id, fld?.Id, int.MaxValue);
            changed.Add("folder");
        }

        // Running is read after the update and move, and decides both the restart and the note.
        var running = store.State(rec.Id).Running;
        var restarted = false;
        // A restart needs restart=true, a running account and changed settings. A rename or
        // auto-start toggle alone never restarts.
        if (restart && running && json is not null)
        {
            await Task.Run(() => { store.Stop(rec.Id); store.Start(rec.Id); }, ct);
            restarted = true;
        }

        // The account is re-read so the reply shows the stored result. If the lookup returns null,
        // the account field is null.
        var after = store.Account(rec.Id);
        return Json.Of(new
        {
            updated = changed,
            restarted,
            note = running && json is not null && !restarted
                ? "The account is running on its previous settings until it is restarted." : null,
            account = after is null ? null : new
            {
                account_id = after.Id,
                name = after.Name,
                settings = SecretScrubber.RedactSettings(after.AdapterType, after.SettingsJson),
            },
        });
    }

    [McpServerTool(Name = "account_delete", Title = "Delete account", Destructive = true, OpenWorld = false), McpScope(HFTTrader.Core.Mcp.McpScope.Manage),
     Description("Permanently delete an account: stops it and removes its configuration and stored " +
                 "credentials. Captured ticks/logs in the capture database are kept. Requires " +
                 "confirm_name to repeat the account's exact name.")]
    public async Task<string> AccountDelete(
        [Description("Account name or id.")] string account,
        [Description("The account's exact name, repeated to confirm.")] string confirmName,
        CancellationToken ct = default)
    {
        var rec = Resolve.Account(store, account);
        // confirmName is trimmed and then compared ordinally, so the case must match exactly. A
        // null confirmName never matches.
        if (!string.Equals(confirmName?.Trim(), rec.Name, StringComparison.Ordinal))
            throw Fail.With($"Not deleted: confirm_name must be exactly \"{rec.Name}\".");

        // Only the store delete is awaited; the tool itself makes no other call to stop the
        // account.
        await Task.Run(() => store.DeleteAccount(rec.Id), ct);
        // Id and name come from the record resolved before deletion, so they are still available
        // for the reply.
        return Json.Of(new { deleted = true, account_id = rec.Id, name = rec.Name });
    }
}
