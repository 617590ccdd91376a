namespace HFTTrader.Ui;

/// <summary>
/// Coarse per-account session-health state. Drives the accounts-sidebar
/// status dot and (separately, on folder rows) the tinted-icon treatment.
/// The state is derived
/// today from "is the engine session marked up" + engine-side error
/// counters; the literal `Failed` case is reserved for a future signal
/// (e.g. seeded session failed to attach the last N connects).
/// </summary>
public enum SessionHealth
{
    /// <summary>Session is unmarked — engine reports tcapi_online=false.</summary>
    Off,
    /// <summary>First login is in flight (app just booted + session seeded).</summary>
    Connecting,
    /// <summary>Engine reports tcapi_online AND no account error counted since boot.</summary>
    Up,
    /// <summary>Session marked online but the engine has recorded account errors.</summary>
    Failed,
}
