namespace HFTTrader.Core;

/// <summary>Which release feed the updater takes.</summary>
public enum UpdateChannel { Stable, Beta }

/// <summary>Where the updater is in its check→download→apply cycle.</summary>
public enum UpdatePhase { Idle, Checking, Downloading, Ready, Failed }

/// <summary>The updater's live state.</summary>
public struct UpdateStatus
{
    /// <summary>
    /// Plain mutable struct: copies are independent, so edits to a copy do not reach the updater's
    /// state.
    /// </summary>
    public string InstalledVersion;
    public string FeedVersion;
    public UpdatePhase Phase;
    /// <summary>
    /// Progress has no range enforced here.
    /// </summary>
    public int    Progress;
    public string Notes;
    public long   SizeBytes;
    public DateTime LastCheckUtc;
    public bool   Available;
    public string? Error;
}
