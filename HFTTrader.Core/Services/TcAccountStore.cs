using System.Collections.Concurrent;
using System.Globalization;
using MELRORO;

namespace HFTTrader.Core.Services;

/// <summary>
/// The trading library's accounts: folders, CRUD, live state.
/// </summary>
public sealed partial class TcAccountStore : IDisposable
{
    /// <summary>How long to wait for a connector to answer a catalog reload before showing the book we already have.</summary>
    private static readonly TimeSpan ReloadCatalogTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Called with each newly created connector and its account, before the connector starts, so the
    /// trading engines can attach to it. Null leaves the connector bare.
    /// </summary>
    public Action<ITCAdapter, TCAccountRecord>? AdapterCreated { get; set; }

    /// <summary>Called with the account id after its connector is stopped, so the engines can release
    /// what they hold for it.</summary>
    public Action<string>? AdapterStopped { get; set; }

    private readonly ConfigDb _db;
    private readonly MarketDataStore _md;
    private readonly List<TCFolderRecord> _folders = [];
    private readonly List<TCAccountRecord> _accounts = [];
    private readonly ConcurrentDictionary<string, ITCAdapter> _adapters = new();   // account id → running connector
    private readonly ConcurrentDictionary<(long Itaid, string Key), SymbolInfo> _symCache = new();
    /// <summary>
    /// The connector catalog size each account's book was last merged at, by account id. While it is
    /// unchanged, <c>LoadBook</c> returns the saved book without merging again.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _bookSig = new();
    private readonly object _gate = new();

    /// <summary>
    /// The constructor loads folders and accounts at once, so every getter works before any other
    /// call.
    /// </summary>
    public TcAccountStore(ConfigDb db, MarketDataStore md) { _db = db; _md = md; Reload(); }

    public ConfigDb Db => _db;
    public event Action? Changed;
    /// <summary>Receives each started connector with its account id. Set by the UI; a no-op by default.</summary>
    public Action<ITCAdapter, string>? LogCapture { get; set; }

    // --- folders & accounts (cached) ---

    public IReadOnlyList<TCFolderRecord> Folders { get { lock (_gate) return _folders.OrderBy(f => f.SortOrder).ThenBy(f => f.Name, StringComparer.Ordinal).ToList(); } }

    /// <summary>
    /// This returns a copy taken under the lock, so callers may enumerate it while accounts are
    /// added or removed.
    /// </summary>
    public IReadOnlyList<TCAccountRecord> Accounts { get { lock (_gate) return _accounts.ToList(); } }

    /// <summary>The connector factories the library knows, for the "Add account" picker.</summary>
    public static IReadOnlyList<TCAdapterTypeInfo> AdapterTypes =>
        TCAdapterRegistry.GetAvailableAdapterTypes().OrderBy(t => t.DisplayName, StringComparer.Ordinal).ToList();

    public static TCAdapterTypeInfo? AdapterType(string typeName) => TCAdapterRegistry.GetAdapterType(typeName);

    public IReadOnlyList<TCAccountRecord> AccountsIn(string? folderId)
    {
        // The order is by sort number, then by name as a tie-break, so accounts with equal numbers
        // still list in a stable order.
        lock (_gate) return _accounts.Where(a => a.FolderId == folderId).OrderBy(a => a.SortOrder).ThenBy(a => a.Name, StringComparer.Ordinal).ToList();
    }

    public TCAccountRecord? Account(string id) { lock (_gate) return _accounts.FirstOrDefault(a => a.Id == id); }

    /// <summary>
    /// Both lists are replaced under one lock, so readers never see folders from one load and
    /// accounts from another.
    /// </summary>
    public void Reload()
    {
        lock (_gate)
        {
            _folders.Clear(); _folders.AddRange(_db.GetTcFolders());
            _accounts.Clear(); _accounts.AddRange(_db.GetTcAccounts());
        }
        Raise();
    }

    // --- CRUD ---

    public TCFolderRecord CreateFolder(string name)
    {
        // A new folder's sort number equals the current folder count, so it sorts last. The name
        // is trimmed before the emptiness check, so whitespace-only names are refused.
        var f = new TCFolderRecord { Name = name.Trim(), SortOrder = Folders.Count };
        if (f.Name.Length == 0) throw new ArgumentException("A folder needs a name.", nameof(name));
        _db.SaveTcFolder(f);
        lock (_gate) _folders.Add(f);
        Raise();
        return f;
    }

    public void RenameFolder(string id, string name)
    {
        // Folders hands out the cached objects themselves, so the edit below changes the cache in
        // place before Reload replaces it from the database.
        var f = Folders.FirstOrDefault(x => x.Id == id);
        if (f is null) return;
        f.Name = name.Trim(); f.UpdatedAt = DateTime.UtcNow;
        _db.SaveTcFolder(f);
        Reload();
    }

    /// <summary>Removing a folder moves its accounts to the top level rather than deleting them.</summary>
    public void DeleteFolder(string id)
    {
        _db.DeleteTcFolder(id);
        Reload();
        Renumber(null);                    // the orphans landed in the top level (NULL folder) but keep their old sort numbers
        RenumberFolders();                 // and the surviving folders no longer count the deleted one above them
    }

    /// <summary>Move a folder to position <paramref name="index"/> among the folders.</summary>
    public void ReorderFolder(string id, int index)
    {
        var all = Folders.ToList();
        var hit = all.FirstOrDefault(x => x.Id == id);
        if (hit is null) return;
        all.Remove(hit);
        // Clamping turns any out-of-range index into the first or last place. With 4 other
        // folders, an index of 9 lands at 4, the end.
        all.Insert(Math.Clamp(index, 0, all.Count), hit);
        for (var i = 0; i < all.Count; i++)
            if (all[i].SortOrder != i) { all[i].SortOrder = i; all[i].UpdatedAt = DateTime.UtcNow; _db.SaveTcFolder(all[i]); }
        Raise();
    }

    private void RenumberFolders()
    {
        // Folders is already sorted by sort number then name, so renumbering keeps the visible
        // order and only closes gaps.
        var all = Folders;
        for (var i = 0; i < all.Count; i++)
            if (all[i].SortOrder != i) { all[i].SortOrder = i; all[i].UpdatedAt = DateTime.UtcNow; _db.SaveTcFolder(all[i]); }
    }

    /// <summary>Account names are unique (within the library), case-insensitively — two accounts must not share one.</summary>
    public bool NameAvailable(string name, string? exceptId = null)
    {
        var n = name.Trim(); if (n.Length == 0) return false;
        // exceptId lets a rename keep the account's own name, including a change of letter case
        // only.
        lock (_gate) return !_accounts.Any(a => a.Id != exceptId && string.Equals(a.Name, n, StringComparison.OrdinalIgnoreCase));
    }

    public TCAccountRecord CreateAccount(string adapterType, string name, string settingsJson,
        string? folderId = null, bool autoStartOnBoot = false, string? symbolsJson = null)
    {
        var n = name.Trim(); if (n.Length == 0) throw new ArgumentException("An account needs a name.", nameof(name));
        if (!NameAvailable(n)) throw new InvalidOperationException("An account named \"" + n + "\" already exists.");
        if (AdapterType(adapterType) is null) throw new ArgumentException("Unknown adapter type: " + adapterType, nameof(adapterType));
        // The number is taken from the database counter before any record exists, so a failed save
        // below still consumes it.
        var itaid = _db.NextTcItaid();
        var rec = new TCAccountRecord
        {
            Id = itaid.ToString(CultureInfo.InvariantCulture),   // the id IS the account number — stable forever
            InternalTradingAccountId = itaid,
            Name = n,
            AdapterType = adapterType,
            SettingsJson = string.IsNullOrWhiteSpace(settingsJson) ? "{}" : settingsJson,
            FolderId = folderId,
            AutoStartOnBoot = autoStartOnBoot,
            SymbolsJson = symbolsJson,
            SortOrder = AccountsIn(folderId).Count,
            CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow,
        };
        _db.SaveTcAccount(rec);
        lock (_gate) _accounts.Add(rec);
        Raise();
        return rec;
    }

    /// <summary>
    /// Update an account's editable settings. <paramref name="settingsJson"/> is the user's full
    /// settings form, applied to the stored settings through <see cref="TcSettingsSecrets.ApplyEdit"/>.
    /// Setting <paramref name="clearFolder"/> moves the account back to the top level.
    /// </summary>
    public void UpdateAccount(string id, string? name = null, string? settingsJson = null,
        string? folderId = null, bool? autoStartOnBoot = null, string? symbolsJson = null, bool clearFolder = false)
    {
        var rec = Account(id); if (rec is null) return;
        if (name is not null)
        {
            var n = name.Trim(); if (n.Length == 0) throw new ArgumentException("An account needs a name.", nameof(name));
            if (!NameAvailable(n, id)) throw new InvalidOperationException("An account named \"" + n + "\" already exists.");
            rec.Name = n;
        }
        if (settingsJson is not null) rec.SettingsJson = TcSettingsSecrets.ApplyEdit(rec.AdapterType, rec.SettingsJson, settingsJson);
        // clearFolder wins over folderId, and a null folderId without clearFolder leaves the
        // folder as it was.
        if (clearFolder) rec.FolderId = null; else if (folderId is not null) rec.FolderId = folderId;
        if (autoStartOnBoot is not null) rec.AutoStartOnBoot = autoStartOnBoot.Value;
        // An empty string clears the saved book to null, while null leaves it unchanged.
        if (symbolsJson is not null) rec.SymbolsJson = symbolsJson.Length == 0 ? null : symbolsJson;
        rec.UpdatedAt = DateTime.UtcNow;
        _db.SaveTcAccount(rec);
        Raise();
    }

    /// <summary>
    /// Persist the connection diagnostics the connector's validation already resolved (host →
    /// IP + ping), so the accounts grid shows "what we connected to" without re-resolving on
    /// every refresh.
    /// </summary>
    /// <returns>False when there is nothing to persist (unknown account, or a probe that ran no attempt).</returns>
    public bool RecordValidationProbe(string id, TCValidationResult? result)
    {
        if (result is null || Account(id) is not { } rec) return false;
        // A result that made no connection attempt is not written, so the last real host, IP and
        // ping survive.
        if (!HasProbe(result)) return false;
        rec.LastHostOrIp = string.IsNullOrWhiteSpace(result.HostOrIp) ? null : result.HostOrIp;
        rec.LastResolvedIp = string.IsNullOrWhiteSpace(result.ResolvedIp) ? null : result.ResolvedIp;
        rec.LastPingMs = result.PingMs;
        rec.LastPingAt = result.PingQueriedAt;
        rec.UpdatedAt = DateTime.UtcNow;
        _db.SaveTcAccount(rec);
        Raise();
        return true;
    }

    /// <summary>
    /// Move an account to folder <paramref name="folderId"/> (null = top level). <paramref name="index"/>
    /// puts it at that position among the target folder's cards; the default (int.MaxValue) puts it at
    /// the end. Returns without raising when the account or the target folder is unknown.
    /// </summary>
    public void MoveAccount(string id, string? folderId, int index = int.MaxValue)
    {
        var rec = Account(id); if (rec is null) return;
        // A null folder means the top level and is always accepted. Any other id must still exist.
        if (folderId is not null && Folders.All(f => f.Id != folderId)) return;   // unknown folder (deleted in between)
        var oldFolder = rec.FolderId;
        var ordered = AccountsIn(folderId).Where(a => a.Id != id).ToList();
        // The default int.MaxValue clamps to ordered.Count, so the account is appended after the
        // target folder's other accounts.
        ordered.Insert(Math.Clamp(index, 0, ordered.Count), rec);
        rec.FolderId = folderId; rec.UpdatedAt = DateTime.UtcNow;
        // Persist renumbers the whole target folder 0..n-1, which also fixes any gaps it already
        // had.
        Persist(ordered);
        if (oldFolder != folderId) Renumber(oldFolder);   // the old folder closes the gap; the new insertion already opened one
        Raise();
    }

    /// <summary>Renumber <paramref name="folderId"/>'s accounts 0, 1, 2 … in their current order.</summary>
    private void Renumber(string? folderId) => Persist(AccountsIn(folderId).ToList());

    private void Persist(List<TCAccountRecord> ordered)
    {
        for (var i = 0; i < ordered.Count; i++)
        {
            ordered[i].SortOrder = i;
            ordered[i].UpdatedAt = DateTime.UtcNow;
            _db.SaveTcAccount(ordered[i]);
        }
    }

    public void DeleteAccount(string id)
    {
        // The folder is read before the record goes, since Renumber needs it after removal.
        var folder = Account(id)?.FolderId;
        Stop(id);
        _db.DeleteTcAccount(id);
        // Trading rows are removed on a best-effort basis. A failure there still lets the account
        // itself be deleted.
        try { _db.DeleteTrading(id); } catch { }      // its orders/positions/fills go with it
        lock (_gate) _accounts.RemoveAll(a => a.Id == id);
        Renumber(folder);                              // close the gap it left, or the next insert into that folder lands out of line
        Raise();
    }

    // --- live state ---

    public TcAccountState State(string accountId) =>
        _adapters.TryGetValue(accountId, out var a)
            ? new TcAccountState(a.ConnectionStatus, a.ProgressStatus, true)
            : new TcAccountState(TCConnectionStatus.DISCONNECTED, TCConnectionProgressStatus.NOT_STARTED, false);

    public ITCAdapter? Adapter(string accountId) => _adapters.TryGetValue(accountId, out var a) ? a : null;

    /// <summary>
    /// Start the account's connector with its DB settings, feeding its quotes into the market data store.
    /// </summary>
    public void Start(string accountId)
    {
        // A second Start for an account that is already running does nothing. Stop has to come
        // first for new settings to take effect.
        var rec = Account(accountId); if (rec is null || _adapters.ContainsKey(accountId)) return;
        var settings = TCAdapterRegistry.DeserializeSettings(rec.AdapterType, rec.SettingsJson);
        settings.ID = rec.Id;                        // the id is the account number
        var adapter = TCAPI.Create(settings);
        // The library takes an int, so the account number is narrowed here.
        adapter.InternalTradingAccountId = (int)rec.InternalTradingAccountId;
        adapter.OnConnectionChange = _ => Raise();
        adapter.OnConnectionProgress = _ => Raise();
        var itaid = Itaid(rec);
        // Symbol info and quotes are only delivered when these are on. Set BEFORE Start().
        adapter.EnabledSymbolInfoBase = true;
        adapter.EnabledQuoteBase = true;
        // Every catalog update merges the saved book with the new symbols, so new broker symbols
        // show up in the editor without a manual reload.
        adapter.OnSymbolsUpdate = _ => { try { if (Account(accountId) is { } cur) LoadBook(cur, adapter); } catch { /* display table must not throw inside the callback */ } Raise(); };
        adapter.OnQuote = q =>
        {
            var info = adapter.GetSymbolInfo(q.SymbolKey);
            // Quotes for a symbol missing from the catalog still reach the market data store,
            // under a cached fallback built from the quote's own key and name.
            _md.OnTick(itaid, info is not null ? SymbolOf(itaid, info) : _symCache.GetOrAdd((itaid, q.SymbolKey), _ => new SymbolInfo(q.SymbolKey, q.Name, 5, null, ContractSizeSource.Assumed)), q.Bid, q.Ask);
        };
        // The connector is registered before the hooks run and before Start, so Adapter() and
        // State() already find it from inside early callbacks.
        if (!_adapters.TryAdd(accountId, adapter)) return;
        try { LogCapture?.Invoke(adapter, accountId); } catch { /* a bad logger factory must not abort the start */ }
        try { AdapterCreated?.Invoke(adapter, rec); }                  // attach before connect — a fill may arrive in the first frames
        catch (Exception e)
        {
            // Without the hooks the account connects while the trading surface stays empty, so name the miss.
            AppLog.Warn("trading", $"{accountId}: trading hooks not wired: {e.Message}");
        }
        // The subscribe lists are read from the saved book at start time. Edits made later reach a
        // running connector only through the live calls in the symbol methods.
        try { adapter.Start(SubscribeList(rec), TCSymbolConfigs.ParseOrderBooksToSubscribe(rec.SymbolsJson)); }
        catch { Stop(accountId); throw; }
        Raise();
    }

    /// <summary>
    /// Stop the account's connector and forget it. Deliberately does NOT release its
    /// InternalTradingAccountId — stop/start is a reconnect; delete is gone.
    /// </summary>
    public void Stop(string accountId)
    {
        // TryRemove makes Stop a no-op for an account that is not running, and ensures two
        // concurrent stops release the connector only once.
        if (!_adapters.TryRemove(accountId, out var a)) return;
        // A connector that throws while stopping is still removed from the library's manager and
        // still reported as stopped.
        try { a.Stop(); } catch { }
        TCAPI.GetManager().RemoveAdapter(a);          // keep the library's registry in step
        try { AdapterStopped?.Invoke(accountId); } catch { /* buffer release must not abort the stop */ }
        Raise();
    }

    /// <summary>
    /// Start every account marked to start on boot.
    /// </summary>
    public void StartAutoStartAccounts()
    {
        foreach (var a in Accounts.Where(a => a.AutoStartOnBoot))
            try { Start(a.Id); } catch { /* one bad account must not stop the rest */ }
    }

    /// <summary>
    /// Start every stopped account in a folder and return the ids actually started (already-running
    /// ones are skipped). A per-account start failure is logged, not thrown, and the rest still start.
    /// </summary>
    public IReadOnlyList<string> StartAll(string? folderId)
    {
        var started = new List<string>();
        foreach (var a in AccountsIn(folderId))
        {
            if (_adapters.ContainsKey(a.Id)) continue;      // already running — leave it be
            try { Start(a.Id); started.Add(a.Id); }
            catch (Exception e) { AppLog.Warn("accounts", $"{a.Name}: start failed: {e.Message}"); }
        }
        if (started.Count > 0) AppLog.Info("accounts", $"started {started.Count} account(s) in {FolderLabel(folderId)}");
        return started;
    }

    /// <summary>
    /// Stop every running account in a folder and return the ids that were stopped. Stopped ones are skipped.
    /// </summary>
    public IReadOnlyList<string> StopAll(string? folderId)
    {
        var stopped = new List<string>();
        foreach (var a in AccountsIn(folderId))
        {
            if (!_adapters.ContainsKey(a.Id)) continue;     // not running
            Stop(a.Id);
            stopped.Add(a.Id);
        }
        if (stopped.Count > 0) AppLog.Info("accounts", $"stopped {stopped.Count} account(s) in {FolderLabel(folderId)}");
        return stopped;
    }

    /// <summary>How many accounts in a folder are running vs stopped — for the folder buttons' enabled states.</summary>
    public (int Running, int Stopped) RunCounts(string? folderId)
    {
        var all = AccountsIn(folderId);
        var running = all.Count(a => _adapters.ContainsKey(a.Id));
        return (running, all.Count - running);
    }

    /// <summary>
    /// An id with no matching folder falls back to the id itself in the log text.
    /// </summary>
    private string FolderLabel(string? folderId) => folderId is null ? "the top level" : "folder \"" + (Folders.FirstOrDefault(f => f.Id == folderId)?.Name ?? folderId) + "\"";

    /// <summary>The account's number — what the library identifies an account by: its <c>InternalTradingAccountId</c>.</summary>
    public static long Itaid(TCAccountRecord rec) => rec.InternalTradingAccountId;

    /// <summary>The account whose number the library reported. Null for an unknown number.</summary>
    public TCAccountRecord? ByItaid(long itaid) { lock (_gate) return _accounts.FirstOrDefault(a => (long)a.InternalTradingAccountId == itaid); }

    /// <summary>The account's display name by its number, falling back to "#number".</summary>
    public string NameOf(long itaid) => ByItaid(itaid)?.Name ?? $"#{itaid}";

    /// <summary>An account's dot colour: the stored tag when set and valid, else gray.</summary>
    public string ColorOf(string accountId)
    {
        var raw = Account(accountId)?.Color;
        var hex = raw is not null ? AccountPalette.NormalizeHex(raw) : null;
        return hex ?? "gray";
    }

    /// <summary>The dot colour of the account behind an itaid. Gray for an account that is gone.</summary>
    public string ColorOfItaid(long itaid)
    {
        var rec = ByItaid(itaid);
        return rec is not null ? ColorOf(rec.Id) : "gray";
    }

    /// <summary>
    /// Store an account's dot colour — the normalized "#rrggbb" form, or "gray" (or empty) to clear
    /// back to the fallback.
    /// </summary>
    /// <exception cref="ArgumentException">Not gray, and not a "#rrggbb" colour.</exception>
    public void SetColor(string accountId, string? color)
    {
        string? hex = null;
        // Whitespace, "gray" or null all store null, which ColorOf turns back into gray.
        if (!string.IsNullOrWhiteSpace(color) && color.Trim() != "gray")
            hex = AccountPalette.NormalizeHex(color)
                  ?? throw new ArgumentException("Not a #rrggbb colour: " + color, nameof(color));
        // The lookup, the field change and the save run under the lock so a concurrent Reload
        // cannot swap the record between them.
        lock (_gate)
        {
            var rec = _accounts.FirstOrDefault(a => a.Id == accountId);
            if (rec is null) return;
            rec.Color = hex;
            _db.SaveTcAccount(rec);
        }
        Raise();
    }

    /// <summary>
    /// The account's symbol catalog from its running connector, cached by (itaid, symbol key) and
    /// sorted by name. Empty while the account is stopped.
    /// </summary>
    public IReadOnlyList<SymbolInfo> Catalog(string accountId)
    {
        if (Account(accountId) is not { } rec || Adapter(accountId) is not { } adapter) return Array.Empty<SymbolInfo>();
        var itaid = Itaid(rec);
        // Each row goes through SymbolOf, so Catalog reuses the same cached SymbolInfo the quote
        // feed uses.
        return adapter.Symbols.Values.Select(s => SymbolOf(itaid, s)).OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>How many symbols the account's connector has catalogued.</summary>
    public int CatalogCount(string accountId) => (int)(Adapter(accountId)?.SymbolsCount ?? 0);

    /// <summary>
    /// Every running connector with its account number — a snapshot.
    /// </summary>
    public IReadOnlyList<(long Itaid, ITCAdapter Adapter)> RunningAdapters()
    {
        var list = new List<(long, ITCAdapter)>();
        foreach (var (id, adapter) in _adapters)
            if (Account(id) is { } rec) list.Add((Itaid(rec), adapter));
        return list;
    }

    /// <summary>The quote counter of one symbol on a running account, looked up by its key; null otherwise.</summary>
    public TCCounter? SymbolCounter(string accountId, string symbolKey)
    {
        var adapter = Adapter(accountId);
        if (adapter is null) return null;
        try { return adapter.Quotes.TryGetValue(symbolKey, out var q) ? q.Counter : null; }
        catch { return null; }
    }

    /// <summary>The account's quote item for a symbol — null when the account is stopped or has no quote item for it.</summary>
    public TCQuoteItem? QuoteItem(string accountId, string symbolKey)
    {
        var adapter = Adapter(accountId);
        if (adapter is null) return null;
        try { return adapter.Quotes.TryGetValue(symbolKey, out var q) ? q : null; }
        catch { return null; }
    }

    /// <summary>The account's process-level quote counter.</summary>
    public TCCounter? AccountCounter(string accountId)
    {
        try { return Adapter(accountId)?.CounterQuotes; }
        catch { return null; }
    }

    public long MsgsPerSec()
    {
        long sum = 0;
        // Connectors without a counter add zero, so a stopped or starting connector does not break
        // the sum.
        foreach (var a in _adapters.Values) sum += a.CounterQuotes?.ProcessedPerSecond ?? 0;
        return sum;
    }

    /// <summary>Messages per second for one account — same counter as the sum, scoped to a single account.</summary>
    public long MsgsPerSec(string accountId) => Adapter(accountId)?.CounterQuotes?.ProcessedPerSecond ?? 0;

    public int SubscribedCount(string accountId)
    {
        var a = Adapter(accountId); if (a is null) return 0;
        var c = 0;
        // Only items marked subscribed are counted. Items the connector merely knows of are not.
        foreach (var kv in a.Quotes) if (kv.Value.IsSubscribed) c++;
        return c;
    }

    public bool IsSubscribed(string accountId, string symbolKey) =>
        Adapter(accountId) is { } a && a.Quotes.TryGetValue(symbolKey, out var q) && q.IsSubscribed;

    // --- symbol toggles: the account's symbols JSON is the editable symbol book ---

    /// <summary>
    /// Whether the symbol grid may offer editing for this account: there is a saved symbol book,
    /// or the running connector has a catalog.
    /// </summary>
    public bool SymbolsEditable(string accountId) =>
        Account(accountId) is { } rec && (TcSymbolBook.Read(rec.SymbolsJson).Count > 0 || Adapter(accountId)?.Symbols.Count > 0);

    /// <summary>One row of the editable symbol book: our overrides, merged with the adapter's
    /// catalog and the live subscription and order-book state.</summary>
    public readonly record struct TcSymbolRow(
        ushort Itasid, int Ismid, string Mapping, string SymbolKey, string Name, int Digits,
        bool AutoSubscribe, bool Live,
        bool AutoSubscribeOrderBook = false,
        bool BookLive = false,
        BookAvailability BookAvailable = BookAvailability.Unknown,
        int DepthLevels = 0);

    public enum BookAvailability
    {
        /// <summary>No order book for this symbol: the connector type streams none, or the connector says the symbol has none.</summary>
        None,
        /// <summary>The connector has not said yet (not running, or no catalog yet).</summary>
        Unknown,
        /// <summary>The connector supports an order book for it.</summary>
        Yes,
    }

    /// <summary>
    /// Whether the account's connector type streams order books at all (its feature flags).
    /// Constant per adapter type, so it does not track the connection.
    /// </summary>
    public bool SupportsOrderBook(string accountId) =>
        Account(accountId) is { } rec && SupportsOrderBook(rec);

    private static bool SupportsOrderBook(TCAccountRecord rec) =>
        AdapterType(rec.AdapterType)?.FeatureFlags.EnabledOrderBookBase == true;

    /// <summary>
    /// What the connector says about one symbol's order book. No live adapter, or one that has not
    /// built its catalog yet (<c>Symbols.Count == 0</c>), says <see cref="BookAvailability.Unknown"/>.
    /// </summary>
    private static BookAvailability BookAvailabilityOf(bool connectorBooks, ITCAdapter? adapter, string symbolKey) =>
        !connectorBooks ? BookAvailability.None
        : adapter is null || adapter.Symbols.Count == 0 ? BookAvailability.Unknown
        : adapter.SymbolSupportsOrderBook(symbolKey) ? BookAvailability.Yes
        : BookAvailability.None;

    /// <summary>Outcome of a single symbol's order-book toggle.</summary>
    public readonly record struct BookToggleResult(bool Ok, string Message);

    /// <summary>
    /// Flip one symbol's saved AutoSubscribeOrderBook toggle, which <see cref="Start"/> replays at
    /// connect time. On a live connector it also subscribes (or drops) the book right away, so a
    /// refusal is reported and the toggle is left as it was. A symbol the connector says has no
    /// order book is refused on subscribe.
    /// </summary>
    public BookToggleResult SetOrderBookSubscription(string accountId, string symbolKey, bool on)
    {
        if (Account(accountId) is not { } rec)
            return new(false, "No such account.");
        if (on && !SupportsOrderBook(rec))
            return new(false, (AdapterType(rec.AdapterType)?.DisplayName ?? rec.AdapterType) + " does not stream order books.");
        var adapter = Adapter(accountId);
        var cfgs = LoadBook(rec, adapter);              // the same merge the editor shows
        // An account that has never run and has no saved book has nothing to toggle. Its rows only
        // appear after a catalog merge.
        if (cfgs.Count == 0)
            return new(false, "The account has no symbol list yet. Start it once to load the catalog.");
        var hit = cfgs.FirstOrDefault(c => c.SymbolKey.Equals(symbolKey, StringComparison.OrdinalIgnoreCase));
        if (hit is null) return new(false, "Symbol '" + symbolKey + "' is not in this account's list.");
        // Order-book support for the connector type was already checked above, so the true passed
        // here only asks about this one symbol. With no catalog yet the answer is Unknown, which
        // is let through.
        if (on && BookAvailabilityOf(connectorBooks: true, adapter, hit.SymbolKey) == BookAvailability.None)
            return new(false, "The broker publishes no order book for " + hit.SymbolKey + ".");
        var note = on ? "Order book on." : "Order book off.";
        var subscribed = true;
        // The live subscribe or unsubscribe runs only once the connector has a catalog. Otherwise
        // only the saved toggle changes, and Start replays it at the next connect.
        if (adapter is not null && adapter.Symbols.Count > 0)      // live connector → act now
        {
            string? why = null;
            // This captures the refusal message for this one symbol only. Subscribe callbacks for
            // other symbols that arrive during the call are ignored.
            void Hook(TCOrderBookItem i, bool ok) { if (!ok && i.SymbolKey == hit.SymbolKey) why = i.SubscriptionMessage; }
            try
            {
                if (on)
                {
                    // A book that is already subscribed is left alone and counts as success, so
                    // turning it on twice does not subscribe twice.
                    if (!adapter.OrderBooks.ContainsKey(hit.SymbolKey))
                    {
                        // The hook is attached just for the duration of the subscribe call and
                        // always detached in the finally. Without that, every later book
                        // subscription on this connector would write into this call's local.
                        adapter.OnOrderBookSubscribe += Hook;
                        try { subscribed = adapter.SubscribeOrderBook(hit.SymbolKey); }
                        finally { adapter.OnOrderBookSubscribe -= Hook; }
                    }
                }
                else if (adapter.OrderBooks.ContainsKey(hit.SymbolKey))
                    adapter.UnsubscribeOrderBook(hit.SymbolKey);
            }
            catch (Exception e) { subscribed = false; why = e.Message; }
            if (!subscribed) note = why ?? "The connector refused the order book.";
        }
        // The saved toggle is written only after the connector accepted, so the book and the live
        // state never disagree after a refusal.
        if (!subscribed) return new(false, note);         // refused: the saved toggle stays as it was
        hit.AutoSubscribeOrderBook = on;
        SaveBook(rec, cfgs);
        Raise();
        return new(true, note);
    }

    /// <summary>The live order books of one account — the screen's OrderBook window.</summary>
    public IReadOnlyList<TcOrderBookRow> OrderBookRows(string accountId)
    {
        var adapter = Adapter(accountId);
        if (adapter is null) return Array.Empty<TcOrderBookRow>();
        return adapter.OrderBooks.Values.OrderBy(i => i.SymbolKey, StringComparer.OrdinalIgnoreCase)
            .Select(i => BookRow(adapter, i)).ToList();
    }

    /// <summary>One symbol's book — the OrderBook window's detail pane. Null when the account is
    /// stopped or there is no book for the symbol yet.</summary>
    public TcOrderBookRow? OrderBookRow(string accountId, string symbolKey)
    {
        var adapter = Adapter(accountId);
        return adapter is not null && adapter.OrderBooks.TryGetValue(symbolKey, out var i)
            ? BookRow(adapter, i) : null;
    }

    /// <summary>One book's row, with the account's latest quote for the same symbol once the quote feed has processed one.</summary>
    private static TcOrderBookRow BookRow(ITCAdapter adapter, TCOrderBookItem i)
    {
        double? bid = null, ask = null;
        // The quote is shown only once at least one was processed. Otherwise bid and ask stay null
        // instead of showing unset prices.
        if (adapter.Quotes.TryGetValue(i.SymbolKey, out var q) && q.Processed > 0) { bid = q.Bid; ask = q.Ask; }
        return new TcOrderBookRow(i.SymbolKey, i.Name, i.Digits, i.Last, i.Processed, i.Counter.ProcessedPerSecond,
            i.DroppedLevels, i.PrunedLevels, i.CrossedBooks, bid, ask, i.Resyncs);
    }

    /// <remarks>
    /// The Dropped / Pruned / Crosses columns exist so a thin book is diagnosable: they are zero on a
    /// healthy book and nonzero otherwise. QuoteBid / QuoteAsk are the account's latest quote for the
    /// same symbol, null until one was processed.
    /// </remarks>
    public readonly record struct TcOrderBookRow(string SymbolKey, string Name, int Digits, TCOrderBook? Last,
        long Processed, long PerSecond, long DroppedLevels, long PrunedLevels, long CrossedBooks,
        double? QuoteBid, double? QuoteAsk,
        long Resyncs = 0);

    /// <summary>The account's symbol book, merged with the connector's catalog and the live quote and
    /// order-book subscription state.</summary>
    /// <returns>Rows sorted by symbol key, case-insensitively.</returns>
    public IReadOnlyList<TcSymbolRow> SymbolBook(string accountId)
    {
        if (Account(accountId) is not { } rec) return Array.Empty<TcSymbolRow>();
        var adapter = Adapter(accountId);
        var cfgs = LoadBook(rec, adapter);
        var connectorBooks = SupportsOrderBook(rec);
        return cfgs.OrderBy(c => c.SymbolKey, StringComparer.OrdinalIgnoreCase).Select(c =>
        {
            var itasid = c.InternalTradingAccountSymbolId;
            var ismid = c.MappingIsmid;
            // Live reflects the connector's actual subscription, which can differ from the saved
            // AutoSubscribe toggle.
            var subscribed = adapter is not null && adapter.Quotes.TryGetValue(c.SymbolKey, out var q) && q.IsSubscribed;
            var subscribedBook = c.AutoSubscribeOrderBook;
            var bookLive = adapter is not null && adapter.OrderBooks.TryGetValue(c.SymbolKey, out var item) && item.IsSubscribed;
            var declared = BookAvailabilityOf(connectorBooks, adapter, c.SymbolKey);
            // Depth is 0 while stopped or when the connector has no info for the key.
            var depth = adapter?.GetSymbolInfo(c.SymbolKey)?.DepthLevels ?? 0;
            return new TcSymbolRow(itasid, ismid,
                c.SymbolMapping, c.SymbolKey, c.Name, c.Digits, c.AutoSubscribe, subscribed, subscribedBook, bookLive, declared, depth);
        }).ToList();
    }

    /// <summary>
    /// One symbol's live facts as the connector keeps them. Null while the account is stopped or the
    /// symbol is unknown.
    /// </summary>
    public TCSymbolInfo? VenueFacts(string accountId, string symbolKey)
        => Adapter(accountId)?.GetSymbolInfo(symbolKey);

    /// <summary>
    /// Ask the running connector to reload its symbol catalog, waiting at most
    /// <see cref="ReloadCatalogTimeout"/>. Does nothing while the account is stopped.
    /// </summary>
    /// <returns>Once the reload completes, times out or fails; raises <see cref="Changed"/> so the symbol grids repaint.</returns>
    public async Task ReloadCatalogAsync(string accountId)
    {
        if (Adapter(accountId) is not { } adapter) return;
        // Dropping the stored size before the reload makes the next LoadBook merge again even if
        // the reloaded catalog ends up the same size.
        _bookSig.TryRemove(accountId, out _);   // the catalog is going away — let the next read rebuild it
        // WaitAsync bounds only our wait; the connector's own reload may still finish later and
        // raise its symbols callback.
        try { await adapter.LoadSymbolInfoAsync().WaitAsync(ReloadCatalogTimeout); }
        catch (TimeoutException) { AppLog.Warn("symbols", $"{accountId}: the connector did not answer a catalog reload in {ReloadCatalogTimeout.TotalSeconds:0}s — showing the book we have"); }
        catch { /* disposed/broken connector: the grid must keep what it had */ }
        Raise();
    }

    /// <summary>Symbols the broker sent messages for that are not in the connector's catalog,
    /// with their counts, highest first.</summary>
    public IReadOnlyList<(string Key, long Count)> DeadMessageSymbols(string accountId)
    {
        var adapter = Adapter(accountId); if (adapter is null) return Array.Empty<(string, long)>();
        // Keys that have since joined the catalog are filtered out, so only symbols still unknown
        // are listed.
        return adapter.DeadMessageSymbols.Where(kv => !adapter.Symbols.ContainsKey(kv.Key))
            .Select(kv => (kv.Key, kv.Value)).OrderByDescending(x => x.Value).ToList();
    }

    /// <summary>The user dismissed the flagged symbols — wipe the counters so the notice stops reappearing.</summary>
    public void ClearDeadMessageSymbols(string accountId)
    {
        try { Adapter(accountId)?.ClearDeadMessageSymbols(); } catch { }
        Raise();
    }

    /// <summary>One symbol-editor commit's fields. <paramref name="Ismid"/> is the mapping enum's
    /// int value; an empty <paramref name="Name"/> defaults to the symbol key.</summary>
    public sealed record TcSymbolEdit(int Itasid, int Ismid, string? Name, string SymbolKey, int Digits,
        bool AutoSubscribe);

    /// <summary>
    /// Add a symbol to the account's book, or replace the one keyed <paramref name="originalKey"/>.
    /// Symbol keys and ITASIDs stay unique per account; a running connector follows the subscription at once.
    /// </summary>
    public void UpsertSymbol(string accountId, string? originalKey, TcSymbolEdit edit)
    {
        var rec = Account(accountId); if (rec is null) return;
        var key = edit.SymbolKey.Trim();
        var name = (edit.Name ?? "").Trim();
        if (key.Length == 0) throw new ArgumentException("A symbol needs a symbol key.");
        // The upper bound matches the ushort cast below; 65536 would wrap to 0.
        if (edit.Itasid <= 0 || edit.Itasid > ushort.MaxValue)
            throw new ArgumentException($"ITASID must be between 1 and {ushort.MaxValue} (unique for this account).");
        if (edit.Digits < 0 || edit.Digits > 10) throw new ArgumentException("Digits must be between 0 and 10.");
        var cfgs = LoadBook(rec, Adapter(accountId));
        var hit = originalKey is null ? null : cfgs.FirstOrDefault(c => c.SymbolKey.Equals(originalKey, StringComparison.OrdinalIgnoreCase));
        // ReferenceEquals excludes the row being edited, so keeping its own key, in any letter
        // case, is not a clash with itself.
        if (cfgs.Any(c => !ReferenceEquals(c, hit) && c.SymbolKey.Equals(key, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("A symbol with the key \"" + key + "\" already exists on this account.");
        if (cfgs.Any(c => !ReferenceEquals(c, hit) && c.InternalTradingAccountSymbolId == edit.Itasid))
            throw new InvalidOperationException($"ITASID {edit.Itasid} is already used on this account. Choose another.");
        if (hit is null)
        {
            hit = new TCSymbolConfig { AdapterType = rec.AdapterType, AdapterId = rec.Id };
            cfgs.Add(hit);
        }
        hit.SymbolKey = key;
        hit.Name = name.Length == 0 ? key : name;
        hit.Digits = edit.Digits;
        hit.AutoSubscribe = edit.AutoSubscribe;
        hit.MappingIsmid = edit.Ismid;
        hit.InternalTradingAccountSymbolId = (ushort)edit.Itasid;
        TcSymbolBook.ApplyMapping(hit);
        // AssignItasids runs after the edited row's ITASID is set, over the whole book, so all
        // rows are numbered in one pass.
        TCSymbolConfigs.AssignItasids(cfgs, null);
        SaveBook(rec, cfgs);
        ApplyLive(Adapter(accountId), hit.SymbolKey, hit.AutoSubscribe);
        Raise();
    }

    /// <summary>Remove a symbol from the account's book and drop its live quote and order-book subscriptions.</summary>
    public void DeleteSymbol(string accountId, string symbolKey)
    {
        var rec = Account(accountId); if (rec is null) return;
        var cfgs = LoadBook(rec, Adapter(accountId));
        // Nothing is saved or unsubscribed when no row matched the key.
        if (cfgs.RemoveAll(c => c.SymbolKey.Equals(symbolKey, StringComparison.OrdinalIgnoreCase)) == 0) return;
        SaveBook(rec, cfgs);
        ApplyLive(Adapter(accountId), symbolKey, false);
        // The order book is dropped even when its toggle was off, and a connector holding no book
        // for the key is tolerated by the catch.
        try { Adapter(accountId)?.UnsubscribeOrderBook(symbolKey); } catch { }
        Raise();
    }

    /// <summary>Flip one symbol's saved AutoSubscribe toggle and follow it on a running connector.
    /// False when the account, its book or the symbol is missing.</summary>
    public bool SetSubscription(string accountId, string symbolKey, bool on)
    {
        var rec = Account(accountId); if (rec is null) return false;
        var adapter = Adapter(accountId);
        var cfgs = LoadBook(rec, adapter);
        if (cfgs.Count == 0) return false;
        var hit = cfgs.FirstOrDefault(c => c.SymbolKey.Equals(symbolKey, StringComparison.OrdinalIgnoreCase));
        if (hit is null) return false;
        hit.AutoSubscribe = on;
        SaveBook(rec, cfgs);
        ApplyLive(adapter, symbolKey, on);
        Raise();
        return true;
    }

    /// <summary>Set every symbol's AutoSubscribe toggle and (un)subscribe all on a running connector.
    /// False when the account or its book is missing.</summary>
    public bool SubscribeAll(string accountId, bool on)
    {
        var rec = Account(accountId); if (rec is null) return false;
        var adapter = Adapter(accountId);
        var cfgs = LoadBook(rec, adapter);
        if (cfgs.Count == 0) return false;
        foreach (var c in cfgs) c.AutoSubscribe = on;
        SaveBook(rec, cfgs);
        if (adapter is not null)
        {
            // The connector's own SubscribeAll and UnsubscribeAll cover whatever it lists, which
            // is not limited to the rows in the saved book.
            try { if (on) adapter.SubscribeAll(); else adapter.UnsubscribeAll(); }
            catch { /* the saved toggles still apply on the next connect */ }
        }
        Raise();
        return true;
    }

    private List<TCSymbolConfig> LoadBook(TCAccountRecord rec, ITCAdapter? adapter)
    {
        var current = TcSymbolBook.Read(rec.SymbolsJson);
        // Skip the merge while the connector's catalog size is the one we last merged at.
        var adapterCount = adapter?.Symbols.Count ?? 0;
        // The merge is skipped only when all three hold: the connector has a catalog, its size
        // equals the size stored at the last merge, and the saved book is not empty. For example,
        // 412 symbols now and 412 at the last merge returns the saved book untouched. If the count
        // moves to 415, the catalog is merged again. A stopped connector counts as zero, so it
        // always goes through the merge.
        if (adapterCount > 0 && _bookSig.TryGetValue(rec.Id, out var seen) && seen == adapterCount && current.Count > 0)
            return current;
        try
        {
            var syms = adapter?.Symbols.Values ?? Enumerable.Empty<TCSymbolInfo>();
            // Merge the connector's catalog into the saved book; an account that subscribes to none passes false, otherwise null.
            if (TCSymbolConfigs.MergeCatalog(current, syms, TCSymbolConfigs.IsSubscribeNone(rec.SymbolsJson) ? false : null) && current.Count > 0)
                SaveBook(rec, current);
            // The size is recorded only for a non-empty catalog, so a connector that has not yet
            // listed its symbols never pins the saved book.
            if (adapterCount > 0) _bookSig[rec.Id] = adapterCount;
        }
        catch { /* a bad catalog read must not break the saved book */ }
        return current;
    }

    private void SaveBook(TCAccountRecord rec, List<TCSymbolConfig> cfgs)
    {
        rec.SymbolsJson = TcSymbolBook.Serialize(cfgs);
        rec.UpdatedAt = DateTime.UtcNow;
        _db.SaveTcAccount(rec);
    }

    /// <summary>
    /// Subscribe or unsubscribe a symbol on a live connector, when there is one.
    /// </summary>
    private static void ApplyLive(ITCAdapter? adapter, string symbolKey, bool on)
    {
        if (adapter is null) return;
        try { if (on) adapter.Subscribe(symbolKey); else adapter.Unsubscribe(symbolKey); }
        catch { /* the saved state still applies on the next connect */ }
    }

    /// <summary>The app's copy of a connector symbol, cached per (account, symbol) instead of rebuilt on every tick.</summary>
    private SymbolInfo SymbolOf(long itaid, TCSymbolInfo s) => _symCache.GetOrAdd((itaid, s.SymbolKey), _ => new SymbolInfo(s.SymbolKey,
        string.IsNullOrEmpty(s.Name) ? s.SymbolKey : s.Name, s.Digits,
        s.ContractSize > 0 ? s.ContractSize : null,
        s.ContractSize > 0 ? ContractSizeSource.Venue : ContractSizeSource.Assumed));

    /// <summary>The connector's subscribe list, read from the saved symbol book.</summary>
    private static List<string> SubscribeList(TCAccountRecord rec) => TCSymbolConfigs.ParseSymbolsToSubscribe(rec.SymbolsJson);

    /// <summary>
    /// Each listener runs inside the try, so one throwing handler skips the rest of that raise but
    /// never the state change that led to it.
    /// </summary>
    private void Raise() { try { Changed?.Invoke(); } catch { /* a UI callback must not break a state change */ } }

    /// <summary>
    /// The keys are copied first because Stop removes entries from the dictionary being walked.
    /// </summary>
    public void Dispose() { foreach (var id in _adapters.Keys.ToList()) Stop(id); }
}
