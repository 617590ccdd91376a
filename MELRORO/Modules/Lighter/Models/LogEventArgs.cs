/*
 * Carries one log entry as event data: message text, severity and an optional exception, all set
 * once at construction.
 */
namespace MELRORO.Modules.Lighter.Models;

public sealed class LogEventArgs : EventArgs
{
    public string   Message   { get; }
    public LogLevel Level     { get; }
    /// <summary>
    /// Null unless the constructor was given an exception.
    /// </summary>
    public Exception? Exception { get; }

    public LogEventArgs(string message, LogLevel level, Exception? exception = null)
    {
        Message   = message;
        Level     = level;
        Exception = exception;
    }
}
