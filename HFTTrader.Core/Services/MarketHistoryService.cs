/*
 * Queues and runs downloads of historical M1 bars or venue ticks for each account, and exports
 * stored bars and ticks to CSV files. Enqueue validates a request, appends one job per symbol to
 * the account's list, releases the account's semaphore once per job and starts that account's
 * worker task if none is registered. The worker takes one permit, picks the oldest queued job and
 * awaits RunAsync (bars) or RunTicksAsync (ticks) before taking the next. Every job ends in
 * Finish, which logs, trims old finished jobs and raises Changed. Cancellation flows through each
 * job's own token linked with the service-wide _life token that Dispose cancels.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using HFTTrader.Core;
using MELRORO;

namespace HFTTrader.Core.Services;

/// <summary>
/// Downloads historical OHLCV bars and venue ticks from a connector into the store. One background
/// worker per account, strictly sequential, so the connector sees one history request
/// at a time; jobs queue behind each other and are cancellable at any point.
/// </summary>
public sealed class MarketHistoryService : IDisposable
{
    // Finished jobs are kept per account for a while so the UI can show what happened, then trimmed.
    private const int KeepFinishedPerAccount = 200;

    private readonly TcAccountStore _tc;
    private readonly DuckDbSink _sink;
    /// <summary>
    /// Per-account job lists. List&lt;T&gt; is not thread-safe, so every read or write of a list in
    /// this class happens under a lock on that list object.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<HistoryJob>> _jobs = new();
    /// <summary>
    /// Per-account semaphore whose permits track released jobs: Enqueue adds one permit per job and
    /// the worker consumes one per loop.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _signals = new();
    /// <summary>
    /// Worker task per account; once registered it stays in the map, so later Enqueue calls for
    /// that account reuse it.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task> _workers = new();
    /// <summary>
    /// Service lifetime token: it ends every worker loop and is linked into each running download,
    /// so Dispose stops both.
    /// </summary>
    private readonly CancellationTokenSource _life = new();

    public MarketHistoryService(TcAccountStore tc, DuckDbSink sink, string? exportRoot = null)
    {
        _tc = tc;
        _sink = sink;
        // With no root given, exports go under AppPaths.ExportDir.
        ExportRoot = exportRoot ?? AppPaths.ExportDir;
    }

    /// <summary>Where CSV exports go: one folder per account name under this root.</summary>
    public string ExportRoot { get; }

    /// <summary>The largest span one download asks for. Longer ranges are refused.</summary>
    public static readonly TimeSpan MaxRange = TimeSpan.FromDays(31);

    /// <summary>The largest span one tick download asks for — venue ticks are dense, so ticks are downloaded one day at a time.</summary>
    public static readonly TimeSpan MaxTickRange = TimeSpan.FromDays(1);

    /// <summary>
    /// Raised after job state or progress changes, on whichever thread made the change, including
    /// the worker and adapter progress callbacks.
    /// </summary>
    public event Action? Changed;

    // -- submit / query ---------------------------------------------------------

    /// <summary>Why a download cannot start on that account, or null when it can.</summary>
    public string? BlockedReason(string accountId, HistoryKind kind = HistoryKind.Bars)
    {
        var rec = _tc.Account(accountId);
        if (rec == null) return "account not found";
        // The registry check uses only the stored adapter type, so an unconnected account whose
        // connector lacks OHLCV gets this message before "not running"; tick requests skip this
        // check.
        if (kind == HistoryKind.Bars
            && TCAdapterRegistry.GetAdapterType(rec.AdapterType)?.FeatureFlags.EnabledOHLCVBase != true)
            return "this connector does not provide market history";
        var adapter = _tc.Adapter(accountId);
        if (adapter == null) return "the account is not running — connect it first";
        if (kind == HistoryKind.Bars && !adapter.SupportsOHLCV) return "this connector does not provide market history";
        if (kind == HistoryKind.Ticks && !adapter.SupportsTickHistory) return "this connector does not provide tick history";
        return null;
    }

    /// <summary>Queue bars: one <c>FetchOHLCVHistory</c> call per symbol, in order.</summary>
    public IReadOnlyList<HistoryJob> Enqueue(string accountId, IEnumerable<string> symbolKeys,
        TCBarTimeframe tf, DateTime fromUtc, DateTime toUtc) =>
        Enqueue(accountId, symbolKeys, HistoryKind.Bars, tf, fromUtc, toUtc);

    /// <summary>Queue ticks: one <c>FetchTickHistory</c> call per symbol, in order.</summary>
    public IReadOnlyList<HistoryJob> EnqueueTicks(string accountId, IEnumerable<string> symbolKeys,
        DateTime fromUtc, DateTime toUtc) =>
        Enqueue(accountId, symbolKeys, HistoryKind.Ticks, TCBarTimeframe.M1, fromUtc, toUtc);

    /// <summary>The range is clamped to now.</summary>
    private IReadOnlyList<HistoryJob> Enqueue(string accountId, IEnumerable<string> symbolKeys,
        HistoryKind kind, TCBarTimeframe tf, DateTime fromUtc, DateTime toUtc)
    {
        // Enqueue refuses with the same text BlockedReason gives the UI, so both show one message.
        var blocked = BlockedReason(accountId, kind);
        if (blocked != null) throw new InvalidOperationException(blocked);
        // Not null here, because BlockedReason returns null only after finding the record.
        var rec = _tc.Account(accountId)!;

        // SpecifyKind relabels without converting, so a Local or Unspecified value is taken as UTC
        // as-is; the end is also clamped to the current time.
        var from = DateTime.SpecifyKind(fromUtc, DateTimeKind.Utc);
        var to = DateTime.SpecifyKind(toUtc > DateTime.UtcNow ? DateTime.UtcNow : toUtc, DateTimeKind.Utc);
        // Checked after clamping, so a range lying wholly in the future becomes empty and is
        // refused.
        if (from >= to) throw new InvalidOperationException("the range is empty — 'from' must be before 'to'");
        // Only bars look at the timeframe; EnqueueTicks passes M1, which this check ignores for
        // ticks.
        if (kind == HistoryKind.Bars && tf != TCBarTimeframe.M1)
            throw new InvalidOperationException("only M1 bars are downloaded (and ticks) — other timeframes are built from M1 where they are shown");
        // Measured after clamping and strict: exactly 24 hours passes, while 00:00 two days ago up
        // to now is refused.
        if (kind == HistoryKind.Ticks && to - from > MaxTickRange)
            throw new InvalidOperationException("ticks are downloaded one day at a time — at most 1 day per download");
        // Example: a request from 40 days ago to next week is clamped to now and still spans 40
        // days, so it is refused.
        if (kind == HistoryKind.Bars && to - from > MaxRange)
            throw new InvalidOperationException("M1 bars are downloaded per day or per month — at most 31 days per download");

        // Symbol book keyed by SymbolKey with ordinal comparison, so keys must match case exactly.
        var book = _tc.SymbolBook(accountId).ToDictionary(r => r.SymbolKey, r => r.Name, StringComparer.Ordinal);
        // Blank keys are dropped and repeats collapse to one job per key.
        var keys = symbolKeys.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct().ToList();
        if (keys.Count == 0) throw new InvalidOperationException("pick at least one symbol");
        var unknown = keys.Where(k => !book.ContainsKey(k)).ToList();
        // Only the first five unknown keys are named in the message.
        if (unknown.Count > 0) throw new InvalidOperationException("not in the symbol book: " + string.Join(", ", unknown.Take(5)));

        // The account's Itaid is computed once and stored on every job; the store keys bars and
        // ticks by it.
        var itaid = TcAccountStore.Itaid(rec);
        var jobs = keys.Select(k => new HistoryJob
        {
            AccountId = accountId,
            Itaid = itaid,
            SymbolKey = k,
            Symbol = string.IsNullOrEmpty(book[k]) ? k : book[k],
            Timeframe = tf,
            Kind = kind,
            FromUtc = from,
            ToUtc = to,
        }).ToList();

        var list = _jobs.GetOrAdd(accountId, _ => new List<HistoryJob>());
        // Jobs are in the list before the semaphore is released, so a woken worker always finds
        // them.
        lock (list) list.AddRange(jobs);

        // Every job in this batch shares kind, timeframe and range, so the first job's What labels
        // the whole batch in the log.
        var what = jobs[0].What;
        AppLog.Info("history", $"{rec.Name}: queued {jobs.Count} download(s) · {what} · {from:yyyy-MM-dd HH:mm} → {to:yyyy-MM-dd HH:mm} UTC");
        foreach (var j in jobs)
            TcLog(rec, TCLogLevel.INFO, nameof(Enqueue),
                $"history download queued: {j.Who} {what} {from:yyyy-MM-dd HH:mm} → {to:yyyy-MM-dd HH:mm} UTC · job {j.Id}");

        var signal = _signals.GetOrAdd(accountId, _ => new SemaphoreSlim(0));
        // One permit per job; with three symbols the worker loops three times.
        signal.Release(jobs.Count);
        // Starts the account's worker only if none is registered; the worker gets this same
        // semaphore.
        _workers.GetOrAdd(accountId, id => Task.Run(() => WorkerAsync(id, signal)));
        Raise();
        return jobs;
    }

    /// <summary>Jobs of an account, newest first.</summary>
    public IReadOnlyList<HistoryJob> Jobs(string accountId)
    {
        if (!_jobs.TryGetValue(accountId, out var list)) return Array.Empty<HistoryJob>();
        // Returns a copy made under the lock, so callers can enumerate while the worker keeps
        // changing the list.
        lock (list) return list.OrderByDescending(j => j.QueuedUtc).ToList();
    }

    public HistoryJob? Job(string jobId)
    {
        // Linear search through every account's list; the first job with a matching Id wins.
        foreach (var list in _jobs.Values)
        {
            lock (list) { var j = list.FirstOrDefault(j => j.Id == jobId); if (j != null) return j; }
        }
        return null;
    }

    /// <summary>Stops a queued or running job. A queued job is closed without touching its connection.</summary>
    public bool Cancel(string jobId)
    {
        var job = Job(jobId);
        // Jobs already final return false, so cancelling twice reports true only the first time.
        if (job == null || job.IsFinal) return false;
        // Cancelling the token first stops a running download through its linked token.
        job.Cts.Cancel();
        // A queued job is finished here at once; the worker then skips it because it only picks
        // Queued jobs, and its unused permit is consumed without effect.
        if (job.State == HistoryJobState.Queued) Finish(job, HistoryJobState.Cancelled, "cancelled before it started");
        return true;
    }

    public int CancelAll(string accountId)
    {
        var n = 0;
        // Jobs returns a snapshot, so Finish and Trim may change the live list during this loop;
        // only jobs that Cancel accepted are counted.
        foreach (var j in Jobs(accountId).Where(j => !j.IsFinal)) if (Cancel(j.Id)) n++;
        return n;
    }

    /// <summary>Drops finished jobs from the list. Running and queued jobs are untouched.</summary>
    public void ClearFinished(string accountId)
    {
        if (!_jobs.TryGetValue(accountId, out var list)) return;
        // Only final jobs are removed; queued and running ones stay in the list.
        lock (list) list.RemoveAll(j => j.IsFinal);
        Raise();
    }

    /// <summary>Waits until every one of the given jobs is final. False on timeout.</summary>
    public async Task<bool> WaitAsync(IEnumerable<HistoryJob> jobs, TimeSpan timeout, CancellationToken ct = default)
    {
        var deadline = DateTime.UtcNow + timeout;
        var all = jobs.ToList();
        // Polls every 150 ms instead of awaiting a signal; a 1-second timeout checks about seven
        // times.
        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            if (all.All(j => j.IsFinal)) return true;
            // Cancellation of ct ends the wait without throwing; the result then reflects the job
            // states at that moment.
            try { await Task.Delay(150, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
        // A last check after the loop lets jobs that became final right at the deadline or on
        // cancellation still count as done.
        return all.All(j => j.IsFinal);
    }

    // -- export -------------------------------------------------------------------

    /// <summary>
    /// Writes the stored M1 bars of a symbol to CSV, streamed straight to disk so a
    /// multi-year export costs no memory. The file goes into a folder named after the account.
    /// </summary>
    public HistoryExport ExportBarsCsv(string accountId, string symbolKey, DateTime? fromUtc = null, DateTime? toUtc = null)
    {
        var rec = _tc.Account(accountId) ?? throw new InvalidOperationException("account not found");
        var itaid = TcAccountStore.Itaid(rec);
        // No range means everything from the Unix epoch to a year ahead.
        var from = fromUtc ?? DateTime.UnixEpoch;
        var to = toUtc ?? DateTime.UtcNow.AddYears(1);
        var sw = Stopwatch.StartNew();
        try
        {
            // Bars arrive as a sequence that the CSV writer enumerates; the Select below records
            // the first and last bar times as they pass through.
            var bars = _sink.StreamOhlcvBars(itaid, symbolKey, TCBarTimeframe.M1, from, to);
            var tf = TCBarTimeframe.M1.ToString();
            DateTime? first = null, last = null;
            (var path, var count) = Write(rec, symbolKey, TCBarTimeframe.M1, w => TCHistoryCsv.WriteOHLCV(w,
                bars.Select(b => { first ??= b.Time; last = b.Time; return b; }), Digits(accountId, symbolKey)),
                () => (first, last is { } l ? l.AddMinutes(1) : null));
            // By this point Write has already deleted the empty temp file, so no file is left
            // behind.
            if (count == 0) throw new InvalidOperationException($"no {TCBarTimeframe.M1} bars stored for {symbolKey} — download them first");
            var result = new HistoryExport(symbolKey, TCBarTimeframe.M1.ToString(), path, count, first, last, sw.Elapsed.TotalMilliseconds);
            TcLog(rec, TCLogLevel.INFO, "ExportCsv",
                $"history export: {symbolKey} {tf} · {count} bar(s) {first:yyyy-MM-dd HH:mm} → {last:yyyy-MM-dd HH:mm} UTC → {path} · {result.Ms:0} ms");
            return result;
        }
        catch (Exception ex)
        {
            // Expected refusals such as an empty range are logged as WARN; anything else is logged
            // as ERROR.
            TcLog(rec, ex is InvalidOperationException ? TCLogLevel.WARN : TCLogLevel.ERROR, "ExportCsv",
                $"history export failed: {symbolKey} {TCBarTimeframe.M1} · {ex.Message}");
            // Callers always receive InvalidOperationException; other exceptions are wrapped with
            // their message and kept as the inner exception.
            throw ex as InvalidOperationException ?? new InvalidOperationException(ex.Message, ex);
        }
    }

    /// <summary>
    /// Writes venue ticks (or, with <paramref name="venue"/>=false, ticks captured from the
    /// connector's own stream) of a symbol to CSV. With no range the whole table is written.
    /// </summary>
    public HistoryExport ExportTicksCsv(string accountId, string symbolKey, bool venue,
        DateTime? fromUtc = null, DateTime? toUtc = null)
    {
        var rec = _tc.Account(accountId) ?? throw new InvalidOperationException("account not found");
        var itaid = TcAccountStore.Itaid(rec);
        var from = fromUtc ?? DateTime.UnixEpoch;
        var to = toUtc ?? DateTime.UtcNow.AddYears(1);
        var sw = Stopwatch.StartNew();
        try
        {
            // Unlike the bar export, the count and time span are read from the store before any
            // file is opened, so an empty range fails without touching the disk.
            var (first, last, count) = venue
                ? _sink.VenueTickSpan(itaid, symbolKey, from, to)
                : _sink.TickSpan(itaid, symbolKey, from, to);
            if (count == 0)
                throw new InvalidOperationException(venue
                    ? $"no venue ticks stored for {symbolKey} — download them first"
                    : $"no captured ticks for {symbolKey} in this range");
            // A source marker keeps a venue and a captured export of the same symbol apart.
            var label = venue ? "TICKS" : "CAPTURED";
            // The CSV's count comes from the streamed rows, which the result reports; the first
            // and last times come from the earlier span query. Captured exports pass a label, so
            // the file name's "_TICKS_" marker becomes "_CAPTURED_".
            var (path, written) = Write(rec, symbolKey, null,
                w => TCHistoryCsv.WriteQuotes(w, venue
                    ? _sink.StreamVenueTicks(itaid, symbolKey, from, to)
                    : _sink.StreamTicks(itaid, symbolKey, from, to), Digits(accountId, symbolKey)),
                () => (first, last), venue ? null : "CAPTURED");
            var result = new HistoryExport(symbolKey, label, path, written, first, last, sw.Elapsed.TotalMilliseconds);
            TcLog(rec, TCLogLevel.INFO, "ExportCsv",
                $"tick export ({(venue ? "venue" : "captured")}): {symbolKey} · {written} tick(s) {first:yyyy-MM-dd HH:mm:ss} → {last:yyyy-MM-dd HH:mm:ss} UTC → {path} · {result.Ms:0} ms");
            return result;
        }
        catch (Exception ex)
        {
            TcLog(rec, ex is InvalidOperationException ? TCLogLevel.WARN : TCLogLevel.ERROR, "ExportCsv",
                $"tick export ({(venue ? "venue" : "captured")}) failed: {symbolKey} · {ex.Message}");
            throw ex as InvalidOperationException ?? new InvalidOperationException(ex.Message, ex);
        }
    }

    /// <summary>
    /// Streams <paramref name="body"/> into a temp file, then names it from the range it
    /// actually wrote. When nothing was written the temp file is deleted and the count is 0.
    /// </summary>
    private (string Path, int Count) Write(TCAccountRecord rec, string symbolKey, TCBarTimeframe? tf,
        Func<TextWriter, int> body, Func<(DateTime? First, DateTime? Last)> span, string? label = null)
    {
        // One folder per account display name, created if missing.
        var dir = Path.Combine(ExportRoot, SafeDir(rec.Name));
        Directory.CreateDirectory(dir);
        // The temp name is unique per call and sits in the target folder, so the final Move is a
        // rename within one directory.
        var tmp = Path.Combine(dir, $".export-{Guid.NewGuid():N}.tmp");
        try
        {
            int count;
            // UTF-8 without a byte-order mark, with a 64 KiB buffer. The using block closes the
            // file before span() runs and before the Move, so the content is flushed and the file
            // can be renamed.
            using (var sw = new StreamWriter(tmp, false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), 64 * 1024))
                count = body(sw);
            var (first, last) = span();
            // The name is built from the range actually written; with no range, the current time
            // fills in both ends.
            var name = TCHistoryCsv.FileName(symbolKey, tf, first ?? DateTime.UtcNow, last ?? DateTime.UtcNow);
            if (label != null) name = name.Replace("_TICKS_", "_" + label + "_", StringComparison.Ordinal);
            var path = Path.Combine(dir, name);
            // With nothing written, the returned path does not exist on disk and callers must
            // check the count.
            if (count == 0) { File.Delete(tmp); return (path, 0); }
            // An earlier export with the same name is replaced.
            File.Move(tmp, path, overwrite: true);
            return (path, count);
        }
        catch
        {
            // The temp file is removed on a best-effort basis, and the original exception is
            // rethrown unchanged.
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }

    /// <summary>Published decimal digits of a symbol, -1 when unknown — the exporter then trims rather than pads.</summary>
    private int Digits(string accountId, string symbolKey)
    {
        var row = _tc.SymbolBook(accountId).FirstOrDefault(r => r.SymbolKey == symbolKey);
        // A digit count of zero or less becomes -1.
        return row.Digits > 0 ? row.Digits : -1;
    }

    /// <summary>The account description as a directory name — no path separators, no reserved characters.</summary>
    private static string SafeDir(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        // The separators and ':' are listed explicitly because the invalid-character list depends
        // on the OS and may omit them. Example: "Main: EU/1" becomes "Main_ EU_1".
        var safe = new string(name.Select(c => bad.Contains(c) || c is '/' or '\\' or ':' ? '_' : c).ToArray()).Trim();
        // A name that is empty after trimming falls back to "account".
        return safe.Length == 0 ? "account" : safe;
    }

    private void TcLog(TCAccountRecord rec, TCLogLevel level, string function, string message)
    {
        // Log records go to the sink with origin MD and component "MarketHistory". Any failure is
        // swallowed, so logging never fails a download or an export.
        try
        {
            _sink.OnTcLog(new TCLogRecord(DateTime.UtcNow, TcAccountStore.Itaid(rec).ToString(CultureInfo.InvariantCulture),
                rec.AdapterType, TCLogOrigin.MD, level, "MarketHistory", function, message));
        }
        catch { }
    }

    // -- worker -------------------------------------------------------------------

    private async Task WorkerAsync(string accountId, SemaphoreSlim signal)
    {
        while (!_life.IsCancellationRequested)
        {
            // Waits for one permit. Disposal cancels the wait and ends the loop.
            try { await signal.WaitAsync(_life.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            HistoryJob? job;
            {
                var list = _jobs.GetOrAdd(accountId, _ => new List<HistoryJob>());
                // Chooses the oldest job still in Queued state by QueuedUtc, not by its position
                // in the list.
                lock (list) job = list.Where(j => j.State == HistoryJobState.Queued).OrderBy(j => j.QueuedUtc).FirstOrDefault();
            }
            // A permit left behind by a job cancelled while queued finds no work and is simply
            // consumed.
            if (job == null) continue;

            // Any exception from a run, including a cancellation thrown by the adapter, marks the
            // job Failed with its message, and the loop goes on to the next job.
            try { await RunAsync(job).ConfigureAwait(false); }
            catch (Exception ex) { Finish(job, HistoryJobState.Failed, ex.Message); }
        }
    }

    private async Task RunAsync(HistoryJob job)
    {
        var adapter = _tc.Adapter(job.AccountId);
        // Checked again at run time because the account may have disconnected while the job waited
        // in the queue.
        if (adapter == null) { Finish(job, HistoryJobState.Failed, "the account is not running"); return; }

        // State and start time are set before either kind of download runs, so both report
        // Running.
        job.State = HistoryJobState.Running;
        job.StartedUtc = DateTime.UtcNow;
        Raise();

        if (job.Kind == HistoryKind.Ticks) { await RunTicksAsync(job, adapter).ConfigureAwait(false); return; }

        // Each progress report writes percent and bar count onto the job and raises Changed.
        var progress = new InlineProgress(p => { job.Percent = p.Percent; job.Bars = p.BarsSoFar; Raise(); });
        // Stops on either a per-job Cancel or service disposal.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(job.Cts.Token, _life.Token);

        var result = await adapter.LoadOHLCVHistoryAsync(job.SymbolKey, job.Timeframe,
            job.FromUtc, job.ToUtc, progress, linked.Token).ConfigureAwait(false);

        // A cancelled load still returns whatever it had actually fetched — keep those bars.
        if (result.Error == "cancelled")
        {
            // Saves only the span the kept bars cover: first bar time up to the last bar time plus
            // the timeframe's numeric value in minutes. Bars at 10:00 to 10:41 give 10:00 to 10:42
            // for M1. The save result is not checked here.
            if (result.Bars.Length > 0) Save(job, result.Bars, result.Bars[0].Time, result.Bars[^1].Time.AddMinutes((int)job.Timeframe));
            Finish(job, HistoryJobState.Cancelled, $"cancelled · {result.Bars.Length} bar(s) kept");
            return;
        }
        // A failed load that is not a cancellation keeps no bars.
        if (!result.Complete)
        {
            Finish(job, HistoryJobState.Failed, result.Error ?? "the connector returned no result");
            return;
        }

        // A complete load is saved over the whole requested range; the count returned by the store
        // becomes the job's bar count.
        var (ok, stored, count) = Save(job, result.Bars, job.FromUtc, job.ToUtc);
        if (!ok) { Finish(job, HistoryJobState.Failed, $"could not store the bars: {stored}"); return; }

        job.Bars = count;
        job.Percent = 100;
        // Zero bars still counts as Done, with an explanatory note.
        Finish(job, HistoryJobState.Done, count == 0 ? "the venue has no bars in this range" : null);
    }

    /// <summary>
    /// Downloads venue ticks for a range of at most one day. Each batch is stored the
    /// moment it arrives, so a cancelled, failed or timed-out download still leaves every
    /// tick it fetched. The range's previous venue ticks are cleared first, so
    /// re-downloading a range replaces it.
    /// </summary>
    private async Task RunTicksAsync(HistoryJob job, ITCAdapter adapter)
    {
        var (cleared, clearError) = _sink.ClearVenueTicks(job.Itaid, job.SymbolKey, job.FromUtc, job.ToUtc);
        // If the clear fails, nothing is fetched at all.
        if (!cleared) { Finish(job, HistoryJobState.Failed, $"could not prepare the store: {clearError}"); return; }

        // The adapter type tags the stored ticks as their source; "venue" is used when the account
        // record is gone.
        var source = _tc.Account(job.AccountId)?.AdapterType ?? "venue";
        // Set by the first failed batch store. That failure also cancels the download, and any
        // batches still delivered are ignored.
        string? storeError = null;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(job.Cts.Token, _life.Token);
        // Tick counts are long; they are capped at int.MaxValue to fit the job's int counter.
        var progress = new InlineTickProgress(p => { job.Percent = p.Percent; job.Bars = (int)Math.Min(int.MaxValue, p.TicksSoFar); Raise(); });

        var result = await adapter.LoadTickHistoryAsync(job.SymbolKey, job.FromUtc, job.ToUtc,
            batch =>
            {
                if (storeError != null) return;
                try { _sink.AppendVenueTicks(job.Itaid, job.SymbolKey, job.Symbol, batch, source); }
                catch (Exception ex) { storeError = ex.Message; linked.Cancel(); }
            }, progress, linked.Token).ConfigureAwait(false);

        job.Bars = (int)Math.Min(int.MaxValue, result.TickCount);
        // Checked before the cancellation branch because a storage failure cancels the download
        // itself and would otherwise be reported as a user cancel.
        if (storeError != null) { Finish(job, HistoryJobState.Failed, $"could not store the ticks: {storeError}"); return; }
        if (result.Error == "cancelled")
        {
            Finish(job, HistoryJobState.Cancelled, $"cancelled · {result.TickCount} tick(s) kept");
            return;
        }
        if (!result.Complete)
        {
            // The note also reports any partial ticks kept and the time span they cover.
            Finish(job, HistoryJobState.Failed, (result.Error ?? "the connector returned no result")
                + (result.TickCount > 0 ? $" · {result.TickCount} tick(s) kept (partial, {result.FirstUtc:yyyy-MM-dd HH:mm} → {result.LastUtc:yyyy-MM-dd HH:mm} UTC)" : ""));
            return;
        }

        job.Percent = 100;
        Finish(job, HistoryJobState.Done, result.TickCount == 0 ? "the venue has no ticks in this range" : null);
    }

    private (bool Ok, string Error, int Count) Save(HistoryJob job, TCOHLCVPrice[] bars, DateTime from, DateTime to)
    {
        var adapterType = _tc.Account(job.AccountId)?.AdapterType ?? "venue";
        // The account's adapter type is stored as the bars' source, with "venue" when the record
        // is gone.
        return _sink.SaveOhlcvBars(job.Itaid, job.SymbolKey, job.Symbol, job.Timeframe, from, to, bars, adapterType);
    }

    private void Finish(HistoryJob job, HistoryJobState state, string? note)
    {
        job.State = state;
        job.FinishedUtc = DateTime.UtcNow;
        // A Done job with no note keeps any earlier Error; every other outcome overwrites Error
        // with the note, even when the note is null.
        if (state != HistoryJobState.Done || note != null) job.Error = note;

        var acct = _tc.Account(job.AccountId)?.Name ?? job.AccountId;
        var unit = job.Kind == HistoryKind.Ticks ? "tick(s)" : "bar(s)";
        // Duration prints as 0 when DurationMs is null.
        var msg = $"{acct}: {job.Symbol} {job.What} {state.ToString().ToLowerInvariant()} · {job.Bars} {unit} · {job.DurationMs ?? 0:0} ms"
                  + (note == null ? "" : " · " + note);
        if (state == HistoryJobState.Failed) AppLog.Warn("history", msg); else AppLog.Info("history", msg);

        // The account may have been removed; the store log is then skipped while the app log above
        // is still written.
        var rec = _tc.Account(job.AccountId);
        if (rec != null)
            TcLog(rec, state == HistoryJobState.Failed ? TCLogLevel.WARN : TCLogLevel.INFO, "Store",
                $"history download {state.ToString().ToLowerInvariant()}: {job.Who} {job.What} · "
                + (state == HistoryJobState.Done
                    ? $"{job.Bars} {unit} stored in {(job.Kind == HistoryKind.Ticks ? "venue_ticks" : "ohlcv_bars")}"
                    : $"{job.Bars} {unit}")
                + $" · {job.DurationMs ?? 0:0} ms · job {job.Id}" + (note == null ? "" : " · " + note));

        // Trimming on every finish keeps each account's list bounded.
        Trim(job.AccountId);
        Raise();
    }

    private void Trim(string accountId)
    {
        if (!_jobs.TryGetValue(accountId, out var list)) return;
        lock (list)
        {
            // Keeps the 200 most recently finished jobs; with 205 finished, the five oldest are
            // dropped. Queued and running jobs are never counted or removed.
            var old = list.Where(j => j.IsFinal).OrderByDescending(j => j.FinishedUtc).Skip(KeepFinishedPerAccount).ToList();
            foreach (var j in old) list.Remove(j);
        }
    }

    private void Raise()
    {
        // Handler exceptions are swallowed, so a failing subscriber cannot break a worker or the
        // caller that changed a job.
        try { Changed?.Invoke(); } catch { }
    }

    public void Dispose()
    {
        // Cancelling the lifetime token ends worker waits and every linked download token. Each
        // job's own token is then cancelled as well; the workers are not awaited.
        _life.Cancel();
        foreach (var list in _jobs.Values) lock (list) foreach (var j in list) j.Cts.Cancel();
    }

    /// <summary>Adapts an inline progress lambda to <see cref="IProgress{T}"/>.</summary>
    private sealed class InlineProgress : IProgress<TCOHLCVHistoryProgress>
    {
        private readonly Action<TCOHLCVHistoryProgress> _report;
        public InlineProgress(Action<TCOHLCVHistoryProgress> report) => _report = report;
        /// <summary>
        /// Unlike Progress&lt;T&gt;, this calls the lambda directly on the reporting thread, with
        /// no synchronization context involved.
        /// </summary>
        public void Report(TCOHLCVHistoryProgress value) => _report(value);
    }

    /// <summary>Adapts an inline progress lambda to <see cref="IProgress{T}"/> for tick downloads.</summary>
    private sealed class InlineTickProgress : IProgress<TCTickHistoryProgress>
    {
        private readonly Action<TCTickHistoryProgress> _report;
        public InlineTickProgress(Action<TCTickHistoryProgress> report) => _report = report;
        /// <summary>
        /// Same direct call as InlineProgress, for tick progress reports.
        /// </summary>
        public void Report(TCTickHistoryProgress value) => _report(value);
    }
}
