using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MELRORO
{
    /// <summary>
    /// OHLCV history for an adapter that exposes it. The adapter supplies either a day of 1-minute bars at a
    /// time through <see cref="LoadOHLCV" /> or a whole range through <see cref="LoadOHLCVRange" />, and the
    /// bars are aggregated to the requested bar timeframe.
    /// </summary>
    public abstract class TCOHLCVBase : TCQuoteBase
    {
        public bool EnabledOHLCVBase { get; set; } = false;

        /// <summary>
        /// Raised with each day's result. The flag is <see langword="true" /> when the day was loaded and
        /// <see langword="false" /> when it was refused or the load failed.
        /// </summary>
        public Action<TCOHLCV, bool>? OnOHLCV { get; set; }
        /// <summary>
        /// Raised with each history result. The flag is <see langword="true" /> when the history was loaded and
        /// <see langword="false" /> when the request was refused, cancelled or failed.
        /// </summary>
        public Action<TCOHLCVHistory, bool>? OnOHLCVHistory { get; set; }

        /// <summary> Successful OHLCV loads since the counters were last cleared. </summary>
        public long ProcessedOHLCVCount { get; protected set; }
        /// <summary> How long the last successful OHLCV load took, in milliseconds. </summary>
        public double OHLCVProcessingTimeMs { get; protected set; }
        /// <summary> Failed OHLCV loads since the counters were last cleared. </summary>
        public long DeadMessageOHLCVCount { get; protected set; }
        private Dictionary<string, long> _deadMessageOHLCVs { get; } = new();
        /// <summary> Failed OHLCV loads per symbol key, since the counters were last cleared. </summary>
        public IReadOnlyDictionary<string, long> DeadMessageOHLCVs => _deadMessageOHLCVs;

        /// <summary>
        /// <see langword="true" /> when OHLCV is enabled and the adapter overrides <see cref="LoadOHLCV" /> or
        /// <see cref="LoadOHLCVRange" />. Requests are refused otherwise.
        /// </summary>
        public bool SupportsOHLCV => EnabledOHLCVBase && (Overrides("LoadOHLCV", typeof(TCOHLCVBase)) || Overrides("LoadOHLCVRange", typeof(TCOHLCVBase)));

        /// <summary>
        /// The bars of one UTC day. A refused or failed day comes back with no bars and is reported to
        /// <see cref="OnOHLCV" /> with <see langword="false" />.
        /// </summary>
        public TCOHLCV GetOHLCV(string symbolKey, DateTime day)
        {
            if (!SupportsOHLCV)
            {
                LogWarn($"OHLCV {symbolKey} {day:yyyy-MM-dd} refused: not supported by {GetType().Name}", TCLogOrigin.MD);
                // The day is stripped to its date here, whereas the failure path below keeps the
                // time passed in.
                TCOHLCV refused = new(symbolKey, "", day.Date, []);
                OnOHLCV?.Invoke(refused, false);
                return refused;
            }
            try
            {
                DateTime startedUtc = DateTime.UtcNow;
                // LoadOHLCV is preferred when overridden; otherwise the day is cut from
                // LoadOHLCVRange, since the base LoadOHLCV sets the connection FATAL and throws.
                TCOHLCV ohlcv = Overrides("LoadOHLCV", typeof(TCOHLCVBase)) ? LoadOHLCV(symbolKey, day) : DayFromRange(symbolKey, day);
                DateTime endedUtc = DateTime.UtcNow;
                OHLCVProcessingTimeMs = (endedUtc - startedUtc).TotalMilliseconds;
                ProcessedOHLCVCount++;
                LogInfo($"OHLCV {symbolKey} {day:yyyy-MM-dd} UTC: {ohlcv.Prices.Length} 1-minute bar(s) · {OHLCVProcessingTimeMs:0} ms", TCLogOrigin.MD);

                OnOHLCV?.Invoke(ohlcv, true);
                return ohlcv;
            }
            catch (Exception ex)
            {
                string err = $"OHLCV {symbolKey} {day:yyyy-MM-dd} failed: {ex.Message}";
                LogWarn(err, TCLogOrigin.MD);
                CountDead(symbolKey);
                TCOHLCV empty = new(symbolKey, "", day, []);
                OnOHLCV?.Invoke(empty, false);
                return empty;
            }
        }

        /// <summary>
        /// One UTC day of 1-minute bars. An adapter that loads days overrides this; the base marks the
        /// connection as failed and throws.
        /// </summary>
        public virtual TCOHLCV LoadOHLCV(string symbolKey, DateTime day)
        {
            string msg = $"{GetType().Name}.LoadOHLCV(symbolKey,day) method not implemented!";
            LogFatal(msg, TCLogOrigin.SYS);
            SetStatus(TCConnectionStatus.FATAL);
            throw new NotImplementedException(msg);
        }

        private readonly SemaphoreSlim _historyGate = new(1, 1);
        /// <summary>
        /// The bars of <paramref name="symbolKey" /> with <see cref="TCOHLCVPrice.Time" /> in
        /// [<paramref name="fromUtc" />, <paramref name="toUtc" />), aggregated to
        /// <paramref name="timeframe" />. Each loaded chunk is reported to <paramref name="progress" />.
        /// A refused, cancelled or failed request comes back unsuccessful, with the bars loaded so far when
        /// there are any. One request runs at a time per connection; the others wait.
        /// </summary>
        /// <param name="timeframe">The bar size of the returned bars; they are aggregated from 1-minute bars.</param>
        /// <param name="toUtc">Exclusive, and never later than now.</param>
        public async Task<TCOHLCVHistory> LoadOHLCVHistoryAsync(
            string symbolKey, TCBarTimeframe timeframe, DateTime fromUtc, DateTime toUtc,
            IProgress<TCOHLCVHistoryProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            string name = Symbols.TryGetValue(symbolKey ?? "", out var info) ? info.Name ?? "" : "";
            string who = !string.IsNullOrEmpty(name) && name != symbolKey ? $"{symbolKey} ({name})" : symbolKey!;
            DateTime from = AsUtc(fromUtc);
            DateTime to = AsUtc(toUtc);
            DateTime nowUtc = DateTime.UtcNow;
            if (to > nowUtc)
                to = nowUtc; // the range cannot reach past now
            TCOHLCVHistory Refuse(string why, TCOHLCVPrice[]? bars = null, double ms = 0)
            {
                // A cancellation and a refusal carrying partial bars are logged by the caller, so
                // only a bare refusal warns here.
                if (why != "cancelled" && bars is null)
                    LogWarn($"OHLCV history refused: {who} {timeframe} {from:yyyy-MM-dd HH:mm} → {to:yyyy-MM-dd HH:mm} UTC · {why}", TCLogOrigin.MD);
                TCOHLCVHistory refusal = new(symbolKey ?? "", name, timeframe, from, to, bars ?? [], false, why, ms);
                OnOHLCVHistory?.Invoke(refusal, false);
                return refusal;
            }

            if (!SupportsOHLCV)
                return Refuse($"OHLCV history is not supported by {GetType().Name}");
            if (string.IsNullOrWhiteSpace(symbolKey))
                return Refuse("symbolKey is required");
            if (!Enum.IsDefined(timeframe))
                return Refuse($"unknown timeframe {timeframe}");
            if (from >= to)
                return Refuse($"empty range: from {from:O} is not before to {to:O}");

            // One history request at a time on this connection
            if (_historyGate.CurrentCount == 0)
                LogDebug($"OHLCV history {who} {timeframe} waits for the request already running", TCLogOrigin.MD);
            // Waiting with the token lets a queued request be cancelled before it holds the gate,
            // and then the finally below never releases a gate it never took.
            try { await _historyGate.WaitAsync(cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                LogInfo($"OHLCV history cancelled before it started: {who} {timeframe}", TCLogOrigin.MD);
                return Refuse("cancelled");
            }
            DateTime startedUtc = DateTime.UtcNow;
            List<TCOHLCVPrice> collected = [];
            try
            {
                TimeSpan offset = VenueTimeOffset;
                LogInfo($"OHLCV history request: {who} {timeframe} {from:yyyy-MM-dd HH:mm} → {to:yyyy-MM-dd HH:mm} UTC " +
                        $"({(to - from).TotalDays:0.#} d) · venue clock UTC{(offset >= TimeSpan.Zero ? '+' : '-')}{offset.Duration():hh\\:mm}", TCLogOrigin.MD);
                double total = (to - from).TotalSeconds, covered = 0;
                int lastCount = 0;
                void chunkReported(DateTime cFrom, DateTime cTo, int barsSoFar)
                {
                    // Negative chunk spans add nothing, and the percentage is clamped, so
                    // overlapping or repeated chunks cannot push progress above 100.
                    covered += Math.Max(0, (cTo - cFrom).TotalSeconds);
                    // Example: a 3-day range with one full day reported gives 86400 / 259200 × 100
                    // = 33%.
                    double percent = total <= 0 ? 100 : Math.Clamp(covered / total * 100, 0, 100);
                    LogInfo($"OHLCV history chunk {who} {cFrom:yyyy-MM-dd HH:mm} → {cTo:yyyy-MM-dd HH:mm} UTC: " +
                            $"+{barsSoFar - lastCount} 1-minute bar(s) · {barsSoFar} so far · {percent:0}%", TCLogOrigin.MD);
                    lastCount = barsSoFar;
                    progress?.Report(new TCOHLCVHistoryProgress(symbolKey!, cFrom, cTo, barsSoFar, percent));
                }
                // LoadOHLCVRange is a synchronous iterator, so it runs on the thread pool;
                // enumerating it inside the lambda is what actually does the loading.
                await Task.Run(() =>
                {
                    foreach (TCOHLCVPrice bar in LoadOHLCVRange(symbolKey!, from, to, chunkReported, cancellationToken))
                        collected.Add(bar);
                }, cancellationToken).ConfigureAwait(false);
                // The range is filtered again because LoadOHLCVRange may return bars outside
                // [from, to); the base version loads whole UTC days, so a range starting at 10:30
                // yields bars from 00:00 that must be dropped.
                TCOHLCVPrice[] bars = Aggregate(collected.Where(b => b.Time >= from && b.Time < to), timeframe);
                double ms = (DateTime.UtcNow - startedUtc).TotalMilliseconds;
                OHLCVProcessingTimeMs = ms;
                ProcessedOHLCVCount++;
                if (bars.Length == 0)
                    LogWarn($"OHLCV history loaded: {who} {timeframe} · the venue returned no bars for {from:yyyy-MM-dd HH:mm} → {to:yyyy-MM-dd HH:mm} UTC · {ms:0} ms", TCLogOrigin.MD);
                else
                    LogInfo($"OHLCV history loaded: {who} {timeframe} · {bars.Length} bar(s) {bars[0].Time:yyyy-MM-dd HH:mm} → {bars[^1].Time:yyyy-MM-dd HH:mm} UTC from {collected.Count} " +
                            $"1-minute bar(s) · {ms:0} ms", TCLogOrigin.MD);
                TCOHLCVHistory history = new(symbolKey!, name, timeframe, from, to, bars, true, null, ms);
                OnOHLCVHistory?.Invoke(history, true);
                return history;
            }
            catch (OperationCanceledException)
            {
                LogInfo($"OHLCV history cancelled: {who} {timeframe} after {collected.Count} 1-minute bar(s) · {(DateTime.UtcNow - startedUtc).TotalMilliseconds:0} ms", TCLogOrigin.MD);
                return Refuse("cancelled", Aggregate(collected.Where(b => b.Time >= from && b.Time < to), timeframe), (DateTime.UtcNow - startedUtc).TotalMilliseconds);
            }
            catch (Exception ex)
            {
                LogWarn($"OHLCV history failed: {who} {timeframe} after {collected.Count} 1-minute bar(s) · {ex.Message}", TCLogOrigin.MD);
                CountDead(symbolKey);
                // Unlike the cancelled path, these partial bars are not cut to [from, to), so they
                // may include minutes before from or after to from the first and last day.
                return Refuse(ex.Message, Aggregate(collected, timeframe), (DateTime.UtcNow - startedUtc).TotalMilliseconds);
            }
            finally { _historyGate.Release(); }
        }

        /// <summary>
        /// The 1-minute bars of [<paramref name="fromUtc" />, <paramref name="toUtc" />). The base loads
        /// them one UTC day at a time through <see cref="LoadOHLCV" />, checks for cancellation before each
        /// day and reports each day to <paramref name="chunkLoaded" /> with the bars counted so far.
        /// </summary>
        protected virtual IEnumerable<TCOHLCVPrice> LoadOHLCVRange(string symbolKey, DateTime fromUtc, DateTime toUtc,
            Action<DateTime, DateTime, int> chunkLoaded, CancellationToken cancellationToken)
        {
            int count = 0;
            // Starting at fromUtc.Date covers a partial first day; the loop stops at the first
            // midnight not before toUtc.
            for (DateTime day = fromUtc.Date; day < toUtc; day = day.AddDays(1))
            {
                cancellationToken.ThrowIfCancellationRequested();
                TCOHLCV dayOHLCV = LoadOHLCV(symbolKey, DateTime.SpecifyKind(day, DateTimeKind.Utc));
                foreach (TCOHLCVPrice bar in dayOHLCV.Prices)
                {
                    count++;
                    yield return bar;
                }
                // The last chunk ends at toUtc, and the first starts at fromUtc, so the chunk
                // spans sum to the requested range for progress.
                DateTime cTo = day.AddDays(1) < toUtc ? day.AddDays(1) : toUtc;
                chunkLoaded(day < fromUtc ? fromUtc : day, cTo, count);
            }
        }

        /// <summary>
        /// One UTC day taken from <see cref="LoadOHLCVRange" />, for an adapter that only loads ranges.
        /// </summary>
        private TCOHLCV DayFromRange(string symbolKey, DateTime day)
        {
            DateTime dayUtc = DateTime.SpecifyKind(day.Date, DateTimeKind.Utc);
            string name = Symbols.TryGetValue(symbolKey, out var info) ? info.Name ?? "" : "";
            // Progress is discarded and the load cannot be cancelled, as a single day has no
            // caller to report to.
            TCOHLCVPrice[] bars = LoadOHLCVRange(symbolKey, dayUtc, dayUtc.AddDays(1), (_, _, _) => { }, CancellationToken.None)
                .Where(b => b.Time >= dayUtc && b.Time < dayUtc.AddDays(1)).OrderBy(b => b.Time).ToArray();
            return new TCOHLCV(symbolKey, name, dayUtc, bars);
        }

        /// <summary>
        /// Aggregates 1-minute bars, <paramref name="oneMinuteBars" />, into bars of
        /// <paramref name="timeframe" />. Times are taken as UTC, the last bar of each minute wins, and each
        /// target bar starts at its timeframe boundary.
        /// </summary>
        /// <param name="timeframe"><see cref="TCBarTimeframe.M1" /> returns the 1-minute bars.</param>
        public static TCOHLCVPrice[] Aggregate(IEnumerable<TCOHLCVPrice> oneMinuteBars, TCBarTimeframe timeframe)
        {
            // Normalises, deduplicates, sorts: the target bars are formed in chronological order
            SortedDictionary<DateTime, TCOHLCVPrice> minutes = [];
            foreach (TCOHLCVPrice bar in oneMinuteBars)
            {
                DateTime time = AsUtc(bar.Time);
                // Each bar is keyed by its minute start, so a later bar in the same minute
                // replaces the earlier one while keeping its own exact time.
                minutes[new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc)] = bar with { Time = time };
            }
            if (timeframe == TCBarTimeframe.M1)
                return [.. minutes.Select(kv => kv.Value with { Time = kv.Key })];

            // The enum value is read as the bar size in minutes.
            long frameTicks = TimeSpan.FromMinutes((int)timeframe).Ticks;
            List<TCOHLCVPrice> result = [];
            TCOHLCVPrice? current = null;

            foreach (var (start, bar) in minutes)
            {
                // Example: with 5-minute bars, a minute starting 10:07 falls in the bar starting
                // at 10:05.
                long candle = start.Ticks - start.Ticks % frameTicks;
                // Minutes are sorted, so a bar is finished as soon as a minute falls in a later
                // bar; gaps simply leave no bar.
                if (current is { } open && open.Time.Ticks == candle)
                {
                    current = open with
                    {
                        High = Math.Max(open.High, bar.High),
                        Low = Math.Min(open.Low, bar.Low),
                        Close = bar.Close,
                        Volume = open.Volume + bar.Volume
                    };
                    continue;
                }
                if (current is { } finished)
                    result.Add(finished);
                // A new bar takes its Open from its first minute and its time from the frame
                // boundary.
                current = bar with { Time = new DateTime(candle, DateTimeKind.Utc) };
            }
            if (current is { } open1)
                result.Add(open1);
            return [.. result];
        }

        /// <summary>
        /// Unspecified times are taken as already UTC and only relabelled, not shifted.
        /// </summary>
        private static DateTime AsUtc(DateTime t) => t.Kind switch
        {
            DateTimeKind.Utc => t,
            DateTimeKind.Local => t.ToUniversalTime(),
            _ => DateTime.SpecifyKind(t, DateTimeKind.Utc)
        };

        private void CountDead(string symbolKey)
        {
            DeadMessageOHLCVCount++;
            // The per-symbol dictionary is locked here, while the total counter is not.
            lock (_deadMessageOHLCVs)
                _deadMessageOHLCVs[symbolKey] = _deadMessageOHLCVs.GetValueOrDefault(symbolKey) + 1;
        }
        public void ClearDeadMessageOHLCVs()
        {
            _deadMessageOHLCVs.Clear();
        }
        public void ClearDeadMessageOHLCVs(string symbolKey)
        {
            if (_deadMessageOHLCVs.ContainsKey(symbolKey))
                _deadMessageOHLCVs.Remove(symbolKey);
        }
        public void ClearOHLCVCounters()
        {
            ProcessedOHLCVCount = DeadMessageOHLCVCount = 0;
            ClearDeadMessageOHLCVs();
        }

        protected TCOHLCVBase(TCOHLCVBaseSettings settings) : base(settings)
        {
            // The settings are kept in a typed property of their own in addition to passing them
            // to the base.
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }
        public TCOHLCVBaseSettings Settings { get; }
    }
}
