using MELRORO;

namespace HFTTrader.Core.Services;

/// <summary>
/// The 1 Hz <see cref="TCCounter"/> beat.
/// MELRORO's counters carry <b>no timestamp</b>, so recording them is <b>polling</b>:
/// re-read the scalars once a second and persist a row.
///
/// Every row of one beat carries ONE second-aligned timestamp shared by all adapters
/// and symbols, so the rows can later be grouped on it instead of being skewed by a
/// mixed clock. The TP5S rows are written every 5th beat, the TPM rows every 60th.
///
/// Rows go through the supplied writer; after each beat the UI is notified.
/// </summary>
public sealed class MelroroRateSampler : IDisposable
{
    /// <summary>
    /// Called afresh on every beat, so adapters that start or stop between beats are picked up
    /// without restarting the timer.
    /// </summary>
    private readonly Func<IReadOnlyList<(long Itaid, MELRORO.ITCAdapter Adapter)>> _adapters;
    private readonly Action<MelroroRateRow> _write;
    private readonly Action? _afterBeat;
    private readonly Timer? _timer;

    /// <summary>
    /// Production wiring: the timer starts here, one second after construction, then fires every
    /// second.
    /// </summary>
    public MelroroRateSampler(TcAccountStore accounts, DuckDbSink sink, MarketDataStore md)
        : this(accounts.RunningAdapters, sink.OnMelroroRate, md.MarkDirty, startTimer: true) { }

    // Wall clock, seconds resolution, never behind the previous beat: a backwards
    // clock step would otherwise repeat timestamps already written.
    private DateTime _lastTs = DateTime.MinValue;

    /// <summary>Test seam: drive one beat with an explicit clock.</summary>
    internal MelroroRateSampler(Func<IReadOnlyList<(long Itaid, MELRORO.ITCAdapter Adapter)>> adapters,
        Action<MelroroRateRow> write, Action? afterBeat = null, bool startTimer = false)
    {
        _adapters = adapters;
        _write = write;
        _afterBeat = afterBeat;
        if (startTimer)
            _timer = new Timer(_ =>
            {
                // Wall-clock UTC is read here; tests call Beat directly with a chosen clock
                // instead.
                try { Beat(DateTime.UtcNow); }
                catch { /* one bad read must not stop the loop — the next beat retries */ }
            }, null, 1000, 1000);
    }

    private long _beat;

    internal void Beat(DateTime nowUtc)
    {
        // The first beat is 1, so TP5S rows first appear on beat 5 and TPM rows on beat 60, not on
        // the first beat.
        ++_beat;

        // Second-aligned UTC, so the per-second totals group cleanly.
        var ts = new DateTime(nowUtc.Ticks - (nowUtc.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);
        // Two beats inside the same second, or a clock stepped back, push the timestamp one second
        // past the last one, e.g. 12:00:07 followed by 12:00:07 becomes 12:00:08.
        if (ts <= _lastTs)
            ts = _lastTs.AddSeconds(1);
        _lastTs = ts;

        // An empty symbol key marks the adapter-wide row, apart from the per-symbol rows written
        // below.
        foreach (var (itaid, a) in _adapters())
        {
            // Snapshot the quote list once: `.Quotes` hands back a live collection the
            // connection thread may re-create. A failed snapshot skips this adapter.
            List<TCQuoteItem> quotes;
            // The snapshot is taken before any row is written, so a failed read adds no rows at
            // all for this adapter on this beat.
            try { quotes = [.. a.Quotes.Select(kv => kv.Value)]; }
            catch { continue; }

            // ---- the account-wide totals
            Write("melroro_tps",  ts, itaid, "", a.CounterQuotes.ProcessedPerSecond);
            if (_beat % 5 == 0) Write("melroro_tp5s", ts, itaid, "", a.CounterQuotes.ProcessedPer5Seconds);
            if (_beat % 60 == 0) Write("melroro_tpm",  ts, itaid, "", a.CounterQuotes.ProcessedPerMinute);

            // ---- every subscribed symbol's own counter.
            // An unsubscribed symbol keeps its counter, so we gate on the subscription.
            foreach (var q in quotes)
            {
                // Without this gate an unsubscribed symbol would keep writing its last counter
                // values every beat.
                if (!q.IsSubscribed) continue;
                Write("melroro_tps", ts, itaid, q.SymbolKey, q.Counter.ProcessedPerSecond);
                if (_beat % 5 == 0)
                    Write("melroro_tp5s", ts, itaid, q.SymbolKey, q.Counter.ProcessedPer5Seconds);
                if (_beat % 60 == 0)
                    Write("melroro_tpm", ts, itaid, q.SymbolKey, q.Counter.ProcessedPerMinute);
            }
        }
        // Runs even when there are no adapters yet: the UI still shows the (all-zero)
        // window instead of a blank and a frozen age.
        _afterBeat?.Invoke();
    }

    private void Write(string table, DateTime ts, long itaid, string symbol, long ticks)
        => _write(new MelroroRateRow(table, ts, itaid, symbol, ticks));

    public void Dispose() => _timer?.Dispose();
}
