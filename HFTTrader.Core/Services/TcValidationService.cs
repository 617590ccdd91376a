using MELRORO;

namespace HFTTrader.Core.Services;

/// <summary>
/// Timed connection test for the New/Edit dialog.
///
/// Validation runs on its <b>own</b> throwaway instance: nothing the user
/// already has connected is disturbed, torn down or even observed. The test is
/// cancelled after a timeout and the instance is always stopped.
/// </summary>
public sealed class TcValidationService
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    public async Task<TCValidationResult> ValidateAsync(
        string adapterType,
        string settingsJson,
        Action<IReadOnlyList<TcProgressStage>>? onProgress = null,
        TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        // A null timeout falls back to 30 seconds.
        var effective = timeout ?? DefaultTimeout;

        // Resolve + deserialize up front: a malformed token is a settings error,
        // not a connection attempt, and must not cost a socket or 30 seconds.
        if (TCAdapterRegistry.GetAdapterType(adapterType) is null)
            return TCValidationResult.Failed($"Unknown adapter type: {adapterType}", [], TimeSpan.Zero);
        TCAdapterBaseSettings settingsObj;
        try
        {
            settingsObj = TCAdapterRegistry.DeserializeSettings(adapterType, settingsJson);

            // A unique ID for the whole test, never one of a saved instance.
            settingsObj.ID = $"validate-{Guid.NewGuid():N}";
        }
        catch (Exception ex)
        {
            return TCValidationResult.Failed($"Invalid settings: {ex.Message}", [], TimeSpan.Zero);
        }

        ITCAdapter? adapter = null;
        var started = DateTime.UtcNow;
        try
        {
            // Creation sits inside the try, so a failing constructor is reported as a failure, and
            // Stop is skipped because adapter is still null.
            adapter = (ITCAdapter)Activator.CreateInstance(settingsObj.AdapterType, settingsObj)!;
            // The lambda captures this local, not the nullable field, so it always refers to the
            // instance created here.
            var probe = adapter;

            // Every progress event reports the full stage list.
            adapter.OnConnectionProgress = _ => onProgress?.Invoke(Stages(probe));

            // The linked source ends the test either on the caller's token or on the timeout,
            // whichever comes first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(effective);

            // Task.Run keeps a blocking connect off the caller's thread.
            var result = await Task.Run(() => adapter.ValidateConnectionAsync(cts.Token), cts.Token).ConfigureAwait(false);
            // This last report makes sure the final stage states reach the dialog even when no
            // progress event fired after the last stage.
            onProgress?.Invoke(Stages(probe));
            return result;
        }
        catch (OperationCanceledException)
        {
            // A caller's own cancellation lands here too and is reported as a timeout.
            if (adapter is not null) onProgress?.Invoke(Stages(adapter));
            return TCValidationResult.Failed(
                $"Validation timed out after {effective.TotalSeconds:0}s",
                adapter?.GetCachedLogs(true) ?? Array.Empty<TCLogRecord>(),
                DateTime.UtcNow - started,
                timedOut: true,
                finalProgressStatus: adapter?.ProgressStatus.ToString(),
                finalConnectionStatus: adapter?.ConnectionStatus.ToString());
        }
        catch (Exception ex)
        {
            return TCValidationResult.Failed(
                ex.Message,
                adapter?.GetCachedLogs(true) ?? Array.Empty<TCLogRecord>(),
                DateTime.UtcNow - started,
                timedOut: false,
                finalProgressStatus: adapter?.ProgressStatus.ToString(),
                finalConnectionStatus: adapter?.ConnectionStatus.ToString());
        }
        finally
        {
            if (adapter is not null)
            {
                // Stop runs on every path, on success as well as failure, and any exception it
                // throws is swallowed so it cannot replace the result.
                try { adapter.Stop(); } catch { /* best-effort cleanup */ }
            }
        }
    }

    /// <summary>The eight connection stages, Idle excluded (it would make the view open with a tick).</summary>
    public static IReadOnlyList<TcProgressStage> Stages(ITCAdapter a) =>
    [
        // The starting stage has no duration of its own: it is gated on its timestamp.
        new(TCConnectionProgressStatus.STARTING, a.TsProgressStatus_STARTING,
            TimeSpan.Zero,
            a.TsProgressStatus_STARTING == DateTime.MinValue ? TCConnectionProgressResult.NOT_STARTED : TCConnectionProgressResult.SUCCESS),
        new(TCConnectionProgressStatus.CONNECTED, a.TsProgressStatus_CONNECTED, a.DurationProgressStatus_CONNECTED, a.ResultProgressStatus_CONNECTED),
        new(TCConnectionProgressStatus.ACCOUNT_LOADED, a.TsProgressStatus_ACCOUNT_LOADED, a.DurationProgressStatus_ACCOUNT_LOADED, a.ResultProgressStatus_ACCOUNT_LOADED),
        new(TCConnectionProgressStatus.SYMBOLS_LOADED, a.TsProgressStatus_SYMBOLS_LOADED, a.DurationProgressStatus_SYMBOLS_LOADED, a.ResultProgressStatus_SYMBOLS_LOADED),
        new(TCConnectionProgressStatus.TRADES_LOADED, a.TsProgressStatus_TRADES_LOADED, a.DurationProgressStatus_TRADES_LOADED, a.ResultProgressStatus_TRADES_LOADED),
        new(TCConnectionProgressStatus.TRADES_HISTORY_LOADED, a.TsProgressStatus_TRADES_HISTORY_LOADED, a.DurationProgressStatus_TRADES_HISTORY_LOADED, a.ResultProgressStatus_TRADES_HISTORY_LOADED),
        new(TCConnectionProgressStatus.SUBSCRIBED_QUOTES, a.TsProgressStatus_SUBSCRIBED_QUOTES, a.DurationProgressStatus_SUBSCRIBED_QUOTES, a.ResultProgressStatus_SUBSCRIBED_QUOTES),
        new(TCConnectionProgressStatus.READY, a.TsProgressStatus_READY, a.DurationProgressStatus_READY, a.ResultProgressStatus_READY),
    ];
}


/// <summary>
/// One row of the validation checklist, taken from the adapter's own progress
/// properties so the dialog never invents a status name or a number.
/// </summary>
public readonly record struct TcProgressStage(
    TCConnectionProgressStatus Stage,
    DateTime Timestamp,
    TimeSpan Duration,
    TCConnectionProgressResult Result);
