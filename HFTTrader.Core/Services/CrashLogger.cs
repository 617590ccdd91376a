using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace HFTTrader.Core.Services;

/// <summary>
/// Last-ditch crash capture: when the worker process dies unhandled, the engine's terminal is
/// the only place that would have shown anything — and it is gone once the app has restarted.
/// This writes the fault to disk first.
///
/// Two always-on callbacks:
///   <see cref="AppDomain.CurrentDomain"/> UnhandledException — a thread dies (the fatal path)
///   <see cref="TaskScheduler.UnobservedTaskException"/>      — an async fault nobody awaited
///
/// Every event is also mirrored into <see cref="AppLogBuffer"/>.
///
/// Each event produces two artefacts under <see cref="LogDirectory"/> (= AppPaths.LogDir by default):
///   • error.log              append-only, one line per event, cheap to grep / tail
///   • crash-{yyyyMMdd-HHmmss-fff}.log   full report — exception type, message, stack, inner
///                            exceptions, and the process/runtime/machine state that helps
///                            reassemble what the box looked like when the thread died
/// </summary>
public sealed class CrashLogger
{
    public string LogDirectory { get; }
    public string ErrorLogPath { get; }

    private CrashLogger(string logDir)
    {
        LogDirectory = logDir;
        ErrorLogPath = Path.Combine(logDir, "error.log");
        try
        {
            // CreateDirectory does nothing when the directory already exists. A failure here is
            // ignored, and each later write then fails quietly inside SafeAppend or SafeWrite.
            Directory.CreateDirectory(logDir);
        }
        catch
        {
            /* Directory may already exist — or the disk is full. Nothing to do. */
        }
    }

    private static CrashLogger? _instance;
    private static readonly object _gate = new();

    /// <summary>
    /// Register the process-wide crash hooks. Idempotent: a second call returns the
    /// instance the first call created, so several callers can register through it
    /// without tracking who got there first.
    /// </summary>
    public static CrashLogger Install(string? logDir = null)
    {
        lock (_gate)
        {
            // A second call returns the first instance and ignores its logDir argument, so only
            // the first caller chooses the directory. Returning early also keeps the hooks from
            // being attached twice, which would log each crash twice.
            if (_instance is not null) return _instance;

            logDir ??= AppPaths.LogDir;
            var log = new CrashLogger(logDir);
            // The instance is published before the hooks exist, but that happens while _gate is
            // held, so a concurrent Install waits and then finds it already set.
            _instance = log;

            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                /* IsTerminating is true whenever the runtime is about to kill the
                 * process — the exact case a log file is needed for. */
                log.WriteCrash("AppDomain.UnhandledException", e.ExceptionObject as Exception,
                               e.IsTerminating);
            };

            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                /* Marking it observed defuses the finalizer thread re-raising the
                 * exception on some later GC — so unwitnessed async deaths don't
                 * cascade into unrelated crashes that bury the real one. */
                e.SetObserved();

                /* A page reload / navigation tears down the circuit while its send is
                 * still in flight. That task faults with OperationCanceledException
                 * and the JSDisconnectedException the canceled JS call rethrew — both are
                 * the client going away, not a bug in the worker. Leave them out of the
                 * crash log. */
                if (IsPageTeardownOnly(e.Exception))
                {
                    // Teardown faults leave no crash file and no error.log line; they go only to
                    // the app log.
                    AppLog.Info("app","ignored a JS call interrupted by a page reload: "
                        + e.Exception.InnerExceptions.FirstOrDefault()?.GetType().Name);
                    return;
                }

                /* A trading-venue client library dropping its own link in the background.
                 * Those faults are logged as a warning rather than burying the real crash here.
                 *
                 * Deliberately narrower than OperationCanceledException in general: our own
                 * code awaits the same IO, and a genuine bug must still reach the crash log. */
                if (IsVenueDisconnectOnly(e.Exception))
                {
                    // Venue drops get a WARN line in error.log, with every flattened message
                    // joined by "; ", but no crash file and no Reported event.
                    log.Warn("a trading-venue client library dropped its connection in the background: "
                        + string.Join("; ", e.Exception.Flatten().InnerExceptions.Select(x => x.Message)));
                    return;
                }

                log.WriteCrash("TaskScheduler.UnobservedTaskException", e.Exception, false);
            };

            // This writes a closing INFO line, so a normal shutdown can be told apart from a crash
            // in error.log.
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                log.Info("process exit");

            log.Info("crash logger installed → " + logDir);
            return log;
        }
    }

    /// <summary>
    /// True only when every fault inside is the client-going-away kind: the JS call
    /// a reload interrupted, or a cancellation of a send that can no longer land.
    /// </summary>
    internal static bool IsPageTeardownOnly(AggregateException? agg)
    {
        if (agg is null) return false;
        // Flatten lifts the faults out of nested aggregates. Without it an AggregateException
        // inside an AggregateException is neither OperationCanceledException nor the JS type, so a
        // real teardown would be logged as a crash.
        var inner = agg.Flatten().InnerExceptions;
        // An empty aggregate must not count, because All over nothing is true and the fault would
        // be dropped silently.
        return inner.Count > 0
            && inner.All(x => x.GetType().FullName == "Microsoft.JSInterop.JSDisconnectedException"
                              || x is OperationCanceledException);
    }

    /// <summary>
    /// True only when every fault inside is a trading-venue client library dropping its own
    /// connection — mtapi's <c>ConnectException</c> from inside its namespaces,
    /// or a bare <see cref="OperationCanceledException"/> aborted alongside it.
    ///
    /// Kept deliberately separate from <see cref="IsPageTeardownOnly"/>: this one is reported
    /// as a warning rather than swallowed as noise.
    /// </summary>
    internal static bool IsVenueDisconnectOnly(AggregateException? agg)
    {
        if (agg is null) return false;
        var inner = agg.Flatten().InnerExceptions;
        if (inner.Count == 0) return false;

        /* Bare cancellations alone say nothing about the venue — at least one fault
         * must be the library's own. */
        if (!inner.Any(x => x is not OperationCanceledException)) return false;

        return inner.All(x =>
            x is OperationCanceledException
            /* Third-party libraries only. Our own code awaits the same IO —
             * those crashes must still reach the log. */
            || (x.GetType().Name == "ConnectException"
                && x.GetType().Namespace?.StartsWith("mtapi.", StringComparison.Ordinal) == true));
    }

    /// <summary>The installed instance, or null before <see cref="Install"/>.</summary>
    public static CrashLogger? Current => _instance;

    // ----- per-severity log API -----

    /// <summary>Informational event, e.g., "venue client started."</summary>
    public void Info(string message) => AppendError("INFO", message, null);

    /// <summary>Warning about a non-fatal issue, e.g., "retrying connection."</summary>
    public void Warn(string message) => AppendError("WARN", message, null);

    /// <summary>Error with an optional exception. Always hits disk;
    /// the exception's full chain is written into error.log.</summary>
    public void Error(string message, Exception? ex = null) =>
        AppendError("ERROR", message, ex);

    // ----- internal file-writing (single path every severity funnels through) -----

    private void AppendError(string level, string message, Exception? ex)
    {
        // Any level other than ERROR or WARN falls back to Info in the buffer. The file still gets
        // the raw level text.
        var level2 = level switch
        {
            "ERROR" => AppLogLevel.Error,
            "WARN"  => AppLogLevel.Warn,
            _       => AppLogLevel.Info,
        };
        AppLogBuffer.Instance.Log(level2, "app", message, ex);
        var sb = new System.Text.StringBuilder()
            .Append(Stamp()).Append(" [").Append(level).Append("] ").Append(message);
        if (ex != null)
            sb.Append(Environment.NewLine).Append(Describe(ex));
        SafeAppend(ErrorLogPath, sb.Append(Environment.NewLine).ToString());
    }

    /// <summary>Fan-out hook for anything that wants to mirror a crash report without
    /// writing its own.</summary>
    public static event Action<CrashReport>? Reported;

    /// <summary>
    /// Record a fatal fault to disk. Safe to call multiple times — each call lands in
    /// its own file and a line in error.log — so a recovering caller isn't shut out
    /// by a second crash arriving from another thread.
    /// </summary>
    public string WriteCrash(string source, Exception? ex, bool isTerminating = false)
    {
        var now = DateTime.Now;
        // Crash file names resolve only to the millisecond, so two crashes in the same millisecond
        // share a name, and SafeWrite overwrites the earlier report rather than failing.
        var file = $"crash-{now:yyyyMMdd-HHmmss-fff}.log";
        var full = Path.Combine(LogDirectory, file);
        // The report is built before any write. If the directory can't be written, the report
        // still reaches the buffer, stderr and listeners through the CrashReport.
        var report = BuildReport(source, ex, isTerminating, now);

        AppLogBuffer.Instance.Log(AppLogLevel.Fatal, "crash",
            $"{source}: {ex?.Message ?? "(unknown)"} → {file}", ex);
        SafeWrite(full, report);
        SafeAppend(ErrorLogPath,
            $"{Stamp()} [FATAL] {source}: {ex?.Message ?? "(unknown)"} → {file}{Environment.NewLine}");
        // Stderr can be closed or redirected while the process is dying. A throw here must not
        // stop the listeners from being told.
        try { Console.Error.WriteLine($"[FATAL] {source}: {ex?.Message} (see {full})"); }
        catch { /* No redirected console — the file above is the record. */ }

        Raise(new CrashReport(source, ex, now, isTerminating, full, report));
        return full;
    }

    private static void Raise(CrashReport report)
    {
        // Each handler is invoked by itself. A throwing listener would otherwise stop the ones
        // after it, and the exception would escape WriteCrash.
        foreach (var handler in Reported?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try { ((Action<CrashReport>)handler)(report); }
            catch { /* a listener dying on a crash has nowhere left to report to */ }
        }
    }

    // ----- pure helpers (no I/O — testable without a temp dir) -----

    /// <summary>The full crash-file body. No I/O.</summary>
    public static string BuildReport(string source, Exception? ex, bool isTerminating, DateTime? when = null)
    {
        var now = when ?? DateTime.Now;
        var sb = new System.Text.StringBuilder()
            .Append("════════════════════════════════════════════════════════════════════").Append('\n')
            .Append("  HFT Trader — CRASH REPORT").Append('\n')
            .Append("════════════════════════════════════════════════════════════════════").Append('\n')
            .Append("time        : ").Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append('\n')
            .Append("source      : ").Append(source).Append('\n')
            .Append("terminating : ").Append(isTerminating).Append('\n')
            .Append("app         : ").Append(AppVersion).Append('\n')
            .Append("os          : ").Append(Environment.OSVersion)
                .Append(" / ").Append(System.Runtime.InteropServices.RuntimeInformation.OSArchitecture).Append('\n')
            .Append("runtime     : ").Append(System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription).Append('\n')
            .Append("machine     : ").Append(SafeMachine()).Append('\n')
            .Append("cpus        : ").Append(Environment.ProcessorCount).Append('\n')
            /* A big working set is the first thing to rule in or out. */
            .Append("working set : ").Append(Environment.WorkingSet / 1048576).Append(" MB").Append('\n')
            .Append("──────────────────────────────────────────────────────────────────── exception\n")
            .Append(ex is null ? "(no exception object)" : Describe(ex)).Append('\n');
        return sb.ToString();
    }

    /// <summary>Running build: this assembly's version.</summary>
    public static string AppVersion =>
        typeof(CrashLogger).Assembly.GetName().Version?.ToString() ?? "?";

    /// <summary>Full chain — aggregate faults hold their real causes in InnerExceptions
    /// and lose them entirely if this stops at ex.ToString() on the aggregate.</summary>
    public static string Describe(Exception? ex)
    {
        if (ex is null) return "(no exception object)";
        var sb = new System.Text.StringBuilder();
        Write(sb, ex, 0);
        return sb.ToString();
    }

    // Depth cap: a cyclic InnerExceptions chain, or an aggregate holding a thousand
    // faults, must not turn the crash logger itself into the crash.
    private static void Write(System.Text.StringBuilder sb, Exception ex, int depth)
    {
        // Depth starts at 0, so at most 13 levels are written, with indent widths 0 through 24
        // spaces. The 14th level gets a single marker line instead.
        if (depth > 12) { sb.Append("… (nesting too deep)\n"); return; }
        var pad = new string(' ', depth * 2);
        foreach (var line in Lines(ex, pad)) sb.Append(line);

        if (ex is AggregateException agg)
        {
            int i = 0;
            foreach (var inner in agg.InnerExceptions)
            {
                sb.Append(pad).Append("--- aggregate fault ").Append(++i)
                  .Append('/').Append(agg.InnerExceptions.Count).Append(" ---\n");
                Write(sb, inner, depth + 1);
            }
        }
        else if (ex.InnerException is not null)
        {
            sb.Append(pad).Append("--- inner exception ---\n");
            Write(sb, ex.InnerException, depth + 1);
        }
    }

    private static IEnumerable<string> Lines(Exception ex, string pad)
    {
        yield return pad + ex.GetType().FullName + ": " + ex.Message + "\n";
        // The trace is split and padded one line at a time, so nested faults keep their
        // indentation. Both CRLF and LF sources give the same output, and blank lines are dropped.
        if (!string.IsNullOrEmpty(ex.StackTrace))
            foreach (var ln in ex.StackTrace.Replace("\r\n", "\n").Split('\n'))
                if (ln.Length > 0) yield return pad + ln.TrimEnd() + "\n";
    }

    private static string Stamp() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");

    private static string SafeMachine()
    {
        try { return Environment.MachineName; } catch { return "?"; }
    }

    private static void SafeAppend(string path, string text)
    {
        // This is the same _gate that Install holds. Writes from separate threads are serialized
        // this way, and a line from one event never interleaves with a line from another.
        lock (_gate)
        {
            try { File.AppendAllText(path, text); }
            catch { /* Unwritable or vanished — one record is lost, the process isn't taken down. */ }
        }
    }

    private static void SafeWrite(string path, string text)
    {
        lock (_gate)
        {
            try { File.WriteAllText(path, text); }
            catch { /* See SafeAppend. */ }
        }
    }
}

/// <summary>One recorded fault, handed to <see cref="CrashLogger.Reported"/> listeners.</summary>
/// <param name="ReportPath">The crash file's path on disk.</param>
/// <param name="Report">The full rendered report body.</param>
public sealed record CrashReport(
    string Source,
    Exception? Exception,
    DateTime Time,
    bool IsTerminating,
    string ReportPath,
    string Report)
{
    public string TypeName => Exception?.GetType().FullName ?? "(unknown fault)";

    /// <summary>
    /// Whitespace-only messages are treated the same as missing ones. The null-forgiving operator
    /// is sound here because the check above has already rejected a null Exception.
    /// </summary>
    public string Message =>
        string.IsNullOrWhiteSpace(Exception?.Message) ? "(no message)" : Exception!.Message;
}
