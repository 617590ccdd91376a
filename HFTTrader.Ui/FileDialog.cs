namespace HFTTrader.Ui;

/// <summary>
/// Opens the OS open-file dialog from the server. Returns the absolute path, or
/// null when cancelled. <see cref="Reveal"/> shows a file in the platform file
/// browser.
/// </summary>
public interface IFileDialog
{
    /// <summary>True when this host can show a native dialog (browser: false).</summary>
    bool Available { get; }

    /// <summary>
    /// Open the OS file dialog filtered to <paramref name="extension"/> (no
    /// dot). Returns the selected absolute path, or null when cancelled.
    /// </summary>
    Task<string> OpenFileAsync(string title, string extension = "csv");

    /// <summary>
    /// True when this host can show a file in the OS file browser. Defaults to
    /// false, so a host that cannot reveal simply opts out — no-op default
    /// methods would let a caller believe a reveal happened when it did nothing.
    /// </summary>
    bool CanReveal => false;

    /// <summary>Show <paramref name="path"/> in the platform file browser.</summary>
    void Reveal(string path) { }
}

/// <summary>Browser / unknown host: no server dialog available.</summary>
public sealed class NullFileDialog : IFileDialog
{
    /// <summary>
    /// Hosts without a native dialog report false here, so callers can hide the picker instead of
    /// opening it and getting null back.
    /// </summary>
    public bool Available => false;

    /// <summary>
    /// Always completes with null, the same result as a cancelled dialog, so callers need no
    /// separate branch for this host.
    /// </summary>
    public Task<string> OpenFileAsync(string title, string extension = "csv") =>
        Task.FromResult<string>(null);
}
