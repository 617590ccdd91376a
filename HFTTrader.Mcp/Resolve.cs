/*
 * Turns a name or id typed by an agent into an account, folder or connector record. Each lookup
 * tries the strictest match first (id or exact, case-sensitive name) and then a case-insensitive
 * name. It throws an McpException built by Fail when nothing matches, or when more than one
 * account matches, and the message lists the choices so the caller can retry.
 */
using HFTTrader.Core.Services;
using ModelContextProtocol;
using MELRORO;

namespace HFTTrader.Mcp;

/// <summary>
/// Names → records. Agents speak names; the store and the adapters speak ids and
/// factory marks, and a wrong name that silently selects nothing is worse than
/// an error.
/// </summary>
internal static class Resolve
{
    public static TCAccountRecord Account(TcAccountStore store, string reference)
    {
        // Null and blank input both end up as an empty string, so they get the same "name the
        // account" error.
        var r = (reference ?? "").Trim();
        if (r.Length == 0)
            throw Fail.With("Name the account (its name or id). accounts_list shows them all.");

        var accounts = store.Accounts;
        // A leading '#' is stripped, so "#42" and "42" both match an id. Ids are checked before
        // names, so an account named like another account's id is reachable only by its own id.
        var asId = r.StartsWith('#') ? r[1..] : r;
        if (accounts.FirstOrDefault(a => a.Id == asId || a.InternalTradingAccountId.ToString() == asId) is { } byId)
            return byId;

        var exact = accounts.Where(a => a.Name == r).ToList();
        // If two accounts share this exact name, the case-insensitive step below also finds both
        // and throws, listing them with their ids.
        if (exact.Count == 1) return exact[0];

        var ci = accounts.Where(a => string.Equals(a.Name, r, StringComparison.OrdinalIgnoreCase)).ToList();
        if (ci.Count == 1) return ci[0];
        if (ci.Count > 1)
            throw Fail.With($"\"{r}\" matches {ci.Count} accounts ({string.Join(", ", ci.Select(a => a.Name + " #" + a.Id))}) — use the id.");

        // Only the first 30 names are listed, which keeps the message short.
        var known = accounts.Select(a => a.Name).Take(30).ToList();
        throw Fail.With(known.Count == 0
            ? $"No account \"{r}\" — there are no accounts yet. Create one with account_create."
            : $"No account \"{r}\". Accounts: {string.Join(", ", known)}.");
    }

    /// <summary>A folder by id or by name; null = the branch root.</summary>
    public static TCFolderRecord? Folder(TcAccountStore store, string reference)
    {
        var r = (reference ?? "").Trim();
        // Blank input or "root" in any case returns null, meaning the branch root.
        if (r.Length == 0 || r.Equals("root", StringComparison.OrdinalIgnoreCase)) return null;
        var folders = store.Folders;
        // The case-insensitive fallback is used only when exactly one folder matches, so "Sales"
        // against "sales" and "SALES" gives the error listing folder names.
        return (folders.FirstOrDefault(f => f.Id == r)
            ?? folders.SingleOrDefault(f => f.Name == r)
            ?? (folders.Count(f => string.Equals(f.Name, r, StringComparison.OrdinalIgnoreCase)) == 1
                ? folders.First(f => string.Equals(f.Name, r, StringComparison.OrdinalIgnoreCase))
                : null))
            is { } found
            ? found
            : throw Fail.With($"No folder \"{r}\". Folders: {(folders.Count == 0 ? "(none)" : string.Join(", ", folders.Select(f => f.Name)))}.");
    }

    /// <summary>A connector entry by type name (or display name).</summary>
    public static TCAdapterTypeInfo Connector(string typeName)
    {
        var t = (typeName ?? "").Trim();
        var all = TCAdapterRegistry.GetAvailableAdapterTypes();
        // The exact type name wins first. Otherwise "foo" can match type "TCAdapterFoo" through
        // the prefix rule, or match a display name regardless of case.
        var hit = all.FirstOrDefault(a => a.TypeName == t)
            ?? all.FirstOrDefault(a => string.Equals(a.TypeName, t, StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(a.DisplayName, t, StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(a.TypeName, "TCAdapter" + t, StringComparison.OrdinalIgnoreCase));
        if (hit == null)
            throw Fail.With($"No connector \"{t}\". Connectors: {string.Join(", ", all.Select(a => a.TypeName))}.");
        return hit;
    }
}

internal static class Fail
{
    /// <summary>
    /// Every resolution failure is built here, so all of them are McpException carrying the given
    /// message.
    /// </summary>
    public static McpException With(string message) => new(message);
}
