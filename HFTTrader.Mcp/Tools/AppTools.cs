/*
 * Serves two read-only MCP tools that describe the running instance as a whole rather than any one
 * account. app_info collects the version, head, data folder, process and machine details, MCP
 * scope flags and the account, folder and connector counts into one JSON object. app_logs filters
 * the in-memory app log buffer and returns the newest matching lines. The class keeps only the
 * injected service references and no state of its own.
 */
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using HFTTrader.Core.Mcp;
using HFTTrader.Core.Services;
using ModelContextProtocol.Server;
using MELRORO;

namespace HFTTrader.Mcp.Tools;

/// <summary>The view onto the instance itself: what is running, and its own log.</summary>
[McpServerToolType]
public sealed class AppTools
{
    private readonly TcAccountStore _store;
    private readonly McpControl _control;
    private readonly ConfigDb _db;
    private readonly AppLogBuffer _appLog;

    public AppTools(TcAccountStore store, McpControl control, ConfigDb db, AppLogBuffer appLog)
    {
        _store = store;
        _control = control;
        _db = db;
        _appLog = appLog;
    }

    /// <summary>The app's informational version, without the source-link suffix.</summary>
    public static string Version =>
        typeof(McpControl).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0] ??
        typeof(McpControl).Assembly.GetName().Version?.ToString() ?? "?";

    /// <summary>
    /// The data folder is derived from the database path, so it is whatever folder holds that file.
    /// </summary>
    [McpServerTool(Name = "app_info", Title = "HFT Trader instance", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Identify the HFT Trader instance behind this MCP server: version, which head (desktop app or dev host), its data folder, the MCP scopes currently enabled, and account counts. Call this first — a dev/test host and the user's real app look identical otherwise.")]
    public string AppInfo()
    {
        // Takes the account list once, so the total and the running count are computed over the
        // same list.
        var all = _store.Accounts;
        // Asks the store for each account's runtime state by id and counts the ones marked
        // Running.
        var running = all.Count(r => _store.State(r.Id).Running);
        return Json.Of(new
        {
            app = "HFT Trader",
            version = Version,
            head = _control.Head,
            dataDir = Path.GetDirectoryName(_db.DbPath),
            dbPath = _db.DbPath,
            processId = Environment.ProcessId,
            machine = Environment.MachineName,
            os = RuntimeInformation.OSDescription,
            now = DateTime.UtcNow,
            mcp = new { url = _control.Url, enabled = true, manageEnabled = _control.ManageEnabled, tradingEnabled = _control.TradingEnabled },
            accounts = new { total = all.Count, running, folders = _store.Folders.Count },
            connectorTypes = TCAdapterRegistry.GetAvailableAdapterTypes().Count(),
        });
    }

    [McpServerTool(Name = "app_logs", Title = "App logs", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Read the app's own log (the APP LOGS dock): boot, accounts, symbols, trading, mcp and framework lines — not the connector logs (use account_logs for those). Newest first.")]
    public string AppLogs(
        [Description("Lowest level to include: DEBUG, INFO, WARN or ERROR. Default INFO.")] string? minLevel = null,
        [Description("Only lines whose category equals this (e.g. boot, trading, symbols, mcp).")] string? category = null,
        [Description("Only lines containing this text (case-insensitive).")] string? contains = null,
        [Description("Max lines, 1–500. Default 100.")] int limit = 100)
    {
        // Parsing ignores case, and a null or unparseable level falls back to Info rather than
        // failing the call.
        var min = Enum.TryParse(minLevel ?? nameof(AppLogLevel.Info), true, out AppLogLevel l) ? l : AppLogLevel.Info;

        // The whole buffer is taken and filtered before the limit is applied, so the limit counts
        // matching lines, not raw lines. The level filter keeps a line when its level compares
        // greater than or equal to the minimum. The text filter also searches the exception text.
        // Results are sorted by Seq descending to put the newest first. The limit is clamped: 0 or
        // -5 becomes 1, and 1000 becomes 500.
        var lines = _appLog.Snapshot(int.MaxValue)
            .Where(e => e.Level >= min)
            .Where(e => category == null || string.Equals(e.Category, category, StringComparison.OrdinalIgnoreCase))
            .Where(e => contains == null || e.Message.Contains(contains, StringComparison.OrdinalIgnoreCase) ||
                        (e.Exception?.Contains(contains, StringComparison.OrdinalIgnoreCase) == true))
            .OrderByDescending(e => e.Seq)
            .Take(Math.Clamp(limit, 1, 500))
            .Select(e => new { e.Seq, e.Utc, Level = e.Level.ToString().ToUpperInvariant(), e.Category, e.Message, e.Exception })
            .ToList();

        // count is the number of lines returned after the limit, not the number that matched.
        return Json.Of(new { count = lines.Count, lines });
    }
}
