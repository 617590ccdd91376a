namespace RenlaZo.Client;

/// <summary>
/// Thrown when the server returns HTTP 429 Too Many Requests.
///
/// Example:
/// <code>
/// try { await client.GetObservationsAsync("v_metar"); }
/// catch (RenlaZoThrottledException ex)
/// {
///     Console.WriteLine($"retry after {ex.RetryAfter.TotalSeconds:F0}s");
///     await Task.Delay(ex.RetryAfter);
/// }
/// </code>
/// </summary>
public sealed class RenlaZoThrottledException : RenlaZoException
{
    /// <summary>
    /// The wait is stored as given, with no check, so a zero or negative span passes through
    /// unchanged; Task.Delay waits nothing for zero and throws for negatives other than infinite.
    /// </summary>
    public RenlaZoThrottledException(string message, TimeSpan retryAfter) : base(message)
    {
        RetryAfter = retryAfter;
    }

    /// <summary>
    /// How long to wait before the client may retry.
    /// </summary>
    public TimeSpan RetryAfter { get; }
}
