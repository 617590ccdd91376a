using HFTTrader.Core.Services;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace HFTTrader.Ui;

/// <summary>
/// Fire-and-forget JS calls that must not turn a closed tab into unobserved
/// task exceptions. Blazor renders and clicks as separate server messages, so a
/// handler can run after its circuit (and the page behind it) is already gone.
/// </summary>
public static class JsForget
{
    /// <summary>
    /// ValueTask is converted to a Task first so the same observer can await it exactly once.
    /// </summary>
    public static void Forget(this ValueTask call) => Observe(call.AsTask());
    public static void Forget(this Task call) => Observe(call);

    private static async Task Observe(Task call)
    {
        // ConfigureAwait(false) avoids resuming on the circuit's context, which may already be
        // gone when the call ends.
        try { await call.ConfigureAwait(false); }
        catch (Exception ex) when (IsPageGone(ex)) { /* the page is already closed */ }
        catch (Exception ex) { AppLog.Warn("ui", $"JS call failed: {ex.Message}"); }
    }

    /// <summary>
    /// Cancellation and disposal appear when the circuit is torn down mid-call; these are treated
    /// as a closed page, not as failures.
    /// </summary>
    internal static bool IsPageGone(Exception ex) =>
        ex is JSDisconnectedException or TaskCanceledException or OperationCanceledException or ObjectDisposedException;
}
