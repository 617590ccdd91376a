/*
 * Keeps in-memory runtime state for two kinds of trading accounts and the adapters that connect
 * them. Transient accounts are registered from settings and given ids from 60001 upward. External
 * accounts are identified by a caller-supplied ITAID. Records live in concurrent dictionaries.
 * Starting an account builds an adapter from the record's serialized settings, registers it with
 * the shared TCAdapterManager, forwards its events and tracks it per account id. A health check
 * driven by the caller restarts external adapters that stay down for five seconds. Validation runs
 * throwaway adapters separately, and the persisted folder and account API only returns empty
 * results or throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace MELRORO
{
    /// <summary>
    /// Top-level service managing trading accounts, folders, and
    /// their adapter runtimes. Designed to be the single entry point for API handlers.
    /// </summary>
    public class TCService : IDisposable
    {
        /// <summary>
        /// Transient ids occupy 60001..65535, the top of the ushort range. RegisterTransientAccount
        /// detects exhaustion when its counter wraps past 65535 back to 0.
        /// </summary>
        private const ushort MinTransientAccountId = 60_001;
        private const ushort MaxTransientAccountId = 65_535;
        /// <summary>
        /// Upper bound for ITASIDs and, in the external-account checks, for ITAIDs as well. It
        /// equals the ushort maximum, so either id fits the ushort fields it is cast into.
        /// </summary>
        private const ushort MaxInternalTradingAccountSymbolId = 65_535;

        public TCServiceSettings Settings { get; }
        /// <summary>
        /// Set under _lock by Initialize and cleared by Shutdown. Shutdown does nothing while it is
        /// false.
        /// </summary>
        public bool IsInitialized { get; private set; }
        public DateTime? InitializedAt { get; private set; }

        /// <summary>Running adapter instances keyed by account ID.</summary>
        public IReadOnlyDictionary<string, ITCAdapter> RunningAdapters => _adapters;

        /// <summary>Running adapter snapshot including external runtimes.</summary>
        public IReadOnlyDictionary<string, ITCAdapter> RuntimeAdapters => GetRuntimeAdaptersSnapshot();

        /// <summary>All available adapter types.</summary>
        public IReadOnlyList<TCAdapterTypeInfo> AvailableAdapterTypes => TCAdapterRegistry.GetAvailableAdapterTypes();

        /// <summary>Fired per log record from any adapter.</summary>
        public Action<TCLogRecord>? OnLog { get; set; }

        /// <summary>Fired when an adapter changes connection status.</summary>
        public Action<string /* accountId */, TCConnectionProgressStatus, TCConnectionStatus>? OnAdapterStatusChange { get; set; }

        /// <summary>Fired when folder or account structure changes.</summary>
        public Action? OnTreeChanged { get; set; }

        /// <summary>
        /// Adapters of started transient accounts, keyed by the canonical numeric-string account id
        /// and never by a client alias.
        /// </summary>
        private readonly ConcurrentDictionary<string, ITCAdapter> _adapters = new();
        /// <summary>
        /// Throwaway adapters stay here only for the duration of one ValidateAsync call, keyed by a
        /// random validation id.
        /// </summary>
        private readonly ConcurrentDictionary<string, ITCAdapter> _validationAdapters = new();
        /// <summary>
        /// Adapters of external accounts, keyed by the ITAID string. They are kept apart from
        /// _adapters, so StopAccountAsync and StopAllAsync do not touch them.
        /// </summary>
        private readonly ConcurrentDictionary<string, ITCAdapter> _externalAdapters = new();
        /// <summary>
        /// External account records keyed by the ITAID string. Membership here is what keeps an
        /// external account alive, and the reconnect code checks it repeatedly to notice a
        /// disconnect.
        /// </summary>
        private readonly ConcurrentDictionary<string, TCAccountRecord> _externalAccounts = new();
        /// <summary>
        /// Transient account records keyed by canonical id. GetAccount and the transient-only
        /// queries read from here.
        /// </summary>
        private readonly ConcurrentDictionary<string, TCAccountRecord> _transientAccounts = new();
        /// <summary>
        /// Per-account guard so that at most one host/ping probe runs at a time for an account. The
        /// byte value carries no meaning.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _connectionTargetProbeInFlight = new();
        /// <summary>
        /// Records when the health check first saw an external account down, and is used to delay
        /// reconnects. A failed reconnect resets it, so the next attempt waits again.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _externalReconnectFirstSeenUtc = new();
        /// <summary>
        /// Marks external accounts that have a reconnect task running, so the health check does not
        /// start a second one.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _externalReconnectInFlight = new();
        /// <summary>
        /// Maps the canonical id to itself and any client-supplied settings ID to the canonical
        /// transient id, so callers can use either form.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _transientAccountAliases = new();
        private readonly TCAdapterManager _adapterManager = new();
        private readonly object _lock = new();
        /// <summary>
        /// Next transient id to hand out. It is only read and advanced under _lock.
        /// </summary>
        private ushort _nextTransientId = MinTransientAccountId;
        /// <summary>
        /// How long an external account must stay down across health checks before a reconnect is
        /// started.
        /// </summary>
        private static readonly TimeSpan ExternalReconnectDelay = TimeSpan.FromSeconds(5);

        public TCService(TCServiceSettings? settings = null)
        {
            Settings = settings ?? new TCServiceSettings();

            // Wire the adapter manager log to our log
            _adapterManager.OnLog += log => OnLog?.Invoke(log);
        }

        #region Lifecycle

        public void Initialize()
        {
            // The flag is flipped under the lock, so concurrent calls initialize only once.
            // Auto-start runs outside the lock and only on the call that flipped the flag. Its
            // task is not awaited, so Initialize returns before accounts finish starting, and
            // start failures surface only through OnLog.
            lock (_lock)
            {
                if (IsInitialized) return;
                IsInitialized = true;
                InitializedAt = DateTime.UtcNow;
            }

            // Optionally auto-start
            if (Settings.AutoStartOnInit)
                StartAutoStartAccountsAsync();
        }

        /// <summary>
        /// Stops every transient and external adapter, clears the runtime account maps and disposes
        /// the adapter manager. It returns at once unless Initialize ran, so adapters started
        /// without Initialize are left running.
        /// </summary>
        public void Shutdown()
        {
            lock (_lock)
            {
                if (!IsInitialized) return;

                // Each adapter is detached from the manager before Stop. Errors are swallowed per
                // adapter, so one failing Stop does not leave the rest running.
                foreach (var kvp in _adapters)
                {
                    try
                    {
                        _adapterManager.RemoveAdapter(kvp.Value);
                        kvp.Value.Stop();
                    }
                    catch { }
                }
                foreach (var kvp in _externalAdapters)
                {
                    try
                    {
                        _adapterManager.RemoveAdapter(kvp.Value);
                        kvp.Value.Stop();
                    }
                    catch { }
                }

                // Registrations and aliases are cleared too, so a later RegisterTransientAccount
                // with the same client ID creates a new record. The transient id counter is not
                // reset, so numbering continues where it stopped.
                _adapters.Clear();
                _externalAdapters.Clear();
                _transientAccounts.Clear();
                _transientAccountAliases.Clear();
                _externalAccounts.Clear();
                _adapterManager.Dispose();

                IsInitialized = false;
            }
        }

        /// <summary>
        /// Disposing and shutting down are the same operation, so disposing twice is harmless
        /// because the second call sees IsInitialized false.
        /// </summary>
        public void Dispose() => Shutdown();

        #endregion

        #region Adapter Types

        /// <summary>
        /// Get adapter type metadata by name.
        /// </summary>
        public TCAdapterTypeInfo? GetAdapterType(string typeName)
            => TCAdapterRegistry.GetAdapterType(typeName);

        #endregion

        #region Folders + Accounts (persisted tree removed)

        /// <summary>
        /// Persisted folder management is no longer supported.
        /// Use transient/external runtime APIs instead.
        /// </summary>
        public TCFolderRecord CreateFolder(string name)
            => throw CreatePersistenceDisabledException();

        /// <summary>
        /// The persisted-tree API remains only as stubs. Reads return null or empty, deletes and
        /// moves return false, and creates or updates throw the exception from
        /// CreatePersistenceDisabledException.
        /// </summary>
        public TCFolderRecord? GetFolder(string folderId) => null;

        public IReadOnlyList<TCFolderRecord> GetAllFolders() => Array.Empty<TCFolderRecord>();

        public TCFolderRecord UpdateFolder(string folderId, string name)
            => throw CreatePersistenceDisabledException();

        public bool DeleteFolder(string folderId) => false;

        public bool DeleteFolderWithContents(string folderId) => false;

        /// <summary>
        /// Persisted account storage is no longer available. Use transient/external runtime APIs.
        /// </summary>
        public TCAccountRecord CreateAccount(
            string adapterType,
            string settingsJson,
            string name,
            string? folderId = null,
            bool autoStartOnBoot = false,
            string? symbolsJson = null)
            => throw CreatePersistenceDisabledException();

        /// <summary>
        /// Writes id into the first public, writable, string-typed instance property named ID found
        /// while walking from the runtime type toward its bases. If no such property exists, the
        /// settings are left unchanged without an error.
        /// </summary>
        private static void SetAdapterSettingsId(TCAdapterBaseSettings settings, string id)
        {
            for (var type = settings.GetType(); type != null; type = type.BaseType)
            {
                var prop = type.GetProperty("ID", BindingFlags.Public | BindingFlags.Instance);
                // A property that is missing, read-only or not a string at this level sends the
                // loop on to the base type.
                if (prop?.CanWrite != true || prop.PropertyType != typeof(string))
                    continue;

                prop.SetValue(settings, id);
                return;
            }
        }

        /// <summary>
        /// Prefers the stored ITAID and otherwise parses the record id as a ushort. For example, Id
        /// "60001" with ITAID 0 yields 60001, while a non-numeric or out-of-range id such as
        /// "70000" yields 0.
        /// </summary>
        private static int ResolveInternalTradingAccountId(TCAccountRecord record)
        {
            if (record.InternalTradingAccountId != 0)
                return record.InternalTradingAccountId;

            return ushort.TryParse(record.Id, out var parsed) ? parsed : 0;
        }

        /// <summary>
        /// Looks up a transient record first by canonical id and then through the alias map, so a
        /// client settings ID resolves to the same record. External accounts are not visible here;
        /// GetRuntimeAccount covers them.
        /// </summary>
        public TCAccountRecord? GetAccount(string accountId)
        {
            if (_transientAccounts.TryGetValue(accountId, out var transientRecord))
                return transientRecord;

            if (_transientAccountAliases.TryGetValue(accountId, out var canonicalId) &&
                _transientAccounts.TryGetValue(canonicalId, out transientRecord))
            {
                return transientRecord;
            }

            return null;
        }

        /// <summary>
        /// A transient record wins over an external one when both match. Only the canonical ITAID
        /// string finds an external account, because aliases exist only for transient accounts.
        /// </summary>
        public TCAccountRecord? GetRuntimeAccount(string accountId)
        {
            if (GetAccount(accountId) is { } transientAccount)
                return transientAccount;

            return _externalAccounts.TryGetValue(accountId, out var externalAccount)
                ? externalAccount
                : null;
        }

        /// <summary>
        /// Returns only transient accounts, ordered by ITAID.
        /// </summary>
        public IReadOnlyList<TCAccountRecord> GetAllAccounts()
            => _transientAccounts.Values.OrderBy(a => a.InternalTradingAccountId).ToList();

        public IReadOnlyList<TCAccountRecord> GetAccountsByFolder(string folderId)
            => _transientAccounts.Values.Where(a => a.FolderId == folderId).OrderBy(a => a.InternalTradingAccountId).ToList();

        public TCAccountRecord UpdateAccount(
            string accountId,
            string? name = null,
            string? settingsJson = null,
            string? folderId = null,
            bool? autoStartOnBoot = null)
            => throw CreatePersistenceDisabledException();

        public bool DeleteAccount(string accountId) => false;

        public bool MoveAccountToFolder(string accountId, string? folderId) => false;

        /// <summary>
        /// Works for both transient and external accounts. An unknown account returns false before
        /// any validation. Malformed JSON or more than 65,535 entries throws ArgumentException and
        /// leaves the record untouched.
        /// </summary>
        public bool UpdateAccountSymbols(string accountId, string symbolsJson)
        {
            var record = GetAccount(accountId);
            if (record == null && !_externalAccounts.TryGetValue(accountId, out record))
                return false;

            ValidateSymbolsJson(symbolsJson);
            // The previous SymbolsJson is passed along so TCSymbolConfigs.AssignItasids can see
            // the earlier list when numbering the new one. Blank input is stored as given, with
            // null becoming an empty string, which makes GetAccountSymbols fall back to the
            // running adapter.
            var normalizedSymbolsJson = AssignInternalTradingAccountSymbolIdsOnUpdate(record.SymbolsJson, symbolsJson);
            record.SymbolsJson = normalizedSymbolsJson;
            record.UpdatedAt = DateTime.UtcNow;
            return true;
        }

        /// <summary>
        /// Returns the <c>itaid</c> (ITAID) for an account, or 0.
        /// </summary>
        public int GetAccountNumericId(string accountId)
        {
            // Resolves the id the same way as ResolveInternalTradingAccountId but also reaches
            // external accounts. A result of 0 means the account is unknown or has no usable
            // numeric id.
            var record = GetRuntimeAccount(accountId);
            if (record == null)
                return 0;

            if (record.InternalTradingAccountId != 0)
                return record.InternalTradingAccountId;

            return ushort.TryParse(record.Id, out var parsed) ? parsed : 0;
        }

        /// <summary>
        /// Resolves a system account id from an ITAID.
        /// </summary>
        public string? GetAccountIdByNumericId(int itaid)
        {
            // Zero and negative values never match, since 0 is the unknown marker returned by
            // GetAccountNumericId.
            if (itaid <= 0)
                return null;

            // Transient accounts are scanned before external ones, so if both carried the same
            // ITAID the transient id is returned. The search is a linear scan over all accounts.
            foreach (var account in GetAllAccounts())
            {
                if (GetAccountNumericId(account.Id) == itaid)
                    return account.Id;
            }

            foreach (var account in _externalAccounts.Values)
            {
                if (account.InternalTradingAccountId == itaid)
                    return account.Id;
            }

            return null;
        }

        /// <summary>
        /// Maps ITASID to the adapter symbol key from the account symbols.
        /// </summary>
        public string? GetSymbolKeyByItasid(string accountId, int itasid)
        {
            // A null or empty account id, or a non-positive ITASID, returns null without touching
            // account state.
            if (string.IsNullOrEmpty(accountId) || itasid <= 0)
                return null;

            // Uses the same list as GetAccountSymbols. For an account without saved symbols, the
            // ITASIDs are therefore the sequential numbers derived from the running adapter's
            // discovered symbols.
            var symbols = GetAccountSymbols(accountId);
            if (symbols == null)
                return null;

            return symbols.FirstOrDefault(s => s.InternalTradingAccountSymbolId == itasid)?.SymbolKey;
        }

        /// <summary>
        /// Maps adapter symbol key to ITASID.
        /// </summary>
        public int GetItasidBySymbolKey(string accountId, string symbolKey)
        {
            if (string.IsNullOrEmpty(accountId) || string.IsNullOrEmpty(symbolKey))
                return 0;

            var symbols = GetAccountSymbols(accountId);
            if (symbols == null)
                return 0;

            // Symbol keys match without regard to case. The first match wins, and 0 means no
            // match.
            var match = symbols.FirstOrDefault(s => string.Equals(s.SymbolKey, symbolKey, StringComparison.OrdinalIgnoreCase));
            return match?.InternalTradingAccountSymbolId ?? 0;
        }

        /// <summary>
        /// Resolved symbol configurations for an account
        /// (symbol list + per-symbol auto-subscribe/order-book flags).
        ///
        /// Returns <c>null</c> for unknown accounts and when the saved symbol list cannot be parsed.
        ///
        /// For transient or external accounts without a saved symbol list, constructs and returns a
        /// list derived from the adapter's full discovered universe, assigning sequential
        /// <see cref="TCSymbolConfig.InternalTradingAccountSymbolId"/> values starting at 1. Returns <c>null</c> if the adapter has no discovered symbols (not connected).
        /// </summary>
        public List<TCSymbolConfig>? GetAccountSymbols(string accountId)
        {
            // A non-blank saved SymbolsJson is used first. If it fails to parse, the method
            // returns null and does not fall back to the adapter.
            var record = GetRuntimeAccount(accountId);
            if (record == null)
                return null;

            if (!string.IsNullOrWhiteSpace(record.SymbolsJson))
            {
                try
                {
                    return System.Text.Json.JsonSerializer.Deserialize<List<TCSymbolConfig>>(record.SymbolsJson);
                }
                catch
                {
                    return null;
                }
            }

            // Transient and external accounts may have no symbols list until symbols are discovered;
            // derive one from the running adapter when it has discovered symbols.
            if (_transientAccounts.ContainsKey(record.Id) || _externalAccounts.ContainsKey(record.Id))
            {
                // With no saved list, the adapter is looked up by the record's canonical id, so
                // aliases and external ITAID strings reach the same adapter.
                var adapter = GetRunningAdapter(record.Id);
                if (adapter?.Symbols is { Count: > 0 } discovered)
                {
                    var fromAdapter = discovered.Values
                        .Select(info => TCSymbolConfig.FromSymbolInfo(info, autoSubscribe: false))
                        .ToList();

                    // A list longer than 65,535 cannot be numbered with ushort ITASIDs, so it is
                    // returned without ids or symbol mapping.
                    if (fromAdapter.Count > MaxInternalTradingAccountSymbolId)
                        return fromAdapter;

                    // ITASIDs follow the enumeration order of the adapter's Symbols values; for
                    // example, three discovered symbols get 1, 2 and 3. Symbol mapping is then
                    // applied, and auto-subscribe flags are set from that mapping.
                    ushort itasid = 1;
                    foreach (var cfg in fromAdapter)
                    {
                        cfg.InternalTradingAccountSymbolId = itasid++;
                    }
                    TCSymbolMapper.ApplySymbolMapping(fromAdapter);
                    TCSymbolMapper.ApplyAutoSubscribeFromMapping(fromAdapter);
                    return fromAdapter;
                }
            }

            return null;
        }

        /// <summary>
        /// Raw per-symbol specification snapshot from the adapter's discovery
        /// pass (keyed by adapter symbol key/name, full
        /// <see cref="TCSymbolInfo"/> including specification + volume fields).
        /// Returns <c>null</c> if the adapter doesn't exist,
        /// isn't currently connected, or hasn't yet discovered any symbols.
        /// </summary>
        public IReadOnlyDictionary<string, TCSymbolInfo>? GetLiveSymbols(string accountId)
        {
            // Goes through GetRuntimeAccount, so an alias or an external ITAID string both reach
            // the adapter stored under the canonical id.
            var record = GetRuntimeAccount(accountId);
            if (record == null)
                return null;
            var adapter = GetRunningAdapter(record.Id);
            return adapter?.Symbols;
        }


        /// <summary>
        /// Starts the running adapter for an account.
        /// </summary>
        public Task StartAccountAsync(string accountId)
        {
            // Runs on the thread pool, and the returned task completes normally even on failure.
            // Every exception, including an unknown account, is logged through OnLog. Only
            // transient accounts can be started here, since GetAccount does not see external ones.
            return Task.Run(() =>
            {
                try
                {
                    var record = GetAccount(accountId)
                        ?? throw new KeyNotFoundException($"Account '{accountId}' not found.");
                    var canonicalAccountId = record.Id;
                    // Starting an account that is already running does nothing. The TryAdd below
                    // also covers two starts racing past this check: the loser discards its
                    // adapter before calling Start.
                    if (IsAccountRunning(canonicalAccountId))
                        return;

                    var settings = TCAdapterRegistry.DeserializeSettings(record.AdapterType, record.SettingsJson);
                    // The settings' AdapterType must have a constructor that takes the settings
                    // object. The ITAID is assigned before the adapter is registered or started.
                    var adapter = (ITCAdapter)Activator.CreateInstance(settings.AdapterType, settings)!;
                    adapter.InternalTradingAccountId = ResolveInternalTradingAccountId(record);

                    if (!_adapters.TryAdd(canonicalAccountId, adapter))
                        return;
                    // Registration and event wiring happen before Start, so connection events
                    // raised during Start already reach OnAdapterStatusChange.
                    _adapterManager.AddAdapter(adapter);
                    WireAdapterEvents(canonicalAccountId, record.AdapterType, adapter);

                    // A null list means there is no saved subscription list. For HFTBridgeFIX an
                    // empty saved list also becomes null, so it takes the same path as a missing
                    // list.
                    var symbolsToSubscribe = NormalizeHftBridgeFixSymbolsToSubscribe(
                        record.AdapterType,
                        ParseSymbolsToSubscribe(record.SymbolsJson));
                    // Only transient accounts without a saved list get a deferred resolver. It
                    // first uses the auto-subscribe keys from GetAccountSymbols, and for
                    // HFTBridgeFIX it falls back to every discovered symbol key. For other adapter
                    // types an empty mapping result stays empty. In every other case the resolver
                    // is cleared.
                    if (symbolsToSubscribe == null && IsTransientAccount(canonicalAccountId))
                    {
                        var aid = canonicalAccountId;
                        var isHftBridgeFix = IsHftBridgeFixAdapter(record.AdapterType);
                        adapter.ResolveSubscribeSymbolKeysWhenNoSavedList = () =>
                        {
                            var fromMapping = GetAutoSubscribeSymbolKeysForRunningAccount(aid);
                            if (fromMapping.Count > 0)
                                return fromMapping;
                            if (isHftBridgeFix)
                                return adapter.Symbols.Keys.ToList();

                            return fromMapping;
                        };
                    }
                    else
                    {
                        adapter.ResolveSubscribeSymbolKeysWhenNoSavedList = null;
                    }

                    // Order-book subscriptions come straight from the saved JSON and are not
                    // normalized the way the symbol list is.
                    var orderBooksToSubscribe = TCSymbolConfigs.ParseOrderBooksToSubscribe(record.SymbolsJson);
                    try
                    {
                        adapter.Start(symbolsToSubscribe, orderBooksToSubscribe);
                    }
                    catch
                    {
                        // Rollback removes the entry only if it still holds this adapter instance.
                        // It then detaches and stops the adapter before rethrowing to the outer
                        // handler, which logs the failure.
                        _adapters.TryRemove(new KeyValuePair<string, ITCAdapter>(canonicalAccountId, adapter));
                        _adapterManager.RemoveAdapter(adapter);
                        try { adapter.Stop(); }
                        catch { }
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    // The log id is the numeric ITAID when one can be resolved, otherwise the raw
                    // id the caller passed.
                    var logAid = LogAdapterIdStringForAccount(accountId);
                    OnLog?.Invoke(new TCLogRecord(DateTime.UtcNow, logAid, "TCService",
                        TCLogOrigin.SYS, TCLogLevel.ERROR, nameof(TCService), nameof(StartAccountAsync),
                        $"Failed to start account: {ex.Message}"));
                }
            });
        }

        /// <summary>
        /// For example, an alias that resolves to record 60003 logs as "60003", while an unknown id
        /// logs as the id string itself.
        /// </summary>
        private string LogAdapterIdStringForAccount(string accountId)
        {
            var numericId = GetAccountNumericId(accountId);
            return numericId > 0
                ? numericId.ToString(CultureInfo.InvariantCulture)
                : accountId;
        }

        /// <summary>
        /// Stops the running adapter for an account.
        /// </summary>
        public Task StopAccountAsync(string accountId)
        {
            // Only transient accounts are stopped here, and unknown or stopped ids return quietly.
            // The entry is removed before Stop is called, so IsAccountRunning reports false as
            // soon as the stop begins.
            return Task.Run(() =>
            {
                try
                {
                    var record = GetAccount(accountId);
                    if (record == null)
                        return;

                    var canonicalAccountId = record.Id;
                    if (!_adapters.TryRemove(canonicalAccountId, out var adapter))
                        return;

                    _adapterManager.RemoveAdapter(adapter);
                    adapter.Stop();
                }
                catch (Exception ex)
                {
                    var logAid = LogAdapterIdStringForAccount(accountId);
                    OnLog?.Invoke(new TCLogRecord(DateTime.UtcNow, logAid, "TCService",
                        TCLogOrigin.SYS, TCLogLevel.ERROR, nameof(TCService), nameof(StopAccountAsync),
                        $"Failed to stop account: {ex.Message}"));
                }
            });
        }

        /// <summary>
        /// Starts all accounts in a folder.
        /// </summary>
        public async Task StartFolderAsync(string folderId)
        {
            // Starts run concurrently. Because StartAccountAsync logs instead of throwing, WhenAll
            // completes even when some accounts fail.
            var tasks = GetAccountsByFolder(folderId).Select(a => StartAccountAsync(a.Id));
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Stops all accounts in a folder.
        /// </summary>
        public async Task StopFolderAsync(string folderId)
        {
            // Only accounts running when WhenAll enumerates the sequence are stopped.
            var tasks = GetAccountsByFolder(folderId)
                .Where(a => IsAccountRunning(a.Id))
                .Select(a => StopAccountAsync(a.Id));
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Starts all accounts that have <see cref="TCAccountRecord.AutoStartOnBoot"/> set to true.
        /// </summary>
        public async Task StartAutoStartAccountsAsync()
        {
            // Reads transient records only. External accounts carry AutoStartOnBoot but are not
            // started here.
            var tasks = _transientAccounts.Values
                .Where(a => a.AutoStartOnBoot)
                .Select(a => StartAccountAsync(a.Id));
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Stops all running accounts.
        /// </summary>
        public async Task StopAllAsync()
        {
            // The key sequence is enumerated once by WhenAll, so ids added afterwards are not
            // stopped. External adapters are not included.
            var tasks = _adapters.Keys.Select(id => StopAccountAsync(id));
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Is the running adapter instance for this account active?
        /// </summary>
        public bool IsAccountRunning(string accountId)
        {
            // Reports on transient adapters only, after resolving an alias to its canonical id.
            // External accounts report false here.
            var account = GetAccount(accountId);
            return account != null && _adapters.ContainsKey(account.Id);
        }

        /// <summary>
        /// Get the running adapter instance, or null.
        /// </summary>
        public ITCAdapter? GetRunningAdapter(string accountId)
        {
            // Transient adapters are checked before external ones, both under the canonical id of
            // the resolved record.
            var account = GetRuntimeAccount(accountId);
            if (account == null)
                return null;

            if (_adapters.TryGetValue(account.Id, out var adapter))
                return adapter;

            return _externalAdapters.TryGetValue(account.Id, out adapter)
                ? adapter
                : null;
        }

        #endregion

        #region Validation

        /// <summary>
        /// Validates connection details without persisting anything.
        /// Creates a temporary adapter, connects, collects symbols, disconnects.
        /// Enforces Settings.ValidationTimeout if no explicit timeout given.
        /// </summary>
        public async Task<TCValidationResult> ValidateAsync(
            string adapterType,
            string settingsJson,
            TimeSpan? timeout = null)
        {
            // Apply service-level default timeout if none provided
            var effectiveTimeout = timeout ?? Settings.ValidationTimeout;
            // The random id keeps concurrent validations apart in _validationAdapters. It is also
            // written into the settings, so the throwaway adapter carries its own id rather than a
            // real account id.
            var validationId = $"validation_{Guid.NewGuid():N}";
            ITCAdapter? adapter = null;

            try
            {
                // An unknown type and unparsable settings both fail fast, with zero duration and
                // the timed-out flag false, before any adapter exists.
                var typeInfo = TCAdapterRegistry.GetAdapterType(adapterType);
                if (typeInfo == null)
                    return TCValidationResult.Failed($"Unknown adapter type: {adapterType}",
                        Array.Empty<TCLogRecord>(), TimeSpan.Zero, false);

                // Parse and create ephemeral settings (don't persist or register)
                TCAdapterBaseSettings settings;
                try
                {
                    settings = TCAdapterRegistry.DeserializeSettings(adapterType, settingsJson);
                    settings.ID = validationId;
                }
                catch (Exception ex)
                {
                    return TCValidationResult.Failed($"Invalid settings: {ex.Message}",
                        Array.Empty<TCLogRecord>(), TimeSpan.Zero, false);
                }

                adapter = (ITCAdapter)Activator.CreateInstance(settings.AdapterType, settings)!;
                // The adapter is registered for the duration of this call only; the finally block
                // removes it whatever the outcome.
                _validationAdapters[validationId] = adapter;

                // The timeout also cancels the wait on Task.Run itself, so the await ends even when the
                // adapter ignores the token.
                using var cts = new CancellationTokenSource(effectiveTimeout);

                // Run validation on a background task so adapters that ignore the CancellationToken
                // can still be abandoned by the outer await when our timeout fires.
                return await Task.Run(async () => await adapter.ValidateConnectionAsync(cts.Token), cts.Token).WaitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                // This branch catches the timeout and also any OperationCanceledException thrown
                // by the adapter itself. Both are reported as a timeout, with effectiveTimeout as
                // the duration and cached adapter logs attached. For example, a 30-second timeout
                // reports "Validation timed out after 30s".
                var logs = adapter?.GetCachedLogs(true) ?? Array.Empty<TCLogRecord>();
                return TCValidationResult.Failed(
                    $"Validation timed out after {effectiveTimeout.TotalSeconds}s",
                    logs, effectiveTimeout, true,
                    adapter?.ProgressStatus.ToString(),
                    adapter?.ConnectionStatus.ToString());
            }
            catch (Exception ex)
            {
                // Any other failure reports the exception message with zero duration. Adapter
                // status strings are included only when an adapter was created.
                var logs = adapter?.GetCachedLogs(true) ?? Array.Empty<TCLogRecord>();
                return TCValidationResult.Failed(ex.Message, logs, TimeSpan.Zero, false,
                    adapter?.ProgressStatus.ToString(),
                    adapter?.ConnectionStatus.ToString());
            }
            finally
            {
                // Force disconnect for any adapter we allocated, success or failure.
                if (adapter != null)
                {
                    // Stop is called after success too, and also when the validation task is still
                    // running after a timeout. Errors from Stop are ignored.
                    try { adapter.Stop(); } catch { }
                }
                _validationAdapters.TryRemove(validationId, out _);
            }
        }

        #endregion

        #region Smart Reports

        /// <summary>
        /// Full tree view for rendering the account tree.
        /// </summary>
        public TCTreeView GetTreeView()
        {
            // Only transient accounts appear in the tree, each paired with its running adapter, or
            // null when stopped. Folders are always empty.
            var accountSnapshots = _transientAccounts.Values
                .Select(r =>
                {
                    _adapters.TryGetValue(r.Id, out var adapter);
                    return TCAccountSnapshot.From(r, adapter, isTransient: true);
                })
                .ToList();

            return new TCTreeView
            {
                Folders = Array.Empty<TCFolderRecord>(),
                Accounts = accountSnapshots,
            };
        }

        /// <summary>
        /// Snapshot for a single account.
        /// </summary>
        public TCAccountSnapshot? GetAccountSnapshot(string accountId)
        {
            // Resolves aliases through GetAccount. External accounts return null.
            var record = GetAccount(accountId);
            if (record == null) return null;
            _adapters.TryGetValue(record.Id, out var adapter);
            var isTransient = _transientAccounts.ContainsKey(record.Id);

            return TCAccountSnapshot.From(record, adapter, isTransient);
        }

        /// <summary>
        /// Snapshots stored inside a specific folder.
        /// </summary>
        public IReadOnlyList<TCAccountSnapshot> GetFolderSnapshots(string folderId)
        {
            // Pairs records with adapters as GetTreeView does, filtered by FolderId.
            return _transientAccounts.Values.Where(a => a.FolderId == folderId)
                .Select(record =>
                {
                    _adapters.TryGetValue(record.Id, out var adapter);
                    return TCAccountSnapshot.From(record, adapter, isTransient: true);
                })
                .ToList();
        }

        /// <summary>
        /// Registers a transient adapter account (not persisted to disk).
        /// Returns the generated TCAccountRecord.
        /// </summary>
        public TCAccountRecord RegisterTransientAccount(TCAdapterBaseSettings settings, bool autoStart = true, string? displayName = null)
        {
            // A non-blank settings ID acts as a client key. Registering the same key again returns
            // the existing record unchanged and ignores the new settings, autoStart and name.
            var requestedClientId = (settings.ID ?? string.Empty).Trim();

            if (requestedClientId.Length > 0
                && _transientAccountAliases.TryGetValue(requestedClientId, out var canonicalClientId)
                && _transientAccounts.TryGetValue(canonicalClientId, out var existingAccount))
            {
                return existingAccount;
            }

            // The allocation loop runs under _lock: take the counter, advance it, and skip any id
            // already used by an external account. For example, with external ITAID 60002 present
            // and the counter at 60002, the loop yields 60003. After 65535 is handed out, the
            // ushort increment wraps to 0, so the next call throws.
            ushort internalTransientId;
            lock (_lock)
            {
                do
                {
                    if (_nextTransientId < MinTransientAccountId)
                        throw new InvalidOperationException($"Maximum number of transient accounts ({MaxTransientAccountId - 60000}) reached.");
                    internalTransientId = _nextTransientId++;
                } while (_externalAccounts.ContainsKey(internalTransientId.ToString(CultureInfo.InvariantCulture)));
            }

            // The allocated number becomes both the canonical id string and the ITAID.
            // SetAdapterSettingsId overwrites ID on the caller's settings object, so the
            // serialized settings carry the internal id rather than the client key.
            var internalId = internalTransientId.ToString(CultureInfo.InvariantCulture);
            SetAdapterSettingsId(settings, internalId);

            var adapterType = settings.AdapterType.Name;
            var settingsJson = TCAdapterRegistry.SerializeSettings(settings);
            var trimmedName = displayName?.Trim() ?? "";

            // Name stays empty when no display name is given; the status snapshots then show the
            // id instead.
            var record = new TCAccountRecord
            {
                Id = internalId,
                InternalTradingAccountId = internalTransientId,
                Name = trimmedName,
                AdapterType = adapterType,
                SettingsJson = settingsJson,
                FolderId = null,
                AutoStartOnBoot = autoStart,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            // The record is stored before the aliases are added. The canonical id maps to itself
            // so alias lookups resolve either form, and a client key equal to the internal id
            // needs no second alias.
            _transientAccounts[internalId] = record;
            _transientAccountAliases[internalId] = internalId;
            if (requestedClientId.Length > 0 && !string.Equals(requestedClientId, internalId, StringComparison.Ordinal))
            {
                _transientAccountAliases[requestedClientId] = internalId;
            }
            // OnTreeChanged runs synchronously on the caller's thread, after the record is visible
            // to lookups.
            OnTreeChanged?.Invoke();
            return record;
        }

        /// <summary>
        /// Checks if an account ID is a transient (non-persisted) account.
        /// </summary>
        public bool IsTransientAccount(string accountId)
        {
            // Returns true for a canonical transient id, or for an alias whose target record still
            // exists.
            if (_transientAccounts.ContainsKey(accountId))
                return true;

            return _transientAccountAliases.TryGetValue(accountId, out var canonicalId)
                   && _transientAccounts.ContainsKey(canonicalId);
        }

        /// <summary>
        /// Gets all transient accounts.
        /// </summary>
        public IReadOnlyList<TCAccountRecord> GetTransientAccounts()
            => _transientAccounts.Values.ToList();

        /// <summary>
        /// Checks only canonical ITAID strings, such as "42".
        /// </summary>
        public bool IsExternalAccount(string accountId)
            => _externalAccounts.ContainsKey(accountId);

        public Task ConnectExternalAccountAsync(TCExternalConnectionRequest request)
        {
            // A null request throws synchronously. Every other validation error is thrown inside
            // Task.Run, so the returned task fails with it.
            ArgumentNullException.ThrowIfNull(request);

            return Task.Run(() =>
            {
                // The ITAID must be in 1..65535 to fit the record's ushort field. The id string is
                // its invariant decimal form; for example, 42 becomes "42".
                if (request.InternalTradingAccountId <= 0 ||
                    request.InternalTradingAccountId > MaxInternalTradingAccountSymbolId)
                {
                    throw new ArgumentOutOfRangeException(nameof(request.InternalTradingAccountId),
                        $"ITAID must be in range 1..{MaxInternalTradingAccountSymbolId}.");
                }

                if (string.IsNullOrWhiteSpace(request.TradingAccountType))
                    throw new ArgumentException("Trading account type is required.", nameof(request.TradingAccountType));

                var accountId = request.InternalTradingAccountId.ToString(CultureInfo.InvariantCulture);

                // Rejects an ITAID already used by any transient or external account. The TryAdd
                // below repeats the check atomically for two external connects that race past this
                // scan.
                if (!string.IsNullOrEmpty(GetAccountIdByNumericId(request.InternalTradingAccountId)))
                {
                    throw new InvalidOperationException(
                        $"Trading account ITAID '{request.InternalTradingAccountId}' is already connected.");
                }

                // Symbol definitions are validated and serialized before the record exists, so
                // invalid symbols abort the connect with nothing registered. Missing SettingsJson
                // defaults to an empty JSON object.
                var symbolsJson = CreateExternalSymbolsJson(
                    accountId,
                    request.TradingAccountType!,
                    request.Symbols);
                var settings = TCAdapterRegistry.DeserializeSettings(request.TradingAccountType!, request.SettingsJson ?? "{}");
                // The settings ID is forced to the ITAID string and the settings are reserialized,
                // so the stored JSON carries that id whatever the request held.
                SetAdapterSettingsId(settings, accountId);
                var normalizedSettingsJson = TCAdapterRegistry.SerializeSettings(settings);

                var record = new TCAccountRecord
                {
                    Id = accountId,
                    InternalTradingAccountId = (ushort)request.InternalTradingAccountId,
                    Name = string.IsNullOrWhiteSpace(request.TradingAccountName)
                        ? accountId
                        : request.TradingAccountName.Trim(),
                    AdapterType = request.TradingAccountType!.Trim(),
                    SettingsJson = normalizedSettingsJson,
                    FolderId = null,
                    AutoStartOnBoot = request.AutoStartOnBoot,
                    SymbolsJson = symbolsJson,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };

                // The record must be in _externalAccounts before the adapter starts, because
                // CreateAndStartExternalAdapter aborts when it is missing.
                if (!_externalAccounts.TryAdd(accountId, record))
                {
                    throw new InvalidOperationException(
                        $"Trading account ITAID '{request.InternalTradingAccountId}' is already connected.");
                }
                // Success clears any reconnect tracking left over for this id. If the start
                // throws, the record is removed again so the ITAID can be reused, and the returned
                // task fails with the exception.
                try
                {
                    CreateAndStartExternalAdapter(record);
                    _externalReconnectFirstSeenUtc.TryRemove(accountId, out _);
                    _externalReconnectInFlight.TryRemove(accountId, out _);
                }
                catch
                {
                    _externalAccounts.TryRemove(accountId, out _);
                    throw;
                }
            });
        }

        public Task DisconnectExternalAccountAsync(int internalTradingAccountId)
        {
            return Task.Run(() =>
            {
                // Uses the same ITAID range check as connecting. Out-of-range or unknown ids make
                // the returned task fail.
                if (internalTradingAccountId <= 0 ||
                    internalTradingAccountId > MaxInternalTradingAccountSymbolId)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(internalTradingAccountId),
                        $"ITAID must be in range 1..{MaxInternalTradingAccountSymbolId}.");
                }

                var accountId = internalTradingAccountId.ToString(CultureInfo.InvariantCulture);
                // Reconnect tracking is cleared and the record removed before the adapter is
                // stopped. A reconnect already running then finds the record gone at its checks,
                // and CreateAndStartExternalAdapter throws instead of starting a new adapter.
                _externalReconnectFirstSeenUtc.TryRemove(accountId, out _);
                _externalReconnectInFlight.TryRemove(accountId, out _);
                if (!_externalAccounts.TryRemove(accountId, out _))
                    throw new KeyNotFoundException($"External trading account '{internalTradingAccountId}' was not found.");

                // Errors from Stop are swallowed; the disconnect is complete once the record is
                // removed.
                if (_externalAdapters.TryRemove(accountId, out var adapter))
                {
                    _adapterManager.RemoveAdapter(adapter);
                    try { adapter.Stop(); }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Takes the current time from the caller and does no waiting itself. Reconnects are
        /// started as fire-and-forget tasks, so each call returns quickly.
        /// </summary>
        public void RunExternalConnectionHealthCheck(DateTime nowUtc)
        {
            // First drops tracking for accounts that were disconnected since the last pass.
            foreach (var observedAccountId in _externalReconnectFirstSeenUtc.Keys.ToArray())
            {
                if (!_externalAccounts.ContainsKey(observedAccountId))
                {
                    _externalReconnectFirstSeenUtc.TryRemove(observedAccountId, out _);
                    _externalReconnectInFlight.TryRemove(observedAccountId, out _);
                }
            }

            foreach (var accountPair in _externalAccounts.ToArray())
            {
                var accountId = accountPair.Key;

                // An account needs a reconnect when it has no adapter, or when its adapter reports
                // DISCONNECTED, ERROR or FATAL. A healthy adapter resets the timer.
                var needsReconnect = !_externalAdapters.TryGetValue(accountId, out var adapter)
                    || IsReconnectableExternalStatus(adapter.ConnectionStatus);

                if (!needsReconnect)
                {
                    _externalReconnectFirstSeenUtc.TryRemove(accountId, out _);
                    continue;
                }

                // GetOrAdd stamps the first time the account was seen down. With the five-second
                // delay, an account seen down at t=0 still waits when checked at t=3. At t=5 the
                // difference is no longer under the delay, so a reconnect may start.
                if (nowUtc - _externalReconnectFirstSeenUtc.GetOrAdd(accountId, nowUtc) < ExternalReconnectDelay)
                    continue;

                // The in-flight flag is set here and cleared in the finally block of
                // ReconnectExternalAccount, so a slow reconnect is not started twice.
                if (!_externalReconnectInFlight.TryAdd(accountId, 0))
                    continue;

                _ = Task.Run(() => ReconnectExternalAccount(accountId));
            }
        }

        /// <summary>
        /// One row per live broker session currently running inside this TCService host.
        /// </summary>
        public IReadOnlyList<TCRuntimeConnectionStatusSnapshot> GetRuntimeConnectionStatusSnapshots()
        {
            // The capacity is sized from both counts. Transient rows come first and external rows
            // second, each group ordered by ITAID.
            var buffer = new List<TCRuntimeConnectionStatusSnapshot>(
                _transientAccounts.Count + _externalAccounts.Count);

            foreach (var record in _transientAccounts.Values.OrderBy(a => a.InternalTradingAccountId))
            {
                string statusName;
                ITCAdapter? adapter;
                // A stopped transient account reports DISCONNECTED. The subscribed count is the
                // adapter's quote count only while CONNECTED, and 0 otherwise.
                if (!_adapters.TryGetValue(record.Id, out adapter))
                    statusName = TCConnectionStatus.DISCONNECTED.ToString();
                else
                    statusName = adapter.ConnectionStatus.ToString();

                var subscribedCount = string.Equals(statusName, TCConnectionStatus.CONNECTED.ToString(),
                                         StringComparison.OrdinalIgnoreCase)
                                      && adapter != null
                    ? adapter.Quotes.Count
                    : 0;

                // A blank name falls back to the id, a missing host becomes an empty string, and a
                // missing or negative ping becomes 0.
                buffer.Add(new TCRuntimeConnectionStatusSnapshot
                {
                    InternalTradingAccountId = record.InternalTradingAccountId,
                    TradingAccountType = record.AdapterType,
                    TradingAccountName = string.IsNullOrWhiteSpace(record.Name)
                        ? record.Id
                        : record.Name,
                    ConnectionStatus = statusName,
                    SubscribedSymbolsCount = subscribedCount,
                    HostOrIp        = record.LastHostOrIp ?? string.Empty,
                    PingMs          = record.LastPingMs.HasValue ? Math.Max(0, (int)record.LastPingMs.Value) : 0,
                    IsTransient     = true
                });
            }

            foreach (var record in _externalAccounts.Values.OrderBy(a => a.InternalTradingAccountId))
            {
                // External rows look up the adapter map twice, once for the status and once for
                // the quote count, both under the canonical ITAID string.
                string statusName = _externalAdapters.TryGetValue(record.Id, out var status)
                    ? status.ConnectionStatus.ToString()
                    : TCConnectionStatus.DISCONNECTED.ToString();

                var subscribedCount = string.Equals(statusName, TCConnectionStatus.CONNECTED.ToString(),
                                         StringComparison.OrdinalIgnoreCase)
                                      && _externalAdapters.TryGetValue(record.Id, out var adapter)
                    ? adapter.Quotes.Count
                    : 0;

                buffer.Add(new TCRuntimeConnectionStatusSnapshot
                {
                    InternalTradingAccountId = record.InternalTradingAccountId,
                    TradingAccountType = record.AdapterType,
                    TradingAccountName = string.IsNullOrWhiteSpace(record.Name)
                        ? record.Id
                        : record.Name,
                    ConnectionStatus = statusName,
                    SubscribedSymbolsCount = subscribedCount,
                    HostOrIp        = record.LastHostOrIp ?? string.Empty,
                    PingMs          = record.LastPingMs.HasValue ? Math.Max(0, (int)record.LastPingMs.Value) : 0,
                    IsTransient     = false
                });
            }

            return buffer;
        }

        /// <summary>
        /// All discovered symbols across running adapters.
        /// </summary>
        public IEnumerable<TCSymbolInfo> GetAllSymbols()
            => RuntimeAdapters.Values.SelectMany(adapter => adapter.Symbols.Values);

        /// <summary>
        /// All trading symbols across running adapters.
        /// </summary>
        public IEnumerable<TCSymbolInfo> GetAllTradingSymbols()
            => RuntimeAdapters.Values.SelectMany(adapter => adapter.GetTradingSymbols().Values);

        /// <summary>
        /// All trades across running adapters.
        /// </summary>
        public IEnumerable<TCTrade> GetAllTrades()
            => RuntimeAdapters.Values.SelectMany(adapter => adapter.Trades.Values);

        /// <summary>
        /// All current and recent orders across running adapters.
        /// </summary>
        public IEnumerable<TCOrder> GetAllOrders()
        {
            // Like the other cross-adapter queries, this reads through RuntimeAdapters, so it
            // covers transient and external adapters, and the sequence is lazy. Each adapter
            // contributes its current orders followed by the values from LastOrders.
            return RuntimeAdapters.Values.SelectMany(adapter =>
            {
                var orders = new List<TCOrder>();
                orders.AddRange(adapter.Orders.Values);
                orders.AddRange(adapter.LastOrders.GetValues(false));
                return orders;
            });
        }

        /// <summary>
        /// Runs on the thread pool, started from the health check. It rechecks the state it was
        /// started for: a removed account, or an adapter that recovered meanwhile, ends the attempt
        /// without a restart.
        /// </summary>
        private void ReconnectExternalAccount(string accountId)
        {
            try
            {
                if (!_externalAccounts.TryGetValue(accountId, out var record))
                    return;

                if (_externalAdapters.TryGetValue(accountId, out var observedAdapter)
                    && !IsReconnectableExternalStatus(observedAdapter.ConnectionStatus))
                {
                    _externalReconnectFirstSeenUtc.TryRemove(accountId, out _);
                    return;
                }

                // The stale adapter is detached and stopped before the replacement is built, so
                // the manager does not hold both.
                if (_externalAdapters.TryRemove(accountId, out var staleAdapter))
                {
                    _adapterManager.RemoveAdapter(staleAdapter);
                    try { staleAdapter.Stop(); }
                    catch { }
                }

                OnLog?.Invoke(new TCLogRecord(DateTime.UtcNow, LogAdapterIdStringForAccount(accountId),
                    "TCService", TCLogOrigin.SYS, TCLogLevel.WARN,
                    nameof(TCService), nameof(ReconnectExternalAccount),
                    "Attempting automatic reconnect for external trading account."));

                // The account is checked again after the stale adapter is gone. A disconnect in
                // the meantime ends the attempt here, and CreateAndStartExternalAdapter checks
                // once more.
                if (!_externalAccounts.ContainsKey(accountId))
                    return;

                CreateAndStartExternalAdapter(record);
                _externalReconnectFirstSeenUtc.TryRemove(accountId, out _);
            }
            catch (Exception ex)
            {
                // A failure restamps the first-seen time to now, so the health check waits another
                // full delay before retrying. Failures for accounts already disconnected are not
                // logged.
                if (_externalAccounts.ContainsKey(accountId))
                {
                    _externalReconnectFirstSeenUtc[accountId] = DateTime.UtcNow;
                    OnLog?.Invoke(new TCLogRecord(DateTime.UtcNow, LogAdapterIdStringForAccount(accountId),
                        "TCService", TCLogOrigin.SYS, TCLogLevel.ERROR,
                        nameof(TCService), nameof(ReconnectExternalAccount),
                        $"Automatic reconnect failed: {ex.Message}"));
                }
            }
            finally
            {
                // The in-flight flag is cleared on every exit, including early returns, so the
                // next health check can schedule a reconnect again.
                _externalReconnectInFlight.TryRemove(accountId, out _);
            }
        }

        /// <summary>
        /// Builds an adapter from the record's settings, registers it and starts it, undoing
        /// earlier steps when a later one fails. The account's presence in _externalAccounts is
        /// checked before registering and again after the adapter is stored. A disconnect that
        /// lands in between makes this throw KeyNotFoundException instead of leaving a running
        /// adapter behind.
        /// </summary>
        private ITCAdapter CreateAndStartExternalAdapter(TCAccountRecord record)
        {
            var accountId = record.Id;
            var settings = TCAdapterRegistry.DeserializeSettings(
                              record.AdapterType,
                              record.SettingsJson ?? "{}")
                          ?? throw new InvalidOperationException(
                              $"Failed to deserialize adapter settings for '{record.AdapterType}'.");
            SetAdapterSettingsId(settings, accountId);

            // The as-cast turns a type that does not implement ITCAdapter into an
            // InvalidOperationException rather than an invalid cast.
            var adapter = Activator.CreateInstance(settings.AdapterType, settings) as ITCAdapter
                       ?? throw new InvalidOperationException(
                           $"Failed to create adapter for '{record.AdapterType}'.");
            adapter.InternalTradingAccountId = ResolveInternalTradingAccountId(record);

            if (!_externalAccounts.ContainsKey(accountId))
                throw new KeyNotFoundException($"External trading account '{record.InternalTradingAccountId}' was stopped before the adapter could start.");

            _adapterManager.AddAdapter(adapter);
            WireAdapterEvents(accountId, record.AdapterType, adapter);
            // TryAdd fails when another adapter is already stored for the id. In that case the new
            // adapter is detached and stopped before the exception is thrown.
            if (!_externalAdapters.TryAdd(accountId, adapter))
            {
                _adapterManager.RemoveAdapter(adapter);
                try { adapter.Stop(); }
                catch { }
                throw new InvalidOperationException(
                    $"Trading account ITAID '{record.InternalTradingAccountId}' is already running.");
            }

            if (!_externalAccounts.ContainsKey(accountId))
            {
                _externalAdapters.TryRemove(accountId, out _);
                _adapterManager.RemoveAdapter(adapter);
                try { adapter.Stop(); }
                catch { }
                throw new KeyNotFoundException($"External trading account '{record.InternalTradingAccountId}' was stopped before the adapter could start.");
            }

            try
            {
                var symbolsToSubscribe = NormalizeHftBridgeFixSymbolsToSubscribe(
                    record.AdapterType,
                    ParseSymbolsToSubscribe(record.SymbolsJson));
                // External accounts never get the deferred resolver; their subscriptions come only
                // from the saved SymbolsJson.
                adapter.ResolveSubscribeSymbolKeysWhenNoSavedList = null;
                adapter.Start(symbolsToSubscribe, TCSymbolConfigs.ParseOrderBooksToSubscribe(record.SymbolsJson));
                return adapter;
            }
            catch
            {
                // If Start throws, the id is freed and the adapter detached and stopped, then the
                // exception reaches the caller.
                _externalAdapters.TryRemove(accountId, out _);
                _adapterManager.RemoveAdapter(adapter);
                try { adapter.Stop(); }
                catch { }
                throw;
            }
        }

        /// <summary>
        /// These are the statuses that trigger an automatic reconnect; any other status counts as
        /// not needing one.
        /// </summary>
        private static bool IsReconnectableExternalStatus(TCConnectionStatus status)
            => status == TCConnectionStatus.DISCONNECTED
               || status == TCConnectionStatus.ERROR
               || status == TCConnectionStatus.FATAL;

        private static InvalidOperationException CreatePersistenceDisabledException()
            => new("Persisted TCService accounts and folders are no longer supported. Use transient or external runtime adapters instead.");

        /// <summary>
        /// The handlers capture the account id, so OnAdapterStatusChange reports the account. Each
        /// event pairs the new value with the adapter's current value of the other status. Reaching
        /// CONNECTED also starts a host/ping probe.
        /// </summary>
        private void WireAdapterEvents(string accountId, string adapterType, ITCAdapter adapter)
        {
            adapter.OnConnectionProgress += status =>
                OnAdapterStatusChange?.Invoke(accountId, status, adapter.ConnectionStatus);
            adapter.OnConnectionChange += status =>
            {
                OnAdapterStatusChange?.Invoke(accountId, adapter.ProgressStatus, status);
                if (status == TCConnectionStatus.CONNECTED)
                    TriggerConnectionTargetRefresh(accountId, adapter);
            };
        }

        private void TriggerConnectionTargetRefresh(string accountId, ITCAdapter adapter)
        {
            // If a probe is already running for this account, the request is dropped, not queued.
            if (!_connectionTargetProbeInFlight.TryAdd(accountId, 0))
                return;

            _ = Task.Run(async () =>
            {
                try
                {
                    // The probe runs off the event thread and its result updates the runtime
                    // record. A failure is logged as a warning and does not affect the connection.
                    var targetProbe = await TCConnectionTargetProbe.ProbeAsync(adapter).ConfigureAwait(false);
                    UpdateRuntimeAccountTargetMetadata(accountId, targetProbe);
                }
                catch (Exception ex)
                {
                    var logAid = LogAdapterIdStringForAccount(accountId);
                    OnLog?.Invoke(new TCLogRecord(DateTime.UtcNow, logAid,
                        nameof(TCService), TCLogOrigin.SYS, TCLogLevel.WARN,
                        nameof(TCService), nameof(TriggerConnectionTargetRefresh),
                        $"Failed to refresh host/ping metadata: {ex.Message}"));
                }
                finally
                {
                    _connectionTargetProbeInFlight.TryRemove(accountId, out _);
                }
            });
        }

        private void UpdateRuntimeAccountTargetMetadata(string accountId, TCConnectionTargetProbe.Result targetProbe)
        {
            // A probe with no host leaves all earlier metadata in place. Otherwise host, resolved
            // IP, ping and ping time are replaced together.
            if (string.IsNullOrWhiteSpace(targetProbe.HostOrIp))
                return;

            // The account may have been removed while the probe ran, in which case the result is
            // dropped.
            var record = GetRuntimeAccount(accountId);
            if (record == null)
                return;

            record.LastHostOrIp = targetProbe.HostOrIp;
            record.LastResolvedIp = targetProbe.ResolvedIp;
            record.LastPingMs = targetProbe.PingMs;
            record.LastPingAt = targetProbe.PingQueriedAtUtc;
            record.UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Without external adapters, the live _adapters dictionary is returned as is, so callers
        /// see later changes. Otherwise a fresh copy merges both maps, and an external entry wins
        /// on a shared key.
        /// </summary>
        private IReadOnlyDictionary<string, ITCAdapter> GetRuntimeAdaptersSnapshot()
        {
            if (_externalAdapters.IsEmpty)
                return _adapters;

            var snapshot = new Dictionary<string, ITCAdapter>(_adapters, StringComparer.Ordinal);
            foreach (var adapter in _externalAdapters)
                snapshot[adapter.Key] = adapter.Value;

            return snapshot;
        }

        /// <summary>
        /// Returns the keys of symbols flagged AutoSubscribe in the current list, or an empty list
        /// when none can be built. The resolver set in StartAccountAsync calls this lazily.
        /// </summary>
        private List<string> GetAutoSubscribeSymbolKeysForRunningAccount(string accountId)
        {
            var symbols = GetAccountSymbols(accountId);
            if (symbols == null)
                return new List<string>();

            return symbols
                .Where(s => s.AutoSubscribe && !string.IsNullOrWhiteSpace(s.SymbolKey))
                .Select(s => s.SymbolKey)
                .ToList();
        }

        /// <summary>
        /// Adapter type names compare without regard to case.
        /// </summary>
        private static bool IsHftBridgeFixAdapter(string adapterType)
            => string.Equals(adapterType, "HFTBridgeFIX", StringComparison.OrdinalIgnoreCase);

        private static List<string>? NormalizeHftBridgeFixSymbolsToSubscribe(string adapterType, List<string>? symbolsToSubscribe)
        {
            if (!IsHftBridgeFixAdapter(adapterType))
                return symbolsToSubscribe;

            // For example, for HFTBridgeFIX an empty list becomes null and a list with one key is
            // kept. For other adapter types every list passes through unchanged, including empty
            // ones.
            return symbolsToSubscribe is { Count: 0 } ? null : symbolsToSubscribe;
        }

        private static List<string>? ParseSymbolsToSubscribe(string? symbolsJson)
            => TCSymbolConfigs.ParseSymbolsToSubscribe(symbolsJson);

        /// <summary>
        /// Turns external symbol definitions into the saved SymbolsJson. It requires ITASIDs in
        /// 1..65535 and a non-blank key, and both the ITASID and the trimmed key must be unique.
        /// Keys compare without regard to case, so "EURUSD" and " eurusd " collide. The first
        /// invalid entry throws, and nothing is returned.
        /// </summary>
        private static string CreateExternalSymbolsJson(string accountId, string tradingAccountType, IReadOnlyList<TCExternalSymbolDefinition> symbols)
        {
            // An empty definition list is stored as an empty JSON array rather than blank, so
            // GetAccountSymbols parses it instead of deriving symbols from the adapter.
            if (symbols.Count == 0)
                return "[]";

            var seenItasids = new HashSet<int>();
            var seenSymbolKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var configs = new List<TCSymbolConfig>(symbols.Count);

            foreach (var symbol in symbols)
            {
                if (symbol.InternalTradingAccountSymbolId <= 0 || symbol.InternalTradingAccountSymbolId > MaxInternalTradingAccountSymbolId)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(symbols),
                        $"ITASID '{symbol.InternalTradingAccountSymbolId}' must be in range 1..{MaxInternalTradingAccountSymbolId}.");
                }

                if (string.IsNullOrWhiteSpace(symbol.SymbolKey))
                    throw new ArgumentException("SymbolKey is required for every external symbol.", nameof(symbols));

                if (!seenItasids.Add(symbol.InternalTradingAccountSymbolId))
                    throw new InvalidOperationException($"Duplicate ITASID '{symbol.InternalTradingAccountSymbolId}' is not allowed.");

                var symbolKey = symbol.SymbolKey.Trim();
                if (!seenSymbolKeys.Add(symbolKey))
                    throw new InvalidOperationException($"Duplicate symbol key '{symbolKey}' is not allowed.");

                // Name defaults to the trimmed key and the mapping starts empty. Each config
                // records the adapter type and account id it belongs to.
                configs.Add(new TCSymbolConfig
                {
                    SymbolKey = symbolKey,
                    Name = string.IsNullOrWhiteSpace(symbol.Name) ? symbolKey : symbol.Name.Trim(),
                    Digits = symbol.Digits,
                    AutoSubscribe = symbol.AutoSubscribe,
                    SymbolMapping = string.Empty,
                    MappingIsmid = symbol.MappingIsmid,
                    AdapterType = tradingAccountType,
                    AdapterId = accountId,
                    InternalTradingAccountSymbolId = (ushort)symbol.InternalTradingAccountSymbolId
                });
            }

            return System.Text.Json.JsonSerializer.Serialize(configs);
        }

        /// <summary>
        /// Blank input is accepted. Anything else must deserialize to a non-null list of at most
        /// 65,535 entries. JSON errors are rewrapped as ArgumentException, and the literal null is
        /// rejected as well.
        /// </summary>
        private static void ValidateSymbolsJson(string? symbolsJson)
        {
            if (string.IsNullOrWhiteSpace(symbolsJson))
                return;

            try
            {
                var symbols = System.Text.Json.JsonSerializer.Deserialize<List<TCSymbolConfig>>(symbolsJson);
                if (symbols == null)
                    throw new ArgumentException("Invalid symbols JSON format.");

                if (symbols.Count > MaxInternalTradingAccountSymbolId)
                    throw new ArgumentException($"Symbol count cannot exceed 65,535. Got {symbols.Count}.", nameof(symbolsJson));
            }
            catch (System.Text.Json.JsonException ex)
            {
                throw new ArgumentException($"Invalid symbols JSON: {ex.Message}", nameof(symbolsJson));
            }
        }

        /// <summary>
        /// Numbers a new symbol list through TCSymbolConfigs.AssignItasids with no earlier list.
        /// Blank, null-valued or empty lists are returned unchanged.
        /// </summary>
        private static string AssignInternalTradingAccountSymbolIdsOnCreate(string? symbolsJson)
        {
            if (string.IsNullOrWhiteSpace(symbolsJson))
                return symbolsJson ?? "";

            var symbols = System.Text.Json.JsonSerializer.Deserialize<List<TCSymbolConfig>>(symbolsJson);
            if (symbols == null || symbols.Count == 0)
                return symbolsJson;
            if (symbols.Count > MaxInternalTradingAccountSymbolId)
                throw new ArgumentException($"Symbol count cannot exceed {MaxInternalTradingAccountSymbolId}. Got {symbols.Count}.", nameof(symbolsJson));

            TCSymbolConfigs.AssignItasids(symbols, null);
            return System.Text.Json.JsonSerializer.Serialize(symbols);
        }

        /// <summary>
        /// Blank, null-valued or empty incoming lists are returned as given. Otherwise the earlier
        /// list, if it parses, is handed to TCSymbolConfigs.AssignItasids with the incoming one,
        /// and the numbered incoming list is reserialized.
        /// </summary>
        private static string AssignInternalTradingAccountSymbolIdsOnUpdate(string? existingSymbolsJson, string? incomingSymbolsJson)
        {
            if (string.IsNullOrWhiteSpace(incomingSymbolsJson))
                return incomingSymbolsJson ?? "";

            // Malformed incoming JSON throws here. UpdateAccountSymbols validates first, so that
            // caller gets an ArgumentException before reaching this point.
            var incomingSymbols = System.Text.Json.JsonSerializer.Deserialize<List<TCSymbolConfig>>(incomingSymbolsJson);
            if (incomingSymbols == null || incomingSymbols.Count == 0)
                return incomingSymbolsJson;
            if (incomingSymbols.Count > MaxInternalTradingAccountSymbolId)
                throw new ArgumentException($"Symbol count cannot exceed {MaxInternalTradingAccountSymbolId}. Got {incomingSymbols.Count}.", nameof(incomingSymbolsJson));

            List<TCSymbolConfig>? existingSymbols = null;
            if (!string.IsNullOrWhiteSpace(existingSymbolsJson))
            {
                try
                {
                    existingSymbols = System.Text.Json.JsonSerializer.Deserialize<List<TCSymbolConfig>>(existingSymbolsJson);
                }
                catch
                {
                    // Ignore malformed existing JSON and assign deterministically from incoming list.
                }
            }

            TCSymbolConfigs.AssignItasids(incomingSymbols, existingSymbols);
            return System.Text.Json.JsonSerializer.Serialize(incomingSymbols);
        }

        #endregion

    }
}
