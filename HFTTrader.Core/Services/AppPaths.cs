namespace HFTTrader.Core.Services;

/// <summary>Where the app keeps its state. Standard OS locations, with an environment override for the data directory.</summary>
public static class AppPaths
{
    public const string AppFolder = "HFTTrader";
    public const string LegacyAppFolder = "ViiFixTrader";
    public const string ConfigDbFileName = "viifixtrader.db";
    public const string KeyFileName = ".viifix.key";
    public const string DuckDbFileName = "viitrader.duckdb";

    /// <summary>The user's application-data folder as reported by the OS.</summary>
    static string AppDataRoot => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    static readonly object Gate = new();

    static string? _dataDir;

    /// <summary>Resolved once on first use and then cached: HFTTRADER_DATADIR (or legacy VIIFIX_DATADIR) when set, otherwise the app folder under the application-data root.</summary>
    public static string DataDir
        { get { lock (Gate) return _dataDir ??= ResolveDataDirWithOverride(AppDataRoot, Env("DATADIR")); } }

    /// <summary>
    /// HFTTRADER_DATADIR is an explicit user override and wins outright, provided its directory can be created.
    /// Otherwise — or if creating it fails — the data dir is resolved from <paramref name="appDataRoot"/>.
    /// </summary>
    internal static string ResolveDataDirWithOverride(string appDataRoot, string? overrideDir)
    {
        if (!string.IsNullOrWhiteSpace(overrideDir))
        {
            // A relative override is resolved against the current working directory at first use.
            var full = Path.GetFullPath(overrideDir.Trim());
            try { Directory.CreateDirectory(full); }
            catch { return ResolveDataDir(appDataRoot); }
            return full;
        }
        return ResolveDataDir(appDataRoot);
    }

    /// <summary>
    /// New folder wins. If the old folder exists with no new sibling, adopt it via a staged copy; if that fails, fall back to
    /// the new folder when it exists, else the old one.
    /// </summary>
    internal static string ResolveDataDir(string appDataRoot)
    {
        var newDir = Path.Combine(appDataRoot, AppFolder);
        var legacyDir = Path.Combine(appDataRoot, LegacyAppFolder);
        // Once migrated, the new folder exists and later calls return it without copying again.
        try { MigrateLegacyDataDir(legacyDir, newDir); return newDir; }
        catch { return Directory.Exists(newDir) ? newDir : legacyDir; }
    }

    /// <summary>SQLite config database.</summary>
    public static string ConfigDbPath => Path.Combine(DataDir, ConfigDbFileName);

    /// <summary>DuckDB database file.</summary>
    public static string DuckDbPath => Path.Combine(DataDir, DuckDbFileName);

    /// <summary>Log folder inside the data directory.</summary>
    public static string LogDir => Path.Combine(DataDir, "logs");

    /// <summary>Where exports land by default — an app folder under the user's Downloads folder, unless HFTTRADER_EXPORTDIR (or legacy VIIFIX_EXPORTDIR) is set.</summary>
    public static string ExportDir
    {
        get
        {
            var over = Env("EXPORTDIR");
            // Unlike DataDir this is recomputed on every read and the directory is not created
            // here.
            return string.IsNullOrEmpty(over)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", AppFolder)
                : Path.GetFullPath(over);
        }
    }

    /// <summary>Carry the old folder's contents forward, staging first so a crash mid-copy can never leave a half-written live folder
    /// that would then mask further adoption. Returns false when there is nothing to adopt or the new folder already exists.</summary>
    public static bool MigrateLegacyDataDir(string legacyDir, string newDir)
    {
        if (Directory.Exists(newDir) || !Directory.Exists(legacyDir)) return false;
        // ensure the staging directory is a sibling of the target so the final move is a rename
        var parent = Path.GetDirectoryName(Path.GetFullPath(newDir))!;
        Directory.CreateDirectory(parent);
        // The random suffix keeps concurrent or leftover stages from colliding; the leading dot
        // keeps it out of normal listings.
        var stage = Path.Combine(parent, $".{Path.GetFileName(newDir)}.migrating-{Guid.NewGuid():N}");
        // The move happens only after the full copy, so the new folder appears complete or not at
        // all.
        try { CopyTree(legacyDir, stage); Directory.Move(stage, newDir); return true; }
        catch { try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { } throw; }
    }

    /// <summary>Recursive copy carrying the source permission mode. `File.Copy` creates the destination with default (umask) perms, so a
    /// secret-bearing file such as the key file could otherwise become readable by other local users on a multi-user Unix host.</summary>
    static void CopyTree(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.GetFiles(src))
        {
            var target = Path.Combine(dst, Path.GetFileName(f));
            // File.Copy without overwrite throws if the target exists, which aborts the whole
            // migration.
            File.Copy(f, target);
            if (!OperatingSystem.IsWindows())
            {
                // Failing to copy the mode is ignored; the file keeps default permissions.
                try { File.SetUnixFileMode(target, File.GetUnixFileMode(f)); } catch { }
            }
        }
        foreach (var d in Directory.GetDirectories(src))
            CopyTree(d, Path.Combine(dst, Path.GetFileName(d)));
    }

    // Reads HFTTRADER_<name>, falling back to the legacy VIIFIX_<name> spelling so older launchers keep working.
    public static string? Env(string name, Func<string, string?>? lookup = null)
    {
        lookup ??= Environment.GetEnvironmentVariable;
        // An empty HFTTRADER_ value counts as unset, so the legacy name is consulted.
        return lookup("HFTTRADER_" + name) is { Length: > 0 } v ? v : lookup("VIIFIX_" + name);
    }
}
