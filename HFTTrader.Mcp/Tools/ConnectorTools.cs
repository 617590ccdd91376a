/*
 * Reports the connector types known to TCAdapterRegistry, which are the input a caller needs for
 * account_create. connectors_list pairs each registered type with its feature flags and the number
 * of stored accounts whose AdapterType equals its TypeName. connector_describe resolves one type
 * and returns its non-system fields, taking defaults from a fresh settings form. Features turns a
 * flag set into a compact object; it is internal, so other code in the assembly can reach it.
 */
using System.ComponentModel;
using HFTTrader.Core.Mcp;
using HFTTrader.Core.Services;
using ModelContextProtocol.Server;
using MELRORO;

namespace HFTTrader.Mcp.Tools;

/// <summary>Discovering connector types and their typed settings — the input to account_create.</summary>
[McpServerToolType]
public sealed class ConnectorTools
{
    private readonly TcAccountStore _store;

    public ConnectorTools(TcAccountStore store) => _store = store;

    [McpServerTool(Name = "connectors_list", Title = "Connector types", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("List the MELRORO connector types an account can be created on (cTrader, MT4/MT5, ARK, HFFast, RenlaZo, Lighter, Simulation…), with what each supports and how many accounts use it. Use the type_name with connector_describe and account_create.")]
    public string ConnectorsList()
    {
        // Reads the account list once, before the per-type counting. The type match is an exact,
        // case-sensitive string equality.
        var accounts = _store.Accounts;
        var items = TCAdapterRegistry.GetAvailableAdapterTypes()
            .Select(t => new
            {
                t.TypeName,
                t.DisplayName,
                features = Features(t.FeatureFlags),
                accountsUsingIt = accounts.Count(a => a.AdapterType == t.TypeName),
            })
            .ToList();
        return Json.Of(new { count = items.Count, connectors = items });
    }

    [McpServerTool(Name = "connector_describe", Title = "Connector settings schema", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("The settings schema of one connector type — every field account_create/account_update accept, with its type, default, whether it is required and whether it is a secret — plus its features and (optionally) its README.")]
    public string ConnectorDescribe(
        [Description("Connector type name from connectors_list, e.g. TCAdapterSimulation.")] string connector,
        [Description("Include the connector's README markdown. Default false.")] bool includeReadme = false)
    {
        var t = Resolve.Connector(connector);
        // A form built for a new account holds each field's schema default, indexed here by field
        // name.
        var defaults = TcSettingsForm.ForNew(t);       // schema defaults
        // The fields use the same system-field filter that SettingsInput applies, so every listed
        // name is one that settings input accepts. A sensitive field reports a null default even
        // when the form has one. The readme is null unless includeReadme is true.
        return Json.Of(new
        {
            t.TypeName,
            t.DisplayName,
            features = Features(t.FeatureFlags),
            fields = t.Properties.Where(p => !TcSettingsForm.IsSystemField(p)).Select(p => new
            {
                p.Name,
                p.DisplayName,
                type = p.PropertyType,
                required = p.IsRequired,
                // Secrets are write-only through the API: never return a stored value.
                secret = p.IsSensitive,
                @default = p.IsSensitive ? null : defaults[p.Name],
            }).ToList(),
            note = "Pass settings as a JSON object keyed by name. Omitted fields take the default. Secrets are write-only: they are stored encrypted and never returned.",
            readme = includeReadme ? t.MdContent : null,
        });
    }

    /// <summary>
    /// Maps each Enabled…Base flag to a short property name so both tools report features in one
    /// shape.
    /// </summary>
    internal static object Features(TCAdapterFeatureFlags f) => new
    {
        account = f.EnabledAccountBase,
        info = f.EnabledSymbolInfoBase,
        quotes = f.EnabledQuoteBase,
        bars = f.EnabledOHLCVBase,
        trades = f.EnabledTradesBase,
        tradesHistory = f.EnabledTradesHistoryBase,
        orders = f.EnabledOrdersBase,
        servers = f.EnabledServersBase,
        orderBook = f.EnabledOrderBookBase,
    };
}
