/*
 * Outcome of a validation run: a success flag or an error message, the symbols found, the log
 * records, the elapsed time, and optional account, connection, geolocation and ping details.
 * Succeeded and Failed build the two result shapes. Neither of them sets ResolvedIp, HostOrIp,
 * Geolocation or the ping fields, so callers assign those afterwards.
 */
namespace MELRORO;

public class TCValidationResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<TCSymbolConfig> Symbols { get; set; } = new();
    public TCLogRecord[] Logs { get; set; } = [];
    /// <summary>
    /// Computed from Symbols on every read, so it reflects later changes to the list.
    /// </summary>
    public int SymbolsCount => Symbols.Count;

    // Account info
    public double? Balance { get; set; }
    public double? Equity { get; set; }
    public double? Margin { get; set; }
    public double? FreeMargin { get; set; }
    public int? Leverage { get; set; }
    public string? Currency { get; set; }
    public string? AccountType { get; set; }

    public TimeSpan Duration { get; set; }
    public bool TimedOut { get; set; }
    public string? FinalProgressStatus { get; set; }
    public string? FinalConnectionStatus { get; set; }
    public string? ResolvedIp { get; set; }
    public string? HostOrIp { get; set; }
    public TCGeolocationInfo? Geolocation { get; set; }
    public DateTime? GeolocationQueriedAt { get; set; }
    public double? PingMs { get; set; }
    public DateTime? PingQueriedAt { get; set; }

    /// <summary>
    /// Stores the given list and array references as they are, so later changes to them show up in
    /// the result. ErrorMessage stays null and TimedOut stays false.
    /// </summary>
    public static TCValidationResult Succeeded(
        List<TCSymbolConfig> symbols,
        TCLogRecord[] logs,
        TimeSpan duration,
        double? balance = null,
        double? equity = null,
        double? margin = null,
        double? freeMargin = null,
        int? leverage = null,
        string? currency = null,
        string? accountType = null,
        string? finalProgressStatus = null,
        string? finalConnectionStatus = null)
    {
        return new TCValidationResult
        {
            Success = true,
            Symbols = symbols,
            Logs = logs,
            Duration = duration,
            Balance = balance,
            Equity = equity,
            Margin = margin,
            FreeMargin = freeMargin,
            Leverage = leverage,
            Currency = currency,
            AccountType = accountType,
            FinalProgressStatus = finalProgressStatus,
            FinalConnectionStatus = finalConnectionStatus
        };
    }

    /// <summary>
    /// Leaves Symbols as the initializer's empty list, so SymbolsCount is 0. All account figures
    /// stay null.
    /// </summary>
    public static TCValidationResult Failed(
        string errorMessage,
        TCLogRecord[] logs,
        TimeSpan duration,
        bool timedOut = false,
        string? finalProgressStatus = null,
        string? finalConnectionStatus = null)
    {
        return new TCValidationResult
        {
            Success = false,
            ErrorMessage = errorMessage,
            Logs = logs,
            Duration = duration,
            TimedOut = timedOut,
            FinalProgressStatus = finalProgressStatus,
            FinalConnectionStatus = finalConnectionStatus
        };
    }
}
