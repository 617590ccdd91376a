namespace MELRORO;

/// <summary>
/// One trading account as stored by the host: identity, adapter type with its settings JSON,
/// folder placement, saved symbol book and the last connection-target metadata.
/// </summary>
public class TCAccountRecord
{
    /// <summary>Account number as text (the ITAID).</summary>
    public string Id { get; set; } = string.Empty;
    public ushort InternalTradingAccountId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>Adapter class name, for example TCAdapterSimulation.</summary>
    public string AdapterType { get; set; } = string.Empty;
    public string SettingsJson { get; set; } = "{}";
    public string? FolderId { get; set; }
    public bool AutoStartOnBoot { get; set; }
    public string? SymbolsJson { get; set; }
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public TCGeolocationInfo? LastGeolocation { get; set; }
    public DateTime? LastGeolocationAt { get; set; }
    public string? LastResolvedIp { get; set; }
    public string? LastHostOrIp { get; set; }
    public double? LastPingMs { get; set; }
    public DateTime? LastPingAt { get; set; }
    /// <summary>Chart colour as #RRGGBB, or null for the palette default.</summary>
    public string? Color { get; set; }
}

/// <summary>
/// A folder of the account tree. A new folder gets a unique id and the current time.
/// </summary>
public class TCFolderRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
