using Microsoft.Extensions.Logging;

namespace HFTTrader.Core.Services;

/// <summary>
/// ILogger bridge onto the shared <see cref="AppLogBuffer"/>, so Microsoft.Extensions.Logging output lands in the user-facing Logs page
/// alongside the core's own <see cref="AppLog"/> calls. The category is shortened to the part after its last dot.
/// </summary>
public sealed class AppLogLoggerProvider : ILoggerProvider
{
    readonly AppLogBuffer _buffer;
    readonly LogLevel _min;

    public AppLogLoggerProvider(AppLogBuffer buffer, LogLevel min = LogLevel.Information) { _buffer = buffer; _min = min; }

    public ILogger CreateLogger(string categoryName) => new Bridge(_buffer, categoryName, _min);
    public void Dispose() {}

    sealed class Bridge : ILogger
    {
        readonly AppLogBuffer _buffer;
        readonly string _cat;
        readonly LogLevel _min;
        public Bridge(AppLogBuffer buffer, string category, LogLevel min) { _buffer = buffer; _cat = category; _min = min; }
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// None is excluded explicitly because it is the highest LogLevel value and would otherwise
        /// pass any minimum.
        /// </summary>
        public bool IsEnabled(LogLevel level) => level >= _min && level != LogLevel.None;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(level)) return;
            // The formatter runs on the caller's thread before the buffer is touched; an exception
            // it throws is not caught here.
            _buffer.Log(Map(level), Short(_cat), formatter(state, ex), ex);
        }

        /// <summary>
        /// Trace and Debug both collapse to Debug; Critical is folded into Error.
        /// </summary>
        static AppLogLevel Map(LogLevel l) => l switch
        {
            LogLevel.Error or LogLevel.Critical => AppLogLevel.Error,
            LogLevel.Warning                     => AppLogLevel.Warn,
            LogLevel.Information                 => AppLogLevel.Info,
            _                                    => AppLogLevel.Debug,
        };

        static string Short(string c)
        {
            var i = c.LastIndexOf('.');
            // A name ending in a dot, or with no dot, is kept whole; "A.B.Svc" becomes "Svc".
            return i < 0 || i >= c.Length - 1 ? c : c[(i + 1)..];
        }
    }
}
