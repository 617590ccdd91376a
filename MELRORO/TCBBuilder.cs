namespace MELRORO;


public class TCBBuilder
{
    public IReadOnlyList<(TCAdapterBaseSettings Settings, string? DisplayName)> AccountEntries 
        => _accountEntries;
    /// <summary>
    /// True once at least one account entry has been added by any With* method.
    /// </summary>
    public bool Enabled => _accountEntries.Count > 0;
    private void AddEntry(TCAdapterBaseSettings settings, string? displayName = null)
    {
        _accountEntries.Add((settings, displayName));
    }
    /// <summary>
    /// Each With* call appends a new entry without a display name and returns this for chaining;
    /// repeated IDs are not rejected.
    /// </summary>
    public TCBBuilder WithArkTrader(string id, string companyName, string login, string password)
    {
        AddEntry(new TCAdapterArkTraderSettings
        {
            ID = id,
            CompanyName = companyName,
            Login = login,
            Password = password
        });
        return this;
    }
    public TCBBuilder WithHFFast(string id, string host, int port)
    {
        AddEntry(new TCAdapterHFFastSettings
        {
            ID = id,
            Host = host,
            Port = port
        });
        return this;
    }
    public TCBBuilder WithT4(string id, string host, int port, int username, string password)
    {
        AddEntry(new TCAdapterT4Settings
        {
            ID = id,
            Host = host,
            Port = port,
            Username = username,
            Password = password
        });
        return this;
    }
    public TCBBuilder WithT5(string id, string host, int port, long username, string password)
    {
        AddEntry(new TCAdapterT5Settings
        {
            ID = id,
            Host = host,
            Port = port,
            Username = username,
            Password = password
        });
        return this;
    }
    public TCBBuilder WithSimulation(string id)
    {
        AddEntry(new TCAdapterSimulationSettings
        {
            ID = id
        });
        return this;
    }
    /// <summary>
    /// Register a new RenlaZo account. Optional host/port overrides let the
    /// caller point the client at a different endpoint.
    /// </summary>
    public TCBBuilder WithRenlaZo(string id, string email, string password, string host = "", int port = 443)
    {
        AddEntry(new TCAdapterRenlaZoSettings
        {
            ID = id,
            Email = email,
            Password = password,
            Host = host,
            Port = port
        });
        return this;
    }
    /// <summary>
    /// Register a new RenlaZo (Shareware) account authenticated by a token.
    /// </summary>
    public TCBBuilder WithHFTShareware(string id, string token, string host = "203.0.113.10", int port = 9336)
    {
        AddEntry(new TCAdapterHFTSharewareSettings
        {
            ID = id,
            Token = token,
            Host = host,
            Port = port
        });
        return this;
    }
    /// <summary>
    /// Generic escape hatch: register a <see cref="TCAdapterBaseSettings"/> subtype
    /// directly instead of going through the per-adapter With* helpers.
    /// </summary>
    public TCBBuilder WithAdapter<TSettings>(TSettings settings, string? displayName = null)
        where TSettings : TCAdapterBaseSettings
    {
        AddEntry(settings, displayName);
        return this;
    }
    /// <summary>
    /// Escape hatch variant that lets the caller configure a
    /// <see cref="TCAdapterBaseSettings"/> subtype inline.
    /// </summary>
    public TCBBuilder WithAdapter<TSettings>(Action<TSettings> configure)
        where TSettings : TCAdapterBaseSettings, new()
    {
        // Requires a parameterless constructor; configure runs before the entry is added, so an
        // exception there adds nothing.
        var settings = new TSettings();
        configure(settings);
        AddEntry(settings);
        return this;
    }
    public TCBBuilder() { }
    private readonly List<(TCAdapterBaseSettings Settings, string? DisplayName)> _accountEntries = [];
}
