namespace RenlaZo.Client;

/// <summary>
/// Thrown when the server takes too long to respond.
/// </summary>
public sealed class RenlaZoTimeoutException : RenlaZoException
{
    /// <summary>
    /// Carries only a message, so callers cannot tell how long the request waited.
    /// </summary>
    public RenlaZoTimeoutException(string message) : base(message) { }
}
