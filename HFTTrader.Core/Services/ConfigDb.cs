/*
 * Keeps the application's durable settings in one SQLite file opened in WAL mode: UI state blobs,
 * key/value app settings, MELRORO folders and trading accounts, and per-account trading switches.
 * The constructor opens the connection, loads or creates a 32-byte key file in the same directory,
 * and runs Migrate, which creates current tables, drops older ones and upgrades stored colours.
 * Account settings JSON is split on save so sensitive properties go AES-GCM encrypted into their
 * own column, and merged back on read; secret app settings use the same cipher behind an "enc:"
 * prefix. All methods share one connection, and writers serialize on a single lock.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using MELRORO;

namespace HFTTrader.Core.Services;

/// <summary>
/// Durable state in config.db (SQLite, WAL): UI state, app settings,
/// MELRORO folders and accounts, and per-account trading settings.
/// Sensitive values are stored AES-GCM encrypted under a key file that sits
/// beside the database; values that fail to decrypt read back as empty.
/// </summary>
public sealed class ConfigDb : IDisposable
{
    /// <summary>
    /// Full path of the database file; the key file and any missing parent directories are resolved
    /// from it.
    /// </summary>
    public string DbPath { get; }

    /// Trading-account Itaid high-water mark (never reissue a removed id).
    internal const string ItaidHighWaterKey = "tc_itaid_high_water";

    /// <summary>
    /// One connection shared by every method; commands are created per call and disposed at the end
    /// of it.
    /// </summary>
    private readonly SqliteConnection _db;
    /// <summary>
    /// Write methods take this lock so only one of them runs a command on the shared connection at
    /// a time; read methods do not take it.
    /// </summary>
    private readonly object _write = new();

    public ConfigDb(string? dbPath = null)
    {
        // With no argument the path comes from AppPaths, so tests or tools can point at a separate
        // file.
        DbPath = dbPath ?? AppPaths.ConfigDbPath;
        // The directory must exist before Open, or SQLite cannot create a new database file there.
        Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);

        _db = new SqliteConnection($"Data Source={DbPath}");
        _db.Open();
        // WAL lets readers proceed while a write is in progress, and the mode persists in the file
        // once set.
        Exec("PRAGMA journal_mode=WAL");

        // The key lives next to the database, so moving the database without this file leaves
        // every encrypted value unreadable (it then reads back as empty or null).
        string keyFile = Path.Combine(Path.GetDirectoryName(DbPath)!, ".obveto.key");
        // The key is loaded before Migrate, so every later Encrypt or Decrypt call has it.
        _key = LoadOrCreateKey(keyFile);
        Migrate();
    }

    // Kept in its own file, not in app_settings.
    private readonly byte[] _key;

    /// <summary>
    /// Runs on every open; IF NOT EXISTS, IF EXISTS and AddColumn's check make each step a no-op
    /// when the schema is already current.
    /// </summary>
    private void Migrate()
    {
        Exec("""
            CREATE TABLE IF NOT EXISTS ui_state (key TEXT PRIMARY KEY, value_json TEXT);
            CREATE TABLE IF NOT EXISTS app_settings (key TEXT PRIMARY KEY, value TEXT);
            """);
        // Tables and indexes from earlier schemas are dropped.
        Exec("DROP TABLE IF EXISTS brackets;");
        // Each DROP is separate so a missing table or index never stops the rest; the data in
        // these tables is discarded.
        Exec("DROP TABLE IF EXISTS account_symbols;");
        Exec("DROP TABLE IF EXISTS symbol_cache;");
        Exec("DROP TABLE IF EXISTS orders_journal;");
        Exec("DROP INDEX IF EXISTS ix_fix_log;");
        Exec("DROP TABLE IF EXISTS fix_log;");
        Exec("DROP TABLE IF EXISTS symbol_templates;");
        // Account rows now live only in tc_accounts, created below.
        Exec("DROP TABLE IF EXISTS accounts;");           // superseded by tc_accounts
        Exec("DROP INDEX IF EXISTS ix_fix_log_type;");
        // One Exec can carry several statements separated by semicolons.
        Exec("DROP TABLE IF EXISTS alert_events; DROP TABLE IF EXISTS alerts;");
        Exec("DROP TABLE IF EXISTS analysis_series; DROP TABLE IF EXISTS analysis_watchlists;");
        Exec("DROP TABLE IF EXISTS watchlist_symbols; DROP TABLE IF EXISTS watchlists;");
        // MELRORO: folders and accounts (sorted, geolocation / ping cache).
        Exec("""
            CREATE TABLE IF NOT EXISTS tc_folders (
              id TEXT PRIMARY KEY, name TEXT NOT NULL, sort_order INTEGER DEFAULT 0,
              created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS tc_accounts (
              id TEXT PRIMARY KEY,
              itaid INTEGER NOT NULL DEFAULT 0,
              name TEXT NOT NULL UNIQUE,
              adapter_type TEXT NOT NULL,
              settings_json TEXT NOT NULL DEFAULT '{}',   -- sensitive properties stripped out
              settings_secrets_enc BLOB,                  -- those properties, AES-GCM (never in the clear)
              folder_id TEXT,
              auto_start INTEGER DEFAULT 0,
              symbols_json TEXT,                          -- NULL = all symbols, '[]' = none
              sort_order INTEGER DEFAULT 0,
              created_at TEXT NOT NULL, updated_at TEXT NOT NULL,
              last_geolocation_json TEXT, last_resolved_ip TEXT, last_host_or_ip TEXT,
              last_geolocation_at TEXT, last_ping_ms REAL, last_ping_at TEXT);
            """);
        // Added after release: account colour. NULL = none. For upgrades
        // from older installs; harmless no-op on a fresh schema.
        AddColumn("tc_accounts", "color", "TEXT");
        // Must run after the color column is ensured, since it selects that column.
        MigrateAccountColorTokens();
        // Per-account trading: whether to place orders on this account
        // at all — default OFF — plus its own volume cap in lots.
        Exec("""
            CREATE TABLE IF NOT EXISTS tc_trading (account_id TEXT PRIMARY KEY,
              enabled INTEGER NOT NULL DEFAULT 0, max_lots REAL NOT NULL DEFAULT 0.1);
            """);
    }

    /// Per-account trading setting; defaults to disabled / defaultMaxLots.
    public (bool Enabled, double MaxLots) GetTrading(string accountId, double defaultMaxLots)
    {
        // A missing row yields disabled plus the caller's default, not the 0.1 column default,
        // which only applies to rows inserted without max_lots.
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT enabled, max_lots FROM tc_trading WHERE account_id=$a";
        cmd.Parameters.AddWithValue("$a", accountId);
        using var rd = cmd.ExecuteReader();
        // enabled is stored as 0/1; any non-zero value reads as true.
        return rd.Read() ? (rd.GetInt64(0) != 0, rd.GetDouble(1)) : (false, defaultMaxLots);
    }
    public void SetTrading(string accountId, bool enabled, double maxLots)
    {
        // Upsert: the first call inserts the row, later calls overwrite both fields together.
        lock (_write) { using var cmd = _db.CreateCommand();
            cmd.CommandText = "INSERT INTO tc_trading (account_id,enabled,max_lots) VALUES ($a,$e,$m) " +
                              "ON CONFLICT(account_id) DO UPDATE SET enabled=$e, max_lots=$m";
            cmd.Parameters.AddWithValue("$a", accountId);
            cmd.Parameters.AddWithValue("$e", enabled ? 1 : 0);
            cmd.Parameters.AddWithValue("$m", maxLots);
            cmd.ExecuteNonQuery(); }
    }
    /// <summary>Drop the per-account trading setting with the account (FK-like cleanup).</summary>
    public void DeleteTrading(string accountId)
    {
        // Deleting an id with no row affects nothing and raises no error.
        lock (_write) { using var cmd = _db.CreateCommand();
            cmd.CommandText = "DELETE FROM tc_trading WHERE account_id=$a";
            cmd.Parameters.AddWithValue("$a", accountId);
            cmd.ExecuteNonQuery(); }
    }

    /// Rewrites stored account colours to their normalized form. Idempotent (rows already
    /// normalized are left alone); values the palette does not accept go through
    /// its legacy migration, or are cleared.
    private void MigrateAccountColorTokens()
    {
        // All rows are buffered first so the reader is closed before any UPDATE runs on the same
        // connection.
        var pending = new List<(string Id, string Hex)>();
        using (var cmd = _db.CreateCommand())
        {
            cmd.CommandText = "SELECT id,color FROM tc_accounts WHERE color IS NOT NULL";
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) pending.Add((rd.GetString(0), rd.GetString(1)));
        }
        foreach (var (id, hex) in pending)
        {
            var token = AccountPalette.NormalizeHex(hex);
            // Only rows whose normalized form differs are rewritten, so a second run changes
            // nothing.
            if (token != hex)
            {
                using var u = _db.CreateCommand();
                u.CommandText = "UPDATE tc_accounts SET color=$c WHERE id=$id";
                u.Parameters.AddWithValue("$id", id);
                // Order of fallback: the normalized value if any, else the legacy migration
                // result, else NULL to clear the colour.
                u.Parameters.AddWithValue("$c", token ?? AccountPalette.MigrateLegacy(hex) ?? (object)DBNull.Value);
                u.ExecuteNonQuery();
            }
        }
    }

    // MARK: - MELRORO folders / accounts

    public List<TCFolderRecord> GetTcFolders()
    {
        var list = new List<TCFolderRecord>();
        using var cmd = _db.CreateCommand();
        // Sorted by sort_order, with name breaking ties between equal orders.
        cmd.CommandText = "SELECT id,name,sort_order,created_at,updated_at FROM tc_folders ORDER BY sort_order, name";
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            list.Add(new TCFolderRecord
            {
                Id = rd.GetString(0), Name = rd.GetString(1), SortOrder = rd.GetInt32(2),
                CreatedAt = ReadUtc(rd, 3) ?? DateTime.UtcNow, UpdatedAt = ReadUtc(rd, 4) ?? DateTime.UtcNow,
            });
        }
        return list;
    }
    public void SaveTcFolder(TCFolderRecord f)
    {
        // Upsert keyed on id; created_at is written only on first insert and kept on later saves,
        // while name, order and updated_at are replaced.
        lock (_write)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = """
                INSERT INTO tc_folders (id,name,sort_order,created_at,updated_at)
                VALUES ($id,$n,$so,$ca,$ua)
                ON CONFLICT(id) DO UPDATE SET name=$n, sort_order=$so, updated_at=$ua
                """;
            cmd.Parameters.AddWithValue("$id", f.Id); cmd.Parameters.AddWithValue("$n", f.Name);
            cmd.Parameters.AddWithValue("$so", f.SortOrder);
            cmd.Parameters.AddWithValue("$ca", Iso(f.CreatedAt)); cmd.Parameters.AddWithValue("$ua", Iso(f.UpdatedAt));
            cmd.ExecuteNonQuery();
        }
    }
    public void DeleteTcFolder(string id)
    {
        // Accounts are detached from the folder first, so no account keeps a folder_id that points
        // at a deleted row; they stay in the table with folder_id NULL.
        lock (_write)
        {
            using (var un = _db.CreateCommand())
            {
                un.CommandText = "UPDATE tc_accounts SET folder_id=NULL WHERE folder_id=$id";
                un.Parameters.AddWithValue("$id", id); un.ExecuteNonQuery();
            }
            using var del = _db.CreateCommand();
            del.CommandText = "DELETE FROM tc_folders WHERE id=$id";
            del.Parameters.AddWithValue("$id", id); del.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns every account with its sensitive settings decrypted and merged back in, ordered like
    /// the folder list.
    /// </summary>
    public List<TCAccountRecord> GetTcAccounts()
    {
        var list = new List<TCAccountRecord>();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = """
            SELECT id,itaid,name,adapter_type,settings_json,settings_secrets_enc,folder_id,auto_start,
                   symbols_json,sort_order,created_at,updated_at,
                   last_geolocation_json,last_resolved_ip,last_host_or_ip,last_geolocation_at,
                   last_ping_ms,last_ping_at,color
            FROM tc_accounts ORDER BY sort_order, name
            """;
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            string adapter = rd.GetString(3);
            // No stored secret and a blob that fails to decrypt both give "", so the account still
            // loads with only the non-sensitive settings.
            string secret = rd.IsDBNull(5) ? "" : Decrypt((byte[])rd.GetValue(5));
            list.Add(new TCAccountRecord
            {
                Id = rd.GetString(0), InternalTradingAccountId = (ushort)rd.GetInt32(1),
                Name = rd.GetString(2), AdapterType = adapter,
                // clean block + decrypted sensitive properties → full settings JSON
                SettingsJson = TCSensitiveSettings.Merge(rd.GetString(4), secret),
                FolderId = rd.IsDBNull(6) ? null : rd.GetString(6),
                AutoStartOnBoot = rd.GetInt32(7) != 0,
                SymbolsJson = rd.IsDBNull(8) ? null : rd.GetString(8),
                SortOrder = rd.GetInt32(9),
                CreatedAt = ReadUtc(rd, 10) ?? DateTime.UtcNow, UpdatedAt = ReadUtc(rd, 11) ?? DateTime.UtcNow,
                LastGeolocation = ReadGeo(rd, 12),
                LastResolvedIp = rd.IsDBNull(13) ? null : rd.GetString(13),
                LastHostOrIp = rd.IsDBNull(14) ? null : rd.GetString(14),
                LastGeolocationAt = ReadUtc(rd, 15),
                LastPingMs = rd.IsDBNull(16) ? null : rd.GetDouble(16),
                LastPingAt = ReadUtc(rd, 17),
                Color = rd.IsDBNull(18) ? null : TCAccountColor.NormalizeHex(rd.GetString(18)),
            });
        }
        return list;
    }
    public void SaveTcAccount(TCAccountRecord a)
    {
        // Splitting is done before taking the lock; only the clean part goes to settings_json, and
        // the secret part is encrypted into settings_secrets_enc.
        var (clean, secret) = TCSensitiveSettings.Split(a.AdapterType, a.SettingsJson);
        lock (_write)
        {
            using var cmd = _db.CreateCommand();
            // Upsert keyed on id: every column except created_at is overwritten, so a save with
            // null geolocation or ping fields clears the cached values.
            cmd.CommandText = """
                INSERT INTO tc_accounts
                  (id,itaid,name,adapter_type,settings_json,settings_secrets_enc,folder_id,auto_start,
                   symbols_json,sort_order,created_at,updated_at,
                   last_geolocation_json,last_resolved_ip,last_host_or_ip,last_geolocation_at,
                   last_ping_ms,last_ping_at,color)
                VALUES ($id,$itaid,$n,$at,$sj,$se,$fid,$as,$sy,$so,$ca,$ua,$geo,$rip,$hip,$gat,$pms,$pat,$col)
                ON CONFLICT(id) DO UPDATE SET
                  itaid=$itaid, name=$n, adapter_type=$at, settings_json=$sj, settings_secrets_enc=$se,
                  folder_id=$fid, auto_start=$as, symbols_json=$sy, sort_order=$so, updated_at=$ua,
                  last_geolocation_json=$geo, last_resolved_ip=$rip, last_host_or_ip=$hip,
                  last_geolocation_at=$gat, last_ping_ms=$pms, last_ping_at=$pat, color=$col
                """;
            cmd.Parameters.AddWithValue("$id", a.Id);
            // Stored as int because the ushort id has no direct SQLite mapping.
            cmd.Parameters.AddWithValue("$itaid", (int)a.InternalTradingAccountId);
            cmd.Parameters.AddWithValue("$n", a.Name);
            cmd.Parameters.AddWithValue("$at", a.AdapterType);
            cmd.Parameters.AddWithValue("$sj", clean);
            cmd.Parameters.AddWithValue("$se", Encrypt(secret) ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$fid", a.FolderId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$as", a.AutoStartOnBoot ? 1 : 0);
            cmd.Parameters.AddWithValue("$sy", a.SymbolsJson ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$so", a.SortOrder);
            cmd.Parameters.AddWithValue("$ca", Iso(a.CreatedAt)); cmd.Parameters.AddWithValue("$ua", Iso(a.UpdatedAt));
            // Geolocation is saved as compact JSON; ReadGeo turns it back into an object on read
            // and yields null for bad JSON.
            cmd.Parameters.AddWithValue("$geo", a.LastGeolocation is null ? (object)DBNull.Value : JsonSerializer.Serialize(a.LastGeolocation, GeoJson));
            cmd.Parameters.AddWithValue("$rip", a.LastResolvedIp ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$hip", a.LastHostOrIp ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$gat", a.LastGeolocationAt is { } gu ? Iso(gu) : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$pms", a.LastPingMs ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$pat", a.LastPingAt is { } pu ? Iso(pu) : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$col", TCAccountColor.NormalizeHex(a.Color) ?? (object)DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }
    /// <summary>
    /// Only the tc_accounts row is removed; the account's tc_trading row stays until DeleteTrading
    /// is called.
    /// </summary>
    public void DeleteTcAccount(string id)
    {
        lock (_write)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "DELETE FROM tc_accounts WHERE id=$id";
            cmd.Parameters.AddWithValue("$id", id); cmd.ExecuteNonQuery();
        }
    }
    /// <summary>
    /// Hands out the next trading-account id above both the highest id in use and the stored
    /// high-water mark, then records it. Example: ids 1..5 in use and high water 7 give 8; if every
    /// account is later removed, MAX is 0 and high water 8 gives 9, so a removed id is not reused.
    /// </summary>
    public ushort NextTcItaid()
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(MAX(itaid),0) FROM tc_accounts";
        int maxInUse = Convert.ToInt32(cmd.ExecuteScalar());
        // A missing or non-numeric high-water setting counts as 0.
        int hw = int.TryParse(GetSetting(ItaidHighWaterKey), out int h) ? h : 0;
        int next = Math.Max(maxInUse, hw) + 1;
        // Ids above 60000 are refused, so the ushort cast below never wraps.
        if (next is < 1 or > 60000) throw new InvalidOperationException("No free trading-account id (1..60000) left.");
        SetSetting(ItaidHighWaterKey, next.ToString(CultureInfo.InvariantCulture));
        return (ushort)next;
    }
    /// <summary>
    /// Round-trip "o" format in UTC, e.g. a local time is converted and written ending in "Z", so
    /// ReadUtc parses it back to the same instant.
    /// </summary>
    private static string Iso(DateTime t) => t.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
    /// <summary>
    /// NULL or unparseable text gives null; parsed values are treated and returned as UTC.
    /// </summary>
    private static DateTime? ReadUtc(SqliteDataReader r, int i) =>
        r.IsDBNull(i) || !DateTime.TryParse(r.GetString(i), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? null : d;
    private static readonly JsonSerializerOptions GeoJson = new() { WriteIndented = false };
    /// <summary>
    /// Corrupt or incompatible JSON is swallowed and treated as no cached geolocation.
    /// </summary>
    private static TCGeolocationInfo? ReadGeo(SqliteDataReader r, int i)
    {
        if (r.IsDBNull(i)) return null;
        try { return JsonSerializer.Deserialize<TCGeolocationInfo>(r.GetString(i)); }
        catch { return null; }
    }
    private bool ColumnExists(string table, string column)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info($t) WHERE name=$c";
        cmd.Parameters.AddWithValue("$t", table);
        cmd.Parameters.AddWithValue("$c", column);
        return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
    }
    /// <summary>Idempotent column add (for schema changes introduced after release).</summary>
    private void AddColumn(string table, string column, string decl)
    {
        // Same existence check as ColumnExists, so the ALTER runs at most once per column.
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info($t) WHERE name=$c";
        cmd.Parameters.AddWithValue("$t", table);
        cmd.Parameters.AddWithValue("$c", column);
        if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) return;
        // Table and column are interpolated because SQL identifiers cannot be bound as parameters;
        // only literals from Migrate are passed here.
        Exec($"ALTER TABLE {table} ADD COLUMN {column} {decl}");
    }

    public string? GetUiState(string key)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT value_json FROM ui_state WHERE key=$k";
        cmd.Parameters.AddWithValue("$k", key);
        // ExecuteScalar returns null when no row matches, and as string turns both that and a NULL
        // value into null.
        return cmd.ExecuteScalar() as string;
    }

    public void SetUiState(string key, string json)
    {
        lock (_write)
        {
            using var cmd = _db.CreateCommand();
            // Upsert so a key is written once and then overwritten in place.
            cmd.CommandText = "INSERT INTO ui_state (key,value_json) VALUES ($k,$v) "
                            + "ON CONFLICT(key) DO UPDATE SET value_json=$v";
            cmd.Parameters.AddWithValue("$k", key);
            cmd.Parameters.AddWithValue("$v", json);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Same lookup pattern as GetUiState, against app_settings.
    /// </summary>
    public string? GetSetting(string key)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT value FROM app_settings WHERE key=$k";
        cmd.Parameters.AddWithValue("$k", key);
        return cmd.ExecuteScalar() as string;
    }

    public void SetSetting(string key, string value)
    {
        lock (_write)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "INSERT INTO app_settings (key,value) VALUES ($k,$v) "
                            + "ON CONFLICT(key) DO UPDATE SET value=$v";
            cmd.Parameters.AddWithValue("$k", key);
            cmd.Parameters.AddWithValue("$v", value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Encrypted setting: AES-GCM under a file-backed key that sits
    /// beside the database, not in app_settings. Stored as "enc:" + base64.</summary>
    public string? GetSecretSetting(string key)
    {
        string? raw = GetSetting(key);
        // A stored value without the "enc:" prefix is never decrypted and reads as null, as does a
        // missing key.
        if (raw is null || !raw.StartsWith("enc:", StringComparison.Ordinal)) return null;
        try
        {
            // raw[4..] skips the four-character prefix; bad base64 throws and is caught below,
            // while a failed decryption already comes back as "".
            string plain = Decrypt(Convert.FromBase64String(raw[4..]));
            // An empty plaintext is reported as null, so storing "" and losing the key look the
            // same to callers.
            return plain.Length == 0 ? null : plain;
        }
        catch { return null; }
    }

    public void SetSecretSetting(string key, string value)
    {
        // Each call encrypts with a fresh random nonce, so the same value stores differently every
        // time.
        SetSetting(key,"enc:" + Convert.ToBase64String(Encrypt(value)));
    }

    private static byte[] LoadOrCreateKey(string path)
    {
        // An existing key is read as base64 text, with surrounding whitespace trimmed.
        if (File.Exists(path))
            return Convert.FromBase64String(File.ReadAllText(path).Trim());
        // 32 bytes selects AES-256 for AesGcm.
        byte[] k = RandomNumberGenerator.GetBytes(32);
        File.WriteAllText(path, Convert.ToBase64String(k));
        // Restricts the file to owner read/write where Unix file modes are supported; elsewhere
        // the call throws and the error is ignored.
        try { File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
        catch { }
        return k;
    }

    private byte[] Encrypt(string plain)
    {
        // A new random 12-byte nonce per call, the size AES-GCM expects.
        byte[] nonce = RandomNumberGenerator.GetBytes(12), data = Encoding.UTF8.GetBytes(plain);
        byte[] cipher = new byte[data.Length], tag = new byte[16];
        using var gcm = new AesGcm(_key, 16); gcm.Encrypt(nonce, data, cipher, tag);
        // Layout is nonce (12) | tag (16) | ciphertext, with ciphertext the same length as the
        // UTF-8 input; e.g. "abc" gives a 31-byte blob.
        var blob = new byte[12 + 16 + cipher.Length];
        nonce.CopyTo(blob, 0); tag.CopyTo(blob, 12); cipher.CopyTo(blob, 28);
        return blob;
    }
    private string Decrypt(byte[] blob)
    {
        try
        {
            // Slices follow Encrypt's layout; a blob shorter than 28 bytes throws here and lands
            // in the catch.
            var nonce = blob.AsSpan(0, 12); var tag = blob.AsSpan(12, 16); var cipher = blob.AsSpan(28);
            byte[] plain = new byte[cipher.Length];
            using var gcm = new AesGcm(_key, 16);
            // Throws if the tag does not match, as with a different key or altered bytes.
            gcm.Decrypt(nonce, cipher, tag, plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return string.Empty; }
    }

    private void Exec(string sql)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Closes the shared connection; later calls on this instance will fail.
    /// </summary>
    public void Dispose() => _db.Dispose();
}
