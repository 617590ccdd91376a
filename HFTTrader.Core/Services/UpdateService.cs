/*
 * Keeps the installed app updated from a release feed and sends usage signals. The main
 * constructor loads or creates a persistent install id, builds a Velopack update manager only when
 * the app is installed, and starts a background loop that checks once at launch and then every 30
 * minutes. Each check runs through the `_check`/`_download` delegates, stages a finished download
 * in `_pending`, and publishes its progress through `Set`, which replaces the shared status under
 * `_gate` and raises `Changed`. The staged release is applied only by `RestartToApply`. After each
 * check, `Beat` sends an Umami event and a HEAD ping of the feed, both fire-and-forget and skipped
 * when telemetry is disabled.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using Velopack;
using Velopack.Sources;

namespace HFTTrader.Core.Services;

/// <summary>
/// Over-the-air updater (Velopack) plus an Umami telemetry event and a HEAD ping of the
/// release manifest as usage signals. Persistent install id (an anonymous install counter).
///
/// Policy: download in the background, never restart mid-run — "Restart to update" is
/// user-initiated.
/// </summary>
public sealed partial class UpdateService : IDisposable
{
    /// <summary>
    /// Used as the feed when no `update.feed_url` setting exists; `PingFeed` also uses it as a
    /// prefix, so it only pings feeds under this address.
    /// </summary>
    public const string DefaultFeedUrl = "https://web.updates.example/releases";
    /// <summary>
    /// One static client with a 15-second timeout is shared by every telemetry request from any
    /// instance.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private const string UmamiUrlKey = "telemetry.umami_url";
    private const string UmamiWebsiteKey = "telemetry.umami_website";

    private readonly ConfigDb _db;
    private UpdateManager? _mgr;
    // Check/download delegates; the test constructor stubs them.
    private Func<Task<Velopack.UpdateInfo?>>? _check;
    /// <summary>
    /// Receives the release, a progress callback whose values go straight into `Status.Progress`,
    /// and the loop's cancellation token.
    /// </summary>
    private Func<Velopack.UpdateInfo, Action<int>, CancellationToken, Task>? _download;
    /// <summary>
    /// Non-null once a download has finished; from then on `CheckOnceAsync` stops checking, and
    /// `RestartToApply` needs it to do anything.
    /// </summary>
    private Velopack.UpdateInfo? _pending;
    private UpdateStatus _status;
    public event Action? Changed;
    /// <summary>
    /// Cancelled by `Dispose` to end the background loop.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly string _installId;

    public UpdateService(ConfigDb db)
    {
        _db = db;
        // A missing or empty id counts as a first run; the new id is a 32-character hex GUID
        // without dashes, stored so later launches reuse it.
        var id = _db.GetSetting("telemetry.install_id");
        var firstRun = string.IsNullOrEmpty(id);
        if (firstRun)
        {
            id = Guid.NewGuid().ToString("N");
            _db.SetSetting("telemetry.install_id", id);
        }
        _installId = id!;
        _feedUrl = _db.GetSetting("update.feed_url") ?? DefaultFeedUrl;
        // Starts from the assembly's version and is replaced by the manager's `CurrentVersion`
        // when the app is installed.
        _status = new UpdateStatus { InstalledVersion = AssemblyVersion(), Phase = UpdatePhase.Idle };

        // Not installed (dev build) → no updater. Telemetry still runs.
        try
        {
            // The channel combines OS and track, e.g. "win" for Stable or "osx-beta" for Beta on
            // macOS.
            var mgr = new UpdateManager(_feedUrl, new UpdateOptions { ExplicitChannel = ChannelName(Channel) });
            if (mgr.IsInstalled)
            {
                UseManager(mgr);
                _status.Available = true;
                var cur = mgr.CurrentVersion;
                if (cur != null) _status.InstalledVersion = cur.ToString();
            }
        }
        catch
        {
            // No network / no feed — the updater stays off; nothing else is affected.
        }

        // `first_run` is posted once per install; the loop's first `Beat` then posts `app_launch`
        // on every launch.
        if (firstRun) PostTelemetry("first_run");
        var ct = _cts.Token;
        // Not awaited, so the constructor returns before the first check has run.
        _ = Task.Run(() => RunLoopAsync(ct));
    }

    /// <summary>Test seam — exercises the real UI model (versions, IDs, channel names, status
    /// transitions) with a stubbed check/download, no feed, no Velopack, no network.</summary>
    internal UpdateService(ConfigDb db, Func<Task<Velopack.UpdateInfo?>> check)
    {
        _db = db;
        _installId = "test";
        _feedUrl = DefaultFeedUrl;
        _check = check;
        _download = (_, _, _) => Task.CompletedTask;
        _status = new UpdateStatus { InstalledVersion = "0.0.0", Phase = UpdatePhase.Idle, Available = true };
    }

    /// <summary>
    /// Returns the current status object under the same lock that `Set` uses to replace it.
    /// </summary>
    public UpdateStatus Status { get { lock (_gate) return _status; } }

    public bool HasWorkingOrders => false;

    public UpdateChannel Channel
    {
        // Any stored value other than "beta", including none, means Stable.
        get => _db.GetSetting("update.channel") == "beta" ? UpdateChannel.Beta : UpdateChannel.Stable;
        set
        {
            _db.SetSetting("update.channel", value == UpdateChannel.Beta ? "beta" : "stable");
            try
            {
                // Rebuilds the manager for the new channel; if this throws, the previous manager
                // stays in use, and `Changed` is still raised.
                var mgr = new UpdateManager(_feedUrl, new UpdateOptions { ExplicitChannel = ChannelName(value) });
                if (mgr.IsInstalled) UseManager(mgr);
            }
            catch
            {
            }
            Changed?.Invoke();
        }
    }

    /// <summary>"Skip this version" — remembered until a newer one appears.</summary>
    public void SkipVersion()
    {
        var v = Status.FeedVersion;
        // `CheckOnceAsync` compares this stored string for exact equality with the feed version,
        // so any different version ends the skip.
        if (!string.IsNullOrEmpty(v)) _db.SetSetting("update.skip_version", v);
    }

    /// <summary>Raised when applying a staged update fails; carries the error message.</summary>
    public event Action<string>? ApplyFailed;

    /// <summary>User-initiated only. Apply + relaunch.</summary>
    public void RestartToApply()
    {
        // Copies both fields to locals so the null check and the apply use the same pair.
        var mgr = _mgr; var pending = _pending;
        if (mgr == null || pending == null) return;

        // Get out of the install dir FIRST — applying replaces it.
        var log = CrashLogger.Current;
        try
        {
            var tmp = Path.GetTempPath();
            // If the temp path does not exist, the working directory is left as is, and the apply
            // is still attempted.
            if (Directory.Exists(tmp)) Environment.CurrentDirectory = tmp;
        }
        catch (Exception ex) { log?.Warn($"update: could not move cwd out of the install dir: {ex.Message}"); }

        try
        {
            log?.Info($"update: applying {Status.FeedVersion} over {Status.InstalledVersion}");
            mgr.ApplyUpdatesAndRestart(pending);
        }
        catch (Exception ex)
        {
            log?.Error($"update: apply failed — staying on the current version", ex);
            // Exceptions from subscribers are swallowed so they cannot escape the failure path.
            try { ApplyFailed?.Invoke(ex.Message); } catch { }
        }
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        // The first check runs immediately; the timer below adds one every 30 minutes until `_cts`
        // is cancelled.
        await CheckOnceAsync(ct);
        Beat(); // install telemetry: first beat on EVERY launch (first_run is the one-time marker)
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(30));
            // Cancelling the token makes this wait throw `OperationCanceledException`, which ends
            // the loop quietly.
            while (await timer.WaitForNextTickAsync(ct))
            {
                await CheckOnceAsync(ct);
                Beat();
            }
        }
        catch (OperationCanceledException) { }
    }

    // Internal (not private) so a test can drive one check deterministically.
    internal async Task CheckOnceAsync(CancellationToken ct)
    {
        // With no delegates (a dev build without the updater), checks do nothing, but `Beat` still
        // runs.
        if (_check == null || _download == null) return;
        if (_pending != null) return; // already staged for a restart
        Set(s => s.Phase = UpdatePhase.Checking);
        try
        {
            var info = await _check();
            // The check time is saved even when no update is found.
            _db.SetSetting("update.last_check", DateTime.UtcNow.ToString("O"));
            if (info == null)
            {
                AppLog.Info("update", $"check: up to date (installed {Status.InstalledVersion})");
                Set(s => { s.Phase = UpdatePhase.Idle; s.FeedVersion = null; s.LastCheckUtc = DateTime.UtcNow; s.Error = null; });
                return;
            }
            var target = info.TargetFullRelease;
            var feedV = target.Version.ToString();
            // A skipped version still shows as `FeedVersion`, but the phase stays Idle and nothing
            // is downloaded.
            if (_db.GetSetting("update.skip_version") == feedV)
            {
                AppLog.Info("update", $"check: {feedV} available but skipped by the user");
                Set(s => { s.Phase = UpdatePhase.Idle; s.FeedVersion = feedV; s.LastCheckUtc = DateTime.UtcNow; s.Error = null; });
                return;
            }
            AppLog.Info("update", $"check: {feedV} available — downloading");
            Set(s => { s.Phase = UpdatePhase.Downloading; s.FeedVersion = feedV; s.Progress = 0; s.LastCheckUtc = DateTime.UtcNow; s.Error = null; });
            // Each progress value reported by the download goes through `Set`, so `Changed` fires
            // for every update.
            await _download(info, p => Set(s => s.Progress = p), ct);
            // `_pending` is set only after the download completes, so a failed or cancelled
            // download leaves nothing staged.
            _pending = info;
            _db.SetSetting("update.staged_version", feedV);
            AppLog.Info("update", $"{feedV} downloaded and staged — restart to apply");
            Set(s => { s.Phase = UpdatePhase.Ready; s.Progress = 100; s.SizeBytes = target.Size; s.Notes = target.NotesMarkdown; });
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            CrashLogger.Current?.Warn($"update: check failed: {ex.Message}");
            // A failure that happens after staging keeps the phase at Ready, so the restart
            // remains available.
            Set(s => { s.Phase = _pending != null ? UpdatePhase.Ready : UpdatePhase.Failed; s.Error = ex.Message; });
        }
    }

    // ---------- telemetry ----------

    private bool _firstBeat = true;

    private void Beat()
    {
        // The first beat of a run posts `app_launch`; every later beat posts `heartbeat`.
        var eventName = _firstBeat ? "app_launch" : "heartbeat";
        _firstBeat = false;
        PostTelemetry(eventName);
        PingFeed();
    }

    private bool TelemetryEnabled
    {
        // Only the exact value "0" disables telemetry; a missing setting leaves it on.
        get => _db.GetSetting("telemetry.enabled") != "0"; // on by default, user-disableable
    }

    private void PostTelemetry(string eventName)
    {
        if (!TelemetryEnabled) return;
        var baseUrl = _db.GetSetting(UmamiUrlKey);
        var website = _db.GetSetting(UmamiWebsiteKey);
        // Both the Umami base URL and the website id must be configured; otherwise nothing is
        // sent.
        if (string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(website)) return;
        var s = Status;
        // Umami payload: the event name in "name" and a "url", nested under "payload".
        var payload = new
        {
            type = "event",
            payload = new
            {
                website,
                name = eventName,
                url = "/app",
                data = new { version = s.InstalledVersion, channel = Channel == UpdateChannel.Beta ? "beta" : "stable", os = OsName(), id = _installId },
            },
        };
        _ = Task.Run(async () =>
        {
            try
            {
                // A trailing '/' is trimmed from the base URL, so the path does not end up with a
                // double slash.
                using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + "/api/send")
                { Content = JsonContent.Create(payload) };
                req.Headers.TryAddWithoutValidation("User-Agent", UserAgent());
                // The response is disposed without being read; all errors are ignored.
                using var resp = await Http.SendAsync(req);
            }
            catch { }
        });
    }

    /// <summary>HEAD request on the release manifest, tagged with the install id and version —
    /// only against the default feed.</summary>
    private void PingFeed()
    {
        if (!TelemetryEnabled) return;
        // The prefix match is case-insensitive, so a custom feed elsewhere is never pinged.
        if (!_feedUrl.StartsWith(DefaultFeedUrl, StringComparison.OrdinalIgnoreCase)) return;
        // On Windows this yields `<feed>/releases.win.json?id=<install id>&v=<escaped version>`.
        var url = $"{_feedUrl.TrimEnd('/')}/releases.{OsName()}.json?id={_installId}&v={Uri.EscapeDataString(Status.InstalledVersion)}";
        _ = Task.Run(async () =>
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Head, url);
                req.Headers.TryAddWithoutValidation("User-Agent", UserAgent());
                using var resp = await Http.SendAsync(req);
            }
            catch { }
        });
    }

    // ---------- helpers ----------

    private readonly object _gate = new();
    private readonly string _feedUrl;

    private void Set(Action<RefBox> mutate)
    {
        lock (_gate)
        {
            // The lambda writes through `RefBox` setters into `S`, and the result is stored back
            // as the new status.
            var box = new RefBox { S = _status };
            mutate(box);
            _status = box.S;
        }
        // `Changed` is raised outside the lock, so handlers that read `Status` do not block on
        // `_gate` held by this call.
        Changed?.Invoke();
    }

    private static string ChannelName(UpdateChannel ch)
        => OsName() + (ch == UpdateChannel.Beta ? "-beta" : "");

    private static string OsName()
    {
        if (OperatingSystem.IsMacOS()) return "osx";
        if (OperatingSystem.IsWindows()) return "win";
        return "linux";
    }

    private static string AssemblyVersion()
    {
        var asm = Assembly.GetEntryAssembly() ?? typeof(UpdateService).Assembly;
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(info))
        {
            var plus = info.IndexOf('+');
            // For example, "1.4.2+abc123" becomes "1.4.2"; a string that begins with '+' is kept
            // whole because `plus` must be above 0.
            return plus > 0 ? info[..plus] : info; // drop the git hash for the user-visible version
        }
        // `ToString(3)` gives major.minor.build, e.g. "1.4.2".
        return asm.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    private string UserAgent() => $"HFTTrader/{Status.InstalledVersion} ({OsName()})";

    /// <summary>
    /// Stops the check loop only; telemetry requests already started are not cancelled.
    /// </summary>
    public void Dispose() { _cts.Cancel(); _cts.Dispose(); }

    /// <summary>
    /// Exposes setters only, so `Set` lambdas can assign fields but cannot read the status they are
    /// changing.
    /// </summary>
    private sealed class RefBox
    {
        public UpdateStatus S;
        public UpdatePhase Phase { set => S.Phase = value; }
        public string? FeedVersion { set => S.FeedVersion = value; }
        public int Progress { set => S.Progress = value; }
        public long SizeBytes { set => S.SizeBytes = value; }
        public string? Notes { set => S.Notes = value; }
        public DateTime LastCheckUtc { set => S.LastCheckUtc = value; }
        public string? Error { set => S.Error = value; }
    }
}
