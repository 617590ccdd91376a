/*
 * Manages account folders through the account store: listing, creating, renaming, deleting, and
 * starting or stopping every account in a folder. Resolve.Folder turns a name or id into a folder,
 * and a null result stands for the root, meaning accounts with no FolderId. The start and stop
 * tools accept the root, while rename and delete reject it. folder_start can wait for the accounts
 * it started by building an AccountTools from the same services this class receives, then awaiting
 * its WaitFor for each account in parallel.
 */
using System.ComponentModel;
using HFTTrader.Core.Mcp;
using HFTTrader.Core.Services;
using HFTTrader.Core.Trading;
using ModelContextProtocol.Server;

namespace HFTTrader.Mcp.Tools;

/// <summary>Account folders — flat, as MELRORO has them.</summary>
[McpServerToolType]
public sealed class FolderTools
{
    private readonly TcAccountStore _store;
    /// <summary>
    /// This and the next three services are used only to construct the AccountTools that waits in
    /// FolderStart.
    /// </summary>
    private readonly MarketDataStore _marketData;
    private readonly DuckDbSink _sink;
    private readonly TcValidationService _validation;
    private readonly TradingService _trading;

    public FolderTools(TcAccountStore store, MarketDataStore md, DuckDbSink sink,
                       TcValidationService validation, TradingService trading)
    {
        _store = store;
        _marketData = md;
        _sink = sink;
        _validation = validation;
        _trading = trading;
    }

    [McpServerTool(Name = "folder_start", Title = "Start all accounts in a folder", OpenWorld = true),
     McpScope(McpScope.Manage),
     Description("Start every stopped account in a folder (\"root\" = accounts in no folder) — the folder menu's Start All Accounts. Running accounts are left alone. With wait_seconds > 0 it waits (for all of them in parallel) until each is READY or fails, and reports each one's outcome and health verdict.")]
    public async Task<string> FolderStart(
        [Description("Folder name or id; \"root\" for the top level.")] string folder,
        [Description("Seconds to wait for every started account to reach READY, 0–180. Default 0.")] int waitSeconds = 0,
        CancellationToken ct = default)
    {
        var f = Resolve.Folder(_store, folder);
        // StartAll runs on the thread pool and returns the ids of the accounts it started. The
        // token can only stop the work before it begins, not once StartAll is running.
        var started = await Task.Run(() => _store.StartAll(f?.Id), ct);
        // Every account in the folder whose id StartAll did not return is listed as already
        // running, by name.
        var already = _store.AccountsIn(f?.Id).Where(a => !started.Contains(a.Id)).Select(a => a.Name).ToList();

        // Skips waiting when no wait was asked for or nothing was started, and reports the started
        // ids as names.
        if (waitSeconds <= 0 || started.Count == 0)
            return Json.Of(new { folder = f?.Name ?? "root", started = started.Select(Name).ToList(), alreadyRunning = already });

        var waiter = new AccountTools(_store, _marketData, _sink, _validation, _trading);
        // Accounts that can no longer be found by id are skipped. The waits run concurrently, so
        // three accounts that each wait up to 30 seconds finish in about 30 seconds, not 90.
        var results = await Task.WhenAll(started.Select(id => _store.Account(id)).Where(a => a != null)
            .Select(a => waiter.WaitFor(a!, "ready", waitSeconds, ct)));
        // allReady uses All, which is true over an empty result set, for example when none of the
        // started ids could be looked up.
        return Json.Of(new
        {
            folder = f?.Name ?? "root",
            alreadyRunning = already,
            accounts = results.Select(r => new { r.Health.Name, reached = r.Reached, r.Outcome, verdict = r.Health.Verdict, r.Health.Issues }).ToList(),
            allReady = results.All(r => r.Reached),
        });
    }

    [McpServerTool(Name = "folder_stop", Title = "Stop all accounts in a folder", Idempotent = true, OpenWorld = true),
     McpScope(McpScope.Manage),
     Description("Stop every running account in a folder (\"root\" = accounts in no folder) — the folder menu's Stop All Accounts. Configurations are kept.")]
    public async Task<string> FolderStop(
        [Description("Folder name or id; \"root\" for the top level.")] string folder,
        CancellationToken ct = default)
    {
        var f = Resolve.Folder(_store, folder);
        // stillRunning is read from the store after StopAll returns, so it shows what is still
        // running in the folder at that point.
        var stopped = await Task.Run(() => _store.StopAll(f?.Id), ct);
        return Json.Of(new { folder = f?.Name ?? "root", stopped = stopped.Select(Name).ToList(), stillRunning = _store.RunCounts(f?.Id).Running });
    }

    /// <summary>
    /// Falls back to the raw id when the account no longer exists, so result lists never hold
    /// nulls.
    /// </summary>
    private string Name(string id) => _store.Account(id)?.Name ?? id;

    [McpServerTool(Name = "folders_list", Title = "Folders", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("List the account folders (flat — MELRORO folders do not nest) with the accounts in each.")]
    public string FoldersList()
    {
        var accounts = _store.Accounts;
        // Folders and the accounts inside each one are ordered by their SortOrder, and accounts
        // are matched to a folder by FolderId.
        var folders = _store.Folders.OrderBy(f => f.SortOrder).Select(f => new
        {
            id = f.Id,
            name = f.Name,
            accounts = accounts.Where(a => a.FolderId == f.Id).OrderBy(a => a.SortOrder).Select(a => a.Name).ToList(),
        }).ToList();
        // Accounts with a null FolderId are the ones the start and stop tools address as "root".
        var unfiled = accounts.Where(a => a.FolderId == null).OrderBy(a => a.SortOrder).Select(a => a.Name).ToList();
        return Json.Of(new { folders, unfiled });
    }

    [McpServerTool(Name = "folder_create", Title = "Create folder", OpenWorld = false),
     McpScope(McpScope.Manage),
     Description("Create an account folder.")]
    public string FolderCreate([Description("Folder name.")] string name)
    {
        // A null name is treated as empty, and trimming means a name of only spaces is rejected.
        var n = (name ?? "").Trim();
        if (n.Length == 0) throw Fail.With("The folder needs a name.");
        // The duplicate check ignores case, so "Live" is refused when "live" already exists.
        if (_store.Folders.Any(f => string.Equals(f.Name, n, StringComparison.OrdinalIgnoreCase)))
            throw Fail.With($"A folder named \"{n}\" already exists.");
        var f = _store.CreateFolder(n);
        return Json.Of(new { created = true, id = f.Id, name = f.Name });
    }

    [McpServerTool(Name = "folder_rename", Title = "Rename folder", Idempotent = true, OpenWorld = false),
     McpScope(McpScope.Manage),
     Description("Rename an account folder.")]
    public string FolderRename(
        [Description("Folder name or id.")] string folder,
        [Description("New name.")] string name)
    {
        // A null from Resolve.Folder means the root, which cannot be renamed.
        var f = Resolve.Folder(_store, folder) ?? throw Fail.With("The root is not a folder.");
        var n = (name ?? "").Trim();
        if (n.Length == 0) throw Fail.With("The folder needs a name.");
        // The trimmed name is stored, and the response echoes that name rather than re-reading the
        // folder.
        _store.RenameFolder(f.Id, n);
        return Json.Of(new { renamed = true, id = f.Id, name = n });
    }

    [McpServerTool(Name = "folder_delete", Title = "Delete folder", Destructive = true, OpenWorld = false),
     McpScope(McpScope.Manage),
     Description("Delete an account folder. The accounts in it are NOT deleted — they move to the root.")]
    public string FolderDelete([Description("Folder name or id.")] string folder)
    {
        // The name in the response was captured before the delete, so it is still available after
        // the folder is removed.
        var f = Resolve.Folder(_store, folder) ?? throw Fail.With("The root cannot be deleted.");
        _store.DeleteFolder(f.Id);
        return Json.Of(new { deleted = true, id = f.Id, name = f.Name });
    }
}
