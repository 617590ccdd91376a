using Microsoft.JSInterop;

namespace HFTTrader.Ui;

/// <summary>
/// Browser-bridge glue for the TradingCore window chrome: the dotnet side of
/// wwwroot/js/window-chrome.js (position poll, the native drag, the maximize toggle).
/// Static, with a settable Current target for testability: the page drives the instance it
/// was given — this class only routes.
/// </summary>
public static class WindowChromeInterop
{
    /// <summary>
    /// Null routes every call to a no-op or default result, so JS may call before a window is
    /// attached.
    /// </summary>
    public static IWindowChrome? Current { get; set; }

    /// <summary>The module name the .razor passes to InitializeAsync: the name of the assembly
    /// holding this class.</summary>
    public static string ModuleName => typeof(WindowChromeInterop).Assembly.GetName().Name!;

    /// <summary>
    /// Without a target, this falls back to the host OS check.
    /// </summary>
    [JSInvokable] public static bool IsWindowsPlatform() => Current?.IsWindows ?? OperatingSystem.IsWindows();
    /// <summary>
    /// Without a target, returns {0, 0}, so JS always gets a two-element array.
    /// </summary>
    [JSInvokable] public static int[] GetPosition() => Current?.GetPosition() ?? new int[2];
    [JSInvokable] public static void MoveTo(int left, int top) => Current?.MoveTo(left, top);
    [JSInvokable] public static void ToggleMaximize() => Current?.ToggleMaximize();

    /// <summary>
    /// Without a target, returns four zeros: left, top, width and height.
    /// </summary>
    [JSInvokable] public static int[] GetBounds() => Current?.GetBounds() ?? new int[4];
    [JSInvokable] public static void SetBounds(int left, int top, int width, int height) => Current?.SetBounds(left, top, width, height);

    /// <summary>
    /// Does nothing when no target is set.
    /// </summary>
    [JSInvokable]
    public static void StartWindowDrag() => Current?.StartNativeDrag();

    [JSInvokable]
    public static void JsLog(string message) => Current?.Log(message);
}
