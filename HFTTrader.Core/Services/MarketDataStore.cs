namespace HFTTrader.Core.Services;

using System.Collections.Concurrent;

/// <summary>
/// GUI-free live-tick aggregator: ingests bid/ask ticks into per-(account,symbol) state and raises
/// <see cref="Changed"/> at most every <see cref="PaintIntervalMs"/> via the dirty-flag timer. Ingest never
/// marshals to the UI thread per tick.
/// </summary>
public sealed class MarketDataStore : IDisposable
{
    public const int PaintIntervalMs = 120;
    /// <summary>
    /// Keyed per account, so the same wire id on two accounts keeps separate state.
    /// </summary>
    readonly ConcurrentDictionary<(long acc, string wireId), QuoteState> _quotes = new();
    readonly ConcurrentDictionary<long, long> _ticksPerAccount = new();
    readonly object _ringGate = new();
    /// <summary>Acquisition refcount per ring-bearing quote.</summary>
    readonly Dictionary<QuoteState, int> _ringRefs = new(ReferenceEqualityComparer.Instance);
    readonly Timer _flush;
    int _dirty;

    /// <summary>Coalesced change notification, raised from the flush timer thread.</summary>
    public event Action? Changed;
    /// <summary>Raw per tick, raised on the ingesting thread, for tick-driven logic.</summary>
    public event Action<long, QuoteState>? Tick;

    public MarketDataStore()
    {
        // The due time and the period are both PaintIntervalMs, so Changed fires at most once
        // every 120 ms.
        _flush = new Timer(_ => FlushIfDirty(), null, PaintIntervalMs, PaintIntervalMs);
    }

    public void OnTick(long accountId, SymbolInfo sym, double bid, double ask)
    {
        var q = _quotes.GetOrAdd((accountId, sym.WireId), _ => new QuoteState { WireId = sym.WireId, Name = sym.Name, Digits = sym.Digits });
        // Plain snapshot store — a concurrent reader may observe a bid/ask pair one tick apart.
        var prevMid = q.Mid;
        q.Bid = bid;
        q.Ask = ask;
        var mid = q.Mid;
        // The first tick leaves Dir unset because there is no earlier mid; an unchanged mid keeps
        // the previous direction.
        if (prevMid > 0) q.Dir = mid > prevMid ? 1 : mid < prevMid ? -1 : q.Dir;
        q.Ticks++;
        var now = DateTime.UtcNow;
        q.LastUtc = now;
        q.Ring?.Write(now.Ticks, bid, ask);
        // A zero or negative mid is not pushed, for example when one side of the quote is empty.
        if (mid > 0) q.PushMid(mid);
        _ticksPerAccount.AddOrUpdate(accountId, 1, (_, v) => v + 1);
        Interlocked.Exchange(ref _dirty, 1); // picked up by the flush timer
        Tick?.Invoke(accountId, q);
    }

    /// <summary>Attach (or refcount) a tick ring on the quote.</summary>
    public TickRing AcquireRing(QuoteState q, int capacity = TickRing.DefaultCapacity)
    {
        lock (_ringGate)
        {
            _ringRefs.TryGetValue(q, out var n);
            _ringRefs[q] = n + 1;
            // The capacity counts only when the ring is first created; later acquirers share the
            // existing ring at its original size.
            return q.Ring ??= new TickRing(capacity);
        }
    }

    /// <summary>Release; the ring frees when the last holder from <see cref="AcquireRing"/> lets go.</summary>
    public void ReleaseRing(QuoteState q)
    {
        lock (_ringGate)
        {
            if (!_ringRefs.TryGetValue(q, out var n)) return;
            // Releasing a quote that was never acquired does nothing, so an extra release cannot
            // push the count below zero.
            if (n <= 1) { _ringRefs.Remove(q); q.Ring = null; }
            else _ringRefs[q] = n - 1;
        }
    }

    public int RingCount { get { lock (_ringGate) return _ringRefs.Count; } }

    public QuoteState? Get(long accountId, string wireId)
        => _quotes.TryGetValue((accountId, wireId), out var q) ? q : null;

    /// <summary>First case-insensitive name match among the account's quotes.</summary>
    public QuoteState? GetByName(long accountId, string name)
        => _quotes.Values.FirstOrDefault(q => q.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
            && _quotes.ContainsKey((accountId, q.WireId)) && _quotes[(accountId, q.WireId)] == q);

    /// <summary>Per-account tick count — the delta across two reads gives the feed rate.</summary>
    public long TicksFor(long accountId) => _ticksPerAccount.TryGetValue(accountId, out var n) ? n : 0;

    /// <summary>Number of symbols with quote state on the account; entries are never removed.</summary>
    public int StreamingCount(long accountId) => _quotes.Keys.Count(k => k.acc == accountId);

    public IEnumerable<QuoteState> For(long accountId)
        => _quotes.Where(kv => kv.Key.acc == accountId).Select(kv => kv.Value);

    /// <summary>Force the next flush cycle to raise <see cref="Changed"/>.</summary>
    public void MarkDirty() => Interlocked.Exchange(ref _dirty, 1);

    void FlushIfDirty()
    {
        // Reset to zero first: a tick landing mid-flush re-arms for the next interval.
        if (Interlocked.Exchange(ref _dirty, 0) == 0) return;
        try { Changed?.Invoke(); } catch { /* subscriber exceptions are swallowed */ }
    }

    public void Dispose() => _flush.Dispose();
}
