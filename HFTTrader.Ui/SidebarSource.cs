namespace HFTTrader.Ui;

/// <summary>
/// Per-account source filter for the accounts sidebar / launcher dropdown.
/// <see cref="Accounts"/> is the default account view, plus a Data branch
/// (<see cref="Data"/>) where OHLC buckets replace login + TCMESSAGE events
/// as the per-account row status signal so the sidebar reads as
/// "data is flowing for account X" rather than "manager process attached".
/// </summary>
public enum SidebarSource
{
    /// <summary>
    /// Default view: the row status follows login and TCMESSAGE events for the account's session.
    /// </summary>
    Accounts,
    /// <summary>
    /// Row status follows OHLC buckets instead, so a row reads live while data arrives even without
    /// a manager session.
    /// </summary>
    Data,
}
