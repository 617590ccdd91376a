using System.Runtime.CompilerServices;
using System.Threading;

namespace HFTTrader.Core.Services;

/// <summary>
/// One symbol's ticks in a memory ring, for the live chart.
/// <para>
/// One writer, any number of readers, and a reader takes no lock: it checks its
/// own position against the slot's stamp, and a slot the writer has already
/// overwritten with a later tick is SKIPPED and counted, never waited on.
/// </para>
/// <para>
/// Slot consistency is a seqlock: the writer marks a slot in-flight before it
/// writes the three fields and stamps it with its index after, and a reader
/// accepts a slot only when the stamp equals its position both before and after
/// reading the fields.
/// </para>
/// </summary>
public sealed class TickRing
{
    public const int DefaultCapacity = 262144;

    readonly Slot[] _slots;
    readonly long _mask;
    long _next;      // next ring index to write; 0 = empty

    public TickRing(int capacity = DefaultCapacity)
    {
        // A power of two lets an index be wrapped with a mask instead of a modulo.
        if (capacity < 2 || (capacity & (capacity - 1)) != 0)
            throw new ArgumentException("capacity must be a power of two ≥ 2", nameof(capacity));
        _slots = new Slot[capacity];
        _mask = capacity - 1;
        // long.MinValue marks a never-written slot; no published index (≥ 0) and no in-flight
        // stamp (~index, never long.MinValue for a real index) can equal it.
        for (int i = 0; i < capacity; i++) _slots[i].Seq = long.MinValue;
    }

    public int Capacity => _slots.Length;

    /// <summary>The next index <see cref="Write"/> will assign — where a new reader starts.</summary>
    public long Head => Volatile.Read(ref _next);

    /// <summary>Single-writer append. Lock-free; never blocks a reader.</summary>
    public void Write(long tsTicks, double bid, double ask)
    {
        // Claims the index first: index 0 goes to the first write, so Head counts ticks ever
        // written.
        var i = Interlocked.Increment(ref _next) - 1;
        ref var s = ref _slots[i & _mask];
        // ~i is negative for every i ≥ 0, so a reader at position i cannot take this slot while
        // its fields are being written.
        Volatile.Write(ref s.Seq, ~i);      // in-flight: a negative value no index claims
        // Keeps the in-flight stamp visible before any of the field writes, so a reader never sees
        // new fields under the old stamp.
        Interlocked.MemoryBarrier();
        s.TsTicks = tsTicks;
        s.Bid = bid;
        s.Ask = ask;
        // Published last: a reader that sees i here also sees the three fields written above.
        Volatile.Write(ref s.Seq, i);       // published
    }

    /// <summary>
    /// A new reader, positioned at the current head. One per live chart: the
    /// ticks are written once and every reader has its own place in them.
    /// </summary>
    public Reader NewReader() => new(this, Head);

    /// <summary>
    /// Reads from a position, forward only. Not thread-safe against itself — one
    /// reader is one chart's task.
    /// </summary>
    public sealed class Reader
    {
        readonly TickRing _ring;
        public long Position { get; private set; }

        /// <summary>Ticks this reader has been overtaken past: overwritten before
        /// it read them. Counted, never awaited.</summary>
        public long Skipped { get; private set; }

        internal Reader(TickRing ring, long position) { _ring = ring; Position = position; }

        /// <summary>Ticks written but not yet read.</summary>
        public long Backlog => Math.Max(0, _ring.Head - Position);

        /// <summary>
        /// The tick at <see cref="Position"/>, without advancing. False when the
        /// writer has not gotten there yet.
        /// </summary>
        public bool TryPeek(out long tsTicks, out double bid, out double ask)
        {
            var slots = _ring._slots;
            while (true)
            {
                var head = _ring.Head;
                // Nothing new: the reader has caught up with the writer.
                if (Position >= head) { tsTicks = 0; bid = ask = 0; return false; }

                // More than a ring behind the writer: those ticks are gone.
                var oldest = head - slots.Length;
                // With capacity 8 and head 20, positions below 12 are already overwritten; a
                // reader at 5 skips 7 and goes on at 12.
                if (Position < oldest) { Skipped += oldest - Position; Position = oldest; }

                ref var s = ref slots[Position & _ring._mask];
                var seq = Volatile.Read(ref s.Seq);
                if (seq == Position)
                {
                    // The tick at this position, possibly mid-write: bracket it, and
                    // take it only if the seq still matches after the reads.
                    tsTicks = s.TsTicks; bid = s.Bid; ask = s.Ask;
                    Interlocked.MemoryBarrier();
                    // The stamp changed while reading: the writer took the slot mid-read, so the
                    // read is discarded and the loop tries again.
                    if (Volatile.Read(ref s.Seq) != Position) continue;
                    return true;
                }

                // An in-flight stamp is undone to the index being written, so both states are
                // compared by index.
                var slotAt = seq < 0 ? ~seq : seq;
                if (seq == long.MinValue || slotAt <= Position)
                {
                    // Empty, in-flight for this position, or still holding an older
                    // lap: the writer has not arrived yet.
                    break;
                }

                // The slot already holds a later tick: the one at this position was
                // overwritten. Count it and move on.
                Skipped++;
                Position++;
            }
            tsTicks = 0; bid = ask = 0;
            return false;
        }

        /// <summary>Moves past the tick the last <see cref="TryPeek"/> read.</summary>
        public void Advance() => Position++;
    }

    /// <summary>
    /// Seq is read and written only through Volatile or after a barrier; the other fields are
    /// trusted only inside a matching pair of Seq reads.
    /// </summary>
    struct Slot
    {
        public long Seq;     // writer stamp; ~index while in-flight, index once published
        public long TsTicks;
        public double Bid;
        public double Ask;
    }
}
