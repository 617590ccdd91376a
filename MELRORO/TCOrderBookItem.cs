namespace MELRORO;

/// <summary>
/// Stato TC di un market depth per un simbolo.
/// </summary>
public class TCOrderBookItem
{
    //--------------------

    /// <summary>
    /// Simbolo.
    /// </summary>
    public string SymbolKey { get; }

    /// <summary>
    /// Nome del simbolo.
    /// </summary>
    public string Name { get; }

    /// <summary> Numero di decimali prezzo del simbolo. </summary>
    public int Digits { get; }

    //--------------------

    /// <summary>
    /// Abilita o disabilita localmente la sottoscrizione al depth del simbolo.
    /// </summary>
    public bool IsSubscribed { get; set; }

    /// <summary>UTC timestamp dell'ultimo update. </summary>
    public DateTime TimestampLastUpdate => Last?.Timestamp ?? DateTime.MinValue;

    //--------------------

    /// <summary>
    /// Statistiche dell'update del book.
    /// </summary>
    public TCCounter Counter { get; }

    /// <summary>
    /// Messaggio necessario alla sottoscrizione del book.
    /// </summary>
    public string SubscriptionMessage { get; set; } = string.Empty;

    //--------------------

    private TCOrderBook? _last;
    /// <summary>
    /// These counters are touched only through Interlocked, so concurrent publishers on the same
    /// symbol never lose increments.
    /// </summary>
    private long _processed;
    private long _droppedLevels;
    private long _crossedBooks;
    private long _prunedLevels;
    private long _resyncs;

    /// <summary>Ultimo book processato e pubblicato.</summary>
    public TCOrderBook? Last => Volatile.Read(ref _last);

    /// <summary>Numero di book pubblicati.</summary>
    public long Processed => Interlocked.Read(ref _processed);

    /// <summary>Livelli non validi scartati durante la normalizzazione.</summary>
    public long DroppedLevels => Interlocked.Read(ref _droppedLevels);

    /// <summary>Numero di book pubblicati crossed.</summary>
    public long CrossedBooks => Interlocked.Read(ref _crossedBooks);

    /// <summary>Numero di book pubblicati con profondità troncata.</summary>
    public long PrunedLevels => Interlocked.Read(ref _prunedLevels);

    /// <summary>Numero di snapshot autonomi pubblicati dallo stream dedicato del simbolo.</summary>
    public long Resyncs => Interlocked.Read(ref _resyncs);

    internal void CountResync()
        => Interlocked.Increment(ref _resyncs);

    /// <summary>
    /// Costruttore.
    /// </summary>
    public TCOrderBookItem(string symbolKey, string name, int digits)
    {
        this.SymbolKey = symbolKey;
        this.Name = name;
        this.Digits = digits;

        // The counter name joins key and name, e.g. key "EURUSD" and name "EUR/USD" give
        // "OrderBook_EURUSD_EUR/USD".
        this.Counter = new TCCounter("OrderBook_" + symbolKey + "_" + name, "timer");
    }

    /// <summary>
    /// Publication count and sequence share one counter: each call both reserves the next sequence,
    /// starting at 1, and raises Processed, even if the book is then never published.
    /// </summary>
    internal long NextSequence()
        => Interlocked.Increment(ref _processed);

    internal void Publish(TCOrderBook book, int dropped, int pruned)
    {
        // The book reference is written before the counters are updated, so a reader may see the
        // new book while DroppedLevels, PrunedLevels or CrossedBooks still reflect the previous
        // publication.
        Volatile.Write(ref _last, book);
        // Zero or negative counts are ignored, so the totals only grow.
        if (dropped > 0)
            Interlocked.Add(ref _droppedLevels, dropped);
        if (pruned > 0)
            Interlocked.Add(ref _prunedLevels, pruned);
        if (book.IsCrossed)
            Interlocked.Increment(ref _crossedBooks);
        Counter.Increment();
    }
}
