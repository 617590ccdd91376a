using System.Collections.Concurrent;
using MELRORO;

namespace HFTTrader.Core.Services;

/// <summary>
/// Chart reads for the Tick Charts panel: thinned pages of recorded ticks from
/// the DuckDB export, bars and sessions, and live ticks read from the symbol's
/// tick ring.
/// </summary>
public sealed class TickChartService : IDisposable
{
    public TickChartService(DuckDbSink sink, MarketDataStore md)
    {
        _sink = sink;
        _md = md;
        _md.Changed += Raise;
    }
    readonly DuckDbSink _sink;
    readonly MarketDataStore _md;

    public event Action Changed;
    public bool Enabled => _sink.Enabled;
    public int DigitsFor(long accountId, string symbol) => _md.GetByName(accountId, symbol)?.Digits ?? 5;

    // -------------------------------------------------------- historical reads

    public const int PageRowCap = 2000;   // one line's worth, not bid+ask

    /// <summary>Raw ticks one page's window reaches back over. Thinning happens
    /// after, on what the window holds.</summary>
    public const int PageTickBudget = 20000;

    /// <summary>Floor on one page's span, so a page of a busy feed still moves
    /// back in time.</summary>
    public static readonly TimeSpan PageMinSpan = TimeSpan.FromSeconds(5);

    /// <summary>Most recent ticks.</summary>
    public List<ChartTickRow> LoadRecentTicks(long accountId, string symbol, int cap = PageRowCap)
        => _sink.ReadTicks(accountId, symbol, DateTime.UtcNow.AddSeconds(1), cap);

    /// <summary>Older than the earliest tick the panel has, for scrolling back.</summary>
    public List<ChartTickRow> LoadOlderTicks(long accountId, string symbol, DateTime beforeUtc, int cap = PageRowCap)
        => _sink.ReadTicks(accountId, symbol, beforeUtc, cap);

    public List<ChartTickRow> LoadTicksAround(long accountId, string symbol, DateTime atUtc, int cap = PageRowCap)
        => _sink.ReadTicks(accountId, symbol, DateTime.SpecifyKind(atUtc, DateTimeKind.Utc).AddSeconds(1), cap);

    /// <summary>
    /// One page of thinned ticks ending before <paramref name="beforeUtc"/>. The
    /// window reaches back over about <see cref="PageTickBudget"/> raw ticks and
    /// at least <see cref="PageMinSpan"/>; both bounds are floored to the 8ms
    /// bucket so that consecutive pages join. A page with no earlier rows at all
    /// is marked <see cref="ChartTickPage.Exhausted"/>.
    /// </summary>
    public ChartTickPage LoadTickPage(long accountId, string symbol, DateTime beforeUtc, long beforeMs = long.MaxValue)
    {
        // Points at or after `beforeMs` are left out, so a caller can stop the
        // page short of what it already shows.
        var page = new ChartTickPage();
        // The page's upper bound is floored to the 8ms bucket so it meets the lower bound of the
        // page read after it; points at or after it are dropped below.
        var to = TickThinner.BucketFloor(beforeUtc);
        page.ToUtc = to;
        // Null means no recorded rows before this bound at all, which is what marks the symbol
        // exhausted; a window with rows that fall outside the budget still returns a start.
        var from = _sink.TickWindowStart(accountId, symbol, to, PageTickBudget, PageMinSpan);
        if (from == null)
        {
            // No recorded rows in this whole symbol before here: it is exhausted.
            page.Exhausted = true;
            page.FromUtc = to;
            return page;
        }
        // Flooring the start means the next page, asked for before this FromUtc, ends exactly
        // where this one begins, so no bucket is split across two pages.
        var fromB = TickThinner.BucketFloor(from.Value);
        page.FromUtc = fromB;

        var rows = _sink.ReadTickCandidates(accountId, symbol, fromB, to);
        // Counted before thinning, so RawTicks reports the ticks the window stood for, not the
        // points drawn.
        page.RawTicks = CountRaw(rows);
        // The cap is the smaller of the caller's cut and the page bound, so a page never draws
        // past ToUtc even when beforeMs is left at its default.
        TickThinner.Thin(rows, page.Bid, page.Ask, beforeMs: Math.Min(beforeMs, Ms(to)));
        return page;
    }

    static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    /// <summary>
    /// Whole microseconds since the Unix epoch from DateTime ticks: 10 ticks make 1 µs, so
    /// 1,000,000,000 ticks past the epoch give 100,000,000 µs.
    /// </summary>
    static long TicksToUs(long ticks) => (ticks - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerMicrosecond;

    /// <summary>
    /// SpecifyKind keeps an Unspecified time from being shifted by the local offset before the
    /// conversion.
    /// </summary>
    static long Ms(DateTime utc) => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
    static DateTime FromMs(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;

    // ------------------------------------------------------------- live ticks

    /// <summary>How far behind the clock a live read stops.</summary>
    public const int RingMarginMs = 20;

    /// <summary>Longest span one live read covers.</summary>
    public const int LiveReadMaxMs = 1000;

    /// <summary>A live cursor further behind than this skips ahead instead of catching up.</summary>
    public const int LiveJumpAfterMs = 2000;

    /// <summary>How far behind the export's captured edge the database is read.</summary>
    public static readonly TimeSpan LiveMargin = TimeSpan.FromMilliseconds(50);

    /// <summary>Longest wait for the export to reach a newly attached ring's seam.</summary>
    public static readonly TimeSpan SeamWait = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The start of the 8ms bucket <see cref="LiveMargin"/> behind what the
    /// export has captured.
    /// </summary>
    public DateTime LiveEdgeUtc => TickThinner.BucketFloor(_sink.CapturedThroughUtc - LiveMargin);

    /// <summary>
    /// A live feed's tick lines. Holds the position the chart has read through,
    /// and the ring reader it reads with.
    /// </summary>
    public sealed class LiveTicks : IDisposable
    {
        internal TickChartService Owner;
        internal QuoteState Quote;
        internal TickRing.Reader Reader;
        internal readonly TickThinner.Stream Stream = new();

        public long AccountId { get; internal set; }
        public string Symbol { get; internal set; } = "";

        /// <summary>The bucket after the one the ring was attached in. Earlier
        /// buckets are read from the database.</summary>
        public long SeamMs { get; internal set; } = long.MinValue;

        /// <summary>First bucket NOT yet read, or <see cref="long.MinValue"/> before the first read.</summary>
        public long CursorMs { get; internal set; } = long.MinValue;

        /// <summary>True once the symbol's ring is attached.</summary>
        public bool Attached => Reader != null;

        /// <summary>Rows this chart lost: overtaken in the ring, or jumped over.</summary>
        public long Skipped => (Reader?.Skipped ?? 0) + Jumped;

        /// <summary>Times the cursor skipped ahead because it fell too far behind.</summary>
        public long Jumped { get; internal set; }

        /// <summary>
        /// Releases the ring through the owner; after CloseLive clears Owner, a second Dispose does
        /// nothing.
        /// </summary>
        public void Dispose() => Owner?.CloseLive(this);
    }

    public LiveTicks OpenLive(long accountId, string symbol)
    {
        // Attaching can fail when the symbol has no quote yet; ReadLive tries again on every call.
        var l = new LiveTicks { Owner = this, AccountId = accountId, Symbol = symbol };
        TryAttach(l);
        return l;
    }

    /// <summary>Takes the symbol's ring if the symbol has a quote.</summary>
    bool TryAttach(LiveTicks l)
    {
        // Already attached: a second ring is never acquired, so each Acquire is matched by the one
        // Release in CloseLive.
        if (l.Reader != null) return true;

        var q = _md.GetByName(l.AccountId, l.Symbol);
        if (q == null) return false;

        var ring = _md.AcquireRing(q, TickRing.DefaultCapacity);
        l.Quote = q;
        // The reader starts at the ring's head, so it only sees ticks written from now on; older
        // ones come from the database.
        l.Reader = ring.NewReader();
        // The seam is the bucket after the current one. The current bucket may have ticks written
        // before the reader existed, so it is left to the database whole. With the clock at
        // 1,000,005 ms the bucket starts at 1,000,000 and the seam is 1,000,008.
        l.SeamMs = TickThinner.BucketStartMs(NowMs()) + TickThinner.BucketMs;
        // Only moves the cursor forward, so a chart that has already read past the seam is not
        // sent back over it.
        if (l.CursorMs < l.SeamMs) l.CursorMs = l.SeamMs;
        return true;
    }

    public void CloseLive(LiveTicks l)
    {
        // Quote is set only when a ring was acquired, so an unattached feed releases nothing.
        if (l.Quote != null) _md.ReleaseRing(l.Quote);
        l.Quote = null;
        l.Reader = null;
        l.Owner = null;
    }

    /// <summary>The first window, up to the live edge or the ring's seam.</summary>
    public ChartTickPage LoadInitial(LiveTicks l)
    {
        if (!_sink.Enabled)
        {
            // Without the database the first page is empty and exhausted, and the live cursor
            // starts at the current bucket.
            if (l.CursorMs == long.MinValue) l.CursorMs = TickThinner.BucketStartMs(NowMs());
            var at = FromMs(l.CursorMs);
            return new ChartTickPage { FromUtc = at, ToUtc = at, Exhausted = true };
        }

        DateTime to;
        if (l.Attached)
        {
            // Below the seam the ticks are the database's, above it the ring's:
            // give the export a moment to reach the seam.
            var seam = FromMs(l.SeamMs);
            var deadline = DateTime.UtcNow + SeamWait;
            // Waits at most SeamWait, polling every RingMarginMs; if the export is slower, the
            // page stops at the live edge and the gap up to the seam stays unread.
            while (_sink.CapturedThroughUtc - LiveMargin < seam
                && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(RingMarginMs);
            }
            var edge = LiveEdgeUtc;
            // The earlier of the live edge and the seam, so the database never supplies buckets
            // the ring will also supply.
            to = edge < seam ? edge : seam;
        }
        else { to = LiveEdgeUtc; l.CursorMs = Ms(to); }

        return LoadTickPage(l.AccountId, l.Symbol, to);
    }

    /// <summary>
    /// The next live window, read from the ring: from where the last one stopped
    /// up to the clock less <see cref="RingMarginMs"/>, at most
    /// <see cref="LiveReadMaxMs"/> long. New points come after <paramref name="lastMs"/>.
    /// </summary>
    public ChartTickPage ReadLive(LiveTicks l, long lastMs, long? nowMs = null)
    {
        var page = new ChartTickPage();
        TryAttach(l);

        // Stops RingMarginMs short of the clock and floors to a bucket, so a bucket still being
        // written is not read half full.
        var wall = TickThinner.BucketStartMs((nowMs ?? NowMs()) - RingMarginMs);
        if (l.CursorMs == long.MinValue) l.CursorMs = wall;

        // Too far behind (a chart that has not read for a while): skip to the
        // last LiveReadMaxMs instead of catching up window by window.
        if (wall - l.CursorMs > LiveJumpAfterMs)
        {
            // A jump is counted once, however many ticks it passes over; ticks passed over in the
            // ring show up in the reader's own Skipped count.
            var back = TickThinner.BucketStartMs(wall - LiveReadMaxMs);
            l.Jumped += 1;
            l.CursorMs = back;
        }
        var from = l.CursorMs;
        var to = Math.Min(wall, from + LiveReadMaxMs);
        page.FromUtc = FromMs(from);
        page.ToUtc = page.FromUtc;
        // An empty or reversed window, or no ring yet. Without a ring the cursor still moves to
        // the wall clock, so a later attach does not start far behind.
        if (to <= from || l.Reader == null)
        {
            if (l.Reader == null && to > from) { l.CursorMs = to; page.ToUtc = FromMs(to); }
            return page;
        }

        var s = l.Stream;
        // The thinner's clamp carries on from the caller's last drawn point, so times stay
        // strictly increasing across reads.
        s.LastMs = lastMs;
        s.ResetCount();

        var r = l.Reader;
        while (r.TryPeek(out var q_ts, out var q_bid, out var q_ask))
        {
            var tsUs = TicksToUs(q_ts);
            var tsMs = TickThinner.FloorDiv(tsUs, 1000);
            // A tick at or past the window's end is left in the ring for the next read, not
            // consumed.
            if (tsMs >= to) break;
            r.Advance();

            // Ticks before the cursor were covered by the database or an earlier window; they are
            // consumed but not drawn.
            if (tsMs < from) continue;

            s.Add(tsUs, q_bid, q_ask, page.Bid, page.Ask);
        }
        // Each read closes its last bucket, since the window ends on a bucket bound and no later
        // tick can fall in it.
        s.Flush(page.Bid, page.Ask);
        page.RawTicks = s.RawTicks;
        l.CursorMs = to;
        page.ToUtc = FromMs(to);
        return page;
    }

    /// <summary>Raw ticks a candidate set stands for: each bucket's count, once per bucket.</summary>
    static long CountRaw(List<ChartTickCandidate> rows)
    {
        long n = 0, lastBucket = long.MinValue;
        foreach (var r in rows)
        {
            var bucket = TickThinner.BucketStartMs(TickThinner.FloorDiv(r.TsUs, 1000));
            // Candidates of one bucket share a BucketTicks total, so each bucket is counted once;
            // a missing or zero count counts as one tick.
            if (bucket != lastBucket) { n += Math.Max(1, r.BucketTicks); lastBucket = bucket; }
        }
        return n;
    }

    // -------------------------------------------------------------- live bars

    public List<ChartBarRow> LoadRecentBars(long accountId, string symbol, string timeframe, int cap = 500)
        => _sink.ReadBars(accountId, symbol, timeframe, DateTime.UtcNow.AddSeconds(1), cap);

    public List<ChartBarRow> LoadOlderBars(long accountId, string symbol, string timeframe, DateTime beforeUtc, int cap = 500)
        => _sink.ReadBars(accountId, symbol, timeframe, beforeUtc, cap);

    /// <summary>Where the timeframe's bars come from: the database's newest bar, and the export's timeframe and newest bar.</summary>
    public (DateTime? Database, TCBarTimeframe? ExportTimeframe, DateTime? Export) BarSources(long accountId, string symbol, string timeframe)
        => _sink.BarSources(accountId, symbol, timeframe);

    /// <summary>Recorded sessions for the symbol.</summary>
    public List<ChartSessionRow> Sessions(long accountId, string symbol) => _sink.ReadSessionsForSymbol(accountId, symbol);

    /// <summary>
    /// The current quote as a tick row for the chart's live end. Null until the
    /// symbol has a two-sided quote.
    /// </summary>
    public ChartTickRow? LiveTail(long accountId, string symbol)
    {
        var q = _md.GetByName(accountId, symbol);
        if (q == null || q.Bid <= 0 || q.Ask <= 0) return null;
        // A quote with no time of its own is stamped with the current clock.
        return new ChartTickRow(q.LastUtc == default ? DateTime.UtcNow : q.LastUtc, q.Bid, q.Ask, q.Mid, Up: true);
    }

    /// <summary>
    /// Symbols with a live quote on this account, sorted without regard to case.
    /// </summary>
    public IReadOnlyList<string> StreamingSymbols(long accountId)
    {
        var list = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var q in _md.For(accountId))
            if (!string.IsNullOrEmpty(q.Name)) list.Add(q.Name);
        return list.ToList();
    }

    void Raise()
    {
        // A handler that throws is swallowed, so one bad subscriber cannot break the market data
        // store's event.
        try { Changed?.Invoke(); } catch { }
    }

    public void Dispose() => _md.Changed -= Raise;
}
