/*
 * Describes an adapter type through three records: its names, its settings type, a schema entry
 * for each settings property, optional icon and markdown content, and flags for which base
 * capabilities it enables.
 */
namespace MELRORO;

public record TCAdapterPropertySchema(
    string Name,
    string DisplayName,
    string PropertyType,
    bool IsRequired,
    object? DefaultValue,
    bool IsSensitive);

/// <summary>
/// Order book support defaults to off when the flag is left out.
/// </summary>
public record TCAdapterFeatureFlags(
    bool EnabledAccountBase,
    bool EnabledSymbolInfoBase,
    bool EnabledQuoteBase,
    bool EnabledOHLCVBase,
    bool EnabledTradesBase,
    bool EnabledTradesHistoryBase,
    bool EnabledOrdersBase,
    bool EnabledServersBase,
    bool EnabledOrderBookBase = false);

public record TCAdapterTypeInfo(
    string TypeName,
    string DisplayName,
    string SettingsTypeName,
    Type? SettingsType,
    IReadOnlyList<TCAdapterPropertySchema> Properties,
    string? SvgIconContent,
    string? MdContent,
    TCAdapterFeatureFlags FeatureFlags);
