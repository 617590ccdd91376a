/*
 * Five severity methods each check their enabled flag in the settings, bump that level's counter
 * and pass through Log, which builds a record in AddToCache and then hands it to OnLog. AddToCache
 * stamps the record with the UTC time, the account id, the runtime type name and the source caller
 * found by walking the stack. It stores the record in a size-limited list guarded by a lock on
 * that list. GetCachedLogs returns sorted copies, and the Clear methods reset the counters or the
 * list.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace MELRORO;

public abstract class TCLoggerBaseSettings
{
    public bool LogDebugEnabled { get; set; } = true;
    public bool LogInfoEnabled { get; set; } = true;
    public bool LogWarnEnabled { get; set; } = true;
    public bool LogErrorEnabled { get; set; } = true;
    public bool LogFatalEnabled { get; set; } = true;
    /// <summary>
    /// Upper bound on cached records; each add removes at most one, the oldest, so with 100 the
    /// 101st record evicts the first.
    /// </summary>
    public int LogCachedEntries { get; set; } = 100;
    public string ID { get; set; } = "";
}

public record struct TCLogRecord(
    DateTime Ts,
    string AdapterID,
    string AdapterType,
    TCLogOrigin Origin,
    TCLogLevel Level,
    string BaseFeature,
    string Function,
    string Message);

public abstract class TCLoggerBase(TCLoggerBaseSettings settings)
{
    /// <summary>
    /// A null settings object fails construction at once.
    /// </summary>
    public TCLoggerBaseSettings Settings { get; } = settings ?? throw new ArgumentNullException(nameof(settings));

    /// <summary>True when the runtime type has an instance method of the given name that is
    /// declared by a type other than <paramref name="declaringBase"/>.</summary>
    internal bool Overrides(string method, Type declaringBase) =>
        GetType().GetMethods(System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
            .Where(m => m.Name == method).Any(m => m.DeclaringType != declaringBase);

    /// <summary>Account number written into every log record as its adapter id.</summary>
    public int InternalTradingAccountId { get; set; }

    /// <summary>
    /// Called synchronously on the logging thread after the record is already cached, outside the
    /// cache lock.
    /// </summary>
    public Action<TCLogRecord>? OnLog { get; set; }
    public long LogCounterDebug { get; private set; }
    public long LogCounterInfo { get; private set; }
    public long LogCounterWarn { get; private set; }
    public long LogCounterError { get; private set; }
    public long LogCounterFatal { get; private set; }

    private readonly List<TCLogRecord> _logCache = [];

    private void Log(
        TCLogLevel level,
        string message,
        TCLogOrigin origin = TCLogOrigin.SYS)
    {
        // Caching comes first, so a handler that reads GetCachedLogs already sees this record.
        var rec = AddToCache(level, message, origin);
        OnLog?.Invoke(rec);
    }

    public void LogDebug(
        string message,
        TCLogOrigin origin = TCLogOrigin.SYS)
    {
        // A disabled level leaves the counter, the cache and OnLog untouched; the same gate
        // repeats for every level below.
        if (!Settings.LogDebugEnabled)
            return;

        LogCounterDebug++;
        Log(TCLogLevel.DEBUG, message, origin);
    }

    public void LogInfo(
        string message,
        TCLogOrigin origin = TCLogOrigin.SYS)
    {
        if (!Settings.LogInfoEnabled)
            return;

        LogCounterInfo++;
        Log(TCLogLevel.INFO, message, origin);
    }

    public void LogWarn(
        string message,
        TCLogOrigin origin = TCLogOrigin.SYS)
    {
        if (!Settings.LogWarnEnabled)
            return;

        LogCounterWarn++;
        Log(TCLogLevel.WARN, message, origin);
    }

    public void LogError(
        string message,
        TCLogOrigin origin = TCLogOrigin.SYS)
    {
        if (!Settings.LogErrorEnabled)
            return;

        LogCounterError++;
        Log(TCLogLevel.ERROR, message, origin);
    }

    public void LogFatal(
        string message,
        TCLogOrigin origin = TCLogOrigin.SYS)
    {
        if (!Settings.LogFatalEnabled)
            return;

        LogCounterFatal++;
        Log(TCLogLevel.FATAL, message, origin);
    }

    public void ClearLogCounters()
    {
        LogCounterDebug = 0;
        LogCounterInfo = 0;
        LogCounterWarn = 0;
        LogCounterError = 0;
        LogCounterFatal = 0;
    }

    /// <summary>
    /// Public entry that caches without any level check, counter increment or OnLog call.
    /// </summary>
    public TCLogRecord AddToCache(TCLogLevel level, string message, TCLogOrigin origin = TCLogOrigin.SYS)
    {
        // The frames of AddToCache, Log and the LogX method are skipped because they belong to
        // TCLoggerBase itself; a subclass calling LogInfo is reported as that subclass.
        var (type, function) = Caller();

        var rec = new TCLogRecord(
            Ts: DateTime.UtcNow,
            AdapterID: InternalTradingAccountId.ToString(CultureInfo.InvariantCulture),
            AdapterType: GetType().Name,
            Origin: origin,
            Level: level,
            BaseFeature: type,
            Function: function,
            Message: message);

        lock (_logCache)
        {
            _logCache.Add(rec);
            if (_logCache.Count > Settings.LogCachedEntries)
                // First in, first out: the latest entries are kept.
                _logCache.RemoveAt(0);
        }

        return rec;
    }

    /// <summary>The first stack frame outside this class and outside the framework, as its
    /// declaring type and method.</summary>
    internal static (string type, string function) Caller()
    {
        // Skipping one frame leaves out Caller's own frame.
        foreach (var frame in new System.Diagnostics.StackTrace(1, false).GetFrames())
        {
            var m = frame.GetMethod();
            var t = m?.DeclaringType;
            if (t == null || t == typeof(TCLoggerBase))
                continue;

            // Skip framework frames.
            var ns = t.Namespace;
            if (ns != null && (ns.StartsWith("System", StringComparison.Ordinal)
                            || ns.StartsWith("Microsoft", StringComparison.Ordinal)))
                continue;

            // Compiler-generated closures and state machines are nested in the type that
            // declared them: walk out to that type and take the method name from the
            // generated type's name.
            var name = SourceName(m!.Name);
            var type = t;
            // For a lambda method "<Bar>b__0_0" in closure type "<>c" nested in Foo, the name
            // becomes "Bar", the loop climbs from "<>c" to Foo, and the result is (Foo, Bar).
            while (type.Name.StartsWith('<') && type.DeclaringType != null)
            {
                if (name is "MoveNext" or "Invoke" || name.StartsWith('<'))
                {
                    var outer = SourceName(type.Name);
                    // A closure container such as "<>c" has no member name inside its brackets, so
                    // it never replaces the name.
                    if (!string.IsNullOrEmpty(outer) && !outer.StartsWith('<'))
                        name = outer; // Invoke lands on the lambda, MoveNext on its state machine
                }
                type = type.DeclaringType;
            }
            return (type.Name, name);
        }
        // With no frame outside the framework and this class, both parts are empty strings.
        return ("", "");
    }

    /// <summary>The member name behind a compiler-spelled one (<c>&lt;PublishHistory&gt;b__5</c> ->
    /// <c>PublishHistory</c>, <c>&lt;Root&gt;d__35</c> -> <c>Root</c>); plain names pass through.</summary>
    private static string SourceName(string n)
    {
        if (!n.StartsWith('<')) return n;
        var i = n.IndexOf('>');
        // Requiring the '>' past index 1 keeps an empty bracket pair such as "<>c" unchanged
        // instead of yielding an empty name.
        return i > 1 ? n[1..i] : n;
    }

    public void ClearCachedLogs()
    {
        lock (_logCache)
        {
            _logCache.Clear();
        }
    }

    public TCLogRecord[] GetCachedLogs(bool isAscending = true)
    {
        lock (_logCache)
        {
            // Returns a fresh array taken under the lock; records with equal timestamps keep their
            // insertion order in either direction.
            return isAscending
                ? [.. _logCache.OrderBy(x => x.Ts)]
                : [.. _logCache.OrderByDescending(x => x.Ts)];
        }
    }
}
