using Microsoft.Extensions.Logging;

namespace HFTTrader.Core.Services;

/// <summary>One diagnostic record. Seq is a monotonically increasing sequence number assigned by the buffer.</summary>
public sealed record AppLogEntry(long Seq, DateTime Utc, AppLogLevel Level, string Category, string Message, string? Exception);

/// <summary>
/// In-process ring of diagnostic records for the user-facing Logs page, so the UI can poll on a timer without opening files.
/// Fixed capacity; once full, the oldest entries are overwritten.
///
/// The buffer is also the backend for ILogger (<see cref="AppLogLoggerProvider"/>), so ILogger output and the core's own
/// <see cref="AppLog"/> calls land in one timeline. Writers take a short lock; readers never lock and skip any slot whose
/// sequence number is outside the range they asked for.
/// </summary>
public sealed class AppLogBuffer
{
    public const int DefaultCapacity = 5_000;

    readonly AppLogEntry?[] _ring;
    long _written;
    long _version;
    readonly object _write = new();

    public AppLogBuffer(int capacity = DefaultCapacity)
    {
        // A zero or negative capacity is raised to 1, so the modulo on the ring length never
        // divides by zero.
        if (capacity < 1) capacity = 1;
        _ring = new AppLogEntry?[capacity];
    }

    public int Capacity => _ring.Length;
    public long Written => Interlocked.Read(ref _written);
    public long Version => Interlocked.Read(ref _version);
    /// <summary>
    /// Count is what a full snapshot returns now: it drops after Clear even though Written keeps
    /// climbing.
    /// </summary>
    public int Count => Snapshot(int.MaxValue).Count;

    /// <summary>Raised after each entry is committed. Handlers must be cheap; exceptions they throw are swallowed.</summary>
    public event Action<AppLogEntry>? Appended;

    /// <summary>Append one record. Never throws back to the caller — a logging failure must not propagate into the path being diagnosed.</summary>
    public AppLogEntry? Log(AppLogLevel level, string category, string message, Exception? ex = null)
    {
        try
        {
            AppLogEntry e;
            lock (_write)
            {
                var next = _written;
                e = new AppLogEntry(next, DateTime.UtcNow, level, category ?? "", message ?? "", Describe(ex));
                // With capacity 5000, seq 5003 lands in slot 3 and overwrites seq 3.
                _ring[(int)(next % _ring.Length)] = e;   // slot's seq identifies it; a reader skips any entry whose seq it did not ask for
                // The counter is bumped only after the slot is filled, so a reader that sees the
                // new count finds the entry already stored.
                Interlocked.Increment(ref _written);
            }
            // The handler runs outside the lock, so a slow subscriber never blocks other writers.
            try { Appended?.Invoke(e); } catch { }
            return e;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Latest entries, oldest->newest, capped at <paramref name="max"/>. Allocates a new list on every call.</summary>
    public IReadOnlyList<AppLogEntry> Snapshot(int max = int.MaxValue)
    {
        var hi = Interlocked.Read(ref _written);
        // Clamp `hi` to what is actually retrievable, then independently `take` to the caller's `max`.
        // A caller can pass max larger than the ring capacity or near-MaxValue (Count passes int.MaxValue),
        // so the clamp is a separate step.
        var available = (int)Math.Min(hi, (long)_ring.Length);
        // A negative max yields an empty list rather than an exception.
        var take = Math.Min(available, max < 0 ? 0 : max);
        // Example: Written 12000, capacity 5000, max 100 gives lo 11900 and reads seqs 11900 to
        // 11999.
        var lo = hi - take;
        var list = new List<AppLogEntry>(take);
        for (long seq = lo; seq < hi; seq++)
        {
            var slot = _ring[(int)(seq % _ring.Length)];
            // The slot may have been recycled (wrap-around) by a writer after we sampled `hi`, or wiped by Clear;
            // only count it if its seq is within the range we wanted.
            if (slot is not null && slot.Seq >= lo && slot.Seq < hi) list.Add(slot);
        }
        return list;
    }

    public void Clear()
    {
        // Seq is deliberately NOT reset: restarting at 0 would let new entries collide with entries already handed out.
        // Only the storage is wiped.
        lock (_write)
        {
            Array.Clear(_ring, 0, _ring.Length);
            // Version changes only on Clear, so a poller comparing it can tell it must drop what
            // it has already shown.
            Interlocked.Increment(ref _version);
        }
    }

    static string? Describe(Exception? ex)
    {
        if (ex is null) return null;
        // Type + message + stack, computed here so the entry doesn't have to hold the Exception object.
        try { return $"{ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}"; } catch { return ex.GetType().Name; }
    }

    /// <summary>The process-wide buffer, shared by every caller without threading it through constructors.</summary>
    public static AppLogBuffer Instance { get; } = new(DefaultCapacity);
}

/// <summary>Static shorthand for the places the core itself wants to record something. Safe to use at any time — the buffer is live from first use.</summary>
public static class AppLog
{
    public static void Debug(string category, string message) => AppLogBuffer.Instance.Log(AppLogLevel.Debug, category, message);
    public static void Info(string category, string message) => AppLogBuffer.Instance.Log(AppLogLevel.Info, category, message);
    public static void Warn(string category, string message) => AppLogBuffer.Instance.Log(AppLogLevel.Warn, category, message);
    public static void Error(string category, string message, Exception? ex = null) => AppLogBuffer.Instance.Log(AppLogLevel.Error, category, message, ex);
}
