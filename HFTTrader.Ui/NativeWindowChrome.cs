using HFTTrader.Core.Services;

namespace HFTTrader.Ui;

/// <summary>
/// Window control for the native host. Every operation is a harmless no-op;
/// positions and bounds read back as zeros.
/// </summary>
public sealed class NativeWindowChrome : IWindowChrome
{
    /// <summary>
    /// False means the page keeps the normal window frame and does not draw its own title bar.
    /// </summary>
    public bool Chromeless => false;

    /// <summary>True when running on Windows.</summary>
    public bool IsWindows => OperatingSystem.IsWindows();

    public void Close()
    {
    }

    public void Minimize()
    {
    }

    public void ToggleMaximize()
    {
    }

    /// <summary>
    /// Two zeros stand for left and top; callers can index both slots without a length check.
    /// </summary>
    public int[] GetPosition()
    {
        return new int[2];
    }

    public void MoveTo(int left, int top)
    {
    }

    public int[] GetBounds()
    {
        // Four zeros for left, top, width and height, so a zero width or height is what callers
        // see here.
        return new int[4];
    }

    public void SetBounds(int left, int top, int width, int height)
    {
    }

    public void StartNativeDrag()
    {
    }

    public void Log(string message)
    {
    }
}
