/*
 * Captures live ticks, connector log records, order journal rows and rate samples into a local
 * DuckDB file, and serves read-only SQL, table browsing and chart data from the same file.
 * Producers push rows onto bounded concurrent queues; a background writer thread drains them in
 * batches through appenders on a writer connection guarded by _writeLock. Reads go through
 * RunSelect on the reader connection under _dbLock. Two timers run retention, which rolls aged
 * ticks into one-minute bars before deleting them and prunes log and rate tables, and a row-cap
 * trim on ticks. Venue history (OHLCV bars and venue ticks) is written straight from the caller's
 * thread under the same write lock. If the store cannot be opened the sink stays disabled, and its
 * entry points return empty results or the init error.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using DuckDB.NET.Data;
using HFTTrader.Core.Sql;
using MELRORO;

namespace HFTTrader.Core.Services;

public sealed class DuckDbSink : IDisposable
{
    /// <summary>
    /// Ticks handed over by OnTick and waiting for DrainPass. _pendingTicks mirrors the queue
    /// length with Interlocked updates, so the cap check and CapturedThroughUtc can read it
    /// cheaply.
    /// </summary>
    readonly ConcurrentQueue<TickRow> _ticks = new();
    int _pendingTicks;
    /// <summary>
    /// Once 250,000 ticks are pending, OnTick drops new ticks instead of growing the queue. The
    /// check and the increment are separate steps, so concurrent producers can push the count a
    /// little past the cap.
    /// </summary>
    const int TickQueueCap = 250_000;
    /// <summary>
    /// 0/1 latch: the queue-full warning is logged once per overflow episode, and the next accepted
    /// tick re-arms it.
    /// </summary>
    int _dropWarned;

    /// <summary>
    /// Ticks older than this many days are rolled into tick_bars and then deleted. A value of 0 or
    /// less makes Retention return before doing anything, which also skips the log and rate-table
    /// pruning.
    /// </summary>
    public int RetentionDays { get; set; } = 2;

    /// <summary>
    /// CapTrim deletes the oldest ticks while the table holds more than this many rows; 0 or less
    /// turns the trim off.
    /// </summary>
    public long MaxTickRows { get; set; } = 20_000_000;

    /// <summary>
    /// Age limit for tc_logs rows in Retention; 0 or less skips the age delete.
    /// </summary>
    public int TcLogRetentionDays { get; set; } = 30;

    /// <summary>
    /// Retention keeps only this many newest tc_logs rows, ranked by seq; 0 or less skips the count
    /// limit.
    /// </summary>
    public long MaxTcLogRows { get; set; } = 5_000_000;

    /// <summary>
    /// Age limits for melroro_tps, melroro_tp5s and melroro_tpm; each table is pruned only when its
    /// own value is above 0.
    /// </summary>
    public int TpsRetentionDays { get; set; } = 2;

    public int Tp5sRetentionDays { get; set; } = 7;

    public int TpmRetentionDays { get; set; } = 90;

    public long DroppedTicks => Interlocked.Read(ref _dropped);

    public long EnqueuedTicks => Interlocked.Read(ref _enqueued);

    /// <summary>
    /// Tick counters updated with Interlocked from producer threads and read through DroppedTicks
    /// and EnqueuedTicks.
    /// </summary>
    long _dropped, _enqueued;
    /// <summary>
    /// Stopwatch ticks spent appending tick chunks, and how many chunks were written; only chunks
    /// that complete without an exception are counted.
    /// </summary>
    long _drainTicks, _drainCount;

    /// <summary>
    /// Converts Stopwatch ticks to time through Stopwatch.Frequency; for example 30,000,000 ticks
    /// at a 10 MHz frequency is 3 s. Total divided by Count gives the mean time per tick chunk.
    /// </summary>
    public (TimeSpan Total, long Count) TickWriteBusy => (
        TimeSpan.FromSeconds(Interlocked.Read(ref _drainTicks) / (double)Stopwatch.Frequency),
        Interlocked.Read(ref _drainCount));

    readonly ConcurrentQueue<TcLogRow> _tcLogs = new();
    /// <summary>
    /// Account ids whose adapter log cache DrainCachedLogs has already replayed, so each account's
    /// cache is replayed at most once per sink.
    /// </summary>
    readonly HashSet<string> _cacheDrained = new(StringComparer.Ordinal);
    /// <summary>
    /// Set when AttachMelroro subscribes to a manager. It starts at MaxValue, so before any attach
    /// every cached record passes the timestamp filter in DrainCachedLogs.
    /// </summary>
    DateTime _tcAttachedUtc = DateTime.MaxValue;
    const int MetaQueueCap = 50_000;
    int _pendingTcLogs;
    const int TcLogQueueCap = 100_000;
    int _tcLogDropWarned;
    long _tcLogsDropped;
    long _tcLogsFailed;
    int _tcLogFailWarned;
    /// <summary>
    /// Last seq handed out for tc_logs. CreateSchema seeds it from max(seq) in the table, so
    /// numbering continues across restarts; paging and the MaxTcLogRows trim both rank rows by it.
    /// </summary>
    long _tcLogSeq;
    long _tcLogsPersisted;

    /// <summary>
    /// Rate rows waiting for DrainMelroroRates. Unlike the other queues, overflow past 200,000 is
    /// only counted and no warning is logged.
    /// </summary>
    readonly ConcurrentQueue<MelroroRateRow> _rates = new();
    int _pendingRates;
    const int RateQueueCap = 200_000;
    long _ratesDropped;
    long _ratesFailed;
    int _rateFailWarned;

    public long DroppedTcLogs => Interlocked.Read(ref _tcLogsDropped);

    public long FailedTcLogs => Interlocked.Read(ref _tcLogsFailed);

    /// <summary>
    /// Hook invoked before each tc log batch is written. A returned exception is thrown, so the
    /// batch takes the failure path: its rows are counted as failed and the error is logged.
    /// </summary>
    internal Func<Exception?>? TcLogBatchFault { get; set; }

    /// <summary>
    /// Row cap RunSelect uses when no cap is passed. ReadTicks also falls back to it when its limit
    /// is 0 or less.
    /// </summary>
    public int DefaultRowCap { get; set; } = 1_000;

    /// <summary>
    /// Checked only between rows while reading. A query that is slow to produce its first row is
    /// not interrupted, and a timed-out result keeps the rows read so far with Error set.
    /// </summary>
    public int QueryTimeoutMs { get; set; } = 4_000;

    public long FailedMelroroRates => Interlocked.Read(ref _ratesFailed);

    /// <summary>
    /// A null manager is ignored. The name lookup is replaced on every call. Attaching the same
    /// manager again does not add a second OnLog handler.
    /// </summary>
    public void AttachMelroro(TCAdapterManager mgr, Func<long, string>? names = null)
    {
        if (mgr == null) return;
        _tcNames = names;
        if (ReferenceEquals(_tcMgr, mgr)) return;
        _tcMgr = mgr;
        // Stamped before subscribing. DrainCachedLogs skips cached records at or after this time,
        // which the OnLog subscription can deliver live, so they are not stored twice.
        _tcAttachedUtc = DateTime.UtcNow;
        // Subscription and unsubscription both use the static TcMgrSubscriptions lock, shared by
        // every sink instance.
        lock (TcMgrSubscriptions)
            mgr.OnLog += OnTcLog;
    }

    /// <summary>
    /// Entry for both live OnLog events and records replayed by DrainCachedLogs; it converts the
    /// record to a row at once and leaves writing to the writer thread.
    /// </summary>
    public void OnTcLog(TCLogRecord rec)
    {
        if (!Enabled) return;
        // Soft cap of 100,000 pending records: the read and the later increment are separate, so
        // concurrent callers can overshoot slightly.
        if (Volatile.Read(ref _pendingTcLogs) >= TcLogQueueCap)
        {
            if (Interlocked.Exchange(ref _tcLogDropWarned, 1) == 0)
                AppLog.Warn("capture", InvariantText.Inv($"tc log queue full ({TcLogQueueCap:n0}) — dropping connector logs until the writer catches up"));
            Interlocked.Increment(ref _tcLogsDropped);
            return;
        }
        // Any accepted record re-arms the queue-full warning, so a later overflow logs again.
        Interlocked.Exchange(ref _tcLogDropWarned, 0);
        Interlocked.Increment(ref _pendingTcLogs);
        _tcLogs.Enqueue(ToRow(rec));
        // Error and higher connector records are also echoed to the app log: FATAL and above as
        // errors, the rest as warnings. This happens even when the row is queued.
        if (rec.Level >= TCLogLevel.ERROR)
        {
            var msg = InvariantText.Inv($"[{rec.AdapterType}/{rec.AdapterID}] {rec.Origin} {rec.BaseFeature}.{rec.Function}: {rec.Message}");
            if (rec.Level >= TCLogLevel.FATAL)
                AppLog.Error("melroro", msg);
            else
                AppLog.Warn("melroro", msg);
        }
    }

    /// <summary>
    /// AdapterID is parsed as the account id: "12345" gives 12345, while a non-numeric or null id
    /// gives -1, which NameOf turns into an empty account name. Null strings are stored as "". The
    /// seq is taken here, at enqueue time, so it follows arrival order.
    /// </summary>
    TcLogRow ToRow(TCLogRecord r)
    {
        var account = long.TryParse(r.AdapterID, NumberStyles.Integer, CultureInfo.InvariantCulture, out var a) ? a : -1L;
        return new TcLogRow(
            Interlocked.Increment(ref _tcLogSeq),
            r.Ts, DateTime.UtcNow,
            account, r.AdapterID ?? "", r.AdapterType ?? "",
            r.Origin.ToString(), (int)r.Origin,
            r.Level.ToString(), (int)r.Level,
            r.BaseFeature ?? "", r.Function ?? "", r.Message ?? "");
    }

    /// <summary>
    /// Replays an adapter's cached log records into the queue once per accountId, then clears the
    /// cache on the adapter.
    /// </summary>
    public void DrainCachedLogs(ITCAdapter? adapter, string accountId)
    {
        if (!Enabled || adapter == null) return;
        // HashSet is not thread-safe, so membership is checked under its own lock. The account is
        // marked before the cache is read, so a failed read is not retried for that account.
        lock (_cacheDrained)
            if (!_cacheDrained.Add(accountId)) return;
        TCLogRecord[] cached;
        // Any exception while reading or clearing the cache abandons the replay without logging.
        try { cached = adapter.GetCachedLogs(); adapter.ClearCachedLogs(); } catch { return; }
        foreach (var rec in cached)
        {
            if (rec.Ts >= _tcAttachedUtc) continue;
            OnTcLog(rec);
        }
    }

    /// <summary>
    /// Called from DrainPass after the tick chunks; it writes at most 20,000 records per call, and
    /// the rest wait for the next pass.
    /// </summary>
    void DrainTcLogs()
    {
        if (_tcLogs.IsEmpty) return;
        // Preallocates for what is pending plus a little slack, capped at the batch size: 300
        // pending gives capacity 308.
        var batch = new List<TcLogRow>(Math.Min(20_000, Volatile.Read(ref _pendingTcLogs) + 8));
        while (batch.Count < 20_000 && _tcLogs.TryDequeue(out var r))
        {
            // The pending count drops as rows are dequeued, so rows in a failing batch are not
            // requeued; they end up in _tcLogsFailed.
            Interlocked.Decrement(ref _pendingTcLogs);
            batch.Add(r);
        }
        if (batch.Count == 0) return;
        try
        {
            var fault = TcLogBatchFault?.Invoke();
            if (fault != null) throw fault;
            lock (_writeLock)
            {
                // The values are appended positionally, so their order must match the tc_logs
                // columns created in CreateSchema: seq, ts, ingest_ts, account_id, account,
                // adapter_id, adapter_type, origin, origin_code, level, level_code, base_feature,
                // function, message.
                using var ap = _wcon.CreateAppender("tc_logs");
                foreach (var r in batch)
                    ap.CreateRow()
                        .AppendValue(r.Seq).AppendValue(r.TsUtc).AppendValue(r.IngestUtc)
                        .AppendValue(r.AccountId).AppendValue(NameOf(r.AccountId)).AppendValue(r.AdapterId).AppendValue(r.AdapterType)
                        .AppendValue(r.Origin).AppendValue(r.OriginCode).AppendValue(r.Level).AppendValue(r.LevelCode)
                        .AppendValue(r.BaseFeature).AppendValue(r.Function).AppendValue(r.Message)
                        .EndRow();
            }
            // Plain updates are enough here because this runs only inside DrainPass, which holds
            // _drainGate, so there is one updater at a time.
            _tcLogsPersisted += batch.Count;
            _rowsPersisted += batch.Count;
            if (batch.Count > _batchMaxWindow) _batchMaxWindow = batch.Count;
            _lastFlushUtc = DateTime.UtcNow;
            // A successful batch re-arms the failure log, so the next failing batch is reported.
            Interlocked.Exchange(ref _tcLogFailWarned, 0);
        }
        catch (Exception ex)
        {
            // The whole batch is counted as lost; only the first failure after a success is
            // logged, with the running total.
            Interlocked.Add(ref _tcLogsFailed, batch.Count);
            if (Interlocked.Exchange(ref _tcLogFailWarned, 1) == 0)
                AppLog.Error("capture", InvariantText.Inv($"tc log batch failed — {batch.Count:n0} record(s) lost ({Interlocked.Read(ref _tcLogsFailed):n0} this run): {ex.Message}"), ex);
        }
    }

    /// <summary>
    /// Resolves an account display name through the delegate given to AttachMelroro. Negative ids,
    /// a missing delegate, a null result or a throwing delegate all give "".
    /// </summary>
    string NameOf(long accountId)
    {
        if (accountId < 0 || _tcNames == null) return "";
        try { return _tcNames(accountId) ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Reads one page of connector log lines, newest first as ordered by TcLogSql.Page. limit 0 or
    /// less means 500, clamped to 1..20,000. One extra row is requested only to detect more: with
    /// limit 100, up to 101 rows are read, 100 are kept and More is set when the 101st exists.
    /// </summary>
    public TcLogPage ReadTcLogs(long accountId, IReadOnlyCollection<int>? levelCodes,
        IReadOnlyCollection<string>? origins, string? search, long? beforeSeq, int limit)
    {
        var result = new TcLogPage();
        if (!Enabled || _con == null) { result.Error = InitError ?? "capture store is disabled"; return result; }
        var take = Math.Clamp(limit <= 0 ? 500 : limit, 1, 20_000);
        var sql = TcLogSql.Page(accountId, levelCodes, origins, search, beforeSeq, take + 1);
        var r = RunSelect(sql, take + 1);
        if (!r.Ok) { result.Error = r.Error; return result; }
        foreach (var row in r.Rows)
        {
            if (result.Rows.Count >= take) { result.More = true; break; }
            // Cell positions must match the select list TcLogSql.Page builds. Unparseable seq or
            // level code become 0, and an unparseable time stays default.
            long.TryParse(row[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var seq);
            TryMs(row[1], out var ts);
            int.TryParse(row[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var code);
            result.Rows.Add(new TcLogLine(seq, ts, row[2] ?? "", code, row[4] ?? "", row[5] ?? "", row[6] ?? "", row[7] ?? ""));
        }
        if (r.Capped) result.More = true;
        // When the filtered page is empty, a second query checks whether the account has any log
        // rows at all, which separates "no matches" from "no logs".
        result.AnyForAccount = result.Rows.Count > 0 || HasTcLogs(accountId);
        return result;
    }

    public bool HasTcLogs(long accountId)
    {
        if (!Enabled || _con == null) return false;
        // accountId is a long formatted with the invariant culture, so only digits and a sign
        // reach the SQL text.
        var r = RunSelect("SELECT 1 FROM tc_logs WHERE account_id = "
            + accountId.ToString(CultureInfo.InvariantCulture) + " LIMIT 1", 1);
        return r.Ok && r.Rows.Count > 0;
    }

    /// <summary>
    /// Queues one rate sample for the writer thread; when 200,000 are pending the row is counted in
    /// _ratesDropped and discarded.
    /// </summary>
    public void OnMelroroRate(MelroroRateRow row)
    {
        if (!Enabled) return;
        if (Volatile.Read(ref _pendingRates) >= RateQueueCap)
        {
            Interlocked.Increment(ref _ratesDropped);
            return;
        }
        Interlocked.Increment(ref _pendingRates);
        _rates.Enqueue(row);
    }

    /// <summary>
    /// Writes up to 20,000 queued rate rows per call. The rows are grouped by their Table so each
    /// target table gets one appender, all inside one hold of the write lock.
    /// </summary>
    void DrainMelroroRates()
    {
        if (_rates.IsEmpty) return;
        var batch = new List<MelroroRateRow>();
        while (batch.Count < 20_000 && _rates.TryDequeue(out var r))
        {
            Interlocked.Decrement(ref _pendingRates);
            batch.Add(r);
        }
        if (batch.Count == 0) return;
        try
        {
            lock (_writeLock)
            {
                foreach (var g in batch.GroupBy(r => r.Table))
                {
                    using var ap = _wcon.CreateAppender(g.Key);
                    foreach (var r in g)
                        ap.CreateRow().AppendValue(r.TsUtc).AppendValue(r.AccountId).AppendValue(r.Symbol)
                          .AppendValue(r.Ticks).EndRow();
                }
            }
            _rowsPersisted += batch.Count;
            if (batch.Count > _batchMaxWindow) _batchMaxWindow = batch.Count;
            _lastFlushUtc = DateTime.UtcNow;
            Interlocked.Exchange(ref _rateFailWarned, 0);
        }
        catch (Exception ex)
        {
            Interlocked.Add(ref _ratesFailed, batch.Count);
            if (Interlocked.Exchange(ref _rateFailWarned, 1) == 0)
                AppLog.Error("capture", InvariantText.Inv($"MELRORO rate batch failed — {batch.Count:n0} row(s) lost: {ex.Message}"), ex);
        }
    }

    /// <summary>
    /// Ticks written per appender and per hold of the write lock; other writers can take the lock
    /// between chunks.
    /// </summary>
    const int TickChunk = 50_000;
    /// <summary>
    /// How long the writer thread waits when a pass drained fewer than 1,000 ticks.
    /// </summary>
    const int IdleWaitMs = 100;

    /// <summary>
    /// Newest tick timestamp written so far, as published after each successful chunk; it starts at
    /// construction time.
    /// </summary>
    public DateTime CapturedThroughUtc
    {
        get
        {
            var through = new DateTime(Volatile.Read(ref _capturedThroughPublished), DateTimeKind.Utc);
            // With nothing pending, the value is raised to 250 ms before now so readers still see
            // progress while no ticks arrive. For example, last tick at 10:00:00, now 10:05:00,
            // queue empty: the result is 10:04:59.750.
            if (Volatile.Read(ref _pendingTicks) <= 0)
            {
                var idle = DateTime.UtcNow.AddMilliseconds(-250);
                if (idle > through) through = idle;
            }
            return through;
        }
    }

    /// <summary>
    /// Handler for the market data store's Tick event. Values are copied from the QuoteState at
    /// call time, and q.LastUtc becomes the stored timestamp.
    /// </summary>
    void OnTick(long accountId, QuoteState q)
    {
        if (!Enabled) return;
        if (Volatile.Read(ref _pendingTicks) >= TickQueueCap)
        {
            if (Interlocked.Exchange(ref _dropWarned, 1) == 0)
                AppLog.Warn("capture", InvariantText.Inv($"tick queue full ({TickQueueCap:n0}) — dropping ticks until the writer catches up"));
            Interlocked.Increment(ref _dropped);
            return;
        }
        // An accepted tick re-arms the queue-full warning.
        Interlocked.Exchange(ref _dropWarned, 0);
        Interlocked.Increment(ref _pendingTicks);
        Interlocked.Increment(ref _enqueued);
        _ticks.Enqueue(new TickRow(q.LastUtc, accountId, q.WireId, q.Name, q.Bid, q.Ask, q.Mid, q.Digits));
    }

    /// <summary>
    /// Used by Flush: drains on the caller's thread and swallows any exception, including a
    /// rethrown tick-chunk failure.
    /// </summary>
    void DrainSafe()
    {
        try { Drain(); } catch { }
    }

    /// <summary>
    /// Runs on the duckdb-capture-writer thread until Dispose sets _stopping. Exceptions from Drain
    /// are swallowed so one failed pass does not end the loop.
    /// </summary>
    void WriterLoop()
    {
        while (!_stopping)
        {
            var n = 0;
            try { n = Drain(); } catch { }
            // With a backlog of 1,000 or more ticks the loop drains again at once. Otherwise it
            // waits up to IdleWaitMs or until Dispose sets _wake, then resets the event.
            if (n < 1_000)
            {
                _wake.Wait(IdleWaitMs);
                _wake.Reset();
            }
        }
    }

    /// <summary>
    /// Writes what is queued now, synchronously; _drainGate serializes it with the writer thread.
    /// </summary>
    public void Flush() => DrainSafe();

    /// <summary>
    /// _drainGate lets only one DrainPass run at a time across the writer thread, Flush and
    /// Dispose.
    /// </summary>
    int Drain()
    {
        if (!Enabled || _con == null) return 0;
        lock (_drainGate)
            return DrainPass();
    }

    /// <summary>
    /// One pass: tick chunks, then the tc log, order and rate queues, then the throughput sample.
    /// Returns the number of ticks written.
    /// </summary>
    int DrainPass()
    {
        int total = 0;
        // Bounds the pass so producers cannot keep it looping. With 120,000 pending the cap is
        // 170,000; if ticks keep arriving, chunks of 50,000 run until total reaches 200,000, the
        // first multiple at or over the cap.
        int cap = Volatile.Read(ref _pendingTicks) + TickChunk;
        while (total < cap && !_ticks.IsEmpty)
        {
            int n = 0, taken = 0;
            var a = Stopwatch.GetTimestamp();
            lock (_writeLock)
            {
                // Checked again under the lock, since another writer may have held it while the
                // queue emptied.
                if (_ticks.IsEmpty) break;
                try
                {
                    using var ap = _wcon.CreateAppender("ticks");
                    while (n < TickChunk && _ticks.TryDequeue(out var r))
                    {
                        taken++;
                        // Running maximum of stored timestamps; it is published only after the
                        // chunk completes.
                        if (r.TsUtc.Ticks > _capturedThroughTicks) _capturedThroughTicks = r.TsUtc.Ticks;
                        ap.CreateRow()
                            .AppendValue(r.TsUtc)
                            .AppendValue(r.AccountId)
                            .AppendValue(r.WireId)
                            .AppendValue(r.Symbol)
                            .AppendValue(r.Bid).AppendValue(r.Ask).AppendValue(r.Mid).AppendValue(r.Digits)
                            .EndRow();
                        n++;
                    }
                    Interlocked.Add(ref _pendingTicks, -taken);
                    // Zeroed once the pending count is adjusted, so the catch block does not
                    // subtract the same rows again if disposing the appender at the end of the
                    // block throws.
                    taken = 0;
                    _ticksPersisted += n;
                    _rowsPersisted += n;
                    if (n > _batchMaxWindow) _batchMaxWindow = n;
                    _lastFlushUtc = DateTime.UtcNow;
                    // Volatile write so CapturedThroughUtc on other threads sees the new value.
                    Volatile.Write(ref _capturedThroughPublished, _capturedThroughTicks);
                }
                catch (Exception ex)
                {
                    // Rows taken from the queue in a failing chunk are dropped and logged on every
                    // failure. The rethrow ends the pass, so the log, order and rate queues wait
                    // until a later pass.
                    Interlocked.Add(ref _pendingTicks, -taken);
                    AppLog.Error("capture", InvariantText.Inv($"tick batch failed — {taken:n0} tick(s) lost: {ex.Message}"), ex);
                    throw;
                }
            }
            Interlocked.Add(ref _drainTicks, Stopwatch.GetTimestamp() - a);
            Interlocked.Increment(ref _drainCount);
            total += n;
        }
        // Each of these drains its own queue with its own per-call batch limit and catches its own
        // failures.
        DrainTcLogs();
        DrainTcOrders();
        DrainMelroroRates();

        var now = DateTime.UtcNow;
        var sec = (now - _lastSampleUtc).TotalSeconds;
        // Throughput is sampled at most every 2 s, and only when a pass runs: 10,000 rows
        // persisted over 2.5 s gives a rate of 4,000. _lastBatch takes the largest batch of the
        // window, and the window then restarts.
        if (sec >= 2)
        {
            var now2 = Interlocked.Read(ref _rowsPersisted);
            _rate = (int)Math.Round((now2 - _rowsAtLastSample) / sec);
            _rowsAtLastSample = now2;
            _lastSampleUtc = now;
            _lastBatch = _batchMaxWindow;
            _batchMaxWindow = 0;
        }
        return total;
    }

    /// <summary>
    /// Largest number of oldest ticks removed by one DELETE in CapTrim.
    /// </summary>
    const int CapTrimSlice = 1_000_000;

    /// <summary>
    /// Timer callback every 30 s on a pool thread; the Interlocked flag skips a run while the
    /// previous trim is still going, and all errors are swallowed.
    /// </summary>
    void CapTrimSafe()
    {
        if (Interlocked.Exchange(ref _capTrimRunning, 1) == 1) return;
        try { CapTrim(); }
        catch { }
        finally { Volatile.Write(ref _capTrimRunning, 0); }
    }

    /// <summary>
    /// Repeats up to 1,000 rounds until the tick count is within MaxTickRows or the sink is
    /// stopping.
    /// </summary>
    internal void CapTrim()
    {
        if (!Enabled || _con == null || MaxTickRows <= 0) return;
        for (var i = 0; i < 1000 && !_stopping; i++)
        {
            lock (_dbLock)
            {
                // ScalarLong returns 0 on error, which reads as under the cap and ends the trim.
                var over = ScalarLong("SELECT count(*) FROM ticks;") - MaxTickRows;
                if (over <= 0) break;
                // With 20,500,000 rows and a cap of 20,000,000, over is 500,000 and cut is
                // 500,000. The delete removes every tick at or before the 500,000th oldest
                // timestamp, so ties at that timestamp also go and slightly more than cut can be
                // removed.
                long cut = Math.Min(over, CapTrimSlice);
                Exec($"""
                    DELETE FROM ticks WHERE ts <= (
                            SELECT max(ts) FROM (SELECT ts FROM ticks ORDER BY ts LIMIT {cut}));
                    """);
            }
            // Sleeping outside _dbLock lets queued reads in between trim rounds.
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Timer callback (first run 2 minutes after start, then hourly); exceptions are swallowed, so
    /// a failed statement ends that run quietly.
    /// </summary>
    private void RetentionSafe()
    {
        try { Retention(); }
        catch { }
    }

    private void Retention()
    {
        if (!Enabled || _con == null || RetentionDays <= 0) return;
        // The whole pass runs under _dbLock on the reader connection, so reads wait for it.
        lock (_dbLock)
        {
            // True only when the oldest tick is past the cutoff, which avoids the aggregate insert
            // when nothing has aged.
            var aged = ScalarLong($"SELECT count(*) FROM (SELECT min(ts) AS m FROM ticks) WHERE m < now() - INTERVAL '{RetentionDays} days';") > 0;
            if (aged)
                Exec($"""
                    INSERT INTO tick_bars
                    SELECT time_bucket(INTERVAL '1 minute', ts) AS bucket, account_id, symbol,
                           first(mid ORDER BY ts) AS o, max(mid) AS h, min(mid) AS l,
                           last(mid ORDER BY ts) AS c, count(*) AS ticks
                    FROM ticks WHERE ts < now() - INTERVAL '{RetentionDays} days'
                    GROUP BY bucket, account_id, symbol;
                    """);
            if (aged)
                Exec($"DELETE FROM ticks WHERE ts < now() - INTERVAL '{RetentionDays} days';");
            if (TcLogRetentionDays > 0)
                Exec($"DELETE FROM tc_logs WHERE ts < now() - INTERVAL '{TcLogRetentionDays} days';");
            // Keeps the newest MaxTcLogRows by seq: with a cap of 5,000,000 and seqs 1..7,000,000,
            // rows with seq below 2,000,001 are deleted.
            if (MaxTcLogRows > 0)
                Exec($"""
                    DELETE FROM tc_logs WHERE seq < (
                            SELECT min(seq) FROM (
                                SELECT seq FROM tc_logs ORDER BY seq DESC LIMIT {MaxTcLogRows}));
                    """);
            if (TpsRetentionDays > 0)
                Exec($"DELETE FROM melroro_tps WHERE ts < now() - INTERVAL '{TpsRetentionDays} days';");
            if (Tp5sRetentionDays > 0)
                Exec($"DELETE FROM melroro_tp5s WHERE ts < now() - INTERVAL '{Tp5sRetentionDays} days';");
            if (TpmRetentionDays > 0)
                Exec($"DELETE FROM melroro_tpm WHERE ts < now() - INTERVAL '{TpmRetentionDays} days';");
            // Checkpoints after the deletes, so the changes are written into the database file.
            Exec("CHECKPOINT;");
        }
    }

    public static string SkipLeadingComments(string sql)
    {
        int i = 0;
        while (i < sql.Length)
        {
            if (char.IsWhiteSpace(sql[i]))
            {
                i++;
                continue;
            }
            if (sql[i] == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                int nl = sql.IndexOf('\n', i);
                if (nl < 0) return "";
                i = nl + 1;
                continue;
            }
            if (sql[i] == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                if (end < 0) return "";
                i = end + 2;
                continue;
            }
            break;
        }
        return sql.Substring(i);
    }

    /// <summary>
    /// Public read-only query entry; the cap defaults to DefaultRowCap.
    /// </summary>
    public QueryResult Query(string sql, int? rowCap = null) => RunSelect(sql, rowCap);

    /// <summary>
    /// The caller's SQL is bound as a parameter of json_serialize_sql, so DuckDB parses it into
    /// JSON instead of running it; the fixed outer SELECT passes RunSelect's checks.
    /// </summary>
    public QueryResult SerializeSql(string sql) =>
        RunSelect("SELECT json_serialize_sql($p0::VARCHAR)", 1, sql ?? "");

    /// <summary>
    /// Shared read path for every query in this class: it checks the text, binds $p0..$pN from
    /// parms, reads at most the cap, and turns any failure into Error instead of throwing.
    /// </summary>
    QueryResult RunSelect(string sql, int? rowCap, params object[]? parms)
    {
        var result = new QueryResult();
        if (!Enabled || _con == null) { result.Error = InitError ?? "capture store is disabled"; return result; }
        // Trailing semicolons are removed before the checks: "SELECT 1;;" becomes "SELECT 1".
        sql = (sql ?? "").Trim().TrimEnd(';').Trim();
        if (sql.Length == 0) { result.Error = "empty query"; return result; }
        // Opening parentheses are skipped too, so "(SELECT 1)" and "WITH ..." pass while "DELETE
        // ..." is rejected.
        var keyword = SkipLeadingComments(sql).TrimStart('(').TrimStart();
        if (!keyword.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase)
            && !keyword.StartsWith("WITH", StringComparison.OrdinalIgnoreCase))
        {
            result.Error = "read-only: only SELECT / WITH queries are allowed";
            return result;
        }
        // Any remaining ';' rejects the query, including one inside a string literal.
        if (sql.Contains(';'))
        {
            result.Error = "read-only: a single statement only";
            return result;
        }
        var cap = Math.Max(1, rowCap ?? DefaultRowCap);
        result.RowCap = cap;
        var sw = Stopwatch.StartNew();
        try
        {
            // The reader connection is shared by all reads, Retention and CapTrim, and _dbLock
            // serializes them.
            lock (_dbLock)
            using (var cmd = _con.CreateCommand())
            {
                cmd.CommandText = sql;
                // Parameter i is named p{i} to match the $p{i} placeholders; a null argument is
                // bound as DBNull.
                if (parms != null)
                    for (int i = 0; i < parms.Length; i++)
                        cmd.Parameters.Add(new DuckDBParameter($"p{i}", parms[i] ?? DBNull.Value));
                using var rd = cmd.ExecuteReader();
                result.Columns = new string[rd.FieldCount];
                result.ColumnTypes = new string[rd.FieldCount];
                for (int i = 0; i < rd.FieldCount; i++)
                {
                    result.Columns[i] = rd.GetName(i);
                    try { result.ColumnTypes[i] = rd.GetDataTypeName(i); }
                    catch { result.ColumnTypes[i] = ""; }
                }
                while (rd.Read())
                {
                    // The row after the cap is read only to set Capped: with cap 100 and 150
                    // matching rows, 100 are kept and Capped is true.
                    if (result.Rows.Count >= cap) { result.Capped = true; break; }
                    if (sw.ElapsedMilliseconds > QueryTimeoutMs)
                    {
                        result.Error = $"query timed out after {QueryTimeoutMs} ms";
                        break;
                    }
                    var cells = new string[rd.FieldCount];
                    for (int i = 0; i < rd.FieldCount; i++)
                        cells[i] = rd.IsDBNull(i) ? null! : Render(rd.GetValue(i));
                    result.Rows.Add(cells);
                }
            }
        }
        catch (Exception ex)
        {
            // Rows read before the exception stay in the result, but Ok is then false.
            result.Error = ex.Message;
        }
        result.ElapsedMs = sw.Elapsed.TotalMilliseconds;
        return result;
    }

    static string Render(object? v) => CellText.Of(v);

    /// <summary>
    /// Result of RunSelect. A timed-out or failed query can still carry rows, so check Ok before
    /// trusting Rows as complete.
    /// </summary>
    public sealed class QueryResult
    {
        public string[] Columns = Array.Empty<string>();
        public string[] ColumnTypes = Array.Empty<string>();
        public List<string[]> Rows = new();
        public double ElapsedMs;
        public bool Capped;
        public int RowCap;
        public string? Error;
        public bool Ok => Error == null;

        /// <summary>
        /// Pairs each column name with its type name, using "" when no type is known for that
        /// index.
        /// </summary>
        public List<GridColumn> GridColumns()
        {
            var cols = new List<GridColumn>(Columns.Length);
            for (var i = 0; i < Columns.Length; i++)
                cols.Add(new GridColumn(Columns[i], i < ColumnTypes.Length ? ColumnTypes[i] : ""));
            return cols;
        }
    }

    public readonly record struct DbTable(string Schema, string Name, long Rows, int Cols);

    public readonly record struct DbColumn(string Name, string Type, bool Nullable = true);

    /// <summary>
    /// Lists up to 500 tables, and for each one runs a row count and a column count. That is two
    /// extra queries per table, each under its own lock hold, so the numbers are not taken from one
    /// snapshot. A failed count leaves 0.
    /// </summary>
    public List<DbTable> Catalog()
    {
        var list = new List<DbTable>();
        if (!Enabled || _con == null) return list;
        var r = Query("SELECT table_schema, table_name FROM information_schema.tables ORDER BY table_schema, table_name",
            500);
        if (!r.Ok) return list;
        foreach (var row in r.Rows)
        {
            var schema = row[0] ?? "";
            var name = row[1] ?? "";
            long rows = 0;
            int cols = 0;
            var c = Query("SELECT count(*) FROM " + QuoteIdent(schema) + "." + QuoteIdent(name), 1);
            if (c.Ok && c.Rows.Count > 0 && long.TryParse(c.Rows[0][0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                rows = n;
            var k = RunSelect(
                "SELECT count(*) FROM information_schema.columns WHERE table_schema = $p0 AND table_name = $p1",
                1, schema, name);
            if (k.Ok && k.Rows.Count > 0 && int.TryParse(k.Rows[0][0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var cn))
                cols = cn;
            list.Add(new DbTable(schema, name, rows, cols));
        }
        return list;
    }

    /// <summary>
    /// Returns up to 200 columns in declared order; a column counts as nullable unless is_nullable
    /// is "NO".
    /// </summary>
    public List<DbColumn> Columns(string schema, string table)
    {
        var list = new List<DbColumn>();
        if (!Enabled || _con == null) return list;
        var r = RunSelect(
            "SELECT column_name, data_type, is_nullable FROM information_schema.columns " +
            "WHERE table_schema = $p0 AND table_name = $p1 ORDER BY ordinal_position",
            200, schema, table);
        if (!r.Ok) return list;
        foreach (var row in r.Rows)
        {
            var nullable = row.Length < 3 || !string.Equals(row[2], "NO", StringComparison.OrdinalIgnoreCase);
            list.Add(new DbColumn(row[0] ?? "", row[1] ?? "", nullable));
        }
        return list;
    }

    public sealed class DbPage
    {
        public DbColumn[] Columns = Array.Empty<DbColumn>();
        public List<string[]> Rows = new();
        public long Total;
        public double ElapsedMs;
        public string? Error;
        public bool Ok => Error == null;
    }

    public readonly record struct DbFilter(string Column, string Op, string Value);

    /// <summary>
    /// Allowed filter operators mapped to their SQL form, matched case-insensitively; "!=" becomes
    /// "&lt;&gt;", and anything not listed is dropped by BuildWhere.
    /// </summary>
    static readonly Dictionary<string, string> FilterOps = new(StringComparer.OrdinalIgnoreCase)
    {
        ["="] = "=",
        ["!="] = "<>",
        ["<>"] = "<>",
        ["<"] = "<",
        [">"] = ">",
        ["<="] = "<=",
        [">="] = ">=",
        ["LIKE"] = "LIKE"
    };

    /// <summary>
    /// Builds a parameterized WHERE from filters whose column exists in cols and whose operator is
    /// listed; others are skipped silently. Columns are cast to VARCHAR, so comparisons are textual
    /// ("10" &lt; "9"). Example: [("symbol","like","EUR%"), ("bid","&gt;","1.1")] gives ' WHERE
    /// CAST("symbol" AS VARCHAR) LIKE $p0 AND CAST("bid" AS VARCHAR) &gt; $p1' with parameters
    /// ["EUR%","1.1"].
    /// </summary>
    static (string Where, object[] Parms) BuildWhere(List<DbColumn> cols, IReadOnlyList<DbFilter>? filters)
    {
        if (filters == null || filters.Count == 0) return ("", Array.Empty<object>());
        var where = new List<string>();
        var parms = new List<object>();
        foreach (var f in filters)
        {
            if (string.IsNullOrWhiteSpace(f.Column) || string.IsNullOrWhiteSpace(f.Op)) continue;
            var col = cols.FirstOrDefault(c => string.Equals(c.Name, f.Column, StringComparison.OrdinalIgnoreCase));
            // A default DbColumn has a null Name, which is how "no such column" shows up here.
            if (col.Name == null || col.Name.Length == 0) continue;
            if (!FilterOps.TryGetValue(f.Op.Trim(), out var op)) continue;
            where.Add($"CAST({QuoteIdent(col.Name)} AS VARCHAR) {op} $p{parms.Count}");
            parms.Add(f.Value ?? "");
        }
        return where.Count == 0 ? ("", Array.Empty<object>()) : (" WHERE " + string.Join(" AND ", where), parms.ToArray());
    }

    /// <summary>
    /// Wraps an identifier in double quotes and doubles any embedded quote: my"tab becomes
    /// "my""tab".
    /// </summary>
    static string QuoteIdent(string ident) => "\"" + (ident ?? "").Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Pages through any table found in Catalog by exact schema and name, so only existing names
    /// reach the SQL text; each call recounts every table through Catalog.
    /// </summary>
    public DbPage Page(string schema, string table, int size, long offset, IReadOnlyList<DbFilter>? filters = null, bool orderByDesc = true)
    {
        var page = new DbPage();
        if (!Enabled || _con == null) { page.Error = InitError ?? "capture store is disabled"; return page; }
        var td = Catalog().FirstOrDefault(t => string.Equals(t.Schema, schema, StringComparison.Ordinal)
            && string.Equals(t.Name, table, StringComparison.Ordinal));
        if (td.Name == null || td.Name.Length == 0) { page.Error = "unknown table " + schema + "." + table; return page; }
        var cols = Columns(schema, table);
        page.Columns = cols.ToArray();
        var (where, parms) = BuildWhere(cols, filters);

        // Page size is clamped to 1..500 and a negative offset becomes 0.
        size = Math.Clamp(size, 1, 500);
        if (offset < 0) offset = 0;
        var order = "";
        // When descending order is asked for, a ts column is preferred over bucket; tables with
        // neither come back unordered.
        if (orderByDesc)
            foreach (var oc in new[] { "ts", "bucket" })
                if (cols.Any(c => string.Equals(c.Name, oc, StringComparison.OrdinalIgnoreCase)))
                { order = " ORDER BY " + QuoteIdent(oc) + " DESC"; break; }
        var from = QuoteIdent(schema) + "." + QuoteIdent(table);
        // Total counts rows matching the same filters, so it matches what paging can reach; a
        // failed count leaves 0 while the page itself may still load.
        var c = RunSelect("SELECT count(*) FROM " + from + where, 1, parms);
        if (c.Ok && c.Rows.Count > 0 && long.TryParse(c.Rows[0][0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var total))
            page.Total = total;
        var sql = $"SELECT * FROM {from}{where}{order} LIMIT {size} OFFSET {offset}";
        var r = RunSelect(sql, size, parms);
        page.ElapsedMs = r.ElapsedMs;
        if (!r.Ok) { page.Error = r.Error; return page; }
        page.Rows = r.Rows;
        return page;
    }

    /// <summary>
    /// Builds the browse query text for an existing table without running it, with the same
    /// ts/bucket newest-first ordering as Page; it returns null when disabled or the table is
    /// unknown.
    /// </summary>
    public string? BrowseSql(string schema, string table)
    {
        if (!Enabled || _con == null) return null;
        var td = Catalog().FirstOrDefault(t => string.Equals(t.Schema, schema, StringComparison.Ordinal)
            && string.Equals(t.Name, table, StringComparison.Ordinal));
        if (td.Name == null || td.Name.Length == 0) return null;
        var cols = Columns(schema, table);
        var order = "";
        foreach (var oc in new[] { "ts", "bucket" })
            if (cols.Any(c => string.Equals(c.Name, oc, StringComparison.OrdinalIgnoreCase)))
            { order = " ORDER BY " + QuoteIdent(oc) + " DESC"; break; }
        return $"SELECT * FROM {QuoteIdent(schema)}.{QuoteIdent(table)}{order}";
    }

    public sealed class DbColumnStats
    {
        public string Column = "";
        public long Rows;
        public long Distinct;
        public long Nulls;
        public string Min = "";
        public string Max = "";
        public double ElapsedMs;
        public string? Error;
        public bool Ok => Error == null;
    }

    /// <summary>
    /// Computes row count, distinct count, null count and min/max for one column in a single
    /// aggregate query, after the same filtering as Page. min and max are cast to VARCHAR so any
    /// column type fits; count(DISTINCT) ignores NULLs. Unparseable numbers leave fields at 0.
    /// </summary>
    public DbColumnStats ColumnStats(string schema, string table, string column, IReadOnlyList<DbFilter>? filters = null)
    {
        var r = new DbColumnStats { Column = column };
        if (!Enabled || _con == null) { r.Error = InitError ?? "capture store is disabled"; return r; }
        var td = Catalog().FirstOrDefault(t => string.Equals(t.Schema, schema, StringComparison.Ordinal)
            && string.Equals(t.Name, table, StringComparison.Ordinal));
        if (td.Name == null || td.Name.Length == 0) { r.Error = "unknown table " + schema + "." + table; return r; }
        var cols = Columns(schema, table);
        var col = cols.FirstOrDefault(c => string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase));
        if (col.Name == null || col.Name.Length == 0) { r.Error = "unknown column " + column; return r; }
        r.Column = col.Name;
        var (where, parms) = BuildWhere(cols, filters);
        var q = QuoteIdent(col.Name);
        var from = QuoteIdent(schema) + "." + QuoteIdent(table);
        var sql = $"SELECT count(*), count(DISTINCT {q}), count(*) FILTER (WHERE {q} IS NULL), " +
                  $"CAST(min({q}) AS VARCHAR), CAST(max({q}) AS VARCHAR) FROM {from}{where}";
        var res = RunSelect(sql, 1, parms);
        r.ElapsedMs = res.ElapsedMs;
        if (!res.Ok) { r.Error = res.Error; return r; }
        if (res.Rows.Count > 0)
        {
            var row = res.Rows[0];
            if (row.Length > 0) long.TryParse(row[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.Rows);
            if (row.Length > 1) long.TryParse(row[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.Distinct);
            if (row.Length > 2) long.TryParse(row[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.Nulls);
            if (row.Length > 3) r.Min = row[3] ?? "";
            if (row.Length > 4) r.Max = row[4] ?? "";
        }
        return r;
    }

    public long ChartReads => Interlocked.Read(ref _chartReads);

    /// <summary>
    /// Returns the newest take ticks strictly before beforeUtc, read newest first and reversed here
    /// into ascending order. limit 0 or less means DefaultRowCap, clamped to 1..20,000.
    /// </summary>
    public List<ChartTickRow> ReadTicks(long accountId, string symbol, DateTime beforeUtc, int limit)
    {
        // Counted before the guards, so reads made while disabled are included.
        Interlocked.Increment(ref _chartReads);
        var list = new List<ChartTickRow>();
        if (!Enabled || _con == null || string.IsNullOrEmpty(symbol)) return list;
        var take = Math.Clamp(limit <= 0 ? DefaultRowCap : limit, 1, 20_000);
        var r = RunSelect(
            "SELECT epoch_ms(ts), bid, ask, mid FROM ticks WHERE account_id = $p0 AND symbol = $p1 " +
            "AND ts < $p2 ORDER BY ts DESC LIMIT $p3",
            take, accountId, symbol, beforeUtc, take);
        if (!r.Ok) return list;
        for (var i = r.Rows.Count - 1; i >= 0; i--)
        {
            var row = r.Rows[i];
            if (!TryMs(row[0], out var ts)) continue;
            double bid = D(row[1]), ask = D(row[2]), mid = D(row[3]);
            // The first tick counts as higher; after that a tick is higher when its mid is at
            // least the previous one, so mids 1.1000, 1.0999, 1.0999 give true, false, true.
            bool higher = list.Count == 0 || mid >= list[^1].Mid;
            list.Add(new ChartTickRow(ts, bid, ask, mid, higher));
        }
        return list;
    }

    /// <summary>
    /// Thins ticks into 8 ms buckets. A bucket with more than 8 ticks is reduced to six picks:
    /// first, last, lowest and highest bid, lowest and highest ask (one tick can fill several roles
    /// and appear more than once). A bucket with 8 or fewer ticks is returned in full. Each row
    /// carries its bucket's tick count n, so 40 ticks in a bucket give 6 rows with n = 40.
    /// </summary>
    public List<ChartTickCandidate> ReadTickCandidates(long accountId, string symbol, DateTime fromUtc, DateTime toUtc)
    {
        Interlocked.Increment(ref _chartReads);
        var list = new List<ChartTickCandidate>();
        if (!Enabled || _con == null || string.IsNullOrEmpty(symbol) || toUtc <= fromUtc) return list;
        var bucketMs = 8.ToString(CultureInfo.InvariantCulture);
        var minN = 8;
        var r = RunSelect(
            "WITH t AS (SELECT ts, bid, ask, rowid AS rid, " +
            "  time_bucket(INTERVAL '" + bucketMs + " milliseconds', ts) AS b FROM ticks " +
            "  WHERE account_id = $p0 AND symbol = $p1 AND ts >= $p2 AND ts < $p3), " +
            "g AS (SELECT b, count(*) AS n, " +
            "  arg_min({'ts': ts, 'bid': bid, 'ask': ask, 'rid': rid}, {'a': ts, 'r': rid}) AS f, " +
            "  arg_max({'ts': ts, 'bid': bid, 'ask': ask, 'rid': rid}, {'a': ts, 'r': rid}) AS l, " +
            "  arg_min({'ts': ts, 'bid': bid, 'ask': ask, 'rid': rid}, {'v': bid, 'a': ts, 'r': rid}) AS bmn, " +
            "  arg_max({'ts': ts, 'bid': bid, 'ask': ask, 'rid': rid}, {'v': bid, 'a': -epoch_us(ts), 'r': -rid}) AS bmx, " +
            "  arg_min({'ts': ts, 'bid': bid, 'ask': ask, 'rid': rid}, {'v': ask, 'a': ts, 'r': rid}) AS amn, " +
            "  arg_max({'ts': ts, 'bid': bid, 'ask': ask, 'rid': rid}, {'v': ask, 'a': -epoch_us(ts), 'r': -rid}) AS amx " +
            "  FROM t GROUP BY b), " +
            "p AS (SELECT n, unnest([f, l, bmn, bmx, amn, amx]) AS r FROM g WHERE n > " + minN + ") " +
            "SELECT epoch_us(r.ts) AS us, r.bid, r.ask, n, r.rid FROM p UNION ALL " +
            "SELECT epoch_us(t.ts), t.bid, t.ask, g.n, t.rid FROM t JOIN g USING (b) WHERE g.n <= " + minN + " " +
            "ORDER BY 1, 5",
            2_000_000, accountId, symbol, fromUtc, toUtc);
        if (!r.Ok) return list;
        var inv = CultureInfo.InvariantCulture;
        foreach (var row in r.Rows)
        {
            if (!long.TryParse(row[0], NumberStyles.Integer, inv, out var us)) continue;
            long.TryParse(row[3], NumberStyles.Integer, inv, out var n);
            long.TryParse(row[4], NumberStyles.Integer, inv, out var rid);
            list.Add(new ChartTickCandidate(us, D(row[1]), D(row[2]), n, rid));
        }
        return list;
    }

    /// <summary>
    /// Returns where a chart window should start: the timestamp of the tickBudget-th newest tick
    /// before beforeUtc, or beforeUtc minus minSpan if that is earlier. With 10,000 ticks reaching
    /// back 20 minutes and minSpan 30 minutes, the result is 30 minutes before beforeUtc; with no
    /// ticks, min(ts) is NULL and the result is null.
    /// </summary>
    public DateTime? TickWindowStart(long accountId, string symbol, DateTime beforeUtc, int tickBudget, TimeSpan minSpan)
    {
        Interlocked.Increment(ref _chartReads);
        if (!Enabled || _con == null || string.IsNullOrEmpty(symbol)) return null;
        var r = RunSelect(
            "SELECT epoch_ms(min(ts)), count(*) FROM (SELECT ts FROM ticks " +
            "WHERE account_id = $p0 AND symbol = $p1 AND ts < $p2 ORDER BY ts DESC LIMIT $p3)",
            1, accountId, symbol, beforeUtc, tickBudget);
        if (!r.Ok || r.Rows.Count == 0 || !TryMs(r.Rows[0][0], out var ts)) return null;
        var floor = beforeUtc - minSpan;
        return ts < floor ? ts : floor;
    }

    /// <summary>
    /// Builds chart bars for a timeframe, newest take buckets (limit 0 or less means 500, at most
    /// 5,000), returned in ascending order. An unknown timeframe falls back to one minute.
    /// </summary>
    public List<ChartBarRow> ReadBars(long accountId, string symbol, string timeframe, DateTime beforeUtc, int limit)
    {
        var list = new List<ChartBarRow>();
        if (!Enabled || _con == null || string.IsNullOrEmpty(symbol)) return list;
        var take = Math.Clamp(limit <= 0 ? 500 : limit, 1, 5000);
        var bucket = TimeframeInterval(timeframe);
        // Captured data comes first: tick_bars plus one-minute bars built from raw ticks form cap.
        // Venue M1 bars are added only for chart buckets with no captured data, through the cb
        // list, and their rounded volume stands in for the tick count.
        var vtIntraday = VenueTimeframeFor(accountId, symbol, timeframe);
        var insert = vtIntraday is { } vt
            ? $"  UNION ALL " +
              $"  SELECT bucket AS t, o, h, l, c, CAST(round(volume) AS BIGINT) AS ticks FROM ohlcv_bars " +
              $"  WHERE account_id = $p0 AND symbol = $p1 AND tf = '{vt}' AND bucket < $p2 " +
              $"    AND time_bucket(INTERVAL '{bucket}', bucket) NOT IN (SELECT b FROM cb) "
            : "";
        var r = RunSelect(
            $"WITH cap AS (" +
            $"  SELECT bucket AS t, o, h, l, c, ticks FROM tick_bars " +
            $"  WHERE account_id = $p0 AND symbol = $p1 AND bucket < $p2 " +
            $"  UNION ALL " +
            $"  SELECT time_bucket(INTERVAL '1 minute', ts) AS t, " +
            $"         first(mid ORDER BY ts) AS o, max(mid) AS h, min(mid) AS l, " +
            $"         last(mid ORDER BY ts) AS c, count(*) AS ticks " +
            $"  FROM ticks WHERE account_id = $p0 AND symbol = $p1 AND ts < $p2 GROUP BY t), " +
            $"cb AS (SELECT DISTINCT time_bucket(INTERVAL '{bucket}', t) AS b FROM cap), " +
            $"sub AS (SELECT * FROM cap {insert}) " +
            $"SELECT epoch_ms(bucket), o, h, l, c, ticks FROM (" +
            $"  SELECT time_bucket(INTERVAL '{bucket}', t) AS bucket, " +
            $"         first(o ORDER BY t) AS o, max(h) AS h, min(l) AS l, " +
            $"         last(c ORDER BY t) AS c, sum(ticks) AS ticks " +
            $"  FROM sub GROUP BY bucket ORDER BY bucket DESC LIMIT $p3) ORDER BY bucket",
            take, accountId, symbol, beforeUtc, take);
        if (!r.Ok) return list;
        foreach (var row in r.Rows)
        {
            if (!TryMs(row[0], out var ts)) continue;
            var t = long.TryParse(row[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out var tk) ? tk : 0L;
            list.Add(new ChartBarRow(ts, D(row[1]), D(row[2]), D(row[3]), D(row[4]), t));
        }
        return list;
    }

    /// <summary>
    /// Counts ticks per calendar day (the session time zone is set to UTC at open) for the newest
    /// 90 days with data.
    /// </summary>
    public List<ChartSessionRow> ReadSessionsForSymbol(long accountId, string symbol)
    {
        var list = new List<ChartSessionRow>();
        if (!Enabled || _con == null || string.IsNullOrEmpty(symbol)) return list;
        var r = RunSelect(
            "SELECT epoch_ms(date_trunc('day', ts)) AS day, count(*) FROM ticks " +
            "WHERE account_id = $p0 AND symbol = $p1 GROUP BY day ORDER BY day DESC LIMIT 90",
            90, accountId, symbol);
        if (!r.Ok) return list;
        foreach (var row in r.Rows)
            if (TryMs(row[0], out var d) && long.TryParse(row[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                list.Add(new ChartSessionRow(d, n));
        return list;
    }

    public List<(DateTime Ts, long Ticks)> ReadMelroroRates(string table, long accountId, string symbol, DateTime fromUtc)
    {
        var list = new List<(DateTime, long)>();
        // The table name is put straight into the SQL, so it is first checked against the names
        // known to MelroroRateRow.
        if (!Enabled || _con == null || !MelroroRateRow.IsTable(table)) return list;
        var r = RunSelect(
            "SELECT epoch_ms(ts), ticks FROM " + table +
            " WHERE account_id = $p0 AND symbol = $p1 AND ts >= $p2 ORDER BY ts",
            50_000, accountId, symbol, fromUtc);
        if (!r.Ok) return list;
        foreach (var row in r.Rows)
            if (TryMs(row[0], out var ts)) list.Add((ts, L(row[1])));
        return list;
    }

    /// <summary>
    /// Per-symbol rate rows from fromUtc in time then symbol order, capped at 200,000 rows; rows
    /// with an empty symbol are excluded.
    /// </summary>
    public List<(string Symbol, DateTime Ts, long Ticks)> ReadMelroroSymbolRates(string table, long accountId, DateTime fromUtc)
    {
        var list = new List<(string, DateTime, long)>();
        if (!Enabled || _con == null || !MelroroRateRow.IsTable(table)) return list;
        var r = RunSelect(
            "SELECT symbol, epoch_ms(ts), ticks FROM " + table +
            " WHERE account_id = $p0 AND symbol <> '' AND ts >= $p1 ORDER BY ts, symbol",
            RateQueueCap, accountId, fromUtc);
        if (!r.Ok) return list;
        foreach (var row in r.Rows)
            if (TryMs(row[1], out var ts)) list.Add((row[0] ?? "", ts, L(row[2])));
        return list;
    }

    /// <summary>
    /// Latest sample per symbol via arg_max(ticks, ts), ordered by that value, highest first; up to
    /// 2,000 symbols.
    /// </summary>
    public List<(string Symbol, long Ticks)> ReadMelroroLatest(string table, long accountId)
    {
        var list = new List<(string, long)>();
        if (!Enabled || _con == null || !MelroroRateRow.IsTable(table)) return list;
        var r = RunSelect(
            "SELECT symbol, arg_max(ticks, ts) AS ticks FROM " + table +
            " WHERE account_id = $p0 AND symbol <> '' GROUP BY symbol ORDER BY ticks DESC, symbol",
            2000, accountId);
        if (!r.Ok) return list;
        foreach (var row in r.Rows)
            list.Add((row[0] ?? "", L(row[1])));
        return list;
    }

    /// <summary>
    /// Accounts are taken from melroro_tps only.
    /// </summary>
    public List<long> MelroroRateAccounts()
    {
        var list = new List<long>();
        if (!Enabled || _con == null) return list;
        var r = RunSelect("SELECT DISTINCT account_id FROM melroro_tps ORDER BY account_id", 500);
        if (!r.Ok) return list;
        foreach (var row in r.Rows)
            list.Add(L(row[0]));
        return list;
    }

    /// <summary>
    /// Lenient parse: any number style, invariant culture, and 0 when the text is null or not a
    /// number.
    /// </summary>
    static long L(string? s) =>
        long.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : 0L;

    static double D(string? s) =>
        double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0.0;

    /// <summary>
    /// Cells hold epoch milliseconds from epoch_ms; they convert to a UTC DateTime, and false means
    /// the cell was NULL or not a number.
    /// </summary>
    static bool TryMs(string? s, out DateTime ts)
    {
        ts = default;
        if (!long.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var ms)) return false;
        ts = DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;
        return true;
    }

    static string TimeframeInterval(string? tf)
        => ChartTimeframes.Interval(tf) ?? "1 minute";

    /// <summary>venue-native interval we captured for this symbol, or null when none was downloaded</summary>
    internal TCBarTimeframe? VenueTimeframeFor(long accountId, string symbol, string chartTf)
    {
        // Only M1 rows are looked for and chartTf is not consulted, so any chart timeframe gets M1
        // when the symbol has any M1 venue bars.
        var r = RunSelect("SELECT 1 FROM ohlcv_bars WHERE account_id = $p0 AND symbol = $p1 AND tf = 'M1' LIMIT 1", 1,
            accountId, symbol);
        if (r.Ok && r.Rows.Count > 0) return TCBarTimeframe.M1;
        return null;
    }

    /// <summary>Earliest local tick minute (captured then aggregated) and earliest
    /// venue-history bucket for the symbol.</summary>
    public (DateTime? TickDay, TCBarTimeframe? Venue, DateTime? VenueFrom) BarSources(long accountId, string symbol, string chartTf)
    {
        // Returns three nulls when disabled; each part is null when its query fails or finds no
        // rows.
        if (!Enabled || _con == null) return (null, null, null);
        DateTime? tickDay = null;
        DateTime? venueFrom = null;
        var r = RunSelect(
            "SELECT epoch_ms(least((SELECT min(bucket) FROM tick_bars WHERE account_id = $p0 AND symbol = $p1), " +
            "(SELECT min(ts) FROM ticks WHERE account_id = $p0 AND symbol = $p1)))",
            1, accountId, symbol);
        if (r.Ok && r.Rows.Count > 0 && TryMs(r.Rows[0][0], out var td)) tickDay = td;
        var venue = VenueTimeframeFor(accountId, symbol, chartTf);
        if (venue is { } vt)
        {
            // The venue start is the earliest bucket of the timeframe VenueTimeframeFor chose.
            var v = RunSelect("SELECT epoch_ms(min(bucket)) FROM ohlcv_bars WHERE account_id = $p0 AND symbol = $p1 AND tf = $p2",
                1, accountId, symbol, vt.ToString());
            if (v.Ok && v.Rows.Count > 0 && TryMs(v.Rows[0][0], out var vf)) venueFrom = vf;
        }
        return (tickDay, venue, venueFrom);
    }

    public readonly record struct CaptureStats(
        bool Enabled, long Rows, int Rate, int LastBatch, double FileMb,
        DateTime LastFlushUtc, long Ticks, long Orders, long Execs, int Pending, string? Error, long TcLogs = 0);

    public readonly record struct CaptureTableCounts(
        bool Ok, long Ticks, long Orders, long Execs, DateTime AsOfUtc, long TcLogs = 0);

    /// <summary>
    /// Reuses Catalog's row counts for the main schema; a missing table counts 0, and a disabled
    /// store or an empty catalog returns default, where Ok is false.
    /// </summary>
    public CaptureTableCounts CountCaptureTables()
    {
        if (!Enabled || _con == null) return default;
        var cat = Catalog();
        long Get(string name) => cat.FirstOrDefault(t => string.Equals(t.Schema, "main", StringComparison.Ordinal)
            && string.Equals(t.Name, name, StringComparison.Ordinal)).Rows;
        if (cat.Count == 0) return default;
        return new CaptureTableCounts(true, Get("ticks"), Get("orders"), Get("executions"), DateTime.UtcNow, Get("tc_logs"));
    }

    public long TcLogsPersisted => _tcLogsPersisted;

    /// <summary>
    /// File size covers DbPath alone and reads 0 if the file cannot be inspected; the counters are
    /// plain reads and can be slightly stale.
    /// </summary>
    public CaptureStats Stats()
    {
        double mb = 0;
        try { if (File.Exists(DbPath)) mb = new FileInfo(DbPath).Length / (1024.0 * 1024.0); } catch { }
        return new CaptureStats(Enabled, _rowsPersisted, _rate, _lastBatch, mb, _lastFlushUtc,
            _ticksPersisted, _ordersPersisted, _execsPersisted, Volatile.Read(ref _pendingTicks), InitError, _tcLogsPersisted);
    }

    /// <summary>
    /// _con is the reader connection for RunSelect, schema setup, Retention and CapTrim. _wcon is
    /// the writer for appends and venue writes, and can be the same object when a second connection
    /// could not be opened.
    /// </summary>
    readonly DuckDBConnection? _con;
    readonly DuckDBConnection? _wcon;
    int _batchMaxWindow;
    readonly object _dbLock = new();
    /// <summary>
    /// Not readonly because the constructor points it at _dbLock when the two connections are the
    /// same object, so reads and writes never overlap on one connection.
    /// </summary>
    object _writeLock = new();
    readonly ManualResetEventSlim _wake = new(false);
    Thread? _writer;
    /// <summary>
    /// Set by Dispose; volatile so the writer loop and CapTrim see it without a lock.
    /// </summary>
    volatile bool _stopping;
    Timer? _retention;
    Timer? _capTrim;
    int _capTrimRunning;

    long _rowsPersisted, _ticksPersisted, _ordersPersisted, _execsPersisted;
    long _rowsAtLastSample;
    DateTime _lastSampleUtc = DateTime.UtcNow;
    int _rate, _lastBatch;
    DateTime _lastFlushUtc;
    readonly object _drainGate = new();
    /// <summary>
    /// Working maximum, updated under the write lock while appending.
    /// </summary>
    long _capturedThroughTicks;
    /// <summary>
    /// Copy made with Volatile.Write after each successful chunk, for lock-free reads by
    /// CapturedThroughUtc.
    /// </summary>
    long _capturedThroughPublished;
    long _chartReads;

    internal bool HasSeparateWriter => _wcon != null && !ReferenceEquals(_wcon, _con);

    public string DbPath { get; }

    public bool Enabled { get; private set; }

    public string? InitError { get; private set; }

    /// <summary>
    /// Opens the reader connection, applies settings, creates the schema, then opens a second
    /// connection to the same file for writing. Enabled turns true only after all that succeeds;
    /// any failure records InitError and disposes the reader.
    /// </summary>
    public DuckDbSink(MarketDataStore md, string? dbPath = null)
    {
        DbPath = dbPath ?? AppPaths.DuckDbPath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
            _con = new DuckDBConnection("Data Source=" + DbPath);
            _con.Open();
            // Each setting is best-effort, so a rejected setting does not stop startup.
            try { Exec("SET memory_limit='512MB';"); } catch { }
            try { Exec("SET threads TO 2;"); } catch { }
            try { Exec("SET TimeZone='UTC';"); } catch { }
            CreateSchema();
            try
            {
                _wcon = new DuckDBConnection("Data Source=" + DbPath);
                _wcon.Open();
            }
            catch (Exception ex)
            {
                // Falls back to sharing the reader connection, together with its lock, instead of
                // disabling capture.
                AppLog.Warn("capture", "separate writer connection unavailable, sharing the reader's: " + ex.Message);
                try { _wcon?.Dispose(); } catch { }
                _wcon = _con;
                _writeLock = _dbLock;
            }
            Enabled = true;
            AppLog.Info("capture", "DuckDB capture started → " + DbPath);
        }
        catch (Exception ex)
        {
            InitError = ex.Message;
            Enabled = false;
            AppLog.Error("capture", "DuckDB capture disabled: " + ex.Message, ex);
            try { _con?.Dispose(); } catch { }
            _con = null;
        }
        _capturedThroughTicks = _capturedThroughPublished = DateTime.UtcNow.Ticks;
        // Subscribed even when disabled; OnTick returns at once in that case.
        md.Tick += OnTick;
        if (Enabled)
        {
            _writer = new Thread(WriterLoop) { IsBackground = true, Name = "duckdb-capture-writer" };
            _writer.Start();
            // Retention first runs 2 minutes after start, then hourly; the cap trim runs every 30
            // s starting after 30 s.
            _retention = new Timer(_ => RetentionSafe(), null, TimeSpan.FromMinutes(2), TimeSpan.FromHours(1));
            _capTrim = new Timer(_ => CapTrimSafe(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        }
    }

    /// <summary>
    /// Creates every table with IF NOT EXISTS, so it can run on an existing file. Index creation is
    /// best-effort, tick_rates and tick_rates_1m are dropped if present, and the tc_logs seq
    /// counter is seeded from the stored maximum. The appenders fill these tables by position, so
    /// column order here must stay in step with them.
    /// </summary>
    void CreateSchema()
    {
        Exec("""
            CREATE TABLE IF NOT EXISTS ticks (
              ts TIMESTAMP, account_id BIGINT, wire_id VARCHAR, symbol VARCHAR,
              bid DOUBLE, ask DOUBLE, mid DOUBLE, digits INTEGER);
            CREATE TABLE IF NOT EXISTS orders (
              ts TIMESTAMP, cl_ord_id VARCHAR, account_id BIGINT, account VARCHAR, symbol VARCHAR, wire_id VARCHAR,
              side VARCHAR, type VARCHAR, tif VARCHAR, status VARCHAR, ticket VARCHAR, position_id VARCHAR,
              reject_text VARCHAR, qty_units DOUBLE, price DOUBLE, filled_units DOUBLE, avg_px DOUBLE);
            CREATE TABLE IF NOT EXISTS executions (
              ts TIMESTAMP, exec_id VARCHAR, cl_ord_id VARCHAR, ticket VARCHAR, account_id BIGINT, symbol VARCHAR,
              wire_id VARCHAR, side VARCHAR, exec_type VARCHAR, status VARCHAR, last_qty_units DOUBLE, last_px DOUBLE,
              cum_qty_units DOUBLE, leaves_units DOUBLE, avg_px DOUBLE);
            CREATE TABLE IF NOT EXISTS tc_logs (
              seq BIGINT, ts TIMESTAMP, ingest_ts TIMESTAMP, account_id BIGINT, account VARCHAR,
              adapter_id VARCHAR, adapter_type VARCHAR, origin VARCHAR, origin_code INTEGER,
              level VARCHAR, level_code INTEGER, base_feature VARCHAR, function VARCHAR, message VARCHAR);
            CREATE TABLE IF NOT EXISTS melroro_tps (
              ts TIMESTAMP, account_id BIGINT, symbol VARCHAR, ticks BIGINT);
            CREATE TABLE IF NOT EXISTS melroro_tp5s (
              ts TIMESTAMP, account_id BIGINT, symbol VARCHAR, ticks BIGINT);
            CREATE TABLE IF NOT EXISTS melroro_tpm (
              ts TIMESTAMP, account_id BIGINT, symbol VARCHAR, ticks BIGINT);
            CREATE TABLE IF NOT EXISTS tick_bars (
              bucket TIMESTAMP, account_id BIGINT, symbol VARCHAR, o DOUBLE, h DOUBLE, l DOUBLE, c DOUBLE, ticks BIGINT);
            """);
        try { Exec("CREATE INDEX IF NOT EXISTS idx_tc_logs_account ON tc_logs(account_id);"); } catch { }
        try { Exec("CREATE INDEX IF NOT EXISTS idx_tc_logs_level ON tc_logs(level);"); } catch { }
        CreateTcOrdersSchema();
        CreateOhlcvSchema();
        try { Exec("DROP TABLE IF EXISTS tick_rates; DROP TABLE IF EXISTS tick_rates_1m;"); } catch { }
        try
        {
            using var cmd = _con.CreateCommand();
            cmd.CommandText = "SELECT coalesce(max(seq), 0) FROM tc_logs;";
            var last = cmd.ExecuteScalar();
            _tcLogSeq = last is null or DBNull ? 0 : Convert.ToInt64(last, CultureInfo.InvariantCulture);
        }
        catch { }
    }

    /// <summary>
    /// Any failure, NULL or empty result gives 0.
    /// </summary>
    long ScalarLong(string sql)
    {
        try
        {
            using var cmd = _con!.CreateCommand();
            cmd.CommandText = sql;
            var v = cmd.ExecuteScalar();
            return v is null or DBNull ? 0 : Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }
        catch { return 0; }
    }

    /// <summary>
    /// Runs on the reader connection and lets exceptions through; callers hold _dbLock or run
    /// during construction.
    /// </summary>
    void Exec(string sql)
    {
        using var cmd = _con!.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Unsubscribes from connector logs first so nothing new is queued, stops the writer thread
    /// (waiting at most 5 s), stops the timers, then drains the queues one last time on this thread
    /// before closing the writer connection and then the reader.
    /// </summary>
    public void Dispose()
    {
        if (_tcMgr != null)
        {
            try { lock (TcMgrSubscriptions) _tcMgr.OnLog -= OnTcLog; } catch { }
            _tcMgr = null;
        }
        _stopping = true;
        _wake.Set();
        try { _writer?.Join(TimeSpan.FromSeconds(5)); } catch { }
        _retention?.Dispose();
        _capTrim?.Dispose();
        try { Drain(); } catch { }
        if (!ReferenceEquals(_wcon, _con)) try { _wcon?.Dispose(); } catch { }
        try { _con?.Dispose(); } catch { }
    }

    /// <summary>
    /// Tables for downloaded venue history: OHLCV bars keyed by account, wire_id and timeframe, and
    /// raw venue ticks; index creation is best-effort.
    /// </summary>
    private void CreateOhlcvSchema()
    {
        Exec("""
            CREATE TABLE IF NOT EXISTS ohlcv_bars (
              account_id BIGINT, wire_id VARCHAR, symbol VARCHAR, tf VARCHAR, bucket TIMESTAMP,
              o DOUBLE, h DOUBLE, l DOUBLE, c DOUBLE, volume DOUBLE, source VARCHAR, downloaded_at TIMESTAMP);
            """);
        try { Exec("CREATE INDEX IF NOT EXISTS idx_ohlcv_bars_key ON ohlcv_bars(account_id, wire_id, tf);"); } catch { }
        Exec("""
            CREATE TABLE IF NOT EXISTS venue_ticks (
              account_id BIGINT, wire_id VARCHAR, symbol VARCHAR, ts TIMESTAMP, bid DOUBLE, ask DOUBLE,
              source VARCHAR, downloaded_at TIMESTAMP);
            """);
        try { Exec("CREATE INDEX IF NOT EXISTS idx_venue_ticks_key ON venue_ticks(account_id, wire_id);"); } catch { }
    }

    /// <summary>
    /// Deletes venue ticks in the half-open range [fromUtc, toUtc); times go through Naive to match
    /// the zone-less TIMESTAMP column. Errors are returned, not thrown.
    /// </summary>
    public (bool Ok, string? Error) ClearVenueTicks(long accountId, string wireId, DateTime fromUtc, DateTime toUtc)
    {
        if (!Enabled || _wcon == null) return (false, InitError ?? "capture store is disabled");
        try
        {
            lock (_writeLock)
            {
                using var cmd = _wcon.CreateCommand();
                cmd.CommandText = "DELETE FROM venue_ticks WHERE account_id = $p0 AND wire_id = $p1 AND ts >= $p2 AND ts < $p3";
                cmd.Parameters.Add(new DuckDBParameter("p0", accountId));
                cmd.Parameters.Add(new DuckDBParameter("p1", wireId));
                cmd.Parameters.Add(new DuckDBParameter("p2", Naive(fromUtc)));
                cmd.Parameters.Add(new DuckDBParameter("p3", Naive(toUtc)));
                cmd.ExecuteNonQuery();
            }
            return (true, null);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// Unlike the capture queues, this writes on the caller's thread, throws when the store is
    /// disabled, and lets appender errors reach the caller. Every row in the call gets the same
    /// downloaded_at.
    /// </summary>
    public void AppendVenueTicks(long accountId, string wireId, string symbol,
        IReadOnlyList<TCQuote> ticks, string source)
    {
        if (!Enabled || _wcon == null)
            throw new InvalidOperationException(InitError ?? "capture store is disabled");
        if (ticks.Count == 0) return;
        var dl = DateTime.UtcNow;
        lock (_writeLock)
        {
            using var ap = _wcon.CreateAppender("venue_ticks");
            foreach (var q in ticks)
                ap.CreateRow()
                  .AppendValue(accountId).AppendValue(wireId).AppendValue(symbol)
                  .AppendValue(Naive(q.Timestamp)).AppendValue(q.Bid).AppendValue(q.Ask)
                  .AppendValue(source).AppendValue(dl)
                  .EndRow();
        }
        _lastFlushUtc = dl;
    }

    /// <summary>
    /// One row per wire_id with first and last tick time, count and last download time, labelled
    /// "TICK"; rows with any unparseable time are skipped.
    /// </summary>
    public List<OhlcvCoverage> ReadVenueTickCoverage(long accountId)
    {
        var list = new List<OhlcvCoverage>();
        if (!Enabled || _con == null) return list;
        var r = RunSelect(
            "SELECT wire_id, any_value(symbol), epoch_ms(min(ts)), epoch_ms(max(ts)), " +
            "count(*), epoch_ms(max(downloaded_at)) FROM venue_ticks WHERE account_id = $p0 " +
            "GROUP BY wire_id ORDER BY max(downloaded_at) DESC", 10_000, accountId);
        if (!r.Ok) return list;
        foreach (var row in r.Rows)
        {
            if (!TryMs(row[2] ?? "", out var f)) continue;
            if (!TryMs(row[3] ?? "", out var t)) continue;
            if (!TryMs(row[5] ?? "", out var d)) continue;
            list.Add(new OhlcvCoverage(row[0] ?? "", row[1] ?? "", "TICK", f, t,
                long.TryParse(row[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0L, d));
        }
        return list;
    }

    public IEnumerable<TCQuote> StreamVenueTicks(long accountId, string wireId, DateTime fromUtc, DateTime toUtc)
        => StreamTickTable("venue_ticks", "wire_id = $p1", accountId, wireId, fromUtc, toUtc);

    public (DateTime? From, DateTime? To, long Rows) VenueTickSpan(long accountId, string wireId,
        DateTime fromUtc, DateTime toUtc) => Span("venue_ticks", "wire_id = $p1", accountId, wireId, fromUtc, toUtc);

    /// <summary>
    /// Replaces stored bars for [fromUtc, toUtc): the range is deleted and the new bars appended
    /// within one hold of the write lock, so re-downloading a range does not duplicate rows. An
    /// empty bars list still clears the range.
    /// </summary>
    public (bool Ok, string? Error, int Rows) SaveOhlcvBars(long accountId, string wireId, string symbol,
        TCBarTimeframe tf, DateTime fromUtc, DateTime toUtc, IReadOnlyList<TCOHLCVPrice> bars, string source)
    {
        if (!Enabled || _wcon == null) return (false, InitError ?? "capture store is disabled", 0);
        var tfStr = tf.ToString();
        var dl = DateTime.UtcNow;
        try
        {
            lock (_writeLock)
            {
                using (var cmd = _wcon.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM ohlcv_bars WHERE account_id = $p0 AND wire_id = $p1 AND tf = $p2 " +
                                      "AND bucket >= $p3 AND bucket < $p4";
                    cmd.Parameters.Add(new DuckDBParameter("p0", accountId));
                    cmd.Parameters.Add(new DuckDBParameter("p1", wireId));
                    cmd.Parameters.Add(new DuckDBParameter("p2", tfStr));
                    cmd.Parameters.Add(new DuckDBParameter("p3", Naive(fromUtc)));
                    cmd.Parameters.Add(new DuckDBParameter("p4", Naive(toUtc)));
                    cmd.ExecuteNonQuery();
                }
                if (bars.Count > 0)
                {
                    using var ap = _wcon.CreateAppender("ohlcv_bars");
                    foreach (var b in bars)
                        ap.CreateRow()
                          .AppendValue(accountId).AppendValue(wireId).AppendValue(symbol).AppendValue(tfStr)
                          .AppendValue(Naive(b.Time)).AppendValue(b.Open).AppendValue(b.High).AppendValue(b.Low)
                          .AppendValue(b.Close).AppendValue(b.Volume).AppendValue(source).AppendValue(dl)
                          .EndRow();
                }
            }
            _lastFlushUtc = dl;
            return (true, null, bars.Count);
        }
        catch (Exception ex)
        {
            AppLog.Warn("history", $"storing {bars.Count} {tfStr} bar(s) for {symbol} failed: {ex.Message}");
            return (false, ex.Message, 0);
        }
    }

    /// <summary>
    /// Coverage per wire_id and timeframe, optionally limited to one timeframe, most recently
    /// downloaded first.
    /// </summary>
    public List<OhlcvCoverage> ReadOhlcvCoverage(long accountId, TCBarTimeframe? tf = null)
    {
        var list = new List<OhlcvCoverage>();
        if (!Enabled || _con == null) return list;
        var r = tf is { } t
            ? RunSelect(
                "SELECT wire_id, any_value(symbol), tf, epoch_ms(min(bucket)), epoch_ms(max(bucket)), " +
                "count(*), epoch_ms(max(downloaded_at)) FROM ohlcv_bars WHERE account_id = $p0 AND tf = $p1 " +
                "GROUP BY wire_id, tf ORDER BY max(downloaded_at) DESC", 10_000, accountId, t.ToString())
            : RunSelect(
                "SELECT wire_id, any_value(symbol), tf, epoch_ms(min(bucket)), epoch_ms(max(bucket)), " +
                "count(*), epoch_ms(max(downloaded_at)) FROM ohlcv_bars WHERE account_id = $p0 " +
                "GROUP BY wire_id, tf ORDER BY max(downloaded_at) DESC", 10_000, accountId);
        if (!r.Ok) return list;
        foreach (var row in r.Rows)
        {
            if (!TryMs(row[3] ?? "", out var f)) continue;
            if (!TryMs(row[4] ?? "", out var to)) continue;
            if (!TryMs(row[6] ?? "", out var d)) continue;
            list.Add(new OhlcvCoverage(row[0] ?? "", row[1] ?? "", row[2] ?? "", f, to,
                long.TryParse(row[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0L, d));
        }
        return list;
    }

    /// <summary>
    /// Newest take bars in [fromUtc, toUtc) (limit 0 or less means 500, at most 100,000), returned
    /// ascending, with volume rounded to a whole tick count.
    /// </summary>
    public List<ChartBarRow> ReadOhlcvBars(long accountId, string wireId, TCBarTimeframe tf,
        DateTime fromUtc, DateTime toUtc, int limit)
    {
        var list = new List<ChartBarRow>();
        if (!Enabled || _con == null) return list;
        var take = Math.Clamp(limit <= 0 ? 500 : limit, 1, 100_000);
        var r = RunSelect(
            "SELECT epoch_ms(bucket), o, h, l, c, volume FROM " +
            "(SELECT * FROM ohlcv_bars WHERE account_id = $p0 AND wire_id = $p1 AND tf = $p2 " +
            "AND bucket >= $p3 AND bucket < $p4 ORDER BY bucket DESC LIMIT $p5) ORDER BY bucket",
            take, accountId, wireId, tf.ToString(), Naive(fromUtc), Naive(toUtc), take);
        if (!r.Ok) return list;
        foreach (var row in r.Rows)
        {
            if (!TryMs(row[0] ?? "", out var ts)) continue;
            var vol = D(row[5] ?? "0");
            list.Add(new ChartBarRow(ts, D(row[1] ?? "0"), D(row[2] ?? "0"), D(row[3] ?? "0"), D(row[4] ?? "0"),
                (long)Math.Round(vol)));
        }
        return list;
    }

    /// <summary>
    /// Lazy iterator: nothing is queried until enumeration starts. It finds the first and last
    /// bucket in range, then reads 30-day windows from the first bucket; a span of 75 days is read
    /// as three windows. A failed or over-100,000-row window throws instead of yielding a partial
    /// result.
    /// </summary>
    public IEnumerable<TCOHLCVPrice> StreamOhlcvBars(long accountId, string wireId, TCBarTimeframe tf,
        DateTime fromUtc, DateTime toUtc)
    {
        if (!Enabled || _con == null) yield break;
        var span = RunSelect(
            "SELECT epoch_ms(min(bucket)), epoch_ms(max(bucket)) FROM ohlcv_bars WHERE account_id = $p0 " +
            "AND wire_id = $p1 AND tf = $p2 AND bucket >= $p3 AND bucket < $p4",
            1, accountId, wireId, tf.ToString(), Naive(fromUtc), Naive(toUtc));
        if (!span.Ok || span.Rows.Count == 0) yield break;
        if (!TryMs(span.Rows[0][0] ?? "", out var first)) yield break;
        if (!TryMs(span.Rows[0][1] ?? "", out var last)) yield break;
        const int pageSize = 100_000;
        const int monthDays = 30;
        for (var w = first; w <= last; w = w.AddDays(monthDays))
        {
            var end = Min(w.AddDays(monthDays), toUtc);
            var r = RunSelect(
                "SELECT epoch_ms(bucket), o, h, l, c, volume FROM ohlcv_bars WHERE account_id = $p0 " +
                "AND wire_id = $p1 AND tf = $p2 AND bucket >= $p3 AND bucket < $p4 ORDER BY bucket",
                pageSize, accountId, wireId, tf.ToString(), Naive(w), Naive(end));
            if (!r.Ok) throw new InvalidOperationException(r.Error ?? "reading ohlcv_bars failed");
            if (r.Capped) throw new InvalidOperationException($"more than 100,000 {tf} bars of {wireId} in one {monthDays}-day window");
            foreach (var row in r.Rows)
            {
                if (!TryMs(row[0] ?? "", out var ts)) continue;
                yield return new TCOHLCVPrice(DateTime.SpecifyKind(ts, DateTimeKind.Utc),
                    D(row[1] ?? "0"), D(row[2] ?? "0"), D(row[3] ?? "0"), D(row[4] ?? "0"), D(row[5] ?? "0"));
            }
        }
    }

    /// <summary>
    /// Matches a tick by wire id or by symbol name, so either identifier works.
    /// </summary>
    public IEnumerable<TCQuote> StreamTicks(long accountId, string symbol, DateTime fromUtc, DateTime toUtc)
        => StreamTickTable("ticks", "(wire_id = $p1 OR symbol = $p1)", accountId, symbol, fromUtc, toUtc);

    /// <summary>
    /// Pages through a tick table in time order, 200,000 rows plus skip per query, using the last
    /// seen microsecond timestamp as the cursor. skip counts rows already yielded at the cursor
    /// timestamp, which the next query returns again because it starts at that timestamp
    /// inclusively.
    /// </summary>
    IEnumerable<TCQuote> StreamTickTable(string table, string symbolPredicate, long accountId, string symbol,
        DateTime fromUtc, DateTime toUtc)
    {
        if (!Enabled || _con == null) yield break;
        // Times before the Unix epoch are clamped to it; the cursor drops any sub-millisecond part
        // of fromUtc.
        if (fromUtc < DateTime.UnixEpoch) fromUtc = DateTime.UnixEpoch;
        var cursorUs = new DateTimeOffset(DateTime.SpecifyKind(Naive(fromUtc), DateTimeKind.Utc)).ToUnixTimeMilliseconds() * 1000L;
        int skip = 0;
        while (true)
        {
            var res = RunSelect(
                $"SELECT epoch_us(ts), bid, ask FROM {table} WHERE account_id = $p0 AND {symbolPredicate} " +
                "AND ts >= make_timestamp($p2) AND ts < $p3 ORDER BY ts LIMIT $p4",
                RateQueueCap + skip, accountId, symbol, cursorUs, Naive(toUtc), RateQueueCap + skip);
            if (!res.Ok) throw new InvalidOperationException(res.Error ?? "reading ticks failed");
            if (res.Rows.Count <= skip) yield break;
            long last = cursorUs;
            int atLast = 0;
            for (int i = skip; i < res.Rows.Count; i++)
            {
                var row = res.Rows[i];
                if (!long.TryParse(row[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var us)) continue;
                // atLast counts yielded rows sharing the latest timestamp. If a page ends with 3
                // rows at time T, the next query starts at T and skips those 3.
                if (us == last) atLast++; else { last = us; atLast = 1; }
                yield return new TCQuote(DateTime.UnixEpoch.AddTicks(us * 10), symbol, symbol,
                    D(row[1] ?? "0"), D(row[2] ?? "0"));
            }
            // A short page means the range is exhausted.
            if (res.Rows.Count < RateQueueCap + skip) yield break;
            // If the whole page sat at the cursor timestamp, the skip grows by what was just
            // yielded, so a long run of identical timestamps widens the next query instead of
            // repeating the same rows.
            skip = last == cursorUs ? skip + atLast : atLast;
            cursorUs = last;
        }
    }

    public (DateTime? From, DateTime? To, long Rows) TickSpan(long accountId, string symbol,
        DateTime fromUtc, DateTime toUtc) => Span("ticks", "(wire_id = $p1 OR symbol = $p1)", accountId, symbol, fromUtc, toUtc);

    (DateTime?, DateTime?, long) Span(string table, string symbolPredicate, long accountId, string symbol,
        DateTime fromUtc, DateTime toUtc)
    {
        // Returns first and last timestamp and count in [fromUtc, toUtc); an empty range gives
        // nulls and 0, because min and max come back NULL.
        if (!Enabled || _con == null) return (null, null, 0);
        var r = RunSelect(
            $"SELECT epoch_ms(min(ts)), epoch_ms(max(ts)), count(*) FROM {table} WHERE account_id = $p0 " +
            $"AND {symbolPredicate} AND ts >= $p2 AND ts < $p3",
            1, accountId, symbol, Naive(fromUtc), Naive(toUtc));
        if (!r.Ok || r.Rows.Count == 0 || !TryMs(r.Rows[0][0] ?? "", out var a) || !TryMs(r.Rows[0][1] ?? "", out var b))
            return (null, null, 0);
        return (DateTime.SpecifyKind(a, DateTimeKind.Utc), DateTime.SpecifyKind(b, DateTimeKind.Utc),
            long.TryParse(r.Rows[0][2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0L);
    }

    static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;

    /// <summary>
    /// Counts venue ticks when ticks is true, otherwise M1 venue bars, in [fromUtc, toUtc).
    /// </summary>
    public long CountStored(bool ticks, long accountId, string wireId, DateTime fromUtc, DateTime toUtc)
    {
        if (!Enabled || _con == null) return 0;
        var r = ticks
            ? RunSelect("SELECT count(*) FROM venue_ticks WHERE account_id = $p0 AND wire_id = $p1 AND ts >= $p2 AND ts < $p3",
                1, accountId, wireId, Naive(fromUtc), Naive(toUtc))
            : RunSelect("SELECT count(*) FROM ohlcv_bars WHERE account_id = $p0 AND wire_id = $p1 AND tf = 'M1' " +
                        "AND bucket >= $p2 AND bucket < $p3",
                1, accountId, wireId, Naive(fromUtc), Naive(toUtc));
        return r.Ok && r.Rows.Count > 0 && long.TryParse(r.Rows[0][0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0L;
    }

    /// <summary>
    /// Offset paging over M1 venue bars in bucket order; the cap passed to RunSelect is at least 1.
    /// </summary>
    public List<TCOHLCVPrice> ReadM1Page(long accountId, string wireId, DateTime fromUtc, DateTime toUtc, long offset, int limit)
    {
        var list = new List<TCOHLCVPrice>();
        if (!Enabled || _con == null) return list;
        var r = RunSelect(
            "SELECT epoch_ms(bucket), o, h, l, c, volume FROM ohlcv_bars WHERE account_id = $p0 AND wire_id = $p1 " +
            "AND tf = 'M1' AND bucket >= $p2 AND bucket < $p3 ORDER BY bucket LIMIT $p4 OFFSET $p5",
            Math.Max(1, limit), accountId, wireId, Naive(fromUtc), Naive(toUtc), limit, offset);
        if (!r.Ok) return list;
        foreach (var row in r.Rows)
            if (TryMs(row[0] ?? "", out var ts))
                list.Add(new TCOHLCVPrice(ts, D(row[1] ?? "0"), D(row[2] ?? "0"), D(row[3] ?? "0"), D(row[4] ?? "0"), D(row[5] ?? "0")));
        return list;
    }

    /// <summary>
    /// Offset paging over venue ticks in time order; the wire id fills both name fields of each
    /// quote.
    /// </summary>
    public List<TCQuote> ReadTickPage(long accountId, string wireId, DateTime fromUtc, DateTime toUtc, long offset, int limit)
    {
        var list = new List<TCQuote>();
        if (!Enabled || _con == null) return list;
        var r = RunSelect(
            "SELECT epoch_us(ts), bid, ask FROM venue_ticks WHERE account_id = $p0 AND wire_id = $p1 " +
            "AND ts >= $p2 AND ts < $p3 ORDER BY ts LIMIT $p4 OFFSET $p5",
            Math.Max(1, limit), accountId, wireId, Naive(fromUtc), Naive(toUtc), limit, offset);
        if (!r.Ok) return list;
        foreach (var row in r.Rows)
            if (long.TryParse(row[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var us))
                list.Add(new TCQuote(DateTime.UnixEpoch.AddTicks(us * 10), wireId, wireId,
                    D(row[1] ?? "0"), D(row[2] ?? "0")));
        return list;
    }

    /// <summary>
    /// Returns chart points for venue ticks with last bid and last ask per point. When count fits
    /// in maxPoints, there is one point per distinct millisecond and bucketMs is 0. Otherwise
    /// bucketMs = ceil(span / maxPoints): one hour (3,600,000 ms) over 2,000 points gives 1,800 ms
    /// buckets. Buckets align to multiples of bucketMs from the epoch, so one extra bucket can
    /// appear, which is why the cap is maxPoints + 1.
    /// </summary>
    public (List<(long Ms, double Mid, double High)> Points, long BucketMs) ReadTickChart(long accountId,
        string wireId, DateTime fromUtc, DateTime toUtc, long count, int maxPoints)
    {
        var list = new List<(long, double, double)>();
        if (!Enabled || _con == null || count == 0) return (list, 0);
        long bucketMs = 0;
        QueryResult r;
        if (count <= maxPoints)
        {
            r = RunSelect(
                "SELECT epoch_ms(ts), last(bid ORDER BY ts), last(ask ORDER BY ts) FROM venue_ticks " +
                "WHERE account_id = $p0 AND wire_id = $p1 AND ts >= $p2 AND ts < $p3 " +
                "GROUP BY epoch_ms(ts) ORDER BY 1",
                maxPoints + 1, accountId, wireId, Naive(fromUtc), Naive(toUtc));
        }
        else
        {
            bucketMs = Math.Max(1, (long)Math.Ceiling((toUtc - fromUtc).TotalMilliseconds / maxPoints));
            var bs = bucketMs.ToString(CultureInfo.InvariantCulture);
            r = RunSelect(
                $"SELECT (epoch_ms(ts) // {bs}) * {bs} AS b, last(bid ORDER BY ts), last(ask ORDER BY ts) FROM venue_ticks " +
                "WHERE account_id = $p0 AND wire_id = $p1 AND ts >= $p2 AND ts < $p3 GROUP BY b ORDER BY b",
                maxPoints + 1, accountId, wireId, Naive(fromUtc), Naive(toUtc));
        }
        if (!r.Ok) return (list, bucketMs);
        foreach (var row in r.Rows)
            if (long.TryParse(row[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms))
                list.Add((ms, D(row[1] ?? "0"), D(row[2] ?? "0")));
        return (list, bucketMs);
    }

    public long CountOhlcvBars()
    {
        if (!Enabled || _con == null) return 0;
        var r = RunSelect("SELECT count(*) FROM ohlcv_bars", 1);
        return r.Ok && r.Rows.Count > 0 && long.TryParse(r.Rows[0][0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0L;
    }

    /// <summary>
    /// Manager whose OnLog this sink subscribed to; Dispose uses it to unsubscribe.
    /// </summary>
    MELRORO.TCAdapterManager? _tcMgr;
    /// <summary>
    /// Static, so subscription changes from every sink instance go through one lock.
    /// </summary>
    static readonly object TcMgrSubscriptions = new();
    /// <summary>
    /// Local times are converted to UTC; Utc and Unspecified values are kept as they are. The
    /// result is marked Unspecified, so zone-less TIMESTAMP columns receive UTC wall-clock values.
    /// </summary>
    static DateTime Naive(DateTime t) => DateTime.SpecifyKind(
        t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : t, DateTimeKind.Unspecified);
    Func<long, string>? _tcNames;

    public long DroppedTcOrders => Interlocked.Read(ref _tcOrdersDropped);

    public long FailedTcOrders => Interlocked.Read(ref _tcOrdersFailed);

    public long TcOrdersPersisted => Interlocked.Read(ref _tcOrdersPersisted);

    /// <summary>
    /// Same role as TcLogBatchFault, for order journal batches.
    /// </summary>
    internal Func<Exception?>? TcOrderBatchFault { get; set; }

    readonly ConcurrentQueue<TcOrderRow> _tcOrders = new();
    int _pendingTcOrders;
    const int TcOrderQueueCap = 50_000;
    int _tcOrderDropWarned;
    long _tcOrdersDropped;
    long _tcOrdersFailed;
    int _tcOrderFailWarned;
    /// <summary>
    /// Last seq handed out for tc_orders, seeded from the stored maximum by CreateTcOrdersSchema.
    /// </summary>
    long _tcOrderSeq;
    long _tcOrdersPersisted;

    /// <summary>
    /// Column list in the same order as the tc_orders table and the appender in DrainTcOrders.
    /// </summary>
    internal const string TcOrdersColumns =
        "seq, ts, ingest_ts, account_id, account, adapter_id, adapter_type, event, ui_ticket_id, order_id, " +
        "broker_trade_id, order_type, status, symbol, direction, lots, price, response_price, response_lots, " +
        "slippage, duration_ms, is_success, is_simulation, origin, comment, error";

    /// <summary>
    /// Creates tc_orders and its account index (best-effort), then seeds the seq counter from the
    /// stored maximum.
    /// </summary>
    private void CreateTcOrdersSchema()
    {
        Exec("""
            CREATE TABLE IF NOT EXISTS tc_orders (
              seq BIGINT, ts TIMESTAMP, ingest_ts TIMESTAMP, account_id BIGINT, account VARCHAR,
              adapter_id VARCHAR, adapter_type VARCHAR, event VARCHAR, ui_ticket_id VARCHAR, order_id VARCHAR,
              broker_trade_id VARCHAR, order_type VARCHAR, status VARCHAR, symbol VARCHAR, direction VARCHAR,
              lots DOUBLE, price DOUBLE, response_price DOUBLE, response_lots DOUBLE, slippage DOUBLE,
              duration_ms DOUBLE, is_success BOOLEAN, is_simulation BOOLEAN, origin VARCHAR, comment VARCHAR,
              error VARCHAR);
            """);
        try { Exec("CREATE INDEX IF NOT EXISTS idx_tc_orders_account ON tc_orders(account_id);"); } catch { }
        try
        {
            using var cmd = _con!.CreateCommand();
            cmd.CommandText = "SELECT coalesce(max(seq), 0) FROM tc_orders;";
            var last = cmd.ExecuteScalar();
            _tcOrderSeq = last is null or DBNull ? 0 : Convert.ToInt64(last, CultureInfo.InvariantCulture);
        }
        catch { }
    }

    /// <summary>
    /// Null rows are ignored. The queued row is a copy made with "with", carrying a new seq and
    /// ingest time, so the caller's instance is left unchanged; overflow past 50,000 pending rows
    /// is counted and warned once per episode.
    /// </summary>
    public void OnTcOrder(TcOrderRow row)
    {
        if (!Enabled || row == null) return;
        if (Volatile.Read(ref _pendingTcOrders) >= TcOrderQueueCap)
        {
            if (Interlocked.Exchange(ref _tcOrderDropWarned, 1) == 0)
                AppLog.Warn("capture", $"tc order queue full ({TcOrderQueueCap:n0}) — dropping journal rows until the writer catches up");
            Interlocked.Increment(ref _tcOrdersDropped);
            return;
        }
        Interlocked.Exchange(ref _tcOrderDropWarned, 0);
        Interlocked.Increment(ref _pendingTcOrders);
        _tcOrders.Enqueue(row with { Seq = Interlocked.Increment(ref _tcOrderSeq), IngestUtc = DateTime.UtcNow });
    }

    /// <summary>
    /// Writes up to 5,000 journal rows per call, with the same failure accounting as the tc log
    /// batches.
    /// </summary>
    void DrainTcOrders()
    {
        if (_tcOrders.IsEmpty) return;
        var batch = new List<TcOrderRow>();
        while (batch.Count < 5_000 && _tcOrders.TryDequeue(out var r))
        {
            Interlocked.Decrement(ref _pendingTcOrders);
            batch.Add(r);
        }
        if (batch.Count == 0) return;
        try
        {
            var fault = TcOrderBatchFault?.Invoke();
            if (fault != null) throw fault;
            lock (_writeLock)
            {
                using var ap = _wcon.CreateAppender("tc_orders");
                foreach (var r in batch)
                    ap.CreateRow()
                        .AppendValue(r.Seq).AppendValue(r.TsUtc).AppendValue(r.IngestUtc)
                        .AppendValue(r.AccountId).AppendValue(r.Account.Length > 0 ? r.Account : NameOf(r.AccountId))
                        .AppendValue(r.AdapterId).AppendValue(r.AdapterType).AppendValue(r.Event)
                        .AppendValue(r.UiTicketId).AppendValue(r.OrderId).AppendValue(r.BrokerTradeId)
                        .AppendValue(r.OrderType).AppendValue(r.Status).AppendValue(r.Symbol).AppendValue(r.Direction)
                        .AppendValue(r.Lots).AppendValue(r.Price).AppendValue(r.ResponsePrice).AppendValue(r.ResponseLots)
                        .AppendValue(r.Slippage).AppendValue(r.DurationMs)
                        .AppendValue(r.IsSuccess).AppendValue(r.IsSimulation)
                        .AppendValue(r.Origin).AppendValue(r.Comment).AppendValue(r.Error)
                        .EndRow();
            }
            // Interlocked because TcOrdersPersisted reads it with Interlocked.Read from other
            // threads.
            Interlocked.Add(ref _tcOrdersPersisted, batch.Count);
            _rowsPersisted += batch.Count;
            Interlocked.Exchange(ref _tcOrderFailWarned, 0);
        }
        catch (Exception ex)
        {
            Interlocked.Add(ref _tcOrdersFailed, batch.Count);
            if (Interlocked.Exchange(ref _tcOrderFailWarned, 1) == 0)
                AppLog.Error("capture", $"tc order batch failed — {batch.Count:n0} journal row(s) lost ({Interlocked.Read(ref _tcOrdersFailed):n0} this run): {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Same take + 1 pattern as ReadTcLogs: limit 0 or less means 500, clamped to 1..20,000, and
    /// the extra row only sets More. Cell indexes follow the select list in TcOrderSql.
    /// </summary>
    public TcOrderPage ReadTcOrders(long accountId, string? search, IReadOnlyCollection<string>? events, int limit)
    {
        var result = new TcOrderPage();
        if (!Enabled || _con == null) { result.Error = InitError ?? "capture store is disabled"; return result; }
        var take = Math.Clamp(limit <= 0 ? 500 : limit, 1, 20_000);
        var sql = TcOrderSql(accountId, search, events, take + 1);
        var r = RunSelect(sql, take + 1);
        if (!r.Ok) { result.Error = r.Error; return result; }
        foreach (var row in r.Rows)
        {
            if (result.Rows.Count >= take) { result.More = true; break; }
            result.Rows.Add(new TcOrderRow
            {
                Seq = ToLong(row[0]), TsUtc = Ms(row[1]), IngestUtc = Ms(row[2]),
                AccountId = ToLong(row[3]), Account = row[4] ?? "", AdapterId = row[5] ?? "", AdapterType = row[6] ?? "",
                Event = row[7] ?? "", UiTicketId = row[8], OrderId = row[9], BrokerTradeId = row[10], OrderType = row[11] ?? "",
                Status = row[12] ?? "", Symbol = row[13], Direction = row[14], Lots = Num(row[15]), Price = Num(row[16]),
                ResponsePrice = Num(row[17]), ResponseLots = Num(row[18]), Slippage = Num(row[19]), DurationMs = Num(row[20]),
                IsSuccess = Bool(row[21]), IsSimulation = Bool(row[22]), Origin = row[23], Comment = row[24], Error = row[25]
            });
        }
        if (r.Capped) result.More = true;
        return result;
    }

    /// <summary>
    /// Builds the journal query as literal SQL. The account id is a formatted number, and event
    /// names go through Q, which quotes them and doubles embedded single quotes. Rows come newest
    /// seq first.
    /// </summary>
    public static string TcOrderSql(long accountId, string? search, IReadOnlyCollection<string>? events, int limit)
    {
        static string Q(string s) => "'" + s.Replace("'", "''") + "'";
        var sb = new StringBuilder();
        sb.Append("SELECT seq, epoch_ms(ts) AS ts, epoch_ms(ingest_ts) AS ingest_ts, account_id, account, adapter_id, adapter_type, event, ")
          .Append("ui_ticket_id, order_id, broker_trade_id, order_type, status, symbol, direction, lots, price, response_price, ")
          .Append("response_lots, slippage, duration_ms, is_success, is_simulation, origin, comment, error FROM tc_orders WHERE account_id = ")
          .Append(accountId.ToString(CultureInfo.InvariantCulture));
        if (events != null && events.Count > 0)
            sb.Append(" AND event IN (").Append(string.Join(", ", events.Select(Q))).Append(')');
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Backslash, % and _ in the search text are escaped with a backslash and the text is
            // wrapped in %: "50%_off" becomes '%50\%\_off%'. It is matched with ILIKE across nine
            // columns, with NULLs treated as "".
            var like = Q("%" + search.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%");
            sb.Append(" AND (").Append(string.Join(" OR ", new[] { "symbol", "status", "event", "order_id", "broker_trade_id", "ui_ticket_id", "comment", "error", "direction" }
                .Select(c => $"coalesce({c}, '') ILIKE {like} ESCAPE '\\'"))).Append(')');
        }
        sb.Append(" ORDER BY seq DESC LIMIT ").Append(limit.ToString(CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    /// <summary>
    /// Parse helpers for ReadTcOrders: ToLong gives 0 and Ms gives default on bad input, while Num
    /// keeps NULL cells as null.
    /// </summary>
    internal static long ToLong(string? s) => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0L;
    internal static DateTime Ms(string? s) => s != null && TryMs(s, out var v) ? v : default;
    internal static double? Num(string? s) => double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : null;
    /// <summary>
    /// NULL stays null; "true" (any case) or "1" is true, and any other text is false.
    /// </summary>
    internal static bool? Bool(string? s) => s == null ? null : (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1");
}
