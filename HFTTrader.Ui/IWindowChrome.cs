namespace HFTTrader.Ui;

/// <summary>
/// Thin indirection over the native window operations the custom title bar and
/// the Logs popup need, keeping the platform specifics (the Windows-only P/Invoke
/// behind both) out of the UI. Injected as a Scoped service; <see cref="Web.NativeChrome"/>
/// provides the Windows implementation, and <see cref="Chromeless"/> / <see cref="IsWindows"/>
/// gate the whole feature at composition time so macOS and unknown hosts keep the OS chrome.
/// </summary>
public interface IWindowChrome
{
    /// <summary>
    /// True when the window's native chrome was stripped at CreateWindow (Windows), i.e. the
    /// app draws its own title bar. False on macOS / unknown hosts: no strip happens, the
    /// classes/markup stay inert, and the OS chrome is untouched. Never gates the chrome strip
    /// call in Program.cs (that's <see cref="IsWindows"/>-gated already via NativeChrome.Attach).
    /// </summary>
    bool Chromeless { get; }

    /// <summary>True when the host platform is Windows. The shell-chrome CSS classes and Razor
    /// in MainLayout/NavMenu are keyed on this — macOS / unknown hosts keep the OS frame and
    /// see none of the top-left logo / `.sidebar::before` clearance insets, which would be dead
    /// space there (no custom title bar to clear).</summary>
    bool IsWindows { get; }

    /// <summary>
    /// Window operations with no return value or status; callers get nothing back to tell whether
    /// the native call took effect, so follow-up state must be read again through GetPosition or
    /// GetBounds.
    /// </summary>
    void Close();
    /// <summary>
    /// Minimize leaves the window's outer rect as the OS keeps it, so a later GetBounds reflects
    /// whatever Windows reports for a minimized window rather than the last visible rect.
    /// </summary>
    void Minimize();
    /// <summary>
    /// ToggleMaximize flips between maximized and restored in one call, so calling it twice returns
    /// to the prior state; callers that need a specific state must track which one they are in.
    /// </summary>
    void ToggleMaximize();

    /// <summary>The window's current top-left corner in screen pixels (SteamVR overlay offset).</summary>
    int[] GetPosition();
    /// <summary>Moves the window's top-left corner to the given screen point, keeping its size
    /// (SteamVR overlay offset). Reposition-only — the desktop title-bar
    /// drag uses <see cref="StartNativeDrag"/> instead, so Windows owns snap/DWM/fullscreen-exit.</summary>
    void MoveTo(int left, int top);

    /// <summary>The window's full outer rect: left, top, width, height in physical
    /// pixels. The PopOut child-window opener feeds this to <c>BuildChildChrome</c> so the
    /// ClipCursor confinement band can be derived directly from the rect (the HWND-lookup-by-title
    /// path returned 0 for real main-window titles).</summary>
    int[] GetBounds();

    /// <summary>The window's full outer rect applied via a single SetWindowPos with no intermediate
    /// move: the multi-window restore path used to MoveTo(position) and then
    /// SetWindowPos(restore size), which fired both WM_MOVE and WM_SIZE in two separate OS messages —
    /// the main window's resize dispatcher and the child windows' cluster dispatcher both observed a
    /// transient (position, oldsize) state between the two, the cluster dispatcher derived a band
    /// against the in-flight size, and every child re-asserted its old size before the second
    /// SetWindowPos landed. This method coalesces both deltas into one SetWindowPos call so no
    /// transient state fires.</summary>
    void SetBounds(int left, int top, int width, int height);

    /// <summary>Hands the active left-button press to Windows as a native title-bar drag (Aero Snap drag-UX
    /// fix). Releases the pointer mouse capture and posts WM_NCLBUTTONDOWN/HTCAPTION to this window's HWND;
    /// Windows owns the drag from there — drag-to-top maximize, maximized-top drag restore, Aero Snap side
    /// zones, and restoring shape/scale when dragging a fullscreen window. Call it directly in a JS
    /// `mousedown` handler (it must run while the press is still current). No-op off Windows.</summary>
    void StartNativeDrag();

    /// <summary>Appends one timestamped line to the user-writable startup log (the packaged Program Files
    /// install is read-only, so LocalApplicationData is where remote diagnostics survive). Never throws.</summary>
    void Log(string message);
}
