namespace MELRORO;

/// <summary>
/// An account of <see cref="TCService"/> with the state of its adapter, if one runs.
/// </summary>
public sealed class TCAccountSnapshot
{
    public required TCAccountRecord Record { get; init; }
    public bool IsTransient { get; init; }
    public bool IsRunning { get; init; }
    public TCConnectionStatus? ConnectionStatus { get; init; }
    public TCConnectionProgressStatus? ProgressStatus { get; init; }

    public static TCAccountSnapshot From(TCAccountRecord record, ITCAdapter? adapter, bool isTransient) => new()
    {
        Record = record,
        IsTransient = isTransient,
        IsRunning = adapter != null,
        ConnectionStatus = adapter?.ConnectionStatus,
        ProgressStatus = adapter?.ProgressStatus,
    };
}

/// <summary>The account tree of <see cref="TCService"/>.</summary>
public sealed class TCTreeView
{
    public IReadOnlyList<TCFolderRecord> Folders { get; init; } = Array.Empty<TCFolderRecord>();
    public IReadOnlyList<TCAccountSnapshot> Accounts { get; init; } = Array.Empty<TCAccountSnapshot>();
}

/// <summary>Connection status of one running account, for status polling.</summary>
public sealed class TCRuntimeConnectionStatusSnapshot
{
    public int InternalTradingAccountId { get; init; }
    public string TradingAccountType { get; init; } = string.Empty;
    public string TradingAccountName { get; init; } = string.Empty;
    public string ConnectionStatus { get; init; } = string.Empty;
    public int SubscribedSymbolsCount { get; init; }
    public string HostOrIp { get; init; } = string.Empty;
    public int PingMs { get; init; }
    public bool IsTransient { get; init; }
}

/// <summary>An account connected on request of an outside system, with its symbols.</summary>
public sealed class TCExternalConnectionRequest
{
    public int InternalTradingAccountId { get; init; }
    public string? TradingAccountType { get; init; }
    public string? TradingAccountName { get; init; }
    public string? SettingsJson { get; init; }
    public bool AutoStartOnBoot { get; init; }
    public IReadOnlyList<TCExternalSymbolDefinition> Symbols { get; init; } = Array.Empty<TCExternalSymbolDefinition>();
}

/// <summary>One symbol of a <see cref="TCExternalConnectionRequest"/>.</summary>
public sealed class TCExternalSymbolDefinition
{
    public int InternalTradingAccountSymbolId { get; init; }
    public string SymbolKey { get; init; } = string.Empty;
    public string? Name { get; init; }
    public int Digits { get; init; }
    public bool AutoSubscribe { get; init; }
    public int MappingIsmid { get; init; }
}
