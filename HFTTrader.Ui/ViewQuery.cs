using System.Text.Json;
using System.Text.Json.Nodes;
using HFTTrader.Core;
using HFTTrader.Core.Services;

namespace HFTTrader.Ui;

/// <summary>
/// Query coalescing for the shell's read-only views: one query in flight per view. Periodic
/// beats are skipped while a query runs; a user action arriving while busy is parked and starts
/// right after the running query finishes. Results of a query that a newer version made stale
/// are discarded. A slow indicator is raised for user queries past SlowMs. Dispose stops
/// repaints and drops a parked action but never cancels in-flight queries.</summary>
public sealed class ViewQuery : IDisposable
{
    /// <summary>
    /// This marshals work onto the page context; ArmSlow uses it to set Slow and repaint from the
    /// pool.
    /// </summary>
    private readonly Func<Func<Task>, Task> _invoke;
    private readonly Action _repaint;
    private long _version;
    private long _runId;
    /// <summary>
    /// _busy is read and written on the calling context. _busyFlag mirrors it as volatile for the
    /// pool-side read in ArmSlow and for Busy.
    /// </summary>
    private bool _busy;
    private volatile bool _busyFlag;
    /// <summary>
    /// Only one parked action is kept; a newer Run replaces an older one, so only the last user
    /// action runs.
    /// </summary>
    private Func<Func<Func<Task>>>? _parked;
    private volatile bool _disposed;

    /// <summary>Wait before showing the slow indicator — enough to not flicker on a normal
    /// query.</summary>
    public int SlowMs { get; init; } = 300;

    /// <summary>Test seam: the delay before the slow indicator, replaceable so tests run
    /// deterministic.</summary>
    internal Func<int, Task> SlowTimer { get; init; } = Task.Delay;

    public ViewQuery(Func<Func<Task>, Task> invoke, Action repaint)
    {
        _invoke = invoke;
        _repaint = repaint;
    }

    public bool Busy => _busyFlag;

    /// <summary>A user query is in flight past the slow wait.</summary>
    public bool Slow { get; private set; }
    public bool Disposed => _disposed;
    public int Discarded { get; private set; }

    /// <summary>Beats that found a query still running and were skipped.</summary>
    public int SkippedBeats { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>Periodic refresh: skipped while a query is running, else started. Returns the
    /// query's completion task so tests can await it without sleeping.</summary>
    public Task Beat(Func<Func<Func<Task>>> start)
    {
        if (_disposed) return Task.CompletedTask;
        if (_busy)
        {
            // Beats do not bump _version and are not parked, so a skipped beat is simply lost.
            SkippedBeats++;
            return Task.CompletedTask;
        }
        return Loop(start, userInitiated: false);
    }

    /// <summary>User action (tab switch, instance change): the running result is stale the
    /// instant the state changes, so the action is parked rather than lost when a query is
    /// already running.</summary>
    public Task Run(Func<Func<Func<Task>>> start)
    {
        if (_disposed) return Task.CompletedTask;
        // Bumping before the busy check makes the running query's result stale, so Once discards
        // it instead of painting it.
        _version++;
        if (_busy)
        {
            _parked = start;
            return Task.CompletedTask;
        }
        return Loop(start, userInitiated: true);
    }

    /// <summary>The snapshot moved: any in-flight result is stale.</summary>
    public void Invalidate() => _version++;

    private async Task Loop(Func<Func<Func<Task>>> start, bool userInitiated)
    {
        // Both flags are set before the first await, so a Beat or Run arriving during the query
        // sees busy.
        _busy = true;
        _busyFlag = true;
        try
        {
            var f = start;
            var user = userInitiated;
            // Dispose stops the chain between runs; the query already awaited still completes.
            while (f is not null && !_disposed)
            {
                await Once(f, user);
                // A user query that was parked behind the running one starts right after,
                // under the user's slow flag.
                f = _parked;
                _parked = null;
                // Anything taken from _parked came from Run, so it runs as a user query with the
                // slow indicator.
                user = true;
            }
        }
        finally
        {
            // finally clears busy even when Once throws, so views never stay stuck busy.
            _busy = false;
            _busyFlag = false;
            if (Slow)
            {
                // All paths clear the flag — a stale "pending" indicator is the failure here.
                Slow = false;
                if (!_disposed) SafeRepaint();
            }
        }
    }

    private async Task Once(Func<Func<Func<Task>>> start, bool user)
    {
        // The version is captured before gather; any Run or Invalidate during the fetch makes v
        // stale.
        var v = _version;
        Func<Func<Task>>? buildApply;
        Func<Task> apply;
        long id;
        try
        {
            buildApply = start();             // snapshot gather (sync)
        }
        catch (Exception ex)
        {
            LastError = ex.ToString();
            AppLog.Warn("ui", "view query setup failed: " + ex.Message);
            return;
        }
        // A null builder means nothing to run, with no error recorded.
        if (buildApply is null) return;       // nothing to run: page gone

        // Each run gets a fresh id, so a late ArmSlow timer from a previous run finds a mismatch
        // and does nothing.
        id = ++_runId;                        // the run's owner id, read back by ArmSlow
        // Fire and forget: ArmSlow swallows its own exceptions.
        if (user) _ = ArmSlow(id);

        try
        {
            // Only the fetch is offloaded; apply runs back on the awaiting context.
            apply = await Task.Run(buildApply); // the fetch runs on the pool
        }
        catch (Exception ex)
        {
            LastError = ex.ToString();
            AppLog.Warn("ui", "view query failed: " + ex.Message);
            return;
        }

        // Dispose is checked before staleness, so a disposed view does not count as Discarded.
        if (_disposed) return;                // page left: the belated fetch is dropped
        if (v != _version)
        {
            Discarded++;
            return;
        }
        if (apply is null) return;
        try { await apply(); }                // current: write the row models on the page context
        catch (Exception ex) when (JsForget.IsPageGone(ex)) { } // page left mid-repaint: gone, not noise
        catch (Exception ex)
        {
            LastError = ex.ToString();
            AppLog.Warn("ui", "view query apply failed: " + ex.Message);
        }
    }

    // Raises the slow indicator after SlowMs if this run is still the current one and still busy.
    private async Task ArmSlow(long id)
    {
        try
        {
            await SlowTimer(SlowMs).ConfigureAwait(false); // resumes on the pool, not the page context
            // Interlocked.Read gives an untorn read of _runId from the pool thread.
            if (_disposed || !_busyFlag || id != Interlocked.Read(ref _runId)) return;
            await _invoke(() =>
            {
                // Re-check after the hop: the query can have finished in the meantime.
                if (_disposed || !_busy || id != _runId || Slow) return Task.CompletedTask;
                Slow = true;
                _repaint();
                return Task.CompletedTask;
            });
        }
        catch (Exception ex) when (JsForget.IsPageGone(ex)) { } // page left mid-query: gone, not noise
        catch { }
    }

    private void SafeRepaint()
    {
        try { _repaint(); }
        catch (Exception ex) when (JsForget.IsPageGone(ex)) { }
        catch { }
    }

    /// <summary>Page leaving: stop repaints and drop a parked action. Does NOT cancel in-flight
    /// queries — they complete into a disposed view — and does not clear busy: a running loop
    /// lifts it in its finally.</summary>
    public void Dispose()
    {
        // _busy stays as it is here; a running Loop clears it in its finally, and skips the
        // repaint once disposed.
        _disposed = true;
        _parked = null;
    }
}
