/*
 * Counts processed items, errors and warnings as running totals, and also per-second,
 * per-five-second and per-minute rates. Add, IncrementError and IncrementWarning put each event
 * into the total and into three pending buckets. Each UpdatePer* method moves its pending bucket
 * into the published rate, resets the bucket to zero and records how long that window lasted.
 * Nothing here runs on a timer, so the rates only change when a caller invokes the UpdatePer*
 * methods on its own schedule. Counters go through Interlocked, but the _start* fields are written
 * as plain fields.
 */
using System.Diagnostics;

namespace MELRORO;
public class TCCounter
{
    /// <summary>
    /// Running totals since construction. The UpdatePer* methods never reset them; only the public
    /// setters do.
    /// </summary>
    private long _processed;
    private long _errors;
    private long _warnings;

    // Temporary accumulation
    private long tempProcessedPerSecond;
    /// <summary>
    /// Filled by Add and the Increment methods, and emptied by UpdatePerSecond.
    /// </summary>
    private long tempErrorsPerSecond;
    private long tempWarningsPerSecond;

    // Rate values
    private long _processedPerSecond;
    private long _errorsPerSecond;
    private long _warningsPerSecond;

    // Temporary accumulation (5s)
    private long tempProcessedPer5Seconds;
    private long tempErrorsPer5Seconds;
    private long tempWarningsPer5Seconds;

    // Rate values (5s)
    private long _processedPer5Seconds;
    private long _errorsPer5Seconds;
    private long _warningsPer5Seconds;

    // Temporary accumulation (minute)
    private long tempProcessedPerMinute;
    private long tempErrorsPerMinute;
    private long tempWarningsPerMinute;

    // Rate values (minute)
    private long _processedPerMinute;
    private long _errorsPerMinute;
    private long _warningsPerMinute;


    public string Name { get; }
    public string Icon { get; }

    public long Processed
    {
        get => Interlocked.Read(ref _processed);
        set => Interlocked.Exchange(ref _processed, value);
    }

    public long Errors
    {
        get => Interlocked.Read(ref _errors);
        set => Interlocked.Exchange(ref _errors, value);
    }

    public long Warnings
    {
        get => Interlocked.Read(ref _warnings);
        set => Interlocked.Exchange(ref _warnings, value);
    }

    public long ProcessedPerSecond => Interlocked.Read(ref _processedPerSecond);
    public long ErrorsPerSecond => Interlocked.Read(ref _errorsPerSecond);
    public long WarningsPerSecond => Interlocked.Read(ref _warningsPerSecond);

    public long ProcessedPer5Seconds => Interlocked.Read(ref _processedPer5Seconds);
    public long ErrorsPer5Seconds => Interlocked.Read(ref _errorsPer5Seconds);
    public long WarningsPer5Seconds => Interlocked.Read(ref _warningsPer5Seconds);

    public long ProcessedPerMinute => Interlocked.Read(ref _processedPerMinute);
    public long ErrorsPerMinute => Interlocked.Read(ref _errorsPerMinute);
    public long WarningsPerMinute => Interlocked.Read(ref _warningsPerMinute);
    public string LastError { get; set; } = "";
    public string LastWarning { get; set; } = "";

    public DateTime TimestampLastUpdate { get; set; } = DateTime.MinValue;
    public DateTime TimestampLastError { get; set; } = DateTime.MinValue;
    public DateTime TimestampLastWarning { get; set; } = DateTime.MinValue;

    /// <summary>
    /// Set by its field initializer before the constructor body runs. The constructor then copies
    /// this value into the 5-second and minute starts, so all three windows begin at the same
    /// instant.
    /// </summary>
    private long _startSecond = Stopwatch.GetTimestamp();
    private long _start5Seconds;
    private long _startMinute;

    // last window lengths (in ticks): second / 5s / minute
    private long _lenSecond;
    private long _len5Seconds;
    private long _lenMinute;

    /// <summary>
    /// GetElapsedTime(0, len) turns a stored Stopwatch tick difference into a TimeSpan. The result
    /// is TimeSpan.Zero until the matching UpdatePer* call has run once.
    /// </summary>
    public TimeSpan LastSecondWindow => Stopwatch.GetElapsedTime(0, Interlocked.Read(ref _lenSecond));
    public TimeSpan Last5SecondsWindow => Stopwatch.GetElapsedTime(0, Interlocked.Read(ref _len5Seconds));
    public TimeSpan LastMinuteWindow => Stopwatch.GetElapsedTime(0, Interlocked.Read(ref _lenMinute));
    /// <summary>
    /// Reads the lifetime totals, so a single error or warning keeps this false until Errors and
    /// Warnings are set back to 0.
    /// </summary>
    public bool IsHealthy => Errors + Warnings == 0;
    public bool HasErrors => Errors > 0;
    public bool HasWarnings => Warnings > 0;
    /// <summary>
    /// Depends on the last published per-second value, not the pending bucket. After Add(5), this
    /// stays false until UpdatePerSecond runs, and it turns false again after a window with no
    /// adds.
    /// </summary>
    public bool IsRunning => ProcessedPerSecond > 0;
    public bool IsStarted => Processed > 0;

    public TCCounter(string name = "<Counter>", string icon = "timer")
    {
        Name = name;
        Icon = icon;
        _start5Seconds = _startSecond;
        _startMinute = _startSecond;
    }

    // Add count into temp bucket
    public void Add(long count)
    {
        // A zero count returns before TimestampLastUpdate is touched. A negative count throws
        // before any counter changes.
        if (count == 0)
            return;

        if (count < 0)
            throw new ArgumentOutOfRangeException(nameof(count));

        // Each count lands in the total and in all three buckets. So Add(3) appears once in each
        // of the three rates when that rate is next published.
        Interlocked.Add(ref _processed, count);
        Interlocked.Add(ref tempProcessedPerSecond, count);
        Interlocked.Add(ref tempProcessedPer5Seconds, count);
        Interlocked.Add(ref tempProcessedPerMinute, count);

        TimestampLastUpdate = DateTime.UtcNow;
    }

    public void Increment()
    {
        Add(1);
    }
    /// <summary>
    /// Changes the error counters but not Processed, yet it still refreshes TimestampLastUpdate.
    /// LastError and the timestamps are plain property writes.
    /// </summary>
    public void IncrementError(string error)
    {
        TimestampLastUpdate = DateTime.UtcNow;
        Interlocked.Increment(ref _errors);
        Interlocked.Increment(ref tempErrorsPerSecond);
        Interlocked.Increment(ref tempErrorsPer5Seconds);
        Interlocked.Increment(ref tempErrorsPerMinute);
        LastError = error;
        TimestampLastError = DateTime.UtcNow;
    }
    public void IncrementWarning(string warning)
    {
        TimestampLastUpdate = DateTime.UtcNow;
        Interlocked.Increment(ref _warnings);
        Interlocked.Increment(ref tempWarningsPerSecond);
        Interlocked.Increment(ref tempWarningsPer5Seconds);
        Interlocked.Increment(ref tempWarningsPerMinute);
        LastWarning = warning;
        TimestampLastWarning = DateTime.UtcNow;
    }

    /// <summary>
    /// These overloads read the current Stopwatch timestamp. The internal overloads accept any
    /// timestamp, which lets a caller supply the time.
    /// </summary>
    public void UpdatePerSecond() => UpdatePerSecond(Stopwatch.GetTimestamp());
    public void UpdatePer5Seconds() => UpdatePer5Seconds(Stopwatch.GetTimestamp());
    public void UpdatePerMinute() => UpdatePerMinute(Stopwatch.GetTimestamp());

    internal void UpdatePerSecond(long nowTimestamp)
    {
        // The inner Exchange reads the bucket and sets it to 0 in one atomic step. An Add running
        // at the same moment is therefore counted in this window or the next, and is never
        // dropped. The rate is the raw count for the window, not divided by its length: 42 adds
        // over a 1.2-second window publish 42.
        Interlocked.Exchange(ref _processedPerSecond, Interlocked.Exchange(ref tempProcessedPerSecond, 0));
        Interlocked.Exchange(ref _errorsPerSecond, Interlocked.Exchange(ref tempErrorsPerSecond, 0));
        Interlocked.Exchange(ref _warningsPerSecond, Interlocked.Exchange(ref tempWarningsPerSecond, 0));
        // The window length is the time since the previous call. With a start of 1000 and a call
        // at 1250, _lenSecond becomes 250 ticks and the next window starts at 1250.
        Interlocked.Exchange(ref _lenSecond, nowTimestamp - _startSecond);
        _startSecond = nowTimestamp;
    }

    /// <summary>
    /// Same swap as the per-second update, but with its own start field. Each window length is
    /// measured from this method's previous call only.
    /// </summary>
    internal void UpdatePer5Seconds(long nowTimestamp)
    {
        Interlocked.Exchange(ref _processedPer5Seconds, Interlocked.Exchange(ref tempProcessedPer5Seconds, 0));
        Interlocked.Exchange(ref _errorsPer5Seconds, Interlocked.Exchange(ref tempErrorsPer5Seconds, 0));
        Interlocked.Exchange(ref _warningsPer5Seconds, Interlocked.Exchange(ref tempWarningsPer5Seconds, 0));
        Interlocked.Exchange(ref _len5Seconds, nowTimestamp - _start5Seconds);
        _start5Seconds = nowTimestamp;
    }

    /// <summary>
    /// Same swap and window-length logic as the per-second update, applied to the minute buckets
    /// and _startMinute.
    /// </summary>
    internal void UpdatePerMinute(long nowTimestamp)
    {
        Interlocked.Exchange(ref _processedPerMinute, Interlocked.Exchange(ref tempProcessedPerMinute, 0));
        Interlocked.Exchange(ref _errorsPerMinute, Interlocked.Exchange(ref tempErrorsPerMinute, 0));
        Interlocked.Exchange(ref _warningsPerMinute, Interlocked.Exchange(ref tempWarningsPerMinute, 0));
        Interlocked.Exchange(ref _lenMinute, nowTimestamp - _startMinute);
        _startMinute = nowTimestamp;
    }


    /// <summary>
    /// Shows counts added since the last publish that no rate reports yet.
    /// </summary>
    internal long PendingProcessedPerSecond => Interlocked.Read(ref tempProcessedPerSecond);
    internal long PendingProcessedPer5Seconds => Interlocked.Read(ref tempProcessedPer5Seconds);
    internal long PendingProcessedPerMinute => Interlocked.Read(ref tempProcessedPerMinute);

}
