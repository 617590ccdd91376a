using System;
using System.Collections.Generic;

namespace HFTTrader.Core.Services;

/// <summary>
/// Reduces ticks to at most 8 per 8ms bucket: a bucket with few ticks keeps them
/// all, a busy one keeps its first and last tick and the ticks holding its Bid
/// and Ask extremes. Timestamps are whole microseconds. Shared by
/// <c>TickChartService</c>'s history pages and its live stream, so both draw the
/// same points.
/// </summary>
public static class TickThinner
{
    public const int BucketMs = 8;                     // tick timestamps are millisecond-precise
    public const int PassThroughMax = 8;               // buckets this size need no selection

    /// <summary>Division rounding toward negative infinity. C# <c>/</c> truncates
    /// toward zero, which would put pre-epoch times in the wrong bucket.</summary>
    public static long FloorDiv(long a, long b)
    {
        var q = a / b;
        // Subtracts one only when the quotient was truncated and the signs differ: FloorDiv(-1, 8)
        // is -1, where -1 / 8 is 0.
        return (a % b == 0 || (a < 0) == (b < 0)) ? q : q - 1;
    }

    public static long BucketStartMs(long ms) => FloorDiv(ms, BucketMs) * BucketMs;

    public static DateTime BucketFloor(DateTime utc)
    {
        var ms = new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
        return DateTimeOffset.FromUnixTimeMilliseconds(BucketStartMs(ms)).UtcDateTime;
    }

    /// <summary>
    /// Fold one window's ticks to ≤8 representative points per
    /// <see cref="BucketMs"/> bucket, appended in timestamp order to <paramref name="bid"/>
    /// and <paramref name="ask"/>. A row's <c>BucketTicks</c>, when set, is its bucket's full
    /// tick count. Points at or after <paramref name="beforeMs"/> are left out.
    /// </summary>
    public static void Thin(IReadOnlyList<ChartTickCandidate> rows,
        List<ChartPoint> bid, List<ChartPoint> ask, long lastMs = long.MinValue, long beforeMs = long.MaxValue)
    {
        int i = 0, count = rows.Count;
        var selected = new List<int>(BucketMs);
        while (i < count)
        {
            // Microseconds to ms and then to a bucket index, both floored: 1,000,007,999 µs is
            // 1,000,007 ms, bucket 125,000.
            var bucket = FloorDiv(FloorDiv(rows[i].TsUs, 1000), BucketMs);
            int j = i + 1;
            while (j < count
                && FloorDiv(FloorDiv(rows[j].TsUs, 1000), BucketMs) == bucket)
                j++;

            // A stored per-bucket count takes precedence, since the rows handed in may be only a
            // bucket's candidates; its size decides pass-through even when fewer rows are present.
            var total = rows[i].BucketTicks > 0 ? rows[i].BucketTicks : j - i;
            selected.Clear();
            if (total <= PassThroughMax)
            {
                for (int k = i; k < j; k++) selected.Add(k);
            }
            else
            {
                int minBid = -1, maxBid = -1, minAsk = -1, maxAsk = -1;
                for (int k = i; k < j; k++)
                {
                    var row = rows[k];
                    // NaN and infinite prices are not compared, as NaN would never be replaced as
                    // an extreme.
                    if (!Ok(row)) continue;
                    if (minBid < 0 || row.Bid < rows[minBid].Bid) minBid = k;
                    if (maxBid < 0 || row.Bid > rows[maxBid].Bid) maxBid = k;
                    if (minAsk < 0 || row.Ask < rows[minAsk].Ask) minAsk = k;
                    if (maxAsk < 0 || row.Ask > rows[maxAsk].Ask) maxAsk = k;
                }
                // First and last are always kept, so a busy bucket keeps its open and close even
                // when every price in it is invalid.
                selected.Add(i);
                selected.Add(j - 1);
                if (minBid >= 0)
                {
                    selected.Add(minBid);
                    selected.Add(maxBid);
                    selected.Add(minAsk);
                    selected.Add(maxAsk);
                }
                // Wick indices must be ordered, then deduped by adjacency so
                // duplicated wick rows don't re-render at the same x.
                selected.Sort();
            }

            int last = -1;
            foreach (var k in selected)
            {
                if (k == last) continue;
                // Adjacent copies of the same row id and time are one point, even at different
                // indices.
                if (last >= 0 && rows[k].RowId == rows[last].RowId && rows[k].TsUs == rows[last].TsUs) continue;
                last = k;
                var row = rows[k];
                if (!Ok(row)) continue;
                var tsMs = FloorDiv(row.TsUs, 1000);
                // Clamp keeps selected timestamps strictly increasing in ms.
                var ts = lastMs == long.MinValue ? tsMs : Math.Max(tsMs, lastMs + 1);
                // Checked after the clamp, so a point pushed forward onto or past the cut is
                // dropped too.
                if (ts >= beforeMs) continue;
                bid.Add(new ChartPoint(ts, row.Bid));
                ask.Add(new ChartPoint(ts, row.Ask));
                lastMs = ts;
            }
            i = j;
        }
    }

    static bool OkV(double bid, double ask) => !double.IsNaN(bid) && !double.IsInfinity(bid)
        && !double.IsNaN(ask) && !double.IsInfinity(ask);
    static bool Ok(in ChartTickCandidate r) => OkV(r.Bid, r.Ask);

    /// <summary>
    /// Folds a time-ordered tick stream into 8ms buckets one tick at a time,
    /// emitting each finished bucket's representatives the moment the next
    /// bucket begins — the open bucket is the only buffer. A bucket of up to
    /// <see cref="PassThroughMax"/> ticks is emitted whole; a busier one keeps
    /// its first and last tick and the running extremes of Bid and Ask, in
    /// read order — the same points <see cref="Thin"/> keeps.
    /// </summary>
    public sealed class Stream
    {
        // Small buckets pass through whole; a busy one keeps at most its first,
        // last and four extremes.
        readonly T[] _buf = new T[PassThroughMax], _pick = new T[Math.Max(PassThroughMax, 6)];
        int _count;
        T _first, _last, _bmn, _bmx, _amn, _amx;
        bool _hasExt;
        long _bucket = long.MinValue;   // bucket index of the open bucket

        public long LastMs { get; set; } = long.MinValue;
        public long RawTicks { get; private set; }

        /// <summary>Clears the window count without disturbing the continuity clamp.</summary>
        public void ResetCount() => RawTicks = 0;

        struct T
        {
            public long Us;   // MICROseconds
            public double Bid, Ask;
            public int K;     // read index: fixes ORDER for equal timestamps
        }

        /// <summary>Feeds one tick, in time order. <paramref name="tsUs"/> is WHOLE microseconds.</summary>
        public void Add(long tsUs, double bid, double ask, List<ChartPoint> bidOut, List<ChartPoint> askOut)
        {
            var tsMs = FloorDiv(tsUs, 1000);
            // Stream and Thin bucket by the same floored divisions, so history and live agree on
            // bucket edges.
            var bucket = FloorDiv(tsMs, BucketMs);
            if (bucket != _bucket)
            {
                Flush(bidOut, askOut);
                _bucket = bucket;
            }
            T t = new() { Us = tsUs, Bid = bid, Ask = ask, K = _count };
            // Past the buffer only first, last and extremes are kept; the buffered ticks are then
            // unused.
            if (_count < _buf.Length) _buf[_count] = t;
            if (_count == 0) _first = t;
            _last = t;
            if (OkV(bid, ask))   // a NaN must not seed the extremes, or nothing overwrites it
            {
                if (!_hasExt) { _bmn = _bmx = _amn = _amx = t; _hasExt = true; }
                else
                {
                    if (bid < _bmn.Bid) _bmn = t;
                    if (bid > _bmx.Bid) _bmx = t;
                    if (ask < _amn.Ask) _amn = t;
                    if (ask > _amx.Ask) _amx = t;
                }
            }
            _count++;
            RawTicks++;
        }

        /// <summary>Emits the open bucket and closes it. Call once at end of stream.</summary>
        public void Flush(List<ChartPoint> bidOut, List<ChartPoint> askOut)
        {
            if (_count == 0) return;
            int np = 0;
            // a bucket that fits the buffer passes through in read order
            if (_count <= _buf.Length) { for (int k = 0; k < _count; k++) _pick[np++] = _buf[k]; }
            else
            {
                _pick[np++] = _first;
                _pick[np++] = _last;
                if (_hasExt) { _pick[np++] = _bmn; _pick[np++] = _bmx; _pick[np++] = _amn; _pick[np++] = _amx; }
                // Keep wick points in timestamp order, which means read order.
                for (int a = 1; a < np; a++)
                {
                    var t = _pick[a];
                    int b = a - 1;
                    // Sorting by read index K rather than time keeps ticks with equal timestamps
                    // in arrival order.
                    while (b >= 0 && _pick[b].K > t.K) { _pick[b + 1] = _pick[b]; b--; }
                    _pick[b + 1] = t;
                }
            }
            int last = -1;
            for (int j = 0; j < np; j++)
            {
                var t = _pick[j];
                // One tick can be several extremes at once; it is emitted once.
                if (t.K == last) continue;
                last = t.K;
                if (!OkV(t.Bid, t.Ask)) continue;
                var tsMs = FloorDiv(t.Us, 1000);
                // Same clamp as the batch path: ms strictly increasing.
                var ts = LastMs == long.MinValue ? tsMs : Math.Max(tsMs, LastMs + 1);
                bidOut.Add(new ChartPoint(ts, t.Bid));
                askOut.Add(new ChartPoint(ts, t.Ask));
                LastMs = ts;
            }
            _count = 0;
            // _bucket is left set, so a later tick in the same bucket opens a fresh group under
            // the same index.
            _hasExt = false;
        }
    }
}
