using System;
using System.Collections.Generic;

namespace RenlaZo.Client.Internal;

/// <summary>
/// Paces connection attempts per host over a sliding window, for every client of the process: the
/// server bans an IP address that makes more than 6 attempts per minute, so this allows fewer.
/// </summary>
internal sealed class ConnectionPacer
{
    public static readonly ConnectionPacer Shared = new();

    // Per host, the attempts still counted, oldest first.
    private readonly Dictionary<string, List<Slot>> _attempts = new(StringComparer.OrdinalIgnoreCase);

    internal ConnectionPacer(int maxAttempts = 5, int windowMs = 60_000)
    {
        MaxAttempts = maxAttempts;
        WindowMs = windowMs;
    }

    public int MaxAttempts { get; }
    public int WindowMs { get; }

    /// <summary>One counted attempt; given back through <see cref="Release"/> when it never connected.</summary>
    public sealed class Slot
    {
        internal Slot(string host, long takenMs) => (Host, TakenMs) = (host, takenMs);
        internal string Host { get; }
        internal long TakenMs { get; }
    }

    /// <summary>How long until an attempt on <paramref name="host"/> would be allowed; takes no slot.</summary>
    public TimeSpan TimeUntilFree(string host)
    {
        lock (_attempts) return Wait(Live(host));
    }

    /// <summary>Takes a slot, or returns false with the wait until one is free.</summary>
    public bool TryAcquire(string host, out Slot slot, out TimeSpan wait)
    {
        lock (_attempts)
        {
            var live = Live(host);
            wait = Wait(live);
            slot = wait > TimeSpan.Zero ? null : new Slot(host, Environment.TickCount64);
            if (slot is not null) live.Add(slot);
            return slot is not null;
        }
    }

    /// <summary>Gives back the slot of an attempt that never connected.</summary>
    public void Release(Slot slot)
    {
        if (slot is null) return;
        lock (_attempts)
        {
            if (_attempts.TryGetValue(slot.Host, out var live)) live.Remove(slot);
        }
    }

    /// <summary>Counts a connect that finished after its caller had given up on it.</summary>
    public void Charge(string host)
    {
        lock (_attempts) Live(host).Add(new Slot(host, Environment.TickCount64));
    }

    private List<Slot> Live(string host)
    {
        if (!_attempts.TryGetValue(host, out var live)) _attempts[host] = live = new List<Slot>();
        long now = Environment.TickCount64;
        live.RemoveAll(s => now - s.TakenMs >= WindowMs);
        return live;
    }

    // A Charge can push the count past the limit; the attempt at Count - MaxAttempts is the one whose
    // expiry brings it back below.
    private TimeSpan Wait(List<Slot> live) => live.Count < MaxAttempts ? TimeSpan.Zero
        : TimeSpan.FromMilliseconds(live[live.Count - MaxAttempts].TakenMs + WindowMs - Environment.TickCount64);
}
